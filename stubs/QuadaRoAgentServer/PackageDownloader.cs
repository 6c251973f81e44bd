// Replaces QuadaRoAgentServer's PackageDownloader: copies versions' packages from the package server
// into the agent's local store, &lt;data&gt;/local/packages/&lt;StrategyID&gt;/.
namespace QuadaRoAgentServer.packageProcess
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Logging;
    using QuadaRoAgentCommon.datacontracts.enumerations;
    using QuadaRoAgentCommon.datacontracts.subscriptions;
    using QuadaRoAgentCommon.serviceinterfaces.packageinfo;
    using QuadaRoAgentServer.subscriptions;
    using QuadaRoNetworkLibrary;

    public class PackageDownloader
    {
        public delegate void delDownloadCompleted();

        public delegate void FireConnectionIssueDelegate(string message);

        public event delDownloadCompleted OnDownloadCompleted;

        public event delDownloadCompleted OnDownloadStep;

        public event FireConnectionIssueDelegate ActionFireConnectionIssue;

        public static PackageDownloader Instance { get; } = new PackageDownloader();

        private static string LocalFolder(Strategy version)
        {
            return Path.Combine(GeneralUtils.DataFolder, "local", "packages", version.StrategyID.ToString());
        }

        /// <summary>
        /// Downloads the versions on a background thread; when the batch ends, raises
        /// OnDownloadCompleted and calls done.
        /// </summary>
        public void Download(List<Strategy> versions, Action done)
        {
            Thread thread = new Thread(() =>
            {
                foreach (Strategy version in versions)
                {
                    this.Download(version);
                }
                Trace.TraceInformation("Downloads finished",
                    new StatusInformation() { Type = StatusInformation.StatusInformationType.eNone });
                this.OnDownloadCompleted?.Invoke();
                done?.Invoke();
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private void Download(Strategy version)
        {
            string name = version.ItemName + " " + version.Number;
            string package = PackageInfoSingleton.Instance.GetPackageFolder(version);
            string error = package == null ? "The package server does not hold the package of " + name : null;
            try
            {
                if (package != null)
                {
                    ItemSingleton.Instance.SetVersionStatus(version, VersionStatus.Downloading);
                    this.OnDownloadStep?.Invoke();
                    Trace.TraceInformation("Downloading", name, new StatusInformation()
                    {
                        Type = StatusInformation.StatusInformationType.eWorkingInProgress,
                        Hint = "Downloading TradingApps",
                        Content = name
                    });
                    Directory.CreateDirectory(LocalFolder(version));
                    foreach (string file in Directory.GetFiles(package))
                    {
                        File.Copy(file, Path.Combine(LocalFolder(version), Path.GetFileName(file)), true);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                error = string.Format("Copying the package of {0} failed: {1}", name, ex.Message);
                this.ActionFireConnectionIssue?.Invoke(error);
            }

            if (error != null)
            {
                Trace.TraceError("Download failed", error, new StatusInformation()
                {
                    Type = StatusInformation.StatusInformationType.eErrorOccured,
                    Content = name,
                    Error = error
                });
                return;
            }
            ItemSingleton.Instance.SetVersionStatus(version, VersionStatus.Activating);
            ItemSingleton.Instance.SetVersionStatus(version, VersionStatus.Active);
        }

        /// <summary>
        /// True when the version's downloaded package holds a workspace (.wsp) file.
        /// </summary>
        public static bool HasWorkspace(Strategy version)
        {
            return FindWorkspace(version) != null;
        }

        /// <summary>
        /// Hands the downloaded package's workspace file to the platform.
        /// </summary>
        public static void OpenSampleWorkspace(Strategy version)
        {
            new ORTrade.Platform().OpenWorkspace(FindWorkspace(version));
        }

        private static string FindWorkspace(Strategy version)
        {
            string folder = LocalFolder(version);
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.wsp").FirstOrDefault() : null;
        }
    }
}
