using System;
using System.Xml;

namespace ZalleTor.U7.Base.AppConfiguration
{
    /// <summary>
    /// Information for connection to U7. This information use client for connecting to server.
    /// </summary>
    public class ClientConnection
    {
        string name;
        string host;
        string port;
        string windowsUserName;
        string windowsUserPassword;
        bool anonymousLogin;
        string anonymousUserName;
        string anonymousUserCompany;
        string anonymousUserPassword;
        string version;
        string channelComponent;

        /// <summary>
        /// Default constructor
        /// </summary>
        public ClientConnection(XmlElement xmlElement)
        {
            // Every attribute is required; a missing one throws a NullReferenceException, and
            // anonymous-login must be "true" or "false".
            name = xmlElement.Attributes["name"].InnerText;
            host = xmlElement.Attributes["host"].InnerText;
            port = xmlElement.Attributes["port"].InnerText;
            windowsUserName = xmlElement.Attributes["windows-user-name"].InnerText;
            windowsUserPassword = xmlElement.Attributes["windows-user-password"].InnerText;
            anonymousLogin = bool.Parse(xmlElement.Attributes["anonymous-login"].InnerText);
            anonymousUserName = xmlElement.Attributes["anonymous-user-name"].InnerText;
            anonymousUserCompany = xmlElement.Attributes["anonymous-user-company"].InnerText;
            anonymousUserPassword = xmlElement.Attributes["anonymous-user-password"].InnerText;
            version = xmlElement.Attributes["version"].InnerText;
            channelComponent = xmlElement.Attributes["channel-component"].InnerText;
        }

        /// <summary>
        /// Name of the connection.
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// Host name of the server.
        /// </summary>
        public string Host
        {
            get { return host; }
            set { host = value; }
        }

        /// <summary>
        /// Port for communication with server.
        /// </summary>
        public string Port
        {
            get { return port; }
            set { port = value; }
        }

        /// <summary>
        /// Windows user name. This user must be in Windows User group, if IIS windows authentification is on.
        /// </summary>
        public string WindowsUserName
        {
            get { return windowsUserName; }
            set { windowsUserName = value; }
        }

        /// <summary>
        /// Windows password. Password for Windows user name.
        /// </summary>
        public string WindowsUserPassword
        {
            get { return windowsUserPassword; }
            set { windowsUserPassword = value; }
        }

        /// <summary>
        /// Flag indicating if anonymous login to server is permited.
        /// </summary>
        public bool AnonymousLogin
        {
            get { return anonymousLogin; }
            set { anonymousLogin = value; }
        }

        /// <summary>
        /// If is anonymous login permited, this user name must be in users stored in server.
        /// </summary>
        public string AnonymousUserName
        {
            get { return anonymousUserName; }
            set { anonymousUserName = value; }
        }

        /// <summary>
        /// This is company for anonymous login.
        /// </summary>
        public string AnonymousUserCompany
        {
            get { return anonymousUserCompany; }
            set { anonymousUserCompany = value; }
        }

        /// <summary>
        /// This is password for anonymous login.
        /// </summary>
        public string AnonymousUserPassword
        {
            get { return anonymousUserPassword; }
            set { anonymousUserPassword = value; }
        }

        /// <summary>
        /// U7 VersionComponent version. This version must be same as version for requests.
        /// </summary>
        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        /// <summary>
        /// Communication channel - http path for IIS, .Net remoting path for self hosted server.
        /// </summary>
        public string ChannelComponent
        {
            get { return channelComponent; }
            set { channelComponent = value; }
        }
    }
}
