using System.Configuration;

namespace ZalleTor.App.Core.ServiceConfiguration.Elements
{
	/// <summary>
	/// Konfigurace pro asynchronní dotaz na balíčky vyžadující instalaci.
	/// </summary>
	public sealed class PackageQueryElement : ConfigurationElement
	{
        /// <summary>
        /// Vrací dobu mezi běhy diferenčního dotazu v sekundách.
        /// </summary>
        [ConfigurationProperty("differentialQueryPeriod",
             DefaultValue = "120"), IntegerValidator(MinValue = 1)]
        public int DifferentialQueryPeriod
        {
            // In seconds. The default 120 is 2 minutes, and the validator rejects 0 and negative
            // values.
            get { return (int)base["differentialQueryPeriod"]; }
       }

        /// <summary>
        /// Vrací dobu mezi běhy úplného dotazu v sekundách.
        /// </summary>
        [ConfigurationProperty("fullQueryPeriod",
             DefaultValue = "86400"), IntegerValidator(MinValue = 1)]
        public int FullQueryPeriod
        {
            // In seconds. The default 86400 is 24 hours.
            get { return (int)base["fullQueryPeriod"]; }
       }

        /// <summary>
        /// Doba v seconách, kdy je dotaz na server považován za opakovaný po chybě.
        /// </summary>
        [ConfigurationProperty("errorDelay",
             DefaultValue = "5"), IntegerValidator(MinValue = 1)]
        public int ErrorDelay
        {
            get { return (int)base["errorDelay"]; }
       }

        /// <summary>
        /// Must be at least 1. The default is 200.
        /// </summary>
        [ConfigurationProperty("firstRequestDelay", DefaultValue = "200"), IntegerValidator(MinValue = 1)]
        public int FirstRequestDelay
        {
            get { return (int)base["firstRequestDelay"]; }
        }

        /// <summary>
        /// Doba čekání v ms, než je server akšen, aby uvolnil závislosti na připravované požadavky tak,
        /// aby byly agentům k dispozici.
        /// </summary>
        [ConfigurationProperty("resultRequestDelay", DefaultValue = "500"), IntegerValidator(MinValue = 1)]
        public int ResultRequestDelay
        {
            // In ms. The default 500 is half a second.
            get { return (int)base["resultRequestDelay"]; }
        }

        /// <summary>
        /// Zpozdění po chybě, kdy na něco čekám při čtení struktury 
        /// </summary>
        [ConfigurationProperty("obsoleteStructureDelay", DefaultValue = "1000"), IntegerValidator(MinValue = 1)]
        public int ObsoleteStructureDelay
        {
            get { return (int)base["obsoleteStructureDelay"]; }
        }

        /// <summary>
        /// Vrací počet opakování dotazů v případě chyby.
        /// </summary>
        [ConfigurationProperty("attemptsCount",
             DefaultValue = "2"), IntegerValidator(MinValue = 1)]
        public int AttemptsCount
        {
            // The validator forbids 0, so at least one attempt is always configured.
            get { return (int)base["attemptsCount"]; }
       }
	}
}
