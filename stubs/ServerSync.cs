// Stand-in for ServerSync, the settings-sync library: no network. It records the locking entry and
// each synced entry, and tells whether this machine's own values count (false only while it is a
// client of another server, as the game stand-in's ZNet says).
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        public readonly string Name;
        public string DisplayName, CurrentVersion, MinimumRequiredVersion;
        public bool ModRequired;
        public ConfigEntryBase LockingEntry { get; private set; }
        public readonly List<ConfigEntryBase> SyncedEntries = new List<ConfigEntryBase>();

        public ConfigSync(string name) { Name = name; }

        public bool IsSourceOfTruth => ZNet.instance == null || ZNet.instance.IsServer();

        /// <summary>A new config file binds new entries: the ones of the same setting are replaced.</summary>
        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) => LockingEntry = Add(lockingConfig);

        public void AddConfigEntry<T>(ConfigEntry<T> configEntry) => Add(configEntry);

        private ConfigEntryBase Add(ConfigEntryBase entry)
        {
            SyncedEntries.RemoveAll(e => e.Definition.Section == entry.Definition.Section && e.Definition.Key == entry.Definition.Key);
            SyncedEntries.Add(entry);
            return entry;
        }
    }
}
