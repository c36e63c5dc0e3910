/*
 * Maps weapon families to vanilla item prefabs whose attacks are borrowed when a weapon is held
 * with a hand count it was not built for, or is paired with another weapon. ForGrip picks the
 * one-handed or two-handed table from the requested hands, and Get reads the donor's shared data
 * from ObjectDB. Borrow clones a donor attack and lays the wielded weapon's own effects and
 * numbers over it. IsUntouched compares an attack's animation with the item's prefab to tell
 * whether it has already been replaced. Every lookup needs ObjectDB.instance; before it exists Get
 * returns null and ForGrip returns false.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ItemData = ItemDrop.ItemData;
using SharedData = ItemDrop.ItemData.SharedData;

namespace StabbyMcStabface
{
    internal static class Donors
    {
        /// <summary>
        /// Donor for every pair that is not two knives.
        /// </summary>
        private const string DualWeapons = "AxeBerzerkr";
        private const string DualKnives = "KnifeSkollAndHati";

        /// <summary>
        /// Prefab names that supply the primary and the secondary attack.
        /// </summary>
        private struct Moves
        {
            internal string Primary;
            internal string Secondary;
        }

        /// <summary>
        /// Keyed by two-handed families and used when such a weapon is held in one hand (hands == 1
        /// in ForGrip). Atgeir is the one mixed entry: its primary comes from a spear and its
        /// secondary from a sword.
        /// </summary>
        private static readonly Dictionary<Family, Moves> OneHanded = new Dictionary<Family, Moves>
        {
            { Family.Greatsword, new Moves { Primary = "SwordIron", Secondary = "SwordIron" } },
            { Family.Battleaxe,  new Moves { Primary = "AxeIron",   Secondary = "AxeIron" } },
            { Family.Sledge,     new Moves { Primary = "MaceIron",  Secondary = "MaceIron" } },
            { Family.Atgeir,     new Moves { Primary = "SpearBronze", Secondary = "SwordIron" } }
        };

        /// <summary>
        /// Keyed by one-handed families and used when held in two hands. Knife and Pickaxe have no
        /// entry in either table, so CanHoldWith never lets their grip change.
        /// </summary>
        private static readonly Dictionary<Family, Moves> TwoHanded = new Dictionary<Family, Moves>
        {
            { Family.Sword, new Moves { Primary = "THSwordKrom",  Secondary = "THSwordKrom" } },
            { Family.Axe,   new Moves { Primary = "Battleaxe",    Secondary = "Battleaxe" } },
            { Family.Mace,  new Moves { Primary = "SledgeIron",   Secondary = "SledgeIron" } },
            { Family.Spear, new Moves { Primary = "AtgeirIron",   Secondary = "AtgeirIron" } }
        };

        internal static bool HasOneHandedDonor(Family family) => OneHanded.ContainsKey(family);
        internal static bool HasTwoHandedDonor(Family family) => TwoHanded.ContainsKey(family);

        /// <summary>
        /// Null when the family has no two-handed donor.
        /// </summary>
        internal static string TwoHandedPrimary(Family family)
        {
            return TwoHanded.TryGetValue(family, out Moves moves) ? moves.Primary : null;
        }

        /// <summary>
        /// Returns null when ObjectDB is not ready, the prefab name is unknown, or the prefab has
        /// no ItemDrop. The result is the prefab's own shared data object.
        /// </summary>
        internal static SharedData Get(string prefabName)
        {
            if (ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) return null;
            return drop.m_itemData.m_shared;
        }

        /// <summary>
        /// Returns false when the requested hands equal the native count, because no donor is
        /// needed. It also returns false when the family has no table entry or either donor is
        /// missing. After a partial lookup one out value may be non-null while the other is null.
        /// Example: a Greatsword (native 2) with hands 1 reads OneHanded and gets SwordIron for
        /// both attacks.
        /// </summary>
        internal static bool ForGrip(ItemData weapon, int hands, out SharedData primary, out SharedData secondary)
        {
            primary = null;
            secondary = null;
            if (hands == Grip.NativeHands(weapon)) return false;
            Dictionary<Family, Moves> table = hands == 1 ? OneHanded : TwoHanded;
            if (!table.TryGetValue(Grip.FamilyOf(weapon), out Moves moves)) return false;
            primary = Get(moves.Primary);
            secondary = Get(moves.Secondary);
            return primary != null && secondary != null;
        }

        /// <summary>
        /// Only two knives get DualKnives. Any other pairing, including a knife with an axe, uses
        /// DualWeapons.
        /// </summary>
        internal static SharedData ForPair(ItemData right, ItemData left)
        {
            string donor = Grip.FamilyOf(right) == Family.Knife && Grip.FamilyOf(left) == Family.Knife
                ? DualKnives : DualWeapons;
            return Get(donor);
        }

        /// <summary>
        /// Compares only animation names. When the native prefab cannot be found the attack counts
        /// as changed.
        /// </summary>
        internal static bool IsUntouched(ItemData weapon, bool secondary)
        {
            SharedData native = Get(Grip.PrefabName(weapon));
            if (native == null) return false;
            Attack now = secondary ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
            Attack was = secondary ? native.m_secondaryAttack : native.m_attack;
            return now.m_attackAnimation == was.m_attackAnimation;
        }

        /// <summary>
        /// An attack with no animation name is treated as absent.
        /// </summary>
        private static bool Exists(Attack attack)
            => attack != null && !string.IsNullOrEmpty(attack.m_attackAnimation);

        /// <summary>
        /// Thrown (item-consuming) and projectile attacks are not swings.
        /// </summary>
        private static bool IsSwing(Attack attack)
            => Exists(attack) && !attack.m_consumeItem
               && attack.m_attackType != Attack.AttackType.Projectile;

        /// <summary>
        /// A missing donor keeps the weapon's own attack. When own is a swing, its effects, damage,
        /// force, stagger and stamina all go onto the donor's clone. When it is not, such as a
        /// throw or an empty secondary, the effects come from the primary and the donor's
        /// multipliers and stamina cost remain.
        /// </summary>
        internal static Attack Borrow(Attack donor, Attack own, Attack primary)
        {
            if (!Exists(donor)) return own;
            Attack attack = donor.Clone();
            bool owned = IsSwing(own);
            CopyWeaponExtras(owned ? own : primary, attack);
            if (owned) CopyWeaponNumbers(own, attack);
            return attack;
        }

        internal static void CopyWeaponNumbers(Attack from, Attack to)
        {
            to.m_damageMultiplier = from.m_damageMultiplier;
            to.m_forceMultiplier = from.m_forceMultiplier;
            to.m_staggerMultiplier = from.m_staggerMultiplier;
            to.m_attackStamina = from.m_attackStamina;
        }

        /// <summary>
        /// Every field not listed here, such as animation and attack type, stays as the cloned
        /// donor had it.
        /// </summary>
        internal static void CopyWeaponExtras(Attack from, Attack to)
        {
            to.m_hitEffect = from.m_hitEffect;
            to.m_hitTerrainEffect = from.m_hitTerrainEffect;
            to.m_startEffect = from.m_startEffect;
            to.m_triggerEffect = from.m_triggerEffect;
            to.m_trailStartEffect = from.m_trailStartEffect;
            to.m_burstEffect = from.m_burstEffect;
            to.m_spawnOnHit = from.m_spawnOnHit;
            to.m_spawnOnHitChance = from.m_spawnOnHitChance;
            to.m_spawnOnTrigger = from.m_spawnOnTrigger;
            to.m_attackEitr = from.m_attackEitr;
            to.m_attackHealth = from.m_attackHealth;
            to.m_attackHealthPercentage = from.m_attackHealthPercentage;
            to.m_attackHealthLowBlockUse = from.m_attackHealthLowBlockUse;
            to.m_attackHealthReturnHit = from.m_attackHealthReturnHit;
            to.m_attackEitrAdd = from.m_attackEitrAdd;
            to.m_attackKillsSelf = from.m_attackKillsSelf;
            to.m_selfDamage = from.m_selfDamage;
            to.m_damageMultiplierPerMissingHP = from.m_damageMultiplierPerMissingHP;
            to.m_damageMultiplierByTotalHealthMissing = from.m_damageMultiplierByTotalHealthMissing;
            to.m_staminaReturnPerMissingHP = from.m_staminaReturnPerMissingHP;
            to.m_attackAdrenaline = from.m_attackAdrenaline;
            to.m_attackUseAdrenaline = from.m_attackUseAdrenaline;
            to.m_raiseSkillAmount = from.m_raiseSkillAmount;
            to.m_skillHitType = from.m_skillHitType;
            to.m_specialHitSkill = from.m_specialHitSkill;
            to.m_specialHitType = from.m_specialHitType;
            to.m_resetChainIfHit = from.m_resetChainIfHit;
            to.m_isHomeItem = from.m_isHomeItem;
            to.m_hitFriendly = from.m_hitFriendly;
            to.m_snowShovel = from.m_snowShovel;
            to.m_snowShovelStrong = from.m_snowShovelStrong;
            to.m_snowShovelRadius = from.m_snowShovelRadius;
            to.m_snowShovelStrength = from.m_snowShovelStrength;
        }
    }
}
