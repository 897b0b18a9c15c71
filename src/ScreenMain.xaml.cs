using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security;
using System.Web;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;
using System.Xml.Serialization;
using System.Diagnostics;
using System.ComponentModel;
using System.Collections.Generic;
using ZenroRa.SoftwareData;
using ZenroRa.engine;

namespace ZenroRa
{
    /// <summary>
    /// Logique d'interaction pour ScreenMain.xaml
    /// </summary>
    public partial class ScreenMain : UserControl
    {
        /// <summary>
        /// The first screen. It drives the whole sequence: the main soft's download, then the
        /// selected optionals and the protect option, one installer per soft, and a registry check
        /// for each result.
        /// </summary>
        public MainWindow mainWin;

        private delegate void DelegateEndInstallation();

        private delegate void UpdateProgressBarDelegate(DependencyProperty dp, Object value);

        /// <summary>
        /// -2 marks an unfilled slot. It stays apart from -1, which getNext returns for "nothing
        /// next", and from 0, which getNext uses for the protect option. RetryInstall tests &gt; 0
        /// to skip unfilled slots.
        /// </summary>
        private int mainSoftId = -2;
        private int firstOptionalSoftId = -2;
        private int secondOptionalSoftId = -2;

        /// <summary>
        /// Stays 0 when the XML has no E_PROTECT entry.
        /// </summary>
        private int oiId;
        /// <summary>
        /// Installed counts successes only; Treated counts successes and failures. The run is over
        /// when Treated equals Selected.
        /// </summary>
        private int nbrSoftsInstalled = 0;
        /// <summary>
        /// Starts at 1 for the main soft, which is always installed. UpdateControlsOnInstall adds
        /// one per enabled optional. Example: main plus optional 1 gives 2. If main succeeds and
        /// optional 1 fails, Treated is 2 and Installed is 1, which is a partial install.
        /// </summary>
        private int nbrSoftsSelected = 1;
        private int nbrSoftsTreated = 0;

        /// <summary>
        /// Set when the protect option is queued. p_ExitedMain's hidden-window path only exits
        /// while this is false, and p_ExitedOI clears it.
        /// </summary>
        private bool OITreated = false;

        #region Initialisation
        /// <summary>
        /// Classe instanciée au lancement de l'installateur. Contient la première screen : l'écran principal. 
        /// Gère aussi les textes des popups de description des softs optionnels ainsi que les liens dans le footer.
        /// </summary>
        public ScreenMain()
        {
            this.InitializeComponent();

            mainWin = (MainWindow)Application.Current.MainWindow;

            nameSoftOpt1.Text = Engine.KS_DEFAULT_NAME;
            nameSoftOpt2.Text = Engine.KS_DEFAULT_NAME;

            // Subscribed before RetrieveXML so the handler is in place if the engine raises the
            // event during the call.
            mainWin.sEngine.OnXmlRetrieved += new AsyncCompletedEventHandler(XmlRetrieved);
            mainWin.sEngine.RetrieveXML();
            mainWin.sEngine.m_oDownloader.OnDownloadStepIncreased +=
                    new System.Net.DownloadProgressChangedEventHandler(OnDownloadStepIncreased);
            mainWin.sEngine.OnDownloadCompleted +=
                    new System.ComponentModel.AsyncCompletedEventHandler(sEngine_OnDownloadCompleted);

            // Saved so the failure, CGU and exit screens can put this screen back.
            mainWin.mainScreen = (UserControl)mainWin.body.Content;
        }

        /// <summary>
        /// Gestion de l'événement de récupération du XML depuis la fonction du code engine.cs
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void XmlRetrieved(object sender, AsyncCompletedEventArgs e)
        {
            // Une fois le XML récupéré et désérialisé, on peut afficher la fenêtre
            mainWin.Visibility = Visibility.Visible;
            // FillFromXML must run before UpdateControlsAfterXMLRetrieved and before the stat
            // below, because both read the optional names it writes.
            Trace.WriteLine("XML successfully retrieved");

            FillFromXML(); //on met à jour les données à afficher
            UpdateControlsAfterXMLRetrieved();

            // Google Analytics - envoi de données (affichage de l'écran 1)
            GoogleAnalyticsSender sender1 = new GoogleAnalyticsSender();
            sender1.EventCategory = StatsEnumTypes.ConvertEnumToStr(
                StatsEnumTypes.Categories.SCREEN);
            sender1.EventAction = StatsEnumTypes.ConvertEnumToStr(
                StatsEnumTypes.Actions.DISPLAY);
            sender1.EventLabel = StatsEnumTypes.ConvertEnumToStr(
                StatsEnumTypes.Screens.MAIN_SCREEN);
            sender1.MainSoft = mainName.Text;

            // KS_DEFAULT_NAME marks an empty slot, which is not sent.
            if (nameSoftOpt1.Text != Engine.KS_DEFAULT_NAME)
            {
                sender1.OptionalSoft1 = nameSoftOpt1.Text;
            }

            if (nameSoftOpt2.Text != Engine.KS_DEFAULT_NAME)
            {
                sender1.OptionalSoft2 = nameSoftOpt2.Text;
            }

            sender1.SendToGA(); // envoi à GA
        }

        /// <summary>
        /// Remplit les divers controls à partir des données présentes dans l'objet XML une fois désérialisé.
        /// </summary>
        protected void FillFromXML()
        {
            // Walks the softsStatus keys in dictionary order. The first shown E_OPTIONAL fills
            // slot 1 and the next fills slot 2; a third would overwrite slot 2. An optional's
            // Style is its selection state: getNext, the CGU text and install all read it.
            Software currentSoft;
            byte[] detDescCodage;

            // Remplissage des variables métiers concernant les 3 softs (variables dans la classe désérialisée)
            // Et également les controls à afficher à l'utilisateur
            foreach (int id in mainWin.sEngine.softsStatus.Keys)
            {
                currentSoft = mainWin.sEngine.XmlData.SoftsList[id];
                switch (currentSoft.SoftType)
                {
                    case Software.SoftwareType.E_MAIN:
                        mainName.Text = currentSoft.ProductName; // Nom du soft à inner dans le control TextBlock correspondant;
                        description.Text = currentSoft.Binary.Desc; // Description du soft à inner dans le control TextBlock correspondant;

                        // Reinterprets the text: bytes in the system ANSI code page are decoded as
                        // UTF-8. On a code page 1252 machine, "Ã©" gives the bytes C3 A9, which
                        // decode to "é". The result is written back into the shared Software
                        // object, so running this twice on the same data converts it twice.
                        detDescCodage = System.Text.Encoding.Default.GetBytes(currentSoft.Binary.DetailedDesc);
                        currentSoft.Binary.DetailedDesc = System.Text.Encoding.UTF8.GetString(detDescCodage);
                        detaileddescription.Text = currentSoft.Binary.DetailedDesc;

                        mainLogo.Source = new BitmapImage(new Uri(@"ressources/Icons/Enabled/" +
                            currentSoft.PermLink + @".png", UriKind.Relative)); // logo du soft

                        // Exact string match. For this main product the protect option is
                        // unchecked and hidden, so getNext never queues it.
                        if (currentSoft.ProductName == "Page d'accueil Orange")
                        {// La home page Orange ne doit pas avoir la box OI pré-cochée et rendre celle-ci invisible
                            cbOrangeInside.IsChecked = false;
                            cbOrangeInside.Visibility = Visibility.Hidden;
                        }

                        mainSoftId = currentSoft.ID;
                        break;

                    case Software.SoftwareType.E_OPTIONAL:
                        Version realOsVer = Environment.OSVersion.Version;

                        // This optional is skipped entirely when the engine reports "ten" and the
                        // build is below 17763. Its slot then stays free for the next optional.
                        // The build comes from Environment.OSVersion, whose value depends on the
                        // application manifest.
                        if (currentSoft.ProductName == "Tuiles d'actualité Orange" && mainWin.sEngine.m_sDetectedOsVersion == "ten" &&
                            realOsVer.Build < 17763) break;

                        if (nameSoftOpt1.Text == Engine.KS_DEFAULT_NAME)
                        {
                            nameSoftOpt1.Text = currentSoft.ProductName;
                            // Only this product starts preselected, with the enabled style and
                            // logo. Every other optional, and slot 2 always, starts disabled until
                            // the user clicks its logo.
                            if (currentSoft.ProductName == "Tuiles d'actualité Orange")
                            {
                                nameSoftOpt1.Style = (Style)this.FindResource("softOptEnabled");

                                // logo du soft préselectionné en activé (1ier)
                                optLogo1.Source = new BitmapImage(new Uri(@"ressources/Icons/Enabled/" +
                                currentSoft.PermLink + @".png", UriKind.Relative));
                            }
                            else
                            {
                                // logo du soft en dégrisé (1ier)
                                optLogo1.Source = new BitmapImage(new Uri(@"ressources/Icons/Disabled/" +
                                currentSoft.PermLink + @".png", UriKind.Relative));
                            }
                            firstOptionalSoftId = currentSoft.ID;
                        }
                        else
                        {
                            nameSoftOpt2.Text = currentSoft.ProductName;
                            // logo du soft en dégrisé (2e)
                            optLogo2.Source = new BitmapImage(new Uri(@"ressources/Icons/Disabled/" +
                                currentSoft.PermLink + @".png", UriKind.Relative));

                            secondOptionalSoftId = currentSoft.ID;
                        }
                        break;

                    // The protect option has no row on screen; only its ID is kept.
                    case Software.SoftwareType.E_PROTECT:
                        oiId = currentSoft.ID;
                        break;
                }
            }
            Trace.WriteLine("Infos filled from XML received.");
        }
        #endregion
        #region Updaters
        /// <summary>
        /// Met à jour les controles avec les données récupérées depuis les variables métiers.
        /// </summary>
        private void UpdateControlsAfterXMLRetrieved()
        {
            // NoOptional set here is read later by ScreenFailed and ScreenFinish, which apply the
            // same 100-pixel height cut and margins.
            if (nameSoftOpt1.Text != Engine.KS_DEFAULT_NAME)
            { // Rend visible le logiciel optionnel 1 si il existe bien
                txtOptional.Visibility = Visibility.Visible;
                spOpt1.Visibility = Visibility.Visible;
                btnLogo1.Visibility = Visibility.Visible;
            }

            if (nameSoftOpt2.Text != Engine.KS_DEFAULT_NAME)
            { // Rend visible le logiciel optionnel 2 si il existe bien
                spOpt2.Visibility = Visibility.Visible;
                btnLogo2.Visibility = Visibility.Visible;
            }

            if (nameSoftOpt1.Text == Engine.KS_DEFAULT_NAME && nameSoftOpt2.Text == Engine.KS_DEFAULT_NAME)
            { // Si pas de logiciel optionnel, permet de recaler l'interface
                mainWin.sEngine.NoOptional = true;
                this.Height = this.Height - 100;
                panPub.Margin = new Thickness(0, -140, 0, 0);
                panOI.Margin = new Thickness(30, -120, 0, 0);
                panCGU.Margin = new Thickness(30, -130, 0, 0);
                panFooter.Margin = new Thickness(30, -120, 0, 0);
            }

            Trace.WriteLine("Controls updated after xml retrieved.");
        }

