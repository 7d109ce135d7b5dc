/*
 * Polls the service on its own background thread for a process to run, claims it, runs it through
 * the base class and reports the exit code and error message back. Init creates the single
 * instance and starts its thread under a static lock, and Uninit disposes it and clears it. Each
 * loop sleeps for PERIOD when disconnected or when nothing was picked up. After a process
 * finishes, the loop runs again at once. The pickup, commit and result helpers log ordinary
 * failures and swallow them, but rethrow interrupt and abort so Dispose can stop the thread.
 */
using System;
using System.Diagnostics;
using System.Threading;
using ZalleTor.App.Client.Runtime;
using ZalleTor.App.Client.Service;
using ZalleTor.App.CoreAPI.Packages.Installations;

namespace ZalleTor.App.Client.Packages.Installations {
	///<summary>Třída asynchronně provádí procesy požadavků na instalace a podobné operace.</summary>
	///<remarks>Provádění je v samostatném vlákně.</remarks>
	internal class ClientProcessStarter : AbstractProcessStarter, IDisposable {
		#region Singleton stuff, rozhraní
		/// <summary>
		/// Static lock for creating and tearing down the instance, so concurrent Init and Uninit
		/// calls never start two worker threads.
		/// </summary>
		private static object singletonLock = new object();
		private Thread workingThread = null;
		/// <summary>
		/// Volatile, so the worker thread sees the stop request that Dispose sets from another
		/// thread.
		/// </summary>
		private volatile bool isDisposing = false;
		private static ClientProcessStarter instance = null;

		/// <summary>
		/// Null before Init and after Uninit.
		/// </summary>
		internal static ClientProcessStarter Instance {
			get { return instance; }
		}

		/// <summary>
		/// A second call while an instance exists does nothing.
		/// </summary>
		public static void Init() {
			lock (singletonLock) {
				if (instance == null) {
					if (Logger.Log.IsInfoEnabled) {
						Logger.Log.Info("Startuji instalátor.");
					}
					instance = new ClientProcessStarter();
					ThreadStart operation = new ThreadStart(instance.run);
					instance.workingThread = new Thread(operation);
					instance.workingThread.Start();
				}
			}
		}

		/// <summary>
		/// Disposing inside the lock means Init cannot start a new worker until the old one has
		/// been interrupted or aborted.
		/// </summary>
		public static void Uninit() {
			lock (singletonLock) {
				if (instance != null) {
					if (instance != null) {
						if (Logger.Log.IsInfoEnabled) {
							Logger.Log.Info("Zastavuji instalátor.");
						}
						instance.Dispose();
					}
					instance = null;
				}
			}
		}
		#endregion

		///<summary>Perioda pro pickup procesu ke spuštění. Zatím nastavena fixně.</summary>
		private readonly int PERIOD = Constants.PROCESS_QUERY_PERIOD; // milisekund

		///<summary>Konstruktor.</summary>
		private ClientProcessStarter() {
		}

		///<summary>Hlavní metoda vlákna.</summary>
		private void run() {
			// This outer try catches only the abort raised by Dispose, so the thread then ends
			// with a debug log instead of an unhandled exception.
			try {
				if (Logger.Log.IsDebugEnabled) {
					Logger.Log.Debug("Startuji pracovní vlákno spouštěče procesů.");
				}
				// The flag is checked once per iteration; Interrupt from Dispose ends a sleep, the
				// catch below swallows it, and control returns here.
				while (!isDisposing) {
					try {
						// While disconnected no server calls are made, and the thread just waits
						// one period.
						if (AgentGuiRuntime.Instance.ConnectionState == ConnectionStateEnum.DisconnectedFromService) {
							Thread.Sleep(PERIOD);
							continue; // přeskočím do dalšího kuku, není tu práce. Vyčkám
						}
						AgentProcess agentProcess = null;
						// False means either that nothing is waiting or that the call failed; both
						// lead to a sleep.
						if (pickupProcess(out agentProcess)) { // vyzvednutí procesu na serveru
							if (Logger.Log.IsDebugEnabled) {
								Logger.Log.DebugFormat("ClientProcessStarter nalezen proces pro spuštění ...");
								Logger.Log.DebugFormat("  agentProcess.Id = {0}", agentProcess.Id);
								Logger.Log.DebugFormat("  agentProcess.Command = {0}", agentProcess.Command);
								Logger.Log.DebugFormat("  agentProcess.Hidden = {0}", agentProcess.Hidden);
								Logger.Log.DebugFormat("  agentProcess.PackageId = {0}", agentProcess.PackageId);
								Logger.Log.DebugFormat("  agentProcess.Timeout = {0}", agentProcess.Timeout);
							}
							// A process runs only after the service accepts the commit; if the
							// commit fails, the loop polls again without sleeping.
							if (commitPickup(agentProcess.Id)) { // potvrzení vyzvednutí
								if (Logger.Log.IsDebugEnabled) {
									Logger.Log.DebugFormat("  bylo potvrzeno, spouštím ...");
								}
								int? exitCode = null;
								string errorMessage = null;
								// Runs synchronously on this thread, so one process at a time is
								// handled, and its outputs go unchanged into the result report.
								base.startProcess(agentProcess, out exitCode, out errorMessage);
								if (Logger.Log.IsDebugEnabled) {
									Logger.Log.DebugFormat("  exitCode = {0}", exitCode);
									Logger.Log.DebugFormat("  errorMessage = {0}", errorMessage);
								}
								saveProcessResult(agentProcess.Id, exitCode, errorMessage); // odeslání výsledku procesu
							} else {
								if (Logger.Log.IsDebugEnabled) {
									Logger.Log.DebugFormat("  nedošlo k potvrzení, nebudu spouštět.");
								}
							}
						} else {
							// The thread sleeps only when nothing was picked up, so queued
							// processes run back to back.
							Thread.Sleep(PERIOD);
						}
					} catch (ThreadInterruptedException) {
                    } catch (ThreadAbortException) {
                        // Rethrown so the outer handler logs the abort instead of the generic
                        // catch below treating it as an ordinary error.
                        throw;
                    } catch (Exception ex) {
						// Other failures are logged, and the loop carries on without sleeping.
						if (Logger.Log.IsErrorEnabled) {
							Logger.Log.Error("Při běhu spouštěče procesů došlo k chybě.", ex);
						}
					}
                }
				if (Logger.Log.IsDebugEnabled) {
					Logger.Log.Debug("Ukončuji pracovní vlákno spouštěče procesů.");
				}
            } catch (ThreadAbortException) {
                if (Logger.Log.IsDebugEnabled) {
                    Logger.Log.Debug("Vlákno spouštěče procesů bylo násilně ukončeno.");
                }
            }
        }

