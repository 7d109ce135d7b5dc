/*
 * Holds the progress of the one installation request being processed, in a process-wide singleton
 * guarded by a reader-writer lock. The installer calls StartLogActualState when a request begins
 * and LogActualState as the phase changes. It calls LogStartDownload once the files to fetch are
 * known, then LogFileBlockDownloaded, LogFileDownloaded or LogFileDownloadFailed while files
 * arrive. GetCurrentState copies the fields into an InstallQueueInfo under a read lock, adding
 * package visibility and the current command from PackageCache.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZalleTor.App.Base.Package;
using Appl = ZalleTor.App.CoreAPI.Applications;
using PackageAPI = ZalleTor.App.CoreAPI.Packages;

namespace ZalleTor.App.Core.Packages.Installations
{
    class ServiceInstallerState
    {
        /// <summary>
        /// Created eagerly when the type is first used; all static logging methods write to this
        /// one instance.
        /// </summary>
        private static ServiceInstallerState instance = new ServiceInstallerState();

        public static ServiceInstallerState Instance
        {
            get { return ServiceInstallerState.instance; }
        }

        private ServiceInstallerState()
        {
        }

        /// <summary>
        /// Every writer below takes the write lock and GetCurrentState takes the read lock, so a
        /// reader never sees the fields of one method's update half set.
        /// </summary>
        private ReaderWriterLockSlim lockActualState = new ReaderWriterLockSlim();
        private PackageAPI.InstallationRequest currentRequest = null;
        private PackageAPI.InstallRequestProgressEnum currentState;
        private DateTime currentStart = DateTime.MinValue;

        private long totalDownloadSize;
        private int totalDownloadFiles;

        private long currentDownloadSize;
        private int curentDownloadFiles;

        /// <summary>
        /// Bytes received for the file currently in transfer. Each block adds to it, and it is
        /// reset to 0 when that file completes or fails.
        /// </summary>
        private long currentProcessedSize = 0;

        public static void StartLogActualState(PackageAPI.InstallationRequest request)
        {
            try
            {
                instance.lockActualState.EnterWriteLock();
                // Resets the phase, start time and download counters for the new request; the
                // request object is kept for GetCurrentState.
                instance.currentRequest = request;
                instance.currentState = PackageAPI.InstallRequestProgressEnum.Preparation;
                instance.currentStart = DateTime.Now;
                instance.totalDownloadFiles = 0;
                instance.totalDownloadSize = 0;
                instance.curentDownloadFiles = 0;
                instance.currentDownloadSize = 0;
            }
            finally
            {
                instance.lockActualState.ExitWriteLock();
            }
        }

        public static void LogActualState(PackageAPI.InstallRequestProgressEnum state)
        {
            try
            {
                instance.lockActualState.EnterWriteLock();
                instance.currentState = state;
            }
            finally
            {
                instance.lockActualState.ExitWriteLock();
            }
        }

        internal Appl.InstallQueueInfo GetCurrentState()
        {
            Appl.InstallQueueInfo result = new Appl.InstallQueueInfo();
            try
            {
                this.lockActualState.EnterReadLock();

                result.CurrentRequest = this.currentRequest;
                result.CurrentState = this.currentState;
                result.CurrentStart = this.currentStart;
                result.CurentDownloadFiles = this.curentDownloadFiles;
                result.TotalDownloadFiles = this.totalDownloadFiles;
                // Reports completed bytes plus those of the file in transfer. Example: with files
                // of 100 and 50 bytes, the first done and 20 bytes of the second received, this
                // gives 120 of a total of 150.
                result.CurrentDownloadSize = this.currentDownloadSize + this.currentProcessedSize;
                result.TotalDownloadSize = this.totalDownloadSize;

                // Package details are looked up only when there is a current request and a cache
                // instance. Any missing link leaves IsHidden and CurrentCommand at their defaults.
                if (this.currentRequest != null)
                {
                    if (PackageCache.Instance != null)
                    {

                        ActualPackageState packageState = PackageCache.Instance.GetById(this.currentRequest.PackageId);
                        if (packageState != null)
                        {
                            if (packageState.Package != null)
                            {
                                result.IsHidden = packageState.Package.IsHidden;
                                // CurrentCommand is filled only in the Running phase. It takes the
                                // uninstall command when the request is an uninstall and the
                                // install command otherwise.
                                if (result.CurrentState == PackageAPI.InstallRequestProgressEnum.Running)
                                {
                                    PackageVersion version = packageState.Package.ActualVersion;
                                    if (version != null)
                                    {
                                        if (this.currentRequest.IsUninstall == true)
                                        {
                                            result.CurrentCommand = version.UninstallCommand;
                                        }
                                        else
                                        {
                                            result.CurrentCommand = version.InstallCommand;
                                        }

                                    }
                                }
                            }
                        }                        
                    }
                }

                return result;
            }
            finally
            {
                this.lockActualState.ExitReadLock();
            }
        }

        internal static void LogStartDownload(List<ZalleTor.App.Base.Files.FileInstallItem> allFiles, List<ZalleTor.App.Base.Files.FileInstallItem> filesToDownload)
        {
            long totalSize = 0;
            // Totals count only the files to download; an empty list gives 0 files and 0 bytes.
            // The sum is computed before the lock is taken, so the lock covers just the two
            // assignments.
            int totalCount = filesToDownload.Count;

            if (totalCount > 0)
            {
                foreach (ZalleTor.App.Base.Files.FileInstallItem item in filesToDownload)
                {
                    totalSize += item.Length;
                }
            }

            try
            {
                instance.lockActualState.EnterWriteLock();
                instance.totalDownloadFiles = totalCount;
                instance.totalDownloadSize = totalSize;
            }
            finally
            {
                instance.lockActualState.ExitWriteLock();
            }
        }

        internal static void LogFileDownloaded(ZalleTor.App.Base.Files.FileInstallItem packageFile)
        {
            try
            {
                instance.lockActualState.EnterWriteLock();
                instance.curentDownloadFiles++;
                // Moves the finished file's full length into the completed total and clears the
                // partial count, so its bytes are not counted twice.
                instance.currentDownloadSize += packageFile.Length;
                instance.currentProcessedSize = 0;
            }
            finally
            {
                instance.lockActualState.ExitWriteLock();
            }
        }

        internal static void LogFileDownloadFailed()
        {
            try
            {
                instance.lockActualState.EnterWriteLock();                
                // Discards the partial bytes of the failed file without changing the completed
                // counters.
                instance.currentProcessedSize = 0;
            }
            finally
            {
                instance.lockActualState.ExitWriteLock();
            }            
        }

        internal static void LogFileBlockDownloaded(long size)
        {
            try
            {
                instance.lockActualState.EnterWriteLock();
                instance.currentProcessedSize += size;
            }
            finally
            {
                instance.lockActualState.ExitWriteLock();
            }            
        }
    }
}
