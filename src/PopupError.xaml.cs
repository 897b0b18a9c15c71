/*
 * Shows an error window: the message constructor puts the given text in the title block, and its
 * button closes the window.
 */
using System.Windows;
using System.Windows.Controls;


namespace ZenroRa
{
    public partial class PopupError : Window
    {
        MainWindow mainWin;

        public PopupError()
        {
            InitializeComponent();
            this.mainWin = (MainWindow)Application.Current.MainWindow;
        }

        public PopupError(string ErrorMessage)
        {
            InitializeComponent();
            this.mainWin = (MainWindow)Application.Current.MainWindow;
            // Set after InitializeComponent, which creates the title element from the markup.
            title.Text = ErrorMessage;
        }

        private void Error_Btn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
