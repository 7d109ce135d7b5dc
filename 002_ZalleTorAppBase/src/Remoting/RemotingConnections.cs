using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Threading;

namespace ZalleTor.App.Base.Remoting
{
    /// <summary>
    /// Registrace nového spojení pro ZalleTor.App.Base.
    /// </summary>
    public class RemotingConnections
    {
        /// <summary>
        /// Výchozí timeout pro vzdálené metody in millis.
        /// </summary>
        public const int DefaultTimeout = 5000; // in millis

        /// <summary>
        /// Hlavní klientské spojení se serverem U7.
        /// </summary>
        public const string PrimaryConnection = "ClientToServer";

        #region A. Variables

        /// <summary>
        /// All access to this dictionary goes through lockRegisteredChannels; the key is the name
        /// the channel was registered under.
        /// </summary>
        private Dictionary<string, ChannelData> registeredChannels = new Dictionary<string, ChannelData>();
        /// <summary>
        /// ReaderWriterLock lets IsConnected and FindChannel read concurrently, while registering
        /// and closing take the writer lock.
        /// </summary>
        private ReaderWriterLock lockRegisteredChannels = new ReaderWriterLock();

        #endregion

        #region B. Properties

        /// <summary>
        /// Je nějaké klientské vzdálené spojení připojeno?
        /// </summary>
        public bool IsConnected
        {
            get
            {
                try
                {
                    // The int.MaxValue timeout waits indefinitely rather than raising a timeout
                    // exception.
                    this.lockRegisteredChannels.AcquireReaderLock(int.MaxValue);

                    return (this.registeredChannels.Count > 0);
                }
                finally
                {
                    // ReleaseLock releases whichever lock this thread holds, so the same call
                    // works for reader and writer locks.
                    this.lockRegisteredChannels.ReleaseLock();        
                }
            }
        }

        /// <summary>
        /// Vrátí singleton pro ZalleTor Framework.
        /// Nejčastěji používaný nejjednodušší singleton s eager initialization.
        /// Thread-safe a bez nutnosti explicitní synchronizace.
        /// </summary>
        public static RemotingConnections Instance
        {
            get
            {
                return RemotingConnections.instance;
            }
        }

        #endregion

        #region C. Constructors

        #endregion

        #region D. Methods

        /// <summary>
        /// Registruje nové spojení.
        /// Nejdřív vyhledá, zda už nenarazila na registraci se stejným jménem.
        /// Pokud ano, odregistruje ho.
        /// </summary>
        public void RegisterNewChannel(string channelName, string connection, string description)
        {
            // The finally block releases the lock even when the argument check throws before the
            // lock is acquired, so that ReleaseLock call can itself raise an exception.
            try
            {
                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.Debug("RegisterNewChannel() spuštěno...");
                    Logger.Log.Debug("  channelName = " + channelName);
                    Logger.Log.Debug("  connection zadáno? " + !string.IsNullOrEmpty(connection));
                    Logger.Log.Debug("  description = " + description);
                }

                // An empty string is rejected the same way as null, both with
                // ArgumentNullException.
                if (string.IsNullOrEmpty(connection))
                {
                    throw new ArgumentNullException("connection");
                }

                this.lockRegisteredChannels.AcquireWriterLock(int.MaxValue);

                // Existuje registrace se stejným jménem?
                ChannelData channelData;
                // A channel with the same name is first removed from ChannelServices, because
                // registering the new one alongside it could clash.
                if (this.registeredChannels.ContainsKey(channelName))
                {
                    // Najdu spojení se stejným jménem a dám ho pryč
                    channelData = this.registeredChannels[channelName];
                    ChannelServices.UnregisterChannel(channelData.RemotingChannel);
                    this.registeredChannels.Remove(channelName);
                }

                // Vytvořím nové spojení
                channelData = ChannelUtility.CreateChannel(channelName, connection, description);
                // The dictionary entry is written only after registration succeeds, so a failed
                // registration leaves no entry behind.
                ChannelServices.RegisterChannel(channelData.RemotingChannel, channelData.IsSecured);
                this.registeredChannels[channelName] = channelData;

                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.Debug("RegisterNewChannel() hotovo.");
                }
            }
            catch (Exception exc)
            {
                Logger.Log.Error("RegisterNewChannel() exception!", exc);
                throw;
            }
            finally
            {
                this.lockRegisteredChannels.ReleaseLock();        
            }
        }

        /// <summary>
        /// Uzavře všechna klientská spojení na straně klienta.
        /// </summary>
        public void Close()
        {
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.Debug("Close() pro všechny kanály spuštěno...");
            }

            try
            {
                // The writer lock keeps the set of channels from changing while each one is
                // unregistered.
                this.lockRegisteredChannels.AcquireWriterLock(int.MaxValue);

                foreach (ChannelData channelData in this.registeredChannels.Values)
                {
                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.Debug("  kanál " + channelData.RemotingChannel.ChannelName);
                    }

                    ChannelServices.UnregisterChannel(channelData.RemotingChannel);
                }
                // After Clear, IsConnected reports false until a channel is registered again.
                this.registeredChannels.Clear();
            }
            finally
            {
                this.lockRegisteredChannels.ReleaseLock();
            }
            
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.Debug("Close() hotovo.");
            }
        }

        /// <summary>
        /// Vyhledá spojení v seznamu spojení podle jména pod jakým je registrováno.
        /// Pokud nenajde nic, vrací null.
        /// </summary>
        public ChannelData FindChannel(string channelName)
        {
            try
            {
                this.lockRegisteredChannels.AcquireReaderLock(int.MaxValue);

                ChannelData result;
                // TryGetValue leaves result null when the name is missing, so callers must check
                // for null.
                this.registeredChannels.TryGetValue(channelName, out result);

                return result;
            }
            finally
            {
                this.lockRegisteredChannels.ReleaseLock();        
            }
        }

        /// <summary>
        /// Vrátí vzdálený objekt pro spojení registrované pod daným jménem.
        /// Pokud spojení není registrováno, vyhodí ArgumentException.
        /// </summary>
        public static object GetRemoteObject<T>(string channelName, T service, AbstractFactoryCreator<T> factoryCreator)
        {
            // service.ToString() is called only when debug logging is on; a null service throws
            // here in that case.
            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.Debug("GetRemoteObject() spuštěno...");
                Logger.Log.Debug("  channelName = " + channelName);
                Logger.Log.Debug("  service = " + service.ToString());
            }

            try
            {
                // Uses the shared singleton, so the channel must have been registered through
                // Instance.
                ChannelData channelData = RemotingConnections.Instance.FindChannel(channelName);

                if (channelData == null)
                {
                    throw new ArgumentException("Kanál nebyl registrován! " + channelName);
                }

                // Passes the found channel to the factory; the result may be null, and that is
                // logged but not rejected.
                object result = factoryCreator.CreateRemoteObject(service, channelData);

                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.Debug("  result nalezen? " + (result != null));
                }

                return result;
            }
            catch (Exception exc)
            {
                Logger.Log.Error("GetRemoteObject() exception!", exc);
                throw;
            }
        }
        #endregion

        #region D2. Private methods

        #endregion

        #region E. Events

        #endregion

        #region F. Interface implementations
        #endregion

        #region G. Static methods

        #endregion

        #region H. Other, nested classes

        /// <summary>
        /// Nejčastěji používaný nejjednodušší singleton s eager initialization.
        /// Thread-safe a bez nutnosti explicitní synchronizace.
        /// </summary>
        private static readonly RemotingConnections instance = new RemotingConnections();

        #endregion
    }
}
