using System;
using System.Configuration;

namespace ZalleTor.App.Core.ServiceConfiguration.Elements
{
    /// <summary>
    /// Element pro konfiguraci nastavení služby IAudit.
    /// </summary>
    public class IAuditElement : ConfigurationElement
    {
        #region vlastnosti

        /// <summary> Perioda spouštění úlohy používané pro odeslání inventáře. Jednotka je v sekundách. </summary>
        [ConfigurationProperty("jobPeriod", DefaultValue = 120)]
        public int JobPeriod
        {
            // Value in seconds; 120 when not configured.
            get { return (int)this["jobPeriod"]; }
            // Writes into the configuration element in memory; persisting it depends on how the
            // configuration is saved.
            set { this["jobPeriod"] = value; }
        }

        /// <summary> Identifikátor služby IAudit. </summary>
        [ConfigurationProperty("iAuditId", IsRequired = true)]
        public Guid IAuditId
        {
            // IsRequired makes loading the section fail when the attribute is missing, so this
            // getter never sees a missing value.
            get { return (Guid)this["iAuditId"]; }
        }

        #endregion

    }
}
