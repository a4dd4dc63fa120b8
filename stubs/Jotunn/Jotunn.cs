// Stand-in for the Jotunn library: its plug-in id, network and sync attributes, the admin-only tag and config sync.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Utils;

/// <summary>Tags a config entry for the configuration manager; Jotunn syncs the entries tagged admin-only.</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool IsAdminOnly { get; set; }
    public int? Order;
}

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    public enum AdminOnlyStrictness { IfOnServer, Always }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness) { EnforceModOnClients = enforce; EnforceSameVersion = strictness; }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness strictness) { EnforceAdminOnly = strictness; }
        public AdminOnlyStrictness EnforceAdminOnly { get; }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
    }
}

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>Takes a server's values for the admin-only entries of a plug-in's config (local entries keep
        /// their own value), then raises OnConfigurationSynchronized. The host calls this when a server sends its config.</summary>
        public static void ReceiveServerValues(ConfigFile config, IDictionary<ConfigDefinition, string> serverValues, bool initial = true)
        {
            foreach (var kv in serverValues)
            {
                if (!config.ContainsKey(kv.Key)) continue;
                var entry = config[kv.Key];
                if (!entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly)) continue;
                entry.SetSerializedValue(kv.Value);
            }
            OnConfigurationSynchronized?.Invoke(Instance, new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial });
        }
    }
}
