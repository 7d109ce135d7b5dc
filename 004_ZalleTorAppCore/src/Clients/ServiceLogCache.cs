/*
 * Keeps a per-user queue of service event items for logged-in users, built from installation
 * requests or free-text messages. The static Log overloads quietly drop the event while Init has
 * not run or after Uninit. Otherwise they pass it to the private log method, which builds one
 * ServiceLogCacheItem and appends it under the write lock. An event for UserInfo.System is fanned
 * out to every user that ClientCache reports as active at that moment. GetUserLogList works as a
 * drain: it returns the user's queued items and leaves an empty list in their place, so each item
 * is handed out at most once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.CoreAPI.Log;
using ZalleTor.App.CoreAPI.Packages;

namespace ZalleTor.App.Core.Clients
{
    /// <summary>
    /// Kesuje záznamy služby určené přihlášeným uživatelům.
    /// </summary>
    internal class ServiceLogCache
    {
        /// <summary>
        /// Singleton.
        /// </summary>
        private static ServiceLogCache instance = null;

        /// <summary>
        /// Zámek pro singleton.
        /// </summary>
        private static object singletonLock = new object();

        /// <summary>
        /// Záznamy podle uživatelů.
        /// </summary>
        private Dictionary<UserInfo, List<ServiceLogCacheItem>> logCache = new Dictionary<UserInfo, List<ServiceLogCacheItem>>();

        /// <summary>
        /// Zámek vnitřní struktury záznamů.
        /// </summary>
        private ReaderWriterLockSlim cacheLock = new ReaderWriterLockSlim();


        /// <summary>
        /// Instance.
        /// </summary>
        internal static ServiceLogCache Instance
        {
            get
            {
                return ServiceLogCache.instance;
            }
        }


        /// <summary>
        /// Inicializuje kesovací strukturu a připraví službu na práci s ní.
        /// </summary>
        public static void Init()
        {
            // The lock keeps two concurrent Init calls from both seeing null and each creating an
            // instance; only the first call creates one, and later calls do nothing.
            lock (singletonLock)
            {
                if (ServiceLogCache.instance == null)
                {
                    if (Logger.Log.IsInfoEnabled)
                    {
                        Logger.Log.Info("Inicializuji seznam uživatelských logů.");
                    }

                    ServiceLogCache.instance = new ServiceLogCache();
                }
            }
        }


        /// <summary>
        /// Uvolní veškeré prostředky kesovací struktury.
        /// </summary>
        public static void Uninit()
        {
            lock (singletonLock)
            {
                if (ServiceLogCache.instance != null)
                {
                    if (Logger.Log.IsInfoEnabled)
                    {
                        Logger.Log.Info("Čistím seznam uživatelských logů.");
                    }

                    // Only the reference is dropped; any items still queued go away with the old
                    // instance, and a later Init starts from an empty dictionary.
                    ServiceLogCache.instance = null;
                }
            }
        }


        /// <summary>
        /// Konstruktor.
        /// </summary>
        private ServiceLogCache()
        {
        }


        /// <summary>
        /// Zaeviduje záznam k instalačnímu požadavku.
        /// </summary>
        /// <param name="request">Instalační požadavek.</param>
        /// <param name="type">Typ události.</param>
        /// <param name="showInTray">Zobrazit v trayi?</param>
        /// <param name="restartRequired">Je vyžadován restart?</param>
        internal static void Log(InstallationRequest request, ServiceEventEnum type, bool showInTray, bool restartRequired)
        {
            // Reads the static field once, so the event is lost rather than throwing if the cache
            // is not initialised.
            if (instance != null)
            {
                // This overload carries no message text, so the item gets an empty string; the
                // update flag comes from the request itself.
                instance.log(request.User, request.PackageId, string.Empty, type, showInTray, request.IsUpdate, restartRequired);
            }
        }


        internal static void Log(InstallationRequest request, string message, ServiceEventEnum type, bool showInTray, bool restartRequired)
        {
            if (instance != null)
            {
                instance.log(request.User, request.PackageId, message, type, showInTray, request.IsUpdate, restartRequired);
            }
        }


        /// <summary>
        /// For events not tied to a package: Guid.Empty stands in for the package, and the update
        /// and restart flags are always false.
        /// </summary>
        internal static void Log(UserInfo user, ServiceEventEnum type, string message, bool showInTray)
        {
            if (instance != null)
            {
                instance.log(user, Guid.Empty, message, type, showInTray, false, false);
            }
        }


        /// <summary>
        /// Returns the queued items and resets the user's queue, so a second call right after the
        /// first returns an empty list. Null or UserInfo.System gets a new empty list and never
        /// touches the dictionary.
        /// </summary>
        internal List<ServiceLogCacheItem> GetUserLogList(UserInfo user)
        {
            List<ServiceLogCacheItem> result;

            if (user != null && user != UserInfo.System)
            {
                this.cacheLock.EnterUpgradeableReadLock();
                try
                {
                    // The upgradeable read lock lets the lookup run without blocking plain
                    // readers; it is upgraded to a write lock only when a queue exists and has to
                    // be swapped out.
                    if (logCache.TryGetValue(user, out result))
                    {
                        this.cacheLock.EnterWriteLock();
                        try
                        {
                            // The caller keeps the old list object, and a fresh one is stored in
                            // its place, so later log calls add to the new list and never change
                            // the list already returned.
                            logCache[user] = new List<ServiceLogCacheItem>();
                        }
                        finally
                        {
                            this.cacheLock.ExitWriteLock();
                        }
                    }
                    else
                    {
                        // A user with nothing queued gets an empty list; no entry is created for
                        // them.
                        result = new List<ServiceLogCacheItem>();
                    }
                }
                finally
                {
                    this.cacheLock.ExitUpgradeableReadLock();
                }
            }
            else
            {
                result = new List<ServiceLogCacheItem>();
            }

            return result;
        }


        /// <summary>
        /// A null user drops the event. The item is built before the lock is taken, so the write
        /// lock covers only the dictionary update.
        /// </summary>
        private void log(UserInfo user, Guid packageId, string message, ServiceEventEnum type, bool showInTray, bool isUpdate, bool restartRequired)
        {
            if (user != null)
            {
                // A hidden package never shows in the tray, whatever the caller asked for; the
                // event is still queued.
                bool isHidden = Packages.PackageCache.IsHidden(packageId);
                if (isHidden)
                {
                    showInTray = false;
                }

                ServiceLogCacheItem item = new ServiceLogCacheItem(packageId, type, message, showInTray, isUpdate, restartRequired);

                this.cacheLock.EnterWriteLock();
                try
                {
                    // An ordinary user gets the item added to their own queue, which is created on
                    // the first event.
                    if (user != UserInfo.System)
                    {
                        List<ServiceLogCacheItem> logList;
                        if (logCache.TryGetValue(user, out logList))
                        {
                            logList.Add(item);
                        }
                        else
                        {
                            logList = new List<ServiceLogCacheItem>();
                            logList.Add(item);
                            logCache[user] = logList;
                        }
                    }
                    else
                    {
                        // ClientCache takes its own read lock inside GetActiveUsers while this
                        // cache's write lock is held. If ClientCache is not initialised, a system
                        // event reaches no one.
                        ClientCache clientCache = ClientCache.Instance;
                        if (clientCache != null)
                        {
                            var users = clientCache.GetActiveUsers();
                            foreach (var activeUser in users)
                            {
                                List<ServiceLogCacheItem> logList;
                                // A user active at this moment but with no queue yet gets one, so
                                // users who log in later never see earlier system events.
                                if (!logCache.TryGetValue(activeUser, out logList))
                                {
                                    logList = new List<ServiceLogCacheItem>();
                                    logCache[activeUser] = logList;
                                }

                                // The same item instance goes into the queue of every active user.
                                logList.Add(item);
                            }
                        }
                    }
                }
                finally
                {
                    this.cacheLock.ExitWriteLock();
                }
            }
        }
    }
}
