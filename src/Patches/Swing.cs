using HarmonyLib;
using UnityEngine;

namespace StabbyMcStabface.Patches;

// A swing of a dual-wielded pair or of a changed grip borrows the attack of
// a donor weapon for the one call of Humanoid.StartAttack, and puts the
// weapon's own attacks back afterwards. In a pair, the odd chain levels are
// struck by the off hand's weapon.

internal static class Swing
{
    internal enum Kind { None, Grip, Pair }

    /// <summary>
    /// These fields live for one StartAttack call: the prefix sets them and the finalizer clears
    /// them.
    /// </summary>
    internal static Kind Current;
    internal static bool Secondary;
    internal static Humanoid Owner;
    internal static ItemDrop.ItemData Right, Left;
    internal static Attack LeftOwnAttack;
    internal static bool LeftHits;

    internal static void Clear()
    { Current = Kind.None; Owner = null; Left = null; Right = null; LeftOwnAttack = null; LeftHits = false; }

    // What the finalizer puts back: the shared data's two attacks, and the
    // hands if they were crossed for the call.
    internal struct Restore
    {
        internal ItemDrop.ItemData.SharedData Shared;
        internal Attack Primary, SecondaryAttack;
        internal bool SwappedHands;
    }

    // Only the numbers.
    private static void Scale(Attack attack, float damage = 1f, float stamina = 1f, float stagger = 1f)
    { attack.m_damageMultiplier *= damage; attack.m_attackStamina *= stamina; attack.m_staggerMultiplier *= stagger; }

