/*
 * Base class for running an AgentProcess and waiting on it within a timeout. startProcess expands
 * path variables in the command and starts it through ProcessUtility. It reports the outcome
 * through two out values: an exit code on a normal exit, or a null code plus an error message when
 * the command is empty, the wait times out or a handled exception occurs. Subclasses supply
 * killProcessTree, which is called only when the wait times out.
 */
using System;
using System.Diagnostics;
using ZalleTor.App.Base.Utility;

namespace ZalleTor.App.CoreAPI.Packages.Installations {
    public abstract class AbstractProcessStarter {

        /// <summary>
        /// Zabije proces včetně jeho podprocesů.
        /// </summary>
        protected abstract void killProcessTree(Process process);
        /// <summary>
        /// Spustí daný proces.
        /// </summary>
        protected void startProcess(AgentProcess agentProcess, out int? exitCode, out string errorMessage) {
            string command = agentProcess.Command;
            if (command == null || command.Trim() == string.Empty) {
                errorMessage = "Příkaz pro spuštění je prázdný.";
                exitCode = null;
                return;
            }
            command = PathUtility.ReplaceEnvironmentPathVariables(command);

            // Timeout is given in seconds, so 90 gives a 90000 ms wait. A value of zero or less,
            // or one beyond int.MaxValue milliseconds, leaves the wait at int.MaxValue ms, about
            // 24.8 days.
            TimeSpan timeout = TimeSpan.FromSeconds(agentProcess.Timeout);
            int timeoutMilliseconds = int.MaxValue;
            if ((timeout.TotalMilliseconds > 0) && (timeout.TotalMilliseconds <= int.MaxValue))
            {
                timeoutMilliseconds = (int)timeout.TotalMilliseconds;
            }
            Process process = null;
            try
            {
                process = ProcessUtility.StartProcess(command, agentProcess.WorkingDirectory, true, false, agentProcess.Hidden, true);

                if (!process.WaitForExit(timeoutMilliseconds)) {
                    // Only the unpadded Hours, Minutes and Seconds parts are printed, so a timeout
                    // of 90 seconds appears as 0:1:30.
                    errorMessage = string.Format("Vypršel časový limit \"{0}:{1}:{2}\", proces byl násilně ukončen.", timeout.Hours, timeout.Minutes, timeout.Seconds);
                    exitCode = null;
                    killProcessTree(process);
                }
                else {
                    exitCode = process.ExitCode;
                    errorMessage = null;
                }
            }
            catch (Exception ex) {
                // These start and wait failures give a null code with the full exception text.
                // ArgumentException reports only its message, and a thread abort or interrupt gets
                // a fixed message. Any other exception is rethrown.
                if (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception || ex is ObjectDisposedException || ex is NotSupportedException) {
                    errorMessage = string.Format("Byla zachycena chyba běhěm spouštění procesu:\n{0}", ex.ToString());
                    exitCode = null;
                }
                else if (ex is ArgumentException) {
                    errorMessage = ex.Message;
                    exitCode = null;
                }
                else if (ex is System.Threading.ThreadAbortException || ex is System.Threading.ThreadInterruptedException) {
                    errorMessage = string.Format("Došlo k násilnému ukončení procesu.");
                    exitCode = null;
                }
                else {
                    throw;
                }
            }
            finally {
                // Runs on every path, including timeout and rethrow. A process still running is
                // killed directly, the root only, unlike killProcessTree, and then the handle is
                // closed. Any error here is swallowed, so it cannot replace the result already set
                // or the exception in flight.
                if (process != null) {
                    try {
                        if (!process.HasExited) {
                            process.Kill();
                        }
                        process.Close();
                    }
                    catch { }
                    process = null;
                }
            }

        }


    }
}
