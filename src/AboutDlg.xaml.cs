/*
 * Shows version and edition text in two labels. set_version and set_edition only store the strings
 * in fields, and initialize copies them into the labels. initialize must therefore run after both
 * setters, or the labels show empty text.
 */
using System.Windows;
using System.Windows.Controls;

namespace ui
{
    /// <summary>
    /// AboutDlg.xaml の相互作用ロジック
    /// </summary>
    public partial class AboutDlg : Window
    {
        private string version_ = "";
        private string edition_ = "";

        public AboutDlg()
        {
            InitializeComponent();
        }

        // 初期化. 各種データを設定する
        internal void initialize()
        {
            label_version.Content = version_;
            label_edition.Content = edition_;
        }
        
        internal void set_version(string version)
        {
            version_ = version;
        }

        internal void set_edition(string edition)
        {
            edition_ = edition;
        }

    }
}
