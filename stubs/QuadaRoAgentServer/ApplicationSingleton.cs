// Replaces QuadaRoAgentServer's ApplicationSingleton: the agent's link to the trading platform. The
// platform is a host and is not here: its notifications are the public Notify calls at the end.
namespace QuadaRoAgentServer.applications
{
    using QuadaRoAgentCommon.datacontracts.enumerations;

    public class ApplicationSingleton
    {
        public delegate void OnLaunchTradingApp(string[] appComponentsXml);

        public delegate void OnSessionChanged(int newID);

        public delegate void OnFeedStatusChanged(int newStatus);

        public delegate void delShowDashboard();

        public delegate void delShowFreeTrialsEnvNotAllowWarning(string itemName);

        public delegate void delShowFreeTrialEndingWarning(string itemName);

        public event OnLaunchTradingApp TradingAppLaunched;

        public event OnSessionChanged SessionChanged;

        public event OnFeedStatusChanged FeedStatusChanged;

        public event delShowDashboard OnShowDashboard;

        public event delShowFreeTrialsEnvNotAllowWarning OnShowFreeTrialsEnvNotAllowWarning;

        public event delShowFreeTrialEndingWarning OnShowFreeTrialEndingWarning;

        /// <summary>
        /// Set while the program ends.
        /// </summary>
        public static bool closing;

        public static ApplicationSingleton Instance { get; } = new ApplicationSingleton();

        // Until the platform calls, there is no session and the feed is down.
        private int sessionId;
        private EFeedStatus feedStatus = EFeedStatus.Disconnected;
        private string userScreenName = string.Empty;
        private int userGroupId;

        public int getSessionID()
        {
            return this.sessionId;
        }

        public int getFeedStatus()
        {
            return (int)this.feedStatus;
        }

        public string getUserScreenName()
        {
            return this.userScreenName;
        }

        public int getUserGroupId()
        {
            return this.userGroupId;
        }

        public void LaunchTradingApp(string[] appComponentsXml)
        {
            this.TradingAppLaunched?.Invoke(appComponentsXml);
        }

        public void NotifySessionLoggedIn(int id, string screenName, int groupId)
        {
            this.sessionId = id;
            this.userScreenName = screenName;
            this.userGroupId = groupId;
            this.SessionChanged?.Invoke(id);
        }

        public void NotifyFeedStatus(EFeedStatus status)
        {
            this.feedStatus = status;
            this.FeedStatusChanged?.Invoke((int)status);
        }

        public void NotifyShowDashboard()
        {
            this.OnShowDashboard?.Invoke();
        }

        public void NotifyFreeTrialEnding(string itemName)
        {
            this.OnShowFreeTrialEndingWarning?.Invoke(itemName);
        }

        public void NotifyFreeTrialsEnvNotAllowed(string itemName)
        {
            this.OnShowFreeTrialsEnvNotAllowWarning?.Invoke(itemName);
        }
    }
}
