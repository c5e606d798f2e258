/*
 * Dialog for choosing an RGB colour, with one ColorBar and one text box per channel plus a preview
 * rectangle. result_ is the working colour. A bar drag reaches colorbar_val_changed through the
 * nested observer, and Enter in a text box goes through commit_editinput; both update result_, the
 * other control for that channel and the preview. The ChosenColor setter creates result_ and fills
 * every control, so it has to run before any edit writes to result_. OK copies the three bar
 * positions into result_ and closes with DialogResult true; Cancel closes with false.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ui
{
    // カラーピッカーダイアログボックス
    public partial class ColorSelDlg : Window
    {
        /// <summary>
        /// Picks which bar, text box and result_ component the switch-based helpers work on.
        /// </summary>
        private enum e_channel
        {
            CHANNEL_R,
            CHANNEL_G,
            CHANNEL_B
        };

        // 選択された値
        private Color32f result_;
        // 変更通知を受け取るためのオブザーバー
        private colorbar_observer_t colorbar_observer_;

        public ColorSelDlg()
        {
            InitializeComponent();

            // Each bar runs from black to its pure channel colour, so its position equals that
            // channel's value; the red bar at 0.4 shows (0.4, 0, 0).
            colorbar_r.set_colors(
                new Color32f(0,0,0),
                new Color32f(1.0f, 0, 0));

            colorbar_g.set_colors(
                new Color32f(0, 0, 0),
                new Color32f(0, 1.0f, 0));

            colorbar_b.set_colors(
                new Color32f(0, 0, 0),
                new Color32f(0, 0, 1.0f));

            // One observer serves all three bars. Each bar passes itself as user_data, and
            // colorbar_val_changed compares it by reference to pick the channel.
            colorbar_observer_ = new colorbar_observer_t(this);

            colorbar_r.set_observer(colorbar_observer_, colorbar_r);
            colorbar_g.set_observer(colorbar_observer_, colorbar_g);
            colorbar_b.set_observer(colorbar_observer_, colorbar_b);
        }

        // ChosenColor値を取得/設定する
        public Color32f ChosenColor
        {
            get
            {
                return result_;
            }
            set
            {
                // Copies only R, G and B into a new object, so alpha becomes 1 and later edits do
                // not write into the caller's instance.
                result_ = new Color32f(value.R, value.G, value.B);
                // Pos clamps but result_ does not. Setting R to 1.5 puts the bar at 1.0, the box
                // shows 1.500, and result_.R stays 1.5 until OK copies the bar value 1.0.
                colorbar_r.Pos = result_.R;
                colorbar_g.Pos = result_.G;
                // Setting Pos does not notify the observer, so the text boxes and the preview are
                // filled explicitly below.
                colorbar_b.Pos = result_.B;
                update_colorval_edit(e_channel.CHANNEL_R, result_.R);
                update_colorval_edit(e_channel.CHANNEL_G, result_.G);
                update_colorval_edit(e_channel.CHANNEL_B, result_.B);
                update_rectview_color();
            }
        }

        private void clicked_ok(object sender, RoutedEventArgs e)
        {
            // The final colour comes from the bar positions, so text typed without pressing Enter
            // is not used.
            result_.R = colorbar_r.Pos;
            result_.G = colorbar_g.Pos;
            result_.B = colorbar_b.Pos;
            // Setting DialogResult closes a window opened with ShowDialog, which then returns this
            // value.
            DialogResult = true; // ダイアログを閉じる
        }

        private void clicked_cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false; // ダイアログを閉じる
        }

        private void edit_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Compares sender by reference; any box other than edit_r and edit_g counts as
                // blue.
                commit_editinput((sender == edit_r) ? e_channel.CHANNEL_R :
                    (sender == edit_g) ? e_channel.CHANNEL_G :
                    e_channel.CHANNEL_B);
                // Marking the key handled stops Enter and Escape from being routed any further.
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                cancel_editinput((sender == edit_r) ? e_channel.CHANNEL_R :
                    (sender == edit_g) ? e_channel.CHANNEL_G :
                    e_channel.CHANNEL_B);
                e.Handled = true;
            }
        }

        // カラーバーのコールバック
        private void colorbar_val_changed(float val, object sender)
        {
            // user_data is the bar that fired, as registered in the constructor.
            if (sender == colorbar_r)
            {
                result_.R = val;
                update_colorval_edit(e_channel.CHANNEL_R, val);
            }
            else if (sender == colorbar_g)
            {
                result_.G = val;
                update_colorval_edit(e_channel.CHANNEL_G, val);
            }
            else if (sender == colorbar_b)
            {
                result_.B = val;
                update_colorval_edit(e_channel.CHANNEL_B, val);
            }
            update_rectview_color();
        }


        // テキストエディットの内容コミット
        private void commit_editinput(e_channel ch)
        {
            String text = null;
            switch (ch)
            {
                case e_channel.CHANNEL_R:
                    text = edit_r.Text;
                    break;
                case e_channel.CHANNEL_G:
                    text = edit_g.Text;
                    break;
                case e_channel.CHANNEL_B:
                    text = edit_b.Text;
                    break;
            }
            if (text == null)
            {
                return;
            }
            float val = 0.0f;
            // Unparsable text restores the box from result_. Parsable text is clamped, so 1.7
            // commits 1.0 and the box is rewritten as 1.000.
            if (get_float_val(ref val, text))
            {
                switch (ch)
                {
                    case e_channel.CHANNEL_R:
                        result_.R = val;
                        break;
                    case e_channel.CHANNEL_G:
                        result_.G = val;
                        break;
                    case e_channel.CHANNEL_B:
                        result_.B = val;
                        break;
                }
                // The bar is updated through Pos, which does not notify the observer, so this does
                // not loop back into colorbar_val_changed.
                update_colorbar_control(ch);
                update_colorval_edit(ch, val);
                update_rectview_color();
            }
            else
            {
                cancel_editinput(ch);
            }
        }

        // テキストエディットの内容を取り消す
        private void cancel_editinput(e_channel ch)
        {
            // Escape, or a failed commit, replaces the typed text with the value already stored in
            // result_.
            switch (ch)
            {
                case e_channel.CHANNEL_R:
                    update_colorval_edit(ch, result_.R);
                    break;
                case e_channel.CHANNEL_G:
                    update_colorval_edit(ch, result_.G);
                    break;
                case e_channel.CHANNEL_B:
                    update_colorval_edit(ch, result_.B);
                    break;
            }
        }


        // テキストデータから値をパースして 0.0～1.0 (float) の範囲で取り出す
        // 成功したら, true を返す, 失敗したらfalse
        private Boolean get_float_val(ref float out_, String text)
        {
            float val = 0.0f;
            try
            {
                // InvariantCulture makes '.' the decimal separator whatever the user's locale;
                // empty or malformed text throws and is reported as false.
                val = float.Parse(text, CultureInfo.InvariantCulture.NumberFormat);
            }
            catch (Exception)
            {
                return false;
            }
            // Values outside 0..1 are pinned, so -0.2 becomes 0.0.
            val = Math.Max(0.0f, Math.Min(val, 1.0f));
            out_ = val;
            return true;
        }


        // カラーバーのポジション値を更新する
        private void update_colorbar_control(e_channel ch)
        {
            switch (ch)
            {
                case e_channel.CHANNEL_R:
                    colorbar_r.Pos = result_.R;
                    break;
                case e_channel.CHANNEL_G:
                    colorbar_g.Pos = result_.G;
                    break;
                case e_channel.CHANNEL_B:
                    colorbar_b.Pos = result_.B;
                    break;
            }
        }

        // テキストエディットボックスの更新
        private void update_colorval_edit(e_channel ch,
            float val)
        {
            switch (ch)
            {
                case e_channel.CHANNEL_R:
                    // Three decimals with '.', so 0.25 shows as 0.250.
                    edit_r.Text = String.Format(CultureInfo.InvariantCulture.NumberFormat, "{0:f3}", val);
                    break;
                case e_channel.CHANNEL_G:
                    edit_g.Text = String.Format(CultureInfo.InvariantCulture.NumberFormat, "{0:f3}", val);
                    break;
                case e_channel.CHANNEL_B:
                    edit_b.Text = String.Format(CultureInfo.InvariantCulture.NumberFormat, "{0:f3}", val);
                    break;
            }
        }

        // 色を更新する
        private void update_rectview_color()
        {
            rect_viewcolor.Fill = new SolidColorBrush(color32f_to_wincolor(result_));
        }

        // Color32f形式からWindows Media Color形式に変換する
        private Color color32f_to_wincolor(Color32f col)
        {
            Color win_col = new Color();
            // Scales 0..1 to 0..255 with round-half-up, so 0.5 gives 128; alpha is forced to 255,
            // so the preview is always opaque.
            win_col.R = (byte)((int)(col.R * 255.0f + 0.5f) & 0xFF);
            win_col.G = (byte)((int)(col.G * 255.0f + 0.5f) & 0xFF);
            win_col.B = (byte)((int)(col.B * 255.0f + 0.5f) & 0xFF);
            win_col.A = 0xFF;
            return win_col;
        }

        // カラーバーの変更observer
        private class colorbar_observer_t : ColorBar.abs_observer_t
        {
            /// <summary>
            /// The private default constructor means an observer cannot be made without a dialog to
            /// forward to.
            /// </summary>
            private colorbar_observer_t()
            {
            }
            public colorbar_observer_t(ColorSelDlg target)
            {
                target_ = target;
            }
            public override void value_changed(float value, object user_data)
            {
                // A nested class may call the enclosing class's private members, which is how the
                // bar event reaches the dialog.
                target_.colorbar_val_changed(value, user_data);
            }
            private ColorSelDlg target_;

        }
    }
}
