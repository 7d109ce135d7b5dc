/*
 * Builds the connection list from a configuration node: each child element named connection
 * becomes one ClientConnection, in document order, and entries are then read by zero-based index.
 */
using System.Collections.Generic;
using System.Xml;

namespace ZalleTor.U7.Base.AppConfiguration
{
    /// <summary>
    /// List of ClientConnection objects
    /// </summary>
    public class ClientConnectionList
    {
        private List<ClientConnection> connections = new List<ClientConnection>();

        /// <summary>
        /// Default constructor
        /// </summary>
        public ClientConnectionList(XmlNode xmlNode)
        {
            // Only direct children named connection match; with none the list stays empty and any
            // index throws.
            XmlNodeList connectionsList = xmlNode.SelectNodes("connection");
            foreach (XmlElement xmlElement in connectionsList)
            {
                connections.Add(new ClientConnection(xmlElement));
            }
        }

        /// <summary>
        /// Gets connection by index.
        /// </summary>
        public ClientConnection this[int index]
        {
            get
            {
                return connections[index];
            }
        }
    }
}
