using System;

namespace ZalleTor.App.Base.Files
{
    /// <summary>
    /// Data souboru pro jednoduchou výměnu.
    /// </summary>
    public class SimpleFileInfoDto
    {
        /// <summary>
        /// Size in bytes as given by the producer; the value for directories is not defined here.
        /// </summary>
        private long size;
        private DateTime lastChange;
        private bool isDirectory;

        /// <summary>
        /// Velikost souboru.
        /// </summary>
        public long Size { get => size; set => size = value; }

        /// <summary>
        /// Datum a čas poslední změny.
        /// </summary>
        public DateTime LastChange { get => lastChange; set => lastChange = value; }

        /// <summary>
        /// Jedná se o adresář?
        /// </summary>
        public bool IsDirectory { get => isDirectory; set => isDirectory = value; }
    }
}
