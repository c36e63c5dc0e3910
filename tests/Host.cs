using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using StabbyMcStabface;
using UnityEngine;
using Xunit;

// The plug-in, the game and Harmony's patches are shared by every test: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Loads the plug-in once per run through the chainloader, as the host does, starts the game
/// stand-in, and gives each test a clean player.
/// </summary>
internal static class Host
{
    internal static readonly StringWriter Log = new StringWriter();
    internal static Plugin Plugin;
    internal static readonly Player Player;

    static Host()
    {
        if (Directory.Exists(Paths.BepInExRootPath)) Directory.Delete(Paths.BepInExRootPath, true);
        Console.SetOut(Log);
        Load();
        Player = Game.Start();
    }

    internal static void Load() => Plugin = (Plugin)Chainloader.Start(typeof(Plugin).Assembly)[0];

    internal static int Patched() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));

    /// <summary>What was logged since mark.</summary>
    internal static string Since(int mark) => Log.ToString().Substring(mark);
    internal static int Mark => Log.ToString().Length;

    /// <summary>Default settings, empty hands and inventory, no attack running, no input.</summary>
    internal static Player Fresh()
    {
        foreach (var d in Plugin.Config.Keys) Plugin.Config[d].BoxedValue = Plugin.Config[d].DefaultValue;
        Game.Frame(1f);
        Player.GetInventory().GetAllItems().Clear();
        Player.m_dead = Player.m_swimming = Player.m_dodging = false;
        Player.Load();
        Player.m_messages.Clear();
        Game.Frame(1f);
        return Player;
    }

    internal static ItemDrop.ItemData Item(string name) => Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(name));

    internal static ItemDrop.ItemData Equip(string name)
    {
        var item = Item(name);
        Player.EquipItem(item);
        return item;
    }

    /// <summary>The keys down for one frame.</summary>
    internal static void Press(params KeyCode[] keys)
    {
        ZInput.KeysDown.UnionWith(keys);
        Game.Frame(0.02f);
        ZInput.KeysDown.Clear();
    }

    internal static ItemDrop.ItemData.AnimationState Pose =>
        (ItemDrop.ItemData.AnimationState)Player.GetComponent<ZNetView>().GetZDO().GetInt(438569 + ZSyncAnimation.GetHash("statei"));
}
