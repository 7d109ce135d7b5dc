/*
 * Runs as a scheduled job that polls the agent service and keeps the client GUI in step with it.
 * Each run pings the service. A null reply, a transport exception or the DisconnectedFromService
 * state leads to AgentGuiRuntime.TryReconnect. A good reply instead updates the connection state,
 * refreshes the package cache, turns queued service events into tray notices or GUI log entries,
 * and reports install progress. The static Disabled flag suspends runs, and the static
 * BlockShutDown flag shows whether an install request is Running. Progress notices are throttled
 * by an instance timestamp and a configurable period.
 */
using System;
using System.Configuration;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.ServiceModel;
using System.Security;
using System.IO;
using System.Collections.Generic;
using log4net;
using ZalleTor.App.Base.Scheduler;
using ZalleTor.App.CoreAPI;
using ZalleTor.App.CoreAPI.Applications;
using ZalleTor.App.CoreAPI.Packages;
using ZalleTor.App.CoreAPI.Log;
using ZalleTor.App.Client.Runtime.Log;
using ZalleTor.App.Client.Packages;
using ZalleTor.App.Client.Service;

namespace ZalleTor.App.Client.Runtime
{
	#region Class: PingJob
	internal class PingJob: IScheduleJob
    {
        /// <summary>
        /// -1 marks a value not read yet. On first use the getter replaces it with the configured
        /// value or the fallback.
        /// </summary>
        private int displayProgressPeriod = -1;
        private int DisplayProgressPeriod
        {
            get 
            {
                if (displayProgressPeriod == -1)
                {
                    try
                    {
                        // A missing key gives Parse a null, which throws, and so does non-numeric
                        // text. Both cases land in the catch below and fall back to 5 seconds. A
                        // configured -1 equals the unread marker, so it is parsed again on every
                        // read.
                        displayProgressPeriod = Int32.Parse(ConfigurationManager.AppSettings["DisplayProgressPeriod"]);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log.Error("Chyba načítání periody zobrazení průběhu z konfigurace!", ex);
                        displayProgressPeriod = 5;
                    }
                }
                return displayProgressPeriod; 
            }
        }

        /// <summary>
        /// Checked at the start of Run. While it is true, each scheduled run returns without
        /// contacting the service.
        /// </summary>
        private static bool disabled;
        public static bool Disabled
        {
            get { return disabled; }
            set { disabled = value; }
        }

        /// <summary>
        /// Set true only when a queue poll reports Running, and recomputed on every
        /// poll. The null-reply and DisconnectedFromService paths clear it before reconnecting. The exception
        /// paths reconnect without touching it, so it keeps its last value.
        /// </summary>
        private static bool blockShutDown;
        public static bool BlockShutDown
        {
            get { return blockShutDown; }
            set { blockShutDown = value; }
        }

        #region Implementation of IScheduleJob

        public bool RunAtStart
        {
            get { return false; }
        }

        /// <summary>
        /// Follows the same lazy pattern as displayProgressPeriod. The value stays -1 until first
        /// read, then becomes the PingJobPeriod setting, or 1 second if that setting is missing or
        /// not an integer.
        /// </summary>
        private int period = -1;
        public int PeriodInSeconds
        {
            get
            {
                if (period == -1)
                {
                    try
                    {
                        period = Int32.Parse(ConfigurationManager.AppSettings["PingJobPeriod"]);
                    } 
                    catch (Exception ex)
                    {
                        Logger.Log.Error("Chyba načítání periody z konfigurace!", ex);
                        period = 1;
                    }
                }
                return period;
            }
        }

        public string Description
        {
            get { return "Ping na službu agenta"; }
        }

