/*
 * Decides which melee weapons the mod can regrip or pair. It stores a chosen hand count in item
 * custom data under GripKey and judges what may sit in the left hand beside the right. FamilyOf is
 * the classifier the other checks build on; any weapon it returns None for is neither melee nor
 * regrippable. ChosenHands re-checks the stored choice against current config and the donor tables
 * on every read. As a result, switching a setting off drops stale choices without rewriting item
 * data.
 */
using System;
using ItemData = ItemDrop.ItemData;
using SharedData = ItemDrop.ItemData.SharedData;

namespace StabbyMcStabface
{
    internal static class Grip
    {
        /// <summary>
        /// Stored value is "1" or "2".
        /// </summary>
        internal const string GripKey = "stabby.grip";
        internal const string HandKey = "stabby.hand";

        /// <summary>
        /// A null item or missing drop prefab gives null, which IsExcluded and FamilyOf treat as
        /// excluded.
        /// </summary>
        internal static string PrefabName(ItemData item)
        {
            return item == null || !item.m_dropPrefab ? null : item.m_dropPrefab.name;
        }

        internal static bool IsExcluded(ItemData item)
        {
            string prefab = PrefabName(item);
            return prefab == null || StabbyConfig.IsExcluded(prefab);
        }

        /// <summary>
        /// A one-handed weapon whose primary attack consumes the item.
        /// </summary>
        internal static bool IsThrowable(ItemData item)
        {
            return item != null
                && item.m_shared.m_itemType == ItemData.ItemType.OneHandedWeapon
                && item.m_shared.m_attack.m_consumeItem
                && !IsExcluded(item);
        }

        internal static Family FamilyOf(ItemData item)
        {
            return item == null ? Family.None : FamilyOf(item.m_shared, PrefabName(item));
        }

        /// <summary>
        /// Checks run in order: item type, then thrown/bow/reload/tamed flags, then swing attack
        /// type, then paired weapons and exclusions, and skill last. Example: a two-handed Swords
        /// item gives Greatsword, a one-handed one gives Sword.
        /// </summary>
        internal static Family FamilyOf(SharedData s, string prefabName)
        {
            if (s == null) return Family.None;
            bool twoHanded = s.m_itemType == ItemData.ItemType.TwoHandedWeapon;
            if (!twoHanded && s.m_itemType != ItemData.ItemType.OneHandedWeapon)
                return Family.None;
            Attack attack = s.m_attack;
            if (attack.m_consumeItem || attack.m_bowDraw || attack.m_requiresReload || s.m_tamedOnly)
                return Family.None;
            if (attack.m_attackType != Attack.AttackType.Horizontal
                && attack.m_attackType != Attack.AttackType.Vertical
                && attack.m_attackType != Attack.AttackType.Area)
                return Family.None;
            if (IsPaired(s)) return Family.None;
            if (prefabName == null || StabbyConfig.IsExcluded(prefabName)) return Family.None;
            switch (s.m_skillType)
            {
                case Skills.SkillType.Swords: return twoHanded ? Family.Greatsword : Family.Sword;
                case Skills.SkillType.Axes: return twoHanded ? Family.Battleaxe : Family.Axe;
                case Skills.SkillType.Clubs: return twoHanded ? Family.Sledge : Family.Mace;
                // Polearms are Atgeir at either hand count.
                case Skills.SkillType.Polearms: return Family.Atgeir;
                case Skills.SkillType.Spears: return twoHanded ? Family.None : Family.Spear;
                case Skills.SkillType.Knives: return twoHanded ? Family.None : Family.Knife;
                // Pickaxes are melee at either hand count, but have no donor for a grip change.
                case Skills.SkillType.Pickaxes: return Family.Pickaxe;
                default: return Family.None;
            }
        }

