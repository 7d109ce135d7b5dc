/*
 * Lets the .NET configuration system turn the section's XML into a ClientConnectionList; parent
 * and configContext are not used, so each call parses the section anew.
 */
using System.Configuration;
using System.Xml;

namespace ZalleTor.U7.Base.AppConfiguration
{
    /// <summary>
    /// Handler for ClientConnections section
    /// </summary>
    public class ClientConnectionsConfigHandler : IConfigurationSectionHandler
    {
        #region IConfigurationSectionHandler Members

        public object Create(object parent, object configContext, XmlNode section)
        {
            return new ClientConnectionList(section);
        }

        #endregion
    }
}
