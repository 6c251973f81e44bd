// Replaces com.quadaro.commons' Log4NetHelper: the agent's log4net logger, set up once to write to the console.
namespace com.quadaro.commons
{
    using log4net;
    using log4net.Config;

    public static class Log4NetHelper
    {
        public static readonly ILog LogInstance = Configure();

        private static ILog Configure()
        {
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Log4NetHelper).Assembly));
            return LogManager.GetLogger(typeof(Log4NetHelper));
        }
    }
}