        public void Run()
        {
            // The check sits before the try block, so a disabled job neither pings nor reconnects.
            if (disabled)
            {
                return;
            }

            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("Posílám ping");
                }
                // A null result is handled like a lost connection in the else branch below.
                // Exceptions thrown by this call go to the catch clauses.
                ServiceInfo info = ServiceProvider.Ping();
                if (info != null)
                {
                    // In DisconnectedFromService state a successful ping only triggers a reconnect. State, package
                    // list, log and progress are refreshed on the next run.
                    if (AgentGuiRuntime.Instance.ConnectionState == ConnectionStateEnum.DisconnectedFromService)
                    {
                        // Řídící služba byla asi restartována (nebo už byla sama připravená)
                        BlockShutDown = false;
                        AgentGuiRuntime.Instance.TryReconnect();
                    }
                    else
                    {
                        // A good reply maps to Connected only when the service reports
                        // IsFullyConnected. Otherwise the service is reachable but not connected
                        // to its server, which is recorded as ServiceDisconnectedFromServer.
                        ConnectionStateEnum currentState = info.IsFullyConnected ? ConnectionStateEnum.Connected : ConnectionStateEnum.ServiceDisconnectedFromServer;
                        // The property is written only when the state changes, so repeated polls
                        // with the same state leave it untouched.
                        if (currentState != AgentGuiRuntime.Instance.ConnectionState)
                        {
                            AgentGuiRuntime.Instance.ConnectionState = currentState;
                        }

                        // Aktualizace seznamu softwaru
                        PackageCache.Instance.TryRefresh(false);

                        // Fetches the service events queued for the user. A null or empty list
                        // means there is nothing new, and processing is skipped.
                        List<ServiceLogCacheItem> guiLog = ServiceProvider.GetUserLogList();
                        if (guiLog != null && guiLog.Count > 0)
                        {
                            processServiceLog(guiLog);
                        }

                        // Try print status of current installation.
                        possibleShowCurrentRequestProgress();
                    }
                }
                else
                {
                    // Výsledek je null
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PingJob() nemám stav služby, provádím reconnect");
                    }
                    // With no service reply, BlockShutDown is kept false. A later successful queue
                    // poll can set it again.
                    BlockShutDown = false;
                    AgentGuiRuntime.Instance.TryReconnect();
                }
            }
            catch (SecurityException)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PingJob() SecurityException, provádím reconnect");
                }
                // Security, remoting, WCF communication and socket failures all take the same
                // path: a debug log line, then TryReconnect.
                AgentGuiRuntime.Instance.TryReconnect();
            }
            catch (RemotingException)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PingJob() RemotingException, provádím reconnect");
                }
                AgentGuiRuntime.Instance.TryReconnect();
            }
            catch (CommunicationException)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PingJob() CommunicationException, provádím reconnect");
                }
                // This clause also catches the WCF subclasses of CommunicationException, so any of
                // them reconnects here instead of reaching the generic handler.
                AgentGuiRuntime.Instance.TryReconnect();
            }
            catch (SocketException)
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug("PingJob() SocketException, provádím reconnect");
                }
                AgentGuiRuntime.Instance.TryReconnect();
            }
            catch (IOException ex) 
            {
                // An IOException counts as a lost connection only when it wraps a SocketException.
                // Any other IOException goes to ExceptionHandler like an unexpected error, without
                // a reconnect.
                if (ex.InnerException is SocketException)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PingJob() SocketException, provádím reconnect");
                    }
                    AgentGuiRuntime.Instance.TryReconnect();
                }
                else
                {
                    ExceptionHandler.HandleException(ex, "Chyba při pingu služby agenta.", log);
                }
            }
            catch (Exception ex)
            {
                // Catches everything the clauses above do not. It comes last so the specific
                // clauses take precedence, and it does not attempt a reconnect.
                ExceptionHandler.HandleException(ex, "Chyba při pingu služby agenta.", log);
            }
        }

        /// <summary>
        /// Try print status of current installation.
        /// </summary>
        private void possibleShowCurrentRequestProgress()
        {
            try
            {
                // The queue is queried on every run, regardless of the display throttle, so
                // BlockShutDown stays current even when no notice is shown.
                InstallQueueInfo queueInfo = ServiceProvider.GetInstallQueueInfo();
                // A null queue info clears the flag, so shutdown is blocked only while a request
                // is in the Running state.
                BlockShutDown = queueInfo != null && queueInfo.CurrentState == InstallRequestProgressEnum.Running;

                // Three conditions must hold: queue info exists, a request is active, and
                // DisplayProgressPeriod seconds have passed since the last notice. Example with a
                // period of 5: after a notice at 10:00:00, a run at 10:00:03 is skipped because
                // 10:00:05 is not earlier than it, and a run at 10:00:06 shows the notice.
                if (queueInfo != null && queueInfo.CurrentRequest != null && lastDisplayProgressTime.AddSeconds(DisplayProgressPeriod) < DateTime.Now)
                {
                    // The timestamp is set before the state switch. A run in a state the switch
                    // ignores, or a download with zero total size, therefore still uses up the
                    // period.
                    lastDisplayProgressTime = DateTime.Now;

                    // Display only install/unnistall progress, because it is not dispayed elsewhere else.
                    String packageName;
                    if (queueInfo.CurrentRequest.IsUpdate)
                    {
                        // Zde by se dala použít konstanta, ALE
                        // ta se používá slovníku, i na serveru, kde
                        // klient GUI není: pokud by tedy někdy nastala
                        // chyba ve službě a cache nebyl naplněn, pak
                        // by se zobrazil název package místo roztomilého "Agent",
                        // a to by mohlo mýst horší psychologický dopad než
                        // GUI vůči chybnému názvu balíčku.
                        packageName = "Aktualizace agenta";
                    }
                    else
                    {
                        // Non-update requests take their display name from the package cache by
                        // PackageId.
                        packageName = PackageCache.GetPackageName(queueInfo.CurrentRequest.PackageId);
                    }

                    // Only the download-preparation state and the Running state produce a notice.
                    // Every other state shows nothing.
                    switch (queueInfo.CurrentState)
                    {
                        case InstallRequestProgressEnum.PreparationPreparePackageData:
                            displayFileDownloadProgress(queueInfo, packageName);
                            break;

                        case InstallRequestProgressEnum.Running:
                            // Running covers both install and uninstall, and IsUninstall picks the
                            // caption and wording.
                            if (queueInfo.CurrentRequest.IsUninstall)
                            {
                                displayCurrentProgress(queueInfo, "Odinstalace", string.Format("Probíhá odinstalace aplikace \"{0}\"", packageName));
                            }
                            else
                            {
                                displayCurrentProgress(queueInfo, "Instalace", string.Format("Probíhá instalace aplikace \"{0}\"", packageName));
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged here and not rethrown, so a failed progress query does not
                // reach Run's catch clauses and does not trigger a reconnect.
                Logger.Log.Error("Chyba při possibleShowDownloadFileInfo()!", ex);
            }
        }

        private static void displayFileDownloadProgress(InstallQueueInfo queueInfo, string packageName)
        {
            // Nothing is shown when the total size is zero or negative, which also keeps the
            // percentage below from dividing by zero.
            if (queueInfo.TotalDownloadSize > 0)
            {
                // Example: a CurrentDownloadSize of 512000 and a TotalDownloadSize of 2048000 give
                // 100*512000/2048000 = 25 percent. The /1024 below turns the two sizes into 500
                // and 2000 for the kB figures.
                int downloadInPercent = (int) (100 * queueInfo.CurrentDownloadSize / queueInfo.TotalDownloadSize);
                string text = string.Format("Probíhá stahování balíčku \"{0}\"...\r\nStaženo {1:#,##0} z {2:#,##0} kB [{3}%]", 
                    packageName,
                    queueInfo.CurrentDownloadSize / 1024,
                    queueInfo.TotalDownloadSize / 1024,
                    downloadInPercent);
                displayCurrentProgress(queueInfo, "Stahování souborů", text);
            }
        }

        private static void displayCurrentProgress(InstallQueueInfo queueInfo, string caption, string text)
        {
            // Hidden requests never reach the tray. Their progress text goes only to the debug
            // log, and only when debug logging is enabled.
            if (!queueInfo.IsHidden) 
            {
                Notifier.Instance.DisplayInfo(caption, text);
            }
            else
            {
                if (Logger.Log.IsDebugEnabled)
                {
                    // The placeholders are swapped against the argument order, so the line reads
                    // caption first, then text.
                    Logger.Log.DebugFormat("{1}: {0}", text, caption);
                }
            }
        }

        #endregion

        
        /// <summary>
        /// This is an instance field, so the throttle applies per PingJob object. Its default of
        /// DateTime.MinValue lets the first notice through at once.
        /// </summary>
        private DateTime lastDisplayProgressTime;

        /// <summary>
        /// Static logger for this job. The IsDebugEnabled checks around its Debug calls skip them
        /// entirely when debug logging is off.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(PingJob));

        /// <summary>
        /// Translates each queued service event into a source label, a message and a level.
        /// ShowInTray then decides whether the event becomes a tray notice or only an entry in the
        /// GUI log cache.
        /// </summary>
        private static void processServiceLog(List<ServiceLogCacheItem> serviceLog)
        {
            foreach (ServiceLogCacheItem item in serviceLog)
            {
                GuiLogCacheItem.Level level;
                String source;
                String message;
                // The package name is looked up for every event, including updates and
                // list-refresh events whose messages do not use it.
                string packageName = PackageCache.GetPackageName(item.PackageId);
                switch (item.Type)
                {
                    case ServiceEventEnum.UnhandledException:
                        source = "Jádro";
                        // In the cases that check IsUpdate, an update event uses fixed
                        // agent-update wording instead of the package name. The uninstall and
                        // list-refresh cases do not check it.
                        if (item.IsUpdate)
                        {
                            message = "Během zpracování aktualizace agenta byla zachycena neošetřená výjímka.";
                        }
                        else
                        {
                            message = string.Format("Během zpracování aplikace {0} byla zachycena neošetřená výjímka.", packageName);
                        }
                        level = GuiLogCacheItem.Level.Error; 
                        break;

                    case ServiceEventEnum.InstallationStart:
                        source = "Aplikace";
                        if (item.IsUpdate)
                        {
                            message = "Zahajuji aktualizaci agenta...";
                        }
                        else
                        {
                            message = string.Format("Zahajuji instalaci aplikace \"{0}\".", packageName);
                        }
                        level = GuiLogCacheItem.Level.Info; 
                        break;

                    case ServiceEventEnum.UnInstallationStart:
                        source = "Aplikace";
                        message = string.Format("Zahajuji odinstalaci aplikace \"{0}\".", packageName);
                        level = GuiLogCacheItem.Level.Info; 
                        break;

                    case ServiceEventEnum.InstallationEnd:
                        source = "Aplikace";
                        if (item.IsUpdate)
                        {
                            message = "Aktualizace agenta byla dokončena.";
                        }
                        else
                        {
                            message = string.Format("Instalace aplikace \"{0}\" byla dokončena.", packageName);
                            // Need restart test.
                            if (item.RestartRequired)
                            {
                                // Only a completed non-update installation that requires a restart
                                // shows this warning dialog, in addition to the log message built
                                // here.
                                Dialogs.ShowWarning(string.Format("Instalace aplikace \"{0}\" byla dokončena. Před jejím spuštěním je třeba nejprve restartovat stanici.", packageName));
                            }
                        }
                        level = GuiLogCacheItem.Level.Info; 
                        break;

                    case ServiceEventEnum.UnInstallationEnd:
                        source = "Aplikace";
                        message = string.Format("Odinstalace aplikace \"{0}\" byla dokončena.", packageName);
                        level = GuiLogCacheItem.Level.Info; 
                        break;

                    case ServiceEventEnum.InstallationFailed:
                        source = "Aplikace";
                        if (item.IsUpdate)
                        {
                            message = string.Format("Aktualizace agenta byla dokončena s chybou: \"{0}\".", item.Message);
                        }
                        else
                        {
                            message = string.Format("Instalace aplikace \"{0}\" byla dokončena s chybou: \"{1}\".", packageName, item.Message);
                        }
                        // Failed installs and uninstalls are logged at Info level, while the
                        // InstallationError and UnInstallationError cases use Error.
                        level = GuiLogCacheItem.Level.Info; 
                        break;

                    case ServiceEventEnum.UnInstallationFailed:
                        source = "Aplikace";
                        message = string.Format("Odinstalace aplikace \"{0}\" byla dokončena s chybou: \"{1}\".", packageName, item.Message);
                        level = GuiLogCacheItem.Level.Info; 
                        break;

                    case ServiceEventEnum.InstallationError:
                        source = "Aplikace";
                        if (item.IsUpdate)
                        {
                            message = string.Format("Předčasně ukončuji aktualizaci agenta, z důvodu: \"{0}\".", item.Message);
                        }
                        else
                        {
                            // Placeholder {1} is the package name and {0} the reason. The
                            // arguments are passed reason first, but the text reads package first.
                            message = string.Format("Předčasně ukončuji instalaci aplikace \"{1}\", z důvodu: \"{0}\".", item.Message, packageName);
                        }
                        level = GuiLogCacheItem.Level.Error; 
                        break;

                    case ServiceEventEnum.UnInstallationError:
                        source = "Aplikace";
                        message = string.Format("Předčasně ukončuji odinstalaci aplikace \"{1}\", z důvodu: \"{0}\".", item.Message, packageName);
                        level = GuiLogCacheItem.Level.Error; 
                        break;

                    case ServiceEventEnum.InstallationRepeat:
                        source = "Aplikace";
                        if (item.IsUpdate)
                        {
                            message = string.Format("Aktualizace agenta bude opakována, z důvodu: \"{0}\".", item.Message);
                        }
                        else
                        {
                            message = string.Format("Instalace aplikace \"{1}\" bude opakována, z důvodu: \"{0}\".", item.Message, packageName);
                        }
                        // Repeat events, for both install and uninstall, are logged as Warning.
                        level = GuiLogCacheItem.Level.Warning; 
                        break;

                    case ServiceEventEnum.UnInstallationRepeat:
                        source = "Aplikace";
                        message = string.Format("Odinstalace aplikace \"{1}\" bude opakována, z důvodu: \"{0}\".", item.Message, packageName);
                        level = GuiLogCacheItem.Level.Warning; 
                        break;

                    case ServiceEventEnum.ApplicationListRefreshStart:
                        source = "Aplikace";
                        message = "Aktualizace seznamu aplikací byla spuštěna...";
                        level = GuiLogCacheItem.Level.Info; 
                        break;

                    case ServiceEventEnum.ApplicationListRefreshError:
                        source = "Aplikace";
                        message = "Během aktualizace seznamu aplikací došlo k chybě.\r\nAktualizace nebyla dokončena.";
                        level = GuiLogCacheItem.Level.Warning;
                        break;

                    case ServiceEventEnum.ApplicationListRefreshEnd:
                        source = "Aplikace";
                        message = "Aktualizace seznamu aplikací byla dokončena";
                        level = GuiLogCacheItem.Level.Info;
                        break;

                    // Any event type not listed above is reported under the core source as a
                    // Warning, with the raw type name appended to the message.
                    default:
                        source = "Jádro";
                        message = "Neznámá událost " + item.Type;
                        level = GuiLogCacheItem.Level.Warning;
                        break;
                }

                // Tray events go to Notifier.Display. All other events go only to
                // GuiLogCache.AddGuiItem.
                if (item.ShowInTray)
                {
                    Notifier.Instance.Display(source, message, level);
                }
                else
                {
                    GuiLogCache.Instance.AddGuiItem(message, level);
                }
            }
        }

    }
    #endregion
}