        /// <summary>Metoda pro vyzvednutí procesu</summary>
        /// <param name="agentProcess">Proces ke spuštění</param>
        /// <returns>Bylo zda se jej podařilo objednat a existuje k němu work item</returns>
        private bool pickupProcess(out AgentProcess agentProcess) {
			try {
				// Both a false return and a null process count as nothing to run.
				if (ServiceProvider.GetProcessToRun(out agentProcess) && agentProcess != null) {
					return true;
				} else {
					return false;
				}
			} catch (ThreadInterruptedException) {
				throw;
            } catch (ThreadAbortException) {
                throw;
            } catch (Exception ex) {
				if (Logger.Log.IsWarnEnabled) {
					Logger.Log.Warn("Během pokusu o vyzvednutí procesu ke spuštění došlo k chybě:", ex);
				}
				// The out parameter must be assigned on this path; null marks that nothing was
				// picked up.
				agentProcess = null;
				return false;
			}
		}

		/// <summary>Metoda pro potvrzení převzetí</summary>
		/// <param name="agentProcessId">ID procesu k převzetí</param>
		/// <returns>Bylo zda převzetí proběhlo v pořádku a je možné spouštět</returns>
		private bool commitPickup(Guid agentProcessId) {
			// Success is judged only by CommitPickup not throwing.
			try {
				ServiceProvider.CommitPickup(agentProcessId);
				return true;
			} catch (ThreadInterruptedException) {
				throw;
			} catch (ThreadAbortException) {
				throw;
			} catch (Exception ex) {
				if (Logger.Log.IsWarnEnabled) {
					Logger.Log.Warn("Během pokusu o potvrzení vyzvednutí procesu došlo k chybě:", ex);
				}
				return false;
			}
		}

		///<summary>Metoda pro odeslání výsledku.</summary>
		private void saveProcessResult(Guid agentProcessId, int? exitCode, string errorMessage) {
			try {
				// A failed report is only logged and is not retried.
				ServiceProvider.SaveProcessResult(agentProcessId, exitCode, errorMessage);
			} catch (ThreadInterruptedException) {
				throw;
			} catch (ThreadAbortException) {
				throw;
			} catch (Exception ex) {
				if (Logger.Log.IsWarnEnabled) {
					Logger.Log.Warn("Během pokusu o odeslání výsledku procesu došlo k chybě:", ex);
				}
			}
		}

		/// <summary>
		/// Ends the process tree through the service by process id; errors are logged only at debug
		/// level, so this never throws back into the base class.
		/// </summary>
		protected override void killProcessTree(Process process) {
			try {
				ServiceProvider.KillProcessTree(process.Id);
			} catch (Exception ex) {
				if (Logger.Log.IsDebugEnabled) {
					Logger.Log.Debug("Chyba při ukončování stromu procesů:", ex);
				}
			}
		}

		public void Dispose() {
			// předám povel skončit
			isDisposing = true;
			// ukončím vlákno
			if (workingThread != null) {
				try {
					// Wakes the thread from a sleep or wait so it sees isDisposing promptly.
					workingThread.Interrupt();
					// Gives the current iteration 500 ms, so a process still running after that
					// causes the thread to be aborted.
					if (!workingThread.Join(500)) {
						if (Logger.Log.IsDebugEnabled) {
							Logger.Log.Debug("Abortuji pracovní vlákno spouštěče procesů.");
						}
						workingThread.Abort();
					}
				} catch (Exception ex) {
					Logger.Log.Debug("Chyba ukončení vlákna spouštěče procesů:", ex);
				}
				// Cleared so a later Dispose skips the thread shutdown.
				workingThread = null;
			}
		}
	}
}
