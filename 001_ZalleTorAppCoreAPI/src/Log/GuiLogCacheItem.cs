/*
 * Holds one serializable log entry: its time, message text, severity level and source label. The
 * parameterless constructor leaves all fields at their defaults, so until they are set the item
 * has DateTime.MinValue, null strings and Level.Info.
 */
using System;
using ZalleTor.App.Base.Utility;

namespace ZalleTor.App.CoreAPI.Log {
    [Serializable]
    public class GuiLogCacheItem {
        private DateTime time;
        private string message;
        private Level type;
        private string source;
        

        public DateTime Time {
            get { return time; }
            set { time = value; }
        }
        public string Message {
            get { return message; }
            set { message = value; }
        }
        public Level Type {
            get { return type; }
            set { type = value; }
        }
        public string Source {
            get { return source; }
            set { source = value; }
        }



        public GuiLogCacheItem() { }
        public GuiLogCacheItem(DateTime time, string message, Level type, string source)
        {
            this.time = time;
            this.message = message;
            this.type = type;
            this.source = source;
        }



        /// <summary>
        /// Info is the first member, so it is the value of Type on an item whose level was never
        /// set.
        /// </summary>
        [Serializable]
        public enum Level {
            Info,
            Warning,
            Error
        }
    }
}
