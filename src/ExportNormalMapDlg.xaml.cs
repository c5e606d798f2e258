/*
 * Collects an output path, a PNG or JPEG choice, and which of the X, Y or Z components feeds each
 * of the red, green and blue output channels, all in a modal window. Callers set starting values
 * with the set_ methods, show the dialog, then read the entered_ getters. Each setter stores its
 * field and checks the matching radio buttons. button_ok_Click reads every control back into the
 * fields and closes with a true DialogResult. The OK button is enabled only while the path text is
 * non-empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ui
{
    /// <summary>
    /// ExportNormalMapDlg.xaml の相互作用ロジック
    /// </summary>
    public partial class ExportNormalMapDlg : Window
    {
        private string title_ = "";
        private string filepath_ = "";
        internal enum e_fileformat
        {
            PNG,
            JPEG,
        }
        /// <summary>
        /// Names the source component chosen for one output channel. R, G and B each hold one
        /// value, and nothing here stops two channels from picking the same component.
        /// </summary>
        internal enum e_channel
        {
            X,
            Y,
            Z,
        }
        private e_fileformat fileformat_;
        /// <summary>
        /// Left at the zero value, X, so the defaults map R, G and B to X, Y and Z in order.
        /// </summary>
        private e_channel channelr_;
        private e_channel channelg_ = e_channel.Y;
        private e_channel channelb_ = e_channel.Z;

        public ExportNormalMapDlg()
        {
            // InitializeComponent has to run first, because every line below touches the controls
            // it creates.
            this.InitializeComponent();

            if (title_.Length != 0) this.Title = this.title_;
            this.textbox_file.MaxLength = 255; // 参考： http://msdn.microsoft.com/library/cc175200.aspx
            if (filepath_.Length != 0) this.textbox_file.Text = this.filepath_;
            this.radiobutton_fileformat_png.IsChecked = (this.fileformat_ == e_fileformat.PNG);
            this.radiobutton_fileformat_jpg.IsChecked = (this.fileformat_ == e_fileformat.JPEG);
            // In each channel's group of three buttons exactly one is checked here, because the
            // field equals just one enum value. With the defaults, R=X, G=Y and B=Z are selected.
            this.radiobutton_channelr_x.IsChecked = (this.channelr_ == e_channel.X);
            this.radiobutton_channelr_y.IsChecked = (this.channelr_ == e_channel.Y);
            this.radiobutton_channelr_z.IsChecked = (this.channelr_ == e_channel.Z);
            this.radiobutton_channelg_x.IsChecked = (this.channelg_ == e_channel.X);
            this.radiobutton_channelg_y.IsChecked = (this.channelg_ == e_channel.Y);
            this.radiobutton_channelg_z.IsChecked = (this.channelg_ == e_channel.Z);
            this.radiobutton_channelb_x.IsChecked = (this.channelb_ == e_channel.X);
            this.radiobutton_channelb_y.IsChecked = (this.channelb_ == e_channel.Y);
            this.radiobutton_channelb_z.IsChecked = (this.channelb_ == e_channel.Z);
            // filepath_ is still empty during construction, so OK starts disabled until a path is
            // set, typed or browsed.
            this.button_ok.IsEnabled = (this.filepath_.Length != 0);
        }
        // The setters run after the constructor, so each one also shows its value in the controls.
        internal void set_title(string title) { this.title_ = title; this.Title = title; }
        internal void set_filepath(string filepath)
        {
            this.filepath_ = filepath;
            this.textbox_file.Text = filepath;
        }
        internal void set_fileformat(e_fileformat fileformat)
        {
            this.fileformat_ = fileformat;
            this.radiobutton_fileformat_png.IsChecked = (fileformat == e_fileformat.PNG);
            this.radiobutton_fileformat_jpg.IsChecked = (fileformat == e_fileformat.JPEG);
        }
        /// <summary>
        /// Each channel setter works the same way. For example, set_channelr(e_channel.Z) stores Z,
        /// checks radiobutton_channelr_z and unchecks the X and Y buttons.
        /// </summary>
        internal void set_channelr(e_channel channel)
        {
            this.channelr_ = channel;
            this.radiobutton_channelr_x.IsChecked = (channel == e_channel.X);
            this.radiobutton_channelr_y.IsChecked = (channel == e_channel.Y);
            this.radiobutton_channelr_z.IsChecked = (channel == e_channel.Z);
        }
        internal void set_channelg(e_channel channel)
        {
            this.channelg_ = channel;
            this.radiobutton_channelg_x.IsChecked = (channel == e_channel.X);
            this.radiobutton_channelg_y.IsChecked = (channel == e_channel.Y);
            this.radiobutton_channelg_z.IsChecked = (channel == e_channel.Z);
        }
        internal void set_channelb(e_channel channel)
        {
            this.channelb_ = channel;
            this.radiobutton_channelb_x.IsChecked = (channel == e_channel.X);
            this.radiobutton_channelb_y.IsChecked = (channel == e_channel.Y);
            this.radiobutton_channelb_z.IsChecked = (channel == e_channel.Z);
        }
        internal string entered_filepath() { return this.filepath_; }
        internal e_fileformat entered_fileformat() { return this.fileformat_; }
        /// <summary>
        /// These return the fields as last stored by a setter or by OK. The three channels are not
        /// checked against each other.
        /// </summary>
        internal e_channel entered_channelr() { return this.channelr_; }
        internal e_channel entered_channelg() { return this.channelg_; }
        internal e_channel entered_channelb() { return this.channelb_; }

        /// <summary>
        /// Enables OK only while the box holds at least one character. An emptied path disables it.
        /// </summary>
        private void textbox_file_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textbox = sender as TextBox;

            this.button_ok.IsEnabled = (textbox.Text.Length != 0);
        }
        private void button_browse_file_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.DefaultExt = ""; // Default file extension
            dlg.Filter = "PNG files (*.png)|*.png"; // Filter files by extension

            // Show save file dialog box
            Nullable<bool> result = dlg.ShowDialog(this);
            // Process save file dialog box results
            if (result == null) return;
            // A null or false result means the save dialog was dismissed, so the existing path is
            // kept.
            if (!(result.Value)) return;

            this.filepath_ = dlg.FileName;
            this.textbox_file.Text = this.filepath_;

            this.button_ok.IsEnabled = (this.filepath_.Length != 0);
        }
        private void button_ok_Click(object sender, RoutedEventArgs e)
        {
            // The final path is read from the text box, so edits typed after browsing or after
            // set_filepath take priority.
            this.filepath_ = this.textbox_file.Text;
            Nullable<bool> b = this.radiobutton_fileformat_jpg.IsChecked;
            this.fileformat_ = (b != null && b.Value) ? e_fileformat.JPEG : e_fileformat.PNG;
            // Each channel is decoded the same way: X if its X button is checked, else Y if its Y
            // button is checked, otherwise Z. An all-unchecked or null group therefore yields Z.
            // For example, R with only its Z button checked tests X false, then Y false, and ends
            // at Z.
            b = this.radiobutton_channelr_x.IsChecked;
            if (b != null && b.Value) this.channelr_ = e_channel.X;
            else {
                b = this.radiobutton_channelr_y.IsChecked;
                this.channelr_ = (b != null && b.Value) ? e_channel.Y : e_channel.Z;
            }
            b = this.radiobutton_channelg_x.IsChecked;
            if (b != null && b.Value) this.channelg_ = e_channel.X;
            else {
                b = this.radiobutton_channelg_y.IsChecked;
                this.channelg_ = (b != null && b.Value) ? e_channel.Y : e_channel.Z;
            }
            b = this.radiobutton_channelb_x.IsChecked;
            if (b != null && b.Value) this.channelb_ = e_channel.X;
            else {
                b = this.radiobutton_channelb_y.IsChecked;
                this.channelb_ = (b != null && b.Value) ? e_channel.Y : e_channel.Z;
            }

            // The format and channel fields change only on OK, so after a cancel the getters still
            // return the values from before the dialog opened.
            this.DialogResult = true;
        }
        private void button_cancel_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog on this window then returns false to the caller.
            this.DialogResult = false;
        }
    }
}
