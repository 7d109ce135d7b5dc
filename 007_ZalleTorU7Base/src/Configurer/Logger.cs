/*
 * Keeps one static log4net logger, named after this internal class, for use within this assembly
 * only.
 */
using log4net;
using System.Reflection;

namespace ZalleTor.U7.Base.Configurer
{
    internal class Logger
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        public static ILog Log
        {
            get { return log; }
        }
    }
}