        /// <summary>
        /// Gestion de l'événement permettant de récupérer l'état d'avancement du téléchargement. 
        /// Met à jour la progress bar située sous le logiciel en cours de téléchargement.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDownloadStepIncreased(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            // ID 0 is skipped because it has no progress bar. Any ID that matches no slot maps to
            // OI, which the switch ignores.
            if (mainWin.sEngine.m_oDownloader.CurrentSoft != null)
            {
                int currentSoftId = mainWin.sEngine.m_oDownloader.CurrentSoft.ID;

                if (currentSoftId != 0)
                {
                    double bytesIn = e.BytesReceived;
                    double totalBytes = e.TotalBytesToReceive;
                    // Example: 512 KB received of 2 MB gives 25. With no content length the total
                    // is -1, the value goes negative, and the ProgressBar clamps it to Minimum.
                    double percentage = bytesIn / totalBytes * 100;

                    Engine.SoftType type = getSoftType(currentSoftId);

                    switch (type)
                    { // Selon le logiciel en cours, change la valeur de la progressBar correspondante
                        case Engine.SoftType.Main:
                            pbMain.Value = percentage;
                            break;

                        case Engine.SoftType.Opt1:
                            pbSoftOpt1.Value = percentage;
                            break;

                        case Engine.SoftType.Opt2:
                            pbSoftOpt2.Value = percentage;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Gestion de l'événement permettant de savoir à quel moment le téléchargement s'est terminé. 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void sEngine_OnDownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Drives the chain. A failed download opens the failure screen. A finished download
            // launches that soft's installer, then starts the next download, so one install
            // overlaps the next download. When nothing is left, the protect-option choice is
            // recorded and the offer is shown.
            if (mainWin.sEngine.m_oDownloader.CurrentSoft != null)
            {
                int currentSoftId = mainWin.sEngine.m_oDownloader.CurrentSoft.ID;
                if (mainWin.sEngine.softsStatus[currentSoftId] == Engine.SoftState.FAILED_DOWNLOAD)
                {
                    Trace.WriteLine("Failed to download soft :" + mainWin.sEngine.m_oDownloader.CurrentSoft.ProductName);
                    // Saved before switching screens so Retry can put this screen back.
                    mainWin.mainScreen = (UserControl)mainWin.body.Content;

                    ScreenFailed screenFailed = new ScreenFailed(Engine.FailureType.DOWNLOAD);
                    mainWin.currentScreen = screenFailed;
                    mainWin.body.Content = screenFailed;

                    if (NetworkStatus.IsAvailable)
                    {
                        mainWin.statCurrentScreen = StatsEnumTypes.Screens.SERVER_ERROR;
                    }
                    else
                    {
                        mainWin.statCurrentScreen = StatsEnumTypes.Screens.CONNECTION_ERROR;
                    }

                    // Stops the chain here. Retry restarts it by downloading the failed soft
                    // again.
                    return;
                }

                Trace.WriteLine(mainWin.sEngine.m_oDownloader.CurrentSoft.ProductName + " --> downloaded");

                // Must read CurrentSoft before the next DownloadSoft replaces it. This call also
                // blocks while UpdateControls animates the bar.
                LaunchInstall(mainWin.sEngine.m_oDownloader.CurrentSoft, StatsEnumTypes.Actions.START);

                // getNext returns -1 when nothing follows, or 0 for the protect option.
                mainWin.sEngine.currentTreatmentId = getNext(mainWin.sEngine.currentTreatmentId);

                // -1 is never a key, and 0 ends the chain too when the offer holds no such entry.
                if (mainWin.sEngine.XmlData.SoftsList.ContainsKey(mainWin.sEngine.currentTreatmentId)) // -1, ou la PelreLix absente de l'offre
                {
                    LaunchDownload(mainWin.sEngine.currentTreatmentId);
                }
                else
                {
                    #region Orange Inside Option
                    // Needs mainSoftId to be filled, or the indexer throws. The box is hidden here
                    // so the recorded choice can no longer change.
                    if (mainWin.sEngine.XmlData.SoftsList[mainSoftId].ProductName !=
                        "Page d'accueil Orange")
                    {
                        GoogleAnalyticsSender sender2 = new GoogleAnalyticsSender();
                        sender2.EventCategory = StatsEnumTypes.ConvertEnumToStr(
                            StatsEnumTypes.Categories.INTERACTION);
                        sender2.EventAction = cbOrangeInside.IsChecked == true ?
                            StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.SELECT_OI) :
                            StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.DESELECT_OI);

                        if (cbOrangeInside.IsChecked == true)
                        {
                            sender2.EventLabel = StatsEnumTypes.ConvertEnumToStr(
                                mainWin.sEngine.ScreenCheckOI);
                        }

                        sender2.SendToGA(); // envoi à GA

                        cbOrangeInside.Visibility = Visibility.Hidden;
                    }
                    #endregion Orange Inside Option

                    #region Suggested Soft

                    // Best effort: any failure leaves panPub hidden and sends no offer display
                    // event.
                    try
                    {
                        SuggestedSoft suggestedSoft = mainWin.sEngine.getSuggestedSoft();

                        WebClient oClient = new WebClient();
                        oClient.DownloadFile(suggestedSoft.PromoPic, mainWin.sEngine.m_sUserTempDir + "Pub_soft.png");

                        using (FileStream stream1 = new FileStream(mainWin.sEngine.m_sUserTempDir + "Pub_soft.png", FileMode.Open))
                        {
                            imgPub.Source = BitmapFrame.Create(stream1, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                        }

                        panPub.Visibility = Visibility.Visible;

                        GoogleAnalyticsSender sender3 = new GoogleAnalyticsSender();
                        sender3.EventCategory = StatsEnumTypes.ConvertEnumToStr(
                            StatsEnumTypes.Categories.PROMO);
                        sender3.EventAction = StatsEnumTypes.ConvertEnumToStr(
                            StatsEnumTypes.Actions.DISPLAY);
                        sender3.EventLabel = StatsEnumTypes.ConvertEnumToStr(
                            StatsEnumTypes.Screens.MAIN_SCREEN);
                        sender3.PromoLink = suggestedSoft.PromoLink;

                        sender3.SendToGA(); // envoi à GA
                    }
                    catch (Exception)
                    { // Si le téléchargement ou l'affichage de la promotion échoue
                    }
                    #endregion Suggested Soft
                }
            }
        }
        #endregion
        #region Install functions
        /// <summary>
        /// Permet le téléchargement des logiciels par tâche de fond. Ne récupère que les softs
        /// dont l'utilisateur à fait la demande d'installation.
        /// </summary>
        /// <param name="SoftId"></param>
        private void LaunchDownload(int SoftId)
        {
            // The download starts first. Only the optional rows have a status text to reset, so
            // the main soft and the protect option change nothing here.
            mainWin.sEngine.DownloadSoft(SoftId);

            if (SoftId == firstOptionalSoftId)
            {
                // remise à noir du texte "Téléchargement en cours..." (softOpt1Status) dégrisé au préalable
                // pour l'action d'installation
                softOpt1Status.Foreground = new SolidColorBrush(Colors.Black);
                softOpt1Status.Text = Engine.KS_DOWNLOADING;
            }
            else if (SoftId == secondOptionalSoftId)
            {
                // remise à noir du texte "Téléchargement en cours..." (softOpt2Status) dégrisé au préalable
                // pour l'action d'installation
                softOpt2Status.Foreground = new SolidColorBrush(Colors.Black);
                softOpt2Status.Text = Engine.KS_DOWNLOADING;
            }
        }

        /// <summary>
        /// Permet le lancement de l'installation du logiciel en cours de traitement directement
        /// dans un 'Process' cela nous permettra de suivre la fin de l'installation dans
        /// les fonctions de retour p_ExitedMain / p_ExitedOpt1 / p_ExitedOpt2 / p_ExitedOI
        /// </summary>
        /// <param name="theSoft"></param>
        private void LaunchInstall(Software theSoft, StatsEnumTypes.Actions startRetry)
        {
            // Order matters: stat, process setup, progress animation, Exited wiring, then Start.
            // UpdateControls blocks the UI thread until its bar reaches Maximum - 40, so the
            // installer starts only after that.
            Trace.WriteLine("Launch install: " + theSoft.ProductName);

            // Google Analytics - envoi de données
            GoogleAnalyticsSender sender4 = new GoogleAnalyticsSender();
            sender4.EventCategory = StatsEnumTypes.ConvertEnumToStr(
                            StatsEnumTypes.Categories.INSTALLATION);
            sender4.EventAction = StatsEnumTypes.ConvertEnumToStr(startRetry);
            sender4.EventLabel = theSoft.ProductName;

            if (theSoft.SoftType == Software.SoftwareType.E_MAIN)
            {
                sender4.SoftType = StatsEnumTypes.ConvertEnumToStr(
                    StatsEnumTypes.SoftType.MAIN_SOFT);
            }
            else if (theSoft.SoftType == Software.SoftwareType.E_OPTIONAL)
            {
                sender4.SoftType = StatsEnumTypes.ConvertEnumToStr(
                    StatsEnumTypes.SoftType.OPTIONAL_SOFT);
            }

            sender4.SendToGA(); // envoi à GA

            ProcessStartInfo start = new ProcessStartInfo();
            start.Arguments = theSoft.Binary.Command;
            start.FileName = mainWin.sEngine.m_sUserTempDir + theSoft.Binary.Name;
            Process p = new Process();
            p.StartInfo = start;

            // Must be true before Start, or Exited is never raised. Exited is raised on a
            // thread-pool thread because no SynchronizingObject is set.
            p.EnableRaisingEvents = true;

            Engine.SoftType type = getSoftType(theSoft.ID);

            switch (type)
            {
                case Engine.SoftType.Main:
                    UpdateControls(pbMain, mainStatus, iconFinishMain);
                    p.Exited += new EventHandler(p_ExitedMain);
                    break;

                case Engine.SoftType.Opt1:
                    UpdateControls(pbSoftOpt1, softOpt1Status, iconFinishOpt1);
                    p.Exited += new EventHandler(p_ExitedOpt1);
                    break;

                case Engine.SoftType.Opt2:
                    UpdateControls(pbSoftOpt2, softOpt2Status, iconFinishOpt2);
                    p.Exited += new EventHandler(p_ExitedOpt2);
                    break;

                case Engine.SoftType.OI:
                    p.Exited += new EventHandler(p_ExitedOI);
                    break;
            }

            try
            {
                p.Start();
                // The table has a fixed size (RetryInstall allocates 4), and each successful
                // launch takes the next slot. A launch past the end throws
                // IndexOutOfRangeException, which this catch does not handle.
                mainWin.tabProcess[mainWin.countProcess] = p;
                mainWin.countProcess++;

                // Hides the window for optionals with no RegKey and for this PermLink.
                // p_ExitedMain reads Visibility to decide between the registry check and the exit
                // path.
                if ((theSoft.SoftType != Software.SoftwareType.E_MAIN && String.IsNullOrEmpty(theSoft.RegKey))
                    || theSoft.PermLink == "kit-wifi-orange")
                {
                    mainWin.Visibility = Visibility.Hidden;
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            { // installateur non lancé (bloqué, corrompu, élévation annulée) : traité comme un installateur terminé
                // Only the three visible rows get a finish call, on the UI thread. A protect
                // option that fails to start is only traced.
                Trace.WriteLine("ERROR: " + theSoft.ProductName + " could not be launched: " + ex.Message);
                if (type == Engine.SoftType.Main) p_ExitedMain(p, EventArgs.Empty);
                else if (type == Engine.SoftType.Opt1) p_ExitedOpt1(p, EventArgs.Empty);
                else if (type == Engine.SoftType.Opt2) p_ExitedOpt2(p, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gestionnaire de retour de la commande de lancement d'installation du logiciel principal
        /// permet de récupérer l'état final de l'installation du logiciel une fois que le temps d'exécution
        /// de l'installateur 'installer.exe' du logiciel pricipal est terminé.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void p_ExitedMain(object sender, System.EventArgs e)
        {
            // Ajout d'indication sur le soft précédement installé
            mainWin.sEngine.softsStatus[mainSoftId] = Engine.SoftState.EXIT_INSTALL;

            // These delegates touch controls, so CheckEndInstallation runs them on the UI thread
            // through Dispatcher.Invoke. The status is already EXIT_INSTALL above, which is the
            // state p_ExitedOI checks, until a delegate replaces it.
            DelegateEndInstallation deiFailure = delegate()
            {
                // Failure
                nbrSoftsTreated++;

                mainStatus.Text = Engine.KS_FAILED_INSTALLATION;
                mainStatus.Margin = new Thickness(5, 0, 0, 0);
                pbMain.Visibility = Visibility.Hidden;

                iconFinishMain.Source = new BitmapImage(new Uri(@"ressources/Icons/icon_failed.png", UriKind.Relative));
                iconFinishMain.Visibility = Visibility.Visible;

                mainWin.sEngine.softsStatus[mainSoftId] = Engine.SoftState.FAILED_INSTALL;

                // The return value is dropped. The call is kept for its side effect of setting
                // OITreated when the protect option is checked.
                getNext(mainSoftId); // permet de vérifier si d'autres softs sont à traiter

                // Last soft handled: none installed opens the install failure screen; otherwise
                // Install becomes Continue.
                if (nbrSoftsTreated == nbrSoftsSelected)
                {
                    if (nbrSoftsInstalled == 0)
                    { // On n'a installé aucun logiciel
                        mainWin.mainScreen = (UserControl)mainWin.body.Content;

                        ScreenFailed screenFailed = new ScreenFailed(Engine.FailureType.INSTALL);
                        mainWin.currentScreen = screenFailed;
                        mainWin.body.Content = screenFailed;

                        mainWin.statCurrentScreen = StatsEnumTypes.Screens.INSTALL_ERROR;

                        // Removing a new delegate instance works because delegates compare by
                        // target and method.
                        btnInstall.Click -= new RoutedEventHandler(btnCancel_Click);
                    }
                    else
                    { // Installation partielle
                        btnInstall.Click -= new RoutedEventHandler(btnCancel_Click);
                        btnInstall.Content = "Continuer";
                        btnInstall.Click += new RoutedEventHandler(btnContinue_Click);
                    }
                }
            };

            DelegateEndInstallation deiSuccess = delegate()
            {
                // Success
                nbrSoftsInstalled++;
                nbrSoftsTreated++;

                pbMain.Value = pbMain.Maximum;
                mainStatus.Text = Engine.KS_SUCCESSFUL_INSTALLATION;
                mainStatus.Margin = new Thickness(5, 0, 0, 0);
                pbMain.Visibility = Visibility.Hidden;

                iconFinishMain.Source = new BitmapImage(new Uri(@"ressources/Icons/icon_install_finish.png", UriKind.Relative));
                iconFinishMain.Visibility = Visibility.Visible;

                mainWin.sEngine.softsStatus[mainSoftId] = Engine.SoftState.INSTALLED;

                if (nbrSoftsTreated == nbrSoftsSelected)
                { // On a tout traité : installation totale ou partielle
                    btnInstall.Click -= new RoutedEventHandler(btnCancel_Click);
                    btnInstall.Content = "Continuer";
                    btnInstall.Click += new RoutedEventHandler(btnContinue_Click);
                }
            };

            // Exited arrive sur un thread du pool : la fenêtre se lit sur le thread de l'interface
            if (this.Dispatcher.Invoke(() => mainWin.Visibility) == Visibility.Visible)
            {// Patch non silencieux qui ouvre invisiblement une app
                // The registry check runs on its own thread because it can sleep for about 5.5 s.
                // A hidden window skips the check, so the counters are not updated.
                ThreadStart tsFunction = delegate
                {
                    CheckEndInstallation(mainSoftId, deiSuccess, deiFailure);
                }; // End anonymous delegate method

                Thread tFunction = new Thread(tsFunction);
                tFunction.Start();
            }
            else
            {
                // File.Delete does nothing when the file is already gone.
                Software theSoft = mainWin.sEngine.XmlData.SoftsList[mainSoftId];
                File.Delete(mainWin.sEngine.m_sUserTempDir + theSoft.Binary.Name);

                // Quits only when the protect option has reached one of these states and is not
                // still queued. Otherwise p_ExitedOI quits later.
                if (mainWin.sEngine.softsStatus[oiId] == Engine.SoftState.DOWNLOADED
                        || mainWin.sEngine.softsStatus[oiId] == Engine.SoftState.INSTALLED
                        || mainWin.sEngine.softsStatus[oiId] == Engine.SoftState.FAILED_INSTALL)
                {
                    if (!OITreated) Environment.Exit(0);
                }
            }
        }

        /// <summary>
        /// Gestionnaire de retour de la commande de lancement d'installation du logiciel optionnel 1
        /// permet de récupérer l'état final de l'installation du logiciel une fois que le temps d'exécution
        /// de l'installateur 'installer.exe' du logiciel optionnel est terminé.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void p_ExitedOpt1(object sender, System.EventArgs e)
        {
            // Same pattern as p_ExitedMain, without the visibility test: the registry check always
            // runs.
            DelegateEndInstallation deiFailure = delegate()
            {
                // Failure
                nbrSoftsTreated++;

                softOpt1Status.Text = Engine.KS_FAILED_INSTALLATION;
                softOpt1Status.Margin = new Thickness(5, 0, 0, 0);
                pbSoftOpt1.Visibility = Visibility.Hidden;

                iconFinishOpt1.Source = new BitmapImage(new Uri(@"ressources/Icons/icon_failed.png",
                    UriKind.Relative));
                iconFinishOpt1.Visibility = Visibility.Visible;

                mainWin.sEngine.softsStatus[firstOptionalSoftId] = Engine.SoftState.FAILED_INSTALL;

                getNext(firstOptionalSoftId); // permet de vérifier si d'autres softs sont à traiter

                if (nbrSoftsTreated == nbrSoftsSelected)
                {
                    if (nbrSoftsInstalled == 0)
                    { // On n'a installé aucun logiciel
                        mainWin.mainScreen = (UserControl)mainWin.body.Content;

                        ScreenFailed screenFailed = new ScreenFailed(Engine.FailureType.INSTALL);
                        mainWin.currentScreen = screenFailed;
                        mainWin.body.Content = screenFailed;

                        mainWin.statCurrentScreen = StatsEnumTypes.Screens.INSTALL_ERROR;

                        btnInstall.Click -= new RoutedEventHandler(btnCancel_Click);
                    }
                    else
                    { // Installation partielle
                        btnInstall.Click -= new RoutedEventHandler(btnCancel_Click);
                        btnInstall.Content = "Continuer";
                        btnInstall.Click += new RoutedEventHandler(btnContinue_Click);
                    }
                }
            };

            DelegateEndInstallation deiSuccess = delegate()
            {
                // Success
                nbrSoftsInstalled++;
                nbrSoftsTreated++;

                pbSoftOpt1.Value = pbSoftOpt1.Maximum;
                softOpt1Status.Text = Engine.KS_SUCCESSFUL_INSTALLATION;
                softOpt1Status.Margin = new Thickness(5, 0, 0, 0);
                pbSoftOpt1.Visibility = Visibility.Hidden;

                iconFinishOpt1.Source = new BitmapImage(new Uri(@"ressources/Icons/icon_install_finish.png"
                    , UriKind.Relative));
                iconFinishOpt1.Visibility = Visibility.Visible;

                mainWin.sEngine.softsStatus[firstOptionalSoftId] = Engine.SoftState.INSTALLED;

                if (nbrSoftsTreated == nbrSoftsSelected)
                { // On a tout traité : installation totale ou partielle
                    btnInstall.Click -= new RoutedEventHandler(btnCancel_Click);
                    btnInstall.Content = "Continuer";
                    btnInstall.Click += new RoutedEventHandler(btnContinue_Click);
                }
            };

            ThreadStart tsFunction = delegate
            {
                CheckEndInstallation(firstOptionalSoftId, deiSuccess, deiFailure);
            }; // End anonymous delegate method

            Thread tFunction = new Thread(tsFunction);
            tFunction.Start();
        }

        /// <summary>
        /// Gestionnaire de retour de la commande de lancement d'installation du logiciel optionnel 2
        /// permet de récupérer l'état final de l'installation du logiciel une fois que le temps d'exécution
        /// de l'installateur 'installer.exe' du logiciel optionnel est terminé.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void p_ExitedOpt2(object sender, System.EventArgs e)
        {
            // Same pattern as p_ExitedOpt1, for the second optional slot.
            DelegateEndInstallation deiFailure = delegate()
            {
                // Failure
                nbrSoftsTreated++;

                softOpt2Status.Text = Engine.KS_FAILED_INSTALLATION;
                softOpt2Status.Margin = new Thickness(5, 0, 0, 0);
                pbSoftOpt2.Visibility = Visibility.Hidden;

                iconFinishOpt2.Source = new BitmapImage(new Uri(@"ressources/Icons/icon_failed.png",
                    UriKind.Relative));
                iconFinishOpt2.Visibility = Visibility.Visible;

                mainWin.sEngine.softsStatus[secondOptionalSoftId] = Engine.SoftState.FAILED_INSTALL;

                getNext(secondOptionalSoftId); // permet de vérifier si d'autres softs sont à traiter

                if (nbrSoftsTreated == nbrSoftsSelected)
                {
                    if (nbrSoftsInstalled == 0)
                    { // On n'a installé aucun logiciel
                        mainWin.mainScreen = (UserControl)mainWin.body.Content;

                        ScreenFailed screenFailed = new ScreenFailed(Engine.FailureType.INSTALL);
                        mainWin.currentScreen = screenFailed;
                        mainWin.body.Content = screenFailed;

                        mainWin.statCurrentScreen = StatsEnumTypes.Screens.INSTALL_ERROR;

                        btnInstall.Click -= new RoutedEventHandler(btnCancel_Click);
                    }
                    else
                    { // Installation partielle
                        btnInstall.Click -= new RoutedEventHandler(btnCancel_Click);
                        btnInstall.Content = "Continuer";
                        btnInstall.Click += new RoutedEventHandler(btnContinue_Click);
                    }
                }
            };

            DelegateEndInstallation deiSuccess = delegate()
            {
                // Success
                nbrSoftsInstalled++;
                nbrSoftsTreated++;

                pbSoftOpt2.Value = pbSoftOpt2.Maximum;
                softOpt2Status.Text = Engine.KS_SUCCESSFUL_INSTALLATION;
                softOpt2Status.Margin = new Thickness(5, 0, 0, 0);
                pbSoftOpt2.Visibility = Visibility.Hidden;

                iconFinishOpt2.Source = new BitmapImage(new Uri(@"ressources/Icons/icon_install_finish.png",
                    UriKind.Relative));
                iconFinishOpt2.Visibility = Visibility.Visible;

                mainWin.sEngine.softsStatus[secondOptionalSoftId] = Engine.SoftState.INSTALLED;

                if (nbrSoftsTreated == nbrSoftsSelected)
                { // On a tout traité : installation totale ou partielle
                    btnInstall.Click -= new RoutedEventHandler(btnCancel_Click);
                    btnInstall.Content = "Continuer";
                    btnInstall.Click += new RoutedEventHandler(btnContinue_Click);
                }
            };

            ThreadStart tsFunction = delegate
            {
                CheckEndInstallation(secondOptionalSoftId, deiSuccess, deiFailure);
            }; // End anonymous delegate method

            Thread tFunction = new Thread(tsFunction);
            tFunction.Start();
        }

        /// <summary>
        /// Gestionnaire de retour de la commande de lancement d'installation de l'option OI
        /// permet de mettre à jour l'état final de l'installation une fois que le temps d'exécution
        /// de son installateur est terminé.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void p_ExitedOI(object sender, System.EventArgs e)
        {
            // There is no registry check here: the option is set INSTALLED as soon as its
            // installer exits. Invoke is synchronous, so this pool thread waits for the UI update.
            Trace.WriteLine(mainWin.sEngine.XmlData.SoftsList[oiId].ProductName + " --> installed");

            DelegateEndInstallation deiSuccess = delegate()
            {
                mainWin.sEngine.softsStatus[oiId] = Engine.SoftState.INSTALLED;

                Software theSoft = mainWin.sEngine.XmlData.SoftsList[oiId];

                try
                {
                    File.Delete(mainWin.sEngine.m_sUserTempDir + theSoft.Binary.Name);
                }
                catch (Exception)
                {
                    Trace.WriteLine("Error while deleting: " + theSoft.ProductName);
                }

                // Cleared so p_ExitedMain's hidden-window path can quit.
                OITreated = false;

                // Cas arriver sur la fin du Full Silent d'OI. Laissé pour info
                if (mainWin.Visibility == Visibility.Hidden &&
                    mainWin.sEngine.softsStatus[mainSoftId] == Engine.SoftState.EXIT_INSTALL)
                {
                    Environment.Exit(0);
                }
            };

            this.Dispatcher.Invoke(deiSuccess);
        }
        #endregion

        /// <summary>
        /// Cette fonction ne renvoit l'identifiant du prochain logiciel à traiter pour l'installation.
        /// </summary>
        /// <param name="currentSoft"></param>
        /// <returns></returns>
        private int getNext(int currentSoft)
        {
            // The order is main, then optional 1, then optional 2, then the protect option (0),
            // then -1. Selection is read from each Style, not from softsStatus. Example: main with
            // only optional 2 enabled gives optional 2, then 0 if the box is checked, otherwise
            // -1.
            int nextSoft = -1;

            Engine.SoftType type = getSoftType(currentSoft);

            switch (type)
            {
                case Engine.SoftType.Main:
                    if (nameSoftOpt1.Style == (Style)this.FindResource("softOptEnabled"))
                    { // Soft optionnel #1 pré-sélectionné
                        nextSoft = firstOptionalSoftId;
                    }
                    else if (nameSoftOpt2.Style == (Style)this.FindResource("softOptEnabled"))
                    { // Soft optionnel #2 pré-sélectionné
                        nextSoft = secondOptionalSoftId;
                    }
                    else if ((bool)cbOrangeInside.IsChecked)
                    { // Résultat sur l'option OI
                        nextSoft = 0;
                        OITreated = true;
                    }
                    break;

                case Engine.SoftType.Opt1:
                    if (nameSoftOpt2.Style == (Style)this.FindResource("softOptEnabled"))
                    { // Soft optionnel #2 pré-sélectionné
                        nextSoft = secondOptionalSoftId;
                    }
                    else if ((bool)cbOrangeInside.IsChecked)
                    { // Résultat sur l'option OI
                        nextSoft = 0;
                        OITreated = true;
                    }
                    break;

                case Engine.SoftType.Opt2:
                    if ((bool)cbOrangeInside.IsChecked)
                    { // Résultat sur l'option OI
                        nextSoft = 0;
                        OITreated = true;
                    }

                    break;
            }
            return nextSoft;
        }

        /// <summary>
        /// Any ID that matches no slot, including 0 and -1, is treated as OI.
        /// </summary>
        private Engine.SoftType getSoftType(int softId)
        {
            if (softId == mainSoftId)
            {
                return Engine.SoftType.Main;
            }
            else if (softId == firstOptionalSoftId)
            {
                return Engine.SoftType.Opt1;
            }
            else if (softId == secondOptionalSoftId)
            {
                return Engine.SoftType.Opt2;
            }
            else
            {
                return Engine.SoftType.OI;
            }
        }

        /// <summary>
        /// Permet de mettre à jour la progress bar (en valeur et temps) du logiciel en cours d'installation.
        /// </summary>
        /// <param name="pbSoft"></param>
        /// <param name="txtSoftStatus"></param>
        /// <param name="iconFinish"></param>
        private void UpdateControls(ProgressBar pbSoft, TextBlock txtSoftStatus, Image iconFinish)
        {
            // Blocking animation on the UI thread. Each step is queued at Background priority, so
            // higher-priority work such as rendering runs between steps. The loop stops when Value
            // equals Maximum - 40: with Maximum 100 that takes 60 steps. Maximum - 40 must be a
            // whole number of at least 1, or the loop never ends.
            txtSoftStatus.Text = Engine.KS_INSTALLING;
            txtSoftStatus.Margin = new Thickness(-24, 5, 0, 0);
            txtSoftStatus.Visibility = Visibility.Visible;

            pbSoft.Visibility = Visibility.Visible;
            iconFinish.Visibility = Visibility.Hidden;

            pbSoft.Value = 0;
            double val = 0;


            UpdateProgressBarDelegate updPbDelegate = new UpdateProgressBarDelegate(pbSoft.SetValue);
            do
            {
                val++;
                this.Dispatcher.Invoke(updPbDelegate, System.Windows.Threading.DispatcherPriority.Background,
                    new object[] { ProgressBar.ValueProperty, val });
            } while (pbSoft.Value != (pbSoft.Maximum - 40));
        }

        /// <summary>
        /// Change l'interface. Cache les logiciels optionnels qui n'ont pas été 
        /// sélectionnés. Supprime également la possibilité de les modifier. Change 
        /// le bouton d'installation en bouton d'annulation.
        /// </summary>
        private void UpdateControlsOnInstall()
        {
            // Freezes the selection: unselected rows are hidden, logo clicks are detached, and
            // nbrSoftsSelected counts each enabled optional. Detaching btnInstall_Click at the end
            // keeps a second click from counting again.
            mainStatus.Visibility = Visibility.Visible;
            pbMain.Visibility = Visibility.Visible;

            if (nameSoftOpt1.Style == (Style)this.FindResource("softOptDisabled"))
            {// Dégrisement du logiciel optionnel 1
                btnLogo1.Visibility = Visibility.Hidden;
                spOpt1.Visibility = Visibility.Hidden;
            }
            else
            {// Activation du logiciel optionnel 1
                btnLogo1.Click -= new RoutedEventHandler(btnLogo1_Click);
                softOpt1Status.Visibility = Visibility.Visible;
                pbSoftOpt1.Visibility = Visibility.Visible;
                nameSoftOpt1.Margin = new Thickness(10, 35, 0, 0);
                optLogo1.Cursor = Cursors.Arrow;
                nbrSoftsSelected++;
            }

            if (nameSoftOpt2.Style == (Style)this.FindResource("softOptDisabled"))
            {// Dégrisement du logiciel optionnel 2
                btnLogo2.Visibility = Visibility.Hidden;
                spOpt2.Visibility = Visibility.Hidden;
            }
            else
            {// Activation du logiciel optionnel 2
                btnLogo2.Click -= new RoutedEventHandler(btnLogo2_Click);
                softOpt2Status.Visibility = Visibility.Visible;
                pbSoftOpt2.Visibility = Visibility.Visible;
                nameSoftOpt2.Margin = new Thickness(10, 35, 0, 0);
                optLogo2.Cursor = Cursors.Arrow;
                nbrSoftsSelected++;
            }

            txtOptional.Visibility = Visibility.Hidden; // cache l'indication des logiciels optionnels


            // With only slot 2 enabled, slot 1's elements are removed so slot 2 moves up in the
            // panel.
            if (nameSoftOpt1.Style == (Style)this.FindResource("softOptDisabled")
                && nameSoftOpt2.Style == (Style)this.FindResource("softOptEnabled"))
            {
                panOptionalSofts.Children.Remove(spOpt1);
                panOptionalSofts.Children.Remove(btnLogo1);
            }

            cbCGU.Visibility = Visibility.Hidden; // cache l'indication CGU

            // OITreated is set here as well as in getNext.
            if ((bool)cbOrangeInside.IsChecked)
            {// Cache la case à OI sur l'écran
                cbOrangeInside.Visibility = Visibility.Hidden;
                OITreated = true;
            }

            btnInstall.Content = "Annuler";
            btnInstall.Click -= new RoutedEventHandler(btnInstall_Click);
            btnInstall.Click += new RoutedEventHandler(btnCancel_Click); // Déclaration évenement bouton Annuler
        }

        /// <summary>
        /// Polls 11 times (i from 0 to 10), 500 ms apart, so about 5.5 s at most. For a silent
        /// binary any existing key counts; otherwise the key must have been written after
        /// LaunchDate. With an empty RegKey neither delegate runs, so this soft is never counted as
        /// treated.
        /// </summary>
        private void CheckEndInstallation(int softId, DelegateEndInstallation deiSuccess, DelegateEndInstallation deiFailure)
        {
            Software theSoft = mainWin.sEngine.XmlData.SoftsList[softId]; // On recupere l'objet lié à l'id

            if (!String.IsNullOrEmpty(theSoft.RegKey))
            {
                Boolean registerHasBeenTouched = false;
                for (int i = 0; i <= 10; i++)
                { // itération du test à un nombre fixe
                    if (RegQuery.CheckExistence(theSoft.RegKey))
                    {
                        DateTime lastEdit = RegQuery.GetKeyLastWriteTime(theSoft.RegKey);
                        if (!theSoft.Binary.IsSilent && lastEdit > mainWin.sEngine.LaunchDate)
                        { // s'il n'est pas silencieux, on regarde si la clé a été mise à jour depuis le lancement du soft
                            registerHasBeenTouched = true; break;
                        } // sinon on ne peut pas vérifier si la clé est ancienne ou pas : on clos direct
                        else if (theSoft.Binary.IsSilent)
                        {
                            registerHasBeenTouched = true; break;
                        }
                        Thread.Sleep(500); // on attend pour la prochaine itération si la clé est ancienne
                    }
                    else
                    { // Attente entre chaque itération
                        Thread.Sleep(500);
                    }
                }

                if (registerHasBeenTouched)
                { // Succès
                    // Invoke waits, so the screen and counters are updated before the file delete
                    // and the stat.
                    this.Dispatcher.Invoke(deiSuccess);

                    try
                    { // Supprime les .exe des softs une fois l'installation réussie (l'installateur les utilise)
                        // Deleted only on success: a failed installer stays in the temp directory,
                        // so RetryInstall can relaunch it without downloading it again.
                        File.Delete(mainWin.sEngine.m_sUserTempDir + theSoft.Binary.Name);
                    }
                    catch (Exception)
                    {
                        Trace.WriteLine("Error while deleting: " + theSoft.ProductName);
                    }

                    // Google Analytics - envoi de données
                    GoogleAnalyticsSender sender5 = new GoogleAnalyticsSender();
                    sender5.EventCategory = StatsEnumTypes.ConvertEnumToStr(
                            StatsEnumTypes.Categories.INSTALLATION);
                    sender5.EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.SUCCESS);
                    sender5.EventLabel = theSoft.ProductName;

                    if (theSoft.SoftType == Software.SoftwareType.E_MAIN)
                    {
                        sender5.SoftType = StatsEnumTypes.ConvertEnumToStr(
                            StatsEnumTypes.SoftType.MAIN_SOFT);
                    }
                    else if (theSoft.SoftType == Software.SoftwareType.E_OPTIONAL)
                    {
                        sender5.SoftType = StatsEnumTypes.ConvertEnumToStr(
                            StatsEnumTypes.SoftType.OPTIONAL_SOFT);
                    }

                    sender5.SendToGA(); // envoi à GA
                }
                else
                { // Echec
                    this.Dispatcher.Invoke(deiFailure);

                    // Google Analytics - envoi de données
                    GoogleAnalyticsSender sender6 = new GoogleAnalyticsSender();
                    sender6.EventCategory = StatsEnumTypes.ConvertEnumToStr(
                            StatsEnumTypes.Categories.INSTALLATION);
                    sender6.EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.FAILURE);
                    sender6.EventLabel = theSoft.ProductName;

                    if (theSoft.SoftType == Software.SoftwareType.E_MAIN)
                    {
                        sender6.SoftType = StatsEnumTypes.ConvertEnumToStr(
                            StatsEnumTypes.SoftType.MAIN_SOFT);
                    }
                    else if (theSoft.SoftType == Software.SoftwareType.E_OPTIONAL)
                    {
                        sender6.SoftType = StatsEnumTypes.ConvertEnumToStr(
                            StatsEnumTypes.SoftType.OPTIONAL_SOFT);
                    }

                    sender6.SendToGA(); // envoi à GA
                }
            }
        }

        #region Events
        /// <summary>
        /// Pour retenter l'install d'un soft, on prépare l'interface en repassant en mode d'installation.
        /// On lance les softs qui n'ont pas été installés
        /// </summary>
        public void RetryInstall()
        {
            // On replace le bouton en annuler afin de permettre l'annulation
            btnInstall.Click -= new RoutedEventHandler(btnContinue_Click);
            // The button swaps back to Cancel, and the process table is reset for the relaunches
            // below.
            btnInstall.Content = "Annuler";
            btnInstall.Click += new RoutedEventHandler(btnCancel_Click);
            mainWin.tabProcess = new Process[4];
            mainWin.countProcess = 0;

            if (mainWin.sEngine.softsStatus[mainSoftId] == Engine.SoftState.FAILED_INSTALL)
            { // Si le main a échoué
                // Each failed soft is taken out of the treated count so the total can reach
                // nbrSoftsSelected again. Example: 2 selected, optional 1 failed, so Treated goes
                // from 2 to 1. A success then brings Treated to 2 and Installed to 2, which opens
                // the finish screen.
                nbrSoftsTreated--;
                Software mainSoft = mainWin.sEngine.XmlData.SoftsList[mainSoftId];
                LaunchInstall(mainSoft, StatsEnumTypes.Actions.RETRY);
            }

            // > 0 skips slots still at -2.
            if (firstOptionalSoftId > 0 && // si le soft optionnel existe
                mainWin.sEngine.softsStatus[firstOptionalSoftId] == Engine.SoftState.FAILED_INSTALL)
            { // Si il a échoué
                nbrSoftsTreated--;
                Software firstOptionalSoft =
                    mainWin.sEngine.XmlData.SoftsList[firstOptionalSoftId];
                LaunchInstall(firstOptionalSoft, StatsEnumTypes.Actions.RETRY);
            }

            if (secondOptionalSoftId > 0 && // si le soft optionnel existe
                mainWin.sEngine.softsStatus[secondOptionalSoftId] == Engine.SoftState.FAILED_INSTALL)
            { // Si il a échoué
                nbrSoftsTreated--;
                Software secondOptionalSoft =
                    mainWin.sEngine.XmlData.SoftsList[secondOptionalSoftId];
                LaunchInstall(secondOptionalSoft, StatsEnumTypes.Actions.RETRY);
            }
        }

        /// <summary>
        /// Extrait le chemin d'accès relatif à une clé de registre Windows à partir de son chemin d'accès complet
        /// </summary>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        public String getPathToKey(String fullPath)
        {
            // Example: "HKLM\A\B\C" gives "HKLM\A\B". A path with no backslash gives a length of
            // -1, and Substring throws.
            String pathToKey = "";
            String[] tabSplit = fullPath.Split('\\');
            String nameKey = tabSplit[tabSplit.Length - 1];
            pathToKey = fullPath.Substring(0, (fullPath.LastIndexOf(nameKey) - 1) );

            return pathToKey;
        }

        /// <summary>
        /// Gestion de l'événement lorsque la case 'orange inside' est cliquée.
        /// Permet de modifier la police du texte de la case
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbOrangeInside_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox thisCb = (CheckBox)sender;
            thisCb.FontWeight = FontWeights.Bold;
            

            // Checked can fire while InitializeComponent applies the XAML, before mainWin is
            // assigned. Only checking records the screen; unchecking leaves ScreenCheckOI as it
            // was.
            if(mainWin != null) 
            {
                mainWin.sEngine.ScreenCheckOI = StatsEnumTypes.Screens.MAIN_SCREEN;
            }
        }

        /// <summary>
        /// Gestion de l'événement lorsque la case 'orange inside' est décochée.
        /// Permet de modifier la police du texte de la case
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbOrangeInside_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox thisCb = (CheckBox)sender;
            thisCb.FontWeight = FontWeights.Normal;
        }

        /// <summary>
        /// Gestion de l'événement lorsque la case 'CGU' est cliquée.
        /// Autorise la validation de l'installation en activant le bouton associé lorsque cette case est cochée.
        /// Modifie également la police du texte de la case.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbCGU_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox thisCb = (CheckBox)sender;
            thisCb.FontWeight = FontWeights.Bold;

            // Affiche le bouton avec la bonne couleur (enabled)
            BrushConverter converter = new BrushConverter();
            // The CGU box is the only thing shown here that enables Install.
            btnInstall.Background = (Brush)converter.ConvertFrom("#000000");
            btnInstall.IsEnabled = true;
            btnInstall.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Gestion de l'événement lorsque la case 'CGU' est décochée.
        /// Désactive le bouton 'Installation' lorsque la case est décochée.
        /// Modifie également la police du texte de la case.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbCGU_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox thisCb = (CheckBox)sender;
            thisCb.FontWeight = FontWeights.Normal;

            // Grise le bouton (disabled)
            BrushConverter converter = new BrushConverter();
            btnInstall.Background = (Brush)converter.ConvertFrom("#CCCCCC");
            btnInstall.IsEnabled = false;
            btnInstall.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Gestion de l'événement lorsque l'on clique sur le logo du premier soft optionnel. Cela active/dégrise le soft.
        /// Sert aussi lorsque l'on clique sur le texte du soft.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnLogo1_Click(object sender, RoutedEventArgs e)
        {
            // A click counts only while the pointer is over the logo image itself.
            if (optLogo1.IsMouseOver)
            {
                Software firstOptSoft = mainWin.sEngine.XmlData.SoftsList[firstOptionalSoftId];

                if (nameSoftOpt1.Style == (Style)this.FindResource("softOptDisabled"))
                {
                    EnableOptionalSoft(firstOptSoft, optLogo1, nameSoftOpt1);
                }
                else
                {
                    DisableOptionalSoft(firstOptSoft, optLogo1, nameSoftOpt1);
                }
            }
        }

        /// <summary>
        /// Gestion de l'événement lorsque l'on clique sur le logo du deuxième soft optionnel. Cela active/dégrise le soft. 
        /// Sert aussi lorsque l'on clique sur le texte du soft.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnLogo2_Click(object sender, RoutedEventArgs e)
        {
            if (optLogo2.IsMouseOver)
            {
                Software secondOptSoft = mainWin.sEngine.XmlData.SoftsList[secondOptionalSoftId];

                if (nameSoftOpt2.Style == (Style)this.FindResource("softOptDisabled"))
                {
                    EnableOptionalSoft(secondOptSoft, optLogo2, nameSoftOpt2);
                }
                else
                {
                    DisableOptionalSoft(secondOptSoft, optLogo2, nameSoftOpt2);
                }
            }
        }

        /// <summary>
        /// Puis redirige sur l'écran des CGU et assemble le texte à afficher en prenant les différents
        /// elements contenus dans le fichier XML.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void lnkCGU_Click(object sender, RoutedEventArgs e)
        {
            // Builds one HTML page: an intro list when optionals are enabled, then one title and
            // CGU block per soft. Example with both optionals: "- main ;", "- opt1 ;", "- opt2.",
            // then three sections. displayedCGUSoft keeps the same order for ScreenCGU.
            String htmlStart = "";
            String middleText = "";
            String allCGU = "";
            List<Software> displayedCGUSoft = new List<Software>();

            // Récupération du nom et des CGU du logiciel principal
            Software mainSoft = mainWin.sEngine.XmlData.SoftsList[mainSoftId];
            allCGU += Toolbox.EncodeSpecialCharsToHtml("<br/><b><u>" + mainSoft.ProductName + "</u></b>");
            allCGU += Toolbox.EncodeSpecialCharsToHtml(mainSoft.CGU);
            displayedCGUSoft.Add(mainSoft);

            if (nameSoftOpt1.Style == (Style)this.FindResource("softOptEnabled"))
            { // Si logiciel optionnel n°1, récupére son nom et ses CGU
                Software firstOptSoft = mainWin.sEngine.XmlData.SoftsList[firstOptionalSoftId];
                allCGU += Toolbox.EncodeSpecialCharsToHtml("<br/><b><u>" + firstOptSoft.ProductName + "</u></b>");
                allCGU += Toolbox.EncodeSpecialCharsToHtml(firstOptSoft.CGU);
                displayedCGUSoft.Add(firstOptSoft);
            }

            if (nameSoftOpt2.Style == (Style)this.FindResource("softOptEnabled"))
            { // Si logiciel optionnel n°2, récupére son nom et ses CGU
                Software secondOptSoft = mainWin.sEngine.XmlData.SoftsList[secondOptionalSoftId];
                allCGU += Toolbox.EncodeSpecialCharsToHtml("<br/><b><u>" + secondOptSoft.ProductName + "</u></b>");
                allCGU += Toolbox.EncodeSpecialCharsToHtml(secondOptSoft.CGU);
                displayedCGUSoft.Add(secondOptSoft);
            }

            if (displayedCGUSoft.Count > 1)
            {
                htmlStart = Toolbox.EncodeSpecialCharsToHtml("<html><b><text style=\"font-family:HelveticaNeue-Bold; font-size:16pt;\">Vous trouverez ci-dessous les textes des licences associées aux produits : </b><br/></text>");

                middleText += Toolbox.EncodeSpecialCharsToHtml("<br/>- <b>" + mainSoft.ProductName + "</b> ;");
                if (displayedCGUSoft.Count > 2)
                {
                    middleText += Toolbox.EncodeSpecialCharsToHtml("<br/>- <b>" + displayedCGUSoft[1].ProductName + "</b> ;"); //on affiche directement le nom du logiciel optionnel (sans <a>)
                    middleText += Toolbox.EncodeSpecialCharsToHtml("<br/>- <b>" + displayedCGUSoft[2].ProductName + ".");
                }
                else
                {
                    middleText += Toolbox.EncodeSpecialCharsToHtml("<br/>- <b>" + displayedCGUSoft[1].ProductName + "</b>.");
                }

                htmlStart += middleText + "<br/>";
            }

            htmlStart += allCGU;
            // The closing tag is appended without encoding, unlike the parts above.
            htmlStart += "</html>";

            // Saved so the CGU screen can put this screen back.
            mainWin.mainScreen = (UserControl)mainWin.body.Content;

            // Google Analytics - envoi de données
            GoogleAnalyticsSender sender7 = new GoogleAnalyticsSender();
            sender7.EventCategory = StatsEnumTypes.ConvertEnumToStr(
                    StatsEnumTypes.Categories.INTERACTION);
            sender7.EventAction = StatsEnumTypes.ConvertEnumToStr(
                StatsEnumTypes.Actions.OPEN_CGU);
            sender7.MainSoft = mainName.Text;

            if (nameSoftOpt1.Style == (Style)this.FindResource("softOptEnabled"))
            {
                sender7.OptionalSoft1 = nameSoftOpt1.Text;
            }

            if (nameSoftOpt2.Style == (Style)this.FindResource("softOptEnabled"))
            {
                sender7.OptionalSoft2 = nameSoftOpt2.Text;
            }

            sender7.SendToGA(); // envoi à GA

            ScreenCGU screenCGU = new ScreenCGU(displayedCGUSoft);
            screenCGU.wbCGU.NavigateToString(htmlStart); // Affiche le HTML récupéré dans l'XML avec le web browser
            mainWin.currentScreen = screenCGU;

            mainWin.body.Content = screenCGU;
            mainWin.statCurrentScreen = StatsEnumTypes.Screens.CGU;
        }

        /// <summary>
        /// Gestion de l'événement 'clic' sur le bouton Installer.
        /// Cet événement gère aussi le changement d'interface lors de l'installation.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            // UpdateControlsOnInstall must run first: it counts the selection and turns Install
            // into Cancel before the download starts.
            Trace.WriteLine("Button Install pressed.");
            UpdateControlsOnInstall();

            // Google Analytics - envoi de données
            GoogleAnalyticsSender sender8 = new GoogleAnalyticsSender();
            sender8.EventCategory = StatsEnumTypes.ConvertEnumToStr(
                    StatsEnumTypes.Categories.INTERACTION);
            sender8.EventAction = StatsEnumTypes.ConvertEnumToStr(
                    StatsEnumTypes.Actions.CLICK_INSTALL_BUTTON);
            sender8.MainSoft = mainName.Text;

            if (nameSoftOpt1.Style == (Style)this.FindResource("softOptEnabled"))
            {
                sender8.OptionalSoft1 = nameSoftOpt1.Text;
            }

            if (nameSoftOpt2.Style == (Style)this.FindResource("softOptEnabled"))
            {
                sender8.OptionalSoft2 = nameSoftOpt2.Text;
            }

            sender8.SendToGA(); // envoi à GA


            mainWin.sEngine.softsStatus[mainSoftId] = Engine.SoftState.SELECTED;
            if (nameSoftOpt1.Style == (Style)this.FindResource("softOptEnabled"))
            { // si le logiciel optionnel 1 est sélectionné par défaut
                mainWin.sEngine.softsStatus[firstOptionalSoftId] = Engine.SoftState.SELECTED;
            }
            if (nameSoftOpt2.Style == (Style)this.FindResource("softOptEnabled"))
            { // si le logiciel optionnel 2 est sélectionné par défaut
                mainWin.sEngine.softsStatus[secondOptionalSoftId] = Engine.SoftState.SELECTED;
            }

            // Set before DownloadSoft, because the completion handler reads it to find the next
            // soft.
            mainWin.sEngine.currentTreatmentId = mainSoftId;
            mainWin.sEngine.DownloadSoft(mainSoftId); // On commence directement par le soft principal            
        }

        /// <summary>
        /// Gestion de l'événement 'clic' sur le bouton Annuler. 
        /// Change l'écran pour un écran de confirmation d'annulation.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Trace.WriteLine("Button Cancel pressed.");

            // Saved so the exit confirmation can put this screen back.
            mainWin.savedScreen = (UserControl)mainWin.body.Content;

            ScreenExit screenExit = new ScreenExit();
            mainWin.currentScreen = screenExit;

            mainWin.body.Content = screenExit;
        }