    /// <summary>
    /// Only the first matching rule applies. In a pair of two two-handed weapons, each hit takes
    /// 0.7 damage and 1.5 stamina at the defaults. A one-handed off-hand hit takes 0.8 damage.
    /// </summary>
    internal static void Balance(Attack attack, ItemDrop.ItemData hit)
    {
        if (Current == Kind.Grip)
        {
            if (Grip.NativeHands(hit) == 2) Scale(attack, StabbyConfig.TwoInOneDamage.Value, StabbyConfig.TwoInOneStamina.Value);
            else Scale(attack, StabbyConfig.OneInTwoDamage.Value, stagger: StabbyConfig.OneInTwoStagger.Value);
            return;
        }

        bool bothTwoHand = Grip.NativeHands(Right) == 2 && Grip.NativeHands(Left) == 2;
        if (bothTwoHand) Scale(attack, StabbyConfig.DualTwoHandedDamage.Value, StabbyConfig.DualTwoHandedStamina.Value);
        else if (Grip.NativeHands(hit) == 2) Scale(attack, StabbyConfig.TwoInOneDamage.Value, StabbyConfig.TwoInOneStamina.Value);
        else if (ReferenceEquals(hit, Left)) Scale(attack, damage: StabbyConfig.OffHandDamage.Value);
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
internal static class Humanoid_StartAttack_Patch
{
    [HarmonyPriority(Priority.Low)]
    private static bool Prefix(Humanoid __instance, ref bool secondaryAttack, ref bool __result, ref Swing.Restore __state, bool __runOriginal)
    {
        // A higher-priority prefix already skipped the original, and this one leaves it skipped.
        if (!__runOriginal) return false;
        if (!ReferenceEquals(__instance, Player.m_localPlayer)) return true;
        var right = Refs.Right(__instance);
        var left = Refs.Left(__instance);

        var hiddenRight = Refs.HiddenRight(__instance);
        // With the right hand emptied, a weapon hidden and Stabby's item in the left hand, the
        // attack is refused.
        if (right == null && hiddenRight != null && Grip.IsStabbyOffHand(left))
        {
            __result = false;
            return false;
        }
        if (right == null || !Grip.IsMelee(right)) return true;

        // The secondary attack with a throwable in the off hand throws it:
        // the hands are crossed for this one call.
        if (secondaryAttack && Grip.IsThrowable(left))
        {
            Refs.Right(__instance) = left;
            Refs.Left(__instance) = right;
            // The finalizer crosses the hands back. The attacks are untouched on this path, so
            // __state.Shared stays null.
            secondaryAttack = false;
            __state.SwappedHands = true;
            return true;
        }

        if (!Donors.IsUntouched(right, secondaryAttack)) return true;

        ItemDrop.ItemData.SharedData primaryFrom, secondaryFrom;
        Swing.Kind kind;
        if (left != null && Grip.PairAllowed(right, left))
        {
            primaryFrom = secondaryFrom = Donors.ForPair(right, left);
            if (primaryFrom == null) return true;
            kind = Swing.Kind.Pair;
        }
        else
        {
            if (!Donors.ForGrip(right, Grip.EffectiveHands(right, left), out primaryFrom, out secondaryFrom)) return true;
            kind = Swing.Kind.Grip;
        }

        var shared = right.m_shared;
        // The weapon's own attacks are saved before one is replaced. The finalizer puts them back
        // even if StartAttack throws.
        __state.Shared = shared; __state.Primary = shared.m_attack; __state.SecondaryAttack = shared.m_secondaryAttack;
        Swing.Current = kind; Swing.Secondary = secondaryAttack; Swing.Owner = __instance; Swing.Right = right; Swing.Left = left;
        Swing.LeftOwnAttack = left?.m_shared.m_attack;
        Swing.LeftHits = kind == Swing.Kind.Pair && Grip.IsMelee(left);
        if (secondaryAttack) shared.m_secondaryAttack = Donors.Borrow(secondaryFrom.m_secondaryAttack, __state.SecondaryAttack, __state.Primary);
        else                 shared.m_attack          = Donors.Borrow(primaryFrom.m_attack,         __state.Primary, __state.Primary);
        return true;
    }

    [HarmonyPriority(Priority.High)]
    private static void Finalizer(Humanoid __instance, Swing.Restore __state)
    {
        // Swing is cleared only on the borrowing path, since the throw path never set it.
        if (__state.Shared != null)
        { __state.Shared.m_attack = __state.Primary; __state.Shared.m_secondaryAttack = __state.SecondaryAttack; Swing.Clear(); }
        if (__state.SwappedHands)
        { var t = Refs.Right(__instance); Refs.Right(__instance) = Refs.Left(__instance); Refs.Left(__instance) = t; }
    }
}

[HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
internal static class Attack_Start_Patch
{
    private static void Prefix(Attack __instance, Humanoid character, ref ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack)
    {
        // Acts only on the attack started by this StartAttack call, for the same character and
        // weapon.
        if (Swing.Current == Swing.Kind.None || !ReferenceEquals(character, Swing.Owner) || !ReferenceEquals(weapon, Swing.Right)) return;

        // In a pair, the primary attack's odd chain levels are struck by the
        // off hand's weapon, as long as it has durability left.
        if (Swing.Current == Swing.Kind.Pair && !Swing.Secondary
            && !__instance.m_consumeItem && __instance.m_attackType != Attack.AttackType.Projectile
            && (ChainLevel(__instance, previousAttack, timeSinceLastAttack) & 1) == 1
            && Swing.LeftHits)
        {
            // An off-hand weapon with no durability left leaves the hit to the main weapon.
            if (!Swing.Left.m_shared.m_useDurability || Swing.Left.m_durability > 0f)
            {
                weapon = Swing.Left;
                Donors.CopyWeaponExtras(Swing.LeftOwnAttack, __instance);
                Donors.CopyWeaponNumbers(Swing.LeftOwnAttack, __instance);
            }
        }

        // Balance sees the weapon after the switch, so an odd level struck by a one-handed off
        // hand takes the off-hand damage.
        Swing.Balance(__instance, weapon);
    }

    // The chain level this attack will play, or 0 when the chain is broken.
    private static int ChainLevel(Attack attack, Attack previous, float sinceLast)
    {
        // With 3 chain levels, a next level of 1 within 0.2 s is odd and struck by the off hand,
        // while level 2 goes to the main hand. A different animation, or more than 0.2 s since the
        // last attack, restarts at 0.
        if (attack.m_attackChainLevels <= 1) return 0;
        int level = previous != null && previous.m_attackAnimation == attack.m_attackAnimation
            ? Refs.NextChainLevel(previous) : 0;
        return level < attack.m_attackChainLevels && sinceLast <= 0.2f ? level : 0;
    }
}
