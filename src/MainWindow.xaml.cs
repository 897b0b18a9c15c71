using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ZenroRa.engine;

namespace ZenroRa
{
    /// <summary>
    /// Fenêtre principale : porte le moteur et l'écran affiché (body)
    /// </summary>
    public partial class MainWindow : Window
    {
        #region MEMBERS
        public Engine sEngine;
        public UserControl currentScreen;
        public UserControl mainScreen;
        public UserControl savedScreen;
        public StatsEnumTypes.Screens statCurrentScreen;
        public Process[] tabProcess = new Process[4];
        public int countProcess = 0;
        #endregion

        public MainWindow()
        {
            InitializeComponent();

            // le moteur avant tout écran (ScreenMain le lit dans son constructeur)
            sEngine = new Engine();
            sEngine.OnTerminateApp += new AsyncCompletedEventHandler(sEngine_OnTerminateApp);
            sEngine.m_oDownloader.OnProxyAuthentRequired += new AsyncCompletedEventHandler(Downloader_OnProxyAuthentRequired);

            ScreenMain screenMain = new ScreenMain();
            body.Content = screenMain;
            mainScreen = screenMain;
            currentScreen = screenMain;
        }

        #region Events
        /// <summary>
        /// Fin demandée par le moteur : message du service, échec du téléchargement du XML, ou XML illisible
        /// </summary>
        private void sEngine_OnTerminateApp(object sender, AsyncCompletedEventArgs e)
        {
            if (sender is string)
            { // message d'erreur envoyé par le service
                new PopupError((string)sender).ShowDialog();
                Environment.Exit(0);
            }
            else if (sender is Downloader)
            { // le XML n'a pas pu être téléchargé : Réessayer le redemande
                ScreenFailed screenFailed = new ScreenFailed(Engine.FailureType.DOWNLOAD);
                currentScreen = screenFailed;
                body.Content = screenFailed;
                statCurrentScreen = NetworkStatus.IsAvailable ? StatsEnumTypes.Screens.SERVER_ERROR : StatsEnumTypes.Screens.CONNECTION_ERROR;
            }
            else
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Le proxy demande une authentification : l'identifiant saisi est transmis au moteur, puis le téléchargement reprend
        /// </summary>
        private void Downloader_OnProxyAuthentRequired(object sender, AsyncCompletedEventArgs e)
        {
            new PopupProxy().ShowDialog();
        }

        /// <summary>
        /// Bouton fermer : écran de confirmation de sortie
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            savedScreen = (UserControl)body.Content;

            ScreenExit screenExit = new ScreenExit();
            currentScreen = screenExit;
            body.Content = screenExit;
        }
        #endregion
    }
}
