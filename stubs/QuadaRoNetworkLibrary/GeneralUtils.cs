// Replaces QuadaRoNetworkLibrary: the agent's trace hook, garbage collection, data folder and component types.
namespace QuadaRoNetworkLibrary
{
    using System;
    using System.Diagnostics;
    using System.IO;

    public static class GeneralUtils
    {
        /// <summary>
        /// Adds the listener to Trace.Listeners, so the agent's Trace calls reach it.
        /// </summary>
        public static TraceListener Listener
        {
            set { Trace.Listeners.Add(value); }
        }

        public static void CollectGarbage()
        {
            GC.Collect();
        }

        /// <summary>
        /// The folder named by QUADARO_DATA, else "data" beside the program. It holds the package
        /// server's packages/ and the agent's local store, local/.
        /// </summary>
        public static string DataFolder
        {
            get
            {
                return Environment.GetEnvironmentVariable("QUADARO_DATA")
                    ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            }
        }
    }
}

namespace QuadaRoNetworkLibrary.EasyLanguage
{
    public static class Services
    {
        /// <summary>
        /// The component type of a trading app.
        /// </summary>
        public const int WH_APPLICATION = 1;
    }
}
