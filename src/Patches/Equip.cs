/*
 * Lets the local player hold melee weapons, throwables, shields and torches in combinations the
 * game does not place on its own. The Humanoid.EquipItem prefix asks EquipRules.Decide where the
 * item goes, then checks MayEquip and runs Apply in place of the game's code; the postfix records
 * in the item's custom data, under Grip.HandKey, whether it ended in the left hand. The Loading
 * and ShowingHands flags are set by prefixes on EquipInventoryItems and ShowHandItems and cleared
 * by their finalizers, and while either is set Decide uses the restore rules, which read that
 * record. The Player.Update postfix runs Hands.Tick each frame and reads the grip and swap keys.
 * Further patches change the animation state, the blocker, crossbow reload and bow draw.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace StabbyMcStabface.Patches;

/// <summary>
/// Holds the rules for where an item goes and the flags those rules read. The prefix and finalizer
/// pairs further down set and clear the flags.
/// </summary>
internal static class EquipRules
{
    // Set while the local player's saved equipment is put back on.
    internal static bool Loading;
    // Set while the local player's hidden hand items are shown again.
    internal static bool ShowingHands;
    // While the hands are shown again: the item that was hidden from the left hand.
    internal static ItemDrop.ItemData StowedLeft;

    /// <summary>
    /// Apply reads each value as follows: Left puts the item in the left hand in place of what is
    /// there; RightKeepLeft puts it in the right hand and keeps the left item; ShiftBombLeft moves
    /// the right hand's throwable to the left and puts the item in the right hand.
    /// </summary>
    internal enum Place { Vanilla, Left, RightKeepLeft, ShiftBombLeft }

    // Vanilla leaves the item to the game; every other place is one the mod
    // handles itself.
    internal static Place Decide(ItemDrop.ItemData item,
        ItemDrop.ItemData right, ItemDrop.ItemData left)
    {
        var melee = Grip.IsMelee(item);
        var throwable = Grip.IsThrowable(item);
        var shield = Grip.IsShieldOrTorch(item);
        // Any item outside these three groups returns here, before the flags or the hands are
        // looked at.
        if (!melee && !throwable && !shield) return Place.Vanilla;

        // While items are being put back, the restore rules run instead of the rules for a
        // player's own choice.
        if (Loading || ShowingHands)
            return Restore(item, right, left, melee, throwable, shield);

        if (shield)
        {
            // A shield or torch needs a melee weapon in the right hand that lets it sit beside.
            if (right == null || !Grip.IsMelee(right)
                || !Grip.CanSitBeside(right, item))
                return Place.Vanilla;
            if (Grip.NativeHands(right) == 2)
            {
                // Example: a weapon that is two-handed by nature, held in one hand by choice, with
                // the left hand empty, sends a shield left; the same weapon held in two hands with
                // the left hand empty falls through to the torch test.
                if (left != null || Grip.ChosenHands(right) == 1) return Place.Left;
            }
            // A torch also replaces an item the mod put into the left hand.
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch
                && left != null && Grip.IsStabbyOffHand(left))
                return Place.Left;
            return Place.Vanilla;
        }

        if (throwable)
        {
            // A throwable goes left beside a right-hand melee weapon unless the left hand holds a
            // shield or torch.
            if (right != null && Grip.IsMelee(right) && !Grip.IsShieldOrTorch(left)
                && Grip.CanSitBeside(right, item)) return Place.Left;
            return Place.Vanilla;
        }

        if (right == null)
        {
            // With the right hand empty, the left item decides: if it cannot sit beside the new
            // weapon, the game handles the item.
            if (left == null || !Grip.CanSitBeside(item, left)) return Place.Vanilla;
            if (Grip.IsStabbyOffHand(left)) return Place.RightKeepLeft;
            // Beside an ordinary left item, only a weapon that is two-handed by nature and set to
            // one hand goes right.
            if (Grip.NativeHands(item) != 2 || Grip.ChosenHands(item) != 1) return Place.Vanilla;
            return Place.RightKeepLeft;
        }
        if (Grip.IsThrowable(right))
        {
            // A throwable in the right hand moves left to make room, but only while the left hand
            // is empty.
            if (left != null || !Grip.CanSitBeside(item, right)) return Place.Vanilla;
            return Place.ShiftBombLeft;
        }
        if (Grip.IsShieldOrTorch(left))
        {
            // Beside a shield or torch, the mod places only a weapon that is two-handed by nature
            // and set to one hand.
            if (Grip.NativeHands(item) != 2 || Grip.ChosenHands(item) != 1
                || !Grip.CanSitBeside(item, left)) return Place.Vanilla;
            return Place.RightKeepLeft;
        }
        // Otherwise a second weapon goes left when PairAllowed accepts it with the right one.
        if (!Grip.PairAllowed(right, item)) return Place.Vanilla;
        return Place.Left;
    }

    /// <summary>
    /// The checks run in order and the first match wins. Example while loading: a sword with no
    /// hand record, with both hands empty, matches nothing and goes to the game; an axe recorded as
    /// "left" then goes to the left hand if it can sit beside the sword.
    /// </summary>
    private static Place Restore(ItemDrop.ItemData item,
        ItemDrop.ItemData right, ItemDrop.ItemData left,
        bool melee, bool throwable, bool shield)
    {
        // An item that was hidden from the left hand, or saved as held in it,
        // goes back into the left hand.
        if ((item == StowedLeft
                || (Loading && item.m_customData.TryGetValue(Grip.HandKey, out var hand)
                    && hand == "left"))
            && left == null && Grip.CanSitBeside(right, item))
            return Place.Left;
        // A melee weapon or throwable goes right and keeps the left item that is already back.
        if ((melee || throwable) && right == null && left != null
            && Grip.CanSitBeside(item, left)) return Place.RightKeepLeft;
        // While loading, a second melee weapon or throwable goes left even without a hand record.
        if (Loading && (melee || throwable) && right != null && left == null
            && Grip.CanSitBeside(right, item)) return Place.Left;
        // While loading, a throwable already in the right hand is moved left to make room for a
        // melee weapon.
        if (Loading && melee && left == null && Grip.IsThrowable(right)
            && Grip.CanSitBeside(item, right)) return Place.ShiftBombLeft;
        if (shield && right != null && left == null
            && Grip.CanSitBeside(right, item)) return Place.Left;
        return Place.Vanilla;
    }

    // The player may be mid-attack, or swimming, or the item may be broken:
    // then nothing is equipped.
    internal static bool MayEquip(Player player, ItemDrop.ItemData item)
    {
        // Returns false for an item that is already equipped or not in the inventory.
        if (player.IsItemEquiped(item) || !player.GetInventory().ContainsItem(item))
            return false;
        if (player.InAttack() || player.InDodge())
            return false;
        // A dead player skips the swimming check.
        if (!player.IsDead() && player.IsSwimming() && !player.IsOnGround())
            return false;
        if (item.m_shared.m_useDurability && item.m_durability <= 0f)
            return false;

        // Returns false if a DLC is named and not installed, and shows the required-DLC message
        // first.
        if (item.m_shared.m_dlc.Length > 0
            && !DLCMan.instance.IsDLCInstalled(item.m_shared.m_dlc))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_dlcrequired");
            return false;
        }
        return true;
    }

    internal static void Apply(Player player, ItemDrop.ItemData item,
        Place place, bool effects)
    {
        // Both hands are read before any change; the ShiftBombLeft branch moves this right item.
        var right = Refs.Right.Invoke(player);
        var left = Refs.Left.Invoke(player);
        var toLeft = place == Place.Left;

        if (toLeft)
        {
            // Whatever was in the left hand is unequipped and replaced.
            if (left != null) player.UnequipItem(left, effects);
            Refs.Left.Invoke(player) = item;
        }
        else
        {
            // When the throwable only moves to the other hand, it is unequipped without effects.
            if (right != null) player.UnequipItem(right,
                place != Place.ShiftBombLeft && effects);
            if (place == Place.ShiftBombLeft)
            {
                // The throwable moves from the right hand into the left.
                Refs.Left.Invoke(player) = right;
                // m_equipped is set to true again after the unequip call, and the hand record
                // makes the postfix and the restore rules treat the item as held in the left hand.
                right.m_equipped = true;
                right.m_customData[Grip.HandKey] = "left";
            }
            Refs.Right.Invoke(player) = item;
        }

        var vis = player.GetVisEquipment();
        // The equip effect appears at the hand it went to, and only for a player's visual
        // equipment outside the start screen.
        if (vis && vis.m_isPlayer && FejdStartup.instance == null)
        {
            var attach = toLeft ? vis.m_leftHand : vis.m_rightHand;
            item.m_shared.m_equipEffect.Create(attach.position, attach.rotation,
                null, 1.0f, -1, player.GetZDOID());
        }

        // Both hidden-hand slots are cleared once the new item is placed.
        Refs.HiddenRight.Invoke(player) = null;
        Refs.HiddenLeft.Invoke(player) = null;
        item.m_equipped = true;
        // SetupEquipment runs after every hand field and m_equipped are set, so it sees the final
        // hands.
        Refs.SetupEquipment.Invoke(player);
        if (effects) Refs.TriggerEquipEffect.Invoke(player, item);
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
internal static class Humanoid_EquipItem_Patch
{
    private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item,
        bool triggerEquipEffects, ref bool __result, bool __runOriginal)
    {
        // If an earlier prefix already skipped the original, this one keeps it skipped and leaves
        // __result as it is.
        if (!__runOriginal) return false;

        // Only the local player's hands are managed.
        if (item == null || __instance != Player.m_localPlayer) return true;

        var player = (Player)__instance;
        var place = EquipRules.Decide(item,
            Refs.Right.Invoke(player), Refs.Left.Invoke(player));
        // With Vanilla the original runs; any other place returns false and skips it, with
        // __result telling the caller whether the item was equipped.
        if (place == EquipRules.Place.Vanilla) return true;

        __result = EquipRules.MayEquip(player, item);
        if (__result) EquipRules.Apply(player, item, place, triggerEquipEffects);
        return false;
    }

    private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
    {
        // Harmony runs this after either path, so a hand record is written no matter which code
        // equipped the item.
        if (!__result || item == null || __instance != Player.m_localPlayer) return;
        // Record which hand the item ended up in.
        var left = Refs.Left.Invoke(__instance);
        // An item in the left hand gets the "left" record, and any other item loses it; the
        // restore rules read this record when loading.
        if (left == item) item.m_customData[Grip.HandKey] = "left";
        else item.m_customData.Remove(Grip.HandKey);
    }
}

[HarmonyPatch(typeof(Player), "EquipInventoryItems")]
internal static class Player_EquipInventoryItems_Patch
{
    /// <summary>
    /// Set only for the local player, so other players keep the normal rules.
    /// </summary>
    private static void Prefix(Player __instance) =>
        EquipRules.Loading = __instance == Player.m_localPlayer;
    /// <summary>
    /// The finalizer clears the flag even if loading throws.
    /// </summary>
    private static void Finalizer() => EquipRules.Loading = false;
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ShowHandItems))]
internal static class Humanoid_ShowHandItems_Patch
{
    private static void Prefix(Humanoid __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        EquipRules.ShowingHands = true;
        // The hidden left item is kept, so Restore can send that same item back to the left hand.
        EquipRules.StowedLeft = Refs.HiddenLeft.Invoke(__instance);
    }

    private static void Finalizer()
    {
        EquipRules.ShowingHands = false;
        EquipRules.StowedLeft = null;
    }
}

[HarmonyPatch(typeof(Player), "Update")]
internal static class Player_Update_Patch
{
    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;

        // Hands.Tick runs every frame for a local player. The keys are read only while the player
        // is alive, takes input, is not in place mode and is not attacking or dodging.
        Hands.Tick(__instance);
        if (__instance.IsDead() || !Refs.TakeInput.Invoke(__instance)) return;
        if (__instance.InPlaceMode())
        {
            BuildUse.Tick(__instance);
            return;
        }
        if (__instance.InAttack() || __instance.InDodge()) return;

        // The grip key is tested first, so pressing both keys in one frame only toggles the grip.
        if (Pressed(StabbyConfig.GripKey.Value))
            Keys.ToggleGrip(__instance);
        else if (Pressed(StabbyConfig.SwapKey.Value))
            Keys.SwapHands(__instance);
    }

    /// <summary>
    /// KeyCode.None turns a key off.
    /// </summary>
    private static bool Pressed(KeyCode key) =>
        key != KeyCode.None && ZInput.GetKeyDown(key, true);
}

/// <summary>
/// The two hand keys: one toggles the melee weapon's grip between one and
/// two hands, the other swaps the items in the right and left hands.
/// </summary>
internal static class Keys
{
    internal static void ToggleGrip(Player player)
    {
        var right = Refs.Right.Invoke(player);
        if (right == null || !Grip.IsMelee(right)) return;

        var left = Refs.Left.Invoke(player);
        // Flips the effective grip: a weapon held in one hand is tried in two, and one held in two
        // is tried in one.
        var to = Grip.EffectiveHands(right, left) == 1 ? 2 : 1;
        if (!Grip.CanHoldWith(right, to))
        {
            player.Message(MessageHud.MessageType.Center, to == 2
                ? "That can't be held in two hands"
                : "That can't be held in one hand");
            return;
        }

        Grip.SetChosenHands(right, to);
        // Held in two hands, the left hand item is put away.
        if (to == 2 && left != null) player.UnequipItem(left, false);
        Refs.SetupEquipment.Invoke(player);
        Refs.TriggerEquipEffect.Invoke(player, right);
        player.Message(MessageHud.MessageType.TopLeft,
            to == 2 ? "Two-handed grip" : "One-handed grip");
    }

    internal static void SwapHands(Player player)
    {
        var right = Refs.Right.Invoke(player);
        var left = Refs.Left.Invoke(player);
        // PairAllowed is asked with the roles swapped, as they will be after the swap.
        if (right == null || left == null || !Grip.PairAllowed(left, right)) return;

        Refs.Right.Invoke(player) = left;
        Refs.Left.Invoke(player) = right;
        // The hand record moves with the items, so a later save restores the swapped hands.
        right.m_customData[Grip.HandKey] = "left";
        left.m_customData.Remove(Grip.HandKey);

        Refs.SetupEquipment.Invoke(player);
        Refs.TriggerEquipEffect.Invoke(player, left);
    }
}

[HarmonyPatch(typeof(Humanoid), "SetupAnimationState")]
internal static class Humanoid_SetupAnimationState_Patch
{
    private static void Postfix(Humanoid __instance)
    {
        if (__instance != Player.m_localPlayer) return;

        var right = Refs.Right.Invoke(__instance);
        var left = Refs.Left.Invoke(__instance);
        // The mod only changes the animation state when the right hand holds a melee weapon.
        if (right == null || !Grip.IsMelee(right)) return;

        if (left != null && Grip.PairAllowed(right, left))
        {
            // An allowed pair uses the pair's borrowed state if Donors has one, and the state set
            // before this postfix otherwise.
            var pair = Donors.ForPair(right, left);
            if (pair != null)
                Refs.SetAnimationState.Invoke(__instance, pair.m_animationState);
            return;
        }
        // Any other left item that is not a throwable keeps the state set before this postfix.
        if (left != null && !Grip.IsThrowable(left)) return;

        if (Donors.ForGrip(right, Grip.EffectiveHands(right, left),
            out var donor, out _))
        {
            Refs.SetAnimationState.Invoke(__instance, donor.m_animationState);
            return;
        }
        // With a throwable in the left hand and no grip donor, the right weapon's own animation
        // state is used.
        if (left != null)
            Refs.SetAnimationState.Invoke(__instance, right.m_shared.m_animationState);
    }
}

/// <summary>
/// A blocker the mod put into the left hand beside a melee weapon: the right
/// hand's weapon blocks instead.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "GetCurrentBlocker")]
internal static class Humanoid_GetCurrentBlocker_Patch
{
    private static void Postfix(Humanoid __instance, ref ItemDrop.ItemData __result)
    {
        if (__instance != Player.m_localPlayer || __result == null) return;
        var right = Refs.Right.Invoke(__instance);
        if (right != null && __result == Refs.Left.Invoke(__instance)
            && Grip.IsStabbyOffHand(__result))
            __result = right;
    }
}

/// <summary>
/// The crossbow's reload time, scaled by the configured factor.
/// </summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeaponLoadingTime")]
internal static class ItemData_GetWeaponLoadingTime_Patch
{
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        // Example: a reload time of 3 s with a factor of 0.5 becomes 1.5 s.
        if (StabbyConfig.CrossbowReloadEnabled.Value
            && __instance.m_shared.m_attack.m_requiresReload
            && __instance.m_shared.m_skillType == Skills.SkillType.Crossbows)
            __result *= StabbyConfig.CrossbowReloadTime.Value;
    }
}

/// <summary>
/// The bow's draw time, scaled by the configured factor.
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackDrawPercentage))]
internal static class Humanoid_GetAttackDrawPercentage_Patch
{
    private static void Postfix(Humanoid __instance, float ___m_attackDrawTime,
        ref float __result)
    {
        // The draw percentage is recalculated only for the local player, while drawing, and while
        // the bow draw setting is active.
        if (__instance != Player.m_localPlayer || ___m_attackDrawTime <= 0f
            || !StabbyConfig.BowDrawActive) return;
        var weapon = __instance.GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw
            || weapon.m_shared.m_skillType != Skills.SkillType.Bows) return;

        var durMin = weapon.m_shared.m_attack.m_drawDurationMin;
        var skill = __instance.GetSkillFactor(weapon.m_shared.m_skillType);
        // Draw time goes from durMin down to a fifth of it as skill rises, then is scaled by the
        // configured factor. Example: durMin 2.5 and skill 0.5 give Lerp(2.5, 0.5, 0.5) = 1.5 s;
        // with factor 1, 0.75 s of drawing gives 0.5.
        var time = Mathf.Lerp(durMin, durMin * 0.2f, skill)
            * StabbyConfig.BowDrawTime.Value;
        // A time of zero or less counts as fully drawn.
        __result = time > 0f ? Mathf.Clamp01(___m_attackDrawTime / time) : 1f;
    }
}

/// <summary>
/// Checks the hands over time: a left item is put away once rules change, and a lone left weapon is
/// moved to the right.
/// </summary>
internal static class Hands
{
    // Set when the rules change; the hands are checked again once the
    // player is not attacking.
    private static bool s_rulesChanged;

    internal static void MarkRulesChanged() => s_rulesChanged = true;

    internal static void Tick(Player player)
    {
        if (player.IsDead()) return;

        // After a rules change the check waits until no attack is in progress.
        if (s_rulesChanged && !player.InAttack())
        {
            s_rulesChanged = false;
            Revalidate(player);
        }

        Promote(player);
    }

    // A melee weapon left alone in the left hand moves to the right hand.
    private static void Promote(Player player)
    {
        var left = Refs.Left.Invoke(player);
        // The move happens only when the right hand is empty, no right item is hidden, and the
        // left item is one the mod placed.
        if (Refs.Right.Invoke(player) != null || left == null
            || Refs.HiddenRight.Invoke(player) != null
            || !Grip.IsStabbyOffHand(left))
            return;
        Refs.Right.Invoke(player) = left;
        Refs.Left.Invoke(player) = null;
        // The item leaves the left hand, so its "left" record is removed.
        left.m_customData.Remove(Grip.HandKey);
        Refs.SetupEquipment.Invoke(player);
    }

    // A left hand item that may no longer sit beside the right hand's is put away.
    private static void Revalidate(Player player)
    {
        var right = Refs.Right.Invoke(player);
        var left = Refs.Left.Invoke(player);
        if (right != null && left != null
            && !Grip.CanSitBeside(right, left))
        {
            Plugin.Log.LogInfo($"[rules] {Grip.PrefabName(left)} may no longer be held beside {Grip.PrefabName(right)}: put away");
            player.UnequipItem(left, false);
        }
        // SetupEquipment runs whether or not anything was put away.
        Refs.SetupEquipment.Invoke(player);
    }
}
