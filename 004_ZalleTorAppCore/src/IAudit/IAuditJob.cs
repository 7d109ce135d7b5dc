/*
 * Sends one pending IAudit result file to the server and removes it once the send succeeds.
 * ProcessAudit records the file path in a static slot under a write lock and, if the slot was
 * empty, runs the runtime's job at once; the scheduler also calls Run on its own period. Run reads
 * the file, passes its bytes to IAuditProvider.SaveResult, and clears the slot and deletes the
 * file only on success or when the file no longer exists. Connection failures are logged at debug
 * level and leave the path pending, so a later run retries it.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;

using ZalleTor.App.Base.Scheduler;
using ZalleTor.App.Core.Runtime;

namespace ZalleTor.App.Core.IAudit {
    class IAuditJob : IScheduleJob {
        private bool runAtStart;

        private int periodInSeconds;

        private string description;

        private static ReaderWriterLockSlim cacheLock = new ReaderWriterLockSlim();

        /// <summary>
        /// This is the only pending slot: while it is set, further ProcessAudit calls are ignored
        /// until Run clears it.
        /// </summary>
        private static string pendingResultFile;

        internal static void ProcessAudit(string deviceName, string sourceDir) {
            bool run = false;
            try {
                cacheLock.EnterWriteLock();
                if (string.IsNullOrEmpty(pendingResultFile)) {
                    // jméno souboru je jméno buňky, na kterou je zapojené zařízení + .txt přípona
                    string fileName = deviceName + ".txt";
                    // For example, device "A1" with source directory "C:\in" gives "C:\in\A1.txt".
                    string fileFullName = Path.Combine(sourceDir, fileName);
                    pendingResultFile = fileFullName;

                    run = true;
                }
            } finally {
                cacheLock.ExitWriteLock();
            }

            // Run is called after the write lock is released, because Run takes its own
            // upgradeable lock and this lock does not allow recursive entry.
            if (run && ServiceRuntime.Instance.IAuditJob != null) {
                ServiceRuntime.Instance.IAuditJob.Run();
            }
        }

        public IAuditJob() {
            this.runAtStart = true;
            this.periodInSeconds = ServiceRuntime.LocalConfiguration.IAudit.JobPeriod;
            this.description = "Zpracování výsledku IAuditu";
        }

        public bool RunAtStart {
            get { return runAtStart; }
        }

        public int PeriodInSeconds {
            get { return periodInSeconds; }
        }

        public string Description {
            get { return description; }
        }

        public void Run() {
            // The upgradeable read lock lets Run move to the write lock below without releasing it
            // first. Only one thread can hold it, so concurrent runs take turns.
            cacheLock.EnterUpgradeableReadLock();
            try {
                string fileToSend = null;
                if (!string.IsNullOrEmpty(pendingResultFile)) {
                    fileToSend = pendingResultFile;
                    bool success = false;

                    if (File.Exists(fileToSend)) {
                        string fileName = Path.GetFileName(fileToSend);

                        // The whole file is read into memory in a single Read call, with its
                        // length cast to int.
                        FileStream fs = File.OpenRead(fileToSend);
                        byte[] bytes = new byte[fs.Length];
                        fs.Read(bytes, 0, (int)fs.Length);
                        fs.Close();

                        string message;
                        if (IAuditProvider.SaveResult(fileName, bytes, out message) == true) {
                            success = true;
                        } else {
                            // A rejected save leaves the path pending, so the same file is sent
                            // again on the next run.
                            ExceptionHandler.HandleUnhandledException(new Exception(message), "Chyba při ukládání výsledků IAuditu.");
                        }

                    } else {
                        // A missing file counts as success, so a stale path is cleared and does
                        // not block later audits.
                        success = true;
                    }

                    if (success) {
                        try {
                            // This upgrades from the upgradeable read lock held since the start of
                            // Run.
                            cacheLock.EnterWriteLock();
                            pendingResultFile = null;
                            File.Delete(fileToSend);
                        } finally {
                            cacheLock.ExitWriteLock();
                        }
                    }
                }

            } catch (SocketException) {
                if (Logger.Log.IsDebugEnabled) {
                    Logger.Log.Debug("Chyba spojení při odesílání výsledku IAuditu");
                }
            } catch (IOException ex) {
                if (ex.InnerException is SocketException) {
                    if (Logger.Log.IsDebugEnabled) {
                        Logger.Log.Debug("Chyba spojení při odesílání výsledku IAuditu");
                    }
                } else {
                    // Other I/O errors propagate only after the finally block below has released
                    // the lock.
                    throw;
                }
            } catch (AuthenticationException) {
                if (Logger.Log.IsDebugEnabled) {
                    Logger.Log.Debug("Chyba spojení při odesílání výsledku IAuditu");
                }
            } catch (System.Runtime.Remoting.RemotingException) {
                if (Logger.Log.IsDebugEnabled) {
                    Logger.Log.Debug("Chyba spojení při odesílání výsledku IAuditu");
                }
            } catch (Exception ex) {
                // Any other failure is reported, and the path stays pending for the next run.
                ExceptionHandler.HandleUnhandledException(ex, ex.Message);
            } finally {
                cacheLock.ExitUpgradeableReadLock();
            }
        }
    }
}
