/*
 * Reads settings from a fixed-name XML file in the application's startup folder.
 * CreateConfigurationFile seeds that file once from the running program's own .config file.
 * GetConfigValue then looks up appSettings entries in it, so it returns empty strings until the
 * file exists.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows.Forms;

namespace ObvoVo.Helper
{
    public static class ConfigurationHelper
    {
        private static NLog.Logger logger = NLog.LogManager.GetLogger("AlnovioSync");
        private const string CONFIG_FILE_NAME = "alnovio-cloud-config.xml";

        public static void CreateConfigurationFile()
        {
            string configFile = Path.Combine(Application.StartupPath, CONFIG_FILE_NAME);
            // An existing file is never overwritten, so edits made to the copy survive later
            // calls.
            if (!File.Exists(configFile))
            {
                // The source is the first command-line argument (the program path) with .config
                // appended; if that file is absent, nothing is created.
                string flSourceFilePath = Environment.GetCommandLineArgs()[0] + ".config";
                if (File.Exists(flSourceFilePath))
                {
                    File.Copy(flSourceFilePath, configFile);
                }
            }
        }

        public static string GetConfigValue(string configKey)
        {
            // Stays empty when the file, the key or its value attribute is missing.
            string configValue = "";
            string configFile = Path.Combine(Application.StartupPath, CONFIG_FILE_NAME);
            if (File.Exists(configFile))
            {
                // The file is re-read and parsed on every call; malformed XML makes LoadXml throw,
                // and that is not caught here.
                string xml = File.ReadAllText(configFile);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xml);
                XmlNodeList NodeList = xmlDoc.DocumentElement.SelectNodes("//configuration/appSettings/add");
                foreach (XmlNode node in NodeList)
                {
                    string key = node.Attributes["key"] != null ? node.Attributes["key"].Value : "";
                    string value = node.Attributes["value"] != null ? node.Attributes["value"].Value : "";
                    // Plain string equality, so the match is ordinal and case-sensitive; the first
                    // matching add element wins because of the break.
                    if (key == configKey)
                    {
                        configValue = value;
                        break;
                    }
                }
            }

            return configValue;
        }

    }
}
