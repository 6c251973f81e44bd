/*
 * This hidden tray form connects events from the application, scheduler, package downloader, item
 * store and dashboard to one AgentUI instance. Most handlers that touch the UI post their work to
 * the form's thread with BeginInvoke. Item and version changes go through UpdateVersionStatus,
 * which builds an Info record for each status and posts a call that marks the item active,
 * expiring or expired on the dashboard. Versions seen downloading or activating are recorded per
 * item in a map guarded by a static lock; the download-completed handler reads that map to fill
 * its dialog and then empties it. Form1_Load makes every subscription, and closing blocks until
 * two named external processes exit.
 */
namespace TalsaNia
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows.Forms;
    using System.Reflection;
    using QuadaRoNetworkLibrary;
    using QuadaRoAgentUI.Model;
    using QuadaRoAgentCommon;
    using QuadaRoAgentCommon.datacontracts;
    using QuadaRoAgentCommon.datacontracts.enumerations;
    using QuadaRoAgentCommon.serviceinterfaces.packageinfo;
    using QuadaRoAgentCommon.datacontracts.subscriptions;
    using QuadaRoAgentServer.subscriptions;
    using QuadaRoAgentServer.applications;
    using QuadaRoAgentServer.packageProcess;
    using QuadaRoAgentCommon.commonutils.subscriptions;
    using QuadaRoAgentServer;
    using QuadaRoAgentUI;
    using TelraRo;
    using System.Linq;
    using com.quadaro.commons;

    public partial class MainForm : Form
    {
        /// <summary>
        /// Holds one item together with the versions of it recorded as downloading or activating
        /// since the map was last cleared. Each version is keyed by its Name.
        /// </summary>
        protected class RecentItemInformation
        {
            /// <summary>
            /// Returns the backing dictionary itself, so callers read and change the same instance
            /// this object holds.
            /// </summary>
            public Dictionary<string, Strategy> Versions
            {
                get { return versions; }
            }

            public Item Item
            {
                get;
                set;
            }

            /// <summary>
            /// Adds the version only when no entry exists for its Name. If a later Strategy arrives
            /// with the same Name, it is ignored and the first instance stays. For example,
            /// recording v2, then v2 again, then v3 leaves two entries.
            /// </summary>
            public void UpdateVersion(Strategy version)
            {
                Strategy existing = null;
                Versions.TryGetValue(version.Name,out existing);
                if (existing == null)
                {
                    Versions.Add(version.Name, version);
                }
            }

            /// <summary>
            /// Keyed by Strategy.Name and filled only through UpdateVersion.
            /// </summary>
            protected Dictionary<string, Strategy> versions = new Dictionary<string, Strategy>();

        }
        /// <summary>
        /// Builds only the designer controls. All event wiring is in Form1_Load, so no handlers
        /// exist until the form loads.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Created only when the EnableLog setting is on, and null otherwise.
        /// listener_LogDispatcher checks for null before writing to it.
        /// </summary>
        protected LogForm logForm;

        public AutoResetEvent autoLoadCompletedEvent;
        protected EventWaitHandle completedLoad;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Static, so it is shared by every MainForm. It guards _recentlyDownloaded and the status
        /// switch in UpdateVersionStatus. Monitor locks are re-entrant on the same thread, so the
        /// nested locks in that switch do not deadlock. Neither does the clear call made while the
        /// completion handler already holds the lock.
        /// </summary>
        private static object locker = new object();

        /// <summary>
        /// Returns null when no entry exists for the name. Callers treat null as "not yet
        /// recorded".
        /// </summary>
        private RecentItemInformation GetRecentItemInformation(string itemName)
        {
            RecentItemInformation recentInfo = null;
            _recentlyDownloaded.TryGetValue(itemName, out recentInfo);
            return recentInfo;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException for a duplicate item name. GetRecentlyDownloaded
        /// calls this only after a failed lookup.
        /// </summary>
        private void AddRecentItemInformation(RecentItemInformation recentInfo)
        {
            _recentlyDownloaded.Add(recentInfo.Item.Name,recentInfo);
        }

        /// <summary>
        /// Returns a new list of the current values. Later additions or removals in the dictionary
        /// do not change which entries this list holds.
        /// </summary>
        private List<RecentItemInformation> getAllRecentInformation()
        {
            return new List<RecentItemInformation>(_recentlyDownloaded.Values);
        }

        /// <summary>
        /// Takes the lock even when the caller already holds it; re-entry on the same thread is
        /// allowed.
        /// </summary>
        private void clearAllRecentInformation()
        {
            lock (locker)
            {
                _recentlyDownloaded.Clear();
            }
        }

        /// <summary>
        /// Gets or creates the entry for item.Name. On creation it stores this Item instance, so
        /// later Item objects with the same name reuse the first one stored. Called from
        /// UpdateVersionStatus while the lock is held.
        /// </summary>
        protected RecentItemInformation GetRecentlyDownloaded(Item item)
        {

            RecentItemInformation recentInfo = GetRecentItemInformation(item.Name);
            if  (recentInfo == null)
            {
                recentInfo = new RecentItemInformation();
                recentInfo.Item = item;
                AddRecentItemInformation(recentInfo);
            }
            return recentInfo;

        }

        /// <summary>
        /// Keyed by Item.Name. UpdateVersionStatus fills it for Downloading and Activating
        /// versions. It is emptied after the download-completed dialog is built and when the
        /// update-versions button is handled.
        /// </summary>
        private Dictionary<string, RecentItemInformation> _recentlyDownloaded = new Dictionary<string,RecentItemInformation>();

        /// <summary>
        /// Every dashboard, dialog and status-bar change in this form goes through this instance.
        /// </summary>
        protected AgentUI agentUI = new AgentUI();
        

        /// <summary>
        /// Any exception thrown while closing is logged and not rethrown, so the menu click never
        /// fails visibly.
        /// </summary>
        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error("Error closing application using tray icon", ex);
            }
        }

        /// <summary>
        /// A second tray icon, separate from the designer's notifyIconTray. It is set up in
        /// Form1_Load, made visible by download events, and hidden when clicked or when the form
        /// closes.
        /// </summary>
        NotifyIcon notifyIconDownload = new NotifyIcon();

        /// <summary>
        /// The closing flag is set first, then the dashboard and download icon are hidden. Only
        /// after that does the thread block waiting for the external processes, so the UI is
        /// already gone while it waits.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {

            ApplicationSingleton.closing = true;
            
            agentUI.HideDashboard();

            notifyIconDownload.Visible = false;

            QuadaRoNetworkLibrary.GeneralUtils.CollectGarbage();

           WaitForELISToExit();

        }

        /// <summary>
        /// Looks up every running process under each of the two names and waits, with no timeout,
        /// for each to exit. It returns at once when none are running. Processes started after each
        /// lookup are not waited for.
        /// </summary>
        public void WaitForELISToExit()
        {

            var elis64 = System.Diagnostics.Process.GetProcessesByName("ELIS");
            foreach (System.Diagnostics.Process p in elis64)
            {
                p.WaitForExit();
            }

            var elis32 = System.Diagnostics.Process.GetProcessesByName("ELISD");
            foreach (System.Diagnostics.Process p in elis32)
            {
                p.WaitForExit();
            }
        }

        /// <summary>
        /// Shows the dashboard directly. Instance_OnShowDashboard posts this method with
        /// BeginInvoke rather than calling it.
        /// </summary>
        public void ShowAgentUI()
        {
            agentUI.ShowDashboard();

        }

        /// <summary>
        /// Keeps the form hidden and out of the taskbar so only the tray icons show. It then
        /// subscribes handlers to the application, log listener, downloader, dashboard, scheduler
        /// and item-store events. It ends by hiding all dialogs and showing the offline dialog,
        /// which stays until a session or feed change replaces it.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {

            this.ShowIcon = false;
            this.ShowInTaskbar = false;

            this.Hide();

            // Handlers on these application events that touch the dashboard post their work
            // through BeginInvoke. The session handler sets a few agentUI fields on the raising
            // thread.
            ApplicationSingleton.Instance.TradingAppLaunched += 
                new ApplicationSingleton.OnLaunchTradingApp(AgentApplication_TradingAppLaunched);
            ApplicationSingleton.Instance.SessionChanged += new ApplicationSingleton.OnSessionChanged(
                agentApplication_SessionChanged);
            ApplicationSingleton.Instance.FeedStatusChanged += new ApplicationSingleton.OnFeedStatusChanged(
                agentApplication_FeedStatusChanged);
            ApplicationSingleton.Instance.OnShowDashboard += new 
                ApplicationSingleton.delShowDashboard(Instance_OnShowDashboard);

            ApplicationSingleton.Instance.OnShowFreeTrialsEnvNotAllowWarning += new ApplicationSingleton.delShowFreeTrialsEnvNotAllowWarning(Instance_OnShowFreeTrialsEnvNotAllowWarning);

            ApplicationSingleton.Instance.OnShowFreeTrialEndingWarning += new ApplicationSingleton.delShowFreeTrialEndingWarning(Instance_OnShowFreeTrialEndingWarning);
            //subscribe to log listener to capture messages
            LogTraceListener listener = new LogTraceListener();
            // Plain log lines go to the log window; status information drives the cursor and the
            // status bar.
            listener.LogDispatcher += new LogTraceListener.LogDispatcherDelegate(listener_LogDispatcher);
            listener.StatusInfoDispatcher += new LogTraceListener.LogStatusInformationDispatcherDelegate(listener_StatusInfoDispatcher);
            listener.MainForm = this;

            // Registered globally so messages routed through GeneralUtils reach the two handlers
            // above.
            QuadaRoNetworkLibrary.GeneralUtils.Listener = listener;

            // Only with this setting on are the log window opened and the tray menu entry for it
            // shown. Otherwise logForm stays null.
            if (TelraRo.Properties.Settings.Default.EnableLog)
            {
                logForm = new LogForm();
                logForm.Show();

                this.launchLogWindowToolStripMenuItem.Visible = true;
            }

            // The status window is initialized before any event that can update the status bar is
            // hooked.
            agentUI.InitStatusWindow();
            agentUI.OnRefreshSubscriptions += new AgentUI.RefreshSubscriptions(agentUI_OnRefreshSubscriptions);
            // Attach 
            PackageDownloader.Instance.OnDownloadCompleted += new PackageDownloader.delDownloadCompleted(
                agentUI_OnDownloadsCompleted);

            // Step and completion events share one delegate type. Both handlers post their work to
            // the UI thread.
            PackageDownloader.Instance.OnDownloadStep += new PackageDownloader.delDownloadCompleted(agentUI_OnDownloadsStep);

            // Attach
            PackageDownloader.Instance.ActionFireConnectionIssue += 
                new PackageDownloader.FireConnectionIssueDelegate(InstanceActionFireConnectionIssue);
            // The downloader, the package info store and the item store all report connection
            // issues to the same handler. That handler shows the dialog on the UI thread with the
            // message it receives.
            PackageInfoSingleton.Instance.ActionFireConnectionIssue += 
                new PackageInfoSingleton.FireConnectionIssueDelegate(InstanceActionFireConnectionIssue);

            // Static dashboard events. Every handler here casts its tag to Strategy, except
            // OnVersionRequiredClicked, which ignores it.
            DashboardEventManager.OnViewWorkspaceClick += new DashboardEventManager.OnSelectDelegate(agentUI_OnWorkspaceClicked);
            DashboardEventManager.OnSubscribeClick += new DashboardEventManager.OnSelectDelegate(OnSubscribeClicked);
            DashboardEventManager.OnVersionRequiredClick += new DashboardEventManager.OnSelectDelegate(OnVersionRequiredClicked);
            DashboardEventManager.OnMoreInfoClick += new DashboardEventManager.OnSelectDelegate(OnMoreInfoClicked);
            DashboardEventManager.OnRemoveProductClick += new DashboardEventManager.OnSelectDelegate(OnRemoveProductClicked);
            

            agentUI.OnUpdateButtonClicked += new AgentUI.UpdateButtonClickedDelegate(agentUI_OnUpdateButtonClicked);
            agentUI.OnUpdateVersionsButtonClicked += 
                new AgentUI.UpdateButtonClickedDelegate(agentUI_OnUpdateVersionsButtonClicked);
            agentUI.OnUpdateDailyLogicDisplay += new AgentUI.UpdateDailyLogicClickedDelegate(agentUI_OnUpdateDailyLogicDisplay);
            agentUI.OnUpdateWorkspaceButton += new AgentUI.UpdateWorkspaceButtonAsync(UpdateViewWorkspaceButtomAsync);
            agentUI.OnLaunchTradingApp += new AgentUI.LaunchTradingAppDelegate(agentUI_OnLaunchTradingApp);
            
            // Item and version notifications are hooked after the dashboard and downloader events.
            hookItemandVersionNotifications();

            // Scheduler prompts, download completions, migration notices and subscription arrivals
            // are each posted, or re-evaluated, on the UI thread by their handlers.
            Program.manager.scheduler.OnUserPromptError += new Schedueler.UserPromptError(scheduler_OnUserPromptError);
            Program.manager.scheduler.OnDownload += new Schedueler.DownloadEvent(scheduler_OnDownloadComplete);

            Program.manager.OnShowMigratingDialog += new OperationsManager.DelegateShowMigratingDialog(ShowMigratingDialog);

            Program.manager.scheduler.OnSubscriptionReceived += new Schedueler.SubscriptionEvent(scheduler_OnSubscriptionReceived);

            // Start state: every dialog hidden, then only the offline dialog shown.
            agentUI.HideDialogs();
            agentUI.ShowWorkOfflineDialog(true);
            
            // The icon is configured here but left hidden. _agentUI_OnDownloadsStep makes it
            // visible. A balloon click and a double-click both hide it again and open the
            // dashboard.
            notifyIconDownload.Icon = TelraRo.Properties.Resources.TASIcon;
             notifyIconDownload.BalloonTipTitle = "QuadaRo";
             notifyIconDownload.BalloonTipText = "Downloading TradingApps";
             notifyIconDownload.Text = "QuadaRo TradingApp Store";
             notifyIconDownload.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
             notifyIconDownload.BalloonTipClicked += new System.EventHandler(this.notifyIconDownload_BalloonTipClicked);
            notifyIconDownload.DoubleClick += new System.EventHandler(notifyIconDownload_BalloonTipClicked);
            
        }

        /// <summary>
        /// ItemAdded and ItemUpdated share Session_ItemChanged. ItemRemoved takes the removal path.
        /// VersionUpdated goes to an empty handler.
        /// </summary>
        private void hookItemandVersionNotifications()
        {
            ItemSingleton.Instance.ItemAdded += new ItemSingleton.ItemChanged(Session_ItemChanged);
            ItemSingleton.Instance.ItemUpdated += new ItemSingleton.ItemChanged(Session_ItemChanged);
            ItemSingleton.Instance.ItemRemoved += new ItemSingleton.ItemChanged(Session_ItemRemoved);
            ItemSingleton.Instance.VersionUpdated += new ItemSingleton.VersionChanged(Session_ItemVersionUpdated);
            ItemSingleton.Instance.VersionStatusUpdated += new ItemSingleton.VersionStatusChanged(Instance_VersionStatusUpdated);
            ItemSingleton.Instance.PendingUpdatesAvailable+=new Action(InstancePendingUpdatesAvailable);
            ItemSingleton.Instance.ActionFireConnectionIssue += new ItemSingleton.FireConnectionIssueDelegate(InstanceActionFireConnectionIssue);

        }

        /// <summary>
        /// Posts the dialog call to the UI thread and returns without waiting for it to run.
        /// </summary>
        private void InstanceActionFireConnectionIssue(string message)
        {
            this.BeginInvoke(new DelegateUtils.StringParameter(TriggerFireConnectionIssue), message);
        }

        private void TriggerFireConnectionIssue(string message)
        {
            agentUI.DisplayConnectionIssueDialog(true, message);
        }



        /// <summary>
        /// Posts the versions dialog to the UI thread; the event itself carries no data.
        /// </summary>
        private void InstancePendingUpdatesAvailable()
        {
            this.BeginInvoke(new DelegateUtils.NoParameter(TriggerInstancePendingUpdatesAvailable));
        }

        private void TriggerInstancePendingUpdatesAvailable()
        {
            agentUI.DisplayVersionsDialog();
            
        }

        /// <summary>
        /// Forwards to the non-removal path. UpdateVersionStatus builds the Info on the calling
        /// thread and posts only the dashboard call.
        /// </summary>
        void Instance_VersionStatusUpdated(Strategy version, VersionStatus status)
        {
            UpdateVersionStatus(version, status);
        }

        /// <summary>
        /// Null or empty names are ignored. Otherwise the trial dialog is posted with true as its
        /// second argument; the ending-warning handler below passes false.
        /// </summary>
        public void Instance_OnShowFreeTrialsEnvNotAllowWarning(string itemName)
        {
            if (!string.IsNullOrEmpty(itemName))
            {
                this.BeginInvoke(new ShowTrialExpirationDialogDelegate(ShowTrialExpirationDialog), itemName, true);
            }
        }

        private void Instance_OnShowFreeTrialEndingWarning(string itemName)
        {
            if (!string.IsNullOrEmpty(itemName))
            {
                this.BeginInvoke(new ShowTrialExpirationDialogDelegate(ShowTrialExpirationDialog), itemName,false);
            }
        }

        /// <summary>
        /// Returns the last Strategy in the item's Versions list; for [v1, v2, v3] that is v3. It
        /// returns null when the item is unknown or has no versions, and also when the lookup
        /// throws, which is logged.
        /// </summary>
        private Strategy getVersion(string itemName)
        {
            Strategy version = null;
            try
            {
                Item item = ItemSingleton.Instance.getItemByName(itemName);

                if (item != null && item.Versions.Count > 0)
                {
                    version = item.Versions[item.Versions.Count - 1];
                }
                
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(string.Format("Error finding the version, itemName: {0}.", itemName), ex);
            }

            return version;
        }

        /// <summary>
        /// Builds one Info for the item's latest version and adds it to the trial-expiration
        /// dialog. If no version is found, it returns early and nothing is shown. An
        /// ArgumentException while adding still counts as created, so the dashboard and dialog are
        /// shown anyway. Any other exception is logged and nothing is shown.
        /// </summary>
        private void ShowTrialExpirationDialog(string itemName, bool isSimulator)
        {
            bool windowCreated = false;
            try
            {
                Strategy version = getVersion(itemName);
                if (version == null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Unable to find the strategy: {0}",itemName);
                    return;
                }

                QuadaRoAgentUI.Interactions.Info itemInfo = new QuadaRoAgentUI.Interactions.Info();
                itemInfo.name = itemName;
                itemInfo.status = QuadaRoAgentUI.Interactions.Status.eReady;
                itemInfo.tagData = version;
                itemInfo.ActiveVersionNumber = version.Number;
                itemInfo.expiration = version.Expiration;
                // Counts as having a workspace when one exists for the version or when the version
                // contains a trading app.
                itemInfo.hasWorkspace = HasWorkspace(version) || VersionUtils.ContainsTradingApp(version);
                itemInfo.targetForWorkspace = version;
                itemInfo.association = version.Association;
                itemInfo.trialFinalization = version.TrialFinalization;
                // The minimum build is the first entry in Builds, or an empty string when the list
                // is empty.
                itemInfo.MinBuild = version.Builds.Count > 0 ? version.Builds[0] : string.Empty;

                agentUI.AddTrailExpDialog(itemInfo);

                windowCreated = true;
            }
            catch (ArgumentException ae)
            {
                windowCreated = true;
                Log4NetHelper.LogInstance.Warn("Exception thrown while adding elements to the trial expiration window", ae);
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error("Exception thrown while showing the trial expiration window", ex);
            }
            finally
            {
                // The finally block also runs after the early return above; the flag is still
                // false then, so nothing opens.
                if (windowCreated)
                {
                    agentUI.ShowDashboard();
                    agentUI.ShowTrailExpDialog();
                }
            }

        }

        /// <summary>
        /// Posts ShowAgentUI so the dashboard opens on the UI thread.
        /// </summary>
        void Instance_OnShowDashboard()
        {
            this.BeginInvoke(new DelegateUtils.NoParameter(ShowAgentUI));
        }

        /// <summary>
        /// Calls ShowAgentUI directly on the caller's thread, without BeginInvoke.
        /// </summary>
        void objRepository_OnActivateServer()
        {
            ShowAgentUI();
        }

        /// <summary>
        /// Posts the call that hides the connecting dialog, then posts the welcome decision. Both
        /// run on the UI thread in that order. The item list is read on the calling thread.
        /// </summary>
        void scheduler_OnSubscriptionReceived()
        {
            this.BeginInvoke(new DelayShowDelegate(showConnectingDialog), false);
            analyzeWelcome();
        }

        /// <summary>
        /// Passes true when the current item list is null or empty. With zero items the UI later
        /// shows the no-subscriptions dialog; with any items it passes false.
        /// </summary>
        private void analyzeWelcome()
        {
            List<Item> items = ItemSingleton.Instance.getCurrentItems();
            this.BeginInvoke(new DelayShowDelegate(showWelcome), (items == null || items.Count == 0));
        }

        /// <summary>
        /// True shows the "No subscriptions found" dialog. False calls ShowWelcomeDialog with
        /// false.
        /// </summary>
        private void showWelcome(bool show)
        {
            if (show)                
            {
                agentUI.ShowDialog("No subscriptions found", string.Empty, string.Empty);             
            }
            else
            {
                agentUI.ShowWelcomeDialog(show);
            }
        }

        /// <summary>
        /// Posts the migrating-dialog change to the UI thread.
        /// </summary>
        private void ShowMigratingDialog(bool show)
        {
            this.BeginInvoke(new DelayShowDelegate(agentUI.ShowMigratingDialog), show);
        }

        /// <summary>
        /// True hides the offline dialog before showing the connecting dialog. False only hides the
        /// connecting dialog and leaves the offline dialog as it is.
        /// </summary>
        private void showConnectingDialog(bool show)
        {
            if (!show)
            {
                agentUI.ShowConnectingDialog(false);
            }
            else
            {
                agentUI.ShowWorkOfflineDialog(false);
                agentUI.ShowConnectingDialog(true);
            }
        }

        /// <summary>
        /// Re-runs the welcome decision after each scheduler download.
        /// </summary>
        void scheduler_OnDownloadComplete()
        {
            analyzeWelcome();
        }

        /// <summary>
        /// Saves the dashboard's daily-display choice for the current session.
        /// </summary>
        void agentUI_OnUpdateDailyLogicDisplay(bool display)
        {
            SaveDailyLogicDisplay(display);
        }

        /// <summary>
        /// Store the setting in DB related to the Daily display for the current User
        /// </summary>
        /// <param name="display"></param>
        private void SaveDailyLogicDisplay(bool display)
        {
            // With no positive session ID nothing is stored.
            int sessionId = ApplicationSingleton.Instance.getSessionID();
            if (sessionId <= 0)
                return;

            // Reads the existing settings first so other stored fields are kept. Only SessionId
            // and DisableDailyDisplay are overwritten before the write.
            LocalSetting settings = VersionUtils.ReadSetting(sessionId);
            settings.SessionId = sessionId;
            settings.DisableDailyDisplay = display;

            VersionUtils.StoreSetting(sessionId, settings);
        }

        /// <summary>
        /// The tag is cast directly to List&lt;Strategy&gt;, so a tag of another type throws. A
        /// null list does nothing. The recent-download map is cleared before the session check, so
        /// it is emptied even when the method returns early because there is no session or the list
        /// is empty.
        /// </summary>
        void agentUI_OnUpdateVersionsButtonClicked(object tag)
        {
            List<Strategy> versions = (List<Strategy>)tag;

            if (versions!=null)
            {
                clearAllRecentInformation();

                int sessionID = ApplicationSingleton.Instance.getSessionID();

                if (sessionID <= 0)
                {
                    Log4NetHelper.LogInstance.Debug("Executing Session < 0=" + sessionID);
                    return;
                }

                if (versions.Count == 0)
                {
                    return;
                }

                // Asks the item store to update all listed versions to their latest for this
                // session.
                ItemSingleton.Instance.FireAllLatestVersionUpdate(sessionID, versions);
                
            }
        }

        /// <summary>
        /// Turns each Strategy in the tag into one dashboard Info and shows the version-update
        /// view. Any exception, including a failed cast of the tag, is logged and no view is shown.
        /// </summary>
        void agentUI_OnUpdateButtonClicked(object tag)
        {
            // transform TSU in TAS dashboard items
            try
            {
                List<QuadaRoAgentUI.Interactions.Info> infoList = new List<QuadaRoAgentUI.Interactions.Info>();
                foreach (Strategy version in (List<Strategy>)tag)
                {
                    QuadaRoAgentUI.Interactions.Info itemInfo = new QuadaRoAgentUI.Interactions.Info()
                    {
                        name = version.ItemName,
                        ActiveVersionNumber = version.Number,
                        status = QuadaRoAgentUI.Utils.GeneralUtils.GetStatusfromVersionStatus (version.StatusValue),
                        tagData = version,
                        expiration = version.Expiration,
                        hasWorkspace = HasWorkspace(version),
                        targetForWorkspace = version,
                        ID = version.StrategyID,
                        association = version.Association,
                        trialFinalization = version.TrialFinalization,
                        MinBuild = version.Builds.Count > 0 ? version.Builds[0] : string.Empty,
                        
                    };
                    infoList.Add(itemInfo);

                }

                // The daily-display flag stays false when there is no positive session, so the
                // view is shown as if daily display were enabled.
                int sessionID = ApplicationSingleton.Instance.getSessionID();
                bool dailyDisplayDisabled = false;
                if (sessionID > 0)
                {
                    dailyDisplayDisabled = VersionUtils.ReadSetting(sessionID).DisableDailyDisplay;
                }


                agentUI.DisplayDashboardVersionUpdateUi(infoList, dailyDisplayDisabled);

            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error("Exception thrown while clicking on item in dashboard", ex);
            }
        }

        /// <summary>
        /// If there's more than one Trading App in the item, tAppName should be specified (aka progId)
        /// </summary>
        /// <param name="product"></param>
        /// <param name="tAppName"></param>
        void agentUI_OnLaunchTradingApp(QuadaRoAgentCommon.datacontracts.subscriptions.Strategy product, string tAppName)
        {
            // Keeps only components whose whType marks them as applications.
            List<QuadaRoAgentCommon.datacontracts.subscriptions.Component> taComponents = product.Components.Where(
                x => x.whType == QuadaRoNetworkLibrary.EasyLanguage.Services.WH_APPLICATION).ToList();

            // A non-empty tAppName keeps the components whose ProgId, formatted with the invariant
            // culture, equals it. An empty name keeps just the first application component. For
            // example, with three application components and "", only the first is serialized.
            string[] strComponentsXml = VersionUtils.SerializeTradingAppComponents(
                tAppName.Length > 0 ?
                    taComponents.Where(x => x.ProgId.ToString(System.Globalization.CultureInfo.InvariantCulture) == tAppName).ToList() :
                    taComponents.Take(1).ToList());

            // The launch is first reported through ApplicationSingleton, then the first serialized
            // entry is passed to the platform launcher. Only that first entry is launched and
            // logged.
            QuadaRoAgentServer.applications.ApplicationSingleton.Instance.LaunchTradingApp(strComponentsXml);
            // if ELISBrowser or ELISBootstrap is not opened, autoLaunch that app, else OLATrading will look for the DF signature

            ORTrade.Platform tradingApp = new ORTrade.Platform();
            tradingApp.LaunchTradingApp(strComponentsXml[0]);
            Log4NetHelper.LogInstance.Debug(string.Format("_OnLaunchTradingApp : LaunchTradingApp( {0})",strComponentsXml[0]));
            agentUI.HideDashboard();
        }

        /// <summary>
        /// Ignores the tag. It launches the update manager and hides the dashboard.
        /// </summary>
        private void OnVersionRequiredClicked(object tag)
        {
            Log4NetHelper.LogInstance.Debug(string.Format("{0}: Launching UpdateManager", MethodBase.GetCurrentMethod().Name));
            ORTrade.Platform tradingApp = new ORTrade.Platform();
            tradingApp.LaunchUpdateManager();
            agentUI.HideDashboard();
        }

        /// <summary>
        /// Hides the dashboard sub-views, then opens the subscription page for the item name
        /// converted by GetSeoFriendlyName.
        /// </summary>
        private void OnSubscribeClicked(object tag)
        {
            agentUI.HideDashboardSubViews();
            AgentUI.ShowSubscriptionPage(AgentUI.GetSeoFriendlyName(((QuadaRoAgentCommon.datacontracts.subscriptions.Strategy)tag).ItemName));
        }

        /// <summary>
        /// When the version has a workspace, it opens the sample workspace and hides the dashboard.
        /// Otherwise it counts the version's trading apps: exactly one is launched at once with an
        /// empty name, which selects the first app. More than one opens a picker. None does
        /// nothing. A null tag passes the cast and does nothing.
        /// </summary>
        void agentUI_OnWorkspaceClicked(object tag)
        {
            QuadaRoAgentCommon.datacontracts.subscriptions.Strategy version = 
                (QuadaRoAgentCommon.datacontracts.subscriptions.Strategy)tag;
            if (version != null)
            {
                if (!HasWorkspace(version))
                {
                    int componentListCount = 0;
                    //At this point we'll know if the item has more than 1 trading app
                    if (VersionUtils.ContainsTradingApp(version, ref componentListCount))
                    {
                        if (componentListCount == 1)
                        {
                            //automatically launch because there's only one TA
                            agentUI_OnLaunchTradingApp(version, "");
                        }
                        else if (componentListCount > 1)
                        {
                            //show dropdown to select from list of TAs
                            agentUI.DisplayDashboardTradingAppUi(version);
                        }
                    }
                }
                else
                {
                    PackageDownloader.OpenSampleWorkspace(version);
                    agentUI.HideDashboardSubViews();
                    agentUI.HideDashboard();
                }
            }
        }


        /// <summary>
        /// Only logs the launch; no UI change follows.
        /// </summary>
        void AgentApplication_TradingAppLaunched(string[] appComponentsXml)
        {
            Log4NetHelper.LogInstance.Debug("agentApplication_TradingAppLaunched");
        }

        /// <summary>
        /// Copies the ID, Content, DisplayTime and Label of the store's Status into a new
        /// StatusObject.
        /// </summary>
        private StatusObject getStatatusObjectOfReasonStatus(Status rstatus)
        {
            StatusObject sStatus = new StatusObject();
            sStatus.ID = rstatus.ID;
            sStatus.Content = rstatus.Content;
            sStatus.DisplayTime = rstatus.DisplayTime;
            sStatus.Label = rstatus.Label;
            return sStatus;
        }

        /// <summary>
        /// Looks up the status by ID in the item store and converts it. UpdateVersionStatus reads
        /// only the Label.
        /// </summary>
        private StatusObject LookupStatus(int statusID)
        {
            Status returnStatus = ItemSingleton.Instance.getStatusByID(statusID);
            return getStatatusObjectOfReasonStatus(returnStatus);
        }

        /// <summary>
        /// Posts the completion work to the UI thread. Only the posting is inside the try block;
        /// failures in the posted work are caught by _agentUI_OnDownloadsCompleted itself.
        /// </summary>
        void agentUI_OnDownloadsCompleted()
        {
            Log4NetHelper.LogInstance.Debug("download completed");

            try
            {
                
                this.BeginInvoke(new DelegateUtils.NoParameter(_agentUI_OnDownloadsCompleted));
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error("Error dowloadd completed.", ex);
            }

        }

        /// <summary>
        /// Posts the step work to the UI thread, with the same split of error handling as the
        /// completion handler.
        /// </summary>
        void agentUI_OnDownloadsStep()
        {
            Log4NetHelper.LogInstance.Debug("download step");

            try
            {
                this.BeginInvoke(new DelegateUtils.NoParameter(_agentUI_OnDownloadsStep));
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error("Error download step.", ex);
            }
        }

        /// <summary>
        /// Runs on the UI thread. It pauses 500 ms, clears the download dialog, then adds one or
        /// more entries for each recorded item. Finally it shows a "Downloading Completed" balloon
        /// and empties the recent-download map.
        /// </summary>
        void _agentUI_OnDownloadsCompleted()
        {
            try
            {
                bool isSimulator = false;
                System.Threading.Thread.Sleep(500);
                Log4NetHelper.LogInstance.Debug("download completed - > clearing the download dialog");
                agentUI.ClearDownloadDialog();

                // Held from the copy to the clear, so a version recorded meanwhile waits for the
                // next dialog instead of being cleared unannounced.
                lock (locker)
                {
                    // The snapshot count becomes each entry's count field, so every entry from
                    // this pass carries the number of items, not the number of versions.
                    List<RecentItemInformation> recentDownload = getAllRecentInformation();
                    int autoInstalled = 0;
                    Log4NetHelper.LogInstance.DebugFormat("download completed - > we have {0} items to analyze",recentDownload.Count);

                    foreach (RecentItemInformation itemInfo in recentDownload)
                    {
                        Log4NetHelper.LogInstance.DebugFormat("Analizing item {0} to the recently added", itemInfo.Item.Name);
                        string itemName = itemInfo.Item.Name;

                        // check if it contains a simulator version
                        if (!isSimulator)
                        {
                            // The flag stays true once set. It becomes true for the first item
                            // that has zero or one Active versions.
                            isSimulator = itemInfo.Item.Versions.Count(c => c.StatusValue == VersionStatus.Active) <=1;
                        }

                        // This branch applies when the item has more than one version and the
                        // number recorded differs from the item's total; each recorded version
                        // then gets its own entry. Otherwise one entry is built from the item's
                        // latest version. For example, 3 versions with 1 recorded takes this
                        // branch. 2 versions with both recorded, or any single-version item, takes
                        // the other.
                        if (itemInfo.Item.Versions.Count > 1 && itemInfo.Item.Versions.Count != itemInfo.Versions.Values.Count)
                        {

                            // One Info object is reused for every recorded version in the loop.
                            // Its fields are overwritten before each add.
                            QuadaRoAgentUI.Interactions.Info info = new QuadaRoAgentUI.Interactions.Info();

                            foreach (Strategy v in itemInfo.Versions.Values)
                            {
                                // Versions whose MinorVersion marks them as auto-install are
                                // counted and left out of the dialog.
                                if (VersionUtils.IsAutoInstallProduct(v.MinorVersion))
                                {
                                    autoInstalled++;
                                }
                                else
                                {
                                    // Entries in this branch are named by the version's Name; the
                                    // other branch uses the item's name.
                                    info.name = v.Name;
                                    info.status = QuadaRoAgentUI.Interactions.Status.eReady;
                                    info.tagData = v;
                                    info.expiration = v.Expiration;
                                    info.hasWorkspace = HasWorkspace(v) || VersionUtils.ContainsTradingApp(v);
                                    info.targetForWorkspace = v;
                                    info.ActiveVersionNumber = v.Number;
                                    info.trialFinalization = v.TrialFinalization;
                                    info.association = v.Association;
                                    info.MinBuild = v.Builds.Count > 0 ? v.Builds[0] : string.Empty;
                                    info.count = recentDownload.Count;

                                    agentUI.AddDownloadItemToDialog(info);
                                    Log4NetHelper.LogInstance.DebugFormat("item {0} added to the dialog", itemInfo.Item.Name);


                                }
                            }
                        }
                        else
                        {
                            QuadaRoAgentUI.Interactions.Info info = new QuadaRoAgentUI.Interactions.Info();

                            {
                                // Uses the last version in the item's list, whether or not it was
                                // the one recorded.
                                Strategy v = itemInfo.Item.Versions[itemInfo.Item.Versions.Count - 1];

                                if (VersionUtils.IsAutoInstallProduct(v.MinorVersion))
                                {
                                    autoInstalled++;
                                }
                                else
                                {
                                    info.name = itemName;
                                    info.status = QuadaRoAgentUI.Interactions.Status.eReady;
                                    info.tagData = v;
                                    info.expiration = v.Expiration;
                                    info.hasWorkspace = HasWorkspace(v) || VersionUtils.ContainsTradingApp(v);
                                    info.targetForWorkspace = v;
                                    info.count = recentDownload.Count;
                                    info.ActiveVersionNumber = v.Number;
                                    info.association = v.Association;
                                    info.trialFinalization = v.TrialFinalization;
                                    info.MinBuild = v.Builds.Count > 0 ? v.Builds[0] : string.Empty;

                                    Log4NetHelper.LogInstance.DebugFormat("item {0} added to the dialog", itemInfo.Item.Name);

                                    agentUI.AddDownloadItemToDialog(info);
                                }
                            }
                        }
                    }

                    Log4NetHelper.LogInstance.DebugFormat("recents count {0} ", recentDownload.Count);

                    // Reuses the download icon. It stays visible after this until the user clicks
                    // it, and the step handler below shows its balloon only while the icon is
                    // hidden.
                    notifyIconDownload.BalloonTipText = "Downloading Completed";
                        notifyIconDownload.Visible = true;
                        notifyIconDownload.ShowBalloonTip(10000);

                    // Cleared while still holding the lock, so versions recorded after the
                    // snapshot wait for the next dialog.
                    clearAllRecentInformation();
                }


            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Shows the "Downloading TradingApps" balloon only when the download icon is hidden, so
        /// repeated steps do not pop it up again. After a completed download the icon stays visible
        /// until clicked, so steps of the next download show no new balloon until then.
        /// </summary>
        void _agentUI_OnDownloadsStep()
        {
            try
            {
                if (!notifyIconDownload.Visible)
                {
                    notifyIconDownload.BalloonTipText = "Downloading TradingApps";
                    notifyIconDownload.Visible = true;
                    notifyIconDownload.ShowBalloonTip(10000);
                }

            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(ex.Message, ex);
            }
        }


        /// <summary>
        /// Hiding the icon lets the next download step show its balloon again.
        /// </summary>
        private void notifyIconDownload_BalloonTipClicked(object sender, EventArgs e)
        {
            notifyIconDownload.Visible = false;
            agentUI.ShowDashboard();
        }

        /// <summary>
        /// Balloon clicks on the permanent tray icon open the log window.
        /// </summary>
        private void notifyIconTray_BalloonTipClicked(object sender, EventArgs e)
        {
            logForm.Show();
        }


        /// <summary>
        /// Messages are dropped when logging is off and no log window exists.
        /// </summary>
        void listener_LogDispatcher( string text, System.Diagnostics.TraceEventType  eventType)
        {
            if (logForm != null)
            {
                logForm.Add(text, eventType);

            }
        }

        /// <summary>
        /// Posts the error prompt to the UI thread with its caption, content and advanced text.
        /// </summary>
        void scheduler_OnUserPromptError(string caption, string content, string advancedContent)
        {
            this.BeginInvoke(new DelayShowDialog(agentUI.ShowDialog), caption,content, advancedContent);
                
        }

        /// <summary>
        /// Posts the scheduler run to the UI thread, so the refresh executes there rather than on
        /// the caller's thread.
        /// </summary>
        void agentUI_OnRefreshSubscriptions()
        {
            this.BeginInvoke(new DelegateUtils.NoParameter(Program.manager.scheduler.Execute));
        }

        /// <summary>
        /// Opens the dashboard from the tray menu.
        /// </summary>
        private void launchDashboardToolStripMenuItem_Click(object sender, EventArgs e)
        {
            agentUI.ShowDashboard();
        }

        #region
        /***************EVENTS FROM AGENT**********************/

        void agentApplication_SessionChanged(int newID)
        {
            // Zero or negative session IDs are only logged.
            Log4NetHelper.LogInstance.InfoFormat("Session has changed: {0}", newID);
            if (newID > 0)
            {
                // A disconnected feed at login shows the connecting dialog before the items are
                // rebuilt.
                if (ApplicationSingleton.Instance.getFeedStatus() == (int)EFeedStatus.Disconnected)
                {
                    this.BeginInvoke(new DelayShowDelegate(showConnectingDialog), true);
                }
                // Posts the full rebuild of the dashboard items.
                this.BeginInvoke(new DelegateUtils.NoParameter(UpdateItems));
                // The calling thread pauses 100 ms, then sets the status-dialog prompt flag and
                // the user's screen name and group ID directly on agentUI.
                System.Threading.Thread.Sleep(100);
                this.agentUI.PromptUserWithStatusDialog = true;
                this.agentUI.setUserScreenName(ApplicationSingleton.Instance.getUserScreenName());
                this.agentUI.setUserGroupId(ApplicationSingleton.Instance.getUserGroupId());
            }
        }
        void agentApplication_FeedStatusChanged(int newStatus)
        {
            // The property is set on the calling thread before posting. UpdateFeedStatus reads it
            // when it runs, so each posted call uses the most recent status.
            FeedStatus = (EFeedStatus)newStatus;

            this.BeginInvoke(new DelegateUtils.NoParameter(UpdateFeedStatus));

        }

        /***************END EVENTS FROM AGENT********************/
        #endregion

        #region
        /*****************EVENTS FROM ONLINE SESSION **********************/

        void Session_ItemChanged(Item item)
        {
            // Added and updated items are handled the same way: every version is refreshed.
            updateItem(item);
        }

        /// <summary>
        /// Refreshes each version with its own current status, in list order. Each resulting
        /// dashboard call is posted in that order.
        /// </summary>
        private void updateItem(Item item)
        {
            foreach (Strategy s in item.Versions)
            {
                UpdateVersionStatus(s, s.StatusValue);
            }
        }

        /// <summary>
        /// The first version serves only to carry the item's name into the removal path; the status
        /// passed is ignored there. An item with no versions is not removed.
        /// </summary>
        void Session_ItemRemoved(Item item)
        {
            if (item != null && item.Versions.Count>0)
            {
                UpdateVersionStatus(item.Versions[0], VersionStatus.Active, true);
            }
        }

        /// <summary>
        /// Version updates need no dashboard change here.
        /// </summary>
        void Session_ItemVersionUpdated(Item item, Strategy version)
        {
        }
        #endregion

        /*****************END EVENTS FROM ONLINE SESSION*******************/


        /***************FUNCTIONS TO UPDATE*****************/
        protected delegate void MarkAsActiveDelegate(QuadaRoAgentUI.Interactions.Info itemInfo);
        /// <summary>
        /// Same signature as MarkAsActiveDelegate. UpdateVersionStatus uses it for the expiring and
        /// expired markers.
        /// </summary>
        protected delegate void MarkItemAsExpiringExpired(QuadaRoAgentUI.Interactions.Info itemInfo);

        /// <summary>
        /// Non-removal path used by the item-store and rebuild handlers.
        /// </summary>
        protected void UpdateVersionStatus(Strategy version, VersionStatus status)
        {
            UpdateVersionStatus(version, status, false);
        }

         /// <summary>
         /// Resets the dashboard, then re-adds every version of every current item with its own
         /// status. If no items exist but a subscription has been received, it shows the
         /// no-subscriptions dialog instead.
         /// </summary>
         protected void UpdateItems()
        {
            agentUI.Reset();

            List<Item> items = ItemSingleton.Instance.getCurrentItems();
            if (items.Count > 0)
            {
                foreach (Item item in items)
                {
                    foreach (Strategy version in item.Versions)
                    {
                        UpdateVersionStatus(version, version.StatusValue, false);
                    }
                }
            }
            else if (ItemSingleton.Instance.SubscriptionReceived())
            {
                agentUI.ShowDialog("No subscriptions found", string.Empty, string.Empty);
            }
        }
         /// <summary>
         /// Runs on the UI thread after agentApplication_FeedStatusChanged posts it.
         /// </summary>
         protected void UpdateFeedStatus()
         {
             // True only for Disconnected, which shows the offline dialog. The call is posted
             // again, so the dialog change runs on a later turn of the message loop.
             bool updateFlag = FeedStatus == EFeedStatus.Disconnected;
             this.BeginInvoke(new DelayShowDelegate(agentUI.ShowWorkOfflineDialog), updateFlag);
         }

         /// <summary>
         /// With a positive session and at least one version, it targets the last version and
         /// reports whether that version has a workspace. Otherwise targetVersion stays null and
         /// the result is false.
         /// </summary>
         protected bool HasWorkspace(Item item, out Strategy targetVersion)
         {
             bool workspaceFlag = false;
             targetVersion = null;
             if (ApplicationSingleton.Instance.getSessionID() > 0)
             {
                 if (item.Versions.Count > 0)
                 {
                     targetVersion = item.Versions[item.Versions.Count - 1];
                     workspaceFlag = HasWorkspace(targetVersion);
                 }
             }
             return workspaceFlag;
         }
         /// <summary>
         /// Returns false whenever there is no positive session, whatever the version.
         /// </summary>
         protected bool HasWorkspace(Strategy targetVersion)
         {
             bool workspaceFlag = false;
             if (ApplicationSingleton.Instance.getSessionID() > 0)
             {
                 workspaceFlag = PackageDownloader.HasWorkspace(targetVersion);
             }
             return workspaceFlag;
         }
        
        /// <summary>
        /// The removal path posts RemoveItem by item name and returns. Otherwise it builds an Info
        /// for the given status under the lock. Statuses with no case leave the Info null, and
        /// nothing is posted. When an Info exists, any visible connecting dialog is hidden. A mark
        /// method is then chosen and posted with the Info: MarkItemAsActive by default, or the
        /// expiring or expired marker when the status label says so.
        /// </summary>
        protected void UpdateVersionStatus(Strategy version, VersionStatus status, bool remove)
        {
            Log4NetHelper.LogInstance.DebugFormat("version: {0}, decorated name: {1}, status: {2}", version.Name, version.DecoratedNumber, status);
            
            if (remove)
            {
                if (version.Item != null)
                {
                    this.BeginInvoke(new DelegateUtils.StringParameter(agentUI.RemoveItem), version.Item.Name);
                    Log4NetHelper.LogInstance.DebugFormat("Dashboard Item Status, Removed: {0}", version.Item.Name);
                }
                else
                {
                    Log4NetHelper.LogInstance.ErrorFormat("Item for the version {0} is null",version.Name);
                }
                return;
            }

            QuadaRoAgentUI.Interactions.Info itemInfo = null;
            Strategy targetVersion = null;

            bool isEditable = false;

            lock (locker)
            {
                // Switches on the status argument, while the expiry check further down reads
                // version.StatusValue. The two can differ when a caller passes another status.
                switch (status)
                {
                    case VersionStatus.SelectedForUpdate:

                        Log4NetHelper.LogInstance.DebugFormat("Dashboard Item Status, Pending: {0}", version.Item.Name);
                        // targetVersion is still null at this point, so a version selected for
                        // update has no workspace target.
                        itemInfo = new QuadaRoAgentUI.Interactions.Info()
                        {
                            name = version.Item.Name,
                            status = QuadaRoAgentUI.Interactions.Status.ePending,
                            tagData = version.Item,
                            hasWorkspace = false,
                            targetForWorkspace = targetVersion,
                            count = version.Item.Versions.Count,
                            association = version.Association,
                            trialFinalization = version.TrialFinalization,
                            MinBuild = version.Builds.Count > 0 ? version.Builds[0] : string.Empty,
                            ActiveVersionNumber = version.DecoratedNumber
                        };
                        isEditable = true;
                        break;

                    case VersionStatus.Downloading:
                    case VersionStatus.Activating:
                        Log4NetHelper.LogInstance.DebugFormat("Dashboard Item Status, Downloading: {0}", version.Item.Name);


                        // The return value is discarded; only targetVersion is taken. The
                        // hasWorkspace field is not set in the initializer below.
                        HasWorkspace(version.Item, out targetVersion);

                        itemInfo = new QuadaRoAgentUI.Interactions.Info()
                        {
                            name = version.Item.Name,
                            status = QuadaRoAgentUI.Interactions.Status.ePending,
                            tagData = version.Item,
                            targetForWorkspace = targetVersion,
                            association = version.Association,
                            trialFinalization = version.TrialFinalization,
                            MinBuild = version.Builds.Count > 0 ? version.Builds[0] : string.Empty,
                            ActiveVersionNumber = version.DecoratedNumber


                        };

                        // Both case labels that reach here pass this test, so every Downloading or
                        // Activating version is recorded in the recent-download map, under its
                        // item's name and then its own Name.
                        if ((status == VersionStatus.Downloading ||
                            status == VersionStatus.Activating ))
                        {
                            this.GetRecentlyDownloaded(version.Item).UpdateVersion(version);
                        }
                        isEditable = true;
                        break;
                    // isEditable stays false only in this case, so the label check below can
                    // switch to the expiring or expired marker.
                    case VersionStatus.Expired:
                        Log4NetHelper.LogInstance.DebugFormat("Dashboard Item Status, Extended: {0}", version.Item.Name);

                        itemInfo = new QuadaRoAgentUI.Interactions.Info()
                        {
                            name = version.Item.Name,
                            status = QuadaRoAgentUI.Interactions.Status.eAboutToExpiredExpired,
                            tagData = version.Item,
                            hasWorkspace = HasWorkspace(version.Item, out targetVersion) || VersionUtils.ContainsTradingApp(version),
                            targetForWorkspace = targetVersion,
                            count = version.Item.Versions.Count,
                            association = version.Association,
                            trialFinalization = version.TrialFinalization,
                            MinBuild = version.Builds.Count > 0 ? version.Builds[0] : string.Empty,
                            ActiveVersionNumber = version.DecoratedNumber
                        };
                        break;

                    case VersionStatus.PendingUpdate:
                        Log4NetHelper.LogInstance.DebugFormat("Dashboard Item Status, PendingUserUpdate: {0}", version.Item.Name);

                        // Re-enters the lock already held by this thread.
                        lock (locker)
                        {

                            string previousDecoratedName = "";
                            bool hasWorkspace = false;

                            // The previous version is the one with the highest StrategyID among
                            // versions not in PendingUpdate. For example, IDs 10 Active, 11
                            // Expired and 12 PendingUpdate give 11. When none exists, the
                            // workspace flag is false and the displayed version number is empty.
                            Strategy previousVersion = GetPreviousVersion(version);
                            if (previousVersion != null)
                            {
                                previousDecoratedName = previousVersion.DecoratedNumber;
                                hasWorkspace = HasWorkspace(previousVersion);
                                if (!hasWorkspace)
                                {
                                    hasWorkspace = VersionUtils.ContainsTradingApp(previousVersion);
                                }
                            }

                            itemInfo = new QuadaRoAgentUI.Interactions.Info()
                            {
                                name = version.Item.Name,
                                status = QuadaRoAgentUI.Interactions.Status.eReady,
                                tagData = version.Item,
                                hasWorkspace = hasWorkspace,
                                targetForWorkspace = previousVersion,
                                count = version.Item.Versions.Count,
                                association = version.Association,
                                trialFinalization = version.TrialFinalization,
                                MinBuild = version.Builds.Count > 0 ? version.Builds[0] : string.Empty,
                                IsPendingUpdate = true,
                                ActiveVersionNumber = previousDecoratedName
                            };
                            isEditable = true;
                        }

                        break;
                    // Active and finalization-reached versions both show as ready, targeting the
                    // item's latest version for the workspace.
                    case VersionStatus.Active:
                    case VersionStatus.FinalizationReached:
                        Log4NetHelper.LogInstance.DebugFormat("Dashboard Item Status, Active: {0}", version.Item.Name);

                        lock (locker)
                        {
                            itemInfo = new QuadaRoAgentUI.Interactions.Info()
                            {
                                name = version.Item.Name,
                                status = QuadaRoAgentUI.Interactions.Status.eReady,
                                tagData = version.Item,
                                hasWorkspace = HasWorkspace(version.Item, out targetVersion) || VersionUtils.ContainsTradingApp(version),
                                targetForWorkspace = targetVersion,
                                count = version.Item.Versions.Count,
                                association = version.Association,
                                trialFinalization = version.TrialFinalization,
                                MinBuild = version.Builds.Count > 0 ? version.Builds[0] : string.Empty,
                                IsPendingUpdate = false,
                                ActiveVersionNumber = version.DecoratedNumber
                            };
                        }
                        isEditable = true;
                        break;
                }
            }

            if (itemInfo != null )
            {
                Log4NetHelper.LogInstance.DebugFormat("Dashboard Item Status, item status is not null");
                // Receiving any item status ends the connecting state on the dashboard.
                if (agentUI.IsConnectingDialogVisible())
                {
                    this.BeginInvoke(new DelayShowDelegate(agentUI.ShowConnectingDialog), false);
                }

                // Default marker, kept for every editable status.
                Delegate del = new MarkAsActiveDelegate(agentUI.MarkItemAsActive);

                // Applies only to non-editable cases, which among the switch cases means Expired,
                // and only when the version's StatusValue orders after Newer in the enum. It
                // depends on the VersionStatus value order.
                if (version.StatusValue > VersionStatus.Newer && !isEditable)
                {
                    // The label is checked for "Expired" first, so a label containing both words
                    // marks the item expired. A label with neither keeps the active marker, with
                    // the status set in the switch.
                    StatusObject sobj = LookupStatus(version.StatusID);
                    if (sobj.Label.Contains("Expired"))
                    {
                        del = new MarkItemAsExpiringExpired(agentUI.MarkItemAsExpired);
                        itemInfo.status = QuadaRoAgentUI.Interactions.Status.eAboutToExpiredExpired;
                    }
                    else if (sobj.Label.Contains("AboutToExpire"))
                    {
                        del = new MarkItemAsExpiringExpired(agentUI.MarkItemAsExpiring);
                        itemInfo.status = QuadaRoAgentUI.Interactions.Status.eAboutToExpire;
                    }
                }


                if (del != null)
                {
                    // Posts the chosen marker with the Info to the UI thread.
                    this.BeginInvoke(del, itemInfo);
                }
            }
        }
        /***************END FUNCTIONS TO UPDATE*****************/

        private void launchLogWindowToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Shows the log window from the tray menu. The entry is visible only when logging is
            // enabled.
            logForm.Show();
        }

        /// <summary>
        /// Double-clicking the permanent tray icon opens the dashboard.
        /// </summary>
        private void notifyIconTray_DoubleClick(object sender, EventArgs e)
        {
            agentUI.ShowDashboard();
        }

        #region LogListenerEventInfo

        /// <summary>
        /// Maps the status type to a cursor, status-bar visibility and bar type: none restores the
        /// default cursor and hides the bar, work-in-progress shows a wait cursor, and errors show
        /// the bar with the default cursor. Unlisted types leave the cursor and bar as they are and
        /// use Normal. Every call then sends the text, hint, details and error to the status bar.
        /// </summary>
        void listener_StatusInfoDispatcher(string text, System.Diagnostics.TraceEventType eventType, Logging.StatusInformation statusInfo)
        {
            QuadaRoAgentUI.AgentUI.StatusBarInfoType type = QuadaRoAgentUI.AgentUI.StatusBarInfoType.Normal;

            switch (statusInfo.Type)
            {
                case Logging.StatusInformation.StatusInformationType.eNone:
                    // None should always be used as last action message of an action,
                    // to restore the default cursor
                    this.Cursor = System.Windows.Forms.Cursors.Default;
                    type = QuadaRoAgentUI.AgentUI.StatusBarInfoType.Normal;
                    agentUI.ShowStatusBar(false);
                    
                    break;
                case Logging.StatusInformation.StatusInformationType.eWorkingInProgress:
                    this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
                    type = QuadaRoAgentUI.AgentUI.StatusBarInfoType.Working;
                    agentUI.ShowStatusBar(true);
                    break;
                case Logging.StatusInformation.StatusInformationType.eErrorOccured:
                    this.Cursor = System.Windows.Forms.Cursors.Default;
                    type = QuadaRoAgentUI.AgentUI.StatusBarInfoType.Error;
                    agentUI.ShowStatusBar(true);
                    break;

            }

            QuadaRoAgentUI.AgentUI.StatusBarInfo info = new QuadaRoAgentUI.AgentUI.StatusBarInfo();
            info.hint = statusInfo.Hint;
            info.message = text;
            info.details = statusInfo.Content;
            info.error =  statusInfo.Error;
            agentUI.StatusBarUpdate(type, info);

        }

        #endregion
        /// <summary>
        /// Signature used for the OnUpdateWorkspaceButton hookup in Form1_Load.
        /// </summary>
        public delegate void UpdateWorkspaceButtonAsync(string itemName);
        /// <summary>
        /// Empty handler; a workspace-button update request changes nothing here.
        /// </summary>
        public void UpdateViewWorkspaceButtomAsync(string itemName)
        {
        }

        /// <summary>
        /// Any exception during the query, for example from a null Item, is swallowed and null is
        /// returned. Take(1) leaves at most one element, so SingleOrDefault returns that element or
        /// null.
        /// </summary>
        private Strategy GetPreviousVersion(Strategy version)
        {
            Strategy previousVersion = null;
            try
            {
                previousVersion = version.Item.Versions.Where(c => !c.StatusValue.Equals(VersionStatus.PendingUpdate)).OrderByDescending(
                    c => c.StrategyID).Take(1).SingleOrDefault();
            }
            catch (Exception)
            {

            }
            return previousVersion;
        }

        /// <summary>
        /// Signals a dashboard click, then opens the unsubscription page for the item's friendly
        /// name.
        /// </summary>
        private void OnRemoveProductClicked(object strategy)
        {
            DashboardEventManager.OnDashBoardClicked();
            AgentUI.ShowUnsubscriptionPage(AgentUI.GetSeoFriendlyName(((QuadaRoAgentCommon.datacontracts.subscriptions.Strategy)strategy).ItemName));
        }

        /// <summary>
        /// Signals a dashboard click, then opens the product page for the item's friendly name.
        /// </summary>
        private void OnMoreInfoClicked(object strategy)
        {
            DashboardEventManager.OnDashBoardClicked();
            AgentUI.ShowProductPage(AgentUI.GetSeoFriendlyName(((QuadaRoAgentCommon.datacontracts.subscriptions.Strategy)strategy).ItemName));
        }

        /// <summary>
        /// Disposes the designer container, and with it the components created inside it, only on
        /// an explicit dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.contextMenuShowNotifications = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.showNotificationsDialogToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStripTray = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.launchLogWindowToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.launchDashboardToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.notifyIconTray = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuShowNotifications.SuspendLayout();
            this.contextMenuStripTray.SuspendLayout();
            this.SuspendLayout();
            // 
            // contextMenuShowNotifications
            // 
            this.contextMenuShowNotifications.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showNotificationsDialogToolStripMenuItem});
            this.contextMenuShowNotifications.Name = "contextMenuShowNotifications";
            this.contextMenuShowNotifications.Size = new System.Drawing.Size(212, 26);
            // 
            // showNotificationsDialogToolStripMenuItem
            // 
            this.showNotificationsDialogToolStripMenuItem.Name = "showNotificationsDialogToolStripMenuItem";
            this.showNotificationsDialogToolStripMenuItem.Size = new System.Drawing.Size(211, 22);
            this.showNotificationsDialogToolStripMenuItem.Text = "Show Notifications Dialog";
            // 
            // contextMenuStripTray
            // 
            this.contextMenuStripTray.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.launchLogWindowToolStripMenuItem,
            this.launchDashboardToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.contextMenuStripTray.Name = "contextMenuStripTray";
            this.contextMenuStripTray.Size = new System.Drawing.Size(184, 70);
            // 
            // launchLogWindowToolStripMenuItem
            // 
            this.launchLogWindowToolStripMenuItem.Name = "launchLogWindowToolStripMenuItem";
            this.launchLogWindowToolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            this.launchLogWindowToolStripMenuItem.Text = "Launch Log Window";
            this.launchLogWindowToolStripMenuItem.Visible = false;
            this.launchLogWindowToolStripMenuItem.Click += new System.EventHandler(this.launchLogWindowToolStripMenuItem_Click);
            // 
            // launchDashboardToolStripMenuItem
            // 
            this.launchDashboardToolStripMenuItem.Name = "launchDashboardToolStripMenuItem";
            this.launchDashboardToolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            this.launchDashboardToolStripMenuItem.Text = "Launch Dashboard";
            this.launchDashboardToolStripMenuItem.Click += new System.EventHandler(this.launchDashboardToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // notifyIconTray
            // 
            this.notifyIconTray.ContextMenuStrip = this.contextMenuStripTray;
            this.notifyIconTray.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIconTray.Icon")));
            this.notifyIconTray.Text = "TradingApp Store Services";
            this.notifyIconTray.Visible = true;
            this.notifyIconTray.BalloonTipClicked += new System.EventHandler(this.notifyIconTray_BalloonTipClicked);
            this.notifyIconTray.DoubleClick += new System.EventHandler(this.notifyIconTray_DoubleClick);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(0, 0);
            this.ContextMenuStrip = this.contextMenuShowNotifications;
            this.ControlBox = false;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "TradingApp Store Services";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.contextMenuShowNotifications.ResumeLayout(false);
            this.contextMenuStripTray.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private ContextMenuStrip contextMenuShowNotifications;
        private ToolStripMenuItem showNotificationsDialogToolStripMenuItem;
        private ContextMenuStrip contextMenuStripTray;
        private ToolStripMenuItem launchDashboardToolStripMenuItem;
        private ToolStripMenuItem launchLogWindowToolStripMenuItem;
        private ToolStripMenuItem exitToolStripMenuItem;
        /// <summary>
        /// The permanent tray icon. Its menu offers the log window, the dashboard and Exit, and
        /// double-clicking it opens the dashboard.
        /// </summary>
        private NotifyIcon notifyIconTray;

        /// <summary>
        /// Written by the feed-status event handler and read by UpdateFeedStatus on the UI thread.
        /// </summary>
        public EFeedStatus FeedStatus
        {
            get;
            set;
        }

        /// <summary>
        /// Lets BeginInvoke post the dialog show and hide methods that take a single bool.
        /// </summary>
        protected delegate void DelayShowDelegate(bool show);

        /// <summary>
        /// Lets BeginInvoke post agentUI.ShowDialog with its caption, content and advanced text.
        /// </summary>
        protected delegate void DelayShowDialog(string caption, string content, string advancedContent);

        /// <summary>
        /// Lets BeginInvoke post ShowTrialExpirationDialog with the item name and flag.
        /// </summary>
        private delegate void ShowTrialExpirationDialogDelegate(string itemName, bool isSimulator);

    }
}
