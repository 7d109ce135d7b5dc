using System;
using System.Collections.Generic;
using System.Threading;
using ZalleTor.App.CoreAPI.Variables;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Core.Packages.Registry;
using ZalleTor.App.Core.Packages.Timing;
using ZalleTor.App.Core.Runtime;

namespace ZalleTor.App.Core.Clients
{
    /// <summary>
    /// Kesuje data o přihlášených uživatelích.
    /// </summary>
    public class ClientCache
    {
        /// <summary>
        /// Singleton.
        /// </summary>
        private static ClientCache instance = null;

        /// <summary>
        /// Zámek pro singleton.
        /// </summary>
        private static object singletonLock = new object();

        /// <summary>
        /// Aktivní uživatelé.
        /// </summary>
        private Dictionary<Guid, ClientInfo> activeClients = new Dictionary<Guid, ClientInfo>();

        /// <summary>
        /// Zámek vnitřní struktury aktivních uživatelů.
        /// </summary>
        private ReaderWriterLockSlim cacheLock = new ReaderWriterLockSlim();


        /// <summary>
        /// Instance.
        /// </summary>
        internal static ClientCache Instance
        {
            // Null before Init and after Uninit, so callers must check the returned instance.
            get
            {
                return ClientCache.instance;
            }
        }


