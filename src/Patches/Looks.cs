/*
 * Changes how player items look. The VisEquipment.Awake postfix builds one set of left back
 * holders per player visual equipment: mirrored copies of the melee, two-handed and atgeir
 * holders, and an unshifted copy of the tool holder. When a hidden left-hand item that the mod
 * placed is hung on a back holder, the AttachBackItem postfix moves it to the matching left
 * holder, and Hip reflects a tool across the body's middle plane. In CustomUpdate, a right-hand
 * item shown in a pose borrowed from another family is turned end for end. The rest and turned
 * poses are measured once per item instance and kept per visual equipment, and a spear is also
 * laid along an atgeir shaft that is measured once. The SetWeaponTrails postfix makes left-hand
 * trails follow the right hand's.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace StabbyMcStabface.Patches;

/// <summary>
/// Mirrored back holders for items carried on the player's left side.
/// </summary>
internal static class BackJoints
{
    /// <summary>
    /// Keyed weakly on the VisEquipment, so a set does not keep its VisEquipment alive; the Awake
    /// postfix adds at most one set for each.
    /// </summary>
    internal static readonly ConditionalWeakTable<VisEquipment, Set> Left =
        new ConditionalWeakTable<VisEquipment, Set>();

    internal sealed class Set
    {
        /// <summary>
        /// A holder is null when the game's holder is null.
        /// </summary>
        internal Transform Melee, TwoHanded, Atgeir, Tool;
        /// <summary>
        /// Set only when the tool holder exists, and stored in the tool holder's parent space.
        /// </summary>
        internal Vector3 MidPoint, MidNormal;
    }

    internal static Transform Mirror(Transform original, Transform body)
    {
        // A missing holder gives no mirror.
        if (original == null) return original;

        // The copy is a sibling of the original with the same local pose before it is moved.
        var mirror = new GameObject(original.name + "_stabbyLeft").transform;
        mirror.SetParent(original.parent, false);
        mirror.localPosition = original.localPosition;
        mirror.localRotation = original.localRotation;
        mirror.localScale = original.localScale;
        // Moved beside the original spot and tilted across the back.
        mirror.position -= body.right * 0.2f;
        mirror.Rotate(body.forward, 25f, Space.World);
        return mirror;
    }
}

/// <summary>
/// Reflects an item across a plane through its visual centre.
/// </summary>
internal static class Hip
{
    internal static void CarryAcross(GameObject item, Vector3 planePoint, Vector3 normal)
    {
        var centre = Centre(item);
        // Reflects the centre across the plane with p − 2((p − q)·n)n; n is expected to be unit
        // length. Example: a centre 0.3 in front of the plane lands 0.3 behind it.
        var mirrored = centre - 2f * Vector3.Dot(centre - planePoint, normal) * normal;
        var t = item.transform;
        // Only the forward and up directions are reflected, and LookRotation rebuilds a proper
        // rotation from them.
        t.rotation = Quaternion.LookRotation(Vector3.Reflect(t.forward, normal),
            Vector3.Reflect(t.up, normal));
        // Rotating moves the centre, so the position is shifted by the gap between the reflected
        // target and the new centre.
        t.position += mirrored - Centre(item);
    }

    private static Vector3 Centre(GameObject item)
    {
        // The centre is that of the union of all MeshRenderer world bounds; with no renderers it
        // falls back to the transform's position.
        var renderers = item.GetComponentsInChildren<MeshRenderer>();
        if (renderers.Length == 0) return item.transform.position;

        var bounds = renderers[0].bounds;
        foreach (var renderer in renderers)
            bounds.Encapsulate(renderer.bounds);
        return bounds.center;
    }
}

/// <summary>
/// The left hand item's weapon trails follow the right hand's.
/// </summary>
[HarmonyPatch(typeof(VisEquipment), "SetWeaponTrails")]
internal static class VisEquipment_SetWeaponTrails_Patch
{
    private static void Postfix(VisEquipment __instance, bool enabled,
        GameObject ___m_leftItemInstance)
    {
        // Skipped for non-players, when m_useAllTrails is set, and when there is no left item.
        if (!__instance.m_isPlayer || __instance.m_useAllTrails
            || ___m_leftItemInstance == null) return;
        foreach (var trail in
            ___m_leftItemInstance.GetComponentsInChildren<MeleeWeaponTrail>())
            trail.Emit = enabled;
    }
}

/// <summary>
/// A right hand item shown in a pose borrowed from another family is turned
/// end for end; a spear is laid along the atgeir's shaft.
/// </summary>
[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.CustomUpdate))]
internal static class VisEquipment_PolearmEndForEnd_Patch
{
    private const int AnimIntKey = 438569;
    /// <summary>
    /// The ZDO int key read in the postfix as the current pose.
    /// </summary>
    private static readonly int StateKey =
        AnimIntKey + ZSyncAnimation.GetHash("statei");

    /// <summary>
    /// Kept for one right-hand item instance: the rest pose, the turned pose, and which of the two
    /// is applied.
    /// </summary>
    private sealed class Turned
    {
        internal GameObject Instance;
        internal Quaternion Rest, EndForEnd;
        internal Vector3 RestPosition, EndForEndPosition;
        internal bool IsTurned;
    }

    // Measured off the instance's own meshes.
    private static bool LocalBounds(GameObject model, Transform space,
        out Bounds bounds)
    {
        // Each mesh's local box gives eight corners taken into the given space. The first corner
        // starts the bounds so the origin of the default bounds is not included. Returns false
        // when there is no mesh, counting inactive children too.
        bool any = false;
        bounds = default(Bounds);
        foreach (var filter in
            model.GetComponentsInChildren<MeshFilter>(true))
        {
            var mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null) continue;

            var box = mesh.bounds;
            for (int c = 0; c < 8; c++)
            {
                // Bits 0, 1 and 2 of c pick the sign on x, y and z; for example c = 5 gives (+, −,
                // +).
                var corner = box.center + Vector3.Scale(box.extents,
                    new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1,
                        (c & 4) == 0 ? -1 : 1));
                var point = space.InverseTransformPoint(
                    filter.transform.TransformPoint(corner));
                if (!any) { bounds = new Bounds(point, Vector3.zero); any = true; }
                else bounds.Encapsulate(point);
            }
        }
        return any;
    }

    /// <summary>
    /// Ties go to x, then y.
    /// </summary>
    private static Vector3 Longest(Vector3 size) =>
        size.x >= size.y && size.x >= size.z ? Vector3.right
            : size.y >= size.z ? Vector3.up : Vector3.forward;

    /// <summary>
    /// Ties go to x, then y.
    /// </summary>
    private static Vector3 Thinnest(Vector3 size) =>
        size.x <= size.y && size.x <= size.z ? Vector3.right
            : size.y <= size.z ? Vector3.up : Vector3.forward;

    // The donor's shaft, measured once.
    private static bool s_donorMeasured;
    /// <summary>
    /// The measurement is tried once, on the first call after ObjectDB exists; the flag is set even
    /// when it fails.
    /// </summary>
    private static bool s_hasDonor;
    private static Vector3 s_donorCentre, s_donorAxis;
    private static float s_donorLength;

    private static bool DonorShaft(out Vector3 centre, out Vector3 axis,
        out float length)
    {
        if (!s_donorMeasured && ObjectDB.instance != null)
        {
            s_donorMeasured = true;
            var donor = ObjectDB.instance.GetItemPrefab(
                Donors.TwoHandedPrimary(Family.Spear) ?? "");
            // The shaft is looked for under the donor prefab's child named "attach".
            var donorAttach = donor != null ? donor.transform.Find("attach") : null;
            if (donorAttach != null
                && Shaft.Of(donorAttach.gameObject, donorAttach,
                    out var donorCentre, out var donorAxis, out var donorLength,
                    out var donorMethod))
            {
                var offset = donor.transform.Find("equipoffset");
                var pose = offset != null ? offset.rotation : Quaternion.identity;
                // The shaft measured in the attach space is rotated by equipoffset's rotation and
                // moved by its position; with no equipoffset it stays as measured.
                s_donorCentre = (offset != null ? offset.position : Vector3.zero)
                    + pose * donorCentre;
                s_donorAxis = (pose * donorAxis).normalized;
                s_donorLength = donorLength;
                // A shaft of 0.01 or shorter counts as not found.
                s_hasDonor = donorLength > 0.01f;
                Plugin.Log.LogInfo(string.Format(
                    "[looks] the atgeir's shaft for two-handed spears: {0:0.00} m, measured {1}",
                    donorLength, donorMethod));
            }
            if (!s_hasDonor) Plugin.Log.LogWarning(
                "[looks] the atgeir's shaft could not be measured: a two-handed spear is only turned");
        }
        centre = s_donorCentre;
        axis = s_donorAxis;
        length = s_donorLength;
        return s_hasDonor;
    }

    private static Turned Measure(GameObject instance, Family family)
    {
        var t = instance.transform;
        // Both poses start as the rest pose, so when measurement fails the item is not turned.
        var turned = new Turned
        {
            Instance = instance,
            Rest = t.localRotation,
            RestPosition = t.localPosition,
            EndForEnd = t.localRotation,
            EndForEndPosition = t.localPosition,
        };

        Bounds bounds;
        // With no mesh the item keeps its rest pose in both states.
        if (!LocalBounds(instance, t, out bounds)) return turned;

        // Anything but a spear is only turned about its thinnest axis.
        if (family != Family.Spear)
        {
            turned.EndForEnd = turned.Rest
                * Quaternion.AngleAxis(180f, Thinnest(bounds.size));
            return turned;
        }

        if (!Shaft.Of(instance, t, out var localCentre, out var localAxis,
                out var localLength, out _)
            || !DonorShaft(out var donorCentre, out var donorAxis, out var donorLength))
        {
            // A spear whose own shaft or the donor's cannot be measured is only turned, like other
            // items.
            turned.EndForEnd = turned.Rest
                * Quaternion.AngleAxis(180f, Thinnest(bounds.size));
            return turned;
        }

        // Turned about an axis across the spear's shaft.
        var thinnest = Thinnest(bounds.size);
        // The thinnest axis is projected across the shaft so the turn reverses the shaft's ends.
        // When the result is almost zero, a cross product with up is used, or with right if the
        // shaft is nearly vertical.
        var around = thinnest - Vector3.Dot(thinnest, localAxis) * localAxis;
        if (around.sqrMagnitude < 1e-4f)
            around = Vector3.Cross(localAxis,
                Mathf.Abs(localAxis.y) < 0.9f ? Vector3.up : Vector3.right);
        turned.EndForEnd = turned.Rest * Quaternion.AngleAxis(180f, around.normalized);

        // Then laid along the donor's shaft.
        var afterTurn = turned.EndForEnd * localAxis;
        // The axis direction is flipped if needed, so laying it along the donor's shaft does not
        // undo the end-for-end turn.
        if (Vector3.Dot(afterTurn, donorAxis) < 0f) afterTurn = -afterTurn;
        turned.EndForEnd = Quaternion.FromToRotation(afterTurn, donorAxis) * turned.EndForEnd;

        // The grip sits at the same share along the spear as along the donor.
        var height = Mathf.Clamp(
            -(Vector3.Dot(donorCentre, donorAxis) - donorLength / 2f) / donorLength,
            0.1f, 0.9f);
        // The target keeps the donor's offset off its axis; along the axis it is localLength/2 −
        // height·localLength. Example: height 0.35 and a 1.6 spear give 0.8 − 0.56 = 0.24.
        var target = donorCentre - Vector3.Dot(donorCentre, donorAxis) * donorAxis
            + (localLength / 2f - height * localLength) * donorAxis;
        // Chosen so the spear's rotated centre lands on the target.
        turned.EndForEndPosition = target - turned.EndForEnd * localCentre;
        return turned;
    }

    private static readonly ConditionalWeakTable<VisEquipment, Turned> State =
        new ConditionalWeakTable<VisEquipment, Turned>();

    private static void Postfix(VisEquipment __instance, GameObject ___m_rightItemInstance,
        int ___m_currentRightItemHash, ZNetView ___m_nview)
    {
        if (!__instance.m_isPlayer || ___m_rightItemInstance == null) return;

        // The record belongs to one instance of the right hand item.
        State.TryGetValue(__instance, out var turned);
        // A record made for an earlier right item instance is dropped.
        if (turned != null && turned.Instance != ___m_rightItemInstance)
            turned = null;

        // The pose is read from the synced ZDO, and the family from the right item's prefab hash.
        var borrowed = ___m_nview != null && ___m_nview.IsValid()
            && Borrowed(FamilyOf(___m_currentRightItemHash),
                ___m_nview.GetZDO().GetInt(StateKey, 0));
        if (turned == null)
        {
            // A record is only made once a borrowed pose is seen.
            if (!borrowed) return;
            turned = Measure(___m_rightItemInstance,
                FamilyOf(___m_currentRightItemHash));
            // ConditionalWeakTable.Add throws on a key already present, so the old record is
            // removed first.
            State.Remove(__instance);
            State.Add(__instance, turned);
        }
        // The transform is only written when the borrowed state changes.
        if (borrowed == turned.IsTurned) return;

        var t = ___m_rightItemInstance.transform;
        t.localRotation = borrowed ? turned.EndForEnd : turned.Rest;
        t.localPosition = borrowed ? turned.EndForEndPosition : turned.RestPosition;
        turned.IsTurned = borrowed;
    }

    // The poses that another family's items are shown in.
    private static bool Borrowed(Family family, int pose)
    {
        // A spear borrows the atgeir pose, and an atgeir borrows the one-handed, shield, torch and
        // left-torch poses; every other pairing counts as not borrowed.
        return (ItemDrop.ItemData.AnimationState)pose switch
        {
            ItemDrop.ItemData.AnimationState.Atgeir => family == Family.Spear,
            ItemDrop.ItemData.AnimationState.OneHanded
            or ItemDrop.ItemData.AnimationState.Shield
            or ItemDrop.ItemData.AnimationState.Torch
            or ItemDrop.ItemData.AnimationState.LeftTorch => family == Family.Atgeir,
            _ => false,
        };
    }

    private static Family FamilyOf(int hash)
    {
        // A zero hash, a missing ObjectDB, or a prefab without ItemDrop gives Family.None.
        if (hash == 0 || ObjectDB.instance == null) return Family.None;
        var prefab = ObjectDB.instance.GetItemPrefab(hash);
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null ? Grip.FamilyOf(drop.m_itemData.m_shared, prefab.name) : Family.None;
    }
}

/// <summary>
/// Creates the player's left back holders once per visual equipment.
/// </summary>
[HarmonyPatch(typeof(VisEquipment), "Awake")]
internal static class VisEquipment_Awake_Patch
{
    /// <summary>
    /// Like BackJoints.Mirror but with no shift or tilt, so the copy sits exactly where the
    /// original does.
    /// </summary>
    private static Transform SamePlace(Transform original)
    {
        if (original == null) return original;

        var mirror = new GameObject(original.name + "_stabbyLeft").transform;
        mirror.SetParent(original.parent, false);
        mirror.localPosition = original.localPosition;
        mirror.localRotation = original.localRotation;
        mirror.localScale = original.localScale;
        return mirror;
    }

    private static void Postfix(VisEquipment __instance)
    {
        // Runs for players only, and only for a VisEquipment that has no set yet.
        if (!__instance.m_isPlayer || BackJoints.Left.TryGetValue(__instance, out _)) return;

        var body = __instance.transform;
        var set = new BackJoints.Set
        {
            Melee = BackJoints.Mirror(__instance.m_backMelee, body),
            TwoHanded = BackJoints.Mirror(__instance.m_backTwohandedMelee, body),
            Atgeir = BackJoints.Mirror(__instance.m_backAtgeir, body),
            Tool = SamePlace(__instance.m_backTool),
        };
        // The body's middle plane, in the tool holder's parent space.
        if (set.Tool != null)
        {
            // Stored in the parent's local space so it can be turned back into world space later,
            // after the body has moved.
            set.MidPoint = set.Tool.parent.InverseTransformPoint(body.position);
            set.MidNormal = set.Tool.parent.InverseTransformDirection(body.right);
        }

        BackJoints.Left.Add(__instance, set);
    }
}

/// <summary>
/// A hidden item that the mod put into the left hand hangs on the mirrored left holder that
/// matches the vanilla one it went to, keeping its local pose; from the tool holder it is carried
/// across to the other hip.
/// </summary>
[HarmonyPatch(typeof(VisEquipment), "AttachBackItem")]
internal static class VisEquipment_AttachBackItem_Patch
{
    private static void Postfix(VisEquipment __instance, bool rightHand, GameObject __result)
    {
        // Only left-hand attachments with a set are handled.
        if (rightHand || __result == null || !BackJoints.Left.TryGetValue(__instance, out var set)) return;
        var humanoid = __instance.GetComponent<Humanoid>();
        // Only a hidden left item that the mod placed is moved.
        if (humanoid == null || !Grip.IsStabbyOffHand(Refs.HiddenLeft(humanoid))) return;

        var holder = __result.transform.parent;
        // The game's holder is matched to its left counterpart; an item on any other holder stays
        // where it is.
        var left = holder == __instance.m_backMelee ? set.Melee
            : holder == __instance.m_backTwohandedMelee ? set.TwoHanded
            : holder == __instance.m_backAtgeir ? set.Atgeir
            : holder == __instance.m_backTool ? set.Tool : null;
        if (left == null) return;
        // SetParent with false keeps the item's local pose on the new holder.
        __result.transform.SetParent(left, false);
        // The body's middle plane is kept in the holder's parent space.
        if (left == set.Tool)
            Hip.CarryAcross(__result, left.parent.TransformPoint(set.MidPoint), left.parent.TransformDirection(set.MidNormal));
    }
}
