// Replaces QuadaRoAgentUI's interaction types: a dashboard entry, its status, and the dashboard's button
// events.
namespace QuadaRoAgentUI.Interactions
{
    using System;
    using QuadaRoAgentCommon.datacontracts.subscriptions;

    public enum Status
    {
        eReady,
        ePending,
        eAboutToExpiredExpired,
        eAboutToExpire
    }

    /// <summary>
    /// One dashboard row, or one entry of a dashboard dialog.
    /// </summary>
    public class Info
    {
        public string name;
        public Status status;
        public object tagData;
        public string ActiveVersionNumber;
        public DateTime expiration;
        public bool hasWorkspace;
        public Strategy targetForWorkspace;
        public string association;
        public DateTime trialFinalization;
        public string MinBuild;
        public int ID;
        public int count;
        public bool IsPendingUpdate;
    }
}

namespace QuadaRoAgentUI.Utils
{
    using QuadaRoAgentCommon.datacontracts.enumerations;
    using QuadaRoAgentUI.Interactions;

    public static class GeneralUtils
    {
        public static Status GetStatusfromVersionStatus(VersionStatus status)
        {
            switch (status)
            {
                case VersionStatus.Active:
                case VersionStatus.FinalizationReached:
                    return Status.eReady;
                case VersionStatus.Expired:
                    return Status.eAboutToExpiredExpired;
                default:
                    return Status.ePending;
            }
        }
    }
}

namespace QuadaRoAgentUI.Model
{
    using System.Linq;
    using System.Windows.Forms;

    /// <summary>
    /// The dashboard's buttons raise these with the version of the selected row.
    /// </summary>
    public static class DashboardEventManager
    {
        public delegate void OnSelectDelegate(object tag);

        public static event OnSelectDelegate OnViewWorkspaceClick;

        public static event OnSelectDelegate OnSubscribeClick;

        public static event OnSelectDelegate OnVersionRequiredClick;

        public static event OnSelectDelegate OnMoreInfoClick;

        public static event OnSelectDelegate OnRemoveProductClick;

        /// <summary>
        /// Closes the dashboard's sub views.
        /// </summary>
        public static void OnDashBoardClicked()
        {
            foreach (AgentUI dashboard in Application.OpenForms.OfType<AgentUI>().ToList())
            {
                dashboard.HideDashboardSubViews();
            }
        }

        internal static void ButtonClicked(string button, object tag)
        {
            switch (button)
            {
                case "View Workspace":
                    OnViewWorkspaceClick?.Invoke(tag);
                    break;
                case "Subscribe":
                    OnSubscribeClick?.Invoke(tag);
                    break;
                case "Version Required":
                    OnVersionRequiredClick?.Invoke(tag);
                    break;
                case "More Info":
                    OnMoreInfoClick?.Invoke(tag);
                    break;
                case "Remove":
                    OnRemoveProductClick?.Invoke(tag);
                    break;
            }
        }
    }
}
