/*
 * Builds the quit-confirmation screen of an installer, reached from MainWindow, whose engine,
 * process list and saved screen it reads and changes. The constructor tries to show a
 * suggested-software promo image, hides the main close button and sends Google Analytics events.
 * Exit kills every process tree in mainWin.tabProcess and ends the program. Back puts
 * mainWin.savedScreen back in the body, sets the matching statistics screen and shows the close
 * button again. The promo link and the catalog link open in the default browser, with IExplore.exe
 * as a second try.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZenroRa.engine;
using ZenroRa.SoftwareData;

namespace ZenroRa
{
    /// <summary>
    /// Logique d'interaction pour screenExit.xaml
    /// </summary>
    public partial class ScreenExit
    {
        /// <summary>
        /// Taken from Application.Current.MainWindow in the constructor, so the cast there throws
        /// if the main window is not a MainWindow.
        /// </summary>
        public MainWindow mainWin;
        /// <summary>
        /// The empty instance from this initializer is replaced in the constructor by the engine's
        /// suggestion; btnPromo_Click later reads its PromoLink.
        /// </summary>
        private SuggestedSoft suggestedSoft = new SuggestedSoft();

        public ScreenExit()
        {
            InitializeComponent();
            mainWin = (MainWindow) Application.Current.MainWindow;
            suggestedSoft = mainWin.sEngine.getSuggestedSoft();

            try
            {
                var wc = new WebClient();
                // Any failure from here to the promo analytics call, such as a null PromoPic
                // making the Uri constructor throw, is swallowed by the catch below. The panel
                // then keeps its XAML visibility and no promo display event is sent.
                wc.DownloadFile(new Uri(suggestedSoft.PromoPic), mainWin.sEngine.m_sUserTempDir + "Pub_soft.png");

                using (var ms = new System.IO.FileStream(mainWin.sEngine.m_sUserTempDir + "Pub_soft.png", System.IO.FileMode.Open))
                {
                    // OnLoad decodes the whole image during Create, so the bitmap stays usable
                    // after the using block closes the file stream.
                    imgPub.Source = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                }

                // Reached only when the download and decode both succeeded, so the panel is never
                // shown without an image.
                panPub.Visibility = Visibility.Visible;

                //envoi requete Google Analytics
                GoogleAnalyticsSender ga = new GoogleAnalyticsSender
                {
                    EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.PROMO),
                    EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.DISPLAY),
                    EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.CONFIRM_QUIT),
                    PromoLink = suggestedSoft.PromoLink,
                };
                ga.SendToGA();
            }
            catch (Exception)
            {

            }
    
            //masque le bouton fermer
            mainWin.btnClose.Visibility = Visibility.Hidden;

            // With no optional software, the window loses 100 units of height and negative margins
            // pull the promo and footer panels up into the freed space.
            if (mainWin.sEngine.NoOptional)
            {
                Height -= 100;
                panPub.Margin = new Thickness(0, -140, 0, 0);
                panFooter.Margin = new Thickness(30, -120, 0, 0);
            }
            //envoi requete Google Analytics
            GoogleAnalyticsSender analytics = new GoogleAnalyticsSender
            {
                EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.SCREEN),
                EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.DISPLAY),
                EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.CONFIRM_QUIT),
                MainSoft = ((ScreenMain)mainWin.mainScreen).mainName.Text,
                OptionalSoft1 = ((ScreenMain)mainWin.mainScreen).nameSoftOpt1.Text != Engine.KS_DEFAULT_NAME ? ((ScreenMain)mainWin.mainScreen).nameSoftOpt1.Text : "",
                OptionalSoft2 = ((ScreenMain)mainWin.mainScreen).nameSoftOpt2.Text != Engine.KS_DEFAULT_NAME ? ((ScreenMain)mainWin.mainScreen).nameSoftOpt2.Text : ""
            };
            analytics.SendToGA();
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            Trace.WriteLine("Installer exited");
            // Null entries in tabProcess are skipped; each other entry has its whole tree killed
            // by pid.
            foreach (Process process in mainWin.tabProcess)
            {
                if (process != null)
                {
                    KillProcessAndChildrens(process.Id);
                }
            }
     
            //envoi requete Google Analytics
            GoogleAnalyticsSender analytics = new GoogleAnalyticsSender
            {
                EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.INTERACTION),
                EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.CLICK_QUIT),
                EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.CONFIRM_QUIT)
            };
            // Sent before Environment.Exit(0), because the call after Exit would never run.
            analytics.SendToGA();
            Environment.Exit(0);
        }

        /// <summary>
        /// Kills the process and then, recursively, every process that WMI lists with this pid as
        /// ParentProcessID, walking the tree depth first. The child query runs even when the kill
        /// failed or the process was already gone.
        /// </summary>
        private static void KillProcessAndChildrens(int pid)
        {
            try
            {
                var processToKill = Process.GetProcessById(pid);
                if (!processToKill.HasExited)
                {
                    processToKill.Kill();
                }
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process has this id.
                Trace.WriteLine("Process already exited.");
            }
            catch (InvalidOperationException)
            { // sorti entre HasExited et Kill
                Trace.WriteLine("Process already exited.");
            }
            catch (System.ComponentModel.Win32Exception ex)
            { // en cours de sortie, ou accès refusé
                Trace.WriteLine("Process not killed: " + ex.Message);
            }

            // The pid is an int, so the concatenated query holds only digits. Each child found
            // passes through this same method, so grandchildren are reached too.
            using (var searcher = new ManagementObjectSearcher
                ("Select * From Win32_Process Where ParentProcessID=" + pid))
            using (var moc = searcher.Get())
            {
                if (moc != null)
                {
                    foreach (ManagementObject mo in moc)
                    {
                        KillProcessAndChildrens(Convert.ToInt32(mo["ProcessID"])); //kill child processes(also kills childrens of childrens etc.)
                    }
                }
            }
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            // Both fields point at the saved screen, so later navigation treats it as current
            // again.
            mainWin.currentScreen = mainWin.savedScreen;
            mainWin.body.Content = mainWin.savedScreen;

            // Maps the restored screen's type to its statistics screen. If no type matches,
            // statCurrentScreen keeps its previous value.
            if (mainWin.savedScreen.GetType() == typeof(ScreenMain))
            {
                mainWin.statCurrentScreen = StatsEnumTypes.Screens.MAIN_SCREEN;
            }else
            if (mainWin.savedScreen.GetType() == typeof(ScreenCGU))
            {
                mainWin.statCurrentScreen = StatsEnumTypes.Screens.CGU;
            }
            else
            if (mainWin.savedScreen.GetType() == typeof(ScreenDescription))
            {
                mainWin.statCurrentScreen = StatsEnumTypes.Screens.DESCRIPTION;
            }else
            if (mainWin.savedScreen.GetType() == typeof(ScreenFailed))
            {
                // For a failure screen, an INSTALL failure counts as an install error. Any other
                // failure counts as a connection error when the network is unavailable and as a
                // server error otherwise.
                if (((ScreenFailed)mainWin.savedScreen).failureType == Engine.FailureType.INSTALL)
                {
                    mainWin.statCurrentScreen = StatsEnumTypes.Screens.INSTALL_ERROR;
                }
                else if (!NetworkStatus.IsAvailable)
                {
                    mainWin.statCurrentScreen = StatsEnumTypes.Screens.CONNECTION_ERROR;
                }else
                {
                    mainWin.statCurrentScreen = StatsEnumTypes.Screens.SERVER_ERROR;
                }
            }else
            if (mainWin.savedScreen.GetType() == typeof(ScreenFinish))
            {
                mainWin.statCurrentScreen = StatsEnumTypes.Screens.SUCCESS_INSTALL;
            }
            else if (mainWin.savedScreen.GetType() == typeof(ScreenPartialInstallation))
            {
                mainWin.statCurrentScreen = StatsEnumTypes.Screens.PARTIAL_SUCCESS_INSTALL;
            }

            // Undoes the constructor's hiding of the close button.
            mainWin.btnClose.Visibility = Visibility.Visible;
        }

        private void btnPromo_Click(object sender, RoutedEventArgs e)
        {
            //envoi requete Google Analytics
            GoogleAnalyticsSender analytics = new GoogleAnalyticsSender
            {
                EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.PROMO),
                EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.CLICK),
                EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.CONFIRM_QUIT),
                PromoLink = suggestedSoft.PromoLink
            };
            // The click is counted before the link is checked, so it is recorded even when nothing
            // opens.
            analytics.SendToGA();

            Uri promoUri;
            // Only a non-empty absolute http or https address goes on to Process.Start. For
            // example, a relative path or a "file:" address returns here.
            if (String.IsNullOrEmpty(suggestedSoft.PromoLink)
                || !Uri.TryCreate(suggestedSoft.PromoLink, UriKind.Absolute, out promoUri)
                || (promoUri.Scheme != Uri.UriSchemeHttp && promoUri.Scheme != Uri.UriSchemeHttps))
            {
                return;
            }

            try
            {
                // Starting a URL uses the shell's association for the scheme. If that throws,
                // IExplore.exe is tried with the same address, and a second failure leaves the
                // link unopened.
                System.Diagnostics.Process.Start(promoUri.AbsoluteUri);
            }
            catch (Exception)
            {
                try { System.Diagnostics.Process.Start("IExplore.exe", promoUri.AbsoluteUri); }
                catch (Exception) { } // pas de navigateur : le lien n'est pas ouvert
            }
        }

        /// <summary>
        /// Same sequence as the promo click, with a fixed address and no validation step: count the
        /// click, then open the link with the same two-step browser launch.
        /// </summary>
        private void lnkAppEtLog_Click(object sender, RoutedEventArgs e)
        {
            //envoi requete Google Analytics
            GoogleAnalyticsSender analytics = new GoogleAnalyticsSender
            {
                EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.INTERACTION),
                EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.CLICK_STORE_LINK),
                EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.CONFIRM_QUIT)
            };
            analytics.SendToGA();

            try
            {
                System.Diagnostics.Process.Start("https://software-catalog.example/");
            }
            catch (Exception)
            {
                try { System.Diagnostics.Process.Start("IExplore.exe", "https://software-catalog.example/"); }
                catch (Exception) { } // pas de navigateur : le lien n'est pas ouvert
            }
        }

        private void lnkAppEtLog_MouseEnter(object sender, MouseEventArgs e)
        {
            lnkAppEtLog.FontWeight = FontWeights.SemiBold;
            lnkAppEtLog.TextDecorations = TextDecorations.Underline;
            // Hover styling: semi-bold, underlined, with a brush converted from a hex string.
            lnkAppEtLog.Foreground = (SolidColorBrush) new BrushConverter().ConvertFrom("#F16E00");
        }

        private void lnkAppEtLog_MouseLeave(object sender, MouseEventArgs e)
        {
            lnkAppEtLog.FontWeight = FontWeights.SemiBold;
            // Leaving keeps the semi-bold weight and only removes the underline and the hover
            // brush.
            lnkAppEtLog.TextDecorations = null;
            lnkAppEtLog.Foreground = (SolidColorBrush) new BrushConverter().ConvertFrom("#000000");
        }
    }
}
