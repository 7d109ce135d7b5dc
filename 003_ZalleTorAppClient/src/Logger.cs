/*
 * Holds a single log4net logger, created once for the Logger type, and hands it out through a
 * static property that other classes use for their error and debug output.
 */
using System.Windows.Forms;
using log4net;
using ZalleTor.App.Client.Runtime;
using ZalleTor.App.Client.Packages;
using ZalleTor.App.Client.Service;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.ServiceModel;
using System.Security;
using System.Resources;
using ZalleTor.App.Client.Properties;

namespace ZalleTor.App.Client
{
    public static class Logger
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Logger));

        public static ILog Log
        {
            get { return log; }
        }
	}
}
