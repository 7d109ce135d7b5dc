/*
 * Reads Czech texts for DevExpress components from an XML file into LocalizationCache, then
 * activates custom grid and editor localizers. Loading happens first, so an exception while
 * reading the file leaves both Active localizers unchanged.
 */
using System;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Localization;

namespace ZalleTor.App.Client.Localization
{
    public class LocalizationController
    {
        /// <summary>
        /// Only texts under these component ids are copied into the cache; other components in the
        /// file are skipped.
        /// </summary>
        private static readonly string[] allowedComponents = new string[] { 
            "DevExpress.XtraGrid",
            "DevExpress.XtraEditors"
        };

        public static void Init()
        {
            // naplnit cache z xml souboru s popisky DevEx
            initCacheFromXml();
            // nastavit vlastní lokalizaci komponent
            GridLocalizer.Active = new XtraGridLocalizer();
            Localizer.Active = new XtraEditorsLocalizer();
        }

        private static void initCacheFromXml()
        {
            if (Logger.Log.IsDebugEnabled) 
                Logger.Log.DebugFormat("Inicializace lokalizační cache spuštěna ...");

            // The relative path resolves against the current working directory, which is not
            // necessarily the executable's folder.
            using (System.Xml.XmlTextReader xtr = new System.Xml.XmlTextReader(@"Localization\DevExpress.xml"))
            {
                // With XmlResolver null, external entities and DTDs referenced by the file are not
                // fetched.
                xtr.XmlResolver = null;
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.Load(xtr);

                // Only the first Czech Language element is read. Its children are component
                // elements, and their own children are the text elements.
                System.Xml.XmlNodeList cs = doc.SelectNodes("//Language[@id='cs']");

                if (Logger.Log.IsDebugEnabled) 
                    Logger.Log.DebugFormat("  nalezeno {0} českých textů pro lokalizaci...", cs.Count);

                if (cs.Count > 0)
                {
                    System.Xml.XmlElement xeLngContainer = (System.Xml.XmlElement)cs[0];
                    foreach (System.Xml.XmlElement xeComponent in xeLngContainer.ChildNodes)
                    {
                        string compId = xeComponent.Attributes["id"].Value;
                        if (Array.IndexOf<string>(allowedComponents, compId) >= 0)
                        {
                            foreach (System.Xml.XmlElement xeText in xeComponent.ChildNodes)
                            {
                                // A missing or non-numeric id throws and aborts the load, and a
                                // repeated id overwrites the earlier text.
                                int unid = int.Parse(xeText.Attributes["id"].Value);
                                string text = xeText.InnerText;

                                LocalizationCache.Instance.WriteText(compId, unid, text);
                            }
                        }
                    }
                }
            }
            if (Logger.Log.IsDebugEnabled)
                Logger.Log.DebugFormat("Inicializace lokalizační cache hotovo.");

        }
    }
}
