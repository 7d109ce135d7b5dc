using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ZalleTor.U7.Base.Configurer
{
    public class ConfigManagerForms : AbstractConfigManager
    {
        /// <summary>
        /// XML document for writting.
        /// </summary>
        XmlDocument xmlDocument = new XmlDocument();
        XmlElement controlsElement;
        /// <summary>
        /// Path to forms config directory
        /// </summary>
        private string path;

        /// <summary>
        /// Creates new instance of config manager.
        /// example: "D:\\Forms"
        /// </summary>
        /// <param name="path">Root config path</param>
        public ConfigManagerForms(string path)
        {
            // The config file sits in this directory; it is created with an empty form and
            // controls element when it does not exist.
            this.path = path;

            // standard file path
            string filePath = path + "\\miscellaneous.xml";

            // create file, if not exists
            if (!File.Exists(this.path + "\\miscellaneous.xml"))
            {
                // Overwrites nothing because the file was just found missing; another process
                // creating it in between would be overwritten.
                StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8);
                writer.Write("<form><controls></controls></form>");
                writer.Close();
            }

            // load file
            XmlDocument doc = new XmlDocument();
            // The document is loaded into a local, not into the xmlDocument field, which stays
            // empty.
            doc.Load(filePath);

            // get controls element
            controlsElement = (XmlElement)doc.SelectSingleNode("form/controls");
        }

        /// <summary>
        /// Reads the values kept under the controls element.
        /// </summary>
        public override void LoadConfig()
        {
            configDatas = XmlReadWriter.XmlRead(controlsElement);
        }

        public override void SaveConfig()
        {
            XmlReadWriter.XmlWrite(controlsElement, configDatas, path + "\\miscellaneous.xml");
        }

        public override void ClearConfig()
        {
            controlsElement.RemoveAll();
            configDatas.Clear();
        }
    }
}
