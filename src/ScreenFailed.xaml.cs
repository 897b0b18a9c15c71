/*
 * Shows the failure screen after a download or install error, loads a promotional image for a
 * suggested program and reports display and click events through GoogleAnalyticsSender. The
 * constructor takes the main window and its engine, downloads the promo picture into the user temp
 * directory, then picks the texts and the stats label from the failure type and network
 * availability. Retry puts the shared main screen back into the window body and restarts the XML
 * retrieval, a failed download or the installation. The click handlers label their stats as
 * INSTALL failure first, then no network as connection error, otherwise server error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZenroRa.engine;

namespace ZenroRa
{
    /// <summary>
    /// Logique d'interaction pour ScreenFailed.xaml
    /// </summary>
    public partial class ScreenFailed : UserControl
    {
        #region Variables

        /// <summary>
        /// Cast from Application.Current.MainWindow in the constructor; handlers use it to swap the
        /// body content and to reach the engine.
        /// </summary>
        public MainWindow mainWin;
        /// <summary>
        /// Replaced in the constructor by the engine's suggestion, whose PromoPic and PromoLink
        /// feed the image and the promo button.
        /// </summary>
        private SoftwareData.SuggestedSoft suggestedSoft = new SoftwareData.SuggestedSoft();
        /// <summary>
        /// Assigned from the constructor argument only in the INSTALL branch, so in every other
        /// case it keeps DOWNLOAD, which btnRetry_Click tests.
        /// </summary>
        public Engine.FailureType failureType = Engine.FailureType.DOWNLOAD;
        private event EventHandler OnGuiFailedSendStat;

        #endregion

        #region Main Method
        /// <summary>
        /// Constructeur
        /// </summary>
        public ScreenFailed(Engine.FailureType _failureType)
        {
            // Must run first, because it creates the named elements (imgPub, titleFailure,
            // panPub...) that the rest of the constructor writes to.
            InitializeComponent();

            // The cast throws if the application's main window is not a MainWindow, before any
            // text is set.
            mainWin = (MainWindow)Application.Current.MainWindow;
            this.suggestedSoft = mainWin.sEngine.getSuggestedSoft();

            // Any exception from the download, the image decoding or the promo stats is swallowed,
            // so imgPub keeps its XAML source and the texts below are still set; a failed download
            // also skips the promo display event.
            try
            {
                System.Net.WebClient client = new System.Net.WebClient();

                // Synchronous download on the UI thread; the path is plain concatenation, so
                // m_sUserTempDir must end with a separator, and each failure screen overwrites the
                // same file.
                client.DownloadFile(new Uri(suggestedSoft.PromoPic), mainWin.sEngine.m_sUserTempDir + "Pub_soft.png");
                using (FileStream fileStream = new FileStream(mainWin.sEngine.m_sUserTempDir + "Pub_soft.png", FileMode.Open))
                {
                    // OnLoad decodes the whole image now, so the stream can be closed by the using
                    // block without leaving the bitmap tied to a disposed stream.
                    imgPub.Source = BitmapFrame.Create(fileStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                }

                GoogleAnalyticsSender stats = new GoogleAnalyticsSender();
                stats.EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.PROMO);
                stats.EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.DISPLAY);

                // INSTALL gives INSTALL_ERROR and an available network gives SERVER_ERROR; with a
                // download failure and no network the label is left unset.
                if (_failureType == Engine.FailureType.INSTALL)
                {
                    stats.EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.INSTALL_ERROR);
                }
                else if (NetworkStatus.IsAvailable)
                {
                    stats.EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.SERVER_ERROR);
                }

                stats.PromoLink = suggestedSoft.PromoLink;
                stats.SendToGA();
            }
            catch (Exception) { }

            // Without optional programs the control is 100 units shorter, and negative top margins
            // pull the promo panel and the footer up into the freed space.
            if (mainWin.sEngine.NoOptional)
            {
                this.Height = this.Height - 100;
                panPub.Margin = new Thickness(0, -140, 0, 0);
                panFooter.Margin = new Thickness(30, -120, 0, 0);
            }

            // Three cases: install failure, download failure with a network (server texts) and
            // download failure without a network, where the XAML texts stay as they are and only
            // the connection-error stat is sent.
            if (_failureType == Engine.FailureType.INSTALL)
            {	
                titleFailure.Text = Engine.KS_FAILED_INSTALL_TITLE;
                description1.Text = Engine.KS_FAILED_INSTALL_TEXT;
                description2.Visibility = Visibility.Collapsed;
                description3.Visibility = Visibility.Visible;
                this.failureType = _failureType;

                // mainScreen must be a ScreenMain; an optional name still equal to KS_DEFAULT_NAME
                // is sent as an empty string, so unused slots do not appear as programs.
                GoogleAnalyticsSender stats = new GoogleAnalyticsSender(){
                    EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.SCREEN),
                    EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.DISPLAY),
                    EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.INSTALL_ERROR),
                    MainSoft = ((ScreenMain)this.mainWin.mainScreen).mainName.Text,
                    OptionalSoft1 = ((ScreenMain)this.mainWin.mainScreen).nameSoftOpt1.Text != Engine.KS_DEFAULT_NAME ? ((ScreenMain)this.mainWin.mainScreen).nameSoftOpt1.Text : "",
                    OptionalSoft2 = ((ScreenMain)this.mainWin.mainScreen).nameSoftOpt2.Text != Engine.KS_DEFAULT_NAME ? ((ScreenMain)this.mainWin.mainScreen).nameSoftOpt2.Text : ""
                };

                stats.SendToGA();

            }
            else if (NetworkStatus.IsAvailable)
            {	
                titleFailure.Text = Engine.KS_FAILED_DOWNLOAD_TITLE;
                description1.Text = Engine.KS_FAILED_DOWNLOAD_TEXT;
                description2.Text = Engine.KS_FAILED_DOWNLOAD_DETAILS;

                GoogleAnalyticsSender stats = new GoogleAnalyticsSender(){
                    EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.SCREEN),
                    EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.DISPLAY),
                    EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.SERVER_ERROR),
                    MainSoft = ((ScreenMain)this.mainWin.mainScreen).mainName.Text,
                    OptionalSoft1 = ((ScreenMain)this.mainWin.mainScreen).nameSoftOpt1.Text != Engine.KS_DEFAULT_NAME ? ((ScreenMain)this.mainWin.mainScreen).nameSoftOpt1.Text : "",
                    OptionalSoft2 = ((ScreenMain)this.mainWin.mainScreen).nameSoftOpt2.Text != Engine.KS_DEFAULT_NAME ? ((ScreenMain)this.mainWin.mainScreen).nameSoftOpt2.Text : ""
                };

                stats.SendToGA();

            }
            else
            {

                GoogleAnalyticsSender stats = new GoogleAnalyticsSender(){
                    EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.SCREEN),
                    EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.DISPLAY),
                    EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.CONNECTION_ERROR),
                    MainSoft = ((ScreenMain)this.mainWin.mainScreen).mainName.Text,
                    OptionalSoft1 = ((ScreenMain)this.mainWin.mainScreen).nameSoftOpt1.Text != Engine.KS_DEFAULT_NAME ? ((ScreenMain)this.mainWin.mainScreen).nameSoftOpt1.Text : "",
                    OptionalSoft2 = ((ScreenMain)this.mainWin.mainScreen).nameSoftOpt2.Text != Engine.KS_DEFAULT_NAME ? ((ScreenMain)this.mainWin.mainScreen).nameSoftOpt2.Text : ""
                };

                stats.SendToGA();

            }
        }
        #endregion

        #region Click Events

        /// <summary>
        /// Gestion du button Retry
        /// </summary>
        private void btnRetry_Click(object sender, RoutedEventArgs e)
        {
            // Set to DOWNLOAD unless the screen was built for an INSTALL failure, so this branch
            // covers both server and connection errors.
            if (failureType == Engine.FailureType.DOWNLOAD)
            {
                System.Collections.Generic.List<SoftwareData.Software> faillist = new System.Collections.Generic.List<SoftwareData.Software>();
                // The current screen, the displayed content and the screen used in stats are all
                // switched back to the main screen before the work restarts, so later progress
                // shows there.
                mainWin.currentScreen = mainWin.mainScreen;
                mainWin.body.Content = mainWin.mainScreen;
                mainWin.statCurrentScreen = StatsEnumTypes.Screens.MAIN_SCREEN;
                // While the engine is still in the E_DLD_XML state, the XML is fetched again
                // instead of any software download.
                if (mainWin.sEngine.m_eState == Engine.EngineState.E_DLD_XML)
                {
                    mainWin.sEngine.RetrieveXML();
                }
                else
                {
                    // Only the first entry, in SoftsList enumeration order, whose status is
                    // FAILED_DOWNLOAD is restarted: with failed keys 1 and 3, only key 1 is
                    // downloaded here. softsStatus is indexed by each key, so every key in
                    // SoftsList must have a status.
                    foreach (System.Collections.Generic.KeyValuePair<int, SoftwareData.Software> item in mainWin.sEngine.XmlData.SoftsList)
                    {
                        if (mainWin.sEngine.softsStatus[item.Key] == Engine.SoftState.FAILED_DOWNLOAD)
                        {
                            faillist.Add(item.Value);
                            mainWin.sEngine.DownloadSoft(item.Key);
                            break;
                        }
                    }
                }
            }
            else
            {
                // Install failure: after the same screen switch, the main screen itself restarts
                // the installation through RetryInstall.
                mainWin.currentScreen = mainWin.mainScreen;
                mainWin.body.Content = mainWin.mainScreen;
                mainWin.statCurrentScreen = StatsEnumTypes.Screens.MAIN_SCREEN;
                ((ScreenMain)mainWin.currentScreen).RetryInstall();
            }

            GoogleAnalyticsSender stats = new GoogleAnalyticsSender();
            stats.EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.INTERACTION);
            stats.EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.CLICK_RETRY);

            // Same label order as in the other click handlers: the failure type wins over the
            // network check.
            if (failureType == Engine.FailureType.INSTALL)
            {
                stats.EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.INSTALL_ERROR);
            }
            else if (!NetworkStatus.IsAvailable)
            {
                stats.EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.CONNECTION_ERROR);
            }
            else
            {
                stats.EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.SERVER_ERROR);
            }

            stats.SendToGA();
        }

        /// <summary>
        ///  Gestion du button Promo
        /// </summary>
        private void btnPromo_Click(object sender, RoutedEventArgs e)
        {
            GoogleAnalyticsSender stats = new GoogleAnalyticsSender();
            stats.EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.PROMO);
            stats.EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.CLICK);

            if (failureType == Engine.FailureType.INSTALL)
            {
                stats.EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.INSTALL_ERROR);
            }
            else if (!NetworkStatus.IsAvailable)
            {
                stats.EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.CONNECTION_ERROR);
            }
            else
            {
                stats.EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.SERVER_ERROR);
            }

            // The promo link goes with the click event, so the report names what was offered.
            stats.PromoLink = suggestedSoft.PromoLink;
            stats.SendToGA();

            try
            {
                // Opens only a non-empty absolute http or https link, through the shell's default
                // handler for the URL.
                if (!string.IsNullOrEmpty(suggestedSoft.PromoLink) && IsWebLink(suggestedSoft.PromoLink))
                {
                    Process.Start(suggestedSoft.PromoLink);
                }
            }
            catch (Exception)
            {
                // If the shell launch throws, the same link is passed to IExplore.exe as a second
                // attempt.
                try { Process.Start("IExplore.exe", suggestedSoft.PromoLink); }
                catch (Exception) { } // pas de navigateur : le lien n'est pas ouvert
            }

        }

        /// <summary>
        ///  Gestion du button Quitter
        /// </summary>
        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            GoogleAnalyticsSender stats = new GoogleAnalyticsSender();
            stats.EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.INTERACTION);
            stats.EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.CLICK_QUIT);

            if (failureType == Engine.FailureType.INSTALL)
            {
                stats.EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.INSTALL_ERROR);
            }
            else if (!NetworkStatus.IsAvailable)
            {
                stats.EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.CONNECTION_ERROR);
            }
            else
            {
                stats.EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.SERVER_ERROR);
            }

            stats.SendToGA();

            // Ends the process with code 0 right after SendToGA returns, without going back
            // through the main window.
            Environment.Exit(0);
        }
        #endregion

        private static bool IsWebLink(string link)
        {
            Uri uri;
            return Uri.TryCreate(link, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        private void lnkAppEtLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty("https://apps-catalog.example/"))
                {
                    // Opens the fixed catalog page with the default handler, with the same
                    // IExplore.exe fallback as btnPromo_Click.
                    Process.Start("https://apps-catalog.example/");
                }
            }
            catch (Exception)
            {
                try { Process.Start("IExplore.exe", "https://apps-catalog.example/"); }
                catch (Exception) { } // pas de navigateur : le lien n'est pas ouvert
            }
        }

        private void lnkAppEtLog_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Hover styling: underline and the highlight color, undone by lnkAppEtLog_MouseLeave.
            lnkAppEtLog.TextDecorations = TextDecorations.Underline;
            lnkAppEtLog.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#F16E00");
        }

        private void lnkAppEtLog_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Clearing the decorations and setting black restores the link's normal look;
            // BrushConverter parses the hex string on each call.
            lnkAppEtLog.TextDecorations = null;
            lnkAppEtLog.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#000000");
        }
    }
}
