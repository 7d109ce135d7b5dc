using System;
using System.Collections.Generic;
using System.Threading;

using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.Core.Clients;
using ZalleTor.App.Core.Runtime;
using ZalleTor.App.CoreAPI.Log;

namespace ZalleTor.App.Core.Packages.Query {
    public sealed class RequirementHandler : IDisposable {
        private const string THREAD_NAME = "RequirementHandler";

        /// <summary>
        /// The configured ErrorDelay is in seconds; multiplying converts it to milliseconds for
        /// Thread.Sleep, e.g. 30 becomes 30000.
        /// </summary>
        private readonly int ERROR_DELAY = ServiceRuntime.Configuration.PackageQuery.ErrorDelay * 1000;

        /// <summary>
        /// Fronta uživatelů, kterým se posílá <b>aktuální</b> hláška.
        /// </summary>
        private HashSet<UserInfo> requestQueue = new HashSet<UserInfo>();

        /// <summary>
        /// Jednorázový požadavek na dotaz do cloudu.
        /// </summary>
        private PackageQuery actualQuery = null;

        /// <summary>
        /// Seznam uživatelů, kterým se posílá hláška <b>z databáze</b>.
        /// </summary>
        private HashSet<UserInfo> managedUsers = new HashSet<UserInfo>();

        /// <summary>
        /// Zámek pro operace nad queue a PackageQuery.
        /// </summary>
        private ReaderWriterLockSlim rwLocker = new ReaderWriterLockSlim();

        private Thread workingThread = null;
        /// <summary>
        /// Volatile so the worker loop sees the flag set by Dispose from another thread without a
        /// stale cached value.
        /// </summary>
        private volatile bool isDisposing = false;

        /// <summary>
        /// Both periods are in seconds; they are passed to DateTime.AddSeconds.
        /// </summary>
        private int fullQueryPeriod;

        private int differentialQueryPeriod;

        /// <summary>
        /// Čas, kdy se nám vrátil server. Aktualizuje se vláknem, které provádí periodické dotazy.
        /// </summary>
        private DateTime? lastServerTime = null;

        private readonly int EMPTY_QUEUE_DELAY = 1000;

        /// <summary>
        /// Must have a constructor taking (PackageResponse, bool) and derive from
        /// PackageResponseWoker, or proceedResponse fails.
        /// </summary>
        Type responseWorkerType;

        public RequirementHandler(int fullQueryPeriod, int differentialQueryPeriod, Type responseWorkerType) {
            this.fullQueryPeriod = fullQueryPeriod;
            this.differentialQueryPeriod = differentialQueryPeriod;
            this.responseWorkerType = responseWorkerType;
        }

        public void Start() {
            ThreadStart entryPoint = new ThreadStart(run);
            workingThread = new Thread(entryPoint);
            workingThread.Start();
        }

        internal void AddRequest(UserInfo userInfo) {
            // System is excluded because system packages come from the periodic queries, which run
            // without a user.
            if (userInfo != null && userInfo != UserInfo.System) {
                this.rwLocker.EnterUpgradeableReadLock();
                try {
                    if (!requestQueue.Contains(userInfo)) {
                        // A user is queued when no query is pending, when the pending query is
                        // differential (has LastServerTime), or when it does not include this
                        // user. A user already in a pending full-list query is not queued again.
                        if (this.actualQuery == null || actualQuery.LastServerTime.HasValue || !this.actualQuery.UserList.Contains(userInfo)) {
                            // Upgrading from the upgradeable read lock lets the Contains checks
                            // run without blocking readers and still makes the insert atomic with
                            // them.
                            this.rwLocker.EnterWriteLock();
                            try {
                                requestQueue.Add(userInfo);
                            } finally {
                                this.rwLocker.ExitWriteLock();
                            }
                        }
                    }
                } finally {
                    this.rwLocker.ExitUpgradeableReadLock();
                }
            }
        }

