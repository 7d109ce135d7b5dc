/*
 * Records one downloaded file for the download history: its name, length, optional start and end
 * times and whether it succeeded. Every field is freely settable, and no value is checked.
 */
using System;

namespace ZalleTor.App.CoreAPI.Files {
    [Serializable()]
    public class DownloadedFileDto
    {
        private string fileName;
        private long length;
        /// <summary>
        /// Both times are nullable, so either may be absent, and nothing here requires End to
        /// follow Start.
        /// </summary>
        private DateTime? start;
        private DateTime? end;
        private bool wasOk;



        public string FileName {
            get { return fileName; }
            set { fileName = value; }
        }
        public long Length {
            get { return length; }
            set { length = value; }
        }
        public DateTime? Start {
            get { return start; }
            set { start = value; }
        }
        public DateTime? End {
            get { return end; }
            set { end = value; }
        }
        public bool WasOk {
            get { return wasOk; }
            set { wasOk = value; }
        }



    }
}
