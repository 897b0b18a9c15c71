/*
 * Loads the software catalogue from an XML file through XMLParser and filters it into SoftsList, a
 * map from each entry's ID to its Software. Populate must run once after construction; it records
 * the ID of the entry to install last, walks the parsed list in order, drops optional entries
 * whose registry key already exists, drops repeated IDs, caps main and optional entries, and
 * finally reads the suggestion block. Engine.ProcessXML calls it and then builds its status map
 * from SoftsList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenroRa.SoftwareData;
using System.Diagnostics;
using Microsoft.Win32;

namespace ZenroRa
{
    public class XMLData
    {
        #region MEMBERS
        public  Dictionary<int, Software> SoftsList;
        public SuggestedSoft suggestedSoft;
        /// <summary>
        /// Read by Engine.FillSoftsList outside the odc origin so that this ID's status is added
        /// last.
        /// </summary>
        public int idOfLastSoftToBeInstall;  // ID des installeurs
        private XMLParser m_oXMLReader;
        private string m_sXmlFilePath;

        
        #endregion

        public XMLData(string xmlFilePath)
        {
            m_oXMLReader = new XMLParser();
            m_sXmlFilePath = xmlFilePath;
            SoftsList = new Dictionary<int, Software>();
        }

        /// <summary>
        /// osName is the engine's OS label; only the value "xp" changes behaviour, by turning off
        /// the 64-bit registry retry. Exceptions from loading or parsing are not caught here and
        /// reach Engine.ProcessXML.
        /// </summary>
        public void Populate(string osName)
        {
            int nb_main_soft = 0;
            int nb_opt_soft = 0;
            m_oXMLReader.Load(m_sXmlFilePath);

            // get ID of installer (has to be installed at the end)
            idOfLastSoftToBeInstall = m_oXMLReader.GetLastSoftToBeInstall();

            // get info about soft
            List<Software> TempList = m_oXMLReader.GetSoftwareList();
            foreach (Software Soft in TempList)
            {
                // get the ID of current soft
                int id = Soft.ID;

                // check if this is a soft that wants to check reg key
                bool bSoftAlreadyInstalled = false;
              
                // Only optional entries with a key are probed; an existing key marks the soft as
                // already installed and keeps it out of SoftsList.
                if (Soft.SoftType == Software.SoftwareType.E_OPTIONAL && !String.IsNullOrEmpty(Soft.RegKey))
                {
                    // get this soft's registry key
                    string sSoftRegistryKey = Soft.RegKey;
                    // Prefixes must match at index 0 with exact case, so an abbreviated hive such
                    // as HKLM or lower-case hive names fall to the wrong-format branch.
                    string sPrefixFullkey = @"HKEY_LOCAL_MACHINE\";
                    string sPrefixHalfkey = @"HKEY_CURRENT_USER\";

                    // LM
                    if (sSoftRegistryKey.IndexOf(sPrefixFullkey) == 0)
                    {
                        // truncate the base key string from complete key
                        sSoftRegistryKey = sSoftRegistryKey.Substring(sPrefixFullkey.Length);

                        // open the base key interactively (will centralize all registry operations)
                        RegistryKey rkHive = Registry.LocalMachine.OpenSubKey(sSoftRegistryKey);
                        if (rkHive != null)
                        {
                            Trace.WriteLine("RegKey: " + rkHive.Name + " found in registry => Soft " + Soft.ProductName + " is already installed. => SKIPPING IT");
                            bSoftAlreadyInstalled = true;
                            rkHive.Close();
                        }
                        else if (osName != "xp")
                        {
                            // Registry.LocalMachine follows the process's own view, so a 32-bit
                            // process would miss keys written to the 64-bit view; this retry opens
                            // the Registry64 view explicitly and closes it afterwards.
                            RegistryKey rkLocalMachine64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                            rkHive = rkLocalMachine64.OpenSubKey(sSoftRegistryKey);
                            if (rkHive != null)
                            {
                                Trace.WriteLine("RegKey: " + rkHive.Name + " found in registry => Soft " + Soft.ProductName + " is already installed. => SKIPPING IT");
                                bSoftAlreadyInstalled = true;
                                rkHive.Close();
                            }
                            rkLocalMachine64.Close();
                        }
                    }
                       
                    // CU
                    else if (sSoftRegistryKey.IndexOf(sPrefixHalfkey) == 0)
                    {
                        // truncate the base key string from complete key
                        sSoftRegistryKey = sSoftRegistryKey.Substring(sPrefixHalfkey.Length);

                        // open the base key interactively (will centralize all registry operations)
                        RegistryKey rkHive = Registry.CurrentUser.OpenSubKey(sSoftRegistryKey);
                        if (rkHive != null)
                        {
                            Trace.WriteLine("RegKey: " + rkHive.Name + " found in registry => Soft " + Soft.ProductName + " is already installed. => SKIPPING IT");
                            bSoftAlreadyInstalled = true;
                            rkHive.Close();
                        }
                        else if (osName != "xp")
                        {
                            // Same 64-bit retry as for the local machine hive, applied to the
                            // current user hive.
                            RegistryKey rkCurrentUser64 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                            rkHive = rkCurrentUser64.OpenSubKey(sSoftRegistryKey);
                            if (rkHive != null)
                            {
                                Trace.WriteLine("RegKey: " + rkHive.Name + " found in registry => Soft " + Soft.ProductName + " is already installed. => SKIPPING IT");
                                bSoftAlreadyInstalled = true;
                                rkHive.Close();
                            }    
                            rkCurrentUser64.Close();
                        }
                    }
                    else
                    {
                        Trace.WriteLine("WARNING: RegKey:" + sSoftRegistryKey + ": WRONG FORMAT !");
                    }

                }
                // duplicate ID check
                if (SoftsList.ContainsKey(id))
                {
                    // The first entry with an ID wins; later ones are only traced and skipped,
                    // which also keeps Dictionary.Add from throwing on a repeated key.
                    Trace.WriteLine("DUPLICATE ID found in SoftList" + id + "=> SKIP soft: " + Soft.ProductName);
                    bSoftAlreadyInstalled = true;
                }

                // link the ID to software with an item
                if (Soft.SoftType == Software.SoftwareType.E_MAIN )
                {
                    // Counting happens before the skip decision, so installed or duplicate entries
                    // still use up a slot: with six optional entries where the first is already
                    // installed, the sixth reaches nb_opt_soft 6 and is dropped, leaving four.
                    nb_main_soft += 1;
                }
                if (Soft.SoftType == Software.SoftwareType.E_OPTIONAL){
                    nb_opt_soft += 1;
                }

                if (!bSoftAlreadyInstalled )
                {
                    // && binds tighter than ||, so this reads: main within its first 10, optional
                    // within its first 5, or any other type with no limit.
                    if (Soft.SoftType == Software.SoftwareType.E_MAIN && nb_main_soft <= 10 || (Soft.SoftType == Software.SoftwareType.E_OPTIONAL && nb_opt_soft <= 5  || ( Soft.SoftType != Software.SoftwareType.E_MAIN && Soft.SoftType !=Software.SoftwareType.E_OPTIONAL)))
                    {
                        SoftsList.Add(id, Soft);
                    }
                }
            }

            // get Suggestion content
            suggestedSoft = m_oXMLReader.GetSuggestedSoft();
        }
    }
}