        /// <summary>
        /// Inicializuje kesovací strukturu a připraví službu na práci s ní.
        /// </summary>
        public static void Init()
        {
            lock (singletonLock)
            {
                if (ClientCache.instance == null)
                {
                    if (Logger.Log.IsInfoEnabled)
                    {
                        Logger.Log.Info("Inicializuji seznam přihlášených uživatelů.");
                    }

                    ClientCache.instance = new ClientCache();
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
                if (ClientCache.instance != null)
                {
                    if (Logger.Log.IsInfoEnabled)
                    {
                        Logger.Log.Info("Čistím seznam přihlášených uživatelů.");
                    }

                    // Clear empties the dictionary without going through removeClient, so per-user
                    // packages and applications are not torn down here.
                    ClientCache.instance.Clear();
                    ClientCache.instance = null;
                }
            }
        }


        /// <summary>
        /// Konstruktor.
        /// </summary>
        private ClientCache()
        {
        }


        /// <summary>
        /// Zaeviduje nového přihlášeného uživatele.
        /// </summary>
        /// <param name="agentGuiId">ID GUI agenta z CoreControlleru.</param>
        /// <param name="user">Loginovaný user.</param>
        /// <param name="variables">Klientské variables.</param>
        /// <returns>Bylo GUI agentovi povoleno přihlášení ke službě?</returns>
        internal bool LoginAgentGui(Guid agentGuiId, UserInfo user, ClientVariables variables)
        {
            bool loginAllowed = false;

            if (user != null && !user.Equals(UserInfo.System))
            {
                // The upgradeable lock is held for the whole login so the check, the add and the
                // first-client test are atomic against other logins. Only one thread can hold it,
                // so logins run one at a time.
                this.cacheLock.EnterUpgradeableReadLock();
                try
                {
                    if (!this.activeClients.ContainsKey(agentGuiId))
                    {
                        ClientInfo newClient = new ClientInfo(agentGuiId, user, variables, DateTime.UtcNow);
                        if (Logger.Log.IsDebugEnabled)
                        {
                            Logger.Log.DebugFormat("Přidávám informace o klientovi \"{0}\", uživatele \"{1}\"", newClient.Id, user.Name);
                        }

                        // Je uživatel už přihlášený jiným klientem?
                        bool isUserActive = this.isUserActive(user);

                        // Escalating to write from the upgradeable lock is allowed; readers are
                        // blocked only for the insert itself.
                        this.cacheLock.EnterWriteLock();
                        try
                        {
                            this.activeClients.Add(newClient.Id, newClient);
                        }
                        finally
                        {
                            this.cacheLock.ExitWriteLock();
                        }

                        // Pokud nebyl přihlášen žádný klient s daným uživatelem
                        // postaráme se o (pre)loadění balíčků uživatele a přidání do jejich plánovače spouštění.
                        if (!isUserActive)
                        {
                            // Do balíčků přihlášeného uživatele.
                            var packages = Registrykeeper.Instance.GetPackageList(user);
                            // Packages are loaded and scheduled only for a user's first client.
                            // Later clients of the same user share that data.
                            UserPackageCache.Instance.AddPackageListRange(user, packages);

                            // Plánovač spouštění.
                            PackageTimingJob.Instance.AddPackages(user, new List<Guid>(packages));
                        }

                        // Runs for every accepted login, including a second client of an already
                        // active user.
                        ServiceRuntime.Instance.RequirementHandler.AddRequest(user);

                        loginAllowed = true;
                    }
                }
                finally
                {
                    this.cacheLock.ExitUpgradeableReadLock();
                }
            }

            return loginAllowed;
        }


        /// <summary>
        /// Odhlásí uživatele z kesovací struktury.
        /// </summary>
        /// <param name="agentGuiId">ID GUI agenta z CoreControlleru.</param>
        internal void LogoutAgentGui(Guid agentGuiId)
        {
            this.cacheLock.EnterWriteLock();
            try
            {
                ClientInfo client;
                if (this.activeClients.TryGetValue(agentGuiId, out client) && client != null)
                {
                    this.removeClient(agentGuiId);
                }
                else
                {
                    throw new System.Security.SecurityException("Neznámé ID agenta: " + agentGuiId);
                }
            }
            finally
            {
                this.cacheLock.ExitWriteLock();
            }
        }


        /// <summary>
        /// Aktualizuje informaci o posledním pingu od uživatele.
        /// </summary>
        /// <param name="agentGuiId">ID GUI agenta z CoreControlleru.</param>
        internal void Ping(Guid agentGuiId)
        {
            // Guid.Empty is ignored silently, while any other unknown ID throws.
            if (agentGuiId != Guid.Empty)
            {
                this.cacheLock.EnterWriteLock();
                try
                {
                    ClientInfo client;
                    if (this.activeClients.TryGetValue(agentGuiId, out client))
                    {
                        client.LastActivity = DateTime.UtcNow;
                    }
                    else
                    {
                        throw new System.Security.SecurityException("Neznámé ID agenta: " + agentGuiId);
                    }
                }
                finally
                {
                    this.cacheLock.ExitWriteLock();
                }
            }
        }


        /// <summary>
        /// Ověřuje, zda je klient přítomen v seznamu přihlášených. Pokud není, vyhazuje SecurityException.
        /// </summary>
        /// <param name="agentGuiId">ID GUI agenta z CoreControlleru.</param>
        internal void VerifyClientId(Guid agentGuiId)
        {
            this.cacheLock.EnterReadLock();
            try
            {
                if (!this.activeClients.ContainsKey(agentGuiId))
                {
                    throw new System.Security.SecurityException("Neznámé ID GUI agenta!");
                }
            }
            finally
            {
                this.cacheLock.ExitReadLock();
            }
        }


        /// <summary>
        /// Poskytne seznam uživatelů, kteří jsou aktivní (přihlášen alespoň jeden klient).
        /// </summary>
        /// <returns>Seznam aktivních uživatelů.</returns>
        internal HashSet<UserInfo> GetActiveUsers()
        {
            HashSet<UserInfo> activeUsers = new HashSet<UserInfo>();

            try
            {
                this.cacheLock.EnterReadLock();

                // The users are clones, so the caller can use them after the lock is released. The
                // set collapses several clients of one user into one entry, so the logged count is
                // users, not clients.
                activeUsers = new HashSet<UserInfo>(this.getActiveUsers());

                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.Debug("Počet přihlášených klientů: " + activeUsers.Count);
                }
            }
            finally
            {
                this.cacheLock.ExitReadLock();
            }

            return activeUsers;
        }


