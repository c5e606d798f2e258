/*
 * On startup, creates one MainController, passes it to a new MainWindow and shows that window.
 */
using System.Windows;

namespace ui
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        private void app_startup(object sender, StartupEventArgs e)
        {
            MainController mc = new MainController();
            MainWindow win = new MainWindow(mc);
            win.Show();
        }
    }
}
