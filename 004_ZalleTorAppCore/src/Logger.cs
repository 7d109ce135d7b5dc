using log4net;

[assembly: log4net.Config.XmlConfigurator(ConfigFile = "Log4Net.config", Watch = true)]

namespace ZalleTor.App.Core
{
	/// <summary>
	/// Logovací statická třída.
	/// </summary>
	public static class Logger
	{
		/// <summary>
		/// One shared logger named after this class serves the whole application.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(typeof(Logger));

		/// <summary>
		/// Instance log4net.
		/// </summary>
		public static ILog Log
		{
			get { return log; }
		}
	}
}
