/*
 * Describes a client remoting channel. It holds the channel object, the property dictionary used
 * to create it, the base URL for remote objects, the full connection string, whether the channel
 * is secured, and a display description. All setters are private, so only the constructor sets
 * these values. ChannelUtility passes the first segment of the connection string as the base URL
 * and the whole string as OriginalAddress.
 */
using System.Collections;
using System.Runtime.Remoting.Channels;

namespace ZalleTor.App.Base.Remoting;

public class ChannelData
{
    private IChannel remotingChannel;
    public IChannel RemotingChannel
    {
        get { return remotingChannel; }
        private set { remotingChannel = value; }
    }

    private string remoteObjectsUrl;
    public string RemoteObjectsUrl
    {
        get { return remoteObjectsUrl; }
        private set { remoteObjectsUrl = value; }
    }

    private string originalAddress;
    public string OriginalAddress
    {
        get { return originalAddress; }
        private set { originalAddress = value; }
    }

    private bool isSecured;
    public bool IsSecured
    {
        get { return isSecured; }
        private set { isSecured = value; }
    }

    private string serverDescription;
    public string ServerDescription
    {
        get { return serverDescription; }
        private set { serverDescription = value; }
    }

    /// <summary>
    /// The dictionary reference is stored as given, so later changes to it are visible through this
    /// property.
    /// </summary>
    private IDictionary initProperties;
    public IDictionary InitProperties
    {
        get { return initProperties; }
        private set { initProperties = value; }
    }

    public ChannelData(IChannel remotingChannel, IDictionary initProperties, string remoteObjectsUrl,
        string originalAddress, bool isSecured, string serverDescription)
    {
        ServerDescription = serverDescription;
        RemotingChannel = remotingChannel;

        OriginalAddress = originalAddress;
        RemoteObjectsUrl = remoteObjectsUrl;
        IsSecured = isSecured;
        InitProperties = initProperties;
    }
}
