/*
 * Builds a remoting proxy for a service key. Subclasses map the key to a remote type and a
 * relative location. CreateRemoteObject joins that location onto the channel's base URL and asks
 * Activator.GetObject for a proxy of that type at the combined URL.
 */
using System;
using System.Text;

namespace ZalleTor.App.Base.Remoting;

public abstract class AbstractFactoryCreator<T>
{
    protected abstract string getRemoteObjectRelativeLocation(T service);
    protected abstract Type getRemoteObjectType(T service);

    public object CreateRemoteObject(T service, ChannelData channel)
    {
        if (Logger.Log.IsDebugEnabled)
        {
            Logger.Log.Debug("CreateRemoteObject() spuštěno...");
            Logger.Log.Debug("  service = " + service.ToString());
            Logger.Log.Debug("  channel = " + channel.ServerDescription);
        }
        try
        {
            // A null or empty base URL is rejected before either subclass hook runs.
            if (string.IsNullOrEmpty(channel.RemoteObjectsUrl))
            {
                throw new ArgumentNullException("channel.RemoteObjectsUrl is null");
            }

            var desiredType = getRemoteObjectType(service);
            var remoteObjectLocation = getRemoteObjectRelativeLocation(service);
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.Debug("  desiredType = " + desiredType);
                Logger.Log.Debug("  remoteObjectLocation = " + remoteObjectLocation);
            }

            StringBuilder builder = new StringBuilder();
            builder.Append(channel.RemoteObjectsUrl);
            if (!channel.RemoteObjectsUrl.EndsWith("/") && !remoteObjectLocation.StartsWith("/"))
            {
                builder.Append("/");
            }
            builder.Append(remoteObjectLocation);
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("remoteUrl = {0}", builder);
            }
            var remoteObject = Activator.GetObject(desiredType, builder.ToString());

            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.Debug("CreateRemoteObject() hotovo.");
            }

            return remoteObject;
        }
        catch (Exception exception)
        {
            Logger.Log.Error("CreateRemoteObject() Exception!", exception);
            throw;
        }
    }
}