        private void run() {
            try {
                if (Logger.Log.IsDebugEnabled) {
                    Logger.Log.Debug("Startuji pracovní vlákno správce balíčků.");
                }

                // MinValue makes both the full and the differential query due on the first
                // iteration, so the first periodic query is a full one.
                DateTime nextFullQueryTime = DateTime.MinValue;
                DateTime nextDifferentialQueryTime = DateTime.MinValue;

                bool isDifferencialQuery = false;
                bool isPeriodicalQuery = false;
                bool showInTray = false;

                while (!isDisposing) {
                    try {
                        ServiceInfoUtility.RefreshThreadLastRun(RequirementHandler.THREAD_NAME);

                        // Pokud není služba připojena a registrována, zkusí se přeregistrovat na server a počká.
                        // Příklad, stav je Disconnected a poté server nabíhá, pak může uběhnout ještě hodně času, než je opravdu připojen.
                        if (!ServiceRuntime.IsRegistered || !ServiceRuntime.IsConnected) {
                            // Sleeps ERROR_DELAY and retries instead of querying, so nothing is
                            // sent while unregistered or disconnected.
                            bool reconnected = ServiceRuntime.Instance.Registrator.TryReconnectToServer(false);
                            if (!reconnected) {
                                Thread.Sleep(ERROR_DELAY);
                                continue;
                            }
                        }

                        // The flags are passed by ref because prepareServerQuery sets them for
                        // proceedServerQuery in the same iteration.
                        bool existQuery = prepareServerQuery(ref nextFullQueryTime, ref nextDifferentialQueryTime, ref isDifferencialQuery, ref isPeriodicalQuery, ref showInTray);
                        if (existQuery) {
                            proceedServerQuery(ref nextFullQueryTime, ref nextDifferentialQueryTime, isDifferencialQuery, isPeriodicalQuery, showInTray);
                        } else {
                            Thread.Sleep(EMPTY_QUEUE_DELAY);
                        }
                    } catch (ThreadInterruptedException) {
                        // tohle je ok
                    } catch (ThreadAbortException) {
                        // tohle naopak, tohle by chtěl zachytit finally, takže to vybubláme dál
                        throw;
                    } catch (Exception ex) {
                        // The exception is recorded for diagnostics before being handled, and the
                        // loop keeps running.
                        ServiceInfoUtility.SetThreadLastException(RequirementHandler.THREAD_NAME, ex);
                        ExceptionHandler.HandleUnhandledException(ex, "Zachycena chyba při zpracování požadavku na seznam dostupných balíčků.");
                    }
                }

                if (Logger.Log.IsDebugEnabled) {
                    Logger.Log.Debug("Ukončuji pracovní vlákno správce balíčků.");
                }
            } catch (ThreadAbortException) {
                if (Logger.Log.IsDebugEnabled) {
                    Logger.Log.Debug("Pracovní vlákno správce balíčků bylo násilně ukončeno");
                }
            }
        }

