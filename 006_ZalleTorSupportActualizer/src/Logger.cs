using log4net;

namespace ZalleTor.Support.Actualizer
{
	/// <summary>
	/// Summary description for log.
	/// </summary>
	public class Logger
	{
		/// <summary>
		/// One shared logger for the whole tool, so all messages go to the same log4net category.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(typeof(Logger));
		public static ILog Log
		{
			get { return log; }
		}
	}
}
