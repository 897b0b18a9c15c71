/*
 * Shows the end-of-install screen: it lays out the logos of installed software, tries to load and
 * show a promoted-software picture, and reports what happened to Google Analytics. The constructor
 * walks the engine's softsStatus twice, once for logos and once to build the screen event, and
 * uses only INSTALLED entries both times. The promo picture is downloaded into the engine's temp
 * folder and read back from there; any failure in that step is swallowed, so the screen still
 * opens. Each button handler sends its interaction event before acting. It then either ends the
 * process or opens a web page in the default browser, with IExplore.exe as the fallback.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Media;
using ZenroRa.engine;

namespace ZenroRa
{
    /// <summary>
    /// Logique d'interaction pour ScreenFinish.xaml
    /// </summary>
    public partial class ScreenFinish : System.Windows.Controls.UserControl
    {
        public MainWindow mainWin;
        private event EventHandler OnGuiSendStat;
        /// <summary>
        /// Replaced in the constructor by the engine's suggestion; its PromoPic feeds the picture
        /// download, and its PromoLink is sent with stats and opened by btnPromo_Click.
        /// </summary>
        SoftwareData.SuggestedSoft suggestedSoft = new SoftwareData.SuggestedSoft();

        public ScreenFinish()
        {
            InitializeComponent();
            mainWin = Application.Current.MainWindow as MainWindow;
            //recup soft suggestion
            suggestedSoft = mainWin.sEngine.getSuggestedSoft();

            // logo principal (si donnée présente)
            foreach (KeyValuePair<int, Engine.SoftState> kvp in mainWin.sEngine.softsStatus)
            {
                // softsStatus keys are used as indexes into SoftsList. The first installed
                // optional fills opt1Logo and each later one overwrites opt2Logo; every icon comes
                // from ressources/Icons/Installed/<PermLink>.png.
                SoftwareData.Software mySoft = mainWin.sEngine.XmlData.SoftsList[kvp.Key];
                if (kvp.Value == Engine.SoftState.INSTALLED)
                {
                    if (mySoft.SoftType == SoftwareData.Software.SoftwareType.E_MAIN)
                    {
                        mainLogo.Source = new BitmapImage(new System.Uri("ressources/Icons/Installed/" + mySoft.PermLink + ".png", UriKind.Relative));
                    }
                    if (mySoft.SoftType == SoftwareData.Software.SoftwareType.E_OPTIONAL)
                    {
                        if (opt1Logo.Source == null)
                        {
                            opt1Logo.Source = new BitmapImage(new System.Uri("ressources/Icons/Installed/" + mySoft.PermLink + ".png", UriKind.Relative));
                        }
                        else
                        {
                            opt2Logo.Source = new BitmapImage(new System.Uri("ressources/Icons/Installed/" + mySoft.PermLink + ".png", UriKind.Relative));
                        }
                    }
                }
            }

            // Everything up to the promo stat shares one try. A null or malformed PromoPic, a
            // failed download or an unreadable file skips the rest, so panPub is not made visible
            // here and no promo display event is sent.
            try
            {
                // chargement image publicitaire
                WebClient myClient = new WebClient();
                myClient.DownloadFile(new Uri(suggestedSoft.PromoPic), mainWin.sEngine.m_sUserTempDir + "Pub_soft.png");
                // create a stream to open a image file (note that this image file is opened in read only.)
                using (FileStream PubStream = new FileStream(mainWin.sEngine.m_sUserTempDir + "Pub_soft.png", FileMode.Open))
                {
                    // OnLoad decodes the whole picture before the using block disposes the stream,
                    // so the image does not depend on the file once this returns.
                    imgPub.Source = BitmapFrame.Create(PubStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                }
                // Publication soft sugg.
                panPub.Visibility = Visibility.Visible;

                //send info dispaly pub
                GoogleAnalyticsSender googleSender = new GoogleAnalyticsSender();
                googleSender.EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.PROMO);
                googleSender.EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.DISPLAY);
                googleSender.EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.SUCCESS_INSTALL);
                googleSender.PromoLink = suggestedSoft.PromoLink;
                googleSender.SendToGA();
            }
            catch (Exception)
            {
            }

            // The main window's close button is hidden, and nothing in this screen shows it again.
            mainWin.btnClose.Visibility = Visibility.Hidden;
            // Without optional software the control is 100 shorter and panPub and panFooter move
            // up.
            if (mainWin.sEngine.NoOptional)
            {
                Height = Height - 100;
                panPub.Margin = new Thickness(0, -140, 0, 0);
                panFooter.Margin = new Thickness(30, -120, 0, 0);
            }

            //ga send screen
            GoogleAnalyticsSender googleSender2;
            googleSender2 = new GoogleAnalyticsSender();
            googleSender2.EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.SCREEN);
            googleSender2.EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.DISPLAY);
            googleSender2.EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.SUCCESS_INSTALL);

            foreach (int i in mainWin.sEngine.softsStatus.Keys)
            {
                SoftwareData.Software mySoft = mainWin.sEngine.XmlData.SoftsList[i];
                // The entry was fetched by key i but its status is read by mySoft.ID, so this
                // relies on each entry's ID equalling its key; an ID missing from softsStatus
                // makes the indexer throw.
                if (mainWin.sEngine.softsStatus[mySoft.ID] == Engine.SoftState.INSTALLED)
                {
                    // Same slot rule as the logos: the last E_MAIN sets MainSoft, the first
                    // optional goes to OptionalSoft1, and any later one overwrites OptionalSoft2.
                    if (mySoft.SoftType == SoftwareData.Software.SoftwareType.E_MAIN)
                    {
                        googleSender2.MainSoft = mySoft.ProductName;
                    }
                    else if (mySoft.SoftType == SoftwareData.Software.SoftwareType.E_OPTIONAL)
                    {
                        if (string.IsNullOrEmpty(googleSender2.OptionalSoft1))
                        {
                            googleSender2.OptionalSoft1 = mySoft.ProductName;
                        }
                        else
                        {
                            googleSender2.OptionalSoft2 = mySoft.ProductName;
                        }
                    }
                }
            }
            googleSender2.SendToGA();
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            GoogleAnalyticsSender googleSender = new GoogleAnalyticsSender();
            googleSender.EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.INTERACTION);
            googleSender.EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.CLICK_QUIT);
            googleSender.EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.SUCCESS_INSTALL);
            // Sent before Environment.Exit, which ends the process with code 0 and runs nothing
            // after it in this method.
            googleSender.SendToGA();

            Environment.Exit(0);
        }

        private void btnPromo_Click(object sender, RoutedEventArgs e)
        {
            GoogleAnalyticsSender googleSender = new GoogleAnalyticsSender();
            googleSender.EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.PROMO);
            googleSender.EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.CLICK);
            googleSender.EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.SUCCESS_INSTALL);
            googleSender.PromoLink = suggestedSoft.PromoLink;
            googleSender.SendToGA();

            // ouvrir le lien dans le navigateur par défaut
            try
            {
                // Only non-empty absolute http or https links are handed to the shell; anything
                // else is ignored without a message.
                if (!string.IsNullOrEmpty(suggestedSoft.PromoLink) && IsWebLink(suggestedSoft.PromoLink))
                {
                    System.Diagnostics.Process.Start(suggestedSoft.PromoLink);
                }
            }
            catch (Exception)
            {
                // Reached only when the shell start threw, so the link has already passed
                // IsWebLink; if IExplore.exe cannot start either, the click does nothing.
                try { System.Diagnostics.Process.Start("IExplore.exe", suggestedSoft.PromoLink); }
                catch (Exception) { } // pas de navigateur : le lien n'est pas ouvert
            }
        }

        /// <summary>
        /// TryCreate with UriKind.Absolute rejects relative text, so a bare host name without a
        /// scheme gives false, and file or mailto URIs fail the scheme test.
        /// </summary>
        private static bool IsWebLink(string link)
        {
            Uri uri;
            return Uri.TryCreate(link, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        private void lnkAppEtLog_Click(object sender, RoutedEventArgs e)
        {
            GoogleAnalyticsSender googleSender = new GoogleAnalyticsSender();
            googleSender.EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.INTERACTION);
            googleSender.EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.CLICK_STORE_LINK);
            googleSender.EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.SUCCESS_INSTALL);
            googleSender.SendToGA();

            try
            {
                // Opens the fixed store address the same way as btnPromo_Click, with the same
                // IExplore.exe fallback and the same silence on failure.
                if (!string.IsNullOrEmpty("https://applications-et-logiciels.example/"))
                {
                    Process.Start("https://applications-et-logiciels.example/");
                }
            }
            catch (Exception)
            {
                try { Process.Start("IExplore.exe", "https://applications-et-logiciels.example/"); }
                catch (Exception) { } // pas de navigateur : le lien n'est pas ouvert
            }
        }

        /// <summary>
        /// Hover styling adds an underline and a highlight brush, which MouseLeave resets to no
        /// decoration and black.
        /// </summary>
        private void lnkAppEtLog_MouseEnter(object sender, MouseEventArgs e)
        {
            lnkAppEtLog.TextDecorations = TextDecorations.Underline;
            lnkAppEtLog.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFrom("#F16E00"));
        }

        private void lnkAppEtLog_MouseLeave(object sender, MouseEventArgs e)
        {
            lnkAppEtLog.TextDecorations = null;
            lnkAppEtLog.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFrom("#000000"));
        }
    }
}
