using System;
using System.Collections.Generic;
using ZalleTor.App.CoreAPI.Packages;

namespace ZalleTor.App.CoreAPI.Applications {
    /// <summary>
    /// A snapshot of the agent's install queue, returned to the client by GetInstallQueueInfo.
    /// Every property has a setter, so the agent fills the object in and the client only reads it.
    /// </summary>
    [Serializable]
    public class InstallQueueInfo
    {

        /// <summary>
        /// Starts as an empty list rather than null, so the client can enumerate it even when
        /// nothing is queued.
        /// </summary>
        private List<InstallationRequest> requests = new List<InstallationRequest>();
        private InstallationRequest currentRequest;
        private InstallRequestProgressEnum currentState;
        private DateTime currentStart;
        private long totalDownloadSize;
        /// <summary>
        /// The Total* values describe the whole download of the current request, and the Current*
        /// values describe the file now being transferred. A client can show progress as, for
        /// example, file 3 of 10 from CurentDownloadFiles and TotalDownloadFiles.
        /// </summary>
        private int totalDownloadFiles;
        private long currentDownloadSize;
        /// <summary>
        /// The misspelled name is part of the serialized contract. Renaming this field or its
        /// property changes the data exchanged with the other side.
        /// </summary>
        private Int32 curentDownloadFiles;
        private bool isHidden;
        private string currentCommand;
        

        /// <summary>
        /// Seznam požadavků čekajících na instalaci.
        /// </summary>
        public List<InstallationRequest> Requests
        {
            get { return requests; }
            set { requests = value; }
        }
        /// <summary>
        /// Aktuální projednávaný požadavek na instalaci.
        /// </summary>
        public InstallationRequest CurrentRequest
        {
            get { return currentRequest; }
            set { currentRequest = value; }
        }
        /// <summary>
        /// Aktuální stav projednávání v požadavku.
        /// </summary>
        public InstallRequestProgressEnum CurrentState
        {
            get { return currentState; }
            set { currentState = value; }
        }
        /// <summary>
        /// Čas začátku požadavku.
        /// </summary>
        public DateTime CurrentStart
        {
            get { return currentStart; }
            set { currentStart = value; }
        }
        /// <summary>
        /// Velikost všech souborů, které se musí stáhnout.
        /// </summary>
        public long TotalDownloadSize
        {
            get { return totalDownloadSize; }
            set { totalDownloadSize = value; }
        }
        /// <summary>
        /// Počet všech souborů, které se musí stáhnout.
        /// </summary>
        public Int32 TotalDownloadFiles
        {
            get { return totalDownloadFiles; }
            set { totalDownloadFiles = value; }
        }
        /// <summary>
        /// Velikost aktuálně expedovaného souboru.
        /// </summary>
        public long CurrentDownloadSize
        {
            get { return currentDownloadSize; }
            set { currentDownloadSize = value; }
        }
        /// <summary>
        /// Pořadové číslo aktuálně stahovaného souboru.
        /// </summary>
        public Int32 CurentDownloadFiles
        {
            get { return curentDownloadFiles; }
            set { curentDownloadFiles = value; }
        }
        /// <summary>
        /// Příznak, že se má jednat o aktualizaci balíčků v pozadí.
        /// </summary>
        public bool IsHidden
        {
            get { return isHidden; }
            set { isHidden = value; }
        }
        /// <summary>
        /// Příkaz, který se má v dané chvíli spustit.
        /// </summary>
        public string CurrentCommand
        {
            get { return currentCommand; }
            set { currentCommand = value; }
        }
        
    }
}
