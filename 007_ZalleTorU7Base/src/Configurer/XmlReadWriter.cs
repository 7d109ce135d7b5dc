using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ZalleTor.U7.Base.Configurer
{
    /// <summary>
    /// Reads and writes config data as XML:
    /// &lt;config&gt;&lt;data param="name" value="text" binary="false"/&gt;...&lt;/config&gt;.
    /// A null value is written without the value attribute.
    /// </summary>
    public static class XmlReadWriter
    {
        private const string RootElement = "config";
        private const string DataElement = "data";

        public static List<ConfigData> XmlRead(XmlTextReader reader)
        {
            List<ConfigData> result = new List<ConfigData>();
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == DataElement)
                {
                    ConfigData cd = new ConfigData();
                    cd.Param = reader.GetAttribute("param");
                    cd.Value = reader.GetAttribute("value");
                    cd.IsBinaryData = reader.GetAttribute("binary") == "true";
                    result.Add(cd);
                }
            }
            return result;
        }

        public static void XmlWrite(XmlTextWriter writer, List<ConfigData> configDatas)
        {
            writer.WriteStartDocument();
            writer.WriteStartElement(RootElement);
            foreach (ConfigData cd in configDatas)
            {
                writer.WriteStartElement(DataElement);
                writer.WriteAttributeString("param", cd.Param);
                if (cd.Value != null)
                {
                    writer.WriteAttributeString("value", cd.Value);
                }
                writer.WriteAttributeString("binary", cd.IsBinaryData ? "true" : "false");
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndDocument();
        }

        /// <summary>
        /// Reads the config data kept under the element of a config file.
        /// </summary>
        public static List<ConfigData> XmlRead(XmlElement element)
        {
            return XmlRead(new XmlTextReader(new StringReader(element.OuterXml)));
        }

        /// <summary>
        /// Writes the config data under the element, in place of what it held, and saves the
        /// element's document to the file.
        /// </summary>
        public static void XmlWrite(XmlElement element, List<ConfigData> configDatas, string filePath)
        {
            StringWriter xmlText = new StringWriter();
            XmlWrite(new XmlTextWriter(xmlText), configDatas);
            XmlDocument written = new XmlDocument();
            written.LoadXml(xmlText.ToString());
            element.InnerXml = written.DocumentElement.OuterXml;
            element.OwnerDocument.Save(filePath);
        }
    }
}
