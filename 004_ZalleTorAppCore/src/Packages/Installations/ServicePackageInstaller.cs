/*
 * Runs package installs and uninstalls one at a time on a single background worker thread that
 * Init creates. InstallPackage and UninstallPackage wrap their arguments in an InstallationRequest
 * and add it to a queue, unless an equal request is already waiting. The worker peeks at the head,
 * passes it through processRequest and dequeues it only once it ends, so a retriable (Ignorable)
 * preparation failure leaves it at the head. processRequest first prepares and checks (package
 * state, logged-on user, dependencies, check script, data on disk), then runs the install or
 * uninstall command under the system or user account. It then writes the outcome to the registry,
 * raises InstallationFinished and sends the result to the server. InstallUpdate skips the queue
 * and runs on the caller's thread; installationLock keeps it from running at the same time as the
 * worker.
 */
namespace ZalleTor.App.Core.Packages.Installations
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using ZalleTor.App.Base.Evidence;
    using ZalleTor.App.Base.Files;
    using ZalleTor.App.Base.Package;
    using ZalleTor.App.Base.Package.Installations;
    using ZalleTor.App.Base.Package.Query;
    using ZalleTor.App.Base.Runtime;
    using ZalleTor.App.Base.Utility;
    using ZalleTor.App.Core.Clients;
    using ZalleTor.App.Core.Files;
    using ZalleTor.App.Core.Files.Storage;
    using ZalleTor.App.Core.IAudit;
    using ZalleTor.App.Core.Packages.Query;
    using ZalleTor.App.Core.Packages.Registry;
    using ZalleTor.App.Core.Runtime;
    using ZalleTor.App.CoreAPI.Packages;
    using ZalleTor.App.CoreAPI.Packages.Installations;
    using System.Diagnostics;
    using ZalleTor.App.CoreAPI.Applications;
    using ZalleTor.App.CoreAPI.Variables;
    using ZalleTor.App.CoreAPI.Log;

    /// <summary>
    /// Poskytuje služby pro instalaci balíčků v rámci jednoho servisu nebo uživatelského procesu.
    /// </summary>
    public class ServicePackageInstaller : AbstractProcessStarter, IDisposable
    {
        /// <summary>
        /// Jméno pracovního vlákna instalátoru.
        /// </summary>
        private const string THREAD_NAME = "ServicePackageInstaller";
        /// <summary>
        /// Uložiště statické instance instálačního servisu.
        /// </summary>
        private static ServicePackageInstaller instance;
        /// <summary>
        /// Zámek při vytvoření singletonu.
        /// </summary>
        private static object singletonLock = new object();
        /// <summary>
        /// Fronta instalačních požadavků (na balíčky).
        /// </summary>
        private Queue<InstallationRequest> requestQueue = new Queue<InstallationRequest>();
        /// <summary>
        /// Instance pracovního vlákna, které provádí rotaci a sledování efektu požadavků instalací.
        /// </summary>
        private Thread workingThread;
        /// <summary>
        /// Používá se při vkládání / uvolnění požadavků v paměti.
        /// </summary>
        private ReaderWriterLockSlim queueLocker = new ReaderWriterLockSlim();
        /// <summary>
        /// Zámek pracovního vlákna, který blokuje současnou instalaci více balíčků.
        /// </summary>
        private object installationLock = new object();
        /// <summary>
        /// Značí že se ukončuje běh služby a bude se uvolňovat instalační služba.
        /// </summary>
        private volatile bool isDisposing;
        /// <summary>
        /// Co nejvíce ukončeno běh instalačního procesu.
        /// </summary>
        private readonly int INSTALLATION_MAX_TIMEOUT = ServiceRuntime.Configuration.Installations.MaxInstallationTimeout;
        /// <summary>
        /// Maximální počet opakování požadavku.
        /// </summary>
        private readonly int REQUEST_MAX_ATTEMPTS_COUNT = ServiceRuntime.Configuration.Installations.RequestMaxAttemptsCount;
        /// <summary>
        /// Identifikátor IAuditu.
        /// </summary>
        private readonly Guid IAUDIT_PACKAGE_ID = ServiceRuntime.Configuration.IAudit.IAuditId;

        /// <summary>
        /// Používá se při vyvolání a provedení požadavku na instalaci.
        /// </summary>
        private InstallationHandler m_InstallationFinished;

        #region Konstruktor / Destruktor

        /// <summary>
        /// Privátní konstruktor, vlastní Init funkce se stará o nastartování pracovního vlákna.
        /// </summary>
        private ServicePackageInstaller()
            : base()
        {
        }

        #endregion Konstruktor / Destruktor

        #region Členské vlastnosti

        /// <summary>
        /// Vrací singleton instance služby.
        /// </summary>
        public static ServicePackageInstaller Instance
        {
            // Null until Init runs and null again after Uninit, so callers must check the value
            // before using it.
            get { return instance; }
        }

        #endregion Členské vlastnosti

        #region Init / Uninit

        /// <summary>
        /// Vytvoří služby a odstartuje pracovní vlákna.
        /// </summary>
        public static void Init()
        {
            // The lock gives concurrent Init and Uninit calls a consistent view of the instance. A
            // second Init while an instance exists does nothing, so each instance starts exactly
            // one worker thread.
            lock (singletonLock)
            {
                if (instance == null)
                {
                    if (Logger.Log.IsInfoEnabled)
                    {
                        Logger.Log.Info("Startuji instalátor.");
                    }
                    // The private constructor only runs the field initializers. These read the
                    // maximum timeout, the attempt limit and the IAudit id from
                    // ServiceRuntime.Configuration, so that configuration must be available before
                    // Init.
                    instance = new ServicePackageInstaller();
                    // The thread is stored on the instance before Start so that Dispose can
                    // interrupt, join or abort it. run keeps looping until Dispose sets
                    // isDisposing.
                    ThreadStart ts = new ThreadStart(instance.run);
                    instance.workingThread = new Thread(ts);
                    instance.workingThread.Start();
                }
            }
        }

        /// <summary>
        /// Ukončí instalační služby.
        /// </summary>
        public static void Uninit()
        {
            lock (singletonLock)
            {
                if (instance != null)
                {
                    if (Logger.Log.IsInfoEnabled)
                    {
                        Logger.Log.Info("Zastavuji instalátor.");
                    }
                    // Dispose stops the worker, waiting up to 500 ms before aborting it. Requests
                    // still queued remain in the discarded instance and are not run.
                    instance.Dispose();
                }
                // Cleared even when it was already null, so a later Init builds a fresh instance
                // with an empty queue and a new worker.
                instance = null;
            }
        }

        #endregion Init / Uninit

        #region Metody pro zadání Instalace / Odinstalace

        /// <summary>
        /// Zadá na instalaci balíček.
        /// </summary>
        /// <param name="packageId"> DefaultVersionUID/VersionUID instalovaného balíčku. </param>
        /// <param name="user"> Uživatel, pod kterým má instalace proběhnout. </param>
        /// <param name="operationType"> Identifikace typu operace v rámci evidence instalací</param>
        internal void InstallPackage(Guid packageId, UserInfo user, UserInfo submitter, InstallRecordOperationEnum operationType, bool refreshPackageState)
        {
            // Requests for the configured IAudit package are flagged. They skip the check script,
            // and a completed install of them calls sendIAuditResult before the registry is
            // updated.
            bool isIAudit = (IAUDIT_PACKAGE_ID == packageId);
            InstallationRequest request = new InstallationRequest(packageId, user, submitter, operationType, false, false, refreshPackageState, false, isIAudit);
            // The request is only queued, so this call returns before anything is installed. An
            // equal request already waiting makes the call a no-op.
            this.enqueueRequest(request);
        }

        /// <summary>
        /// Zadá na odinstalaci balíček.
        /// </summary>
        /// <param name="packageId"> VersionUID odinstalovaného balíčku. </param>
        /// <param name="user"> Uživatel, pod kterým má odinstalace proběhnout. </param>
        /// <param name="operationType"> Identifikace typu operace v rámci evidence instalací</param>
        internal void UninstallPackage(Guid packageId, UserInfo user, UserInfo submitter, InstallRecordOperationEnum operationType, bool deleteData)
        {
            bool isIAudit = (IAUDIT_PACKAGE_ID == packageId);
            // deleteData travels with the request. After a completed uninstall,
            // processNormalRequest consults DeleteAfterUninstall together with the version's
            // ClearAfterInstall flag.
            InstallationRequest request = new InstallationRequest(packageId, user, submitter, operationType, true, deleteData, false, false, isIAudit);
            this.enqueueRequest(request);
        }

        /// <summary>
        /// Automaticky provádí aktualizaci balíčku služby.
        /// </summary>
        public void InstallUpdate(Guid updatePackageId)
        {
            // An update runs as the system user, and the system user also counts as the submitter;
            // the operation type is Unknown.
            InstallationRequest request = new InstallationRequest(updatePackageId, UserInfo.System, UserInfo.System, InstallRecordOperationEnum.Unknown, false, false, false, true, false);
            // Called directly on the caller's thread, not through the queue, so it blocks until
            // the update command exits. It also waits on installationLock while the worker is busy
            // with a request. For updates, processRequest raises no finished event, sends no
            // server result and rethrows unexpected exceptions to this caller.
            this.processRequest(request);
        }

        #endregion Metody pro zadání Instalace / Odinstalace

        #region Události služby

        /// <summary>
        /// Používá se pro provedení požadavku na instalaci.
        /// </summary>
        internal event InstallationHandler InstallationFinished
        {
            // Handlers run synchronously on the thread that processes the request while
            // installationLock is held, and only for install requests. Dispose removes all
            // handlers at once.
            add { this.m_InstallationFinished += value; }
            remove { this.m_InstallationFinished -= value; }
        }

        #endregion Události služby

        /// <summary>
        /// Provádí rotaci a sledování efektu požadavků na instalace.
        /// Hlavní metoda pracovního vlákna služby.
        /// </summary>
        private void run()
        {
            try
            {
                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.Debug("Startuji pracovní vlákno instalátoru.");
                }

                while (!this.isDisposing)
                {
                    // Records a last-run time for this thread on every loop pass, including idle
                    // passes and passes spent waiting for the server.
                    ServiceInfoUtility.RefreshThreadLastRun(ServicePackageInstaller.THREAD_NAME);

                    try
                    {
                        // Nothing is taken from the queue until the service is registered and
                        // connected. A failed reconnect waits 3333 ms and loops again, so queued
                        // requests wait while the server is unreachable.
                        if (!ServiceRuntime.IsRegistered || !ServiceRuntime.IsConnected)
                        {
                            if (!ServiceRuntime.Instance.Registrator.TryReconnectToServer(false))
                            {
                                Thread.Sleep(3333);
                                continue;
                            }
                        }

                        InstallationRequest request = null;
                        // The request is only peeked here. It stays at the head while it runs, so
                        // GetCurrentState lists it and a duplicate submitted meanwhile is rejected
                        // by enqueueRequest.
                        this.queueLocker.EnterWriteLock();
                        try
                        {
                            if (this.requestQueue.Count > 0)
                            {
                                request = this.requestQueue.Peek();
                            }
                        }

                        finally
                        {
                            this.queueLocker.ExitWriteLock();
                        }
                        if (request != null)
                        {
                            try
                            {
                                // For queued requests, processRequest handles most failures
                                // itself. Only InstallationPrepareException, thread interruption
                                // and abort escape from it.
                                this.processRequest(request);
                            }
                            catch (InstallationPrepareException ex)
                            {
                                // An Ignorable exception means the attempt limit has not yet been
                                // passed, because prepareProcessRequest turns the last one into
                                // Fatal. continue skips the Dequeue, so the same request is peeked
                                // again on the next pass without the 100 ms idle sleep.
                                if (ex.Type == InstallationPrepareException.TypeEnum.Ignorable)
                                {
                                    continue;
                                }
                            }
                            // Reached after success, after a failure processRequest swallowed, or
                            // after a Superable or Fatal preparation failure. This is the only
                            // place items are removed, so the head is still the request just
                            // processed.
                            this.queueLocker.EnterWriteLock();
                            try
                            {
                                this.requestQueue.Dequeue();
                            }
                            finally
                            {
                                this.queueLocker.ExitWriteLock();
                            }
                        }
                        else
                        {
                            // Idle polling interval used while the queue is empty.
                            Thread.Sleep(100);
                        }
                    }

                    #region Catches

                    catch (ThreadInterruptedException)
                    {
                    }
                    catch (ThreadAbortException)
                    {
                        // Abort is passed to the outer handler, which logs it and lets the thread
                        // end.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is recorded for this thread and reported, and the
                        // loop continues. If it came after the Peek, the request was not dequeued
                        // and is attempted again.
                        ServiceInfoUtility.SetThreadLastException(ServicePackageInstaller.THREAD_NAME, ex);
                        ExceptionHandler.HandleUnhandledException(ex, "Zachycena chyba při zpracování požadavku na instalaci balíčku.");
                    }

                    #endregion Catches
                }
                // Reached once isDisposing is set and the current pass ends. An interrupt from
                // Dispose cuts a Sleep short through the empty ThreadInterruptedException handler,
                // so the flag is seen quickly.
                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.Debug("Ukončuji pracovní vlákno instalátoru.");
                }
            }
            catch (ThreadAbortException)
            {
                // The abort comes from Dispose when the thread does not finish within 500 ms of
                // the interrupt.
                if (Logger.Log.IsDebugEnabled)
                {
                    Logger.Log.Debug("Pracovní vlákno instalátoru bylo ukončeno.");
                }
            }
        }

        /// <summary>
        /// Vloží požadavek na instalaci do fronty.
        /// </summary>
        /// <param name="request"> Požadavek na instalaci. </param>
        private void enqueueRequest(InstallationRequest request)
        {
            // Only one thread at a time can hold the upgradeable read lock, so two concurrent
            // enqueues cannot both pass the duplicate check. GetCurrentState readers can still run
            // until the write lock is taken.
            this.queueLocker.EnterUpgradeableReadLock();
            try
            {
                // Duplicates are judged by InstallationRequest.Equals against every queued item,
                // including the request currently running at the head. A duplicate is dropped
                // without any message.
                if (!this.contains(request))
                {
                    this.queueLocker.EnterWriteLock();
                    try
                    {
                        this.requestQueue.Enqueue(request);
                    }
                    finally
                    {
                        this.queueLocker.ExitWriteLock();
                    }
                }
            }
            finally
            {
                this.queueLocker.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Provede instalační nebo odinstalační požadavek.
        /// </summary>
        /// <param name="request"> Požadavek na instalaci. </param>
        private void processRequest(InstallationRequest request)
        {
            // Makes queued requests and InstallUpdate calls from other threads take turns, so this
            // instance runs at most one installation command at a time.
            lock (this.installationLock)
            {
                // logStart sits outside the inner try, so an exception from it bypasses all the
                // handlers below.
                this.logStart(request);
                try
                {
                    // Created before preparation so that preparation failures can record their
                    // error on it and send it.
                    InstallationResult installResult = new InstallationResult(request.PackageId, request.User, request.IsUninstall, request.OperationType);
                    ActualPackageState packageState = null;
                    bool restartRequired = false;
                    try
                    {
                        // packageState is handed down by reference as an out argument. Whatever
                        // prepareForInstallation assigned before throwing is therefore still
                        // visible to the AllreadyInstalledException handler below.
                        this.prepareProcessRequest(request, out packageState, installResult);
                        ServiceInstallerState.LogActualState(InstallRequestProgressEnum.Running);
                        if (!request.IsUpdate)
                        {
                            this.processNormalRequest(request, installResult, packageState);
                        }
                        else
                        {
                            // Updates skip processNormalRequest: the registry is not changed and
                            // no data is deleted; only the version's install command is run.
                            this.processUpdateRequest(packageState.Package.ActualVersion);
                        }
                    }
                    catch (AllreadyInstalledException)
                    {
                        // runCheckScript throws this when the check script reports the package as
                        // already installed. The package is recorded as Installed and the request
                        // counts as complete without the install command being run.
                        Registrykeeper.Instance.SetPackageState(packageState, request.User, RegistryItemStateEnum.Installed);
                        installResult.SetIsComlete();
                    }
                    // Update results are never raised as an event or sent to the server.
                    if (!request.IsUpdate)
                    {
                        this.onInstallationFinished(request, packageState, installResult.Completed);
                        this.SendInstallResult(installResult);
                    }
                    // RestartRequired is read from the version only for a completed request; a
                    // failed request always logs false.
                    restartRequired = installResult.Completed ? packageState.Package.ActualVersion.RestartRequired : false;
                    logEnd(request, installResult, restartRequired);
                }
                #region Catches

                catch (InstallationPrepareException ex)
                {
                    // Ignorable failures are logged as a repeat and all others as an error. Both
                    // are rethrown to run, which decides from the type whether to dequeue.
                    if (ex.Type == InstallationPrepareException.TypeEnum.Ignorable)
                    {
                        logRepeat(request, ex);
                    }
                    else
                    {
                        logError(request, ex);
                    }
                    throw;
                }
                catch (ThreadInterruptedException)
                {
                    throw;
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Unexpected exceptions are logged against the request. For a queued request
                    // they are reported and swallowed, so run dequeues it; an update rethrows to
                    // the InstallUpdate caller. On this path no registry failure state and no
                    // server result are written.
                    ServiceLogCache.Log(request, ex.Message, ServiceEventEnum.UnhandledException, false, false);
                    if (!request.IsUpdate)
                    {
                        ExceptionHandler.HandleUnhandledException(ex, string.Format("Během požadavku {1} balíčku ID: {0}, byla zachycena výjimka:", request.PackageId, request.RequestDescription));
                    }
                    else
                    {
                        throw;
                    }
                }

                #endregion Catches

                finally
                {
                    if (Logger.Log.IsInfoEnabled)
                    {
                        Logger.Log.InfoFormat("Ukončuji zpracování {0} balíčku ID: {1}", request.RequestDescription, request.PackageId);
                    }
                }
            }
        }

        /// <summary>
        /// Připraví požadavek a provádí kontrolu, před samotnou instalací.
        /// </summary>
        /// <param name="request">Požadavek na instalaci.</param>
        /// <param name="actualPackageState">Vrací načtené informace o instalačním balíčku nebo null pokud nelze získat data balíčku.</param>
        /// <param name="installResult">Vrací objekt pro předání informací o průběhu a výsledku požadavku na instalaci/odinstalaci.</param>
        private void prepareProcessRequest(InstallationRequest request, out ActualPackageState actualPackageState, InstallationResult installResult)
        {
            // Assigned first so the out parameter has a value even when preparation throws before
            // loading any state. registryFailed and onInstallationFinished may then receive null.
            actualPackageState = null;
            try
            {
                ServiceInstallerState.LogActualState(InstallRequestProgressEnum.Start);
                if (!request.IsUninstall) // Instalace
                {
                    this.prepareForInstallation(request, out actualPackageState, installResult);
                }
                else // Odinstalace
                {
                    prepareForUninstallation(request, out actualPackageState, installResult);
                }
            }
            catch (InstallationPrepareException ex)
            {
                // The attempt counter lives on the request object, which stays at the queue head
                // between retries, so attempts add up across passes of run.
                if (ex.Type == InstallationPrepareException.TypeEnum.Ignorable)
                {
                    // Example with REQUEST_MAX_ATTEMPTS_COUNT = 3: the first three Ignorable
                    // failures are retried, and the fourth is converted to Fatal with
                    // AttemptsCountExpired.
                    if ((++request.AttemptsCount) <= REQUEST_MAX_ATTEMPTS_COUNT)
                    {
                        // Below the limit nothing is reported and no result is sent; the exception
                        // is rethrown as Ignorable and run retries.
                        ServiceInstallerState.LogActualState(InstallRequestProgressEnum.PreparationRepeat);
                    }
                    else
                    {
                        string description = string.Format("Vypršel počet pokusů opakování {1}.\nDůvod posledního pokusu o opakování: \"{0}\".", ex.Message, request.RequestDescription);
                        installResult.SetError(description, InstallExitCodeEnum.AttemptsCountExpired);
                        // Changing the type makes processRequest log an error instead of a repeat,
                        // and it lets run dequeue the request.
                        ex.Type = InstallationPrepareException.TypeEnum.Fatal;
                    }
                }
                else
                {
                    // Superable and Fatal failures both get the PrepareError exit code here,
                    // whatever the actual cause was.
                    string description = string.Format("{1} byla předčasně ukončena.\nDůvod ukončení: \"{0}\".", ex.Message, request.RequestDescription);
                    if (Logger.Log.IsWarnEnabled)
                    {
                        Logger.Log.WarnFormat(description);
                    }
                    installResult.SetError(description, InstallExitCodeEnum.PrepareError);
                }
                // Each queued request that will not be retried ends here. Fatal failures mark the
                // registry failed with the exception's ErrorType, while Superable failures leave
                // the registry untouched. Both kinds raise the finished event with false and send
                // the result.
                if ((ex.Type != InstallationPrepareException.TypeEnum.Ignorable) && !request.IsUpdate)
                {
                    if (ex.Type == InstallationPrepareException.TypeEnum.Fatal)
                    {
                        registryFailed(request, actualPackageState, ex.ErrorType);
                    }
                    this.onInstallationFinished(request, actualPackageState, false);
                    this.SendInstallResult(installResult);
                }
                // Rethrown in every case with the possibly changed Type, so processRequest and run
                // act on the final classification.
                throw ex;
            }
        }

        #region Versiones requestů

        /// <summary>
        /// Runs the command only when the version reports work to do (IsInstallable for installs,
        /// IsUninstallable for uninstalls). Otherwise the request counts as complete, as for a
        /// version whose data preparePackageData has already put in place.
        /// </summary>
        private bool processNormalRequest(InstallationRequest request, InstallationResult installResult, ActualPackageState actualPackageState)
        {
            bool needInstallation = request.IsUninstall ? actualPackageState.Package.IsUninstallable : actualPackageState.Package.IsInstallable;

            if (needInstallation)
            {
                this.processInstallation(request, actualPackageState.Package, installResult);
            }
            else
            {
                installResult.SetIsComlete();
            }

            // Registry and data changes happen only after a completed command or a completed
            // no-op.
            if (installResult.Completed)
            {
                if (request.IsUninstall)
                {
                    // An uninstall removes the registry entry. Data is deleted only when the
                    // request asks for it and ClearAfterInstall has not already removed it after
                    // installation.
                    Registrykeeper.Instance.RemovePackage(actualPackageState.PackageId, request.User);
                    if (request.DeleteAfterUninstall && (actualPackageState.Package.ActualVersion.ClearAfterInstall == false))
                    {
                        deletePackageData(request, actualPackageState);
                    }
                }
                else
                {
                    // For the IAudit package, the audit is processed from its destination path
                    // before the Installed state is written.
                    if (request.IsIAudit)
                    {
                        sendIAuditResult(actualPackageState);
                    }
                    Registrykeeper.Instance.SetPackageState(actualPackageState, request.User, RegistryItemStateEnum.Installed);
                    // Data is removed right after install when the version asks for it.
                    // deletePackageData skips network installations.
                    if (actualPackageState.Package.ActualVersion.ClearAfterInstall == true) // Smaže se, pokud je to tak požadováno
                    {
                        deletePackageData(request, actualPackageState);
                    }
                }
            }
            else if (!request.IsUpdate)
            {
                // A command that ran but did not complete maps to ProcessExecutionFailed.
                // registryFailed turns that into InstallationFailed or UninstallationFailed.
                registryFailed(request, actualPackageState, InstallationErrorEnum.ProcessExecutionFailed);
            }

            return installResult.Completed;
        }

        #endregion

        /// <summary>
        /// Combines the installer's progress snapshot with a copy of the queued requests; the head
        /// of the queue is the request in progress. The read lock keeps enqueues and dequeues out
        /// while the copy is made.
        /// </summary>
        internal InstallQueueInfo GetCurrentState()
        {
            InstallQueueInfo data = ServiceInstallerState.Instance.GetCurrentState();

            try
            {
                queueLocker.EnterReadLock();
                data.Requests.AddRange(requestQueue);
            }
            finally
            {
                queueLocker.ExitReadLock();
            }
            return data;
        }

        #region Zápisy do registru

        /// <summary>
        /// Provede zápis skutečnosti, že instalace/odinstalace skočila chybou.
        /// </summary>
        /// <param name="request">Požadavek na instalaci.</param>
        /// <param name="actualPackageState">Aktuální stav balíčku.</param>
        /// <param name="errorType">Typ chyby, která je zapisována do historie.</param>
        private static void registryFailed(InstallationRequest request, ActualPackageState actualPackageState, InstallationErrorEnum errorType)
        {
            // Uninstall failures always become UninstallationFailed, whatever the error type. For
            // installs only DependecyError is told apart; for example, a Fatal CheckScriptError
            // install is recorded as InstallationFailed.
            if (request.IsUninstall)
            {
                Registrykeeper.Instance.SetPackageState(actualPackageState, request.User, RegistryItemStateEnum.UninstallationFailed);
            }
            else
            {
                switch (errorType)
                {
                    case InstallationErrorEnum.DependecyError:
                        Registrykeeper.Instance.SetPackageState(actualPackageState, request.User, RegistryItemStateEnum.DependencyFailed);
                        break;
                    default:
                        Registrykeeper.Instance.SetPackageState(actualPackageState, request.User, RegistryItemStateEnum.InstallationFailed);
                        break;
                }
            }
        }

        #endregion Zápisy do registru

        #region Logování

        /// <summary>
        /// Zaloguje informaci o výsledku požadavku.
        /// </summary>
        /// <param name="request">Požadavek na instalaci.</param>
        /// <param name="installResult">Výsledek instalace.</param>
        /// <param name="restartRequired">Zda je po instalaci vyžadován restart.</param>
        private static void logEnd(InstallationRequest request, InstallationResult installResult, bool restartRequired)
        {
            // Resets the progress that GetCurrentState reports before logging the outcome.
            ServiceInstallerState.LogActualState(InstallRequestProgressEnum.None);
            if (installResult.Completed)
            {
                if (request.IsUninstall)
                {
                    ServiceLogCache.Log(request, ServiceEventEnum.UnInstallationEnd, true, false);
                }
                else
                {
                    ServiceLogCache.Log(request, ServiceEventEnum.InstallationEnd, true, restartRequired);
                }
            }
            else
            {
                string description;
                // The recorded error text is preferred. Without it the raw exit code is logged, so
                // a command that exited with 5 and left no error text is logged with the quoted
                // value 5.
                if (!string.IsNullOrEmpty(installResult.ErrorDescription))
                {
                    description = installResult.ErrorDescription;
                }
                else
                {
                    description = string.Format("Návratová hodnota je: \"{0}\".", installResult.ExitCode);
                }
                if (request.IsUninstall)
                {
                    ServiceLogCache.Log(request, description, ServiceEventEnum.UnInstallationFailed, true, false);
                }
                else
                {
                    ServiceLogCache.Log(request, description, ServiceEventEnum.InstallationFailed, true, false);
                }
            }
        }

        /// <summary>
        /// Zaloguje informaci o chybné instalaci.
        /// </summary>
        /// <param name="request">Požadavek na instalaci.</param>
        /// <param name="ex">Exception, který znemožnil zpracování instalace.</param>
        private static void logError(InstallationRequest request, InstallationPrepareException ex)
        {
            // Used for Superable and Fatal preparation failures. Progress is reset because the
            // request ends here, unlike logRepeat, which leaves progress as it is.
            ServiceInstallerState.LogActualState(InstallRequestProgressEnum.None);
            if (Logger.Log.IsWarnEnabled)
            {
                Logger.Log.WarnFormat("Předčasně ukončuji {2} balíčku ID: {0}, z důvodu: \"{1}\"", request.PackageId, ex.Message, request.RequestDescription);
            }
            if (request.IsUninstall)
            {
                ServiceLogCache.Log(request, ex.Message, ServiceEventEnum.UnInstallationError, true, false);
            }
            else
            {
                ServiceLogCache.Log(request, ex.Message, ServiceEventEnum.InstallationError, true, false);
            }
        }


        /// <summary>
        /// Logs a retriable preparation failure. The request stays queued, so the progress state is
        /// not reset and the service log entry is written with false flags.
        /// </summary>
        private static void logRepeat(InstallationRequest request, InstallationPrepareException ex)
        {
            if (Logger.Log.IsInfoEnabled)
            {
                Logger.Log.InfoFormat("{2} balíčku ID: {0} bude opakována, z důvodu: \"{1}\"", request.PackageId, ex.Message, request.RequestDescription);
            }
            if (request.IsUninstall)
            {
                ServiceLogCache.Log(request, ex.Message, ServiceEventEnum.UnInstallationRepeat, false, false);
            }
            else
            {
                ServiceLogCache.Log(request, ex.Message, ServiceEventEnum.InstallationRepeat, false, false);
            }
        }

        /// <summary>
        /// Zaloguje informaci o zahájení instalace.
        /// </summary>
        /// <param name="request">Požadavek na instalaci.</param>
        private void logStart(InstallationRequest request)
        {
            // Starts the progress record for this request; the later steps update it through
            // LogActualState.
            ServiceInstallerState.StartLogActualState(request);
            if (Logger.Log.IsInfoEnabled)
            {
                Logger.Log.InfoFormat("Zahajuji zpracování {0} balíčku ID: {1}", request.RequestDescription, request.PackageId);
            }

            if (request.IsUninstall)
            {
                ServiceLogCache.Log(request, ServiceEventEnum.UnInstallationStart, true, false);
            }
            else
            {
                ServiceLogCache.Log(request, ServiceEventEnum.InstallationStart, true, false);
            }
        }

        #endregion Logování

        #region Příprava na instalaci

        /// <summary>
        /// Připraví balíček na instalaci.
        /// </summary>
        /// <param name="request">Požadavek na instalaci.</param>
        /// <param name="actualPackageState">Vrací načtené informace o instalačním balíčku.</param>
        /// <param name="installResult">Do objektu výsledku instalace vrací výstupní návratové hodnoty aplikace nainstalovatelných v rámci daného příkazu.</param>
        private void prepareForInstallation(InstallationRequest request, out ActualPackageState actualPackageState, InstallationResult installResult)
        {
            if (Logger.Log.IsInfoEnabled)
            {
                Logger.Log.Info("Zahajuji přípravu na instalaci balíčku ID: " + request.PackageId);
            }

            // These requests always ask the server. If the query fails, an Ignorable exception is
            // thrown and the request is retried.
            if (request.RefreshPackageState) // Načte se nejnovější verze balíčku.
            {
                actualPackageState = refreshPackageState(request);
            }
            else
            {
                // All other requests use PackageCache. A null result falls through to the Fatal
                // DefinitionError below.
                actualPackageState = PackageCache.Instance.GetById(request.PackageId); // Ostatní požadavky se zpracovávají dle dat, které má služba.
            }
            // Old files are removed before the completeness and user checks. A request that later
            // fails preparation may therefore already have removed files of a previous structure.
            if (!request.IsUpdate && actualPackageState != null)
            {
                removeOldPackageFiles(request, actualPackageState);
            }
            if (actualPackageState != null && actualPackageState.IsComplete)
            {
                // The accepted install exit codes are copied onto the result;
                // prepareForUninstallation copies the uninstall set instead.
                installResult.RequiredExitcodes = actualPackageState.Package.ActualVersion.ExitCodesInstallInt;
                // Must run before preparePackageData: for user-account packages it stores the
                // user's ClientVariables on the request, and getDestinationPath needs them to
                // expand the destination path.
                this.testIsUserActive(request, actualPackageState);
                ServiceInstallerState.LogActualState(InstallRequestProgressEnum.PreparationDependencies);
                // If dependencies or the check script fail, an exception is thrown here, so no
                // data is prepared for that package.
                testDependencies(request, actualPackageState);
                ServiceInstallerState.LogActualState(InstallRequestProgressEnum.PreparationCheckScript);
                runCheckScript(request, actualPackageState.Package);
                try
                {
                    ServiceInstallerState.LogActualState(InstallRequestProgressEnum.PreparationPreparePackageData);
                    preparePackageData(request, actualPackageState, installResult);
                }
                catch (UnknownSecurityTokenException ex)
                {
                    // A lost server session is Superable: the request ends without the registry
                    // being marked failed, and the result is still sent.
                    throw new InstallationPrepareException("Během přípravy instalačních dat došlo k vypršnení session mezi službou a serverem.", InstallationErrorEnum.ServerSessionError, ex, InstallationPrepareException.TypeEnum.Superable);
                }
                catch (Files.Storage.StorageException ex)
                {
                    if (Logger.Log.IsWarnEnabled)
                    {
                        Logger.Log.WarnFormat("Byla zachycena chyba přípravy instalačních dat: \"{0}\".", ex.Message);
                    }
                    string message;
                    InstallationErrorEnum errorType;
                    InstallationPrepareException.TypeEnum ipeType;
                    switch (ex.Reason)
                    {
                        case Files.Storage.StorageExceptionTypeEnum.DefinitionNotFits:
                        case Files.Storage.StorageExceptionTypeEnum.FilesNotFit:
                            // When the stored definition or files do not match, the state is
                            // refreshed from the server. If a complete state with a different
                            // structure comes back (old files removed), the request ends as
                            // Superable; otherwise it is Fatal. Both cases use the FilesNotFit
                            // error type.
                            if (this.refreshPackageState(actualPackageState, request.User))
                            {
                                message = string.Format("Při přípravě na instalaci aplikace došlo k aktualizaci instalačních dat.");
                                ipeType = InstallationPrepareException.TypeEnum.Superable;
                            }
                            else
                            {
                                message = string.Format("Není možné instalovat aplikaci, při přípravě instalačních dat došlo k chybě: \"{0}\".", ex.Message);
                                ipeType = InstallationPrepareException.TypeEnum.Fatal;
                            }
                            errorType = InstallationErrorEnum.FilesNotFit;
                            break;
                        // Every other storage reason is Fatal, with its own error type; reasons
                        // not listed get PrepareException.
                        case Files.Storage.StorageExceptionTypeEnum.StorageSpaceError:
                            message = string.Format("Není možné instalovat aplikaci, při přípravě instalačních dat došlo k chybě: \"{0}\".", ex.Message);
                            errorType = InstallationErrorEnum.StorageSpaceError;
                            ipeType = InstallationPrepareException.TypeEnum.Fatal;
                            break;
                        case Files.Storage.StorageExceptionTypeEnum.DefinitionError:
                            message = string.Format("Není možné instalovat aplikaci, při přípravě instalačních dat došlo k chybě: \"{0}\".", ex.Message);
                            errorType = InstallationErrorEnum.DefinitionError;
                            ipeType = InstallationPrepareException.TypeEnum.Fatal;
                            break;
                        default:
                            message = string.Format("Není možné instalovat aplikaci, při přípravě instalačních dat došlo k chybě: \"{0}\".", ex.Message);
                            errorType = InstallationErrorEnum.PrepareException;
                            ipeType = InstallationPrepareException.TypeEnum.Fatal;
                            break;
                    }
                    throw new InstallationPrepareException(message, errorType, ipeType);
                }
            }
            else
            {
                // Covers both a missing state and a state whose definition is incomplete.
                throw new InstallationPrepareException("Není možné instalovat aplikaci, není k dispozici kompletní definice instalačních dat.", InstallationErrorEnum.DefinitionError, InstallationPrepareException.TypeEnum.Fatal);
            }

            if (Logger.Log.IsInfoEnabled)
            {
                Logger.Log.Info("Ukončuji přípravu na instalaci balíčku ID: " + request.PackageId);
            }
        }

        /// <summary>
        /// Připraví balíček na odinstalaci.
        /// </summary>
        /// <param name="request">Požadavek na instalaci.</param>
        /// <param name="actualPackageState">Vrací načtené informace o instalačním balíčku.</param>
        /// <param name="installResult">Do objektu výsledku instalace vrací výstupní návratové hodnoty aplikace nainstalovatelných v rámci daného příkazu.</param>
        private void prepareForUninstallation(InstallationRequest request, out ActualPackageState actualPackageState, InstallationResult installResult)
        {
            if (Logger.Log.IsInfoEnabled)
            {
                Logger.Log.Info("Zahajuji přípravu na odinstalaci balíčku ID: " + request.PackageId);
            }

            // Uninstalls use the state stored in the registry for this user, not the cache or the
            // server. The installed version therefore supplies the uninstall command and its exit
            // codes.
            RegistryItem item = Registry.Registrykeeper.Instance.GetPackageRegistryItem(request.PackageId, request.User);
            if (item != null && item.PackageState != null && item.PackageState.IsComplete)
            {
                actualPackageState = item.PackageState;
                installResult.RequiredExitcodes = actualPackageState.Package.ActualVersion.ExitCodesUninstallInt;
                // Only the user check is done. Dependencies, the check script and data preparation
                // apply to installs only.
                this.testIsUserActive(request, actualPackageState);
            }
            else
            {
                throw new InstallationPrepareException("Není možné odinstalovat aplikaci, chybí potřebná definice.", InstallationErrorEnum.DefinitionError, InstallationPrepareException.TypeEnum.Fatal);
            }

            if (Logger.Log.IsInfoEnabled)
            {
                Logger.Log.Info("Ukončuji přípravu na odinstalaci balíčku ID: " + request.PackageId);
            }
        }

        /// <summary>
        /// Metoda se volá po dokončení instalace/odinstalace, aby se informovaly iAgenti a vyvolají se eventy komponent služby.
        /// </summary>
        /// <param name="request">Požadavek na instalaci.</param>
        /// <param name="packageState">Aktuální stav balíčku.</param>
        /// <param name="installed">Výsledek instalace/odinstalace balíčku.</param>
        private void onInstallationFinished(InstallationRequest request, ActualPackageState packageState, Boolean installed)
        {
            // Only install requests raise the event, whether they succeeded or failed.
            // packageState may be null when preparation failed before loading it, and the event
            // then carries a null package.
            if (request != null && !request.IsUninstall && this.m_InstallationFinished != null)
            {
                Base.Package.Package package = packageState == null ? null : packageState.Package;
                InstallationEventArgs args = new InstallationEventArgs(request.PackageId, package, request.User, installed);
                this.m_InstallationFinished(this, args);
            }
        }

        #endregion Příprava na instalaci

        #region Statické metody

        /// <summary>
        /// Obnoví stav balíčku.
        /// </summary>
        /// <param name="request">Požadavek na instalaci.</param>
        /// <returns>Vrací aktuální stav balíčku načtený ze serveru.</returns>
        private static ActualPackageState refreshPackageState(InstallationRequest request)
        {
            bool result;
            ActualPackageState packageState;
            try
            {
                // A false return and a null state both count as failure. A successful state is
                // added to PackageCache so that later cache reads see it.
                if (PackageQuerySender.ProceedQuery(request.PackageId, null, 30, out packageState)
                    && packageState != null)
                {
                    PackageCache.Instance.Add(packageState);
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            catch (ObsoleteStructureException)
            {
                // An ObsoleteStructureException is treated like any other failed query.
                packageState = null;
                result = false;
            }

            if (!result)
            {
                // Ignorable, so run retries the request until REQUEST_MAX_ATTEMPTS_COUNT is
                // exceeded.
                throw new InstallationPrepareException("Nepodařilo se stahnout aktální verzi balíčku ze serveru.", InstallationErrorEnum.InstallationDataError, InstallationPrepareException.TypeEnum.Ignorable);
            }
            return packageState;
        }

        /// <summary>
        /// Spustí a vyhodnotí kontrolní skript.
        /// </summary>
        /// <param name="request">Požadavek na instalaci.</param>
        /// <param name="package">Objekt balíčku.</param>
        private void runCheckScript(InstallationRequest request, Base.Package.Package package)
        {
            // Kontrolní skript se pouští jen u požadavků na instalaci a uživatelských instalačních balíčků.
            if (!request.IsUninstall && !request.IsIAudit && !request.IsUpdate && package.HasCheckScript)
            {
                // If ScriptCache cannot provide the script file for this package id, MD5 and file
                // name, installation continues without the check.
                if (ServiceRuntime.ScriptCache.CheckFileForPackage(package.Id, package.CheckScriptMd5, package.CheckScriptFileName))
                {
                    string path = ServiceRuntime.ScriptCache.GetPackageFilePath(package.Id, package.CheckScriptFileName);
                    if (PathUtility.ContainesSeparator(path))
                    {
                        // Wrapped in double quotes when ContainesSeparator returns true, so the
                        // path reaches the process as one command.
                        path = "\"" + path + "\"";
                    }

                    if (!string.IsNullOrEmpty(path))
                    {
                        // Runs with Constants.CHECKSCRIPT_TIMEOUT and no destination path, under
                        // the same account type the package installs with.
                        AgentProcess agentProcess = new AgentProcess(Guid.NewGuid(), package.Id, Constants.CHECKSCRIPT_TIMEOUT, path, null, true);
                        Int32? exitCode;
                        string errorDescription;
                        switch (package.AccountType)
                        {
                            case AccountTypeEnum.System:
                                startProcess(agentProcess, out exitCode, out errorDescription);
                                break;
                            case AccountTypeEnum.User:
                                ClientProcessSupplier.Instance.ExecuteClientProcess(agentProcess, request.User, out exitCode, out errorDescription);
                                break;
                            default:
                                throw new NotImplementedException(string.Format("Typ instalace \"{0}\" není podporován.", package.AccountType));
                        }
                        // CHECKSCRIPT_EXITCODE_CONTINUE lets installation proceed.
                        // CHECKSCRIPT_EXITCODE_INSTALLED ends it as already installed, and
                        // processRequest records Installed. Any other code is a Fatal
                        // CheckScriptError.
                        if (exitCode.HasValue)
                        {
                            if (exitCode.Value == Constants.CHECKSCRIPT_EXITCODE_CONTINUE)
                            {
                                if (Logger.Log.IsDebugEnabled)
                                {
                                    Logger.Log.DebugFormat("Kontrolního skript balíčku {0} skončil s výsledkem \"{1}\", pokračuji v instalaci.", package, exitCode);
                                }
                                return;
                            }
                            else if (exitCode == Constants.CHECKSCRIPT_EXITCODE_INSTALLED)
                            {
                                if (Logger.Log.IsDebugEnabled)
                                {
                                    Logger.Log.DebugFormat("Kontrolního skript balíčku {0} skončil s výsledkem \"{1}\", balíček je již nainstalován.", package, exitCode);
                                }
                                throw new AllreadyInstalledException();
                            }
                            else
                            {
                                throw new InstallationPrepareException("Aplikaci nelze nainstalovat - nebyly splněny požadavky kontrolního skriptu.",
                                   InstallationErrorEnum.CheckScriptError, InstallationPrepareException.TypeEnum.Fatal);
                            }
                        }
                        else
                        {
                            // A null exit code means the script could not be run; this does not
                            // stop the installation.
                            if (Logger.Log.IsInfoEnabled)
                            {
                                Logger.Log.InfoFormat("Nepodařilo se spustit kontrolní skript pro balíček: {0}. Pokračuji v instalaci.", package);
                            }
                            return;
                        }
                    }
                }
                else
                {
                    if (Logger.Log.IsInfoEnabled)
                    {
                        Logger.Log.InfoFormat("Nepodařilo se připravit kontrolní skript pro balíček: {0}. Pokračuji v instalaci.", package);
                    }
                }
            }
        }

        /// <summary>
        /// Metoda ověřuje, že jsou splněny závislosti mezi balíčky.
        /// </summary>
        /// <param name="request">Požadavek na instalaci.</param>
        /// <param name="packageState">Stav testovaného balíčku.</param>
        private static void testDependencies(InstallationRequest request, ActualPackageState packageState)
        {
            // Packages without dependencies skip the registry lookup. Unmet dependencies are Fatal
            // DependecyError, which registryFailed records as DependencyFailed.
            if (packageState.Package.PackageDependencies.Count > 0
                && !Registrykeeper.Instance.MeetsRequiresDependencies(packageState.Package, request.User))
            {
                throw new InstallationPrepareException("Není možné nainstalovat aplikaci. Nejsou splněny závislosti balíčku.",
                    InstallationErrorEnum.DependecyError, InstallationPrepareException.TypeEnum.Fatal);
            }
        }

        /// <summary>
        /// Odstraní staré soubory balíčku.
        /// </summary>
        /// <param name="request">Požadavek na instalaci.</param>
        /// <param name="actualPackageState">Stav balíčku.</param>
        private static void removeOldPackageFiles(InstallationRequest request, ActualPackageState actualPackageState)
        {
            // Compares the registry's installed state for this user with the state about to be
            // installed. Files are removed only when both exist, the installed state is complete
            // and the two install structures are not Equal.
            ActualPackageState installedState = Registrykeeper.Instance.GetInstalledPackageState(actualPackageState.PackageId, request.User);
            if (installedState != null && installedState.IsComplete && !installedState.InstallStructure.Equals(actualPackageState.InstallStructure))
            {
                PackageManager.RemoveOldPackageFiles(installedState, actualPackageState, request.User);
            }
        }

        /// <summary>
        /// Připraví data balíčku na disk (rozbalí balíček).
        /// </summary>
        /// <param name="request">Požadavek na instalaci.</param>
        /// <param name="packageState">Stav balíčku.</param>
        /// <param name="installResult">Výsledek instalace.</param>
        private static void preparePackageData(InstallationRequest request, ActualPackageState packageState, InstallationResult installResult)
        {
            PackageVersion version = packageState.Package.ActualVersion;
            InstallStructure structure = packageState.InstallStructure;
            // An incomplete structure is not an error here: nothing is prepared and only a debug
            // message is written.
            if (structure.IsComplete)
            {
                if (version.IsNetworkInstallation)
                {
                    // Network installations are not copied locally. Their data must already be
                    // reachable; otherwise the request ends as a Superable NetworkDataError.
                    InstallStructureTester tester = new InstallStructureTester(structure);
                    if (!tester.TestNetworkInstallData())
                    {
                        throw new InstallationPrepareException("Není možné nainstalovat aplikaci. Data pro síťovou instalaci nejsou připravena.",
                            InstallationErrorEnum.NetworkDataError, InstallationPrepareException.TypeEnum.Superable);
                    }
                }
                else
                {
                    // Local data is prepared at the destination path, which for user-account
                    // packages is expanded with the user's variables.
                    string destPath = getDestinationPath(request, packageState);
                    StorageRequest storageRequest = new StorageRequest(structure, destPath, request.User, request.IsUpdate);
                    if (!Storagekeeper.Instance.PrepareData(storageRequest))
                    {
                        throw new InstallationPrepareException("Není možné nainstalovat aplikaci. Nepodařilo se připravit data pro instalaci.",
                            InstallationErrorEnum.PrepareException, InstallationPrepareException.TypeEnum.Fatal);
                    }

                    // A version with data but no install step is complete once its data is in
                    // place, and processNormalRequest then runs no command.
                    if (!version.IsInstallable)
                    {
                        installResult.SetIsComlete();
                    }
                }
            }
            else if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("Struktura instalačních dat balíčku ID: \"{0}\" je prázdná.", version.PackageId);
            }
        }

        /// <summary>
        /// Odstraní data balíčku.
        /// </summary>
        /// <param name="request">Požadavek na instalaci.</param>
        /// <param name="packageState">Stav balíčku.</param>
        private static void deletePackageData(InstallationRequest request, ActualPackageState packageState)
        {
            PackageVersion version = packageState.Package.ActualVersion;
            InstallStructure structure = packageState.InstallStructure;
            // Network installations have no local copy, so nothing is deleted for them.
            if (!version.IsNetworkInstallation)
            {
                string destPath = getDestinationPath(request, packageState);
                StorageRequest storageRequest = new StorageRequest(structure, destPath, request.User, request.IsUpdate);
                Storagekeeper.Instance.DeleteData(storageRequest);
            }
        }

        #endregion Statické metody

        #region Metody pro kontrolovat uživatele

        /// <summary>
        /// Ověří, zda je uživatel aktivní.
        /// </summary>
        /// <param name="request">Požadavek na instalaci.</param>
        /// <param name="packageState">Stav balíčku.</param>
        private void testIsUserActive(InstallationRequest request, ActualPackageState packageState)
        {
            // Applies only to user-account packages requested for a real user; system-account
            // packages and requests for UserInfo.System pass without any check.
            if (packageState.Package.AccountType == AccountTypeEnum.User && request.User != UserInfo.System)
            {
                // When local data will be prepared, the destination path needs the user's
                // ClientVariables, so they must be available; otherwise only activity is checked.
                // Either failure is an Ignorable UserNotLogged and is retried.
                if (packageState.InstallStructure.IsComplete && !packageState.Package.ActualVersion.IsNetworkInstallation)
                {
                    ClientVariables variables;
                    if (ClientCache.Instance.GetClientVariables(request.User, out variables))
                    {
                        request.ClientVariables = variables;
                    }
                    else
                    {
                        throw new InstallationPrepareException("Uživatel pod jehož účtem má být operace provedena není přihlášen.",
                            InstallationErrorEnum.UserNotLogged, InstallationPrepareException.TypeEnum.Ignorable);
                    }
                }
                else if (!ClientCache.Instance.IsUserActive(request.User))
                {
                    throw new InstallationPrepareException("Uživatel pod jehož účtem má být operace provedena není přihlášen.",
                        InstallationErrorEnum.UserNotLogged, InstallationPrepareException.TypeEnum.Ignorable);
                }
            }
        }

        #endregion Metody pro kontrolovat uživatele

        #region Spuštění instalace

        /// <summary>
        /// Spustí instalaci balíčku.
        /// </summary>
        /// <param name="request">Požadavek na instalaci.</param>
        /// <param name="package">Balíček, který je instalován / odinstalován.</param>
        /// <param name="installResult">Data výsledku instalace.</param>
        private bool processInstallation(InstallationRequest request, Base.Package.Package package, InstallationResult installResult)
        {
            if (Logger.Log.IsInfoEnabled)
            {
                Logger.Log.InfoFormat("Zahajuji {2} balíčku {0}, pro uživatele {1}.", package, request.User, request.RequestDescription);
            }
            // Zajistí spuštění do definovaného timeoutu. Maximálně ovšem do INSTALLATION_MAX_TIMEOUT.
            int installTimeout = package.ActualVersion.InstallTimeout;
            // With INSTALLATION_MAX_TIMEOUT at 3600, for example, a version timeout of 0 or of
            // 7200 becomes 3600, while 600 stays 600.
            if (installTimeout <= 0 || installTimeout > INSTALLATION_MAX_TIMEOUT)
            {
                installTimeout = INSTALLATION_MAX_TIMEOUT;
            }
            string command = request.IsUninstall ? package.ActualVersion.UninstallCommand : package.ActualVersion.InstallCommand;
            // The command's default-path variable is resolved against ServiceRuntime's
            // DefaultStoragePath.
            command = PathUtility.ReplaceDefaultPathVariable(command, ServiceRuntime.Instance.DefaultStoragePath);

            // Uses the clamped timeout, the version's destination path and its SilentInstall flag.
            AgentProcess agentProcess = new AgentProcess(Guid.NewGuid(), package.Id, installTimeout, command,
                package.ActualVersion.DestinationPath, package.ActualVersion.SilentInstall);

            // The account type decides which account runs the process. Unknown types throw
            // NotImplementedException, which processRequest catches as an unexpected exception.
            switch (package.AccountType)
            {
                case AccountTypeEnum.System:
                    this.installBySystem(request, agentProcess, package.ModeSystem, package.ModeUser, installResult);
                    break;
                case AccountTypeEnum.User:
                    this.installByUser(request, agentProcess, package.ModeSystem, package.ModeUser, request.User, installResult);
                    break;
                default:
                    throw new NotImplementedException(string.Format("Typ instalace \"{0}\" není podporován.", package.AccountType));
            }

            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("Ukončuji {3} balíčku {0}, pro uživatele {1}, s výsledkem: {2}.", package, request.User, installResult.Completed, request.RequestDescription);
                if (!installResult.Completed)
                {
                    Logger.Log.Debug("\tBěhem instalace došlo k chybě: " + installResult.ErrorDescription);
                }
            }

            return installResult.Completed;
        }

        /// <summary>
        /// Provede instalaci/odinstalaci pod systémovým účtem.
        /// </summary>
        /// <param name="request">Požadavek na instalaci.</param>
        /// <param name="agentProcess">Informace o procesu a způsobu jeho spuštění.</param>
        /// <param name="systemMode">Identifikace způsobu instalace balíčku v závislosti na přihlášení uživatele.</param>
        /// <param name="userMode">Identifikace způsobu instalace balíčku v závislosti na přihlášení uživatele.</param>
        /// <param name="installResult">Do objektu výsledku instalace vrací výstupní návratové hodnoty aplikace nainstalovatelných v rámci daného příkazu.</param>
        private void installBySystem(InstallationRequest request, AgentProcess agentProcess, InstallModeSystemEnum systemMode, InstallModeUserEnum userMode, InstallationResult installResult)
        {
            // System-account uninstalls always run, regardless of install modes or logged-on
            // users.
            if (request.IsUninstall)
            {
                this.startInstallation(agentProcess, UserInfo.System, installResult);
            }
            else // Pokud balíček není instalován nebo je nainstalován
            {
                // A system mode other than Never runs at once. With only a user mode set, some
                // user must be logged on. With both modes at Never, NeverInstall is recorded and
                // nothing runs.
                if (systemMode != InstallModeSystemEnum.Never) // Pod systémem je asoň jednou definováno instalaj
                {
                    this.startInstallation(agentProcess, UserInfo.System, installResult);
                }
                else if (userMode != InstallModeUserEnum.Never) // Je pouze pro přihlášeného uživatele, provede se jen když je nějaký uživatel aktivní na tomto počitači
                {
                    if (ClientCache.Instance.IsAnyUserActive())
                    {
                        this.startInstallation(agentProcess, UserInfo.System, installResult);
                    }
                    else
                    {
                        installResult.SetError("Žádný uživatel není přihlášen, instalace nemůže být dokončena.", InstallExitCodeEnum.NoUserLogged);
                    }
                }
                else // Zásady instalace balíčku používají definici "Nikdy neinstalovat", tedy instalace není možná
                {
                    installResult.SetError("Typ instalace je \"Nikdy neinstalovat\".", InstallExitCodeEnum.NeverInstall);
                }
            }
        }

        /// <summary>
        /// Provede instalaci/odinstalaci pod uživatelským účtem.
        /// </summary>
        /// <param name="request">Požadavek na instalaci.</param>
        /// <param name="agentProcess">Informace o procesu a způsobu jeho spuštění.</param>
        /// <param name="systemMode">Identifikace způsobu instalace balíčku v závislosti na přihlášení uživatele.</param>
        /// <param name="userMode">Identifikace způsobu instalace balíčku v závislosti na přihlášení uživatele.</param>
        /// <param name="user">Uživatel, v jehož kontextu se bude procždet instalace, odinstalace.</param>
        /// <param name="installResult">Do objektu výsledku instalace vrací výstupní návratové hodnoty aplikace nainstalovatelných v rámci daného příkazu.</param>
        private void installByUser(InstallationRequest request, AgentProcess agentProcess, InstallModeSystemEnum systemMode, InstallModeUserEnum userMode, UserInfo user, InstallationResult installResult)
        {
            // User-account uninstalls need the requesting user to be active, whatever the modes
            // are.
            if (request.IsUninstall) // Provádí se odinstalace
            {
                if (ClientCache.Instance.IsUserActive(user)) // Odinstalace, bude provedena jen pokud je uživatel aktivní
                {
                    this.startInstallation(agentProcess, request.User, installResult);
                }
                else
                {
                    installResult.SetError(string.Format("Uživatel \"{0}\" není přihlášen, odinstalace nemůže být dokončena.", user.Name), InstallExitCodeEnum.UserIsNotLogged);
                }
            }
            else // Pokud balíček není instalován nebo je instalován
            {
                // The install runs when either mode is not Never and the user is active. For
                // example, a system mode of Never with a user mode set and the user logged off
                // gives UserIsNotLogged.
                if (systemMode != InstallModeSystemEnum.Never || userMode != InstallModeUserEnum.Never) // Pod uživatelem je aspoň jednou definováno instalaj
                {
                    if (ClientCache.Instance.IsUserActive(user)) // Instalace, bude provedena jen pokud je uživatel aktivní
                    {
                        this.startInstallation(agentProcess, request.User, installResult);
                    }
                    else
                    {
                        installResult.SetError(string.Format("Uživatel \"{0}\" není přihlášen, instalace nemůže být dokončena.", user.Name), InstallExitCodeEnum.UserIsNotLogged);
                    }
                }
                else // Zásady instalace balíčku používají definici "Nikdy neinstalovat", tedy instalace není možná
                {
                    installResult.SetError("Typ instalace je \"Nikdy neinstalovat\".", InstallExitCodeEnum.NeverInstall);
                }
            }
        }

        /// <summary>
        /// Spustí instalaci.
        /// </summary>
        /// <param name="agentProcess">Informace o procesu a způsobu jeho spuštění.</param>
        /// <param name="user">Uživatel, v jehož kontextu se bude procždet instalace, odinstalace.</param>
        /// <param name="installResult">Do objektu výsledku instalace vrací výstupní návratové hodnoty aplikace nainstalovatelných v rámci daného příkazu.</param>
        private void startInstallation(AgentProcess agentProcess, UserInfo user, InstallationResult installResult)
        {
            Int32? exitCode;
            string errorDescription;
            // UserInfo.System runs through the inherited startProcess; any other user runs through
            // ClientProcessSupplier.
            if (user == UserInfo.System)
            {
                startProcess(agentProcess, out exitCode, out errorDescription);
            }
            else
            {
                ClientProcessSupplier.Instance.ExecuteClientProcess(agentProcess, user, out exitCode, out errorDescription);
            }
            // A null exit code means the process could not be run, and its error description is
            // recorded as ProcessExecutionError. A real exit code is stored unchanged and later
            // compared with RequiredExitcodes on the result.
            if (exitCode.HasValue)
            {
                installResult.ExitCode = exitCode.Value;
            }
            else
            {
                installResult.SetError(errorDescription, InstallExitCodeEnum.ProcessExecutionError);
            }
        }

        #region Aktualizace

        /// <summary>
        /// Aktualizace balíčku služby.
        /// </summary>
        /// <param name="updatePackageVersion">Verze balíčku služby pro aktualizaci.</param>
        private void processUpdateRequest(PackageVersion updatePackageVersion)
        {
            // Uses the version's install command and destination path directly, without replacing
            // path variables and without the version's timeout.
            string updateCommand = updatePackageVersion.InstallCommand;
            string updateDestinationPath = updatePackageVersion.DestinationPath;

            if (Logger.Log.IsDebugEnabled)
            {
                Logger.Log.DebugFormat("Zahajuji aktualizaci agenta spuštěním příkazu: \"{0}\".", updateCommand);
            }

            // The downloaded update program is started directly; on Unix, Mono sets its execute
            // bit for this attribute.
            string updateProgram = PathUtility.RemoveQuotes(updateCommand);
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                System.IO.File.SetAttributes(updateProgram, System.IO.File.GetAttributes(updateProgram) | (System.IO.FileAttributes)unchecked((int)0x80000000));

            Process updateProcess = ProcessUtility.StartProcess(updateCommand, updateDestinationPath, false, false, true, true);

            try
            {
                // Waits up to Int32.MaxValue milliseconds, about 24.8 days.
                updateProcess.WaitForExit(Int32.MaxValue);
                // An exit code outside the version's install exit codes throws, and processRequest
                // rethrows that to the InstallUpdate caller.
                if (!updatePackageVersion.ExitCodesInstallInt.Contains(updateProcess.ExitCode))
                {
                    throw new System.Exception(string.Format("Aktualizace agenta skončila s výsledkem: \"{0}\".", updateProcess.ExitCode));
                }
            }
            catch (ThreadInterruptedException)
            {
            }
            catch (ThreadAbortException)
            {
            }
        }

        #endregion Aktualizace

        #endregion Spuštění instalace

        #region Odeslání výsledku instalace na server

        /// <summary>
        /// Odešle informaci o výsledku instalace na server.
        /// </summary>
        /// <param name="installResult">výled instalace</param>
        public void SendInstallResult(InstallationResult installResult)
        {
            if (installResult != null)
            {
                // A result whose exit code equals EmptyResult is turned into an explicit error
                // before it is sent.
                if (installResult.ExitCode == (int)InstallExitCodeEnum.EmptyResult)
                {
                    installResult.SetError("Prázdný výsledek instalace.", InstallExitCodeEnum.EmptyResult);
                }

                try
                {
                    // Send failures are only logged at debug level; the result is not sent again.
                    PackageProvider.GetInstance().SaveInstallResult(installResult);
                }
                catch (Exception ex)
                {
                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.Debug("Chyba při odesílání výsledku instalace:", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Odešle informaci o IAudit na server.
        /// </summary>
        private void sendIAuditResult(ActualPackageState packageState)
        {
            string destinationPath = packageState.Package.ActualVersion.DestinationPath;
            // The audit is processed for this computer from the IAudit version's destination path,
            // with all path variables resolved.
            string computerName = Base.Registration.ComputerInfoUtility.GetComputerName();

            destinationPath = PathUtility.ReplaceAllPathVariables(destinationPath, ServiceRuntime.Instance.DefaultStoragePath);

            IAuditJob.ProcessAudit(computerName, destinationPath);
        }

        #endregion Odeslání výsledku instalace na server

        /// <summary>
        /// Testuje požadavek, zda se již nenachází ve frontě.
        /// </summary>
        /// <param name="request">Požadavek na instalaci.</param>
        private Boolean contains(InstallationRequest request)
        {
            // Linear scan over the queue. Callers must hold queueLocker, as enqueueRequest does
            // through its upgradeable read lock.
            foreach (InstallationRequest req in this.requestQueue)
            {
                if (req.Equals(request))
                {
                    return true;
                }
            }

            return false;
        }

        protected override void killProcessTree(Process process)
        {
            ProcessUtility.KillProcessTree(process);
        }

        private static string getDestinationPath(InstallationRequest request, ActualPackageState packageState)
        {
            // User-account packages for a real user get their destination expanded with the
            // request.ClientVariables that testIsUserActive set; all others use the path as
            // stored.
            if (packageState.Package.AccountType == AccountTypeEnum.User && request.User != UserInfo.System)
            {
                return ClientVariables.ReplaceVariables(packageState.Package.ActualVersion.DestinationPath, request.ClientVariables);
            }
            return packageState.Package.ActualVersion.DestinationPath;
        }

        /// <summary>
        /// Obnoví expirovaný stav balíčku.
        /// </summary>
        /// <param name="expiredPackageState">Expirovaný stav balíčku.</param>
        /// <returns>Vrací true pokud se stav aktualizoval.</returns>
        private bool refreshPackageState(ActualPackageState expiredPackageState, UserInfo user)
        {
            // Its only caller passes the state prepareForInstallation has already checked for
            // null.
            if (expiredPackageState == null)
            {
                throw new ArgumentNullException("expiredPackageState");
            }
            bool result;
            ActualPackageState actualPackageState;
            if (PackageManager.RefreshPackageState(expiredPackageState, out actualPackageState))
            {
                // True only when the refreshed state is complete and its install structure differs
                // from the expired one. A refresh that succeeds but returns an equal structure
                // gives false, so prepareForInstallation reports Fatal.
                result = actualPackageState.IsComplete && !actualPackageState.InstallStructure.Equals(expiredPackageState.InstallStructure);
                if (result)
                {
                    // Files of the old structure are removed for this user before the caller ends
                    // the request as Superable.
                    PackageManager.RemoveOldPackageFiles(expiredPackageState, actualPackageState, user);
                }
            }
            else
            {
                result = false;
            }
            return result;
        }

        #region IDisposable members

        /// <summary>
        /// Metoda pro korektní ukončení běhu závislých objektů služby.
        /// </summary>
        public void Dispose()
        {
            // Set first so run stops after its current pass.
            this.isDisposing = true;

            if (this.m_InstallationFinished != null)
            {
                // Drops every handler, so once this line has run no finished event reaches earlier
                // subscribers.
                this.m_InstallationFinished = null;
            }

            if (this.workingThread != null)
            {
                try
                {
                    // Interrupt wakes the worker from a Sleep or other blocking wait. Join then
                    // gives it 500 ms to leave the loop before Abort is used.
                    this.workingThread.Interrupt();
                    if (!this.workingThread.Join(500))
                    {
                        if (Logger.Log.IsDebugEnabled)
                        {
                            Logger.Log.Debug("Abortuji pracovní vlákno instalátoru.");
                        }
                        this.workingThread.Abort();
                    }
                }
                catch (Exception ex)
                {
                    if (Logger.Log.IsDebugEnabled)
                    {
                        Logger.Log.Debug("Chyba při ukončování instalátoru:", ex);
                    }
                }
                this.workingThread = null;
            }
        }

        #endregion IDisposable members
    }
}
