// Replaces QuadaRoAgentCommon's VersionUtils and PackageInfoSingleton: the session settings kept in the
// local store, a version's trading apps, and the package server's lookup.
namespace QuadaRoAgentCommon.commonutils.subscriptions
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;
    using QuadaRoAgentCommon.datacontracts;
    using QuadaRoAgentCommon.datacontracts.subscriptions;
    using QuadaRoNetworkLibrary;
    using QuadaRoNetworkLibrary.EasyLanguage;

    public static class VersionUtils
    {
        private static string SettingPath(int session)
        {
            return Path.Combine(GeneralUtils.DataFolder, "local", "settings", session + ".xml");
        }

        /// <summary>
        /// The session's setting from the local store, or a new one when none is stored.
        /// </summary>
        public static LocalSetting ReadSetting(int session)
        {
            if (!File.Exists(SettingPath(session)))
            {
                return new LocalSetting() { SessionId = session };
            }
            using (FileStream stream = File.OpenRead(SettingPath(session)))
            {
                return (LocalSetting)new XmlSerializer(typeof(LocalSetting)).Deserialize(stream);
            }
        }

        public static void StoreSetting(int session, LocalSetting setting)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingPath(session)));
            using (FileStream stream = File.Create(SettingPath(session)))
            {
                new XmlSerializer(typeof(LocalSetting)).Serialize(stream, setting);
            }
        }

        public static bool ContainsTradingApp(Strategy version)
        {
            int count = 0;
            return ContainsTradingApp(version, ref count);
        }

        /// <summary>
        /// count is the number of the version's trading app (WH_APPLICATION) components.
        /// </summary>
        public static bool ContainsTradingApp(Strategy version, ref int count)
        {
            count = version.Components.Count(c => c.whType == Services.WH_APPLICATION);
            return count > 0;
        }

        /// <summary>
        /// One XML text a component, as the platform's launcher takes it.
        /// </summary>
        public static string[] SerializeTradingAppComponents(List<Component> components)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Component));
            return components.Select(c =>
            {
                StringWriter writer = new StringWriter();
                serializer.Serialize(writer, c);
                return writer.ToString();
            }).ToArray();
        }

        /// <summary>
        /// The agent's own parts install themselves: they are released with minor versions from
        /// 1000 up.
        /// </summary>
        public static bool IsAutoInstallProduct(int minorVersion)
        {
            return minorVersion >= 1000;
        }
    }
}

namespace QuadaRoAgentCommon.serviceinterfaces.packageinfo
{
    using System.IO;
    using QuadaRoAgentCommon.datacontracts.subscriptions;
    using QuadaRoNetworkLibrary;

    /// <summary>
    /// The package server holds a version's package in the folder &lt;data&gt;/packages/&lt;StrategyID&gt;/.
    /// </summary>
    public class PackageInfoSingleton
    {
        public delegate void FireConnectionIssueDelegate(string message);

        public event FireConnectionIssueDelegate ActionFireConnectionIssue;

        public static PackageInfoSingleton Instance { get; } = new PackageInfoSingleton();

        /// <summary>
        /// The folder of the version's package, or null, with the connection issue raised, when the
        /// server does not hold it.
        /// </summary>
        public string GetPackageFolder(Strategy version)
        {
            string folder = Path.Combine(GeneralUtils.DataFolder, "packages", version.StrategyID.ToString());
            if (Directory.Exists(folder))
            {
                return folder;
            }
            this.ActionFireConnectionIssue?.Invoke(string.Format(
                "The package of {0} {1} is not on the package server.", version.ItemName, version.Number));
            return null;
        }
    }
}
