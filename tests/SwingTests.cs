/*
 * Tests the attacks that a pair or a changed grip borrows: the donor animation, which weapon
 * strikes at each chain level, the balance multipliers, the thrown off-hand item, and
 * Donors.Borrow on its own. Swing waits out any running attack in 0.02 s frames, asserts the new
 * attack starts and returns it, so each test reads the fields of the attack actually used.
 */
using StabbyMcStabface;
using UnityEngine;
using Xunit;

namespace Tests;

public class SwingTests
{
    private static Attack Swing(bool secondary = false)
    {
        while (Host.Player.InAttack()) Game.Frame(0.02f);
        Assert.True(Host.Player.StartAttack(null, secondary));
        return Host.Player.m_currentAttack;
    }

    [Fact]
    public void A_pair_borrows_the_paired_axe_move_and_the_off_hand_strikes_the_odd_levels()
    {
        Host.Fresh();
        var sword = Host.Equip("SwordIron");
        var axe = Host.Equip("AxeIron");
        // The sword's attacks are kept to check later that borrowing never replaced them on the
        // item.
        var own = sword.m_shared.m_attack;
        var ownSecondary = sword.m_shared.m_secondaryAttack;

        var first = Swing();
        var second = Swing();
        var third = Swing();
        Assert.All(new[] { first, second, third }, a => Assert.Equal("dual_axes", a.m_attackAnimation));
        // The right weapon strikes levels 0 and 2, and the off hand strikes the odd level 1.
        Assert.Equal(new[] { 0, 1, 2 }, new[] { first.m_currentAttackChainLevel, second.m_currentAttackChainLevel, third.m_currentAttackChainLevel });
        Assert.Same(sword, first.m_weapon);
        Assert.Same(axe, second.m_weapon);
        Assert.Same(sword, third.m_weapon);
        Assert.Equal("vfx_SwordIron_hit", first.m_hitEffect.m_name);
        Assert.Equal(10f, first.m_attackStamina);
        Assert.Equal("vfx_AxeIron_hit", second.m_hitEffect.m_name);
        // The axe's own 1.1 multiplier is scaled by the default Off Hand Damage of 0.8, giving
        // 0.88, while each weapon keeps its own stamina of 10 and 12.
        Assert.Equal(1.1f * 0.8f, second.m_damageMultiplier, 4);
        Assert.Equal(12f, second.m_attackStamina);

        Swing(secondary: true);
        Assert.Same(own, sword.m_shared.m_attack);
        Assert.Same(ownSecondary, sword.m_shared.m_secondaryAttack);

        Game.Frame(1f);
        // After a 1 s pause, the chain starts again at level 0.
        Assert.Equal(0, Swing().m_currentAttackChainLevel);
    }

    [Fact]
    public void A_broken_off_hand_weapon_leaves_its_levels_to_the_right_weapon()
    {
        Host.Fresh();
        var sword = Host.Equip("SwordIron");
        Host.Equip("AxeIron").m_durability = 0f;
        Swing();
        var second = Swing();
        // With the axe at zero durability, level 1 is struck by the sword at its own multiplier of
        // 1.
        Assert.Equal(1, second.m_currentAttackChainLevel);
        Assert.Same(sword, second.m_weapon);
        Assert.Equal(1f, second.m_damageMultiplier);
    }

    [Fact]
    public void Two_knives_borrow_the_paired_knife_move_and_a_lone_weapon_keeps_its_own()
    {
        Host.Fresh();
        Host.Equip("KnifeCopper");
        Host.Equip("KnifeCopper");
        Assert.Equal("dual_knives", Swing().m_attackAnimation);

        Host.Fresh();
        Host.Equip("SwordIron");
        var alone = Swing();
        // A weapon held alone keeps its own animation, damage multiplier and stamina.
        Assert.Equal("swing_sword", alone.m_attackAnimation);
        Assert.Equal(1f, alone.m_damageMultiplier);
        Assert.Equal(10f, alone.m_attackStamina);
    }

