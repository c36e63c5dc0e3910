/*
 * Tests where held and hidden items are placed. It covers the left weapon's trails in a paired
 * attack, the end-for-end turn of an atgeir or spear in a borrowed pose, and where a two-handed
 * spear sits along the atgeir's shaft. It also covers the mirrored back holders for hidden
 * off-hand weapons and how Shaft.Of fits a model's long axis. The helpers read the player's
 * VisEquipment, turn an item's local rotation into its up axis and compare vectors within 1e-3.
 */
using StabbyMcStabface;
using UnityEngine;
using Xunit;
using Pose = ItemDrop.ItemData.AnimationState;

namespace Tests;

public class LooksTests
{
    private static VisEquipment Vis => Host.Player.GetVisEquipment();

    /// <summary>
    /// An item whose up axis points down has been turned end for end.
    /// </summary>
    private static Vector3 Axis(GameObject item) => item.transform.localRotation * Vector3.up;

    /// <summary>
    /// The failure message shows both vectors.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"{expected} != {actual}");

    [Fact]
    public void The_left_item_trails_follow_the_right_ones_during_an_attack()
    {
        var p = Host.Fresh();
        Host.Equip("SwordIron");
        Host.Equip("AxeIron");
        // Only the left item's first trail is checked: it emits once the attack starts and stops
        // after a 1 s frame ends the attack.
        var trail = Vis.m_leftItemInstance.GetComponentsInChildren<MeleeWeaponTrail>()[0];
        p.StartAttack(null, false);
        Assert.True(trail.Emit);
        Game.Frame(1f);
        Assert.False(trail.Emit);
    }

    [Fact]
    public void An_atgeir_in_a_borrowed_pose_is_turned_end_for_end_and_back()
    {
        Host.Fresh();
        Host.Equip("AtgeirIron");
        Host.Press(KeyCode.I);
        // Pressing the grip key gives the atgeir a borrowed one-handed pose, so it points down;
        // the second press restores the atgeir's own grip and it points up again.
        Near(-Vector3.up, Axis(Vis.m_rightItemInstance));
        Host.Press(KeyCode.I);
        Near(Vector3.up, Axis(Vis.m_rightItemInstance));

        // The poses an atgeir borrows; a spear only borrows the atgeir's.
        Host.Player.GetComponent<ZNetView>().GetZDO().Set(438569 + ZSyncAnimation.GetHash("statei"), (int)Pose.Torch);
        // One frame after the Torch pose is written to the player's ZDO, the atgeir is turned over
        // again even though its grip is native.
        Game.Frame(0.02f);
        Near(-Vector3.up, Axis(Vis.m_rightItemInstance));
        Host.Fresh();
        Host.Equip("SpearBronze");
        Host.Player.GetComponent<ZNetView>().GetZDO().Set(438569 + ZSyncAnimation.GetHash("statei"), (int)Pose.Shield);
        Game.Frame(0.02f);
        // The shield pose is not the atgeir's, so the spear stays upright.
        Near(Vector3.up, Axis(Vis.m_rightItemInstance));
    }

    [Fact]
    public void A_spear_held_in_two_hands_lies_along_the_atgeir_shaft_with_its_grip_share()
    {
        Host.Fresh();
        Host.Equip("SpearBronze");
        Host.Press(KeyCode.I);
        Assert.Equal(Pose.Atgeir, Host.Pose);
        var spear = Vis.m_rightItemInstance;
        // Only alignment with the vertical is checked; either direction passes, to three decimals.
        Assert.Equal(1f, Mathf.Abs(Vector3.Dot(Axis(spear), Vector3.up)), 3);
        // The atgeir (2 m) is held 0.2 m below its middle, at 0.4 of its length: so is the 1.6 m spear.
        var centre = Vis.m_rightHand.InverseTransformPoint(spear.GetComponentsInChildren<MeshRenderer>()[0].bounds.center);
        // Half the spear's length minus its grip share gives 0.8 - 0.4 × 1.6 = 0.16 m up from the
        // right hand.
        Near(new Vector3(0, 0.8f - 0.4f * 1.6f, 0), centre);
        // The atgeir's shaft length is measured and logged, and the spear is then placed against
        // it.
        Assert.Contains("[looks] the atgeir's shaft for two-handed spears: 2.00 m, measured from 8 vertices", Host.Log.ToString());
    }