        /// <summary>
        /// Pročišťuje kesovací struktury.
        /// </summary>
        internal void RefreshActiveClients()
        {
            if (PeriodicalLogger.Log.IsDebugEnabled)
            {
                PeriodicalLogger.Log.Debug("Zahajuji pročišťování seznamu přihlášených klientů.");
            }

            List<Guid> clientsToRemove = new List<Guid>();

            // Expired IDs are collected first and removed afterwards, because removing from the
            // dictionary while enumerating Values throws.
            this.cacheLock.EnterUpgradeableReadLock();
            try
            {
                // A client whose last Ping or login is more than 300 seconds old is dropped.
                TimeSpan clientAlivingTime = TimeSpan.FromSeconds(Constants.CLIENT_SESSION_TIMEOUT);
                foreach (var activeClient in this.activeClients.Values)
                {
                    if (DateTime.UtcNow - activeClient.LastActivity > clientAlivingTime)
                    {
                        clientsToRemove.Add(activeClient.Id);
                    }
                }

                if (clientsToRemove.Count > 0)
                {
                    this.cacheLock.EnterWriteLock();
                    try
                    {
                        foreach (Guid clientId in clientsToRemove)
                        {
                            this.removeClient(clientId);
                        }
                    }
                    finally
                    {
                        this.cacheLock.ExitWriteLock();
                    }
                }
            }
            finally
            {
                this.cacheLock.ExitUpgradeableReadLock();
            }

            if (PeriodicalLogger.Log.IsDebugEnabled)
            {
                PeriodicalLogger.Log.Debug("Ukončuji pročišťování seznamu přihlášených klientů.");
            }
        }


        /// <summary>
        /// Je v daný okamžik přihlášen konkrétní uživatel?
        /// </summary>
        /// <param name="user">Uživatel, kterého hledáme.</param>
        /// <returns>Je ten uživatel přihlášený?</returns>
        internal bool IsUserActive(UserInfo user)
        {
            bool result = false;

            if (user != null && user != UserInfo.System)
            {
                this.cacheLock.EnterReadLock();
                try
                {
                    result = this.isUserActive(user);
                }
                finally
                {
                    this.cacheLock.ExitReadLock();
                }
            }

            return result;
        }


        /// <summary>
        /// Je přihlášený nějaký jeden uživatel?
        /// </summary>
        /// <returns>Je přihlášený nějaký uživatel?</returns>
        internal bool IsAnyUserActive()
        {
            bool result = false;

            this.cacheLock.EnterReadLock();
            try
            {
                // Counts clients. The System user can never be among them, because LoginAgentGui
                // refuses it.
                result = this.activeClients.Count > 0;
            }
            finally
            {
                this.cacheLock.ExitReadLock();
            }

            return result;
        }


        /// <summary>
        /// Zjišťuje, zda je klient stále přihlášen ke službě
        /// </summary>
        /// <param name="agentGuiId">ID klienta</param>
        /// <returns>Je klient stále přihlášen?</returns>
        internal bool IsClientActive(Guid agentGuiId)
        {
            bool result = false;

            this.cacheLock.EnterReadLock();
            try
            {
                result = this.activeClients.ContainsKey(agentGuiId);
            }
            finally
            {
                this.cacheLock.ExitReadLock();
            }

            return result;
        }

