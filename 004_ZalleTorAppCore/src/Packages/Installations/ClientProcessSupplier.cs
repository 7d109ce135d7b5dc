/*
 * Runs one process under a logged-in user's GUI agent and waits for its result.
 * ExecuteClientProcess stores the process and deadlines in shared fields, then blocks the calling
 * thread, polling every 500 ms through three phases. First a GUI agent of the same user picks it
 * up through GetProcessToRun, then it confirms through CommitPickup, and finally it reports the
 * exit code through SaveProcessResult. Each phase has its own deadline, and the commit and end
 * phases also fail as soon as ClientCache no longer lists the agent. At the end the result goes to
 * the caller's out parameters and the shared fields are reset. All access to the fields goes
 * through one reader-writer lock.
 */
using ZalleTor.App.Core.Clients;
using ZalleTor.App.Base.Package.Query;
using ZalleTor.App.CoreAPI.Packages.Installations;
using System;
using System.Threading;
using ZalleTor.App.Core.Runtime;

namespace ZalleTor.App.Core.Packages.Installations
{
    /// <summary>
    /// The fields describe a single pending process at a time, shared between the blocking
    /// ExecuteClientProcess thread and the GUI agent calls.
    /// </summary>
    internal class ClientProcessSupplier
    {
        /// <summary>
        /// Set only while ExecuteClientProcess runs. GetProcessToRun compares it with the user
        /// behind the calling agent.
        /// </summary>
        private UserInfo executingUser = null;
        /// <summary>
        /// Guid.Empty until an agent picks the process up. After that, only that agent may commit
        /// or save a result.
        /// </summary>
        private Guid executingAppClientId = Guid.Empty;
        private AgentProcess executingProcess = null;
        private int? exitCode = null;
        private string errorMessage = null;
        private bool isWaitingForPickup = false;
        private bool isWaitingForCommit = false;
        /// <summary>
        /// Cleared when the process finishes, fails or times out. Each wait loop watches this flag
        /// to know when to stop.
        /// </summary>
        private volatile bool isProceeding = false;

        /// <summary>
        /// Deadlines in UTC. DateTime.MinValue means not set.
        /// </summary>
        private DateTime lastPossiblePickupTerm = DateTime.MinValue;
        private DateTime lastPossibleCommitTime = DateTime.MinValue;
        private DateTime lastPossibleInstallEndTime = DateTime.MinValue;

        private ReaderWriterLockSlim rwLocker = new ReaderWriterLockSlim();


        /// <summary>
        /// Singleton.
        /// </summary>
        private static ClientProcessSupplier instance = null;

        /// <summary>
        /// Zámek pro singleton.
        /// </summary>
        private static object singletonLock = new object();


        /// <summary>
        /// Instance.
        /// </summary>
        internal static ClientProcessSupplier Instance
        {
            get
            {
                return ClientProcessSupplier.instance;
            }
        }


        /// <summary>
        /// Inicializuje instanci dodavatele instalací pro klienta.
        /// </summary>
        public static void Init()
        {
            lock (singletonLock)
            {
                if (ClientProcessSupplier.instance == null)
                {
                    if (Logger.Log.IsInfoEnabled)
                    {
                        Logger.Log.Info("Inicializuji dodavatele instalací pro GUI.");
                    }

                    ClientProcessSupplier.instance = new ClientProcessSupplier();
                }
            }
        }


        /// <summary>
        /// Zničí instanci daného dodavatele.
        /// </summary>
        public static void Uninit()
        {
            lock (singletonLock)
            {
                if (ClientProcessSupplier.instance != null)
                {
                    if (Logger.Log.IsInfoEnabled)
                    {
                        Logger.Log.Info("Čistím dodavatele instalací pro GUI.");
                    }

                    ClientProcessSupplier.instance = null;
                }
            }
        }


        /// <summary>
        /// Konstruktor.
        /// </summary>
        private ClientProcessSupplier()
        {}


        /// <summary>
        /// Blocks until the process finishes, fails or times out. The result comes only through the
        /// out parameters: exitCode stays null unless the agent reported one, and errorMessage
        /// holds a timeout or disconnect text when a phase fails.
        /// </summary>
        public void ExecuteClientProcess(AgentProcess agentProcess, UserInfo user, out int? exitCode, out string errorMessage)
        {
            if (agentProcess == null)
            {
                throw new ArgumentNullException("agentProcess");
            }
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("ExecuteClientProcess() - Start\tcommand: {0}\tuser: {1}",
                    agentProcess.Command,
                    user);
            }

            this.rwLocker.EnterWriteLock();
            try
            {
                this.executingProcess = agentProcess;
                this.executingUser = user;
                this.exitCode = null;
                this.errorMessage = null;
                this.isWaitingForPickup = true;
                this.isWaitingForCommit = true;
                this.executingAppClientId = Guid.Empty;

                // Example: with ClientMaxPickupTimeout of 30, a start at 12:00:00 gives a pickup
                // deadline of 12:00:30. Because of the 500 ms polling, a missed deadline is
                // noticed up to about half a second late.
                this.lastPossiblePickupTerm = DateTime.UtcNow.AddSeconds(
                    ServiceRuntime.LocalConfiguration.Installations.ClientMaxPickupTimeout);

                // Set last, inside the same write lock, so a GUI agent never sees the process as
                // proceeding before the user, flags and deadline are filled in.
                this.isProceeding = true;
            }
            finally
            {
                this.rwLocker.ExitWriteLock();
            }

