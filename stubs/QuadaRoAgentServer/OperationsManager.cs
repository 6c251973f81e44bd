// Replaces QuadaRoAgentServer's OperationsManager and Schedueler: the local store at start, and the
// subscriptions asked for each session.
namespace QuadaRoAgentServer
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using QuadaRoAgentCommon.datacontracts.enumerations;
    using QuadaRoAgentCommon.datacontracts.subscriptions;
    using QuadaRoAgentServer.applications;
    using QuadaRoAgentServer.packageProcess;
    using QuadaRoAgentServer.subscriptions;
    using QuadaRoNetworkLibrary;

    public class Schedueler
    {
        public delegate void UserPromptError(string caption, string content, string advancedContent);

        public delegate void DownloadEvent();

        public delegate void SubscriptionEvent();

        public event UserPromptError OnUserPromptError;

        public event DownloadEvent OnDownload;

        public event SubscriptionEvent OnSubscriptionReceived;

        /// <summary>
        /// Asks for the current session's subscriptions and applies the answer. The versions it
        /// marks Newer are then downloaded, and OnDownload follows.
        /// </summary>
        public void Execute()
        {
            int sessionId = ApplicationSingleton.Instance.getSessionID();
            if (sessionId <= 0)
            {
                this.OnUserPromptError?.Invoke("Not logged in",
                    "Log in to the trading platform to get your subscriptions.",
                    "There is no platform session (session " + sessionId + ").");
                return;
            }
            if (!ItemSingleton.Instance.LoadSubscriptions(sessionId))
            {
                return;
            }
            this.OnSubscriptionReceived?.Invoke();

            List<Strategy> newer = ItemSingleton.Instance.getCurrentItems().SelectMany(i => i.Versions)
                .Where(v => v.StatusValue == VersionStatus.Newer).ToList();
            if (newer.Count > 0)
            {
                PackageDownloader.Instance.Download(newer, () => this.OnDownload?.Invoke());
            }
        }
    }

    public class OperationsManager
    {
        public delegate void DelegateShowMigratingDialog(bool show);

        public event DelegateShowMigratingDialog OnShowMigratingDialog;

        public Schedueler scheduler = new Schedueler();

        /// <summary>
        /// Brings the local store up to date on a background thread, creating it when absent, with
        /// the migrating dialog shown meanwhile. From then on each session the platform logs in
        /// runs the scheduler.
        /// </summary>
        public void Start()
        {
            ApplicationSingleton.Instance.SessionChanged += delegate(int newID) { this.scheduler.Execute(); };
            Thread thread = new Thread(() =>
            {
                this.OnShowMigratingDialog?.Invoke(true);
                string store = Path.Combine(GeneralUtils.DataFolder, "local");
                Directory.CreateDirectory(Path.Combine(store, "packages"));
                Directory.CreateDirectory(Path.Combine(store, "settings"));
                this.OnShowMigratingDialog?.Invoke(false);
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
