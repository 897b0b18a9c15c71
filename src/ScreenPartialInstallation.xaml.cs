/*
 * Final screen shown when at least one soft could not be installed. Its Quit button records the
 * click as an interaction event labelled with this screen, then ends the process.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZenroRa.engine;

namespace ZenroRa
{
    /// <summary>
    /// Logique d'interaction pour ScreenPartialInstallation.xaml : au moins un logiciel n'a pas pu être installé
    /// </summary>
    public partial class ScreenPartialInstallation : UserControl
    {
        public ScreenPartialInstallation()
        {
            InitializeComponent();
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            GoogleAnalyticsSender googleSender = new GoogleAnalyticsSender();
            googleSender.EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.INTERACTION);
            googleSender.EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.CLICK_QUIT);
            googleSender.EventLabel = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Screens.PARTIAL_SUCCESS_INSTALL);
            // SendToGA posts before it returns, so the event is sent before Environment.Exit stops
            // the process; the values go out lowercased, e.g. click_quit.
            googleSender.SendToGA();

            Environment.Exit(0);
        }
    }
}