        /// <summary>
        /// Gestion de l'événement 'clic' sur le bouton Continuer. 
        /// Informe l'utilisateur du résultat de l'installation. Affiche 3 écrans : succès/échec/partiel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnContinue_Click(object sender, RoutedEventArgs e) // après une installation incomplète et sur l'écran principal 
        {
            Trace.WriteLine("Button Continue pressed.");

            mainWin.mainScreen = (UserControl)mainWin.body.Content; // mise à jour variable de sauvegarde écran principal

            // All selected softs installed opens the finish screen, fewer opens the partial
            // screen. Only 1 or 2 missing softs get a text; 3 keeps the XAML text.
            if (nbrSoftsInstalled == nbrSoftsSelected)
            { // L'installation semble s'être correctement déroulée pour tous les softs
                ScreenFinish screenFinish = new ScreenFinish();
                mainWin.currentScreen = screenFinish;
                mainWin.body.Content = screenFinish;

                mainWin.statCurrentScreen = StatsEnumTypes.Screens.SUCCESS_INSTALL;
            }
            else if (nbrSoftsInstalled < nbrSoftsSelected)
            { // L'installation s'est mal deroulée pour au moins un soft
                int nbrSoftsNotInstalled = nbrSoftsSelected - nbrSoftsInstalled;

                ScreenPartialInstallation screenPartial = new ScreenPartialInstallation();
                if (nbrSoftsNotInstalled == 1)
                {
                    screenPartial.textNotInstalled.Text = "Un logiciel n'a pas pu être installé";
                }
                else if (nbrSoftsNotInstalled == 2)
                {
                    screenPartial.textNotInstalled.Text = "Deux logiciels n'ont pas pu être installés";
                }
                mainWin.currentScreen = screenPartial;
                mainWin.body.Content = screenPartial;
                mainWin.statCurrentScreen = StatsEnumTypes.Screens.PARTIAL_SUCCESS_INSTALL;
            }
        }

