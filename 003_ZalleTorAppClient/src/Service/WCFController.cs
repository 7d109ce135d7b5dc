using System;
using System.Configuration;
using System.ServiceModel;
using ZalleTor.App.CoreAPI;
using ZalleTor.App.CoreAPI.Packages;
using ZalleTor.App.CoreAPI.Applications;
using System.ServiceModel.Channels;

namespace ZalleTor.App.Client.Service
{
    /// <summary> Objekt, který kontroluje připojení k DashboardService</summary>
    public class WCFController :IDisposable
    {

         #region Constructor

        private WCFController()
        {
        }

        #endregion

        /// <summary>
        /// Null until first read. GuiRemotingUsed is then parsed once per instance. A missing or
        /// unparsable value counts as remoting, which makes WcfUsed false.
        /// </summary>
        private bool? wcfUsed;

        public bool WcfUsed
        {
            get
            {
                if (!wcfUsed.HasValue)
                {
                    bool guiRemotingUsed;
                    if (!bool.TryParse(ConfigurationManager.AppSettings["GuiRemotingUsed"], out guiRemotingUsed))
                    {
                        // Pokud nelze převést (neexistussje nastavení, nebo neni na chybný formát), pak default = true.
                        guiRemotingUsed = true;
                    }
                    wcfUsed = !guiRemotingUsed;
                }
                return wcfUsed.Value;
            }
        }

        public static bool WCFUsed
        {
            get { return instance.WcfUsed; }
        }

        /// <summary> Instance třídy WCFController</summary>
        public static WCFController Instance
        {
            get { return instance; }
            set { instance = value; }
        }

        /// <summary>
        /// The factory is built lazily. If it has been disposed, it is rebuilt and CreateChannel is
        /// retried once. A second failure propagates to the caller.
        /// </summary>
        public static IServiceFactory ServiceFactory
        { 
            get
            {
                if (instance.channelFactory == null)
                {
                    instance.ConnectToService();
                }

                try{
                return instance.channelFactory.CreateChannel();
                }catch(ObjectDisposedException)
                {
                    instance.ConnectToService();
                    return instance.channelFactory.CreateChannel();
                }
            }
        }

        /// <summary>
        /// Builds a new named-pipe factory for the configured URL. Channels are created from it
        /// later, through ServiceFactory.
        /// </summary>
        public void ConnectToService()
        {
            string url = ConfigurationManager.AppSettings["WCFServiceUrl"];
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("Inicializace WCF připojení k službě: {0}", url);
            }
            var binding=new NetNamedPipeBinding();

            channelFactory = new ChannelFactory<IServiceFactory>(binding,url);

            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("Inicializace WCF připojení dokončeno.");
            }
        }

    #region IDisposable
    /// <summary>
    /// Close waits up to 5 seconds, then Abort forces anything not fully closed. Errors are logged,
    /// not rethrown. channelFactory stays set, so the next ServiceFactory call goes through the
    /// rebuild retry.
    /// </summary>
    public void Dispose()
    {
        if (channelFactory != null)
        {
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.Debug("Ukončuji WCF kanál...");
            }
            try
            {
                channelFactory.Close(new TimeSpan(0, 0, 5));
                if (channelFactory.State != CommunicationState.Closed)
                {
                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.Debug("...volám ABORT!");
                    }
                    channelFactory.Abort();
                }
                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.Debug("Ukončení WCF hotovo.");
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Došlo k chybě při ukončování služby WCF!", ex);
            }
        }
    }

    #endregion

    /// <summary>
    /// Created eagerly, so the static members work before any setup. The Instance setter can
    /// replace it.
    /// </summary>
    private static WCFController instance = new WCFController();
    private System.ServiceModel.ChannelFactory<IServiceFactory> channelFactory;

    }
}
