namespace TelraRo.Tests
{
    using System.Windows.Forms;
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
            Until("the offline dialog", () => Shown("offlineDialog"));
            NotifyIcon tray = Get<NotifyIcon>(Window, "notifyIconTray");
            Assert.True(tray.Visible);
            Assert.NotNull(tray.Icon);
            Assert.Contains("Exit", Ui(() => tray.ContextMenuStrip.Items[2].Text));
        }
    }
}