    [Fact]
    public void A_changed_grip_borrows_its_donor_move_with_the_balance_multipliers()
    {
        Host.Fresh();
        Host.Equip("Battleaxe");
        Host.Press(KeyCode.I);
        var oneHand = Swing();
        Assert.Equal("swing_axe", oneHand.m_attackAnimation);
        // The one-handed battleaxe borrows swing_axe, with damage 1.5 × 0.7 = 1.05 and stamina 20
        // × 1.3 = 26.
        Assert.Equal(1.5f * 0.7f, oneHand.m_damageMultiplier, 4);
        Assert.Equal(20f * 1.3f, oneHand.m_attackStamina, 4);

        Host.Fresh();
        Host.Equip("SwordIron");
        Host.Press(KeyCode.I);
        var twoHands = Swing();
        Assert.Equal("greatsword", twoHands.m_attackAnimation);
        // The two-handed sword borrows the greatsword swing, and its damage and stagger become 1.4
        // and 1.2.
        Assert.Equal(1.4f, twoHands.m_damageMultiplier, 4);
        Assert.Equal(1.2f, twoHands.m_staggerMultiplier, 4);
    }

    [Fact]
    public void Balance_takes_the_first_rule_that_fits_the_pair()
    {
        Host.Fresh();
        Host.Equip("Battleaxe");
        Host.Equip("THSwordKrom");
        var both = Swing();
        Assert.Equal(1.5f * 0.7f, both.m_damageMultiplier, 4);
        // Two two-handers as a pair match an earlier rule than one-hand grip. Damage is still 1.5
        // × 0.7, but stamina becomes 20 × 1.5 = 30 instead of 26.
        Assert.Equal(20f * 1.5f, both.m_attackStamina, 4);

        // A two-hander struck from the off hand is scaled as held in one hand, not as an off hand.
        Host.Fresh();
        Host.Equip("SwordIron");
        Host.Equip("Battleaxe");
        Swing();
        var offHand = Swing();
        Assert.Equal("Battleaxe", offHand.m_weapon.m_dropPrefab.name);
        // The battleaxe at level 1 gets the one-hand 0.7 and 1.3, not the off-hand 0.8.
        Assert.Equal(1.5f * 0.7f, offHand.m_damageMultiplier, 4);
        Assert.Equal(20f * 1.3f, offHand.m_attackStamina, 4);
    }

    [Fact]
    public void The_secondary_attack_throws_the_off_hand_throwable_and_the_hands_come_back()
    {
        var p = Host.Fresh();
        var sword = Host.Equip("SwordIron");
        var bomb = Host.Equip("BombOoze");
        var thrown = Swing(secondary: true);
        Assert.Same(bomb, thrown.m_weapon);
        Assert.Equal("throw_bomb", thrown.m_attackAnimation);
        Assert.Same(sword, p.m_rightItem);
        // Throwing the left bomb leaves both hands as they were.
        Assert.Same(bomb, p.m_leftItem);
    }

    [Fact]
    public void Borrow_carries_a_real_swing_and_falls_back_to_the_primary_otherwise()
    {
        var donor = new Attack { m_attackAnimation = "donor", m_damageMultiplier = 2f, m_attackStamina = 20f };
        var own = new Attack { m_attackAnimation = "own", m_damageMultiplier = 1.1f, m_attackStamina = 11f, m_hitEffect = new EffectList { m_name = "own" } };
        var primary = new Attack { m_attackAnimation = "primary", m_hitEffect = new EffectList { m_name = "primary" } };

        var owned = Donors.Borrow(donor, own, primary);
        // The copy takes the donor's animation but the own attack's multiplier, stamina and hit
        // effect, and it is a new object, not the donor.
        Assert.Equal(("donor", 1.1f, 11f, "own"), (owned.m_attackAnimation, owned.m_damageMultiplier, owned.m_attackStamina, owned.m_hitEffect.m_name));
        Assert.NotSame(donor, owned);

        var thrown = new Attack { m_attackAnimation = "throw", m_attackType = Attack.AttackType.Projectile };
        var fallback = Donors.Borrow(donor, thrown, primary);
        // A projectile own attack is not carried over, so the donor's numbers stay and the hit
        // effect comes from the primary.
        Assert.Equal((2f, 20f, "primary"), (fallback.m_damageMultiplier, fallback.m_attackStamina, fallback.m_hitEffect.m_name));

        // A donor with no animation returns the own attack itself, unchanged.
        Assert.Same(own, Donors.Borrow(new Attack(), own, primary));
    }
}
