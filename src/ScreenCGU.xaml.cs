/*
 * Shows the CGU screen for a list of software and reports it to Google Analytics. The constructor
 * reads the main window's ScreenMain to decide whether its own cbOrangeInside box is shown. It
 * resizes wbCGU and the panels when the engine has no optional software, then sends a
 * screen-display event built from softList. btnRetour_Click puts mainScreen back into the main
 * window's body, copies a checked cbOrangeInside onto the main screen's box, and sends a close
 * event from the same list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ZenroRa.engine;

namespace ZenroRa
{
    /// <summary>
    /// Logique d'interaction pour ScreenCGU.xaml
    /// </summary>
    public partial class ScreenCGU : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Taken from Application.Current.MainWindow; every step here reaches mainScreen, body and
        /// sEngine through it.
        /// </summary>
        public MainWindow mainWin;
        private event EventHandler OnGuiCguSendStat;
        List<SoftwareData.Software> softList;

        public ScreenCGU(List<SoftwareData.Software> _softList)
        {
            InitializeComponent();
            mainWin = Application.Current.MainWindow as MainWindow;
            // si orange inside possible
            if (((ScreenMain)mainWin.mainScreen).cbOrangeInside.IsChecked == true)
            {
                // A box already checked on the main screen hides the local copy and gives its 90
                // units of height to wbCGU.
                cbOrangeInside.Visibility = Visibility.Hidden;
                wbCGU.Height = wbCGU.Height + 90;
            }
            else
            {
                // _softList needs at least one entry here or [0] throws; the box is also hidden
                // when that entry is the E_MAIN item with this exact ProductName.
                if (_softList[0].ProductName == "Page d'accueil Orange" && _softList[0].SoftType == SoftwareData.Software.SoftwareType.E_MAIN)
                {
                    cbOrangeInside.Visibility = Visibility.Hidden;
                    wbCGU.Height = wbCGU.Height + 90;
                }
                else
                {
                    cbOrangeInside.Visibility = Visibility.Visible;
                }

                // Starts unchecked, so btnRetour_Click only copies a check made on this screen.
                cbOrangeInside.IsChecked = false;
            }

            softList = _softList;
            // With the box also hidden, wbCGU changes by +90 - 120 = -30 overall.
            if (mainWin.sEngine.NoOptional)
            {
                Height = Height - 100;
                panOI.Margin = new Thickness(30, -120, 0, 0);
                panFooter.Margin = new Thickness(30, -120, 0, 0);
                wbCGU.Height = wbCGU.Height - 120;
            }

            //ga send screen
            GoogleAnalyticsSender googleSender;
            googleSender = new GoogleAnalyticsSender();
            googleSender.EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.SCREEN);
            googleSender.EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.DISPLAY);
            googleSender.EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.CGU);
            // The last E_MAIN entry sets MainSoft; the first E_OPTIONAL fills OptionalSoft1 and
            // each later one overwrites OptionalSoft2, so optionals A, B, C send A and C.
            foreach (SoftwareData.Software mySoft in softList)
            {
                if (mySoft.SoftType == SoftwareData.Software.SoftwareType.E_MAIN)
                {
                    googleSender.MainSoft = mySoft.ProductName;
                }
                else if (mySoft.SoftType == SoftwareData.Software.SoftwareType.E_OPTIONAL)
                {
                    if (string.IsNullOrEmpty(googleSender.OptionalSoft1))
                    {
                        googleSender.OptionalSoft1 = mySoft.ProductName;
                    }
                    else
                    {
                        googleSender.OptionalSoft2 = mySoft.ProductName;
                    }
                }
            }


            googleSender.SendToGA();
        }

        /*************************** BACK **********************************/
        private void btnRetour_Click(object sender, RoutedEventArgs e)
        {
            // The body is switched first because the cast below reads the checkbox through
            // body.Content.
            mainWin.currentScreen = mainWin.mainScreen;
            mainWin.body.Content = mainWin.mainScreen;
            mainWin.statCurrentScreen = StatsEnumTypes.Screens.MAIN_SCREEN;

            // An unchecked box leaves the main screen's box as it was; ScreenCheckOI records CGU
            // as the screen where the check was made.
            if (cbOrangeInside.IsChecked == true)
            {
                ((ScreenMain)(mainWin.body.Content)).cbOrangeInside.IsChecked = true;
                mainWin.sEngine.ScreenCheckOI = StatsEnumTypes.Screens.CGU;
            }

            // envoi stat
            GoogleAnalyticsSender googleSender = new GoogleAnalyticsSender();
            googleSender.EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.INTERACTION);
            googleSender.EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.CLOSE_CGU);
            // Only a default: any E_MAIN entry in softList overwrites it below. No EventLabel is
            // set for this event.
            googleSender.MainSoft = mainName.Text;
            foreach (SoftwareData.Software mySoft in softList)
            {
                if (mySoft.SoftType == SoftwareData.Software.SoftwareType.E_MAIN)
                {
                    googleSender.MainSoft = mySoft.ProductName;
                }
                else if (mySoft.SoftType == SoftwareData.Software.SoftwareType.E_OPTIONAL)
                {
                    if (string.IsNullOrEmpty(googleSender.OptionalSoft1))
                    {
                        googleSender.OptionalSoft1 = mySoft.ProductName;
                    }
                    else
                    {
                        googleSender.OptionalSoft2 = mySoft.ProductName;
                    }
                }
            }
            googleSender.SendToGA();
        }

        /// <summary>
        /// Bold while checked; the Unchecked handler restores normal weight.
        /// </summary>
        private void cbOrangeInside_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox tmpChbx = (CheckBox)sender;
            tmpChbx.FontWeight = FontWeights.Bold;
        }

        private void cbOrangeInside_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox tmpChbx = (CheckBox)sender;
            tmpChbx.FontWeight = FontWeights.Normal;
        }
    }
}
