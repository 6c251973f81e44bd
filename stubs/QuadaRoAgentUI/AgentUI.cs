// Stand-in for the agent's dashboard (QuadaRoAgentUI.AgentUI), whose own window is not here: one plain
// WinForms window with a row an item, the buttons that raise the dashboard's events and a status bar;
// each dialog is a small window the user can close. It also stands in for the web browser (OpenBrowser),
// a host program: it traces the store page it was asked to open.
namespace QuadaRoAgentUI
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using QuadaRoAgentCommon.datacontracts.enumerations;
    using QuadaRoAgentCommon.datacontracts.subscriptions;
    using QuadaRoAgentServer.subscriptions;
    using QuadaRoAgentUI.Interactions;
    using QuadaRoAgentUI.Model;
    using QuadaRoNetworkLibrary.EasyLanguage;

    public class AgentUI : Form
    {
        public delegate void RefreshSubscriptions();

        public delegate void UpdateButtonClickedDelegate(object tag);

        public delegate void UpdateDailyLogicClickedDelegate(bool display);

        public delegate void UpdateWorkspaceButtonAsync(string itemName);

        public delegate void LaunchTradingAppDelegate(Strategy product, string tAppName);

        public event RefreshSubscriptions OnRefreshSubscriptions;

        public event UpdateButtonClickedDelegate OnUpdateButtonClicked;

        public event UpdateButtonClickedDelegate OnUpdateVersionsButtonClicked;

        public event UpdateDailyLogicClickedDelegate OnUpdateDailyLogicDisplay;

        public event UpdateWorkspaceButtonAsync OnUpdateWorkspaceButton;

        public event LaunchTradingAppDelegate OnLaunchTradingApp;

        public enum StatusBarInfoType
        {
            Normal,
            Working,
            Error
        }

        public class StatusBarInfo
        {
            public string hint;
            public string message;
            public string details;
            public string error;
        }

        public AgentUI()
        {
            this.InitializeComponent();
        }

        public bool PromptUserWithStatusDialog { get; set; }

        public void Reset()
        {
            this.listViewItems.Items.Clear();
        }

        public void MarkItemAsActive(Info info)
        {
            this.SetRow(info, info.status.ToString());
        }

        public void MarkItemAsExpired(Info info)
        {
            this.SetRow(info, "Expired");
        }

        public void MarkItemAsExpiring(Info info)
        {
            this.SetRow(info, "Expiring");
        }

        public void RemoveItem(string name)
        {
            this.listViewItems.Items.RemoveByKey(name);
        }

        /// <summary>
        /// Adds the row of info.name, or replaces it.
        /// </summary>
        private void SetRow(Info info, string status)
        {
            ListViewItem row = new ListViewItem(new string[] { info.name, status, info.ActiveVersionNumber,
                info.expiration.ToShortDateString(), info.hasWorkspace ? "Yes" : "No",
                info.IsPendingUpdate ? "Update pending" : string.Empty });
            row.Name = info.name;
            row.Tag = info;
            int index = this.listViewItems.Items.IndexOfKey(info.name);
            if (index < 0)
            {
                this.listViewItems.Items.Add(row);
            }
            else
            {
                this.listViewItems.Items[index] = row;
            }
            this.OnUpdateWorkspaceButton?.Invoke(info.name);
        }

        /// <summary>
        /// View Workspace gets the row's workspace target; the other buttons get its version, the
        /// item's last one when the row stands for the item.
        /// </summary>
        private void RowButton_Click(object sender, EventArgs e)
        {
            if (this.listViewItems.SelectedItems.Count == 0)
            {
                return;
            }
            Info info = (Info)this.listViewItems.SelectedItems[0].Tag;
            Item item = info.tagData as Item;
            Strategy version = info.tagData as Strategy ?? (item != null ? item.Versions.LastOrDefault() : null);
            string button = ((Button)sender).Text;
            DashboardEventManager.ButtonClicked(button, button == "View Workspace" ? info.targetForWorkspace : version);
        }

        public void HideDialogs()
        {
            this.dialogs.ForEach(d => d.Hide());
        }

        public void ShowWorkOfflineDialog(bool show)
        {
            this.offlineDialog.Visible = show;
        }

        public void ShowConnectingDialog(bool show)
        {
            this.connectingDialog.Visible = show;
        }

        public bool IsConnectingDialogVisible()
        {
            return this.connectingDialog.Visible;
        }

        public void ShowWelcomeDialog(bool show)
        {
            this.welcomeDialog.Visible = show;
        }

        public void ShowMigratingDialog(bool show)
        {
            this.migratingDialog.Visible = show;
        }

        public void ShowDialog(string caption, string content, string advanced)
        {
            this.messageDialog.Text = caption;
            this.messageLabel.Text = content + Environment.NewLine + Environment.NewLine + advanced;
            this.messageDialog.Show();
        }

        public void DisplayConnectionIssueDialog(bool show, string message)
        {
            this.connectionIssueLabel.Text = message;
            this.connectionIssueDialog.Visible = show;
        }

        /// <summary>
        /// Lists the items' PendingUpdate versions; Update hands them on.
        /// </summary>
        public void DisplayVersionsDialog()
        {
            this.pendingVersions = ItemSingleton.Instance.getCurrentItems().SelectMany(i => i.Versions)
                .Where(v => v.StatusValue == VersionStatus.PendingUpdate).ToList();
            this.versionsList.Items.Clear();
            this.pendingVersions.ForEach(v => this.versionsList.Items.Add(v.ItemName + " " + v.Number));
            this.versionsDialog.Show();
        }

        /// <summary>
        /// The versions to tick, ticked; Update hands on the ticked ones.
        /// </summary>
        public void DisplayDashboardVersionUpdateUi(List<Info> infos, bool dailyDisplayDisabled)
        {
            this.updateInfos = infos;
            this.versionUpdateList.Items.Clear();
            infos.ForEach(i => this.versionUpdateList.Items.Add(i.name + " " + i.ActiveVersionNumber, true));
            this.dailyDisplayCheck.Checked = dailyDisplayDisabled;
            this.versionUpdateDialog.Show();
        }

        /// <summary>
        /// The version's trading apps by ProgId; Launch starts the chosen one.
        /// </summary>
        public void DisplayDashboardTradingAppUi(Strategy version)
        {
            this.tradingAppVersion = version;
            this.tradingAppCombo.Items.Clear();
            foreach (Component component in version.Components.Where(c => c.whType == Services.WH_APPLICATION))
            {
                this.tradingAppCombo.Items.Add(component.ProgId.ToString(CultureInfo.InvariantCulture));
            }
            this.tradingAppCombo.SelectedIndex = 0;
            this.tradingAppDialog.Show();
        }

        public void AddTrailExpDialog(Info info)
        {
            if (this.trialExpList.Items.Cast<string>().Any(i => i.StartsWith(info.name + " (")))
            {
                throw new ArgumentException(info.name + " is listed already.", "info");
            }
            this.trialExpList.Items.Add(info.name + " (" + info.ActiveVersionNumber + ")");
        }

        public void ShowTrailExpDialog()
        {
            this.trialExpDialog.Show();
        }

        public void ClearDownloadDialog()
        {
            this.downloadList.Items.Clear();
        }

        public void AddDownloadItemToDialog(Info info)
        {
            this.downloadList.Items.Add(info.name + " " + info.ActiveVersionNumber);
            this.downloadDialog.Show();
        }

        public void HideDashboardSubViews()
        {
            this.versionUpdateDialog.Hide();
            this.tradingAppDialog.Hide();
        }

        public void ShowDashboard()
        {
            this.Show();
            this.Activate();
        }

        public void HideDashboard()
        {
            this.Hide();
        }

        public void InitStatusWindow()
        {
            this.statusLabel.Text = string.Empty;
            this.statusStrip.Visible = false;
        }

        public void ShowStatusBar(bool show)
        {
            this.statusStrip.Visible = show;
        }

        public void StatusBarUpdate(StatusBarInfoType type, StatusBarInfo info)
        {
            this.statusLabel.Text = string.Join(" | ", new string[] { info.message, info.hint, info.details, info.error }
                .Where(s => !string.IsNullOrEmpty(s)));
            this.statusLabel.ForeColor = type == StatusBarInfoType.Error ? Color.Red : SystemColors.ControlText;
        }

        public void setUserScreenName(string name)
        {
            this.labelUser.Text = name;
        }

        public void setUserGroupId(int groupId)
        {
            this.labelGroup.Text = "Group " + groupId;
        }

        /// <summary>
        /// Lower case, with each run of other characters than letters and digits made one '-'.
        /// </summary>
        public static string GetSeoFriendlyName(string name)
        {
            return Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        }

        public static void ShowSubscriptionPage(string name)
        {
            OpenBrowser("subscribe/" + name);
        }

        public static void ShowUnsubscriptionPage(string name)
        {
            OpenBrowser("unsubscribe/" + name);
        }

        public static void ShowProductPage(string name)
        {
            OpenBrowser("products/" + name);
        }

        /// <summary>
        /// Stand-in for the web browser: traces the store page's address, built on the
        /// StoreBaseAddress setting.
        /// </summary>
        private static void OpenBrowser(string page)
        {
            Trace.TraceInformation("Opening " + ConfigurationManager.AppSettings["StoreBaseAddress"] + page);
        }

        private void InitializeComponent()
        {
            this.listViewItems.Dock = DockStyle.Fill;
            this.listViewItems.View = View.Details;
            this.listViewItems.FullRowSelect = true;
            this.listViewItems.MultiSelect = false;
            foreach (string column in new string[] { "Name", "Status", "Version", "Expiration", "Workspace", "Pending" })
            {
                this.listViewItems.Columns.Add(column, 100);
            }
            FlowLayoutPanel buttons = new FlowLayoutPanel() { Dock = DockStyle.Bottom, Height = 34 };
            foreach (string text in new string[] { "View Workspace", "Subscribe", "Version Required", "More Info", "Remove" })
            {
                buttons.Controls.Add(NewButton(text, this.RowButton_Click));
            }
            buttons.Controls.Add(NewButton("Refresh", delegate { this.OnRefreshSubscriptions?.Invoke(); }));
            FlowLayoutPanel user = new FlowLayoutPanel() { Dock = DockStyle.Top, Height = 26 };
            user.Controls.AddRange(new Control[] { this.labelUser, this.labelGroup });
            this.statusStrip.Items.Add(this.statusLabel);
            this.Controls.AddRange(new Control[] { this.listViewItems, buttons, user, this.statusStrip });
            this.ClientSize = new Size(640, 360);
            this.Text = "TradingApp Store";
            this.FormClosing += this.HideOnUserClosing;

            this.offlineDialog = this.NewDialog("Offline", new Label() { Text = "Working offline: the trading platform is not connected." }, null, null);
            this.connectingDialog = this.NewDialog("Connecting", new Label() { Text = "Connecting to the TradingApp Store..." }, null, null);
            this.welcomeDialog = this.NewDialog("Welcome", new Label() { Text = "Welcome to the TradingApp Store." }, null, null);
            this.migratingDialog = this.NewDialog("Migrating", new Label() { Text = "Updating the local store..." }, null, null);
            this.messageDialog = this.NewDialog("Message", this.messageLabel, null, null);
            this.connectionIssueDialog = this.NewDialog("Connection issue", this.connectionIssueLabel, null, null);
            this.versionsDialog = this.NewDialog("New versions", this.versionsList, "Update", delegate
            {
                this.versionsDialog.Hide();
                this.OnUpdateButtonClicked?.Invoke(this.pendingVersions);
            });
            Panel update = new Panel();
            this.versionUpdateList.Dock = DockStyle.Fill;
            this.dailyDisplayCheck.Dock = DockStyle.Bottom;
            this.dailyDisplayCheck.Text = "Don't show daily";
            this.dailyDisplayCheck.CheckedChanged += delegate { this.OnUpdateDailyLogicDisplay?.Invoke(this.dailyDisplayCheck.Checked); };
            update.Controls.AddRange(new Control[] { this.versionUpdateList, this.dailyDisplayCheck });
            this.versionUpdateDialog = this.NewDialog("Update versions", update, "Update", delegate
            {
                this.versionUpdateDialog.Hide();
                this.OnUpdateVersionsButtonClicked?.Invoke(this.versionUpdateList.CheckedIndices.Cast<int>()
                    .Select(i => (Strategy)this.updateInfos[i].tagData).ToList());
            });
            this.tradingAppDialog = this.NewDialog("Trading apps", this.tradingAppCombo, "Launch", delegate
            {
                this.tradingAppDialog.Hide();
                this.OnLaunchTradingApp?.Invoke(this.tradingAppVersion, this.tradingAppCombo.Text);
            });
            this.trialExpDialog = this.NewDialog("Trial expiration", this.trialExpList, null, null);
            this.downloadDialog = this.NewDialog("Download completed", this.downloadList, null, null);
        }

        private Form NewDialog(string title, Control body, string action, EventHandler actionClick)
        {
            Form dialog = new Form() { Text = title, ClientSize = new Size(360, 160), ShowInTaskbar = false };
            FlowLayoutPanel buttons = new FlowLayoutPanel() { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(NewButton("Close", delegate { dialog.Hide(); }));
            if (action != null)
            {
                buttons.Controls.Add(NewButton(action, actionClick));
            }
            body.Dock = DockStyle.Fill;
            dialog.Controls.AddRange(new Control[] { body, buttons });
            dialog.FormClosing += this.HideOnUserClosing;
            this.dialogs.Add(dialog);
            return dialog;
        }

        private static Button NewButton(string text, EventHandler click)
        {
            Button button = new Button() { Text = text, AutoSize = true };
            button.Click += click;
            return button;
        }

        private void HideOnUserClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                ((Form)sender).Hide();
            }
        }

        private ListView listViewItems = new ListView();
        private Label labelUser = new Label();
        private Label labelGroup = new Label();
        private StatusStrip statusStrip = new StatusStrip();
        private ToolStripStatusLabel statusLabel = new ToolStripStatusLabel();
        private List<Form> dialogs = new List<Form>();
        private Form offlineDialog;
        private Form connectingDialog;
        private Form welcomeDialog;
        private Form migratingDialog;
        private Form messageDialog;
        private Form connectionIssueDialog;
        private Form versionsDialog;
        private Form versionUpdateDialog;
        private Form tradingAppDialog;
        private Form trialExpDialog;
        private Form downloadDialog;
        private Label messageLabel = new Label();
        private Label connectionIssueLabel = new Label();
        private ListBox versionsList = new ListBox();
        private CheckedListBox versionUpdateList = new CheckedListBox();
        private CheckBox dailyDisplayCheck = new CheckBox();
        private ComboBox tradingAppCombo = new ComboBox();
        private ListBox trialExpList = new ListBox();
        private ListBox downloadList = new ListBox();
        private List<Strategy> pendingVersions = new List<Strategy>();
        private List<Info> updateInfos = new List<Info>();
        private Strategy tradingAppVersion;
    }
}
