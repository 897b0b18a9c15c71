/*
 * Plain data holders for the install catalogue: Software describes one entry of the downloaded
 * list, Binary carries file details an entry can point to, and SuggestedSoft holds the two strings
 * of a promotion. None of them validates or computes anything; every property is a direct get/set
 * on a protected field. XMLData.Populate reads SoftType, RegKey and ID to filter and key the list,
 * and Engine uses the same ID as the key of its status map.
 */
using Microsoft.Win32;

namespace ZenroRa.SoftwareData
{
    /// <summary>
    /// Engine.getSuggestedSoft copies both properties into a new instance, so its callers never
    /// receive the object held by XMLData.
    /// </summary>
    public class SuggestedSoft
    {
        #region MEMBERS
        protected string m_sPromoPicUrl;
        protected string m_sPromoLinkUrl;
        #endregion

        public SuggestedSoft()
        {

        }

        public string PromoPic
        {
            get { return m_sPromoPicUrl; }
            set { m_sPromoPicUrl = value; }
        }

        public string PromoLink
        {
            get { return m_sPromoLinkUrl; }
            set { m_sPromoLinkUrl = value; }
        }
    }

    public class Software
    {
        #region ENUM
        /// <summary>
        /// Populate keeps at most 10 E_MAIN and 5 E_OPTIONAL entries, runs the registry check only
        /// for E_OPTIONAL, and lets E_PROTECT and E_SUGGESTED through with no cap; a SoftType never
        /// set reads as E_PROTECT, the first member.
        /// </summary>
        public enum SoftwareType { E_PROTECT, E_MAIN, E_SUGGESTED, E_OPTIONAL};
        #endregion

        #region MEMBERS
        protected string m_sProductName;
        protected Binary m_oBinary;
        protected int m_nID;

        protected string m_sImageInstallerPath;
        protected string m_sCGU;
        protected string m_sIconInstallerPath;
        /// <summary>
        /// The descriptive strings start as empty text, while the paths, CGU, RegKey and PermLink
        /// start as null; Populate tests RegKey with IsNullOrEmpty, so either value means no
        /// registry check.
        /// </summary>
        protected string m_oDescription = "";
        protected string m_oDetailedDescription = "";
        protected string m_oVersion = "";
        /// <summary>
        /// Kept as text, unlike Binary.Reboot which is a bool; it reads "false" until set.
        /// </summary>
        protected string m_oReboot = "false";
        protected string m_oRegKey;
        protected string m_oPermLink;

        protected string m_oErrorMessage = "";


        protected SoftwareType m_eType;
        #endregion

        public Software(string sProductName)
        {
            m_sProductName = sProductName;
            // -1 marks an ID not yet assigned; Populate keys SoftsList by ID, so two entries left
            // at -1 collide and the second is skipped as a duplicate.
            m_nID = -1;
        }

        public string ProductName
        {
            get { return m_sProductName; }
            set { m_sProductName = value; }
        }

        public Binary Binary
        {
            get { return m_oBinary; }
            set { m_oBinary = value; }
        }

        public int ID
        {
            get { return m_nID; }
            set { m_nID = value; }
        }

        public string ImageInstallerPath
        {
            get { return m_sImageInstallerPath; }
            set { m_sImageInstallerPath = value; }
        }

        public string CGU
        {
            get { return m_sCGU; }
            set { m_sCGU = value; }
        }

        public string IconInstallerPath
        {
            get { return m_sIconInstallerPath; }
            set { m_sIconInstallerPath = value; }
        }
        /// <summary>
        /// Populate expects HKEY_LOCAL_MACHINE\ or HKEY_CURRENT_USER\ followed by a subkey path;
        /// any other form is only traced as a warning and the entry is not treated as installed.
        /// </summary>
        public string RegKey
        {
            get { return m_oRegKey; }
            set { m_oRegKey = value; }
        }
        public string PermLink
        {
            get { return m_oPermLink; }
            set { m_oPermLink = value; }
        }
        public SoftwareType SoftType
        {
            get { return m_eType; }
            set { m_eType = value; }
        }

        public string SoftDescription
        {
            get { return m_oDescription; }
            set { m_oDescription = value; }
        }

        public string SoftDetailedDescription
        {
            get { return m_oDetailedDescription; }
            set { m_oDetailedDescription = value; }
        }

        public string SoftVersion
        {
            get { return m_oVersion; }
            set { m_oVersion = value; }
        }

        public string SoftReboot
        {
            get { return m_oReboot; }
            set { m_oReboot = value; }
        }

        public string SoftErrorMessage
        {
            get { return m_oErrorMessage; }
            set { m_oErrorMessage = value; }
        }
    }

    public class Binary
    {
        #region MEMBERS
        protected string m_sName;
        protected string m_sPath;
        protected string m_sDetailedDesc;
        protected string m_sDesc;
        protected string m_sCommand;
        protected int m_nID;
        protected bool m_bReboot;
        protected bool m_bSilent;
        #endregion

        /// <summary>
        /// A new Binary is not silent, needs no reboot and has ID -1 until the caller sets it.
        /// </summary>
        public Binary()
        {
            m_bReboot = false;
            m_bSilent = false;
            m_nID = -1;
        }

        public string Name
        {
            get { return m_sName; }
            set { m_sName = value; }
        }

        public string Path
        {
            get { return m_sPath; }
            set { m_sPath = value; }
        }

        public string DetailedDesc
        {
            get { return m_sDetailedDesc; }
            set { m_sDetailedDesc = value; }
        }

        public string Desc
        {
            get { return m_sDesc; }
            set { m_sDesc = value; }
        }
        public string Command
        {
            get { return m_sCommand; }
            set { m_sCommand = value; }
        }

        public int ID
        {
            get { return m_nID; }
            set { m_nID = value; }
        }
        
        public bool Reboot
        {
            get { return m_bReboot; }
            set { m_bReboot = value; }
        }

        public bool IsSilent
        {
            get { return m_bSilent; }
            set { m_bSilent = value; }
        }
    }
}
