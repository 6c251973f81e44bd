// Replaces QuadaRoAgentServer's ItemSingleton, the agent's list of subscribed items, and stands in for the
// store's subscription server (SubscriptionServer), an app store that is not here.
namespace QuadaRoAgentServer.subscriptions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using QuadaRoAgentCommon.datacontracts;
    using QuadaRoAgentCommon.datacontracts.enumerations;
    using QuadaRoAgentCommon.datacontracts.subscriptions;
    using QuadaRoAgentServer.packageProcess;

    /// <summary>
    /// Stand-in for the store's subscription server. It answers unpaid: no subscriptions. Only a
    /// test's own call sets another answer or makes the server unreachable.
    /// </summary>
    public static class SubscriptionServer
    {
        private static List<Item> items = new List<Item>();
        private static List<Status> statuses = new List<Status>();
        private static bool unreachable;

        public static void SetAnswer(List<Item> answerItems, List<Status> answerStatuses)
        {
            items = answerItems;
            statuses = answerStatuses;
        }

        public static void SetUnreachable(bool value)
        {
            unreachable = value;
        }

        internal static List<Item> GetSubscriptions(int sessionId, out List<Status> answerStatuses)
        {
            if (unreachable)
            {
                throw new WebException("The subscription server can't be reached.");
            }
            answerStatuses = statuses;
            return items;
        }
    }

    public class ItemSingleton
    {
        public delegate void ItemChanged(Item item);

        public delegate void VersionChanged(Item item, Strategy version);

        public delegate void VersionStatusChanged(Strategy version, VersionStatus status);

        public delegate void FireConnectionIssueDelegate(string message);

        public event ItemChanged ItemAdded;

        public event ItemChanged ItemUpdated;

        public event ItemChanged ItemRemoved;

        public event VersionChanged VersionUpdated;

        public event VersionStatusChanged VersionStatusUpdated;

        public event Action PendingUpdatesAvailable;

        public event FireConnectionIssueDelegate ActionFireConnectionIssue;

        public static ItemSingleton Instance { get; } = new ItemSingleton();

        private readonly object sync = new object();
        private List<Item> items = new List<Item>();
        private List<Status> statuses = new List<Status>();
        private bool subscriptionReceived;

        public List<Item> getCurrentItems()
        {
            lock (this.sync)
            {
                return new List<Item>(this.items);
            }
        }

        public Item getItemByName(string name)
        {
            return this.getCurrentItems().FirstOrDefault(i => i.Name == name);
        }

        public Status getStatusByID(int id)
        {
            lock (this.sync)
            {
                return this.statuses.FirstOrDefault(s => s.ID == id);
            }
        }

        /// <summary>
        /// True once an answer of the subscription server has been applied.
        /// </summary>
        public bool SubscriptionReceived()
        {
            return this.subscriptionReceived;
        }

        /// <summary>
        /// Asks the subscription server for the session's subscriptions and applies the answer:
        /// new items are added, known ones replaced, missing ones dropped. False when the server
        /// can't be reached.
        /// </summary>
        public bool LoadSubscriptions(int sessionId)
        {
            List<Item> answer;
            List<Status> answerStatuses;
            try
            {
                answer = SubscriptionServer.GetSubscriptions(sessionId, out answerStatuses);
            }
            catch (WebException ex)
            {
                this.ActionFireConnectionIssue?.Invoke(ex.Message);
                return false;
            }

            List<Item> previous;
            lock (this.sync)
            {
                previous = this.items;
                this.items = new List<Item>(answer);
                this.statuses = new List<Status>(answerStatuses);
                this.subscriptionReceived = true;
            }
            foreach (Item item in answer)
            {
                item.Versions.ForEach(v => v.Item = item);
                if (previous.Any(p => p.Name == item.Name))
                {
                    this.ItemUpdated?.Invoke(item);
                }
                else
                {
                    this.ItemAdded?.Invoke(item);
                }
            }
            foreach (Item gone in previous.Where(p => !answer.Any(i => i.Name == p.Name)))
            {
                this.ItemRemoved?.Invoke(gone);
            }
            if (answer.Any(i => i.Versions.Any(v => v.StatusValue == VersionStatus.PendingUpdate)))
            {
                this.PendingUpdatesAvailable?.Invoke();
            }
            return true;
        }

        /// <summary>
        /// The versions are selected for update, then downloaded.
        /// </summary>
        public void FireAllLatestVersionUpdate(int sessionId, List<Strategy> versions)
        {
            foreach (Strategy version in versions)
            {
                this.SetVersionStatus(version, VersionStatus.SelectedForUpdate);
            }
            PackageDownloader.Instance.Download(versions, null);
        }

        internal void SetVersionStatus(Strategy version, VersionStatus status)
        {
            version.StatusValue = status;
            this.VersionUpdated?.Invoke(version.Item, version);
            this.VersionStatusUpdated?.Invoke(version, status);
        }
    }
}
