/*
 * Records a file-system entry's relative path, attributes and timestamps so that install items can
 * be serialized as XML and compared. The constructor reads these values from a FileSystemInfo and
 * strips a prefix from its full path. The parameterless constructor gives XmlSerializer the
 * constructor it needs. Equality compares the relative path, the attributes without the Archive
 * flag, and both timestamps within the 10 ms tolerance of CompareUtility.EqualsDateTimes.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using ZalleTor.App.Base.Utility;

namespace ZalleTor.App.Base.Files
{
    [Serializable]
    [XmlRoot("install_item")]
    public abstract class AbstractInstallItem : IEquatable<AbstractInstallItem>
    {
        #region A. Variables

        /// <summary>
        /// Excluded from binary serialization by [NonSerialized] and from XML by [XmlIgnore] on Id,
        /// so it is zero after either kind of round trip.
        /// </summary>
        [NonSerialized]
        private int id;

        protected string relativePath;
        protected FileAttributes attributes;
        protected DateTime creationTimeUtc;
        protected DateTime lastWriteTime;

        #endregion

        #region B. Properties

        [XmlIgnore]
        public int Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        [XmlText]
        public string RelativePath
        {
            get { return this.relativePath; }
            set { this.relativePath = value; }
        }

        [XmlAttribute("attributes")]
        public FileAttributes Attributes
        {
            // For example, ReadOnly|Archive reads back as ReadOnly. Because XML serialization and
            // Equals both go through this getter, the Archive bit never reaches either of them.
            get 
            {  
                // Vždy vracím vše až na archive (archive vracím jako false).
                return this.attributes & ~FileAttributes.Archive;
            }
            set { this.attributes = value; }
        }

        [XmlAttribute("created")]
        public DateTime CreationTimeUtc
        {
            get { return this.creationTimeUtc; }
            set { this.creationTimeUtc = value; }
        }

        [XmlAttribute("last_write")]
        public DateTime LastWriteTime
        {
            get { return this.lastWriteTime; }
            set { this.lastWriteTime = value; }
        }

        #endregion

        public AbstractInstallItem(FileSystemInfo itemInfo, string relativePathPrefix)
        {
            this.attributes = itemInfo.Attributes;
            this.creationTimeUtc = itemInfo.CreationTimeUtc;
            // The field holds the UTC write time, even though the property name has no Utc suffix.
            this.lastWriteTime = itemInfo.LastWriteTimeUtc;
            // Replace removes every occurrence of the prefix, not only a leading one. With prefix
            // C:\pkg and full name C:\pkg\bin\a.dll the result is \bin\a.dll, which keeps the
            // leading separator. An empty prefix makes Replace throw ArgumentException, and a null
            // prefix makes it throw ArgumentNullException.
            this.relativePath = itemInfo.FullName.Replace(relativePathPrefix, null);
        }

        public AbstractInstallItem()
            : base()
        { }

        /// <summary>
        /// Virtual, so derived items can extend the comparison. RelativePath uses ordinal string
        /// equality, so paths that differ only in case are unequal.
        /// </summary>
        public virtual bool Equals(AbstractInstallItem other)
        {
            if (other == null)
                return false;

            return (
                this.RelativePath == other.RelativePath &&
                this.Attributes.Equals(other.Attributes) &&
                CompareUtility.EqualsDateTimes(this.CreationTimeUtc, other.CreationTimeUtc) &&
                CompareUtility.EqualsDateTimes(this.LastWriteTime, other.LastWriteTime));
        }
    }
}