        /// <summary>
        /// Gestion de l'événement 'clic' sur le lien de proposition de promotion.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnPromo_Click(object sender, RoutedEventArgs e)
        {
            SuggestedSoft suggestedSoft = mainWin.sEngine.getSuggestedSoft();

            // Google Analytics - envoi de données
            GoogleAnalyticsSender sender9 = new GoogleAnalyticsSender();
            sender9.EventCategory = StatsEnumTypes.ConvertEnumToStr(
                    StatsEnumTypes.Categories.PROMO);
            sender9.EventAction = StatsEnumTypes.ConvertEnumToStr(
                StatsEnumTypes.Actions.CLICK);
            sender9.EventLabel = StatsEnumTypes.ConvertEnumToStr(
                StatsEnumTypes.Screens.MAIN_SCREEN);
            sender9.PromoLink = suggestedSoft.PromoLink;

            sender9.SendToGA(); // envoi à GA

            Trace.WriteLine("Promo Link pressed.");

            try
            {
                if (!String.IsNullOrEmpty(suggestedSoft.PromoLink))
                {
                    Process.Start(suggestedSoft.PromoLink);
                }
            }
            catch (Exception)
            { // Au cas ou la redirection par défaut vers IE ne fonctionnerait pas
                try { Process.Start("IExplore.exe", suggestedSoft.PromoLink); }
                catch (Exception) { } // pas de navigateur : le lien n'est pas ouvert
            }
        }

