using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;

namespace ZenroRa.engine
{
    /// <summary>
    /// Lecture du fichier de paramètres (config.xml) : un élément par paramètre, nommé comme dans l'enum Settings.
    /// ex : &lt;settings&gt;&lt;XML_DOMAIN&gt;http://127.0.0.1:8080/&lt;/XML_DOMAIN&gt;&lt;/settings&gt;
    /// </summary>
    public class SettingsParser
    {
        #region ENUM
        public enum Settings { LOG_LEVEL, XML_LOCAL, XML_DOMAIN };
        #endregion

        #region METHODS
        public static Dictionary<Settings, string> LoadXMLSettings(string sPath)
        {
            Dictionary<Settings, string> oSettings = new Dictionary<Settings, string>();

            XmlDocument oXmlDoc = new XmlDocument();
            // Load throws on a missing file or on malformed XML, and nothing here catches it.
            oXmlDoc.Load(sPath);

            foreach (Settings eSetting in Enum.GetValues(typeof(Settings)))
            {
                // Only direct children of the root are looked at. An element missing from the file
                // leaves its key absent, so callers must test for the key instead of reading it.
                XmlNode oNode = oXmlDoc.DocumentElement.SelectSingleNode(eSetting.ToString());
                if (oNode != null)
                {
                    oSettings[eSetting] = oNode.InnerText.Trim();
                    Trace.WriteLine("Setting " + eSetting + " = " + oSettings[eSetting]);
                }
            }
            return oSettings;
        }
        #endregion
    }
}
