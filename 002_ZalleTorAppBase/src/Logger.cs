/*
 * Exposes one shared log4net logger, named after this class, for the library.
 */
using log4net;

namespace ZalleTor.App.Base;

public static class Logger
{
    private static readonly ILog log = LogManager.GetLogger(typeof(Logger));

    public static ILog Log
    {
        get { return log; }
    }
}
