namespace ZenroRa {
	using System;
	using System.IO;
	using System.Net;
	using System.ComponentModel;
	using System.Security;
	using System.Diagnostics;
	using System.Text.RegularExpressions;
	
	using ZenroRa.engine;
	using ZenroRa.SoftwareData;
	
	/// <summary>
	/// Downloads one file at a time into the user temp directory through a single WebClient. It
	/// retries up to MAX_DOWNLOAD_ATTEMPTS times and raises OnDownloadFileCompleted when the file
	/// arrives or when the attempts run out.
	/// </summary>
	public class Downloader
	{
		#region CONSTRUCTOR
		// the constructor function of Downloader implements the WebClient object to download a file
		public Downloader(string sUserTempDir)
		{
			m_oClient = new WebClient();
			m_oClient.DownloadProgressChanged += DownloadProgressed;
			m_oClient.DownloadFileCompleted += DownloadCompleted;
			// E_SUCCESS doubles as the idle state before any download. Download switches to
			// E_BUSY, and DownloadCompleted leaves E_BUSY only on final success or final failure.
			m_eState = DownloaderState.E_SUCCESS;
			// Attempts are numbered from 1. Attempt 1 reports START and later attempts report
			// RETRY. The "RE-" trace prefix depends on the same value.
			m_iDownloadAttempts = 1;
			m_sUserTempDir = sUserTempDir;
			// This subscribes to a static event, so NetworkStatus keeps a reference to this
			// instance for as long as the subscription lasts.
			NetworkStatus.AvailabilityChanged += new NetworkStatusChangedHandler(DoAvailabilityChanged);
		}
		#endregion
		
		/// <summary>
		/// Runs on every availability flip, whether the network went up or down.
		/// </summary>
		private void DoAvailabilityChanged (object sender, NetworkStatusChangedArgs e)
		{
			// Cancel the current DL (if any: a flag left while idle would fail the next download)
			if (!m_oClient.IsBusy)
				return;
			// Set before CancelAsync so that the completion that follows is not taken as a
			// success. That completion then takes the retry branch, or the failure branch once the
			// attempts are spent.
			Cancelled = true;
			m_oClient.CancelAsync();
		}
		
		// User's Temp directory where files are downloaded
		protected string m_sUserTempDir;

		protected string m_sCurrentUrl = "";
		// Get Absolute Path of file to DL
		private string CurrentUrl
		{
			get { return m_sCurrentUrl; }
			set { m_sCurrentUrl = value; } 
		}

		protected string m_sCurrentPathFilename = "";
		// Get The filename in the User's Temp directory
		private string CurrentFilename
		{
			get { return m_sCurrentPathFilename; }
			set { m_sCurrentPathFilename = value; } 
		}

		// Manage re-attempt to download a file
		protected int m_iDownloadAttempts;
		/// <summary>
		/// Worked example: with 5, a file is requested at most five times, that is attempt 1 plus
		/// four retries.
		/// </summary>
		protected const int MAX_DOWNLOAD_ATTEMPTS = 5;
		private int DownloadAttempt
		{
			get { return m_iDownloadAttempts; }
			set { m_iDownloadAttempts = value; } 
		}

		// Status constants
		public enum DownloaderState { E_BUSY = 0, E_FAILED, E_SUCCESS };
		
		// current software being downloaded
		protected Software m_oCurrentSoft;
		
		public Software CurrentSoft 
		{
			get { return m_oCurrentSoft; }
			set { m_oCurrentSoft = value; }			
		}

		protected string m_oCurrentSoftDownloadPourcent = "";
		public string CurrentSoftDownloadPourcent 
		{
			get { return m_oCurrentSoftDownloadPourcent; }
			set { m_oCurrentSoftDownloadPourcent = value; }			
		}

		protected int m_oCurrentSoftDownloadPourcentInt = 0;
		public int CurrentSoftDownloadPourcentInt 
		{
			get { return m_oCurrentSoftDownloadPourcentInt; }
			set { m_oCurrentSoftDownloadPourcentInt = value; }			
		}

		protected int m_oLastSoftDownloadPourcentInt = -1;
		public int LastSoftDownloadPourcentInt 
		{
			get { return m_oLastSoftDownloadPourcentInt; }
			set { m_oLastSoftDownloadPourcentInt = value; }			
		}

		private WebClient m_oClient;

		// Set when the current download has been cancelled
		private bool Cancelled;

		// Status of the thread... wait wait wait
		public DownloaderState m_eState;
		
		// Custom event
		public event AsyncCompletedEventHandler OnDownloadFileCompleted;
		public event AsyncCompletedEventHandler OnProxyAuthentRequired;
		public event EventHandler OnDldStatSend; // OPA-274
		public event DownloadProgressChangedEventHandler OnDownloadProgress;
		public event DownloadProgressChangedEventHandler OnDownloadStepIncreased;
		
		// variables is only meant to memorize Option 1, Option 2 or OI Id of the currently downloaded soft in case it's an optionnal one
		public int idOpt1, idOpt2, idOI;

