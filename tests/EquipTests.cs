/*
 * These xunit facts drive the stub game through Host and StabbyMcStabface.StabbyConfig and check
 * where the plug-in puts weapons in each hand, and where it leaves a hand to the game. Each fact
 * starts from Host.Fresh(). DLCMan.instance is static and shared by every fact, so a fact that
 * adds a DLC clears it again before it ends.
 */
using Xunit;

namespace Tests;

public class EquipTests
{
    [Fact]
    public void A_second_melee_weapon_goes_left_with_its_hand_saved_and_a_third_replaces_it()
    {
        var p = Host.Fresh();
        var sword = Host.Equip("SwordIron");
        var axe = Host.Equip("AxeIron");
        Assert.Same(sword, p.m_rightItem);
        Assert.Same(axe, p.m_leftItem);
        // Only the off-hand weapon gets the stabby.hand mark. The right-hand item carries none.
        Assert.Equal("left", axe.m_customData["stabby.hand"]);
        Assert.False(sword.m_customData.ContainsKey("stabby.hand"));

        var mace = Host.Equip("MaceIron");
        Assert.Same(mace, p.m_leftItem);
        // The mace pushes the axe out of the left hand, and the axe counts as unequipped.
        Assert.False(axe.m_equipped);
    }

    [Fact]
    public void At_login_each_item_goes_back_to_its_saved_hand_whatever_the_inventory_order()
    {
        var p = Host.Fresh();
        var axe = Host.Item("AxeIron");
        var sword = Host.Equip("SwordIron");
        p.EquipItem(axe);
        // The axe was added to the inventory before the sword, so Load equips it first. Under the
        // stub's rules alone, the sword would then take the right hand and push the axe out.
        p.Load();
        Assert.Same(sword, p.m_rightItem);
        Assert.Same(axe, p.m_leftItem);
    }

    [Fact]
    public void Shown_again_an_item_hidden_from_the_left_hand_goes_back_left()
    {
        var p = Host.Fresh();
        var sword = Host.Equip("SwordIron");
        var axe = Host.Equip("AxeIron");
        p.HideHandItems();
        Assert.Null(p.m_leftItem);
        // ShowHandItems equips right, then left. Under the stub's rules alone, the axe would
        // replace the sword in the right hand.
        p.ShowHandItems();
        Assert.Same(sword, p.m_rightItem);
        Assert.Same(axe, p.m_leftItem);
    }

    [Fact]
    public void The_right_weapon_blocks_instead_of_the_off_hand_weapon_but_a_shield_still_blocks()
    {
        var p = Host.Fresh();
        var sword = Host.Equip("SwordIron");
        Host.Equip("AxeIron");
        // The stub's GetCurrentBlocker prefers any left item, which here would be the axe.
        Assert.Same(sword, p.GetCurrentBlocker());
        var shield = Host.Equip("ShieldWood");
        Assert.Same(shield, p.GetCurrentBlocker());
    }

    [Fact]
    public void Throwables_torches_and_shields_take_the_place_the_rules_give()
    {
        var p = Host.Fresh();
        var sword = Host.Equip("SwordIron");
        var bomb = Host.Equip("BombOoze");
        Assert.Same(bomb, p.m_leftItem);
        var torch = Host.Equip("Torch");
        Assert.Same(torch, p.m_leftItem);
        // A throwable never pushes out a shield or torch: the game puts it in the right hand.
        p.EquipItem(bomb);
        Assert.Same(bomb, p.m_rightItem);
        Assert.Same(torch, p.m_leftItem);

        // A throwable in the right hand moves left for a melee weapon.
        p.UnequipItem(torch);
        p.EquipItem(sword);
        Assert.Same(sword, p.m_rightItem);
        Assert.Same(bomb, p.m_leftItem);
        Assert.Equal("left", bomb.m_customData["stabby.hand"]);

        // The torch replaces the mod's off-hand weapon.
        Host.Equip("AxeIron");
        p.EquipItem(torch);
        Assert.Same(torch, p.m_leftItem);
    }

