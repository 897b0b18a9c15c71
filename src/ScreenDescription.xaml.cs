/*
 * Shows one software's detail screen: the constructor decides whether to offer the extra checkbox,
 * fills the logo and texts from the Software and its Binary, and reports a display event to Google
 * Analytics. The back button swaps the main window back to its main screen. If the checkbox was
 * ticked here, it also ticks the matching checkbox there and records this screen as the one where
 * the choice was made. The main window's savedScreen must be a ScreenMain and the Software must
 * carry a non-null Binary, or the constructor throws.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;

using ZenroRa.SoftwareData;


namespace ZenroRa
{
    public partial class ScreenDescription : UserControl
    {
        private Software theSoft;
        public MainWindow mainWin;

        public ScreenDescription()
        {
            InitializeComponent();
        }

        public ScreenDescription(Software _theSoft)
        {
            this.theSoft = _theSoft;

            InitializeComponent();
            this.mainWin = (MainWindow)Application.Current.MainWindow;

            // check if PelreLix is selected (in main screen)
            // if yes, hide cbPelreLix
            if (((ScreenMain)mainWin.savedScreen).cbOrangeInside.IsChecked == true)
            {
                this.cbPelreLix.Visibility = Visibility.Hidden;
            }
            else
            {            
                // For "Tuiles" hide it
                if (theSoft.ProductName == "Tuiles d'actualité Orange" && theSoft.SoftType == Software.SoftwareType.E_OPTIONAL)
                {
                    cbPelreLix.Visibility = Visibility.Hidden;
                }
                else
                {
                    cbPelreLix.Visibility = Visibility.Visible;
                }

            // The checkbox is reset only in this branch; when it is hidden because the main screen
            // already has it checked, its state is left untouched.
            cbPelreLix.IsChecked = false;
            }

            // The logo file name comes from PermLink, which XMLParser trims to the text before its
            // first '/', e.g. "abc/x" loads ressources/Icons/Enabled/abc.png.
            softLogo.Source = new BitmapImage(new Uri("ressources/Icons/Enabled/" + theSoft.PermLink + ".png", UriKind.Relative));

            softName.Text = theSoft.ProductName;
            description.Text = theSoft.Binary.Desc;
            detaileddescription.Text = theSoft.Binary.DetailedDesc;

            // send statistc
            engine.GoogleAnalyticsSender sender = new engine.GoogleAnalyticsSender();
            sender.EventCategory = engine.StatsEnumTypes.ConvertEnumToStr(engine.StatsEnumTypes.Categories.SCREEN);
            sender.EventAction = engine.StatsEnumTypes.ConvertEnumToStr(engine.StatsEnumTypes.Actions.DISPLAY);
            sender.EventLabel = engine.StatsEnumTypes.ConvertEnumToStr(engine.StatsEnumTypes.Screens.DESCRIPTION);
            // Software types other than main or optional send the event without a product name.
            if (theSoft.SoftType == Software.SoftwareType.E_MAIN)
            {
                sender.MainSoft = theSoft.ProductName;
            }
            else if (theSoft.SoftType == Software.SoftwareType.E_OPTIONAL)
            {
                if (string.IsNullOrEmpty(sender.OptionalSoft1))
                {
                    sender.OptionalSoft1 = theSoft.ProductName;
                }
                else
                {
                    sender.OptionalSoft2 = theSoft.ProductName;
                }
            }
            sender.SendToGA();
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            mainWin.currentScreen = mainWin.mainScreen;
            // Content is switched before the cast below, so the checkbox that gets updated is the
            // one on the main screen.
            mainWin.body.Content = mainWin.mainScreen;
            mainWin.statCurrentScreen = engine.StatsEnumTypes.Screens.MAIN_SCREEN;

            // checking soft state - if cbInside checked: re-check it in mainScreen
            if (this.cbPelreLix.IsChecked == true)
            {
                ((ScreenMain)mainWin.body.Content).cbOrangeInside.IsChecked = true;
                // Tells the engine that the box was ticked from this description screen.
                mainWin.sEngine.ScreenCheckOI = engine.StatsEnumTypes.Screens.DESCRIPTION;
            }
        }

        private void cbPelreLix_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cbSender = (CheckBox)sender;
            // Bold while checked; the Unchecked handler restores normal weight.
            cbSender.FontWeight = FontWeights.Bold;
        }

        private void cbPelreLix_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox cbSender = (CheckBox)sender;
            cbSender.FontWeight = FontWeights.Normal;
        }
    }
}
