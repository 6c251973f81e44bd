// Replaces QuadaRoAgentCommon's data contracts: the store's items, their versions and statuses, and the
// agent's local setting of a session.
namespace QuadaRoAgentCommon
{
    public static class DelegateUtils
    {
        public delegate void NoParameter();

        public delegate void StringParameter(string text);
    }
}

namespace QuadaRoAgentCommon.datacontracts.enumerations
{
    /// <summary>
    /// A version's status. Expired compares greater than Newer.
    /// </summary>
    public enum VersionStatus
    {
        Newer,
        PendingUpdate,
        SelectedForUpdate,
        Downloading,
        Activating,
        Active,
        FinalizationReached,
        Expired
    }

    public enum EFeedStatus
    {
        Disconnected,
        Connected
    }
}

namespace QuadaRoAgentCommon.datacontracts
{
    public class Status
    {
        public int ID { get; set; }

        public string Content { get; set; }

        public int DisplayTime { get; set; }

        public string Label { get; set; }
    }

    public class StatusObject : Status
    {
    }

    public class LocalSetting
    {
        public int SessionId { get; set; }

        public bool DisableDailyDisplay { get; set; }
    }
}

namespace QuadaRoAgentCommon.datacontracts.subscriptions
{
    using System;
    using System.Collections.Generic;
    using QuadaRoAgentCommon.datacontracts.enumerations;

    public class Item
    {
        public string Name { get; set; }

        public List<Strategy> Versions { get; set; } = new List<Strategy>();
    }

    /// <summary>
    /// One version of an item.
    /// </summary>
    public class Strategy
    {
        public string Name { get; set; }

        public string Number { get; set; }

        public string DecoratedNumber { get; set; }

        public string ItemName { get; set; }

        public Item Item { get; set; }

        public int StrategyID { get; set; }

        public VersionStatus StatusValue { get; set; }

        public int StatusID { get; set; }

        public DateTime Expiration { get; set; }

        public DateTime TrialFinalization { get; set; }

        public string Association { get; set; }

        public List<string> Builds { get; set; } = new List<string>();

        public int MinorVersion { get; set; }

        public List<Component> Components { get; set; } = new List<Component>();
    }

    public class Component
    {
        public int whType { get; set; }

        public int ProgId { get; set; }
    }
}