        /// <summary>
        /// Permet d'actionner un soft optionnel en le pré-sélectionnant.
        /// </summary>
        /// <param name="theSoft"></param>
        /// <param name="imgSoft"></param>
        /// <param name="txtSoft"></param>
        private void EnableOptionalSoft(Software theSoft, Image imgSoft, TextBlock txtSoft)
        {
            imgSoft.Source = new BitmapImage(new Uri(@"ressources/Icons/Enabled/" +
                            theSoft.PermLink + @".png", UriKind.Relative));
            txtSoft.Style = (Style)this.FindResource("softOptEnabled");
        }

        /// <summary>
        /// Permet de désactiver un soft optionnel en le retirant des logiciels à installer par défaut.
        /// </summary>
        /// <param name="theSoft"></param>
        /// <param name="imgSoft"></param>
        /// <param name="txtSoft"></param>
        private void DisableOptionalSoft(Software theSoft, Image imgSoft, TextBlock txtSoft)
        {
            imgSoft.Source = new BitmapImage(new Uri(@"ressources/Icons/Disabled/" +
                theSoft.PermLink + @".png", UriKind.Relative));
            txtSoft.Style = (Style)this.FindResource("softOptDisabled");
        }

        /// <summary>
        /// Gère l'événement du passage sur le texte du premier logiciel optionnel. 
        /// Affiche ainsi un popup avec la description du soft.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void nameSoftOpt1_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Software firstOptSoft = mainWin.sEngine.XmlData.SoftsList[firstOptionalSoftId];

