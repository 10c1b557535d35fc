// Stand-in for Jotunn, the Valheim modding library, not the library: its GUID, its log, the network
// compatibility attribute (there is no server to compare versions with) and BindConfigInOrder.
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        private static readonly ManualLogSource s_log = new ManualLogSource("Jotunn");

        public static void LogInfo(object data) => s_log.LogInfo(data);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced }
    public enum VersionStrictness { None, Major }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Configs
{
    // Tag read by settings windows: entries with a higher Order come first within their section.
    public class ConfigurationManagerAttributes
    {
        public int? Order;
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        private sealed class BindOrder
        {
            public readonly Dictionary<string, int> SectionNumbers = new Dictionary<string, int>();
            public readonly Dictionary<string, int> SettingCounts = new Dictionary<string, int>();
        }

        private static readonly ConditionalWeakTable<ConfigFile, BindOrder> s_orders = new ConditionalWeakTable<ConfigFile, BindOrder>();

        // Sections are numbered in the order they are first bound ("1 - General"); settings get the
        // orders 0, -1, -2 ... within their section. Synced settings need a server, which is not here.
        public static ConfigEntry<T> BindConfigInOrder<T>(this ConfigFile config, string section, string key, T defaultValue,
            string description, bool synced = true, bool sectionOrder = true, bool settingOrder = true,
            AcceptableValueBase acceptableValues = null)
        {
            BindOrder order = s_orders.GetOrCreateValue(config);
            if (sectionOrder)
            {
                if (!order.SectionNumbers.TryGetValue(section, out int number))
                    order.SectionNumbers[section] = number = order.SectionNumbers.Count + 1;
                section = number + " - " + section;
            }

            Configs.ConfigurationManagerAttributes attributes = new Configs.ConfigurationManagerAttributes();
            if (settingOrder)
            {
                order.SettingCounts.TryGetValue(section, out int count);
                order.SettingCounts[section] = count + 1;
                attributes.Order = -count;
            }

            return config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues, attributes));
        }
    }
}
