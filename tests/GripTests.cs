/*
 * Tests for the grip key, the swap key and the Grip rules. Each test starts from Host.Fresh(),
 * equips items by prefab name and presses keys through Host.Press. It then checks four things: the
 * player's messages, the custom data keys stabby.grip and stabby.hand on each item, which items
 * are in which hand, and the animation pose that Host.Pose reports.
 */
using StabbyMcStabface;
using UnityEngine;
using Xunit;
using Pose = ItemDrop.ItemData.AnimationState;

namespace Tests;

public class GripTests
{
    /// <summary>
    /// The first press stores "1" on the battleaxe. The second press removes the key rather than
    /// storing "2", because two hands is the battleaxe's native grip and a stored grip only counts
    /// while it differs from the native one.
    /// </summary>
    [Fact]
    public void The_grip_key_toggles_a_two_hander_to_one_hand_and_back()
    {
        var p = Host.Fresh();
        var battleaxe = Host.Equip("Battleaxe");
        Host.Press(KeyCode.I);
        Assert.Contains("TopLeft: One-handed grip", p.m_messages);
        Assert.Equal("1", battleaxe.m_customData["stabby.grip"]);
        Assert.Equal(Pose.OneHanded, Host.Pose);

        Host.Press(KeyCode.I);
        Assert.Contains("TopLeft: Two-handed grip", p.m_messages);
        Assert.False(battleaxe.m_customData.ContainsKey("stabby.grip"));
        Assert.Equal(Pose.TwoHandedAxe, Host.Pose);
    }

    [Fact]
    public void Going_two_handed_takes_the_donor_pose_and_puts_the_left_item_away()
    {
        var p = Host.Fresh();
        var sword = Host.Equip("SwordIron");
        var axe = Host.Equip("AxeIron");
        Host.Press(KeyCode.I);
        // The sword's native grip is one hand, so going two-handed stores "2".
        Assert.Equal("2", sword.m_customData["stabby.grip"]);
        // The left item is unequipped, not just hidden: the left hand is empty and the axe reports
        // itself as not equipped.
        Assert.Null(p.m_leftItem);
        Assert.False(axe.m_equipped);
        Assert.Equal(Pose.Greatsword, Host.Pose);
    }

    /// <summary>
    /// Three refusals are tested. A knife is refused two hands under the default rules. A battleaxe
    /// is refused one hand once TwoHandedInOne is off. A sword is refused two hands once
    /// OneHandedInTwo is off.
    /// </summary>
    [Fact]
    public void The_grip_key_refuses_what_the_rules_do_not_allow()
    {
        var p = Host.Fresh();
        var knife = Host.Equip("KnifeCopper");
        Host.Press(KeyCode.I);
        Assert.Contains("Center: That can't be held in two hands", p.m_messages);
        Assert.False(knife.m_customData.ContainsKey("stabby.grip"));

        // The knife is unequipped before each new equip so the new item is the only one held when
        // the key is pressed.
        StabbyConfig.TwoHandedInOne.Value = false;
        p.UnequipItem(knife);
        var battleaxe = Host.Equip("Battleaxe");
        Host.Press(KeyCode.I);
        Assert.Contains("Center: That can't be held in one hand", p.m_messages);

        StabbyConfig.OneHandedInTwo.Value = false;
        p.UnequipItem(battleaxe);
        var sword = Host.Equip("SwordIron");
        Host.Press(KeyCode.I);
        // Two messages are expected because m_messages keeps growing through the test and the
        // knife's earlier refusal already added one identical line.
        Assert.Equal(2, p.m_messages.FindAll(m => m == "Center: That can't be held in two hands").Count);
        Assert.False(sword.m_customData.ContainsKey("stabby.grip"));
    }

    [Fact]
    public void The_swap_key_swaps_a_pair_and_the_saved_hands_follow()
    {
        var p = Host.Fresh();
        var sword = Host.Equip("SwordIron");
        var axe = Host.Equip("AxeIron");
        Host.Press(KeyCode.LeftAlt);
        Assert.Same(axe, p.m_rightItem);
        Assert.Same(sword, p.m_leftItem);
        // After the swap, only the item now in the left hand carries stabby.hand = "left"; the
        // right-hand item has no key at all.
        Assert.Equal("left", sword.m_customData["stabby.hand"]);
        Assert.False(axe.m_customData.ContainsKey("stabby.hand"));

        // Both keys in one frame: only the grip acts.
        Host.Press(KeyCode.I, KeyCode.LeftAlt);
        // The axe stays on the right and the left hand empties, which is the grip change putting
        // the sword away, not a swap.
        Assert.Same(axe, p.m_rightItem);
        Assert.Null(p.m_leftItem);

        // With the left hand empty there is no pair, so the swap key leaves the axe in the right
        // hand.
        Host.Press(KeyCode.LeftAlt);
        Assert.Same(axe, p.m_rightItem);
    }

