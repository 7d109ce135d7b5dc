/*
 * Reads a log4net XML configuration file to find the File parameter of a named appender. It
 * returns that value, or null when it cannot be found.
 */
using System;
using System.IO;
using System.Xml;

namespace ZalleTor.App.Base.Utility {

	/// <summary>
	/// Třída, která se využívá pro analýzu log4net.
	/// </summary>
	public class Log4NetAnalyzer {

		/// <summary>
		/// Metoda, která zanalyzuje konfigurační soubor a vratí adresář, do kterýho se zapisují logy.
		/// </summary>
		/// <returns>Adresář, do kterého se zapisují logy.</returns>
        public static string AnalyzeLogDirectory() {
            // The default file name is relative, so it is looked up against the process's current
            // directory.
            return AnalyzeLogDirectory("Log4Net.config", "LogFileAppender");
        }

        public static string AnalyzeLogDirectory(string fileName, string appender) {
            if (Logger.Log.IsDebugEnabled) {
                Logger.Log.DebugFormat("AnalyzeLogDirectory() spusteno...");
                Logger.Log.DebugFormat("  fileName = {0}", fileName);
                Logger.Log.DebugFormat("  appender = {0}", appender);
            }
            string result = null;

			// Analýza log4net.
            if (File.Exists(fileName)) {
                try {
                    XmlDocument config = new XmlDocument();
                    // With no resolver set, references to external resources in the XML are not
                    // fetched during Load.
                    config.XmlResolver = null;
                    config.Load(fileName);
					// The appender name is placed into the XPath as given. A missing node leaves
					// result null.
					XmlNode file = config.SelectSingleNode(string.Format("/log4net/appender[@name='{0}']/param[@name='File']", appender));

                    if (file != null)
                        result = file.Attributes["value"].Value;
                } catch (Exception ex) {
                    // Load, parse and attribute errors are logged and leave result null instead of
                    // propagating.
                    Logger.Log.Error("Chyba analýzy struktury log4net!", ex);
                }
            } else {
                if (Logger.Log.IsDebugEnabled) {
                    Logger.Log.DebugFormat("  soubor neexistuje...");
                }
            }

            if (Logger.Log.IsDebugEnabled) {
                Logger.Log.DebugFormat("AnalyzeLogDirectory() hotovo, result = {0}", result);
            }
            return result;
		}
	}
}
