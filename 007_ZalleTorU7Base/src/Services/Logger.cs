/*
 * Exposes one shared log4net logger, named after this class, to any code that references it.
 */
using log4net;
using System.Reflection;

namespace ZalleTor.U7.Base.Services
{
    public class Logger
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static ILog Log
        {
            get { return log; }
        }
    }
}
