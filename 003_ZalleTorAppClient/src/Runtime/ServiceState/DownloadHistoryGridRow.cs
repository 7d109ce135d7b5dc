/*
 * Wraps one downloaded-file record as a read-only row for a download history grid. Each getter
 * computes its display text from the record on every read. Result derives from End and WasOk, and
 * Size and Speed switch from bytes to kB at 1024.
 */
using System;
using ZalleTor.App.CoreAPI.Files;

namespace ZalleTor.App.Client.Runtime.ServiceState
{
    public class DownloadHistoryGridRow
    {
        private DownloadedFileDto data;

        public DownloadHistoryGridRow(DownloadedFileDto data)
        {
            this.data = data;
        }

        public string FileName
        {
            get { return data.FileName; }
        }
        public string Size
        {
            get 
            {
                // Below 1024 the byte count is shown as is, e.g. 1000 becomes "1000 B"; otherwise
                // it is divided by 1024 and shown in kB.
                if (data.Length< 1024)
                {
                    return data.Length + " B";
                }
                else
                {
                    return (data.Length / 1024) + " kB";
                }
            }
        }
        public DateTime? Start
        {
            get { return data.Start; }
        }
        public DateTime? End
        {
            get { return data.End; }
        }
        public string Result
        {
            get 
            {
                // A missing End marks a download still in progress; only a finished one is judged
                // by WasOk.
                if (End != null)
                {
                    return data.WasOk ? "Ok" : "Chyba";
                }
                else
                {
                    return "Probíhá...";
                }
            }
        }
        public string Speed
        {
            get 
            {
                // Needs both Start and End set. Example: 2,048,000 bytes in 4 s gives 512,000 B/s,
                // shown as "500.0 kB/s" with current-culture separators.
                if (data.WasOk)
                {
                    TimeSpan timeSpan = (End.Value - Start.Value);
                    double speed = data.Length / timeSpan.TotalSeconds;
                    if (speed < 1024)
                    {
                        return string.Format("{0:#,##0.0} B/s", speed);
                    }
                    else
                    {
                        return string.Format("{0:#,##0.0} kB/s", (speed / 1024));
                    }
                }
                else
                {
                    // Downloads without WasOk get no speed value.
                    return null;
                }
            }
        }
    }
}
