/*
 * Configuration element whose required agentPackageId attribute is read as a Guid.
 */
using System;
using System.Configuration;

namespace ZalleTor.App.Core.ServiceConfiguration.Elements
{
    internal sealed class UpdateElement : ConfigurationElement
    {
        [ConfigurationProperty("agentPackageId", IsRequired = true)]
        internal Guid AgentPackageId
        {
            get { return (Guid) base["agentPackageId"]; }
        }
    }
}
