/*
 * Reads the XML file in one forward pass, turning each Gateway, Commander and Sim element into a
 * hashtable that maps child element names to their text and appending it to its list. A Settings
 * element fills the global table, and a later one replaces an earlier one. Until ReadConfiguration
 * runs, the lists are empty and GlobalSettings is null.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SmsServer.Configuration.Exceptions;
using System.Collections;

namespace SmsServer.Configuration
{
    public class XmlConfigurationReader
    {
        private List<Hashtable> m_gatewayConfigs;
        private List<Hashtable> m_commanderConfig;
        private List<Hashtable> m_simConfig;
        private System.Collections.Hashtable m_globalSettings;

        private string m_xmlFilePath;

        public System.Collections.Hashtable GlobalSettings
        {
            get
            {
                return this.m_globalSettings;
            }
        }

        public List<Hashtable> SimConfig
        {
            get
            {
                return this.m_simConfig;
            }
        }

        public List<Hashtable> GatewayConfigs
        {
            get { 
                return this.m_gatewayConfigs;
            }
        }

        public List<Hashtable> CommanderConfig
        {
            get {
                return this.m_commanderConfig;
            }
        }

        public string XmlFilePath
        {
            get {
                return this.m_xmlFilePath;
            }
        }


        /// <summary>
        /// Only stores the path; nothing is read until ReadConfiguration is called.
        /// </summary>
        public XmlConfigurationReader(string xmlFilePath)
        {
            this.m_xmlFilePath = xmlFilePath;
            this.m_gatewayConfigs = new List<System.Collections.Hashtable>();
            this.m_commanderConfig = new List<System.Collections.Hashtable>();
            this.m_simConfig = new List<Hashtable>();
        }

        /// <summary>
        /// Any failure, such as a missing file, malformed XML or a duplicate child name, is wrapped
        /// in CannotReadConfigFileException. Calling this twice appends every section again.
        /// </summary>
        public void ReadConfiguration()
        {
            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(this.m_xmlFilePath);
                // A null resolver keeps the reader from fetching external resources such as DTDs.
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "Gateway")
                        {
                            m_gatewayConfigs.Add(GetNodeConf(ref reader));
                        }
                        else if (reader.Name == "Commander")
                        {
                            m_commanderConfig.Add(GetNodeConf(ref reader));
                        }
                        else if (reader.Name == "Sim")
                        {
                            m_simConfig.Add(GetNodeConf(ref reader));
                        }
                        else if (reader.Name == "Settings")
                        {
                            m_globalSettings = GetNodeConf(ref reader);
                        }
                    }
                }
                reader.Close();

                return;
            }
            catch (Exception e)
            {
                if (reader != null)
                    reader.Close();
                throw new CannotReadConfigFileException("Impossibile leggere il file di configurazione " + m_xmlFilePath, e);
            }
        }

        /// <summary>
        /// Remembers the start tag's name and reads until the next node with that name, normally
        /// its end tag. Each child element is added as name and text, so
        /// &lt;Sim&gt;&lt;ID&gt;1&lt;/ID&gt;&lt;Number&gt;x&lt;/Number&gt;&lt;/Sim&gt; gives {ID:
        /// "1", Number: "x"}, with or without whitespace between the elements. A repeated child
        /// name makes Hashtable.Add throw ArgumentException.
        /// </summary>
        private Hashtable GetNodeConf(ref XmlTextReader xml)
        {
            Hashtable conf = new Hashtable();
            string name = xml.Name;
            while (xml.Read() && xml.Name != name)
            {
                if (xml.NodeType == XmlNodeType.Element)
                {
                    conf.Add(xml.Name, xml.ReadString());
                }
            }
            return conf;
        }
    }
}
