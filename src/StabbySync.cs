using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;

namespace StabbyMcStabface;

// While 'Lock Configuration' is on and we are connected, the server's values
// win. Only the server and the admins of its adminlist.txt can change them.
//
// The synced settings are chosen by their definition's Section, so that a
// setting added to StabbyConfig later follows the lock without another list
// to keep in step. The keys (LOCAL) stay on each machine.

internal static class StabbySync
{
    /// <summary>
    /// The minimum equals the current version and the mod is required, so peers need it at 0.1.1 or
    /// later.
    /// </summary>
    internal static readonly ServerSync.ConfigSync Instance = new(Plugin.Guid)
    { DisplayName = Plugin.Name, CurrentVersion = Plugin.Version, MinimumRequiredVersion = Plugin.Version, ModRequired = true };

    // AddConfigEntry is generic over the setting's type, so it is reached by
    // reflection.
    internal static void Init(ConfigFile cfg)
    {
        s_cfg = cfg;
        Instance.AddLockingConfigEntry(StabbyConfig.LockConfiguration);
        var add = typeof(ServerSync.ConfigSync).GetMethod("AddConfigEntry");
        // synced starts at 1 for the lock entry. The loop skips that entry because it is already
        // added as the locking entry.
        int synced = 1, local = 0;
        foreach (var d in new List<ConfigDefinition>(cfg.Keys))
        {
            var entry = cfg[d];
            if (ReferenceEquals(entry, StabbyConfig.LockConfiguration)) continue;
            if (StabbyConfig.IsLocal(d)) { local++; continue; }
            add.MakeGenericMethod(entry.SettingType).Invoke(Instance, new object[] { entry });
            synced++;
        }
        Plugin.Log.LogInfo($"[sync] {synced} settings follow the server (locked to admins while 'Lock Configuration' is on), {local} stay on this machine");

        // Edits made to the cfg while the game runs are read again in Tick.
        try
        {
            s_watcher = new FileSystemWatcher(Path.GetDirectoryName(cfg.ConfigFilePath), Path.GetFileName(cfg.ConfigFilePath))
            { NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite, IncludeSubdirectories = false, EnableRaisingEvents = true };
            s_watcher.Changed += OnFile;
            s_watcher.Created += OnFile;
            s_watcher.Renamed += OnFile;
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[sync] the cfg is not watched ({ex.Message}): edits are read at the next start"); }
    }

    private static FileSystemWatcher s_watcher;
    private static volatile bool s_changed;
    private static DateTime s_changedAt;
    private static ConfigFile s_cfg;

    /// <summary>
    /// Runs on the watcher's thread, so it only records the time; the reload waits for Tick.
    /// </summary>
    private static void OnFile(object sender, FileSystemEventArgs e) { s_changedAt = DateTime.UtcNow; s_changed = true; }

    internal static void Tick()
    {
        // Waits until 0.5 s have passed since the last file event, so a save made in several
        // writes is read once.
        if (!s_changed || (DateTime.UtcNow - s_changedAt).TotalSeconds < 0.5) return;
        s_changed = false;
        // The flag is cleared first. Where this machine is not the source of truth, the edit is
        // dropped rather than kept for later.
        if (s_cfg == null || !File.Exists(s_cfg.ConfigFilePath) || !Instance.IsSourceOfTruth) return;
        try
        {
            s_cfg.Reload();
            Plugin.Log.LogInfo("[sync] the cfg changed on disk and was read again" + (ZNet.instance != null && ZNet.instance.IsServer() ? ": players get the new values" : ""));
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[sync] the cfg could not be read again: {ex.Message}"); }
    }
}
