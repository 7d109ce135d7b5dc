/*
 * Agent configuration section exposing its required update element through Update. Loading the
 * section fails when that element is missing.
 */
using System.Configuration;
using ZalleTor.App.Core.ServiceConfiguration;
using ZalleTor.App.Core.ServiceConfiguration.Elements;

namespace ZalleTor.App.Core.ServiceConfiguration
{
	/// <summary>
	/// Hlavní konfigurační třída Agenta.
	/// </summary>
	internal sealed class AgentSection : AgentBaseConfig
	{
		#region CoreSettings
		[ConfigurationProperty("update", IsRequired=true)]
		internal UpdateElement Update
		{
			get { return (UpdateElement)this["update"]; }
		}
		#endregion
	}
}
