/*
 * Keeps diagnostic state for each named service thread and reports whether the service is running
 * and connected. Worker threads call RefreshThreadLastRun and SetThreadLastException, which record
 * the last run time, or the last exception and its time, in a static dictionary keyed by thread
 * name while holding the write lock. GetServiceDebugInfo takes the read lock and formats every
 * entry into a text report. GetInfo is separate: it reads the runtime directly and returns null
 * when no runtime instance exists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

using ZalleTor.App.Core.Runtime;
using ZalleTor.App.CoreAPI;
using ZalleTor.App.CoreAPI.Log;


namespace ZalleTor.App.Core.Clients {
    /// <summary>
    /// Metody pro získávání diagnostických informací o stavu služby.
    /// </summary>
    internal static class ServiceInfoUtility {
        /// <summary>
        /// Shared by the three methods that touch threadStates: the two updaters take the write
        /// lock, and the report takes the read lock, so a report never sees an entry half updated.
        /// </summary>
        internal static ReaderWriterLockSlim debugLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Holds one entry per thread name, created on the first refresh or exception for that
        /// name; nothing here ever removes an entry.
        /// </summary>
        internal static Dictionary<string, ThreadDebugState> threadStates = new Dictionary<string, ThreadDebugState>();

        /// <summary>
        /// Informace o stavu služby. Pokud je vráceno null, tak služba neběží.
        /// </summary>
        internal static ServiceInfo GetInfo() {
            ServiceInfo info = null;
            if (ServiceRuntime.Instance != null) {
                info = new ServiceInfo();
                // Both flags must hold, so a service that is connected but not registered reports
                // false.
                info.IsFullyConnected = ServiceRuntime.IsConnected && ServiceRuntime.IsRegistered;
            }
            return info;
        }

        internal static string GetServiceDebugInfo() {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("--- Stav služby ---").AppendLine();
            builder.AppendLine("Stavy vláken:").AppendLine();

            // výpis stavů vláken
            debugLock.EnterReadLock();
            try {
                foreach (ThreadDebugState state in threadStates.Values) {
                    builder.AppendFormat("\tNázev vlákna: {0}", state.ThreadName).AppendLine();
                    // A thread that has never failed still has a default LastExceptionTime, so it
                    // prints as 0001-01-01 00:00:00:000 and the exception line prints empty.
                    builder.AppendFormat("\t\tČas posledního běhu vlákna: {0}", state.LastRun.ToString("yyyy-MM-dd HH:mm:ss:fff")).AppendLine();
                    builder.AppendFormat("\t\tČas poslední vyjímky vlákna: {0}", state.LastExceptionTime.ToString("yyyy-MM-dd HH:mm:ss:fff")).AppendLine();
                    builder.AppendFormat("\t\tPoslední vyjímka vlákna: {0}", state.LastException).AppendLine();
                    builder.AppendLine();
                }
            } finally {
                debugLock.ExitReadLock();
            }


            return builder.ToString();
        }

        /// <summary>
        /// Metoda pro update času posledního běhu vlákna služby.
        /// </summary>
        /// <param name="threadName">Název vlákna.</param>
        internal static void RefreshThreadLastRun(string threadName) {
            // The time is taken before waiting for the lock, so contention does not shift the
            // recorded run time.
            DateTime refreshTime = DateTime.Now;
            try {
                // The lock is entered inside the outer try, so a failure to acquire it is logged
                // rather than thrown to the worker; the inner finally releases only a lock that
                // was actually taken.
                debugLock.EnterWriteLock();
                try {
                    ThreadDebugState state;
                    // An existing entry is changed in place, so the store below only matters for a
                    // newly created entry.
                    if (!threadStates.TryGetValue(threadName, out state)) {
                        state = new ThreadDebugState {
                            ThreadName = threadName
                        };
                    }

                    state.LastRun = refreshTime;
                    threadStates[threadName] = state;
                } finally {
                    debugLock.ExitWriteLock();
                }
            } catch (Exception ex) {
                // je to tu navíc, protože aplikace se během logování posledního běhu vlákna služby ukončovala
                Logger.Log.Info("Zachycena vyjímka během logování posledního běhu služby:", ex);
            }
        }

        /// <summary>
        /// Metoda pro update poslední vyjímky vlákna služby.
        /// </summary>
        /// <param name="threadName">Název vlákna.</param>
        /// <param name="exception">Vyjímka.</param>
        internal static void SetThreadLastException(string threadName, Exception exception) {
            // As with the run time, the exception time is taken before the lock is acquired.
            DateTime exceptionTime = DateTime.Now;
            try {
                debugLock.EnterWriteLock();
                try {
                    ThreadDebugState state;
                    if (!threadStates.TryGetValue(threadName, out state)) {
                        state = new ThreadDebugState {
                            ThreadName = threadName
                        };
                    }

                    // Only the latest exception is kept and LastRun is left untouched, so a thread
                    // that keeps failing still shows when it last ran.
                    state.LastException = exception;
                    state.LastExceptionTime = exceptionTime;
                    threadStates[threadName] = state;
                } finally {
                    debugLock.ExitWriteLock();
                }
            } catch (Exception ex) {
                // je to tu navíc, protože aplikace se během logování poslední vyjímky služby ukončovala
                Logger.Log.Info("Zachycena vyjímka během logování poslední vyjímky služby:", ex);
            }

        }
    }

    /// <summary>
    /// Debug informace o vlákně služby.
    /// </summary>
    internal class ThreadDebugState {
        public string ThreadName {
            get;
            set;
        }

        public DateTime LastRun {
            get;
            set;
        }

        public Exception LastException {
            get;
            set;
        }

        public DateTime LastExceptionTime {
            get;
            set;
        }
    }
}
