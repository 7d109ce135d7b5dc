/*
 * Scheduled job that periodically asks a ClientCache to refresh its active clients. It skips one
 * refresh when the previous run lies more than three periods back, for example after the process
 * was paused.
 */
using System;
using ZalleTor.App.Base.Scheduler;
using ZalleTor.App.Base.Registration;

namespace ZalleTor.App.Core.Clients
{
    internal sealed class ClientCacheRefreshJob : IScheduleJob
    {
        ClientCache clientManager;
        int periodInSeconds;
        readonly TimeSpan sleepTimeout;

        /// <summary>
        /// Starts at MaxValue, so the first difference computed in Run is negative and the first
        /// run always refreshes.
        /// </summary>
        DateTime lastRunTime = DateTime.MaxValue;

        public ClientCacheRefreshJob(ClientCache clientManager, int periodInSeconds)
        {
            if (clientManager == null)
            {
                throw new ArgumentNullException("clientManager");
            }

            // A zero or negative period is rejected with an exception before any field is set.
            if (periodInSeconds <= 0)
            {
                throw new ArgumentNullException("periodInSeconds");
            }

            this.clientManager = clientManager;
            this.periodInSeconds = periodInSeconds;
            this.sleepTimeout = TimeSpan.FromSeconds(periodInSeconds * 3);
        }

        public bool RunAtStart { get { return true; }}
        public int PeriodInSeconds { get { return this.periodInSeconds; }}
        public string Description { get { return "Kontrola připojených klientů (GUI agentů)"; }}

        /// <summary>
        /// Vlastní běh plánovaného jobu, který aktualizuje cached klientů
        /// </summary>
        public void Run()
        {
            try
            {
                // Example: a period of 60 gives a 180 s timeout. A run 200 s after the previous
                // one skips the refresh but still stores the time, so the next regular run
                // refreshes again.
                if (DateTime.UtcNow - lastRunTime < sleepTimeout)
                {
                    this.clientManager.RefreshActiveClients();
                }
                lastRunTime = DateTime.UtcNow;
            }
            catch (NullReferenceException)
            {
                // nestihl-li startovat, nemusí být cache na klienty vůbec přítomna
            }
        }
    }
}