            PopupDescription popDesc = new PopupDescription(firstOptSoft);
            popDesc.softName.Text = firstOptSoft.ProductName;
            popDesc.softDescr.Text = firstOptSoft.Binary.Desc;

            popDescription.Child = popDesc;

            // Opens the popup above and to the left of the name. The same popup serves both slots,
            // so its content is replaced on each entry.
            popDescription.VerticalOffset = -90;
            popDescription.HorizontalOffset = -60;

            popDescription.PlacementTarget = nameSoftOpt1;
            popDescription.IsOpen = true;
        }

        /// <summary>
        /// Cache le popup pour la description du premier logiciel optionnel lorsque la souris n'est plus sur le texte
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void spOpt1_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!popDescription.IsMouseOver && !nameSoftOpt1.IsMouseOver)
            { // Pour gérer le cas où les 2 popup sont affichées en même temps
                popDescription.IsOpen = false;
                // MouseEnter is detached while the pointer stays on the popup or the name, and
                // reattached once it leaves both.
                nameSoftOpt1.MouseEnter += new System.Windows.Input.MouseEventHandler(nameSoftOpt1_MouseEnter);
            }
            else
            {
                nameSoftOpt1.MouseEnter -= new System.Windows.Input.MouseEventHandler(nameSoftOpt1_MouseEnter);
            }
        }

        /// <summary>
        /// Gère l'événement du passage sur le texte du deuxième logiciel optionnel. 
        /// Affiche ainsi un popup avec la description du soft.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void nameSoftOpt2_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Software secondOptSoft = mainWin.sEngine.XmlData.SoftsList[secondOptionalSoftId];

            PopupDescription popDesc = new PopupDescription(secondOptSoft);
            popDesc.softName.Text = secondOptSoft.ProductName;
            popDesc.softDescr.Text = secondOptSoft.Binary.Desc;

            popDescription.Child = popDesc;

            popDescription.VerticalOffset = -90;
            popDescription.HorizontalOffset = -60;

            popDescription.PlacementTarget = nameSoftOpt2;
            popDescription.IsOpen = true;
        }

        /// <summary>
        /// Cache le popup pour la description du deuxième logiciel optionnel lorsque la souris n'est plus sur le texte
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void spOpt2_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!popDescription.IsMouseOver && !nameSoftOpt2.IsMouseOver)
            { // Pour gérer le cas où les 2 popup sont affichées en même temps
                popDescription.IsOpen = false;
                nameSoftOpt2.MouseEnter += new System.Windows.Input.MouseEventHandler(nameSoftOpt2_MouseEnter);
            }
            else
            {
                nameSoftOpt2.MouseEnter -= new System.Windows.Input.MouseEventHandler(nameSoftOpt2_MouseEnter);
            }
        }

        /// <summary>
        /// Cache le popup lorsque la souris sort d'un des 2 popup. On gère ici les cas où les 2 popups sont 
        /// affichés en même temps et que l'on se déplace de l'un vers l'autre.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void popDescription_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The popup is shared by both slots, so it closes only after the pointer has left each
            // slot's row and name.
            if (!spOpt1.IsMouseOver && !nameSoftOpt1.IsMouseOver)
            {
                popDescription.IsOpen = false;

                nameSoftOpt1.MouseEnter += new System.Windows.Input.MouseEventHandler(nameSoftOpt1_MouseEnter);
            }
            else
            {
                nameSoftOpt1.MouseEnter -= new System.Windows.Input.MouseEventHandler(nameSoftOpt1_MouseEnter);
            }

            if (!spOpt2.IsMouseOver && !nameSoftOpt2.IsMouseOver)
            {
                popDescription.IsOpen = false;

                nameSoftOpt2.MouseEnter += new System.Windows.Input.MouseEventHandler(nameSoftOpt2_MouseEnter);
            }
            else
            {
                nameSoftOpt2.MouseEnter -= new System.Windows.Input.MouseEventHandler(nameSoftOpt2_MouseEnter);
            }
        }

        #endregion Events
    }
}
