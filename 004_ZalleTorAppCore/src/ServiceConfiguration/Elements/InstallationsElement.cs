/*
 * Exposes five integer attributes of an installations configuration element. Each attribute has a
 * default that applies when it is absent. Validators reject out-of-range values when the
 * configuration is loaded.
 */
using System.Configuration;


namespace ZalleTor.App.Core.ServiceConfiguration.Elements
{
    public sealed class InstallationsElement : ConfigurationElement
    {
    	/// <summary>
    	/// Accepts values from 1 to 260000; the default of 7200 lies inside that range.
    	/// </summary>
    	[IntegerValidator(MinValue = 1, MaxValue = 260000)]
    	[ConfigurationProperty("maxInstallationTimeout", DefaultValue = "7200")]
        public int MaxInstallationTimeout
        {
            get
            {
                // The configuration system has already converted and validated the value, so the
                // cast is to a boxed int.
                return (int) this["maxInstallationTimeout"];
            }
        }
        
        
    	[IntegerValidator(MinValue = 1, MaxValue = 600)]
    	[ConfigurationProperty("clientMaxPickupTimeout", DefaultValue = "60")]
        public int ClientMaxPickupTimeout
        {
            get
            {
                return (int) this["clientMaxPickupTimeout"];
            }
        }
        
    	[ConfigurationProperty("clientMaxCommitLag", DefaultValue = "30")]
    	[IntegerValidator(MinValue = 1, MaxValue = 600)]
        public int ClientMaxCommitLag
        {
            get
            {
                return (int) this["clientMaxCommitLag"];
            }
        }
        
    	[ConfigurationProperty("clientTimeoutBonus", DefaultValue = "120")]
    	[IntegerValidator(MinValue = 1, MaxValue = 600)]
        public int ClientTimeoutBonus
        {
            get
            {
                return (int) this["clientTimeoutBonus"];
            }
        }

    	
    	/// <summary>
    	/// With no `MaxValue`, any value from 1 up to `int.MaxValue` is accepted. A default of 3
    	/// means three attempts when the attribute is omitted.
    	/// </summary>
    	[ConfigurationProperty("requestMaxAttemptsCount", DefaultValue = 3)]
    	[IntegerValidator(MinValue = 1)]
        public int RequestMaxAttemptsCount
        {
            get
            {
                return (int)this["requestMaxAttemptsCount"];
            }
        }
    }
}
