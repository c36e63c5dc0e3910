/*
 * Tests four areas: settings edited on disk are read again and applied, a left item the rules no
 * longer allow is put away, edited values are clamped, and a client of another server drops its
 * own edits. It also checks which settings are synced and how excluded item names match. Edit
 * rewrites one key's line in the cfg file. FramesUntilReread then runs frames in real time until
 * the re-read is logged, because the edit reaches the plugin only through the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using StabbyMcStabface;
using Xunit;

namespace Tests;

public class SettingsTests
{
    /// <summary>Edits the line of the cfg on disk, as a user would.</summary>
    private static void Edit(string section, string key, string value)
    {
        var path = Host.Plugin.Config.ConfigFilePath;
        var lines = File.ReadAllLines(path);
        // The search starts at the section header, so the same key under another section is never
        // hit. A missing header makes IndexOf return -1, and FindIndex then throws.
        int at = Array.FindIndex(lines, Array.IndexOf(lines, $"[{section}]"), l => l.StartsWith(key + " ="));
        lines[at] = $"{key} = {value}";
        File.WriteAllLines(path, lines);
    }

    /// <summary>Frames in real time, for up to two seconds or until the cfg was read again.</summary>
    private static bool FramesUntilReread(int mark)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < 2)
        {
            Game.Frame(0.02f);
            if (Host.Since(mark).Contains("[sync] the cfg changed on disk and was read again")) return true;
            // Sleeping between frames makes the two-second limit wall-clock time, not game time.
            Thread.Sleep(20);
        }
        return false;
    }

    [Fact]
    public void A_hand_rule_edited_on_disk_is_read_again_and_a_left_item_no_longer_allowed_is_put_away()
    {
        var p = Host.Fresh();
        var sword = Host.Equip("SwordIron");
        var axe = Host.Equip("AxeIron");
        int mark = Host.Mark;
        Edit("01 Dual Wield", "Dual Wield", "false");
        Assert.True(FramesUntilReread(mark));
        // The put-away needs one more frame after the re-read before it happens and is logged.
        Game.Frame(0.02f);
        Assert.Contains("[rules] AxeIron may no longer be held beside SwordIron: put away", Host.Since(mark));
        Assert.Same(sword, p.m_rightItem);
        Assert.Null(p.m_leftItem);
        Assert.False(axe.m_equipped);
    }

    [Fact]
    public void The_put_away_waits_for_the_attack_to_end_and_a_lone_left_weapon_moves_right()
    {
        var p = Host.Fresh();
        var sword = Host.Equip("SwordIron");
        var axe = Host.Equip("AxeIron");
        p.StartAttack(null, false);
        StabbyConfig.DualWield.Value = false;
        Game.Frame(0.02f);
        // The axe stays in the left hand while the attack runs and is put away only after the 1 s
        // frame ends it.
        Assert.Same(axe, p.m_leftItem);
        Game.Frame(1f);
        Assert.Null(p.m_leftItem);

        StabbyConfig.DualWield.Value = true;
        p.EquipItem(axe);
        p.UnequipItem(sword);
        Game.Frame(0.02f);
        // When the sword leaves, the lone left axe moves to the right hand and its stabby.hand key
        // is removed.
        Assert.Same(axe, p.m_rightItem);
        Assert.Null(p.m_leftItem);
        Assert.False(axe.m_customData.ContainsKey("stabby.hand"));
    }

    [Fact]
    public void A_multiplier_edited_on_disk_is_clamped_and_used_by_the_next_swing()
    {
        var p = Host.Fresh();
        Host.Equip("SwordIron");
        Host.Equip("AxeIron");
        int mark = Host.Mark;
        Edit("03 Balance", "Off Hand Damage", "9");
        Assert.True(FramesUntilReread(mark));
        // The value 9 written on disk is clamped to 5.
        Assert.Equal(5f, StabbyConfig.OffHandDamage.Value);
        Game.Frame(1f);
        p.StartAttack(null, false);
        Game.Frame(1f);
        Game.Frame(0.02f);
        p.StartAttack(null, false);
        // The 1.1 × 5 multiplier shows the later swing struck with the clamped off-hand value.
        Assert.Equal(1.1f * 5f, p.m_currentAttack.m_damageMultiplier, 4);
    }

    [Fact]
    public void As_a_client_of_another_server_an_edit_on_disk_is_dropped()
    {
        Host.Fresh();
        ZNet.instance.m_isServer = false;
        try
        {
            int mark = Host.Mark;
            Edit("03 Balance", "Off Hand Damage", "2");
            Assert.False(FramesUntilReread(mark));
            ZNet.instance.m_isServer = true;
            Assert.False(FramesUntilReread(mark));
            // Neither as a client nor after becoming server again is the edit read, so the default
            // of 0.8 stays.
            Assert.Equal(0.8f, StabbyConfig.OffHandDamage.Value);
        }
        finally { ZNet.instance.m_isServer = true; Host.Plugin.Config.Save(); }
    }

    [Fact]
    public void The_keys_stay_local_and_every_other_setting_follows_the_server()
    {
        Host.Fresh();
        var sync = StabbySync.Instance;
        Assert.Same(StabbyConfig.LockConfiguration, sync.LockingEntry);
        Assert.Equal(18, sync.SyncedEntries.Count);
        // Of 20 config entries, 18 are synced; the two left over are the grip and swap keys, which
        // stay local.
        Assert.Equal(20, Host.Plugin.Config.Keys.Count);
        Assert.DoesNotContain(sync.SyncedEntries, e => e == StabbyConfig.GripKey || e == StabbyConfig.SwapKey);
    }

    [Fact]
    public void Excluded_items_match_without_case_or_spaces_and_follow_a_changed_list()
    {
        Host.Fresh();
        StabbyConfig.ExcludedItems.Value = " SpearChitin, ,pickaxestone,";
        // Spaces, empty entries and letter case are ignored, and an empty name is never excluded.
        Assert.True(StabbyConfig.IsExcluded("spearchitin"));
        Assert.True(StabbyConfig.IsExcluded("PickaxeStone"));
        Assert.False(StabbyConfig.IsExcluded(""));
        Assert.True(Grip.IsMelee(Host.Item("PickaxeIron")));

        StabbyConfig.ExcludedItems.Value = "AxeIron";
        Assert.False(StabbyConfig.IsExcluded("SpearChitin"));
        // Replacing the list drops the old names, and an excluded item no longer counts as melee.
        Assert.False(Grip.IsMelee(Host.Item("AxeIron")));
    }
}