    [Fact]
    public void A_shield_stays_beside_a_two_hander_only_once_it_is_held_in_one_hand()
    {
        var p = Host.Fresh();
        var battleaxe = Host.Equip("Battleaxe");
        var shield = Host.Equip("ShieldWood");
        // Under the stub's rule, a shield pushes a two-hander out of the right hand.
        Assert.Null(p.m_rightItem);

        p.EquipItem(battleaxe);
        // By the fact's name, this key press makes the two-hander be held in one hand.
        Host.Press(UnityEngine.KeyCode.I);
        p.EquipItem(shield);
        Assert.Same(battleaxe, p.m_rightItem);
        Assert.Same(shield, p.m_leftItem);

        // A pickaxe has no one-handed moves, so nothing but an off-hand weapon goes beside it.
        Host.Fresh();
        StabbyMcStabface.StabbyConfig.ExcludedItems.Value = "";
        var pickaxe = Host.Equip("PickaxeIron");
        Host.Equip("SwordIron");
        Host.Equip("ShieldWood");
        Assert.Null(p.m_rightItem);
        p.EquipItem(pickaxe);
        Assert.Same(Host.Equip("BombOoze"), p.m_rightItem);
    }

    [Fact]
    public void Excluded_items_and_the_dual_wield_switches_leave_the_equip_to_the_game()
    {
        var p = Host.Fresh();
        var sword = Host.Equip("SwordIron");
        var spear = Host.Equip("SpearChitin");
        Assert.Same(spear, p.m_rightItem);
        Assert.Null(p.m_leftItem);

        p.EquipItem(sword);
        StabbyMcStabface.StabbyConfig.DualTwoHanded.Value = false;
        var battleaxe = Host.Equip("Battleaxe");
        Assert.Same(battleaxe, p.m_rightItem);

        p.EquipItem(sword);
        StabbyMcStabface.StabbyConfig.DualWield.Value = false;
        var axe = Host.Equip("AxeIron");
        Assert.Same(axe, p.m_rightItem);
        Assert.Null(p.m_leftItem);
    }

    [Fact]
    public void With_the_right_hand_empty_a_weapon_goes_right_and_the_off_hand_weapon_stays()
    {
        var p = Host.Fresh();
        var sword = Host.Equip("SwordIron");
        var axe = Host.Equip("AxeIron");
        p.UnequipItem(sword);
        var mace = Host.Equip("MaceIron");
        Assert.Same(mace, p.m_rightItem);
        Assert.Same(axe, p.m_leftItem);
    }

    [Fact]
    public void Refused_equips_leave_the_hands_as_they_were()
    {
        var p = Host.Fresh();
        var sword = Host.Equip("SwordIron");

        var dlc = Host.Item("SwordDLC");
        // The DLC list starts empty, so this sword's DLC counts as missing.
        Assert.False(p.EquipItem(dlc));
        Assert.Contains("Center: $msg_dlcrequired", p.m_messages);

        var broken = Host.Item("AxeIron");
        broken.m_durability = 0f;
        // Durability at zero marks the item as broken.
        Assert.False(p.EquipItem(broken));

        p.m_swimming = true;
        Assert.False(p.EquipItem(Host.Item("AxeIron")));
        p.m_swimming = false;

        // From here on InAttack is true, so the equip just below is refused.
        Assert.True(p.StartAttack(null, false));
        Assert.False(p.EquipItem(Host.Item("AxeIron")));
        Assert.Same(sword, p.m_rightItem);
        Assert.Null(p.m_leftItem);

        // A one-second frame is longer than AttackTime (0.3 s), so Player.Update ends the attack.
        Game.Frame(1f);
        DLCMan.instance.m_installed.Add(dlc.m_shared.m_dlc);
        Assert.True(p.EquipItem(dlc));
        // This restores the empty shared DLC list for the facts that follow.
        DLCMan.instance.m_installed.Clear();
    }
}
