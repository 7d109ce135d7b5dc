using log4net;

namespace ZalleTor.App.Core.Clients
{
    /// <summary>
    /// Logger – služba pro periodické volání, aby nezanášel stopu při logu level=DEBUG
    /// </summary>
    public class PeriodicalLogger
    {
        /// <summary>
        /// A separate logger, so the DEBUG output of frequently repeated calls can be tuned apart
        /// from the main log.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(typeof(PeriodicalLogger));

        public static ILog Log { get { return log; } }
    }

}