    [Fact]
    public void Hidden_off_hand_weapons_hang_on_the_mirrored_left_holders()
    {
        var p = Host.Fresh();
        Host.Equip("SwordIron");
        Host.Equip("AxeIron");
        p.HideHandItems();
        Assert.Equal("BackMelee_stabbyLeft", Vis.m_leftBackItemInstance.transform.parent.name);
        // The left melee holder sits 0.2 m along world -x from the right item's position.
        Near(Vis.m_rightBackItemInstance.transform.position - new Vector3(0.2f, 0, 0), Vis.m_leftBackItemInstance.transform.position);
        // Tilted across the back: about the body's forward axis, not the holder's own.
        Near(Quaternion.AngleAxis(25f, Vis.transform.forward) * Vis.m_backMelee.rotation * Vector3.up, Vis.m_leftBackItemInstance.transform.parent.up);

        Host.Fresh();
        Host.Equip("KnifeCopper");
        Host.Equip("KnifeCopper");
        p.HideHandItems();
        var right = Vis.m_rightBackItemInstance.transform.position;
        Assert.Equal("BackTool_stabbyLeft", Vis.m_leftBackItemInstance.transform.parent.name);
        // Knives hang on a tool holder that mirrors the right one across x.
        Near(new Vector3(-right.x, right.y, right.z), Vis.m_leftBackItemInstance.transform.position);

        Host.Fresh();
        Host.Equip("SwordIron");
        Host.Equip("ShieldWood");
        p.HideHandItems();
        // A shield keeps its ordinary BackShield holder; no mirrored holder is used for it.
        Assert.Equal("BackShield", Vis.m_leftBackItemInstance.transform.parent.name);
    }

    /// <summary>
    /// Builds a model with one child per entry. Each child holds an eight-corner box mesh centred
    /// on its origin, named "box", and readable or not as given.
    /// </summary>
    private static GameObject Model(params (Vector3 size, bool readable)[] meshes)
    {
        var model = new GameObject("model");
        foreach (var (size, readable) in meshes)
        {
            var part = new GameObject("part");
            part.transform.SetParent(model.transform, false);
            var v = new Vector3[8];
            // Bits 0, 1 and 2 of c pick the sign on x, y and z, so c = 0..7 covers every corner;
            // for example, c = 5 gives (+, -, +).
            for (int c = 0; c < 8; c++)
                v[c] = Vector3.Scale(size / 2f, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
            part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "box", vertices = v, isReadable = readable };
        }
        return model;
    }

    [Fact]
    public void The_shaft_is_fitted_to_the_vertices_or_else_to_the_longest_mesh()
    {
        var fitted = Model((new Vector3(0.02f, 0.02f, 1.5f), true), (new Vector3(0.02f, 0.02f, 1.5f), true));
        // Two readable boxes of 8 corners each give 16 vertices, a length of 1.5 m and a shaft
        // along z.
        Assert.True(Shaft.Of(fitted, fitted.transform, out _, out var axis, out var length, out var how));
        Assert.Equal("from 16 vertices", how);
        Assert.Equal(1.5f, length, 3);
        Assert.Equal(1f, Mathf.Abs(axis.z), 3);

        var fallback = Model((new Vector3(0.3f, 0.02f, 0.02f), true), (new Vector3(0.02f, 0.9f, 0.02f), false));
        // One mesh cannot be read, so the vertex fit is not used. The longest mesh, the 0.9 m box
        // along y, gives the shaft instead of the readable 0.3 m box along x.
        Assert.True(Shaft.Of(fallback, fallback.transform, out _, out axis, out length, out how));
        Assert.Equal("from the mesh 'box' (its vertices cannot be read)", how);
        Assert.Equal(0.9f, length, 3);
        Assert.Equal(1f, Mathf.Abs(axis.y), 3);

        // An object without meshes yields no shaft.
        Assert.False(Shaft.Of(new GameObject("empty"), fallback.transform, out _, out _, out _, out _));
    }
}
