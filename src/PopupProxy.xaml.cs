/*
 * Collects proxy credentials: the window centers itself over the main window's current screen, and
 * its button passes the login and secure password to the engine, then closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Security;


namespace ZenroRa
{
    public partial class PopupProxy : Window
    {
        MainWindow mainWin;

        public PopupProxy()
        {
            InitializeComponent();
            this.mainWin = (MainWindow)Application.Current.MainWindow;

            // E.g. main window Left 100, screen width 800 and popup width 400 give Left 100 + (800
            // − 400) / 2 = 300.
            this.Left = this.mainWin.Left + (this.mainWin.currentScreen.ActualWidth - this.Width) / 2;
            this.Top = this.mainWin.Top + (this.mainWin.currentScreen.ActualHeight - this.Height) / 2;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string sLogin = login_input.Text;
            SecureString ssPassword = pwd_input.SecurePassword;

            this.mainWin.sEngine.SetProxy(sLogin, ssPassword);

            this.Close();
        }
    }
}
