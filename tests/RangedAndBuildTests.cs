/*
 * Tests three features: the crossbow reload multiplier, the bow draw scaling, and using the aimed
 * door while the hammer is out. The bow draw stands down when a BowsBeforeHoes plugin is
 * registered. The door test feeds input through ZInput's sets of down and held buttons and runs
 * one 0.02 s frame per use.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using StabbyMcStabface;
using Xunit;
using ItemData = ItemDrop.ItemData;

namespace Tests;

public class RangedAndBuildTests
{
    [Fact]
    public void The_crossbow_reload_time_takes_its_multiplier_while_enabled()
    {
        Host.Fresh();
        var crossbow = Host.Equip("CrossbowArbalest");
        // The arbalest's 3.4 s reload takes the default multiplier of 0.5. A multiplier of 2
        // doubles it, and turning the feature off returns the base time.
        Assert.Equal(3.4f * 0.5f, crossbow.GetWeaponLoadingTime(), 4);
        StabbyConfig.CrossbowReloadTime.Value = 2f;
        Assert.Equal(3.4f * 2f, crossbow.GetWeaponLoadingTime(), 4);
        StabbyConfig.CrossbowReloadEnabled.Value = false;
        Assert.Equal(3.4f, crossbow.GetWeaponLoadingTime(), 4);

        StabbyConfig.CrossbowReloadEnabled.Value = true;
        // A reloading weapon with the Bows skill is not a crossbow, so it keeps its own 2 s.
        var notCrossbow = new ItemData { m_shared = { m_skillType = Skills.SkillType.Bows, m_attack = { m_requiresReload = true, m_reloadTime = 2f } } };
        Assert.Equal(2f, notCrossbow.GetWeaponLoadingTime());
    }

    [Fact]
    public void The_bow_draw_follows_the_skill_and_the_multiplier_unless_off_or_BowsBeforeHoes_is_there()
    {
        var p = Host.Fresh();
        Host.Equip("BowFineWood");
        p.m_attackDrawTime = 0.5f;
        // The minimum of 2.5 s at half skill is 1.5 s, halved by the multiplier.
        Assert.Equal(0.5f / 0.75f, p.GetAttackDrawPercentage(), 4);
        StabbyConfig.BowDrawEnabled.Value = false;
        // With the feature off, 0.5 s of draw over the unchanged 2.5 s minimum gives 0.2.
        Assert.Equal(0.2f, p.GetAttackDrawPercentage(), 4);
        StabbyConfig.BowDrawEnabled.Value = true;
        p.m_attackDrawTime = 0f;
        Assert.Equal(0f, p.GetAttackDrawPercentage());

        var cache = typeof(StabbyConfig).GetField("s_bowsBeforeHoes", BindingFlags.NonPublic | BindingFlags.Static);
        // Clearing the private cached lookup makes the next draw check again for the other plugin.
        // It is cleared once more at the end so later tests do not keep the cached answer.
        cache.SetValue(null, null);
        Chainloader.PluginInfos["Someone.BowsBeforeHoes"] = new BepInEx.PluginInfo();
        int mark = Host.Mark;
        p.m_attackDrawTime = 0.5f;
        // The 0.2 matches the unscaled draw, so the feature stands down while BowsBeforeHoes is
        // registered.
        Assert.Equal(0.2f, p.GetAttackDrawPercentage(), 4);
        Assert.Contains("BowsBeforeHoes is installed", Host.Since(mark));
        Chainloader.PluginInfos.Remove("Someone.BowsBeforeHoes");
        cache.SetValue(null, null);
    }

    /// <summary>
    /// The door is looked up by name in Game.World on each access.
    /// </summary>
    private static Door Door => Game.World.First(o => o.name == "Door").GetComponent<Door>();

    /// <summary>Use for one frame, down or held; true when the door changed.</summary>
    private static bool Use(bool hold = false)
    {
        bool was = Door.m_open;
        (hold ? ZInput.ButtonsHeld : ZInput.ButtonsDown).Add("Use");
        // Both button sets are cleared after the frame, so a press never carries over into the
        // next use.
        Game.Frame(0.02f);
        ZInput.ButtonsDown.Clear();
        ZInput.ButtonsHeld.Clear();
        return Door.m_open != was;
    }

    [Fact]
    public void With_the_hammer_out_Use_opens_the_aimed_door_from_the_keyboard_only()
    {
        var p = Host.Fresh();
        Host.Equip("Hammer");
        p.m_hovering = Door.gameObject;
        int mark = Host.Mark;
        Assert.True(Use());
        Assert.True(Use(hold: true));
        Assert.Contains("(hold=False, alt=False)", Host.Since(mark));
        // The log shows the use ran both as a single press and as a hold, neither time with the
        // alternate input.
        Assert.Contains("(hold=True, alt=False)", Host.Since(mark));

        ZInput.GamepadActive = true;
        // A gamepad, an open piece selection, an open radial menu and the setting being off each
        // stop the use, and each is undone before the next case.
        Assert.False(Use());
        ZInput.GamepadActive = false;
        Hud.m_pieceSelection = true;
        Assert.False(Use());
        Hud.m_pieceSelection = false;
        Hud.m_radial = true;
        Assert.False(Use());
        Hud.m_radial = false;
        StabbyConfig.UseWhileBuilding.Value = false;
        Assert.False(Use());
        StabbyConfig.UseWhileBuilding.Value = true;

        p.m_hovering = Game.World.First(o => o.name == "Rock");
        // Aiming at something that is not a door does nothing, and neither does holding a weapon
        // instead of the hammer.
        Assert.False(Use());
        p.m_hovering = Door.gameObject;
        Host.Equip("SwordIron");
        Assert.False(Use());
    }
}