        /// <summary>
        /// Matches the DualAxes animation state, or a primary animation name starting with "dual"
        /// in any case.
        /// </summary>
        private static bool IsPaired(SharedData s)
        {
            return s.m_animationState == ItemData.AnimationState.DualAxes
                || s.m_attack.m_attackAnimation.StartsWith("dual", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsMelee(ItemData item) => FamilyOf(item) != Family.None;

        /// <summary>
        /// Anything that is not a TwoHandedWeapon counts as one hand.
        /// </summary>
        internal static int NativeHands(ItemData item)
        {
            return item.m_shared.m_itemType == ItemData.ItemType.TwoHandedWeapon ? 2 : 1;
        }

        internal static bool IsShieldOrTorch(ItemData item)
        {
            return item != null && (item.m_shared.m_itemType == ItemData.ItemType.Shield
                                    || item.m_shared.m_itemType == ItemData.ItemType.Torch);
        }

        /// <summary>
        /// 0 means no override. Example: "2" stored on a one-handed sword gives 2 while
        /// OneHandedInTwo is on, and 0 once it is turned off. Any other stored string also gives 0.
        /// </summary>
        internal static int ChosenHands(ItemData item)
        {
            if (item == null || !item.m_customData.TryGetValue(GripKey, out string stored)) return 0;
            int hands = stored == "1" ? 1 : stored == "2" ? 2 : 0;
            if (hands == 0 || hands == NativeHands(item)) return 0;
            return CanHoldWith(item, hands) ? hands : 0;
        }

        /// <summary>
        /// A melee weapon can always be held in its native hand count. The other count needs both
        /// the matching config switch and a donor entry.
        /// </summary>
        internal static bool CanHoldWith(ItemData item, int hands)
        {
            Family family = FamilyOf(item);
            if (family == Family.None) return false;
            if (hands == NativeHands(item)) return true;
            return hands == 1
                ? StabbyConfig.TwoHandedInOne.Value && Donors.HasOneHandedDonor(family)
                : StabbyConfig.OneHandedInTwo.Value && Donors.HasTwoHandedDonor(family);
        }

        /// <summary>
        /// Storing the native count removes the key, so the item goes back to its plain data.
        /// </summary>
        internal static void SetChosenHands(ItemData item, int hands)
        {
            if (hands == NativeHands(item)) item.m_customData.Remove(GripKey);
            else item.m_customData[GripKey] = hands.ToString();
        }

        /// <summary>
        /// Anything in the left hand forces the right weapon to one hand.
        /// </summary>
        internal static int EffectiveHands(ItemData right, ItemData left)
        {
            if (left != null) return 1;
            int hands = ChosenHands(right);
            return hands == 0 ? NativeHands(right) : hands;
        }

        /// <summary>
        /// The same item instance cannot fill both hands. A two-handed weapon on either side needs
        /// DualTwoHanded.
        /// </summary>
        internal static bool PairAllowed(ItemData right, ItemData left)
        {
            if (!StabbyConfig.DualWield.Value || right == left) return false;
            if (!IsMelee(right) || !IsMelee(left)) return false;
            return (NativeHands(right) != 2 && NativeHands(left) != 2)
                   || StabbyConfig.DualTwoHanded.Value;
        }

        /// <summary>
        /// An empty hand on either side always fits. Throwables need DualWield and melee on the
        /// right. Shields and torches accept any native one-handed weapon at once. Any other left
        /// item is refused. Example: a greatsword beside a shield falls through to
        /// CanHoldWith(right, 1), which passes only with TwoHandedInOne on.
        /// </summary>
        internal static bool CanSitBeside(ItemData right, ItemData left)
        {
            if (right == null || left == null) return true;
            if (IsMelee(left)) return PairAllowed(right, left);
            if (IsThrowable(left))
            {
                if (!StabbyConfig.DualWield.Value || !IsMelee(right)) return false;
            }
            else if (IsShieldOrTorch(left))
            {
                if (right.m_shared.m_itemType == ItemData.ItemType.OneHandedWeapon) return true;
            }
            else return false;
            // The throwable and shield/torch cases end here: the right item must be native
            // one-handed, or melee that may be held in one hand.
            return NativeHands(right) == 1
                || CanHoldWith(right, 1);
        }

        internal static bool IsStabbyOffHand(ItemData item) => IsMelee(item) || IsThrowable(item);
    }

    /// <summary>
    /// The weapon families that FamilyOf sorts plain melee weapons into; None for anything else.
    /// </summary>
    internal enum Family { None, Sword, Greatsword, Axe, Battleaxe, Mace, Sledge, Atgeir, Spear, Knife, Pickaxe }
}
