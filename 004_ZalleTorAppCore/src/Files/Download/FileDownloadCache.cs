/*
 * Keeps a bounded, in-memory history of file downloads in a process-wide singleton. StartDownload
 * opens a current record; CommitDownload stamps its end time and outcome and appends it to the
 * list; GetFileHistory returns a copy that also includes the download still in progress. A
 * ReaderWriterLockSlim serializes the two writers and lets readers copy the list and the current
 * record together. The history bound is the download configuration's HistoryLogSize.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZalleTor.App.Core.Runtime;
using ZalleTor.App.CoreAPI.Files;

namespace ZalleTor.App.Core.Files.Download
{
    public class FileDownloadCache
    {
        private int historySizeInner = -1;

        private ReaderWriterLockSlim locker = new ReaderWriterLockSlim();
        private List<DownloadedFileDto> files = new List<DownloadedFileDto>();
        private DownloadedFileDto current;

        private int historySize
        {
            get
            {
                // -1 marks the size as not read yet. The configured value is read on first use and
                // cached after that.
                if (historySizeInner == -1)
                {
                    historySizeInner = ServiceRuntime.Configuration.Download.HistoryLogSize;
                }
                return historySizeInner;
            }
        }

        private FileDownloadCache() { }

        public void StartDownload(string fileName, long length)
        {
            try
            {
                locker.EnterWriteLock();
                current = new DownloadedFileDto();
                current.FileName = fileName;
                current.Length = length;
                current.Start = DateTime.Now;
                // Trimming here makes room for the record about to be committed, so a reader sees
                // at most historySize entries, including the one in progress. Example with a size
                // of 3 and three stored entries: the oldest is dropped now, and the commit brings
                // the count back to three.
                if (files.Count > (historySize - 1))
                {
                    files.RemoveAt(0);
                }
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        public void CommitDownload(bool wasOk)
        {
            try
            {
                locker.EnterWriteLock();
                current.End = DateTime.Now;
                current.WasOk = wasOk;
                files.Add(current);
                // This second trim keeps the bound when a commit follows without the trim in
                // StartDownload.
                if (files.Count > historySize)
                {
                    files.RemoveAt(0);
                }
                current = null;
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        public List<DownloadedFileDto> GetFileHistory()
        {
            List<DownloadedFileDto> retval = new List<DownloadedFileDto>();
            try
            {
                locker.EnterReadLock();
                // Callers get a new list, but the DownloadedFileDto objects in it are shared
                // references, not copies.
                retval.AddRange(files);
                if (current != null)
                {
                    retval.Add(current);
                }
            }
            finally
            {
                locker.ExitReadLock();
            }
            return retval;
        }

        private static FileDownloadCache instance = new FileDownloadCache();
        public static FileDownloadCache Instance
        {
            get { return FileDownloadCache.instance; }
        }
    }
}