    [Fact]
    public void No_key_acts_while_dead_attacking_or_dodging_or_once_unbound()
    {
        var p = Host.Fresh();
        var sword = Host.Equip("SwordIron");
        var axe = Host.Equip("AxeIron");
        p.m_dead = true;
        Host.Press(KeyCode.LeftAlt);
        p.m_dead = false;
        p.m_dodging = true;
        Host.Press(KeyCode.LeftAlt);
        p.m_dodging = false;
        // Each blocking state gets one press and is then cleared. The attack instead needs the 1 s
        // frame below to end before the unbound case.
        p.StartAttack(null, false);
        Host.Press(KeyCode.LeftAlt);
        Game.Frame(1f);
        StabbyConfig.SwapKey.Value = KeyCode.None;
        // Pressing KeyCode.None too shows that an unbound key never matches, not even the None key
        // itself.
        Host.Press(KeyCode.LeftAlt, KeyCode.None);
        Assert.Same(sword, p.m_rightItem);
        Assert.Same(axe, p.m_leftItem);

        // Rebinding the swap key to G makes it act on the very next press.
        StabbyConfig.SwapKey.Value = KeyCode.G;
        Host.Press(KeyCode.G);
        Assert.Same(axe, p.m_rightItem);
    }

    [Fact]
    public void A_pair_takes_its_donor_pose_and_a_throwable_beside_keeps_the_weapon_pose()
    {
        var p = Host.Fresh();
        Host.Equip("SwordIron");
        Host.Equip("AxeIron");
        Assert.Equal(Pose.DualAxes, Host.Pose);

        // The player from the first Host.Fresh() is still checked after later calls, so the last
        // assertion expects the same player each time.
        Host.Fresh();
        Host.Equip("KnifeCopper");
        Host.Equip("KnifeCopper");
        Assert.Equal(Pose.DualKnives, Host.Pose);

        Host.Fresh();
        var battleaxe = Host.Equip("Battleaxe");
        Host.Press(KeyCode.I);
        Host.Equip("BombOoze");
        Assert.Same(battleaxe, p.m_rightItem);
        // A throwable in the left hand keeps the right weapon's own pose instead of giving the
        // pair a donor pose.
        Assert.Equal(Pose.OneHanded, Host.Pose);
    }

    [Fact]
    public void A_stored_grip_counts_only_while_it_differs_from_the_native_one_and_the_rules_allow_it()
    {
        Host.Fresh();
        var greatsword = Host.Item("THSwordKrom");
        greatsword.m_customData["stabby.grip"] = "1";
        // A stored "1" on a greatsword counts while the rules allow two-handers in one hand. Once
        // that rule is off, the chosen grip drops to 0 and the effective grip returns to the
        // native 2.
        Assert.Equal(1, Grip.ChosenHands(greatsword));
        Assert.Equal(1, Grip.EffectiveHands(greatsword, null));
        StabbyConfig.TwoHandedInOne.Value = false;
        Assert.Equal(0, Grip.ChosenHands(greatsword));
        Assert.Equal(2, Grip.EffectiveHands(greatsword, null));

        greatsword.m_customData["stabby.grip"] = "2";
        // "2" equals the greatsword's native grip and "x" does not parse, so both count as no
        // choice.
        Assert.Equal(0, Grip.ChosenHands(greatsword));
        greatsword.m_customData["stabby.grip"] = "x";
        Assert.Equal(0, Grip.ChosenHands(greatsword));
        // A shield passed as the other item gives one hand even though no grip is stored.
        Assert.Equal(1, Grip.EffectiveHands(greatsword, Host.Item("ShieldWood")));

        // Torches cannot be held in one hand and pickaxes cannot be held in two, while a spear may
        // go two-handed.
        Assert.False(Grip.CanHoldWith(Host.Item("Torch"), 1));
        Assert.False(Grip.CanHoldWith(Host.Item("PickaxeIron"), 2));
        Assert.True(Grip.CanHoldWith(Host.Item("SpearBronze"), 2));
    }
}
