/*
 * Pairs a schedule job with its last and next run times. The job is fixed at construction, and
 * both times stay null until a caller sets them.
 */
using System;

namespace ZalleTor.App.Base.Scheduler
{
    public class ScheduleData
    {
        private IScheduleJob job;
        private DateTime? lastRun;
        private DateTime? nextRun;

        /// <summary>
        /// Scheduler job.
        /// </summary>
        public IScheduleJob Job
        {
            get { return job; }
        }

        /// <summary>
        /// Poslední naplánovaný čas spouštění.
        /// </summary>
        public DateTime? LastRun
        {
            get { return lastRun; }
            set { lastRun = value; }
        }

        /// <summary>
        /// Příští naplánovaný čas spouštění.
        /// </summary>
        public DateTime? NextRun
        {
            get { return nextRun; }
            set { nextRun = value; }
        }

        public ScheduleData(IScheduleJob job)
        {
            this.job = job;
            // Explicitly null; nextRun keeps its default, which is also null.
            lastRun = null;
        }
    }
}