		// methode for downloading a file
		private void Download() 
		{
			// Send start download events only if DL is a Soft
			if (CurrentSoft != null)
			{
				GoogleAnalyticsSender oAnalyticsSenderDldStat = new GoogleAnalyticsSender();
				oAnalyticsSenderDldStat.EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.DOWNLOAD);
				oAnalyticsSenderDldStat.EventAction = (DownloadAttempt == 1) ? StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.START) : StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.RETRY);
				oAnalyticsSenderDldStat.EventLabel = CurrentSoft.ProductName;
				if (CurrentSoft.SoftType == Software.SoftwareType.E_MAIN) 
				{ 
				    oAnalyticsSenderDldStat.SoftType = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.SoftType.MAIN_SOFT); 
				}
				else if (CurrentSoft.SoftType == Software.SoftwareType.E_OPTIONAL) 
				{
				    oAnalyticsSenderDldStat.SoftType = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.SoftType.OPTIONAL_SOFT);
				}
				oAnalyticsSenderDldStat.SendToGA();
			}
			
			// Set the thread status to busy
			m_eState = DownloaderState.E_BUSY;

			// Attempt 1 logs "Downloading From", and attempts 2 to 5 log "RE-Downloading From".
			string sRetryOrNot = (DownloadAttempt == 1) ? "" : "RE-";
			// DownloadFileAsync raises NotSupportedException while another operation is running on
			// the client. A new download must wait for the previous completion.
			Trace.WriteLine(sRetryOrNot + "Downloading From: " + CurrentUrl + " TO :" + CurrentFilename);
			// Start the Async Download
			m_oClient.DownloadFileAsync( new Uri(CurrentUrl), CurrentFilename);
		}
			
		// public method to make a call to the private method Download
		public void DownloadFile(string fileUrl, string fileName) 
		{
			// The file name is appended with no separator, so m_sUserTempDir must end with one.
			// For example "C:\Temp\" + "a.exe" gives "C:\Temp\a.exe".
			CurrentFilename = m_sUserTempDir + fileName;
			CurrentUrl = fileUrl;
			Download();
		}

		// public method to make a call to the private method Download
		public void DownloadSoft(Software theSoft) 
		{
			CurrentFilename = m_sUserTempDir + theSoft.Binary.Name;
			CurrentUrl = theSoft.Binary.Path;
			CurrentSoft = theSoft;
			Download();
		}

		// Monitor the downloading progress
		protected void DownloadProgressed(object sender, DownloadProgressChangedEventArgs e)
		{
			// Progress is forwarded only when the percentage changes. LastSoftDownloadPourcentInt
			// starts at -1, so the first event passes even at 0%.
			CurrentSoftDownloadPourcentInt = e.ProgressPercentage;
			// We check if the event "DownloadFileCompleted" was not already thrown (sometimes it is, have no idea why)
			if(CurrentSoftDownloadPourcentInt != LastSoftDownloadPourcentInt)
			{
				LastSoftDownloadPourcentInt = CurrentSoftDownloadPourcentInt;
				CurrentSoftDownloadPourcent = " (" + e.ProgressPercentage + "%)";

				// We have updated the percentString... send it throught the event chain
				if(OnDownloadProgress != null)
					OnDownloadProgress(this, e);

				if(OnDownloadStepIncreased != null)
					OnDownloadStepIncreased(this, e);
			}
		}

		/// <summary>
		/// Success needs all of these: no error, an existing non-empty file, no cancellation, and
		/// at least one OnDownloadFileCompleted subscriber. Any other outcome retries until
		/// MAX_DOWNLOAD_ATTEMPTS, then fails.
		/// </summary>
		protected void DownloadCompleted(Object sender, AsyncCompletedEventArgs e)
		{
			// Check the Downloaded file size
			FileInfo fsDownloadedFile = new FileInfo(CurrentFilename);//OPA-20, OPA-417

			if(e.Error != null)
			{
				string sCodeError = "";
								
				// Takes the first parenthesised number in the message. For example "The remote
				// server returned an error: (407) Proxy Authentication Required." matches "(407)",
				// which is trimmed to "407".
				Match errorCode = Regex.Match(e.Error.Message, @"\(\d+\)");
				if (errorCode.Success && errorCode.Value.Length > 0)
				{
					sCodeError = errorCode.Value;
					sCodeError = sCodeError.Substring(1, sCodeError.Length - 2);
					Trace.WriteLine("DOWNLOAD ERROR (" + sCodeError + ")" + e.Error.Message);
					if (sCodeError == "407") 
					{ 
						Trace.WriteLine("DOWNLOAD INTERRUPTED: " + e.Error.Message);
						// Raised before the retry further down, so credentials set during the
						// handler are already in place for the next attempt. On the last attempt
						// no prompt is raised.
						if (OnProxyAuthentRequired != null && DownloadAttempt < MAX_DOWNLOAD_ATTEMPTS) 
						{
							OnProxyAuthentRequired(this, e);
						}			
					}
				}
				else
				{ 
					Trace.WriteLine("UNKNOWN DOWNLOAD ERROR " + e.Error.Message);
				}
				
				// An ERROR stat is sent for each failed attempt. One soft can therefore report
				// several ERRORs before its SUCCESS or FAILURE.
				if (CurrentSoft != null) 
				{
					GoogleAnalyticsSender oAnalyticsSenderDldStat = new GoogleAnalyticsSender();
					oAnalyticsSenderDldStat.EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.DOWNLOAD);
					oAnalyticsSenderDldStat.EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.ERROR);
					oAnalyticsSenderDldStat.EventLabel = CurrentSoft.ProductName;
					if (CurrentSoft.SoftType == Software.SoftwareType.E_MAIN) 
					{ 
					    oAnalyticsSenderDldStat.SoftType = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.SoftType.MAIN_SOFT); 
					}
					else if (CurrentSoft.SoftType == Software.SoftwareType.E_OPTIONAL) 
					{
					    oAnalyticsSenderDldStat.SoftType = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.SoftType.OPTIONAL_SOFT);
					}
					oAnalyticsSenderDldStat.SendToGA();
				}				
			}
			
			// We have finished the download (without error, and the file is there and not empty)
			if(OnDownloadFileCompleted != null && e.Error == null && fsDownloadedFile.Exists && fsDownloadedFile.Length > 0 && !Cancelled)
			{	
				if (CurrentSoft != null) 
				{
					GoogleAnalyticsSender oAnalyticsSenderDldStat = new GoogleAnalyticsSender();
					oAnalyticsSenderDldStat.EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.DOWNLOAD);
					oAnalyticsSenderDldStat.EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.SUCCESS);
					oAnalyticsSenderDldStat.EventLabel = CurrentSoft.ProductName;
					if (CurrentSoft.SoftType == Software.SoftwareType.E_MAIN) 
					{ 
					    oAnalyticsSenderDldStat.SoftType = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.SoftType.MAIN_SOFT); 
					}
					else if (CurrentSoft.SoftType == Software.SoftwareType.E_OPTIONAL) 
					{
					    oAnalyticsSenderDldStat.SoftType = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.SoftType.OPTIONAL_SOFT);
					}
					oAnalyticsSenderDldStat.SendToGA();
				}		
				
				// The state is set before the event so that subscribers read E_SUCCESS.
				m_eState = DownloaderState.E_SUCCESS;
				// We return the attempts to 1 in case we start another download
				DownloadAttempt = 1;
				// We have successfully downloaded the file
				OnDownloadFileCompleted(this, e);
			}
			// We retry to download
			else if (DownloadAttempt < MAX_DOWNLOAD_ATTEMPTS)
			{
				// Cancellations, errors and empty files all retry through here, with the same
				// client and target path.
				DownloadAttempt = DownloadAttempt + 1;
				Trace.WriteLine("ERROR: " + CurrentFilename + " is empty, retry downloading -> attempt " + DownloadAttempt + "/" + MAX_DOWNLOAD_ATTEMPTS);
				// retry to download the file
				Download();
			}
			else
			{
				// File.Delete does not throw when the file is absent. E_FAILED is set before the
				// final OnDownloadFileCompleted so that this call can be told apart from success.
				Trace.WriteLine("ERROR: could not retrieve " + CurrentFilename + " Max Download Attempts reached: " + DownloadAttempt);
				// We have reached the max-attempts and we have not been able to download the softx 
				m_eState = DownloaderState.E_FAILED; 
				// We have attempted to download for a while but now we'll be starting a new download so we reset to 1
				DownloadAttempt = 1;
				
				// remove corupted/unfinished file
				File.Delete(CurrentFilename);
				
				if (CurrentSoft != null) 
				{
					GoogleAnalyticsSender oAnalyticsSenderDldStat = new GoogleAnalyticsSender();
					oAnalyticsSenderDldStat.EventCategory = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Categories.DOWNLOAD);
					oAnalyticsSenderDldStat.EventAction = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.Actions.FAILURE);
					oAnalyticsSenderDldStat.EventLabel = CurrentSoft.ProductName;
					if (CurrentSoft.SoftType == Software.SoftwareType.E_MAIN) 
					{ 
					    oAnalyticsSenderDldStat.SoftType = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.SoftType.MAIN_SOFT); 
					}
					else if (CurrentSoft.SoftType == Software.SoftwareType.E_OPTIONAL) 
					{
					    oAnalyticsSenderDldStat.SoftType = StatsEnumTypes.ConvertEnumToStr(StatsEnumTypes.SoftType.OPTIONAL_SOFT);
					}
					oAnalyticsSenderDldStat.SendToGA();
				}

				// even it failed, we consider it's a nondetectable failure
				if (OnDownloadFileCompleted != null)
					OnDownloadFileCompleted(this, e);
			}
			
			// Reset to default
			Cancelled = false;
		}
		
		// Proxy authentification (set again after a 407, which forces it to authenticate instead of httpRequestHandling)
		public void SetProxy(string username, SecureString password)
		{
			// The credentials go to the client's current proxy and apply to every later request,
			// including the pending retry.
			m_oClient.Proxy.Credentials = new NetworkCredential(username, Toolbox.ConvertToUnsecureString(password));
		}
	}
}
