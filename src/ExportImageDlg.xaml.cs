/*
 * Collects an output file path and a PNG or JPEG choice in a modal window. A caller builds the
 * dialog, pushes starting values through the set_ methods, shows it, and then reads
 * entered_filepath and entered_fileformat. The fields hold the dialog's state. button_ok_Click
 * copies the text box and radio buttons back into those fields before closing with a true
 * DialogResult, while cancel closes with false. The OK button is enabled only while the path text
 * is non-empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ui
{
    /// <summary>
    /// ExportImageDlg.xaml の相互作用ロジック
    /// </summary>
    public partial class ExportImageDlg : Window
    {
        private string title_ = "";
        private string filepath_ = "";
        internal enum e_fileformat
        {
            PNG,
            JPEG,
        }
        /// <summary>
        /// Starts as PNG, the enum's zero value, until set_fileformat or OK changes it.
        /// </summary>
        private e_fileformat fileformat_;

        public ExportImageDlg()
        {
            // InitializeComponent has to run first, because every line below touches controls it
            // creates.
            this.InitializeComponent();

            // At this point the fields still hold their initializers, so these lines check the PNG
            // button and leave OK disabled until a setter or typing changes things.
            if (title_.Length != 0) this.Title = this.title_;
            this.textbox_file.MaxLength = 255; // 参考： http://msdn.microsoft.com/library/cc175200.aspx
            if (filepath_.Length != 0) this.textbox_file.Text = this.filepath_;
            this.radiobutton_fileformat_png.IsChecked = (this.fileformat_ == e_fileformat.PNG);
            this.radiobutton_fileformat_jpg.IsChecked = (this.fileformat_ == e_fileformat.JPEG);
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
        internal string entered_filepath() { return this.filepath_; }
        internal e_fileformat entered_fileformat() { return this.fileformat_; }

        /// <summary>
        /// Enables OK only while the box holds at least one character. Clearing the path disables
        /// it, and typing one letter enables it again.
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
            // A null or false result means the save dialog was dismissed, so the current path and
            // text are kept unchanged.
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
            // Only a checked JPEG button yields JPEG. An unchecked or null state falls back to
            // PNG.
            this.fileformat_ = (b != null && b.Value) ? e_fileformat.JPEG : e_fileformat.PNG;

            this.DialogResult = true;
        }
        private void button_cancel_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog on this window then returns false to the caller, and fileformat_ keeps
            // the value it had before the dialog opened.
            this.DialogResult = false;
        }
    }
}