            // Čekání na pick-up procesu z UI.
            if (this.waitForPickup())
            {
                // Čekání na commit pick-upu procesu z UI.
                if (this.waitForCommit())
                {
                    // Čekání na konec instalace.
                    this.waitForInstallationEnd();
                }
            }

            // Runs whatever the outcome, copying the result out before clearing the state, so the
            // next call starts from an idle state.
            this.rwLocker.EnterWriteLock();
            try
            {
                exitCode = this.exitCode;
                errorMessage = this.errorMessage;

                this.executingUser = null;
                this.isWaitingForPickup = false;
                this.isWaitingForCommit = false;
                this.executingAppClientId = Guid.Empty;
                this.lastPossibleCommitTime = DateTime.MinValue;
                this.lastPossiblePickupTerm = DateTime.MinValue;
                this.lastPossibleInstallEndTime = DateTime.MinValue;
                this.isProceeding = false;
            }
            finally
            {
                this.rwLocker.ExitWriteLock();
            }

            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("ExecuteClientProcess() - End\tcommand: {0}\tuser: {1}",
                    agentProcess.Command,
                    user);
            }
        }


        /// <summary>
        /// Returns true as soon as either flag is cleared, which normally means GetProcessToRun has
        /// set isWaitingForPickup to false. It returns false only when the pickup deadline passes
        /// while both flags are still set.
        /// </summary>
        private bool waitForPickup()
        {
            bool result;

            while (true)
            {
                this.rwLocker.EnterUpgradeableReadLock();
                try
                {
                    // The flags are read under the upgradeable lock, so GetProcessToRun cannot
                    // pick the process up between this check and the deadline write below.
                    if (this.isProceeding && this.isWaitingForPickup)
                    {
                        if (this.lastPossiblePickupTerm < DateTime.UtcNow)
                        {
                            this.rwLocker.EnterWriteLock();
                            try
                            {
                                this.errorMessage = "Vypršel čas procesu pod uživatelským účtem.";

                                this.isWaitingForPickup = false;
                                this.isProceeding = false;
                                result = false;
                                // Breaking here leaves through both finally blocks, so the write
                                // lock is released before the upgradeable read lock.
                                break;
                            }
                            finally
                            {
                                this.rwLocker.ExitWriteLock();
                            }
                        }
                    }
                    else
                    {
                        result = true;
                        break; // Požadavek vyzvednut.
                    }
                }
                finally
                {
                    this.rwLocker.ExitUpgradeableReadLock();
                }

                try
                {
                    // The sleep runs outside the lock, so the agent calls can get in between
                    // polls. An interrupt only cuts the current wait short, and the loop goes on.
                    Thread.Sleep(500);
                }
                catch (ThreadInterruptedException)
                {}
            }

            return result;
        }


        /// <summary>
        /// Succeeds once CommitPickup clears isWaitingForCommit, or once something else clears
        /// isProceeding. It fails if the picking agent logs out or the commit deadline set at
        /// pickup passes.
        /// </summary>
        private bool waitForCommit()
        {
            bool result;

            while (true)
            {
                this.rwLocker.EnterUpgradeableReadLock();
                try
                {
                    if (this.isProceeding && this.isWaitingForCommit)
                    {
                        // ClientCache takes its own read lock here. An agent that ClientCache
                        // drops after its session timeout counts as disconnected.
                        bool executingClientActive = ClientCache.Instance.IsClientActive(
                            this.executingAppClientId);

                        if (!executingClientActive || this.lastPossibleCommitTime < DateTime.UtcNow)
                        {
                            // Vypršel čas, nebo instalující GUI agent není přihlášen.
                            this.rwLocker.EnterWriteLock();
                            try
                            {
                                // Whether the agent is still active decides the message: an active
                                // agent means the deadline ran out, an inactive one means it
                                // disconnected.
                                this.errorMessage = executingClientActive
                                    ? "Vypršel čas procesu pod uživatelským účtem."
                                    : "Instalující GUI agenta bylo v průběhu procesu odpojeno.";

                                this.executingAppClientId = Guid.Empty;
                                this.isProceeding = false;
                                result = false;
                                break;
                            }
                            finally
                            {
                                this.rwLocker.ExitWriteLock();
                            }
                        }
                    }
                    else
                    {
                        result = true;
                        break; // Požadavek commitován.
                    }
                }
                finally
                {
                    this.rwLocker.ExitUpgradeableReadLock();
                }

                try
                {
                    Thread.Sleep(500);
                }
                catch (ThreadInterruptedException)
                {}
            }

            return result;
        }


        /// <summary>
        /// Waits for SaveProcessResult to clear isProceeding. It fails if the agent disconnects or
        /// the end deadline set in CommitPickup passes. Unlike the two earlier waits, this sleep
        /// has no interrupt handler around it.
        /// </summary>
        private bool waitForInstallationEnd()
        {
            bool result;

            while (true)
            {
                this.rwLocker.EnterUpgradeableReadLock();
                try
                {
                    if (this.isProceeding)
                    {
                        bool executingClientActive = ClientCache.Instance.IsClientActive(
                            this.executingAppClientId);

                        if (!executingClientActive || this.lastPossibleInstallEndTime < DateTime.UtcNow)
                        {
                            string errorMessage = executingClientActive
                                                      ? "Vypršel čas procesu pod uživatelským účtem."
                                                      : "Instalující GUI agenta bylo v průběhu procesu odpojeno.";

                            this.rwLocker.EnterWriteLock();
                            try
                            {
                                this.errorMessage = errorMessage;
                                this.executingAppClientId = Guid.Empty;
                                this.isProceeding = false;
                                result = false;
                                break;
                            }
                            finally
                            {
                                this.rwLocker.ExitWriteLock();
                            }
                        }
                    }
                    else
                    {
                        result = true;
                        break; // Instalace skončila.
                    }
                }
                finally
                {
                    this.rwLocker.ExitUpgradeableReadLock();
                }

                Thread.Sleep(500);
            }

            return result;
        }


        /// <summary>
        /// Called by GUI agents polling for work. GetUserByClientId throws a SecurityException for
        /// an unknown agent before any lock is taken. Only the first agent of the matching user
        /// that calls during the pickup window gets the process; later callers get false.
        /// </summary>
        public bool GetProcessToRun(Guid agentGuiId, out AgentProcess agentProcess)
        {
            bool processFound;

            var user = ClientCache.Instance.GetUserByClientId(agentGuiId);

            this.rwLocker.EnterUpgradeableReadLock();
            try
            {
                // Hledáme právě spouštěný proces.
                if (this.isProceeding && this.isWaitingForPickup && this.executingUser.Equals(user))
                {
                    this.rwLocker.EnterWriteLock();
                    try
                    {
                        processFound = true;

                        agentProcess = this.executingProcess;

                        // Uložíme si aktivního GUI agenta.
                        this.executingAppClientId = agentGuiId;

                        // Zvedl proces.
                        this.isWaitingForPickup = false;

                        // Nastavíme nový termín pro commit pickupu.
                        this.lastPossibleCommitTime = DateTime.UtcNow.AddSeconds(
                            ServiceRuntime.LocalConfiguration.Installations.ClientMaxCommitLag);
                    }
                    finally
                    {
                        this.rwLocker.ExitWriteLock();
                    }
                }
                else
                {
                    agentProcess = null;
                    processFound = false;
                }
            }
            finally
            {
                this.rwLocker.ExitUpgradeableReadLock();
            }

            return processFound;
        }

        /// <summary>
        /// Only the agent that picked the process up may commit, and only once. A second call, a
        /// call from another agent, or a call after the wait has failed throws a TimeoutException.
        /// </summary>
        public void CommitPickup(Guid agentGuiId, Guid agentProcessId)
        {
            // Commit pickup process.
            this.rwLocker.EnterUpgradeableReadLock();
            try
            {
                if (this.isProceeding && this.isWaitingForCommit && this.executingAppClientId == agentGuiId)
                {
                    this.rwLocker.EnterWriteLock();
                    try
                    {
                        this.isWaitingForCommit = false;

                        // Nastavíme nový termín pro dokončení instalace.
                        this.lastPossibleInstallEndTime = DateTime.UtcNow.AddSeconds(
                            this.executingProcess.Timeout + ServiceRuntime.LocalConfiguration.Installations.ClientTimeoutBonus);
                    }
                    finally
                    {
                        this.rwLocker.ExitWriteLock();
                    }
                }
                else
                {
                    throw new System.TimeoutException("Vypršel čas pro potvrzení vyzvednutí procesu.");
                }
            }
            finally
            {
                this.rwLocker.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Clearing isProceeding here ends whichever wait loop is running, and the values saved
        /// here go to the caller of ExecuteClientProcess. A report from any other agent, or one
        /// that arrives after a timeout, throws a TimeoutException and is discarded.
        /// </summary>
        public void SaveProcessResult(Guid agentGuiId, Guid agentProcessId, int? exitCode, string errorMessage)
        {
            this.rwLocker.EnterUpgradeableReadLock();
            try
            {
                if (this.isProceeding && this.executingAppClientId == agentGuiId)
                {
                    this.rwLocker.EnterWriteLock();
                    try
                    {
                        this.exitCode = exitCode;
                        this.errorMessage = errorMessage;

                        this.isProceeding = false;
                    }
                    finally
                    {
                        this.rwLocker.ExitWriteLock();
                    }
                }
                else
                {
                    throw new TimeoutException("Vypršel čas pro dokončení procesu.");
                }
            }
            finally
            {
                this.rwLocker.ExitUpgradeableReadLock();
            }
        }
    }
}
