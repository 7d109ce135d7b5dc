/*
 * A single background worker polls the agent service for applications waiting to be started and
 * launches them. Init creates the one instance and starts its thread. Uninit disposes it, and
 * Dispose stops the loop through a volatile flag plus Interrupt, then Join, then Abort.
 * LaunchApplication is also called directly by ApplicationController. It expands environment
 * variables in the command, checks that a rooted target exists and starts the process. On failure
 * it logs to the GUI log and, when the cached package is installable, offers a reinstall through
 * the same service call that ReInstall uses.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using System.IO;

using ZalleTor.App.Base.Utility;
using ZalleTor.App.Client.Runtime;
using ZalleTor.App.Client.Runtime.Log;
using ZalleTor.App.Client.Service;
using ZalleTor.App.CoreAPI.Applications;
using ZalleTor.App.CoreAPI.Log;
using ZalleTor.App.CoreAPI.Packages.Dependencies;

namespace ZalleTor.App.Client.Packages.Applications
{
	/// <summary>
	/// Pracovní třída která obsluhuje spouštění aplikací. Běží v jednom vlákně, v pravidelných intervalech
	/// dotazuje službu zda je potřeba spustit nějakou aplikaci. Kterou potřebuje spustit, to vyzvedne a nechá
	/// spustit.
	/// </summary>
	class ApplicationLauncher : IDisposable
	{
		#region static section
		/// <summary>
		/// Serialises Init and Uninit only; the Instance getter reads the field without taking the
		/// lock.
		/// </summary>
		private static object singletonLock = new object();
		private static  ApplicationLauncher instance;
		internal static  ApplicationLauncher Instance
		{
			get	{	return instance;	}
		}

		/// <summary>
		/// Has no effect when an instance already exists, so repeated calls never start a second
		/// worker thread.
		/// </summary>
		public static void Init()
		{
			lock(singletonLock)
			{
				if (instance == null)
				{
					if (Logger.Log.IsInfoEnabled) 
					{
						Logger.Log.Info("Startuji spouštěč aplikací.");
					}

					instance = new ApplicationLauncher();
					
					ThreadStart start = new ThreadStart(instance.run);
					instance.workingThread = new Thread(start);
					instance.workingThread.Start();
				}
			}
		}

		/// <summary>
		/// Disposes the worker and clears the instance, after which Init can create a new one.
		/// </summary>
		public static void Uninit()
		{
			lock(singletonLock)
			{
				if (instance != null)
				{
					if (instance != null)
					{
						if (Logger.Log.IsInfoEnabled) 
						{
							Logger.Log.Info("Zastavuji spouštěč aplikací.");
						}

						instance.Dispose();
					}
					instance = null;
				}
			}
		}
		#endregion static section

		private Thread workingThread;

		/// <summary>
		/// Written by Dispose on the caller's thread and read by the worker loop, so it must be
		/// visible across threads.
		/// </summary>
		private volatile bool isDisposing;

		/// <summary>
		/// Sleep interval in milliseconds, used when offline or when there is nothing to launch.
		/// After a batch is launched the next poll starts at once.
		/// </summary>
		private readonly int PERIOD = 1000; 

		private ApplicationLauncher()
		{
		}

		/// <summary>
		/// Metoda která se volá jako pracovní metoda vlákna, je iterativní (na konci pokaždé uspí vlákno) a je zastavena
		/// ve chvíli, kdy je voláno Dispose.
		/// </summary>
		private void run()
		{
			try
			{
				if (Logger.Log.IsDebugEnabled) 
				{
					Logger.Log.Debug("Startuji pracovní vlákno spouštěče aplikací.");
				}

				// The flag is checked once per iteration. An interrupted Sleep lands in the
				// ThreadInterruptedException handler below, and the loop then re-checks the flag
				// and exits.
				while (!isDisposing)
				{
					try
					{
						// idle
						if (AgentGuiRuntime.Instance.ConnectionState == ConnectionStateEnum.DisconnectedFromService)
						{
							Thread.Sleep(PERIOD);
							continue;
						}

						// provádění práce
						List<ApplicationLaunchInfo> applications;
						if (loadApplicationsToLaunch(out applications))
						{
							if (Logger.Log.IsDebugEnabled) 
							{
								Logger.Log.DebugFormat("ApplicationLauncher nalezeny aplikace pro spuštění...");
								foreach (ApplicationLaunchInfo info in applications)
								{
									Logger.Log.DebugFormat("  package = {0}, id = {1}, command = {2}", info.PackageName, info.PackageId, info.Command);
								}
							}

							// Entries are launched in turn on this worker thread.
							// LaunchApplication catches its own ordinary errors, so one failed
							// entry does not stop the rest.
							foreach (ApplicationLaunchInfo info in applications)
							{
								LaunchApplication(info);
							}
						}
						else 
						{
							Thread.Sleep(PERIOD);
						}
					}
					catch (ThreadInterruptedException)
					{
						// nic - jen se dostanu do další iterace a pokud je zastaven příznak,
						// tak skončím metodu
					}
					catch (ThreadAbortException)
					{
						// Passed on to the outer handler, which logs the forced stop and lets the
						// thread end.
						throw;
					}
					catch (Exception x)
					{
						// Other errors are only logged. This path has no Sleep, so the next poll
						// starts immediately.
						if (Logger.Log.IsErrorEnabled) 
						{
							Logger.Log.Error("Při běhu spouštěče aplikací došlo k chybě.", x);
						}
					}
				}

				if (Logger.Log.IsDebugEnabled) 
				{
					Logger.Log.Debug("Ukončuji pracovní vlákno spouštěče aplikací.");
				}
			}
			catch (ThreadAbortException)
			{
				if (Logger.Log.IsDebugEnabled) 
				{
					Logger.Log.Debug("Vlákno spouštěče aplikací bylo násilně ukončeno.");
				}
			}
		}

		/// <summary>
		/// Returns true only when the service reports applications and the list is non-null and not
		/// empty. For example, a true reply with an empty list still yields false, and the worker
		/// then sleeps.
		/// </summary>
		private bool loadApplicationsToLaunch(out List<ApplicationLaunchInfo> applications)
		{
			bool hasApplications;

			try
			{
				// testovat nebudu pokud oba args mají hodnotu Disconnected potom to dopadne tak jak má ... 
				hasApplications = Service.ServiceProvider.GetApplicationsToRun(out applications);
				hasApplications = hasApplications && applications != null && applications.Count > 0;
			}
			catch (ThreadInterruptedException)
			{
				// Interrupt and abort are passed through so that shutdown reaches the worker loop.
				throw;
			}
			catch (ThreadAbortException)
			{
				throw;
			}
			catch(Exception x)
			{
				if (Logger.Log.IsWarnEnabled) 
				{
					Logger.Log.Warn("Během pokusu o vyzvednutí seznamu aplikací ke spuštění došlo k chybě: ", x);
				}
				// Any other failure counts as no work and leaves the out list null.
				applications = null;
				hasApplications = false;
			}

			return hasApplications;
		}

        /// <summary>
        /// Returns true when the process was started. It returns false for null launch info, or
        /// after a failure that has been logged, added to the GUI log and passed to
        /// handleLaunchException.
        /// </summary>
        internal bool LaunchApplication(ApplicationLaunchInfo launchInfo)
		{
			bool retValue;

            if (launchInfo != null)
			{
				try
				{

					string fileName;
					string arguments;
					string directory;
					// Throws ArgumentException when a rooted target is missing, which is handled
					// by the generic catch below.
					validateProcessFilePath(launchInfo.Command, out fileName, out arguments, out directory);

					if (Logger.Log.IsDebugEnabled)
					{
						Logger.Log.DebugFormat("Spouštím aplikaci fileName = {0}", fileName);
					}

					ProcessUtility.StartProcess(fileName, arguments, directory, true, false, false, true);

					GuiLogCache.Instance.AddGuiItem(string.Format("Byla spuštěna aplikace \"{0}\".", launchInfo.PackageName), GuiLogCacheItem.Level.Info);

					retValue = true;
				}
				catch (ThreadInterruptedException)
				{
					throw;
				}
				catch (ThreadAbortException)
				{
					throw;
				}
                catch (Exception x)
                {
                    Logger.Log.Error("Chyba při spuštění aplikace:", x);

                    string message = string.Format("Během spouštění aplikace \"{0}\" došlo k chybě:\n\t\"{1}\"", launchInfo.PackageName, x.Message);
                    GuiLogCache.Instance.AddGuiItem(message, GuiLogCacheItem.Level.Error);
                    // May show a reinstall question, or only a warning, depending on the cached
                    // package.
                    handleLaunchException(launchInfo.PackageId, message);
                    retValue = false;
                }
			}
			else
			{
				retValue = false;
			}

			return retValue;
		}

		/// <summary>
		/// Metoda je volána jako kontrola o environmentální proměnné v cestě předepsané
		/// v metadata.xml.
		/// </summary>
		/// <exception cref="ArgumentException">
		/// Je vyvoláno pokud cesta k souboru zadaná v command neexistuje
		/// </exception>
        private static void validateProcessFilePath(string command, out string fileName, out string arguments, out string workingDirectory)
		{
            // Starts out null and is passed by ref, so ParseCommand begins with no working
            // directory and may fill one in.
            workingDirectory = null;
            // Environment variables are expanded before parsing, so the existence check sees the
            // real path.
            command = PathUtility.ReplaceEnvironmentPathVariables(command);
            ProcessUtility.ParseCommand(command, out fileName, out arguments, ref workingDirectory);
            
            // Only rooted paths are checked, and either a file or a directory passes. A relative
            // name goes to StartProcess unchecked.
            if (Path.IsPathRooted(fileName))
            {
                if (!File.Exists(fileName) && !Directory.Exists(fileName))
                {
                    throw new ArgumentException(string.Format("Spouštěný soubor \"{0}\" neexistuje, aplikaci není možné spustit.", fileName));
                }
            }
		}

        /// <summary>
        /// Offers a reinstall only when the package is in PackageCache and marked installable.
        /// Otherwise it shows the message as a plain warning. The reinstall uses ReInstall's flags,
        /// but an UnmetDependencies reply is processed with true, as in Run.
        /// </summary>
        private static void handleLaunchException(Guid packageId, string message)
        {
            ZalleTor.App.CoreAPI.Packages.UserPackage package = PackageCache.Instance.GetPackage(packageId);
            bool allowReinstall = package != null ? package.IsInstallable : false;

            if (allowReinstall)
            {
                message += "\n\nChcete aplikaci přeinstalovat?";
                if (Dialogs.ShowWarningQuestion(message))
                {
                    ZalleTor.App.CoreAPI.Packages.Dependencies.PackageDependenciesInfo dependenciesInfo;
                    ApplicationStateEnum returnState = ZalleTor.App.Client.Service.ServiceProvider.InstallApplication(packageId, true, false, out dependenciesInfo);
                    switch (returnState)
                    {
                        case ApplicationStateEnum.ObsoletePackage:
                            {
                                Dialogs.ShowWarning(string.Format("Na serveru se připravuje nová verze aplikace \"{0}\".\r\nOpakujte akci později prosím.", package.Name));
                            }
                            break;

                        case ApplicationStateEnum.DependencyError:
                            {
                                Dialogs.ShowError(string.Format("Aplikaci \"{0}\" se nepodařilo nainstalovat.\r\nPři instalaci byla nalezena chyba v závislostech balíčku.", package.Name));
                            }
                            break;

                        case ApplicationStateEnum.UnmetDependencies:
                            {
                                if (Dialogs.ShowQuestionYesNoDefaultNo(ApplicationController.PrepareDependencyQuestion(dependenciesInfo, "nainstalovat", package.Name)))
                                {
                                    ZalleTor.App.Client.Service.ServiceProvider.ProcessDependencies(dependenciesInfo, true);
                                }
                            }
                            break;


                        // Other results, success included, are only written to the debug log with
                        // no message to the user.
                        default:
                            if (Logger.Log.IsDebugEnabled)
                            {
                                Logger.Log.DebugFormat("Přeinstalace balíčku ID: \"{0}\" skončila výsledkem: \"{1}\"", packageId, returnState);
                            }
                            break;
                    }
                }
            }
            else
            {
                Dialogs.ShowWarning(message);
            }
        }


		#region IDisposable Members

		/// <summary>
		/// Sets the stop flag first, so the loop exits after the interrupt wakes it. If the thread
		/// has not ended within 500 ms, it is aborted.
		/// </summary>
		public void Dispose()
		{
			isDisposing = true;
				
			if (workingThread != null)
			{
				try
				{
					// Wakes the worker from Sleep, or from a blocking wait, with
					// ThreadInterruptedException.
					workingThread.Interrupt();
					if(!workingThread.Join(500))
					{
						if (Logger.Log.IsDebugEnabled) 
						{
							Logger.Log.Debug("Abortuji pracovní vlákno spouštěče aplikací.");
						}
						workingThread.Abort();
					}
				}
				catch(Exception x)
				{
					Logger.Log.Debug("Chyba ukončení vlákna spouštěče aplikací:", x);
				}
				// Cleared even when stopping failed, so a second Dispose call does nothing to the
				// thread.
				workingThread = null;
			}
		}

		#endregion
	}
}
