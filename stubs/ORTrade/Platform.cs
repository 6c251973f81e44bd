// Stand-in for the trading platform (ORTrade), a host program that is not here: each call traces, as an
// Information event, what the platform was asked to do.
namespace ORTrade
{
    using System.Diagnostics;

    public class Platform
    {
        public void LaunchTradingApp(string componentXml)
        {
            Trace.TraceInformation("Platform: launch trading app", componentXml);
        }

        public void LaunchUpdateManager()
        {
            Trace.TraceInformation("Platform: launch the update manager");
        }

        public void OpenWorkspace(string path)
        {
            Trace.TraceInformation("Platform: open workspace", path);
        }
    }
}
