/*
 * Reads the installer's XML response and turns it into Software, Binary and SuggestedSoft objects.
 * Load must run first, since every query reads the one XmlDocument it fills; before that, lists
 * come back empty and single lookups return their not-found values. GetSoftwareList drives
 * ReadSoftware, which calls ReadBinary for a binary child, and ReadPelreLix builds a synthetic
 * entry from a separate node. The constants fix where each part is looked up: absolute paths for
 * top-level sections, relative names for children of one software, binary or PelreLix node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using ZenroRa.SoftwareData;
using System.Diagnostics;

namespace ZenroRa
{
    class XMLParser
    {
        /// <summary>
        /// Absolute paths, searched from the document root wherever they are evaluated.
        /// </summary>
        protected const string S_MAIN_SOFT_PATH = "//OI_response/main/software";
        protected const string S_PELRELIX_PATH = "//OI_response/pelrelix";
        protected const string S_OPTIONAL_SOFT_PATH = "//OI_response/optional/software";
        protected const string S_SUGGESTED_SOFT_PATH = "//OI_response/suggested";
        protected const string S_MAIN_TUNNEL_PATH = "//OI_response/main/tunnel";

        protected const string S_MAIN_TUNNEL_NODE = "tunnel";
        /// <summary>
        /// Child node names looked up relative to one software node in ReadSoftware.
        /// </summary>
        protected const string S_SOFT_NAME_ATTRIBUTE = "name";
        protected const string S_SOFT_NAME_NODE = "name";
        protected const string S_SOFT_ID_NODE = "id";
        protected const string S_SOFT_IMG_INSTALLER_NODE = "image_installer";
        protected const string S_SOFT_CGU_NODE = "CGU";
        protected const string S_SOFT_DESCRIPTION_NODE = "softDescription";
        protected const string S_SOFT_VERSION_NODE = "softVersion";
        protected const string S_SOFT_REBOOT_NODE = "reboot";
        protected const string S_SOFT_SHUT_INSTALLER_NODE = "shut_installer";
        protected const string S_SOFT_ERROR_MESSAGE_NODE = "errorMessage";
        protected const string S_SOFT_ICON_INSTALLER_NODE = "icon_installer";
        protected const string S_SOFT_OPT_SOFT_NODE = "optionnal/software";
        protected const string S_SOFT_PERMANENT_LINK = "permanent_link";

        protected const string S_SOFT_BINARY_NODE = "binary"; // un soft a un binaire
        /// <summary>
        /// Children of the binary node, read by ReadBinary.
        /// </summary>
        protected const string S_BINARY_PATH_NODE = "file";
        protected const string S_BINARY_DETAILED_DESC_NODE = "detailed_description";
        protected const string S_BINARY_DESC_NODE = "description";
        protected const string S_BINARY_CMD_NODE = "command";
        protected const string S_BINARY_ID_NODE = "binaryId";
        protected const string S_BINARY_REBOOT_NODE = "reboot";
        /// <summary>
        /// Any reboot text other than exactly this value, case included, sets Reboot.
        /// </summary>
        protected const string S_BINARY_NOT_REBOOT_VALUE = "N";
        protected const string S_BINARY_NAME_NODE = "name";

        protected const string S_SOFT_REGKEY_NODE = "reg_key"; // un soft a une REGKEY
        protected const string S_REGKEY_PATH_NODE = "path";
        protected const string S_REGKEY_NAME_NODE = "keyName";

        /// <summary>
        /// Children of the PelreLix node, read by ReadPelreLix.
        /// </summary>
        protected const string S_PELRELIX_PATH_NODE = "file";
        protected const string S_PELRELIX_EXE_NAME_NODE = "name";


        /// <summary>
        /// Children of the suggested node, read by GetSuggestedSoft.
        /// </summary>
        protected const string S_SUGGESTED_SOFT_PROMO_ICON_NODE = "promo_pic";
        protected const string S_SUGGESTED_SOFT_PROMO_LINK_NODE = "promo_display";


        /// <summary>
        /// Single document shared by all queries and replaced by each Load.
        /// </summary>
        XmlDocument oXmlDoc;

        public XMLParser()
        {
            oXmlDoc = new XmlDocument();
        }

        /// <summary>
        /// Call before any query; a second call replaces the previous content. A missing file or
        /// malformed XML throws from File.OpenRead or XmlDocument.Load.
        /// </summary>
        public void Load(string sXMLFilePath)
        {
            Trace.WriteLine("Load XML from: " + sXMLFilePath);
            // lu comme fichier, et non comme URI : le dossier temporaire "DalroNor\" garde son antislash hors de Windows
            using (FileStream oStream = File.OpenRead(sXMLFilePath))
            {
                oXmlDoc.Load(oStream);
            }
        }
        
         /// <summary>
        /// Return the id of the last software installed
        /// </summary>
        public int GetLastSoftToBeInstall()
        {
            // Returns -2 when the tunnel node is absent or its text is not an integer, and
            // otherwise the parsed number, e.g. "5" gives 5.
            XmlNode oNode = this.oXmlDoc.SelectSingleNode(XMLParser.S_MAIN_TUNNEL_PATH);
            int idOfTunnel = -2;
            // The nested lookup uses the same absolute path, which XPath evaluates from the
            // document root, so it finds the same tunnel node.
            if (oNode != null && oNode.SelectSingleNode(XMLParser.S_MAIN_TUNNEL_PATH) != null)
            {
                try
                {
                    // int.Parse throws on empty, non-numeric or out-of-range text, and each of
                    // these cases is caught below.
                    idOfTunnel = int.Parse(oNode.SelectSingleNode(XMLParser.S_MAIN_TUNNEL_PATH).InnerText);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("EXCEPTION caught while trying convert string to int.");
                    Trace.WriteLine(ex);
                    idOfTunnel = -2;
                }
            }
            else
            {
                return -2;
            }
            return idOfTunnel;
        }

        /// <summary>
        /// Builds the list in a fixed order: PelreLix if present, then every main software, then
        /// every optional one. A software node holding only an errorMessage makes ReadSoftware
        /// throw, and the exception leaves this method.
        /// </summary>
        public List<Software> GetSoftwareList() // only Main and Optional softs
        {
            List<Software> oSoftwareList = new List<Software>();

            //Add PELRELIX {if present in XML}
            XmlNodeList oNodeList = oXmlDoc.SelectNodes(S_MAIN_SOFT_PATH);
            // Only the first main node is examined, since every path ends in break; with no main
            // node the body never runs, so PelreLix is skipped even if its node exists.
            foreach (XmlNode oXmlNode in oNodeList)
            {
                Software oSoftware = ReadSoftware(oXmlNode);
                oSoftware.SoftType = Software.SoftwareType.E_MAIN;
                // A main software with this product name suppresses PelreLix even when its node
                // exists.
                if (oSoftware.ProductName == "Page d'accueil Orange")
                {
                    break;
                }

                // The first main node is read again in the loop below, so it is listed after
                // PelreLix.
                XmlNode oPelreLixNode = oXmlDoc.SelectSingleNode(S_PELRELIX_PATH);
                if (oPelreLixNode != null)
                {
                    oSoftware = ReadPelreLix(oPelreLixNode);
                    oSoftwareList.Add(oSoftware);
                }

                break;
            }

            // Main soft
            oNodeList = oXmlDoc.SelectNodes(S_MAIN_SOFT_PATH);
            foreach (XmlNode oXmlNode in oNodeList)
            {
                Software oSoftware = ReadSoftware(oXmlNode);
                oSoftware.SoftType = Software.SoftwareType.E_MAIN;
                oSoftwareList.Add(oSoftware);
            }

            // Optionnal soft
            oNodeList = oXmlDoc.SelectNodes(S_OPTIONAL_SOFT_PATH);
            foreach (XmlNode oXmlNode in oNodeList)
            {
                Software oSoftware = ReadSoftware(oXmlNode);
                oSoftware.SoftType = Software.SoftwareType.E_OPTIONAL;
                oSoftwareList.Add(oSoftware);
            }

            return oSoftwareList;
        }

        public SuggestedSoft GetSuggestedSoft()
        {
            // Returns null when there is no suggested section; otherwise a missing child leaves
            // PromoPic or PromoLink at its default.
            XmlNode oXmlNode = oXmlDoc.SelectSingleNode(XMLParser.S_SUGGESTED_SOFT_PATH);
            if (oXmlNode == null)
            {
                return null;
            }

            // Adding new suggested soft to list
            SuggestedSoft oSuggestedSoft = new SuggestedSoft();
            
            // Adding Icon path
            if (oXmlNode.SelectSingleNode(XMLParser.S_SUGGESTED_SOFT_PROMO_ICON_NODE) != null)
            {
                oSuggestedSoft.PromoPic = oXmlNode.SelectSingleNode(XMLParser.S_SUGGESTED_SOFT_PROMO_ICON_NODE).InnerText;
            }
            
            // Adding promo link
            if (oXmlNode.SelectSingleNode(XMLParser.S_SUGGESTED_SOFT_PROMO_LINK_NODE) != null)
            {
                oSuggestedSoft.PromoLink = oXmlNode.SelectSingleNode(XMLParser.S_SUGGESTED_SOFT_PROMO_LINK_NODE).InnerText;
            }
            return oSuggestedSoft;
        }

        /// <summary>
        /// Maps one software node to a Software. Only the name node is required; every other child
        /// is optional and leaves the Software default in place when absent.
        /// </summary>
        public Software ReadSoftware(XmlNode oXmlNode)
        {
            // Check if error node exisits
            if (oXmlNode.SelectSingleNode(S_SOFT_NAME_NODE) == null
                && oXmlNode.SelectSingleNode(XMLParser.S_SOFT_ERROR_MESSAGE_NODE) != null)
            {
                // Reached only when there is no name but there is an errorMessage; its text
                // becomes the exception message, so the caller gets the message from the XML.
                string sErrMessage = oXmlNode.SelectSingleNode(XMLParser.S_SOFT_ERROR_MESSAGE_NODE).InnerText;
                throw new Exception(sErrMessage);
            }

            // adding new software to list
            Software oSoftware = new Software(oXmlNode.SelectSingleNode(XMLParser.S_SOFT_NAME_NODE).InnerText);

            // adding product ID
            if (oXmlNode.SelectSingleNode(XMLParser.S_SOFT_ID_NODE) != null)
            {
                // Empty id text leaves ID at its default; non-numeric or out-of-range text makes
                // Int32.Parse throw.
                string sProductID = oXmlNode.SelectSingleNode(XMLParser.S_SOFT_ID_NODE).InnerText;
                if (!string.IsNullOrEmpty(sProductID))
                {
                    oSoftware.ID = Int32.Parse(sProductID);
                }
            }

            // Adding Icon path
            if (oXmlNode.SelectSingleNode(XMLParser.S_SOFT_IMG_INSTALLER_NODE) != null)
            {
                oSoftware.ImageInstallerPath = oXmlNode.SelectSingleNode(XMLParser.S_SOFT_IMG_INSTALLER_NODE).InnerText;
            }

            // Adding soft description
            if (oXmlNode.SelectSingleNode(XMLParser.S_SOFT_DESCRIPTION_NODE) != null)
            {
                oSoftware.SoftDescription = oXmlNode.SelectSingleNode(XMLParser.S_SOFT_DESCRIPTION_NODE).InnerText;
            }

            // Adding Software version
            if (oXmlNode.SelectSingleNode(XMLParser.S_SOFT_VERSION_NODE) != null)
            {
                oSoftware.SoftVersion = oXmlNode.SelectSingleNode(XMLParser.S_SOFT_VERSION_NODE).InnerText;
            }

            // Check reboot value
            if (oXmlNode.SelectSingleNode(XMLParser.S_SOFT_REBOOT_NODE) != null)
            {
                // Stored as raw text, unlike ReadBinary, which turns its reboot node into a
                // boolean.
                oSoftware.SoftReboot = oXmlNode.SelectSingleNode(XMLParser.S_SOFT_REBOOT_NODE).InnerText;
            }

            // Check CGU link
            if (oXmlNode.SelectSingleNode(XMLParser.S_SOFT_CGU_NODE) != null)
            {
                oSoftware.CGU = oXmlNode.SelectSingleNode(XMLParser.S_SOFT_CGU_NODE).InnerText;
            }

            // Check Installer application icon
            if (oXmlNode.SelectSingleNode(XMLParser.S_SOFT_ICON_INSTALLER_NODE) != null)
            {
                oSoftware.IconInstallerPath = oXmlNode.SelectSingleNode(XMLParser.S_SOFT_ICON_INSTALLER_NODE).InnerText;
            }

            // Check binaries if exists
            XmlNode oBinaryXmlNode = oXmlNode.SelectSingleNode(XMLParser.S_SOFT_BINARY_NODE);
            // Without a binary node, Binary stays at the Software default; ScreenDescription reads
            // Binary.Desc directly.
            if (oBinaryXmlNode != null)
            {
                oSoftware.Binary = ReadBinary(oBinaryXmlNode);
            }

            // Check reg key if exists
            if (oXmlNode.SelectSingleNode(XMLParser.S_SOFT_REGKEY_NODE) != null)
            {
                oSoftware.RegKey = oXmlNode.SelectSingleNode(XMLParser.S_SOFT_REGKEY_NODE).InnerText;
            }
            else
            {
                Trace.WriteLine("No reg key found");
            }

            // Add permanet link (for new version)
            if (oXmlNode.SelectSingleNode(XMLParser.S_SOFT_PERMANENT_LINK) != null)
            {
                // Only the part before the first '/' is kept, e.g. "abc/def/" becomes "abc"; text
                // without '/' is kept whole.
                oSoftware.PermLink = oXmlNode.SelectSingleNode(XMLParser.S_SOFT_PERMANENT_LINK).InnerText;
                string[] permLinkSplit = oSoftware.PermLink.Split('/');
                oSoftware.PermLink = permLinkSplit[0];
            }
           
            return oSoftware;
        }
        
        /// <summary>
        /// Maps a binary node to a Binary; as in ReadSoftware, absent children leave fields at
        /// their defaults.
        /// </summary>
        public Binary ReadBinary(XmlNode oXmlNode)
        {
            Binary oBinary = new Binary();
            
            // Check paty
            if (oXmlNode.SelectSingleNode(XMLParser.S_BINARY_PATH_NODE) != null)
            {
                oBinary.Path = oXmlNode.SelectSingleNode(XMLParser.S_BINARY_PATH_NODE).InnerText;
            }

            // Check detailed desc
            if (oXmlNode.SelectSingleNode(XMLParser.S_BINARY_DETAILED_DESC_NODE) != null)
            {
                oBinary.DetailedDesc = oXmlNode.SelectSingleNode(XMLParser.S_BINARY_DETAILED_DESC_NODE).InnerText;
            }

            // Check desc
            if (oXmlNode.SelectSingleNode(XMLParser.S_BINARY_DESC_NODE) != null)
            {
                oBinary.Desc = oXmlNode.SelectSingleNode(XMLParser.S_BINARY_DESC_NODE).InnerText;
            }

            // Check cmd
            if (oXmlNode.SelectSingleNode(XMLParser.S_BINARY_CMD_NODE) != null)
            {
                oBinary.Command = oXmlNode.SelectSingleNode(XMLParser.S_BINARY_CMD_NODE).InnerText;
                // A case-insensitive substring test, so "setup.exe /s" and "/SILENT" both count as
                // silent, as would any argument containing /S.
                oBinary.IsSilent = oBinary.Command.ToUpper().Contains("/S");
            }
            
            // Check and set softid 
            if (oXmlNode.SelectSingleNode(XMLParser.S_BINARY_ID_NODE) != null)
            {
                string sBinaryId = oXmlNode.SelectSingleNode(XMLParser.S_BINARY_ID_NODE).InnerText;
                if (!string.IsNullOrEmpty(sBinaryId))
                {
                    // Same parsing rule as the software id: empty text is skipped and bad text
                    // throws.
                    oBinary.ID = Int32.Parse(sBinaryId);
                }
            }

            // Check if software to install need a reboot after installation
            if (oXmlNode.SelectSingleNode(XMLParser.S_BINARY_REBOOT_NODE) != null)
            {
                string sReboot = oXmlNode.SelectSingleNode(XMLParser.S_BINARY_REBOOT_NODE).InnerText;
                // Reboot is only ever set to true here; "N" leaves the default, while "n", "NO" or
                // an empty node set it.
                if (sReboot != XMLParser.S_BINARY_NOT_REBOOT_VALUE)
                {
                    oBinary.Reboot = true;
                }
            }

            // Set Binary exe name with its path
            string[] sPathName = oBinary.Path.Split('/');
            oBinary.Name = sPathName[sPathName.GetLength(0)-1];
            Trace.WriteLine("Extracted binary name (from its path): " + oBinary.Name);

            return oBinary;
        }

        /// <summary>
        /// Builds a synthetic Software named "PelreLix" with a fresh Binary, taking the path and
        /// executable name from the PelreLix node.
        /// </summary>
        public Software ReadPelreLix(XmlNode oXmlNode)
        {
            // PelreLix
            Software oPelreLix = new Software("PelreLix");
            oPelreLix.Binary = new Binary();

            // retrieving path
            if (oXmlNode.SelectSingleNode(XMLParser.S_PELRELIX_PATH_NODE) != null)
            {
                oPelreLix.Binary.Path = oXmlNode.SelectSingleNode(XMLParser.S_PELRELIX_PATH_NODE).InnerText;
            }

            // retrieving name
            if (oXmlNode.SelectSingleNode(XMLParser.S_PELRELIX_EXE_NAME_NODE) != null)
            {
                // An explicit name node takes priority; otherwise the name is derived from the
                // path the same way ReadBinary does it.
                oPelreLix.Binary.Name = oXmlNode.SelectSingleNode(XMLParser.S_PELRELIX_EXE_NAME_NODE).InnerText;
            }
            else
            {
                // no name provided: name binary from its path
                Trace.WriteLine("Name binary from its path");
                string[] sPathName = oPelreLix.Binary.Path.Split('/');
                oPelreLix.Binary.Name = sPathName[sPathName.GetLength(0) - 1];
                Trace.WriteLine("Extracted binary name (from its path): " + oPelreLix.Binary.Name);
            }

            // Both ids are forced to 0, whatever the XML holds.
            oPelreLix.ID = 0;
            oPelreLix.Binary.ID = 0;

            return oPelreLix;
        }
    }
}
