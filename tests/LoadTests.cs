/*
 * Checks the plugin's lifecycle: the config file it writes, its startup log, and that destroying
 * its game object removes every patch. It also checks that started beside a plugin with
 * DualWielder's GUID, it stands down with no patches, and that it loads and patches again once
 * that plugin is gone.
 */
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using StabbyMcStabface;
using Xunit;

namespace Tests;

/// <summary>
/// An empty plugin that carries only the GUID, name and version the stand-down check responds to.
/// </summary>
[BepInPlugin("RustyMods.DualWielder", "DualWielder", "1.0.0")]
public class DualWielder : BaseUnityPlugin { }

public class LoadTests
{
    [Fact]
    public void Loads_patches_and_unpatches_and_stands_down_beside_DualWielder()
    {
        Host.Fresh();
        var cfg = File.ReadAllText(Host.Plugin.Config.ConfigFilePath);
        // Seven lines that start with "[" means seven config sections.
        Assert.Equal(7, Regex.Matches(cfg, @"^\[", RegexOptions.Multiline).Count);
        Assert.Contains("[sync] 18 settings follow the server (locked to admins while 'Lock Configuration' is on), 2 stay on this machine", Host.Log.ToString());
        Assert.Contains("StabbyMcStabface 0.1.1 loaded", Host.Log.ToString());
        Assert.True(Host.Patched() > 10);

        UnityEngine.Object.Destroy(Host.Plugin.gameObject);
        Assert.Equal(0, Host.Patched());

        int mark = Host.Mark;
        var both = Chainloader.Start(typeof(Plugin).Assembly, typeof(DualWielder));
        Assert.Contains("StabbyMcStabface stands down", Host.Since(mark));
        Assert.DoesNotContain("loaded", Host.Since(mark));
        Assert.Equal(0, Host.Patched());

        foreach (var plugin in both) UnityEngine.Object.Destroy(plugin.gameObject);
        // The GUID must leave Chainloader.PluginInfos as well, or Host.Load() would see it and
        // stand down again.
        Chainloader.PluginInfos.Remove("RustyMods.DualWielder");
        Host.Load();
        Assert.True(Host.Patched() > 10);
    }
}
