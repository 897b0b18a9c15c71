/*
 * Drives the installer: the constructor reads config.xml, turns on file tracing when asked,
 * derives a product name from the running executable's file name and an OS label from the Windows
 * version, and wires a Downloader whose completions come back to DownloadCompleted. RetrieveXML
 * either parses a local catalogue at once or downloads one; ProcessXML fills XmlData and
 * softsStatus and raises OnXmlRetrieved. DownloadSoft then fetches single entries, and m_eState
 * tells the shared completion handler whether a finished download was the catalogue or a soft.
 * Outcomes reach the host only through the OnXmlRetrieved, OnTerminateApp and OnDownloadCompleted
 * events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Windows.Controls;
using System.ComponentModel;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using System.Diagnostics;
using System.Text.RegularExpressions;


using ZenroRa.SoftwareData;

namespace ZenroRa.engine
{
    public class Engine
    {
        #region CONSTANT
        public const String KS_DEFAULT_DOMAIN = "https://freesoftware.vendor.example/";
        /// <summary>
        /// Appended to the domain in RetrieveXML, together with soft and os query parameters, to
        /// fetch the catalogue.
        /// </summary>
        public const String KS_DLD_PHP  = "download_service/installerservice.php";
        public const String KS_DIRECT_DLD_PHP = "home.php";
        public const String KS_UNIQUE_ID = "common/getUniqueId.php";

        public const String KS_POOLM_DOMAIN = "http://cache.vendor.example/";
        public const String KS_POOLM_DOWNLOAD_SERVICE = "download_service/downloadService.php";

        public const String KS_TAG_STATS_REESSAYER = "storemvn_extdownloadlienreessayer_";

        #endregion
        #region CONST

        // Define GA
        public const string KS_Link_Applications_Logiciels = "https://apps.vendor.example/";
        public const string KS_URL_END_POINT_GA = "https://www.google-analytics.com/collect";
        public const string KS_GOOGLE_TRACKING_ID = "YOUR_GA_TRACKING_ID";

        public const string KS_DEFAULT_NAME = "default soft name";
        public const string KS_DOWNLOADING = "Téléchargement en cours...";
        public const string KS_INSTALLING = "Installation en cours...";
        public const string KS_SUCCESSFUL_INSTALLATION = "Installation réussie";
        public const string KS_FAILED_INSTALLATION = "L'installation a échoué";
        public const string KS_FAILED_INSTALL_TITLE = "Échec de l’installation";
        public const string KS_FAILED_INSTALL_TEXT = "L’opération a été interrompue";
        public const string KS_FAILED_DOWNLOAD_TITLE = "Erreur du service de téléchargement";
        public const string KS_FAILED_DOWNLOAD_TEXT = "Le service est momentanément indisponible";
        public const string KS_FAILED_DOWNLOAD_DETAILS = "Pour reprendre le téléchargement, veuillez cliquer sur Réessayer.";

        // UniqueID
        public const string KS_PATH_REG_UNIQUE_ID = "HKEY_CURRENT_USER\\SOFTWARE\\Orange";
        public const string KS_KEY_UNIQUE_ID = "AlriRia";
        #endregion

        #region ENUM
        /// <summary>
        /// Set before each download starts so DownloadCompleted knows how to treat the finished
        /// file; it keeps the last value set.
        /// </summary>
        public enum EngineState { E_DLD_XML, E_DLD_SOFTS };

        #region CONTROL STATES
        /// <summary>
        /// Status held per soft ID in softsStatus; here FillSoftsList sets AVAILABLE and
        /// DownloadCompleted sets DOWNLOADED or FAILED_DOWNLOAD.
        /// </summary>
        public enum SoftState { AVAILABLE, SELECTED, DOWNLOADED, INSTALLING, INSTALLED, FAILED_DOWNLOAD, FAILED_INSTALL, EXIT_INSTALL };
        public int currentTreatmentId = 0;
        #endregion CONTROL STATES

        public enum FailureType { DOWNLOAD = 1, INSTALL = 2 };

        /// <summary>
        /// Opt1 and Opt2 take the values 2 and 3 implicitly, so the explicit 4 on OI follows them
        /// without a gap.
        /// </summary>
        public enum SoftType { Main = 1, Opt1, Opt2, OI = 4 };
        #endregion

        #region ATTRIBUTES
        //Product name Detect by the OI (exemple:owa in owasetup[1][1].exe)
        public string m_sDetectedProductName;
        //Os version will be define with Windows version
        public string m_sDetectedOsVersion;
        public string m_sUserTempDir ;  // to xml and soft saving
        //Setting dictionnary parsing with param.xml into %TEMP%
        private Dictionary<SettingsParser.Settings, string> m_oSettings;

        private XMLData m_oXmlData; // List of softwares and OI
        public EngineState m_eState;
        public bool NoOptional;
        public DateTime LaunchDate;
        public StatsEnumTypes.Screens ScreenCheckOI;
        #endregion

        #region ACCESSORS
        public XMLData XmlData
        {
            get { return m_oXmlData; }
        }

        public Dictionary<SettingsParser.Settings, string> Settings
        {
            get { return m_oSettings; }
        }
        #endregion

        #region METHODS
        // constructor
        public Engine()
        {
            // date de lancement de l'installateur (CheckEndInstallation compare les clés de registre à celle-ci)
            LaunchDate = DateTime.Now;

            // create data dir if necessary
            m_sUserTempDir = Path.GetTempPath() + "DalroNor\\";

            // Path.GetTempPath ends with a separator, so this is a subfolder of the temp
            // directory; CreateDirectory does nothing if it already exists.
            Directory.CreateDirectory(m_sUserTempDir);

            // load settings.
            m_oSettings = new Dictionary<SettingsParser.Settings, string>();
   
            // Relative path, so config.xml is looked up in the current working directory; a
            // missing, empty or unreadable file leaves m_oSettings as the empty dictionary made
            // above, and every later Settings lookup simply misses.
            FileInfo fInfo = new FileInfo("config.xml");

            if ((fInfo.Exists) && (fInfo.Length != 0))
            {
                try
                {
                    m_oSettings = SettingsParser.LoadXMLSettings("config.xml");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("EXCEPTION caught during Settings' load :");
                    Trace.WriteLine(ex);
                    Trace.WriteLine("WARNING: Settings won't be launched");
                }
            }
            // only do traces if requested
            if (Settings.ContainsKey(SettingsParser.Settings.LOG_LEVEL) && Settings[SettingsParser.Settings.LOG_LEVEL] != "none")
            {
                Trace.WriteLine("Log Enabled");
                // Trace output goes to output.log, also relative to the working directory, only
                // when LOG_LEVEL is present and not "none"; AutoFlush writes each line at once.
                Trace.Listeners.Add(new TextWriterTraceListener(@"output.log", "myTraceListener"));
                Trace.AutoFlush = true;
                Trace.TraceInformation("TRACES START");
            }

            // find product name
            // WARNING: this version method of finding product name will not work if OI is renamed
            string[] sSplit = Process.GetCurrentProcess().MainModule.FileName.Split(Path.DirectorySeparatorChar);
            // Worked example: an executable named setup_myprod (2).exe gives myprod (2).exe after
            // the last underscore, myprod (2) before the first dot, and myprod after the cuts at
            // '(' and the space; GetOrigine later tests this value.
            string sFile = sSplit[sSplit.GetLength(0) - 1];

            sSplit = sFile.Split('_');
            sFile = sSplit[sSplit.GetLength(0) - 1];

            sSplit = sFile.Split('.');                 // => should correspond to the name of the OI binary
            sFile = sSplit[0];

            sSplit = sFile.Split('(');                  // remove (1) and other counter in the name
            sFile = sSplit[0];

            sSplit = sFile.Split('[');                // remove [2] and other counter in the name
            sFile = sSplit[0];

            sSplit = sFile.Split(' ');                 // => concern the generic version
            m_sDetectedProductName = sSplit[0];

            Trace.WriteLine("Detected Product Name: " + m_sDetectedProductName);

            Dictionary<int, string> dictXp = new Dictionary<int, string> { };
            dictXp.Add(1, "xp");

            Dictionary<int, string> dictSevenEight = new Dictionary<int, string> { };
            dictSevenEight.Add(0, "vista");
            dictSevenEight.Add(1, "seven");
            dictSevenEight.Add(2, "eight0");
            dictSevenEight.Add(3, "eight1");

            Dictionary<int, string> dictTen = new Dictionary<int, string> { };
            dictTen.Add(0, "ten");

            // Maps Windows major then minor version to the label sent as os: 5.1 xp, 6.0 vista,
            // 6.1 seven, 6.2 eight0, 6.3 eight1, 10.0 ten.
            Dictionary<int, Dictionary<int, string>> dictMajorMinor = new Dictionary<int, Dictionary<int, string>> { };
            dictMajorMinor.Add(5, dictXp);
            dictMajorMinor.Add(6, dictSevenEight);
            dictMajorMinor.Add(10, dictTen);

            // find os version
            Version vOsV = Environment.OSVersion.Version;


            if (dictMajorMinor.ContainsKey(vOsV.Major) && dictMajorMinor[vOsV.Major].ContainsKey(vOsV.Minor))
            {
                m_sDetectedOsVersion = dictMajorMinor[vOsV.Major][vOsV.Minor];
                Trace.WriteLine("Detected OS: major=" + vOsV.Major + " minor=" + vOsV.Minor + " => " + m_sDetectedOsVersion);
            }
            else
            {
                // Any other pair, such as 5.2 or 6.4, falls back to seven.
                m_sDetectedOsVersion = "seven";// default
                Trace.WriteLine("WARNING! Could not detect OS version: major=" + vOsV.Major + " minor=" + vOsV.Minor + " => using default " + m_sDetectedOsVersion);
            }
            
            // initializing downloader
            m_oDownloader = new Downloader(m_sUserTempDir);
            // Every download the Downloader finishes, catalogue or soft, comes back through this
            // single handler.
            m_oDownloader.OnDownloadFileCompleted += new AsyncCompletedEventHandler(DownloadCompleted);

            //init softstate dictionnary
            softsStatus = new Dictionary<int, SoftState>();
        }


        /// <summary>
        /// With an XML_LOCAL setting the file is parsed synchronously and nothing is downloaded;
        /// otherwise the download runs and DownloadCompleted picks up the result.
        /// </summary>
        public void RetrieveXML()
        {
            // switch to download_xml state
            m_eState = EngineState.E_DLD_XML;

            // if we located a local copy of the data settings
            if (Settings.ContainsKey(SettingsParser.Settings.XML_LOCAL))
            {
                string sLocalXmlData = Settings[SettingsParser.Settings.XML_LOCAL];
                Trace.WriteLine("INFO Loading local XML data");
                ProcessXML(sLocalXmlData);
                return;
            }

            // default domain
            string sDomain = KS_DEFAULT_DOMAIN;

            // override with settings key if found
            if (Settings.ContainsKey(SettingsParser.Settings.XML_DOMAIN))
            {
                sDomain = Settings[SettingsParser.Settings.XML_DOMAIN];
                Trace.WriteLine("Found XML Domain in settings, overriding the default one with: " + sDomain);
            }

            // will download the XML data file from the website
            string sDownloadUrl = sDomain + KS_DLD_PHP + "?soft=" + m_sDetectedProductName + "&os=" + m_sDetectedOsVersion;
            // Saved under this name; DownloadCompleted reads it back as m_sUserTempDir plus
            // data.xml.
            string sDestinationFile = "data.xml";

            // start download of xml data file.
            m_oDownloader.DownloadFile(sDownloadUrl, sDestinationFile);

         
        }

        /// <summary>
        /// Always returns a new object, never null; its two strings stay null when no catalogue has
        /// been parsed or the catalogue had no suggestion.
        /// </summary>
        public SuggestedSoft getSuggestedSoft() {
            SuggestedSoft oSugSoft = new SuggestedSoft();

            if (m_oXmlData != null && m_oXmlData.suggestedSoft != null)
            {
                
                oSugSoft.PromoPic = m_oXmlData.suggestedSoft.PromoPic;
                oSugSoft.PromoLink = m_oXmlData.suggestedSoft.PromoLink;
            }
             
            return oSugSoft;
        }


        public void DownloadSoft(int idSoft)
        {
            // Switching state first makes DownloadCompleted treat the next finished download as a
            // soft and update softsStatus for the Downloader's CurrentSoft.
            m_eState = EngineState.E_DLD_SOFTS;
            // idSoft must be a key of SoftsList; otherwise the indexer throws KeyNotFoundException
            // and nothing is downloaded.
            Software sSoftToDownload = m_oXmlData.SoftsList[idSoft];
            Trace.WriteLine("Download Software:" + sSoftToDownload.ProductName + " with ID:" + sSoftToDownload.ID);
            m_oDownloader.DownloadSoft(sSoftToDownload);
        }
        
       
        /// <summary>
        /// sXmlFile is a path to the catalogue. Any exception, including one thrown by an
        /// OnXmlRetrieved handler, ends in the catch and is reported through OnTerminateApp instead
        /// of propagating.
        /// </summary>
        public void ProcessXML(string sXmlFile)
        {
            try
            {
                // Extract Data
                m_oXmlData = new XMLData(sXmlFile);
                m_oXmlData.Populate(m_sDetectedOsVersion);

                FillSoftsList();
                // Raised without a null check, as is OnTerminateApp below, so handlers must be
                // attached before the catalogue is processed.
                OnXmlRetrieved(null, null);
               
            }
            catch (Exception ex)
            {
                // typically tou will end here if the XML data is not correct.
                Trace.WriteLine("!FATAL ERROR! Exception occured during XML Parsing :");
                Trace.WriteLine(ex);

                // launch signal of Termination
                if (ex.ToString().Substring(0, 18).Equals("System.Exception: "))
                {
                    string sAfterType = ex.ToString().Substring(18);
                    string sMessage = ex.ToString().Substring(18, sAfterType.IndexOf("\r\n"));
                    OnTerminateApp(sMessage, null);
                }
                else
                {
                    OnTerminateApp(null, null);
                }
            }
        }


        /// <summary>
        /// Adds one AVAILABLE entry per SoftsList ID in a set order: for the odc origin non-main
        /// entries first, then main ones; otherwise every ID but idOfLastSoftToBeInstall, then that
        /// ID. Dictionary.Add throws on an existing key, so this must run only once per Engine.
        /// </summary>
        public void FillSoftsList()
        {
          
            //Different for temp state
            if (GetOrigine() == "odc") {
                foreach (KeyValuePair<int, Software> kvp in m_oXmlData.SoftsList)
                {
                    Software thisSoft = m_oXmlData.SoftsList[kvp.Key];
                    //Suggests applications are managed independently
                    if (thisSoft.SoftType != Software.SoftwareType.E_MAIN)
                    {
                        softsStatus.Add(kvp.Key, SoftState.AVAILABLE);
                    } 
                }
                 //Mains applicatiosn are installed in second and installer is mark in last
                 foreach (KeyValuePair<int, Software> kvp in m_oXmlData.SoftsList)
                {
                    Software thisSoft = m_oXmlData.SoftsList[kvp.Key];
                    if (thisSoft.SoftType == Software.SoftwareType.E_MAIN)
                    {
                        softsStatus.Add(kvp.Key, SoftState.AVAILABLE);
                    }
                     
                }
            }
            else
            {
                foreach (KeyValuePair<int, Software> kvp in m_oXmlData.SoftsList)
                {
                    // If idOfLastSoftToBeInstall is not in SoftsList, the second loop adds nothing
                    // and every ID still gets its entry from this first loop.
                    if (kvp.Key != m_oXmlData.idOfLastSoftToBeInstall)
                    {
                        softsStatus.Add(kvp.Key, SoftState.AVAILABLE);
                    }

                }
                //Installer will be installed in last
                foreach (KeyValuePair<int, Software> kvp in m_oXmlData.SoftsList)
                {
                    if (kvp.Key == m_oXmlData.idOfLastSoftToBeInstall)
                    {
                        softsStatus.Add(kvp.Key, SoftState.AVAILABLE);
                    }

                }
            }
           
           
        }

        // called upon each file download completion
        protected void DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            switch (m_eState)
            {
                // in case of completation of download
                case EngineState.E_DLD_XML:
                    // Success is read from the Downloader's own state rather than from e.
                    if (m_oDownloader.m_eState == Downloader.DownloaderState.E_SUCCESS)
                    {
                        ProcessXML(m_sUserTempDir + "data.xml");
                    }
                    else
                    {
                        Trace.WriteLine("ERROR: Could not retrieve XML => TERMINATE APP!!");
                        
                        // The catalogue download failure forwards the downloader's sender and args
                        // to the terminate handlers.
                        OnTerminateApp(sender, e);
                    }
                    break;

                case EngineState.E_DLD_SOFTS:
                    if (m_oDownloader.m_eState == Downloader.DownloaderState.E_SUCCESS)
                    {
                        // Both outcomes record a status for the Downloader's CurrentSoft and raise
                        // OnDownloadCompleted, so handlers read softsStatus to tell success from
                        // failure.
                        softsStatus[m_oDownloader.CurrentSoft.ID] = SoftState.DOWNLOADED;
                        OnDownloadCompleted(sender, e);
                    }
                    else
                    {
                        Trace.WriteLine("ERROR: Soft: " + m_oXmlData.SoftsList[m_oDownloader.CurrentSoft.ID].ProductName + " could not be downloaded");
                        Trace.WriteLine("=> MARK soft with ID: " + m_oDownloader.CurrentSoft.ID + " in FAILED STATE!");
                        softsStatus[m_oDownloader.CurrentSoft.ID] = SoftState.FAILED_DOWNLOAD;
                        OnDownloadCompleted(sender, e);
                    }
                    break;
                default:
                    Trace.WriteLine("unused case");
                    break;
            }
        }

        public void SetProxy(string username, SecureString password)
        {
            m_oDownloader.SetProxy(username, password);
        }
        #endregion

        /// <summary>
        /// Returns "odc" when the detected product name holds at least one ASCII letter and
        /// "tunnel" otherwise: myprod gives odc, a purely numeric name such as 12345 gives tunnel.
        /// </summary>
        public string GetOrigine() {
            
            //Determines the origin of the installing of the OIV4:
            //Classic OI or ODC Installer

            String pattern = @"[a-zA-Z]";  // Regex for char Alpha
           
            bool origineOdc = Regex.IsMatch(m_sDetectedProductName, pattern);
            if (origineOdc) {
                return "odc";
            }
            else
            {
                return "tunnel";
            }
  
        }

        #region EVENTS
        public event AsyncCompletedEventHandler OnXmlRetrieved;
        public event AsyncCompletedEventHandler OnTerminateApp;
        public event AsyncCompletedEventHandler OnDownloadCompleted;
        #endregion

        // Downloader object
        public Downloader m_oDownloader;
        /// <summary>
        /// Created in the constructor and filled once by FillSoftsList; keyed by the same IDs as
        /// XmlData.SoftsList.
        /// </summary>
        public Dictionary<int, SoftState> softsStatus;
    }
}
