/*
 * Pairs a found source file with the destination folder and absolute flag of the definition entry
 * that matched it. FullName, LastWriteTime and Length read straight through to the wrapped
 * FileInfo.
 */
using System;
using System.IO;

namespace ZalleTor.Support.Actualizer.Files
{
    /// <summary>
    /// Summary description for UpdateFileInfo.
    /// </summary>
    public class UpdateFileInfo
    {
        private FileInfo fileInfo;
        private string destination;
        private bool isAbsoluteDestination;

        public FileInfo FileInfo
        {
            get { return fileInfo; }
            set { fileInfo = value; }
        }

        /// <summary>
        /// These pass-throughs need FileInfo to be set. FileInfo caches attributes once it reads
        /// them, so Length and LastWriteTime can be stale if the file changes afterwards.
        /// </summary>
        public string FullName
        {
            get { return fileInfo.FullName; }
        }

        public DateTime LastWriteTime
        {
            get { return fileInfo.LastWriteTime; }
        }

        public Int64 Length
        {
            get { return fileInfo.Length; }
        }

        public string Destination
        {
            get { return destination; }
            set { destination = value; }
        }

        public bool IsAbsoluteDestination
        {
            get { return isAbsoluteDestination; }
            set { isAbsoluteDestination = value; }
        }

        public UpdateFileInfo(FileInfo file, string destination)
        {
            this.fileInfo = file;
            this.destination = destination;
        }
    }
}
