using System;
using System.Collections.Generic;
using System.Threading;

namespace ZalleTor.App.Base.Scheduler
{
    /// <summary>
    /// Časovač jednotlivých úloh.
    /// </summary>
    public class RuntimeScheduler : IDisposable
    {
        /// <summary>
        /// One lock guards both the stop flag and the job list; int.MaxValue timeouts wait without
        /// limit.
        /// </summary>
        private ReaderWriterLock locker = new ReaderWriterLock();
        private Thread schedulingThread;
        private int delayInSeconds;
        private bool orderToStop;
        private List<ScheduleData> jobs = new List<ScheduleData>();

        /// <summary>
        /// Příznak,že je třeba ukončit naplánované úlohy a vlákno počítající a spouštějící je.
        /// </summary>
        public bool OrderToStop
        {
            get
            {
                try
                {
                    locker.AcquireReaderLock(int.MaxValue);
                    return orderToStop;
                }
                finally
                {
                    locker.ReleaseLock();
                }
            }
            set
            {
                try
                {
                    locker.AcquireWriterLock(int.MaxValue);
                    orderToStop = value;
                }
                finally
                {
                    locker.ReleaseLock();
                }
            }
        }

        /// <summary>
        /// Vytvoří novou instanci s libovolnou hodnotou zpoždění (plánovací) smyčky.
        /// </summary>
        /// <param name="_delayInSeconds">Zpoždění (plánovací) smyčky v sekundách.</param>
        public RuntimeScheduler(int _delayInSeconds)
        {
            delayInSeconds = _delayInSeconds;
        }

        /// <summary>
        /// Spustí plánovač úloh.
        /// </summary>
        public void Start()
        {
            schedulingThread = new Thread(new ThreadStart(run));
            schedulingThread.Start();
        }

        /// <summary>
        /// Ukončí plánovač a jeho úlohy.
        /// </summary>
        public void Dispose()
        {
            // The flag is set first so that the loop exits after Interrupt wakes it from Sleep.
            OrderToStop = true;
            if (schedulingThread != null)
            {
                schedulingThread.Interrupt();
                // The thread gets half a second to end itself before it is aborted.
                if (!schedulingThread.Join(500))
                    schedulingThread.Abort();
                schedulingThread = null;
            }
        }

        private void run()
        {
            if (Logger.Log.IsInfoEnabled)
                Logger.Log.Info("Vlákno Scheduleru spuštěno...");

            try
            {
                while (!OrderToStop)
                {
                    //Spouštění plánů
                    try
                    {
                        runSchedules();
                    }
                    catch (ThreadInterruptedException)
                    {
                        if (Logger.Log.IsWarnEnabled)
                            Logger.Log.Warn("ThreadInterruptedException během exekuce runSchedules()");
                    }

                    //Čekání na příště
                    try
                    {
                        // The wait is measured from the end of a pass, so the period drifts by the
                        // run time of the jobs.
                        Thread.Sleep(delayInSeconds * 1000);
                    }
                    catch (ThreadInterruptedException)
                    {
                        // interrupted from sleep -> do nothing, Thread should awake now
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }

            if (Logger.Log.IsInfoEnabled)
                Logger.Log.Info("Ukončuji vlákno Scheduleru.");
        }

        /// <summary>
        /// Metoda která zaregistruje úlohu, kterou následně bude naplánován a spouštěn.
        /// </summary>
        /// <param name="job">Úloha</param>
        public void Register(IScheduleJob job)
        {
            try
            {
                locker.AcquireWriterLock(int.MaxValue);

                ScheduleData data = new ScheduleData(job);
                jobs.Add(data);
            }
            finally
            {
                locker.ReleaseLock();
            }
        }

        private void runSchedules()
        {
            // Jobs run on a copy taken under the read lock, so Register can add jobs without
            // waiting for long runs; jobs added mid-pass wait for the next pass.
            List<ScheduleData> copiedJobs = new List<ScheduleData>();

            //Kopíruju, Nechci, aby se spouštění míchalo s přidáváním
            try
            {
                locker.AcquireReaderLock(int.MaxValue);
                copiedJobs.AddRange(jobs);
            }
            finally
            {
                locker.ReleaseLock();
            }

            foreach (ScheduleData data in copiedJobs)
            {
                IScheduleJob job = data.Job;

                if (Logger.Log.IsDebugEnabled)
                    Logger.Log.Debug("Testuji úlohu " + job.Description);

                // A job runs once at first pass if RunAtStart is set and it has never run, or when
                // its NextRun time has passed. The test uses UTC.
                bool shouldRun = (!data.LastRun.HasValue) && job.RunAtStart || (data.NextRun.HasValue && data.NextRun.Value <= DateTime.UtcNow);
                if (shouldRun)
                {
                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.Debug("Spouštím úlohu " + job.Description);

                    try
                    {
                        job.Run();
                    }
                    catch (Exception ex)
                    {
                        // Interrupt and abort are passed on so the scheduler thread can stop; all
                        // other job errors are only logged.
                        if (ex is ThreadInterruptedException || ex is ThreadAbortException)
                            throw;

                        Logger.Log.Error("Chyba při běhu úlohy!", ex);
                    }

                    data.LastRun = DateTime.UtcNow;

                    if (Logger.Log.IsDebugEnabled)
                        Logger.Log.Debug("Běh úlohy dokončen.");
                }

                //Pokud je nastaveno vypršení budoucího času, stejně se to spustilo jako by mělo se stejně zase naplánuje, tím se získá
                //synchronizace pokud se něco dělá v čase.
                if (!shouldRun && (data.LastRun.HasValue || data.NextRun.HasValue))
                    continue;

                // The period counts from when the run ends, not from the planned time.
                data.NextRun = DateTime.UtcNow.AddSeconds(job.PeriodInSeconds);
            }
        }
    }
}
