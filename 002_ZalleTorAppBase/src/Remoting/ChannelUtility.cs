/*
 * Turns a connection string of the form "protocol:address;key=value;..." into a client remoting
 * channel. CreateChannel splits the string on semicolons and takes the protocol from the first
 * segment. It reads key=value options from the remaining segments, fills a property dictionary,
 * and creates a TCP, HTTP or IPC client channel. The first segment becomes the base URL in the
 * returned ChannelData.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;

namespace ZalleTor.App.Base.Remoting;

public class ChannelUtility
{
    public static ChannelData CreateChannel(string channelName, string connection, string description)
    {
        if (string.IsNullOrEmpty(channelName))
        {
            throw new ArgumentNullException(nameof(channelName));
        }

        if (string.IsNullOrEmpty(connection))
        {
            throw new ArgumentNullException(nameof(connection));
        }

        string[] parts = connection.Split(new char[] { ';' });

        string rootPart = parts[0];
        // Throws ArgumentException when the colon sits outside the allowed prefix length.
        string protocol = ParseProtocol(rootPart);

        Dictionary<string, string> options = analyzeProperties(parts);

        IDictionary props = new Hashtable();
        props["name"] = channelName;

        IChannel channel;
        string userName, password;
        bool secure;

        // The protocol match ignores case, so "TCP:" is accepted. Option keys and values stay
        // case-sensitive.
        switch (protocol.ToLower())
        {
            case "tcp":
                // Only the exact value "true" enables security; "True" or "1" leave the channel
                // unsecured.
                secure = options.ContainsKey("secure")
                    ? (options["secure"] == "true") : false;
                props["secure"] = secure;

                if (secure)
                {
                    props["tokenImpersonationLevel"] = "Impersonation";
                    props["protectionLevel"] = "EncryptAndSign";
                    options.TryGetValue("username", out userName);
                    options.TryGetValue("password", out password);
                    // Credentials are set only when a username is present. A missing password then
                    // becomes an empty string. A secured TCP channel without a username gets no
                    // credentials.
                    if (!string.IsNullOrEmpty(userName))
                    {
                        props["username"] = userName;
                        if (!string.IsNullOrEmpty(password))
                        {
                            props["password"] = password;
                        }
                        else
                        {
                            props["password"] = "";
                        }
                    }
                }

                channel = new TcpClientChannel(props, null);
                break;

            // The http and https cases differ only in the secure flag placed in the properties.
            case "http":
                secure = false;
                props["secure"] = secure;
                channel = new HttpClientChannel(props, null);
                break;

            case "https":
                secure = true;
                props["secure"] = secure;
                channel = new HttpClientChannel(props, null);
                break;

            case "ipc":
                secure = false;
                props["secure"] = secure;
                channel = new IpcClientChannel(props, null);
                break;

            // An unknown protocol throws, with the whole connection string as the message.
            default:
                throw new ArgumentException(connection);
        }

        return new ChannelData(channel, props, rootPart, connection, secure, description);
    }

    /// <summary>
    /// The colon must sit at index 3 to 5. "tcp:" gives index 3 and "https:" gives index 5. A
    /// string with no colon gives -1 and throws.
    /// </summary>
    public static string ParseProtocol(string serverUrl)
    {
        const int minPrefixLength = 3;
        const int maxPrefixLength = 5;

        int index = serverUrl.IndexOf(':');

        if (index < minPrefixLength || index > maxPrefixLength)
        {
            throw new ArgumentException(serverUrl);
        }
        return serverUrl.Substring(0, index);
    }

    private static Dictionary<string, string> analyzeProperties(string[] connectionParts)
    {
        var props = new Dictionary<string, string>();
        for (int i = 1; i < connectionParts.Length; i++)
        {
            string propDef = connectionParts[i];
            string[] propParts = propDef.Split(new char[] { '=' });
            // Segments without exactly one '=' are ignored, such as "flag" or "a=b=c". A repeated
            // key keeps its last value.
            if (propParts.Length == 2)
            {
                props[propParts[0].Trim()] = propParts[1].Trim();
            }
        }

        return props;
    }
}
