/*
 * Configuration element with integer attributes Time and Limit, both defaulting to 20. Time must
 * be at least 1, while Limit may be 0.
 */
using System.Configuration;

namespace ZalleTor.App.Core.ServiceConfiguration.Elements
{
    public sealed class ExceptionLimitElement : ConfigurationElement
    {
        [ConfigurationProperty("Time", DefaultValue = 20)]
        [IntegerValidator(MinValue = 1)]
        public int Time
        {
            get { return (int)base["Time"]; }
        }

        [ConfigurationProperty("Limit", DefaultValue = 20)]
        [IntegerValidator(MinValue = 0)]
        public int Limit
        {
            get { return (int)base["Limit"]; }
        }
    }

}
