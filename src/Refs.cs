/*
 * Caches Harmony accessors to private members of Humanoid, Player and Attack, built once when the
 * class initialises. Field refs give read and write access by reference. Method delegates call
 * private instance methods with the instance passed as the first argument. Every accessor is
 * looked up by member name, so each name must match the game's members.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace StabbyMcStabface
{
    internal static class Refs
    {
        internal static readonly AccessTools.FieldRef<Humanoid, ItemData> Right =
            AccessTools.FieldRefAccess<Humanoid, ItemData>("m_rightItem");
        internal static readonly AccessTools.FieldRef<Humanoid, ItemData> Left =
            AccessTools.FieldRefAccess<Humanoid, ItemData>("m_leftItem");
        internal static readonly AccessTools.FieldRef<Humanoid, ItemData> HiddenRight =
            AccessTools.FieldRefAccess<Humanoid, ItemData>("m_hiddenRightItem");
        internal static readonly AccessTools.FieldRef<Humanoid, ItemData> HiddenLeft =
            AccessTools.FieldRefAccess<Humanoid, ItemData>("m_hiddenLeftItem");
        /// <summary>
        /// Writable reference to the attack's next chain level.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Attack, int> NextChainLevel =
            AccessTools.FieldRefAccess<Attack, int>("m_nextAttackChainLevel");

        /// <summary>
        /// Each delegate takes the target instance as its first parameter, followed by the method's
        /// own arguments.
        /// </summary>
        internal static readonly Action<Humanoid> SetupEquipment =
            AccessTools.MethodDelegate<Action<Humanoid>>(
                AccessTools.Method(typeof(Humanoid), "SetupEquipment"));
        internal static readonly Action<Humanoid, ItemData> TriggerEquipEffect =
            AccessTools.MethodDelegate<Action<Humanoid, ItemData>>(
                AccessTools.Method(typeof(Humanoid), "TriggerEquipEffect"));
        internal static readonly Action<Humanoid, ItemData.AnimationState> SetAnimationState =
            AccessTools.MethodDelegate<Action<Humanoid, ItemData.AnimationState>>(
                AccessTools.Method(typeof(Humanoid), "SetAnimationState"));
        internal static readonly Func<Player, bool> TakeInput =
            AccessTools.MethodDelegate<Func<Player, bool>>(
                AccessTools.Method(typeof(Player), "TakeInput"));
        internal static readonly Action<Player, GameObject, bool, bool> Interact =
            AccessTools.MethodDelegate<Action<Player, GameObject, bool, bool>>(
                AccessTools.Method(typeof(Player), "Interact"));

        /// <summary>
        /// Needs its own delegate type because Action and Func cannot express out parameters.
        /// </summary>
        internal static readonly FindHoverDelegate FindHoverObject =
            AccessTools.MethodDelegate<FindHoverDelegate>(
                AccessTools.Method(typeof(Player), "FindHoverObject"));

        internal delegate void FindHoverDelegate(Player player, out GameObject hover,
                                                 out Character hoverCreature);
    }
}
