/*
 * Builds a list of ClientConnection objects from the "server" child elements of an XML node, one
 * per element, using its name and address attributes; an element lacking either attribute makes
 * the constructor throw.
 */
using System.Collections;
using System.Xml;

namespace ZalleTor.U7.Base.AppConfiguration
{
    public class ClientConnectionList : CollectionBase
    {
        public ClientConnectionList(XmlNode connectionListNode)
        {
            foreach (XmlNode connectionNode in connectionListNode.SelectNodes("server"))
            {
                InnerList.Add(new ClientConnection(connectionNode.Attributes["name"].Value, connectionNode.Attributes["address"].Value));
            }
        }

        public ClientConnection this[int index]
        {
            get { return InnerList[index] as ClientConnection; }
        }
        
    }
}
