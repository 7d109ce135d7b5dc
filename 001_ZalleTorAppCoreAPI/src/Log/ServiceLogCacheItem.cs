using System;

namespace ZalleTor.App.CoreAPI.Log
{
    /// <summary>
    /// A log entry produced by the service for a package event, read by the client through
    /// GetUserLogList. ShowInTray marks the entries the user should be notified about.
    /// </summary>
    [Serializable]
    public class ServiceLogCacheItem
    {

        private Guid packageId;
        private ServiceEventEnum type;
        private string message;
        private bool showInTray;
        private DateTime time;
        private bool isUpdate;
        private bool restartRequired;

        /// <summary>
        /// Identifikátor balíčku.
        /// </summary>
        public Guid PackageId
        {
            get { return packageId; }
        }
        /// <summary>
        /// Typ zaznamenaného logu.
        /// </summary>
        public ServiceEventEnum Type
        {
            get { return type; }
        }
        /// <summary>
        /// Zpráva běhu
        /// </summary>
        public string Message
        {
            get { return message; }
        }
        /// <summary>
        /// Má se dát uživateli informace.
        /// </summary>
        public bool ShowInTray
        {
            get { return showInTray; }
        }
        /// <summary>
        /// Čas zdarzení.
        /// </summary>
        public DateTime Time
        {
            get { return time; }
        }
        /// <summary>
        /// Příznak, že došlo k aktualizaci.
        /// </summary>
        public bool IsUpdate
        {
            get { return isUpdate; }
            set { isUpdate = value; }
        }
        /// <summary>
        /// Příznak, že balíček po instalaci vyžaduje restart.
        /// </summary>
        public bool RestartRequired
        {
            get { return restartRequired; }
        }

        public ServiceLogCacheItem(Guid packageId, ServiceEventEnum type, string message, bool showInTray, bool isUpdate, bool restartRequired)
        {
            this.packageId = packageId;
            this.type = type;
            this.message = message;
            this.showInTray = showInTray;
            // The event time is taken at construction in local time, not passed in by the caller.
            this.time = DateTime.Now;
            this.isUpdate = isUpdate;
            this.restartRequired = restartRequired;
        }
    }
}
