using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using ZenroRa.SoftwareData;


namespace ZenroRa
{
    /// <summary>
    /// Popup de description d'un logiciel optionnel (survol de son nom dans ScreenMain)
    /// </summary>
    public partial class PopupDescription : UserControl
    {
        private Software theSoft;
        public MainWindow mainWin;

        public PopupDescription(Software _theSoft)
        {
            this.theSoft = _theSoft;

            InitializeComponent();
            // Requires the application's main window to be a MainWindow, otherwise the cast
            // throws.
            this.mainWin = (MainWindow)Application.Current.MainWindow;
        }

        // ouvre l'écran de description du logiciel ; son bouton Retour revient à l'écran principal
        private void lnkDetails_Click(object sender, RoutedEventArgs e)
        {
            ((Popup)this.Parent).IsOpen = false;
            // Saved before switching, because ScreenDescription reads the main screen's checkbox
            // through savedScreen.
            mainWin.savedScreen = mainWin.mainScreen;

            ScreenDescription screenDescription = new ScreenDescription(theSoft);
            mainWin.currentScreen = screenDescription;
            mainWin.body.Content = screenDescription;
            mainWin.statCurrentScreen = engine.StatsEnumTypes.Screens.DESCRIPTION;
        }
    }
}