        /// <summary>
        /// Poskytne klientské variables prvního přihlášeného klienta daného uživatele.
        /// </summary>
        /// <param name="user">Uživatel, jehož variables hledáme.</param>
        /// <param name="variables">Nalezené variables.</param>
        /// <returns>Byl klient uživatele nalezen?</returns>
        internal bool GetClientVariables(UserInfo user, out ClientVariables variables)
        {
            bool exists = false;
            variables = null;

            if (user != null && user != UserInfo.System)
            {
                this.cacheLock.EnterReadLock();
                try
                {
                    // With several clients for one user, the first match in dictionary order wins,
                    // and that order is not defined.
                    foreach (ClientInfo client in this.activeClients.Values)
                    {
                        if (user.Equals(client.UserInfo))
                        {
                            exists = true;
                            variables = client.Variables;
                            break;
                        }
                    }
                }
                finally
                {
                    this.cacheLock.ExitReadLock();
                }
            }
            else
            {
                exists = false;
            }

            return exists;
        }

        /// <summary>
        /// Throws SecurityException when the agent is not logged in.
        /// </summary>
        internal UserInfo GetUserByClientId(Guid agentGuiId)
        {
            ClientInfo client;
            this.cacheLock.EnterReadLock();
            try
            {
                if (this.activeClients.TryGetValue(agentGuiId, out client))
                {
                    return client.UserInfo;
                }
            }
            finally
            {
                this.cacheLock.ExitReadLock();
            }

            throw new System.Security.SecurityException("Gui agent není přihlášen ke službě");
        }

        /// <summary>
        /// Zruší kesovací struktury.
        /// </summary>
        internal void Clear()
        {
            this.cacheLock.EnterWriteLock();
            try
            {
                this.activeClients.Clear();
            }
            finally
            {
                this.cacheLock.ExitWriteLock();
            }
        }


        /// <summary>
        /// Poskytne seznam uživatelů, kteří jsou aktivní (přihlášen alespoň jeden klient). (Není entrantní).
        /// </summary>
        /// <returns>Seznam aktivních uživatelů.</returns>
        private List<UserInfo> getActiveUsers()
        {
            List<UserInfo> activeUsers = new List<UserInfo>();

            foreach (var client in this.activeClients.Values)
            {
                activeUsers.Add(client.UserInfo.Clone());
            }

            return activeUsers;
        }


        /// <summary>
        /// Je v daný okamžik přihlášen konkrétní uživatel? (Není entrantní).
        /// </summary>
        /// <param name="user">Uživatel, kterého hledáme.</param>
        /// <returns>Je ten uživatel přihlášený?</returns>
        private bool isUserActive(UserInfo user)
        {
            bool result = false;

            foreach (var activeClient in this.activeClients.Values)
            {
                if (user.Equals(activeClient.UserInfo))
                {
                    result = true;
                    break;
                }
            }

            return result;
        }


        /// <summary>
        /// Odebere daného klienta. (Není entrantní)
        /// </summary>
        /// <param name="clientId">Guid klienta, který se bude odebírat.</param>
        private void removeClient(Guid clientId)
        {
            ClientInfo inactiveClient = this.activeClients[clientId];

            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat(
                    "Odhlašuji klienta \"{0}\", uživatele \"{1}\", čas poslední aktivity: {2} UTC",
                    clientId,
                    inactiveClient.UserInfo.Name,
                    inactiveClient.LastActivity);
            }

            // The removal comes before the isUserActive check so that the check sees only the
            // user's other clients. Cleanup then runs only when the last client of that user
            // leaves.
            this.activeClients.Remove(clientId);

            // Pokud v seznamu přihlášených uživatel už není, zbavíme se také
            // RegisteredPackages a aplikací běžících pod uživatelským účtem.
            if (!this.isUserActive(inactiveClient.UserInfo))
            {
                // Zbavíme se aplikací.
                Packages.Applications.ApplicationLauncher.Instance.RemoveUsersApplications(inactiveClient.UserInfo);

                // Odebereme data zařazená v balíčkovém kesi.
                UserPackageCache.Instance.RemoveUserPackageList(inactiveClient.UserInfo);

                // Odebereme ze scheduleru.
                PackageTimingJob.Instance.RemovePackages(inactiveClient.UserInfo);
            }
        }
    }
}
