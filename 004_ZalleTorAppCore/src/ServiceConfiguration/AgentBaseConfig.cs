/*
 * Abstract configuration section that exposes seven required child elements: registration, package
 * query, installations, download, storage, exception limits and IAudit. Each property reads its
 * element through the base indexer by its XML name and casts it to the element type. All are
 * marked IsRequired, so loading a section that lacks any of them fails with a configuration error.
 */
using System.Configuration;
using System.Xml.Serialization;
using System.Xml.Schema;
using WorkConfig = ZalleTor.App.Core.ServiceConfiguration.Elements;

namespace ZalleTor.App.Core.ServiceConfiguration
{
    /// <summary>
    /// Bázová třída pro konfiguraci.
    /// </summary>
    public abstract class AgentBaseConfig : ConfigurationSection
    {
        /// <summary>
        /// Konfigurace registrační služby.
        /// </summary>
        [ConfigurationProperty("registration", IsRequired=true)]
        public WorkConfig.RegistrationElement Registration
        {
            get { return (WorkConfig.RegistrationElement) base["registration"]; }
        }

        /// <summary>
        /// Konfigurace dotazu na balíčky.
        /// </summary>
        [ConfigurationProperty("packageQuery", IsRequired=true)]
        public WorkConfig.PackageQueryElement PackageQuery
        {
            get { return (WorkConfig.PackageQueryElement) base["packageQuery"]; }
        }

        /// <summary>
        /// Konfigurace instalací aplikací.
        /// </summary>
        [ConfigurationProperty("installations", IsRequired=true)]
        public WorkConfig.InstallationsElement Installations
        {
            get { return (WorkConfig.InstallationsElement) base["installations"]; }
        }

        /// <summary>
        /// Konfigurace downloadu balíčků.
        /// </summary>
        [ConfigurationProperty("download", IsRequired=true)]
        internal WorkConfig.DownloadElement Download
        {
            // Download and IAudit are internal, so only code in this assembly can read them.
            get { return (WorkConfig.DownloadElement) base["download"]; }
        }

        /// <summary>
        /// Konfigurace ukládání otisků závislostí.
        /// </summary>
        [ConfigurationProperty("storage", IsRequired=true)]
        public WorkConfig.StorageElement Storage
        {
            get { return (WorkConfig.StorageElement) base["storage"]; }
        }

        /// <summary>
        /// Konfigurace limitů výjimek.
        /// </summary>
        [ConfigurationProperty("ExceptionLimit", IsRequired=true)]
        public WorkConfig.ExceptionLimitElement ExceptionLimit
        {
            // Element names are case-sensitive: this one and IAudit are capitalized in the XML,
            // unlike the other five.
            get { return (WorkConfig.ExceptionLimitElement) base["ExceptionLimit"]; }
        }

        /// <summary>
        /// Konfigurace informaci pro audit.
        /// </summary>
        [ConfigurationProperty("IAudit", IsRequired=true)]
        internal WorkConfig.IAuditElement IAudit
        {
            get { return (WorkConfig.IAuditElement) base["IAudit"]; }
        }
    }
}
