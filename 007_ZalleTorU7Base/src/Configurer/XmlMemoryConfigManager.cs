using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Text;

namespace ZalleTor.U7.Base.Configurer
{
    /// <summary>
    /// Holds configuration as an XML string in memory. LoadConfig parses XmlData into configDatas,
    /// and SaveConfig writes configDatas back into XmlData.
    /// </summary>
    public class XmlMemoryConfigManager : AbstractConfigManager
    {
        private string xmlData;

        public string XmlData
        {
            get { return xmlData; }
            set { xmlData = value; }
        }

        public XmlMemoryConfigManager(string xmlData)
        {
            this.xmlData = xmlData;
        }

        public override void LoadConfig()
        {
            // Null or empty XML gives an empty configuration instead of a parse error.
            if (string.IsNullOrEmpty(xmlData))
            {
                configDatas = new List<ZalleTor.U7.Base.Configurer.ConfigData>();
                return;
            }

            try
            {   
                XmlDocument xmlDocument = new XmlDocument();
                // Without a resolver, external DTDs or entities named in the text are not fetched.
                xmlDocument.XmlResolver = null;
                xmlDocument.LoadXml(xmlData);

                // The document is round-tripped through a UTF-16 stream because
                // XmlReadWriter.XmlRead takes an XmlTextReader.
                MemoryStream memoryStream = new MemoryStream();
                XmlTextWriter writer = new XmlTextWriter(memoryStream, Encoding.Unicode);

                // projde datavou strukturu a zapise vnitrni obsah dokumentu jako full-text
                xmlDocument.WriteTo(writer);

                // odesle buffer
                writer.Flush();

                // Rewinds so the reader starts at the written data.
                memoryStream.Seek(0L, SeekOrigin.Begin);

                // ze streamu se da novy cteci objekt
                XmlTextReader reader = new XmlTextReader(memoryStream);
                reader.XmlResolver = null;

                configDatas = XmlReadWriter.XmlRead(reader);
            }
            catch (Exception ex)
            {
                throw;  // chyba bude zpracovana externně dle výskytu
            }
        }

        public override void SaveConfig()
        {
            MemoryStream memoryStream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(memoryStream, Encoding.Unicode);

            XmlReadWriter.XmlWrite(writer, configDatas);

            // odesle se buffer dat. Tak uloz zapsana data
            writer.Flush();

            memoryStream.Seek(0L, SeekOrigin.Begin);
            // Decoded with the writer's encoding; the reader drops the byte-order mark the writer
            // put first, which LoadXml would not accept.
            string xml = new StreamReader(memoryStream, Encoding.Unicode).ReadToEnd();
            xml = xml.Trim();
            if (!string.IsNullOrEmpty(xml))
            {
                XmlDocument savedDocument = new XmlDocument();

                // nacitani tak, jak je dokument dal XmlTextWriter
                savedDocument.LoadXml(xml);

                // odstranit prvni radek, pokud tam jde...
                if (savedDocument.FirstChild is XmlDeclaration)
                {
                    // XmlData keeps only the markup after the declaration, with no "<?xml ...?>"
                    // line.
                    xmlData = savedDocument.ChildNodes[1].OuterXml;
                }
                else
                {
                    xmlData = savedDocument.InnerXml;
                }
            }
            else
            {
                // When nothing was written, XmlData becomes null, which LoadConfig reads back as
                // an empty configuration.
                xmlData = null;
            }
        }

        public override void ClearConfig()
        {
            xmlData = null;
            configDatas.Clear();
        }
    }
}
