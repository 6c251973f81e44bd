/*
 * End-to-end tests that drive the running agent through its forms, tray icons, trace listeners and
 * ApplicationSingleton notifications, and wait with Until for the UI to react. All tests share one
 * program, one data folder and one fake subscription server, so each test sets the answer it needs
 * through Login and uses its own session number and package ids so that rows, settings and files
 * from other tests do not match its checks. The priorities order the run: the two Priority(-1)
 * tests check the startup state before any other test changes it, and the Priority(1) test exits
 * the program, so it must come last.
 */
namespace TelraRo.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using Logging;
    using QuadaRoAgentCommon.commonutils.subscriptions;
    using QuadaRoAgentCommon.datacontracts;
    using QuadaRoAgentCommon.datacontracts.enumerations;
    using QuadaRoAgentCommon.datacontracts.subscriptions;
    using QuadaRoAgentServer.applications;
    using QuadaRoAgentServer.packageProcess;
    using QuadaRoAgentServer.subscriptions;
    using TalsaNia;
    using Xunit;
    using Xunit.Priority;
    using static TelraRo.Tests.Running;

    /// <summary>
    /// The jobs, each through MainForm as Program joins it. Start runs first and Exit last.
    /// </summary>
    [TestCaseOrderer(PriorityOrderer.Name, PriorityOrderer.Assembly)]
    [DefaultPriority(0)]
    public class JobTests
    {
        [Fact, Priority(-1)]
        public void Start_ShowsTrayIconAndOfflineDialog()
        {
            // The offline dialog is the startup state because no test has reported the feed as
            // connected yet.
            Until("the offline dialog", () => Shown("offlineDialog"));
            NotifyIcon tray = Get<NotifyIcon>(Window, "notifyIconTray");
            Assert.True(tray.Visible);
            Assert.NotNull(tray.Icon);
            // The third tray menu item is checked for "Exit" by substring, so its text may carry
            // more, such as a shortcut mark.
            Assert.Contains("Exit", Ui(() => tray.ContextMenuStrip.Items[2].Text));
            Assert.True(Ui(() => Get<LogForm>(Window, "logForm").Visible && tray.ContextMenuStrip.Items[0].Available));
        }

        /// <summary>
        /// Logs a session in with the given items as the subscription server's answer. The session
        /// number also names the user, so session 31 shows "trader31", and every login uses group
        /// 7, shown as "Group 7".
        /// </summary>
        private static void Login(int session, params Item[] items)
        {
            // Hides dialogs left by earlier tests, so a later Shown check can only succeed on a
            // dialog raised by this login.
            Ui(() => Dashboard.HideDialogs());
            // The answer must be set before the login notification, because the login is what asks
            // the server. IDs 90 and 91 are the status IDs that
            // StatusLabels_MarkExpiredAndExpiring gives its versions.
            SubscriptionServer.SetAnswer(new List<Item>(items), new List<Status>()
            {
                new Status() { ID = 90, Label = "Expired" },
                new Status() { ID = 91, Label = "AboutToExpire" }
            });
            ApplicationSingleton.Instance.NotifySessionLoggedIn(session, "trader" + session, 7);
        }

        [Fact]
        public void TrayMenu_LaunchDashboardAndDoubleClick_ShowDashboard()
        {
            ContextMenuStrip menu = Get<ContextMenuStrip>(Window, "contextMenuStripTray");
            // Hiding first makes the wait prove that the menu click showed the dashboard, not that
            // it was already open.
            Ui(() => Dashboard.HideDashboard());
            Ui(() => menu.Items["launchDashboardToolStripMenuItem"].PerformClick());
            Until("the dashboard from the menu", () => Dashboard.Visible);

            Ui(() => Dashboard.HideDashboard());
            NotifyIcon tray = Get<NotifyIcon>(Window, "notifyIconTray");
            // NotifyIcon's OnDoubleClick is not public, so it is invoked through reflection to
            // raise DoubleClick the way a real double-click on the tray icon would.
            Ui(() => typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tray, new object[] { EventArgs.Empty }));
            Until("the dashboard from a double-click", () => Dashboard.Visible);
        }

        [Fact, Priority(-1)]
        public void Start_BringsLocalStoreUpToDateBehindMigratingDialog()
        {
            // IsHandleCreated shows the migrating dialog was shown at some point, and !Shown shows
            // it has been hidden again, which happens after the migration.
            Until("the migrating dialog shown, then hidden", () => Get<Form>(Dashboard, "migratingDialog").IsHandleCreated && !Shown("migratingDialog"));
            // Once migration has run, the local store's packages folder exists under the data
            // folder.
            Assert.True(Directory.Exists(Path.Combine(Data, "local", "packages")));
        }

        [Fact]
        public void SessionLoggedIn_FeedDown_ConnectingDialogUserShownSubscriptionsAsked()
        {
            // With the feed down, this login with no items clears the rows other tests left and
            // raises the no-subscriptions message.
            ApplicationSingleton.Instance.NotifyFeedStatus(EFeedStatus.Disconnected);
            Login(30);
            Until("no items", () => Row("Alpha") == null && Shown("messageDialog"));
            SubscriptionServer.SetUnreachable(true);
            try
            {
                Login(31);
                // Even with the feed reported down, the login swaps the offline dialog for the
                // connecting dialog.
                Until("the connecting dialog", () => Shown("connectingDialog") && !Shown("offlineDialog"));
                Until("the subscription server asked", () => Text("connectionIssueDialog").Contains("subscription server"));
                Assert.Equal("trader31", Ui(() => Get<Label>(Dashboard, "labelUser").Text));
                Assert.Equal("Group 7", Ui(() => Get<Label>(Dashboard, "labelGroup").Text));
            }
            finally
            {
                // Restores the server in finally, so later tests still get answers if an assert
                // above fails.
                SubscriptionServer.SetUnreachable(false);
            }
        }

        [Fact]
        public void FeedStatus_OfflineDialogFollowsIt()
        {
            ApplicationSingleton.Instance.NotifyFeedStatus(EFeedStatus.Disconnected);
            // Each Until waits for the dialog to follow the most recent status, so a stale state
            // fails the test rather than passing.
            Until("the offline dialog shown", () => Shown("offlineDialog"));
            ApplicationSingleton.Instance.NotifyFeedStatus(EFeedStatus.Connected);
            Until("the offline dialog hidden", () => !Shown("offlineDialog"));
            ApplicationSingleton.Instance.NotifyFeedStatus(EFeedStatus.Disconnected);
            Until("the offline dialog shown again", () => Shown("offlineDialog"));
        }

        [Fact]
        public void Subscriptions_RowsAddedUpdatedRemoved_EmptyAnswerSaysNoSubscriptions()
        {
            Login(51, Item("Alpha", Version("Alpha", 511, VersionStatus.Active)), Item("Beta", Version("Beta", 512, VersionStatus.Active)));
            Until("rows for both items", () => Row("Alpha") != null && Row("Beta") != null);
            // Only the first three columns are compared: name, status and version. Version number
            // 511 shows as "v1.511", and Active shows as eReady.
            Assert.Equal(new[] { "Alpha", "eReady", "v1.511" }, new ArraySegment<string>(Ui(() => Row("Alpha")), 0, 3));
            // Lets the login's connecting dialog close before Refresh, so the refresh that follows
            // starts from an idle dashboard.
            Until("the connecting dialog closed", () => !Shown("connectingDialog"));

            // The new answer changes Alpha's version to 513 and leaves Beta out, so one refresh
            // must update one row and remove the other.
            SubscriptionServer.SetAnswer(new List<Item>() { Item("Alpha", Version("Alpha", 513, VersionStatus.Active)) }, new List<Status>());
            Click(Dashboard, "Refresh");
            Until("Alpha updated and Beta removed", () => Row("Alpha")[2] == "v1.513" && Row("Beta") == null);

            // An empty answer must both show the message and clear the remaining rows.
            SubscriptionServer.SetAnswer(new List<Item>(), new List<Status>());
            Click(Dashboard, "Refresh");
            Until("no subscriptions found", () => Shown("messageDialog") && Text("messageDialog").Contains("No subscriptions found"));
            Until("Alpha removed", () => Row("Alpha") == null);
        }

        [Fact]
        public void Refresh_WithoutSession_PromptsTheSchedulersError()
        {
            // Session 0 stands for no logged-in session, so Refresh fails and the message carries
            // the scheduler's text, including the session number.
            Login(0);
            Ui(() => Dashboard.HideDialogs());
            Click(Dashboard, "Refresh");
            Until("the error prompt", () => Shown("messageDialog") && Text("messageDialog").Contains("Not logged in")
                && Text("messageDialog").Contains("Log in to the trading platform") && Text("messageDialog").Contains("session 0"));
        }

        [Fact]
        public void StatusLabels_MarkExpiredAndExpiring()
        {
            // Both versions have VersionStatus.Expired, so only StatusID (90 or 91, labelled in
            // Login) can make the marks differ: "Expired" for 90 and "Expiring" for 91.
            Strategy expired = Version("Old", 61, VersionStatus.Expired);
            expired.StatusID = 90;
            Strategy expiring = Version("Soon", 62, VersionStatus.Expired);
            expiring.StatusID = 91;
            Login(61, Item("Old", expired), Item("Soon", expiring));
            Until("the marks", () => Row("Old") != null && Row("Old")[1] == "Expired" && Row("Soon") != null && Row("Soon")[1] == "Expiring");
        }

        [Fact]
        public void PlatformAsks_DashboardShows()
        {
            // Hidden first, so only the platform's request can make the dashboard visible.
            Ui(() => Dashboard.HideDashboard());
            ApplicationSingleton.Instance.NotifyShowDashboard();
            Until("the dashboard", () => Dashboard.Visible);
        }

        [Fact]
        public void PendingUpdates_UpdateViewDailySettingDownloadAndCompletedDialog()
        {
            // Puts packages 712 and 722 on the package server so that both pending versions can be
            // downloaded.
            Package(712, "app.dll");
            Package(722, "agent.dll");
            Strategy pending = Version("Gamma", 712, VersionStatus.PendingUpdate);
            Strategy autoInstalled = Version("Helper", 722, VersionStatus.PendingUpdate);
            // MinorVersion 1000 is the only difference between Helper's pending version and
            // Gamma's. Helper is listed in the update view but must not appear in the completed
            // dialog.
            autoInstalled.MinorVersion = 1000;
            Login(71, Item("Gamma", Version("Gamma", 711, VersionStatus.Active), pending),
                Item("Helper", Version("Helper", 721, VersionStatus.Active), autoInstalled));
            // The versions dialog opens on login because the answer holds pending updates, and it
            // lists Gamma's pending version as "Gamma 1.712".
            Until("the versions dialog", () => Shown("versionsDialog") && Text("versionsDialog").Contains("Gamma 1.712"));
            Click(Get<Form>(Dashboard, "versionsDialog"), "Update");
            Until("the update view", () => Shown("versionUpdateDialog") && Text("versionUpdateDialog").Contains("Helper 1.722"));
            CheckBox daily = Get<CheckBox>(Dashboard, "dailyDisplayCheck");
            Assert.False(Ui(() => daily.Checked));
            Ui(() => daily.Checked = true);
            // Checking the box writes the session's setting at once, with no save step.
            Assert.True(VersionUtils.ReadSetting(71).DisableDailyDisplay);

            Click(Dashboard, "Refresh");
            Until("the versions dialog again", () => Shown("versionsDialog"));
            Click(Get<Form>(Dashboard, "versionsDialog"), "Update");
            // After a refresh, the update view shows the box checked again, read back from session
            // 71's setting.
            Until("the setting read back", () => Shown("versionUpdateDialog") && daily.Checked);

            NotifyIcon balloon = Get<NotifyIcon>(Window, "notifyIconDownload");
            // The download balloon is hidden first, so the step handler sees it visible only if
            // MainForm showed it during this download.
            Ui(() => balloon.Visible = false);
            string stepBalloon = null;
            // Runs on the download thread after MainForm's handler, whose balloon it reads.
            PackageDownloader.delDownloadCompleted step = () => stepBalloon = Ui(() => balloon.Visible ? balloon.BalloonTipText : null);
            PackageDownloader.Instance.OnDownloadStep += step;
            try
            {
                Click(Get<Form>(Dashboard, "versionUpdateDialog"), "Update");
                Until("the download completed dialog", () => Shown("downloadDialog") && Text("downloadDialog").Contains("Gamma"));
            }
            finally
            {
                // Unsubscribed in finally, so later downloads never call into this test's handler.
                PackageDownloader.Instance.OnDownloadStep -= step;
            }
            Assert.Equal("Downloading TradingApps", stepBalloon);
            Assert.DoesNotContain("Helper", Ui(() => Text("downloadDialog")));
            // This reads the Strategy object the test handed to the answer, so it passes only if
            // the download sets Active on that same object.
            Assert.Equal(VersionStatus.Active, pending.StatusValue);
            // Packages are unpacked into local/packages/<version number>/ under the data folder.
            Assert.True(File.Exists(Path.Combine(Data, "local", "packages", "712", "app.dll")));
            Assert.True(balloon.Visible);
            Assert.Equal("Downloading Completed", balloon.BalloonTipText);
        }

        [Fact]
        public void NewerVersions_DownloadByThemselves()
        {
            // A Newer version is downloaded without any click. Once it is Active, its row shows
            // eReady.
            Package(81, "nova.dll");
            Login(81, Item("Nova", Version("Nova", 81, VersionStatus.Newer)));
            Until("Nova downloaded and active", () => Row("Nova") != null && Row("Nova")[1] == "eReady");
            Until("the download completed dialog", () => Shown("downloadDialog") && Text("downloadDialog").Contains("Nova"));
            Assert.True(File.Exists(Path.Combine(Data, "local", "packages", "81", "nova.dll")));
        }

        [Fact]
        public void ConnectionIssues_MissingPackageAndFailedCopy_ShowTheirMessage()
        {
            // No package 131 is put on the server, so the download cannot find it, and the issue
            // dialog names the version as "Missing 1.131".
            Login(131, Item("Missing", Version("Missing", 131, VersionStatus.Newer)));
            Until("the missing package", () => Shown("connectionIssueDialog") && Text("connectionIssueDialog").Contains("Missing 1.131"));

            Package(132, "blocked.dll");
            // A plain file at the path where package 132's folder would be created makes the copy
            // into the local store fail.
            File.WriteAllText(Path.Combine(Data, "local", "packages", "132"), "a file where the package's folder goes");
            Login(132, Item("Blocked", Version("Blocked", 132, VersionStatus.Newer)));
            Until("the failed copy", () => Shown("connectionIssueDialog") && Text("connectionIssueDialog").Contains("Copying the package of Blocked 1.132 failed"));
        }

        [Fact]
        public void ViewWorkspace_OpensWorkspaceOrLaunchesTradingApps()
        {
            Package(91, "sample.wsp");
            Login(91, Item("Works", Version("Works", 91, VersionStatus.Newer)), Item("Solo", Version("Solo", 92, VersionStatus.Active, 920)),
                Item("Duo", Version("Duo", 93, VersionStatus.Active, 931, 932)));
            // Column 1 shows eReady once the workspace package is downloaded. Column 4 must also
            // read "Yes" before the View Workspace button is used.
            Until("the workspace downloaded", () => Row("Works") != null && Row("Works")[1] == "eReady" && Row("Works")[4] == "Yes");
            ClickRow("Works", "View Workspace");
            // Opening a workspace is checked through the log lines and the hidden dashboard.
            Until("the workspace opened", () => Log().Contains("open workspace") && Log().Contains("sample.wsp") && !Dashboard.Visible);

            string[] launched = null;
            // The handler keeps the XML of the last launch. Index 0 is read for the ProgId tag.
            ApplicationSingleton.OnLaunchTradingApp handler = xml => launched = xml;
            ApplicationSingleton.Instance.TradingAppLaunched += handler;
            try
            {
                // Solo has one trading app, 920, so View Workspace launches it directly with no
                // picker.
                ClickRow("Solo", "View Workspace");
                Until("Solo launched", () => launched != null && launched[0].Contains("<ProgId>920</ProgId>") && Log().Contains("<ProgId>920</ProgId>") && !Dashboard.Visible);

                ClickRow("Duo", "View Workspace");
                // Duo has two trading apps, 931 and 932, so a picker opens. Index 1 selects the
                // second, so ProgId 932 is expected.
                Until("the picker", () => Shown("tradingAppDialog"));
                Ui(() => Get<ComboBox>(Dashboard, "tradingAppCombo").SelectedIndex = 1);
                Click(Get<Form>(Dashboard, "tradingAppDialog"), "Launch");
                Until("Duo's second app launched", () => launched[0].Contains("<ProgId>932</ProgId>") && Log().Contains("<ProgId>932</ProgId>"));
            }
            finally
            {
                ApplicationSingleton.Instance.TradingAppLaunched -= handler;
            }
        }

        [Fact]
        public void VersionRequired_LaunchesUpdateManager()
        {
            Login(101, Item("Req", Version("Req", 101, VersionStatus.Active)));
            Until("the row", () => Row("Req") != null);
            ClickRow("Req", "Version Required");
            Until("the update manager", () => Log().Contains("launch the update manager") && !Dashboard.Visible);
        }

        [Fact]
        public void StorePages_OpenForSeoFriendlyName()
        {
            Login(111, Item("My Great App!", Version("My Great App!", 111, VersionStatus.Active)));
            Until("the row", () => Row("My Great App!") != null);
            // Each button opens a store page built from the item's name. "My Great App!" becomes
            // "my-great-app": lowercased, spaces turned into hyphens and the "!" dropped.
            ClickRow("My Great App!", "Subscribe");
            ClickRow("My Great App!", "More Info");
            ClickRow("My Great App!", "Remove");
            // The regexes allow any URL prefix but require whitespace right after the name, so a
            // name that kept extra characters such as "!" would not match.
            Until("the three pages", () => Regex.IsMatch(Log(), @"Opening (\S*/)?subscribe/my-great-app\s")
                && Regex.IsMatch(Log(), @"Opening (\S*/)?products/my-great-app\s") && Regex.IsMatch(Log(), @"Opening (\S*/)?unsubscribe/my-great-app\s"));
        }

        [Fact]
        public void TrialWarnings_ShowTrialDialogAndDashboard_UnknownOrEmptyNameNothing()
        {
            Login(121, Item("Trial", Version("Trial", 121, VersionStatus.Active), Version("Trial", 122, VersionStatus.Active)));
            Until("the row", () => Row("Trial") != null);
            Ui(() => Dashboard.HideDashboard());
            ApplicationSingleton.Instance.NotifyFreeTrialEnding("Trial");
            // The item has versions 121 and 122, and the trial dialog names it with the second
            // one, "Trial (1.122)". The warning also shows the dashboard again.
            Until("the trial dialog", () => Shown("trialExpDialog") && Text("trialExpDialog").Contains("Trial (1.122)") && Dashboard.Visible);

            Ui(() => { Dashboard.HideDialogs(); Dashboard.HideDashboard(); });
            ApplicationSingleton.Instance.NotifyFreeTrialsEnvNotAllowed("Trial");
            // The second kind of warning shows the same dialog, because the item is already
            // listed.
            Until("the trial dialog again, the item listed already", () => Shown("trialExpDialog") && Dashboard.Visible);

            Ui(() => { Dashboard.HideDialogs(); Dashboard.HideDashboard(); });
            ApplicationSingleton.Instance.NotifyFreeTrialEnding("Unknown");
            ApplicationSingleton.Instance.NotifyFreeTrialsEnvNotAllowed(string.Empty);
            // There is no wait here, so this checks the state just after the two calls: an unknown
            // name and an empty name raise nothing.
            Assert.False(Ui(() => Shown("trialExpDialog") || Dashboard.Visible));
        }

        [Fact]
        public void LogWindow_ShowsInformationWarningErrorLines_DropsOthers()
        {
            LogForm logForm = Get<LogForm>(Window, "logForm");
            Ui(() => logForm.Hide());
            Ui(() => Get<ToolStripMenuItem>(Window, "launchLogWindowToolStripMenuItem").PerformClick());
            Until("the log window", () => logForm.Visible);

            // The second argument is passed as a trace argument, not formatted into the message.
            // The log window shows it on its own line after " >>> ".
            Trace.TraceInformation("info line", "detail text");
            Trace.TraceWarning("warning line");
            // A Verbose event is sent straight to the agent's listener, because Trace's own
            // helpers have no Verbose level. Such lines must not reach the window.
            Listener().TraceEvent(null, "test", TraceEventType.Verbose, 0, "verbose line", "detail");
            Trace.TraceError("error line", new InvalidOperationException("broken thing"));
            Trace.TraceInformation("null line", (string)null);
            // The error line's argument is an exception, shown through its type and message.
            // Waiting for this line, traced after the info and warning lines, lets the asserts
            // below check those lines at once.
            Until("the error line", () => Log().Contains("error line\r\n >>> System.InvalidOperationException: broken thing"));
            Assert.Matches(@"Information: .* info line\r\n >>> detail text", Log());
            Assert.Matches(@"Warning: .* warning line", Log());
            Assert.DoesNotContain("verbose line", Log());
            // A null argument still gives the " >>> " separator, with nothing after it.
            Until("the null line", () => Log().Contains("null line\r\n >>> "));
        }

        [Fact]
        public void StatusBar_FollowsStatusInformationTraces()
        {
            Ui(() => Dashboard.ShowDashboard());
            StatusStrip bar = Get<StatusStrip>(Dashboard, "statusStrip");
            ToolStripStatusLabel label = Get<ToolStripStatusLabel>(Dashboard, "statusLabel");
            Trace.TraceInformation("Working on it", new StatusInformation()
            {
                Type = StatusInformation.StatusInformationType.eWorkingInProgress, Hint = "the hint", Content = "the details"
            });
            // A StatusInformation argument drives the status bar instead. Working shows the
            // message, hint and content joined by " | ", and sets the wait cursor on the main
            // window.
            Until("working", () => bar.Visible && label.Text == "Working on it | the hint | the details" && Window.Cursor == Cursors.WaitCursor);

            // Sent with Verbose type, which the log window drops, yet the status bar still has to
            // follow it. An error shows the message and error, and restores the default cursor.
            Listener().TraceEvent(null, "test", TraceEventType.Verbose, 0, "It failed", new StatusInformation()
            {
                Type = StatusInformation.StatusInformationType.eErrorOccured, Error = "the error"
            });
            Until("error", () => bar.Visible && label.Text == "It failed | the error" && Window.Cursor == Cursors.Default);

            Trace.TraceInformation("Done", new StatusInformation() { Type = StatusInformation.StatusInformationType.eNone });
            // eNone hides the bar.
            Until("none", () => !bar.Visible && Window.Cursor == Cursors.Default);
        }

        /// <summary>
        /// Takes the last entry of Trace.Listeners, which relies on the agent's LogTraceListener
        /// being the last one added. Anything added after it makes the cast throw.
        /// </summary>
        private static LogTraceListener Listener()
        {
            return (LogTraceListener)Trace.Listeners[Trace.Listeners.Count - 1];
        }

        [Fact, Priority(1)]
        public void Exit_SetsClosingHidesDashboardAndIcons_ProgramEnds()
        {
            NotifyIcon balloon = Get<NotifyIcon>(Window, "notifyIconDownload");
            // The dashboard and balloon are made visible first, so the asserts below show that
            // exiting hid them.
            Ui(() => { Dashboard.ShowDashboard(); balloon.Visible = true; });
            Ui(() => Get<ToolStripMenuItem>(Window, "exitToolStripMenuItem").PerformClick());
            // Exit ends the UI thread. The join waits up to 20 seconds, and the later asserts read
            // state only after that thread has finished.
            Assert.True(UiThread.Join(TimeSpan.FromSeconds(20)));
            Assert.True(ApplicationSingleton.closing);
            Assert.False(Dashboard.Visible);
            Assert.False(balloon.Visible);
            // The tray icon goes with the form's components. Mono's NotifyIcon ignores its
            // container, so there it goes when the program ends.
            Assert.True(Window.IsDisposed);
        }
    }
}