        /// <summary>
        /// Vybere, které dotazy má provést. Pokud někomu posílám hlášku z fronty, tak neposílám periodickou hlášku. Ta se posílá prioritni.
        /// </summary>
        /// <param name="nextFullQueryTime">Čas příští plné periodické sychnronizace.</param>
        /// <param name="nextDifferentialQueryTime">Čas příští rozdílové periodické sychnronizace.</param>
        /// <param name="isDifferencialQuery">Indikuje rozdílovou periodickou synchronizaci.</param>
        /// <param name="isPeriodicalQuery">Indikuje periodickou synchronizaci.</param>
        /// <param name="showInTray">Indikuje zobrazování bublinové nápovědy o průběhu synchronizace v trayi.</param>
        private bool prepareServerQuery(ref DateTime nextFullQueryTime, ref DateTime nextDifferentialQueryTime, ref bool isDifferencialQuery, ref bool isPeriodicalQuery, ref bool showInTray) {
            this.rwLocker.EnterWriteLock();
            try {
                DateTime now = DateTime.UtcNow;
                // The times are compared in UTC, matching how they are set here and in
                // proceedServerQuery.
                bool periodicFullQuery = nextFullQueryTime < now;
                bool periodicDifferentialQuery = nextDifferentialQueryTime < now;

                // má se vytvořit dotaz z požadavků uživatelů => nese informaci o době od poslední periodické synchronizace.
                if (this.requestQueue.Count > 0) {
                    isDifferencialQuery = false;
                    isPeriodicalQuery = false;
                    showInTray = true;

                    // Users passed with a null since-time get a full list for them rather than
                    // changes since the last periodic query.
                    this.actualQuery = prepareNewQuery(this.requestQueue, null);
                    // Requesting users are added to managedUsers so later periodic queries include
                    // them while they stay active.
                    updateManagedUsers(this.requestQueue);
                    this.requestQueue.Clear();

                    // má se provést periodická synchronizace (plná nebo rozdílová)
                } else if (periodicDifferentialQuery || periodicFullQuery) {
                    // A full query takes precedence whenever both are due; it also resets the
                    // differential timer below.
                    isDifferencialQuery = !periodicFullQuery;
                    isPeriodicalQuery = true;
                    showInTray = false;

                    HashSet<UserInfo> periodicQueryUsers = getUsersForPeriodicalQuery(isDifferencialQuery);
                    if (periodicQueryUsers.Count > 0) {
                        this.actualQuery = prepareNewQuery(periodicQueryUsers, isDifferencialQuery ? this.lastServerTime : null);
                    } else {
                        // With no managed active users the query covers only the system packages.
                        this.actualQuery = prepareNewQuery(isDifferencialQuery ? this.lastServerTime : null);
                    }

                    if (!isDifferencialQuery) {
                        nextFullQueryTime = now.AddSeconds(fullQueryPeriod);
                        if (Logger.Log.IsDebugEnabled) {
                            Logger.Log.DebugFormat("Příští periodický \"plný\" dotaz na seznam balíčků bude proveden: {0}", nextFullQueryTime.ToLocalTime().ToString());
                        }
                    }

                    // With a 3600 s full period and a 600 s differential period, a full query at
                    // 12:00 schedules the next differential at 12:10 and the next full at 13:00.
                    nextDifferentialQueryTime = now.AddSeconds(differentialQueryPeriod);
                    if (Logger.Log.IsDebugEnabled) {
                        Logger.Log.DebugFormat("Příští periodický \"rozdílový\" dotaz na seznam balíčků bude proveden: {0}", nextDifferentialQueryTime.ToLocalTime().ToString());
                    }
                    // nemá se vykonávat dotaz na seznam balíčků
                } else {
                    this.actualQuery = null;
                }
                return this.actualQuery != null;
            } catch {
                return false;
            } finally {
                this.rwLocker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Vrací seznam uživatelů, vhodný pro periodickou synchronizaci.
        /// </summary>
        /// <param name="isDifferential">True, pokud se jedná o rozdílovou synchronizaci.</param>
        /// <returns>Seznam uživatelů, vhodný pro periodickou synchronizaci.</returns>
        private HashSet<UserInfo> getUsersForPeriodicalQuery(bool isDifferential) {
            HashSet<UserInfo> activeUsers = ClientCache.Instance.GetActiveUsers();

            // Copied into a list because removing from managedUsers while enumerating it would
            // throw.
            List<UserInfo> managedUsersCopy = new List<UserInfo>(managedUsers);
            foreach (UserInfo managedUser in managedUsersCopy) {
                if (!activeUsers.Contains(managedUser)) {
                    managedUsers.Remove(managedUser);
                }
            }

            // Differential queries only drop users who logged off. New active users are added only
            // by a full query or by their own request.
            if (!isDifferential) {
                updateManagedUsers(activeUsers);
            }

            // A copy is returned so the query's user list does not change when managedUsers is
            // modified later.
            return new HashSet<UserInfo>(managedUsers);
        }

        private PackageQuery prepareNewQuery(DateTime? lastServerTime) {
            if (Logger.Log.IsDebugEnabled) {
                Logger.Log.DebugFormat("Připravuji dotaz na balíčky systému. Čas předchozího dotazu: {0}.", lastServerTime.HasValue ? lastServerTime.Value.ToLocalTime().ToString() : "null");
            }

            PackageQuery query = new PackageQuery(ServiceRuntime.Instance.RegistrationId);

            // pokud jdu do cloudu, a nejsem proxy server, tak budu chtít i smazané balíčky.
            if (!ServiceRuntime.IsLocalInstance) {
                query.QueryDeletedDevicePackages = true;

                query.QueryInActiveDevicePackages = true;
                query.IsChildServerAsking = true;
                //je dotaz na fullVersion?
                query.IsFullVersion = ServiceRuntime.Instance.IsFullVersion;
                //akualizovací balíček pro USeven
                Guid? uSevenUpdateId = ServiceRuntime.Instance.USevenUpdateId;
                // The update package id is requested explicitly only when the runtime has one.
                if (uSevenUpdateId != null) {
                    query.QueryPackageIds.Add(uSevenUpdateId.Value);
                }
            }
            // pokud jsem proxy server a žádám o seznam balíčků
            else {
                query.IsChildServerAsking = false;
            }

            // A null since-time means a full list; a value requests changes since that server
            // time.
            query.LastServerTime = lastServerTime;

            return query;
        }

        private PackageQuery prepareNewQuery(HashSet<UserInfo> users, DateTime? lastServerTime) {
            if (Logger.Log.IsDebugEnabled) {
                Logger.Log.DebugFormat("Připravuji dotaz na balíčky uživatelů. Čas předchozího dotazu: {0}, počet uživatelů: {1}.", lastServerTime.HasValue ? lastServerTime.Value.ToLocalTime().ToString() : "null", users.Count);
            }

            PackageQuery query = prepareNewQuery(lastServerTime);
            query.UserList.AddRange(users);

            return query;
        }

        /// <summary>
        /// Updatuje vnitřní kolekci managedUsers.
        /// </summary>
        /// <param name="users">Uživatelé k přidání do kolekce.</param>
        private void updateManagedUsers(HashSet<UserInfo> users) {
            foreach (UserInfo user in users) {
                if (!managedUsers.Contains(user)) {
                    managedUsers.Add(user);
                }
            }
        }

        /// <summary>
        /// Provede daný dotaz na seznam balíčků a zpracuje odpověď.
        /// </summary>
        /// <param name="nextFullQueryTime">Čas příští plné periodické sychnronizace.</param>
        /// <param name="nextDifferentialQueryTime">Čas příští rozdílové periodické sychnronizace.</param>
        private void proceedServerQuery(ref DateTime nextFullQueryTime, ref DateTime nextDifferentialQueryTime, bool isDifferencialQuery, bool isPeriodicalQuery, bool showInTray) {
            this.rwLocker.EnterReadLock();
            List<UserInfo> queryUsers;
            try {
                // The user list is copied under the lock because actualQuery is replaced by the
                // writer in prepareServerQuery.
                queryUsers = new List<UserInfo>(this.actualQuery.UserList);
            } finally {
                this.rwLocker.ExitReadLock();
            }

            // posílá se bublinková hláška ?
            if (!isDifferencialQuery) {
                this.showUserMessage(ServiceEventEnum.ApplicationListRefreshStart, queryUsers, showInTray);
            }

            try {
                ZalleTor.App.Base.Package.Query.PackageResponse response;
                if (PackageQuerySender.ProceedQuery(this.actualQuery, out response)) {
                    // actualQuery is cleared only after processing succeeds; while it is set,
                    // AddRequest does not queue users already in a one-off query.
                    this.proceedResponse(response, isDifferencialQuery, isPeriodicalQuery, queryUsers);

                    if (!isDifferencialQuery) {
                        this.showUserMessage(ServiceEventEnum.ApplicationListRefreshEnd, queryUsers, showInTray);
                    }

                    this.rwLocker.EnterWriteLock();
                    try {
                        this.actualQuery = null;
                    } finally {
                        this.rwLocker.ExitWriteLock();
                    }
                } else {
                    if (!isDifferencialQuery) {
                        this.showUserMessage(ServiceEventEnum.ApplicationListRefreshError, queryUsers, showInTray);

                        // After a failed full query a new full query is retried after the shorter
                        // differential period, e.g. in 600 s instead of 3600 s.
                        nextFullQueryTime = DateTime.UtcNow.AddSeconds(this.differentialQueryPeriod);
                        // MaxValue suppresses differential queries until the retried full query
                        // reschedules them.
                        nextDifferentialQueryTime = DateTime.MaxValue;

                        if (Logger.Log.IsDebugEnabled) {
                            Logger.Log.DebugFormat("Příští periodický \"plný\" dotaz na seznam balíčků bude proveden: {0}", nextFullQueryTime.ToLocalTime().ToString());
                        }
                    }
                }
            } catch {
                if (!isDifferencialQuery) {
                    this.showUserMessage(ServiceEventEnum.ApplicationListRefreshError, queryUsers, showInTray);
                }
                throw;
            }
        }

        private void showUserMessage(ServiceEventEnum type, List<UserInfo> users, bool showInTray) {
            // System-only queries have no users, so no message is logged.
            if (users != null && users.Count > 0) {
                foreach (UserInfo user in users) {
                    ServiceLogCache.Log(user, type, null, showInTray);
                }
            }
        }

        private void proceedResponse(ZalleTor.App.Base.Package.Query.PackageResponse response, bool isDifferencialQuery, bool isPeriodicalQuery, List<UserInfo> queryUsers) {
            if (response != null) {
                if (Logger.Log.IsDebugEnabled) {
                    Logger.Log.DebugFormat("Zahajuji zpracování odpověďi ze serveru. Počet přijatých balíčků: {0}.", response.Packages.Count);
                }

                // pokud dotaz nebyl jednorázový, tak si pamatuje čas z odpovědi (je to nejspolehlivější).
                // Pokud je server offline, tak se tenhle čas neupdatuje.
                if (isPeriodicalQuery) {
                    // Taken from the server's response, so the next differential query uses the
                    // server clock rather than the local clock.
                    this.lastServerTime = response.ServerTime;
                }

                // do packageCache se načtou balíčky, které přišly ze serveru.
                PackageCache.Instance.AddRange(response.Packages.Values);

                // pokud se dotazovalo za uživatele, nutno doplnit informaci o tom, že je uživatel již aktualizován
                if (queryUsers.Count > 0) {
                    if (response.UsersApplicationList == null) {
                        response.UsersApplicationList = new Dictionary<UserInfo, List<Guid>>();
                    }

                    foreach (UserInfo user in queryUsers) {
                        if (!response.UsersApplicationList.ContainsKey(user)) {
                            response.UsersApplicationList.Add(user, new List<Guid>());
                        }
                    }
                }

                // This is the order of the responseWorkerType constructor arguments: the response,
                // then the differential flag.
                object[] paramList = new object[2] { response, isDifferencialQuery };
                PackageResponseWoker responseWorker = Activator.CreateInstance(this.responseWorkerType, paramList) as PackageResponseWoker;
                if (responseWorker != null) {
                    responseWorker.DoProceed();
                } else {
                    // Reached when the created type is not a PackageResponseWoker; the thrown
                    // exception fails the query in the worker loop.
                    throw new NullReferenceException("Chyba při aktivaci PackageResponseWorkeru");
                }

                if (Logger.Log.IsDebugEnabled) {
                    Logger.Log.Debug("Ukončuji zpracování odpověďi.");
                }
            }
        }

        public void Dispose() {
            // Set before Interrupt so the loop exits after the interrupted sleep instead of
            // starting a new iteration.
            isDisposing = true;

            if (workingThread != null) {
                try {
                    workingThread.Interrupt();
                    // The thread gets 500 ms to leave the loop before it is aborted.
                    bool wasStopped = workingThread.Join(500);
                    if (!wasStopped) {
                        if (Logger.Log.IsDebugEnabled) {
                            Logger.Log.Debug("Abortuji pracovní vlákno správce balíčků.");
                        }

                        workingThread.Abort();
                    }
                } catch (Exception ex) {
                    if (Logger.Log.IsDebugEnabled) {
                        Logger.Log.Debug("Chyba ukončování správce balíčků:", ex);
                    }
                }

                workingThread = null;
            }
        }
    }
}
