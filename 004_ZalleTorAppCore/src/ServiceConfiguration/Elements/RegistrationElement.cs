/*
 * Exposes two read-only registration settings from configuration: an IP version that the regex
 * limits to ipv4 or ipv6, and an attempt delay of at least 1, defaulting to 30.
 */
using System.Configuration;

namespace ZalleTor.App.Core.ServiceConfiguration.Elements
{
    public sealed class RegistrationElement : ConfigurationElement
    {
        [ConfigurationProperty("ipVersion", DefaultValue = "ipv4")]
        [RegexStringValidator("^(ipv4|ipv6)$")]
        public string IpVersion
        {
            get { return (string)this["ipVersion"]; }
        }

        [ConfigurationProperty("attemptDelay", DefaultValue = "30")]
        [IntegerValidator(MinValue = 1)]
        public int AttemptDelay
        {
            get { return (int)this["attemptDelay"]; }
        }
    }
}
