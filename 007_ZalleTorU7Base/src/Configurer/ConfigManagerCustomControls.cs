using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace ZalleTor.U7.Base.Configurer
{
    /// <summary>
    /// Manager for access to custom controls config files
    /// </summary>
    public class ConfigManagerCustomControls : AbstractConfigManager
    {
        /// <summary>
        /// XML document for writting.
        /// </summary>
        XmlDocument xmlDocument = new XmlDocument();
        /// <summary>
        /// Root element for saved values.
        /// </summary>
        XmlElement controlElement;
        /// <summary>
        /// Path to config directory
        /// </summary>
        private string path;

        /// <summary>
        /// Creates new instance of config manager.
        /// </summary>
        /// <param name="path">Root config path.</param>
        public ConfigManagerCustomControls(string path)
        {
            // Ensures that customcontrols.xml exists in this directory, then loads it and keeps
            // its root element.
            this.path = path;

            // standart file path
            string filePath = path + "\\customcontrols.xml";

            // create file, if not exists
            if (!File.Exists(this.path + "\\customcontrols.xml"))
            {
                // Writes an empty root element so that the load below has a document to parse.
                StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8);
                writer.Write("<customControl></customControl>");
                writer.Close();
            }

            // load file
            XmlDocument doc = new XmlDocument();
            doc.Load(filePath);

            // get control element
            controlElement = (XmlElement)doc.SelectSingleNode("customControl");
        }

        /// <summary>
        /// Loads config.
        /// </summary>
        public override void LoadConfig()
        {
            configDatas = XmlReadWriter.XmlRead(controlElement);
        }

        /// <summary>
        /// Writes the values set through the base class under the root element of the file.
        /// </summary>
        public override void SaveConfig()
        {
            XmlReadWriter.XmlWrite(controlElement, configDatas, path + "\\customcontrols.xml");
        }

        public override void ClearConfig()
        {
            controlElement.RemoveAll();
            configDatas.Clear();
        }
    }
}
