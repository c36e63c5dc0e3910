/*
 * Measures where a weapon model's long axis runs, given in the coordinates of the transform passed
 * as space. Of gathers the vertices of every child mesh, inactive ones included, mapped into that
 * space. When every mesh is readable and there are at least eight points, Fit finds the principal
 * direction by power iteration on their covariance, trims points lying far from the line, and
 * refits. The centre and length then come from how far all vertices reach along the final axis.
 * The out string how reports which path produced the result.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StabbyMcStabface;

// Where a weapon's own axis runs, measured from its own mesh. The fitted
// line is the principal axis of the vertices, refit after dropping whatever
// lies away from it. Where the vertices cannot be read, the longest side of
// the longest mesh stands in.

internal static class Shaft
{
    // Three centimetres around the line.
    private const float Radius = 0.03f;

    /// <summary>
    /// Returns false, with how left as "nothing to measure", when no child MeshFilter has a mesh,
    /// so callers must check the result before using centre, axis or length.
    /// </summary>
    internal static bool Of(GameObject model, Transform space, out Vector3 centre, out Vector3 axis, out float length, out string how)
    {
        axis = centre = Vector3.zero; length = 0f; how = "nothing to measure";
        var vertices = new List<Vector3>();
        bool everyVertex = true;
        MeshFilter longest = null;
        float longestLength = 0f;

        foreach (var f in model.GetComponentsInChildren<MeshFilter>(true))
        {
            var mesh = f.sharedMesh;
            if (!mesh) continue;
            // Each child has its own transform, so vertices and extents go through this matrix to
            // share one frame with the other meshes.
            var toSpace = space.worldToLocalMatrix * f.transform.localToWorldMatrix;

            var size = mesh.bounds.size;
            var ownAxis = size.x >= size.y && size.x >= size.z ? Vector3.right
                        : size.y >= size.z             ? Vector3.up : Vector3.forward;
            // The longest bounds side is measured after the transform, so a scaled child compares
            // fairly: bounds size (0.1, 1.2, 0.05) picks x, and the extent is the length of
            // toSpace applied to (1.2, 0, 0).
            var extent = toSpace.MultiplyVector(ownAxis * Vector3.Dot(size, ownAxis));
            if (extent.magnitude > longestLength) { longestLength = extent.magnitude; longest = f; }

            // After one unreadable mesh, vertices stop being collected but the loop goes on to
            // find the longest mesh, because a partial vertex set is never fitted.
            if (!everyVertex) continue;
            if (!mesh.isReadable) { everyVertex = false; continue; }

            foreach (var v in mesh.vertices) vertices.Add(toSpace.MultiplyPoint3x4(v));
        }

        if (everyVertex && vertices.Count >= 8)
        { how = $"from {vertices.Count} vertices"; return Fit(vertices, out centre, out axis, out length); }
        if (longest == null) return false;

        var m = space.worldToLocalMatrix * longest.transform.localToWorldMatrix;
        var b = longest.sharedMesh.bounds;
        var sz = b.size;
        var ax = sz.x >= sz.y && sz.x >= sz.z ? Vector3.right : sz.y >= sz.z ? Vector3.up : Vector3.forward;
        var end1 = m.MultiplyPoint3x4(b.center - ax * Vector3.Dot(sz, ax) / 2);
        var end2 = m.MultiplyPoint3x4(b.center + ax * Vector3.Dot(sz, ax) / 2);
        centre = (end1 + end2) / 2;
        axis = (end2 - end1); length = axis.magnitude; axis = axis.normalized;
        how = "from the mesh '" + longest.sharedMesh.name + "' (its vertices cannot be read)";
        // Anything no longer than one centimetre is rejected.
        return length > 0.01f;
    }

    private static bool Fit(List<Vector3> all, out Vector3 centre, out Vector3 axis, out float length)
    {
        var points = all;
        var mean = Mean(points);
        axis = Principal(points, mean);

        for (int round = 0; round < 4; round++)
        {
            var lateral = new List<float>(all.Count);
            foreach (var v in all) lateral.Add(Across(v, mean, axis));
            var sorted = new List<float>(lateral);
            sorted.Sort();
            // The first round keeps the nearest fifth or so, though never tighter than Radius:
            // with 100 points the limit is sorted[20], so a value of 0.05 keeps points within 5
            // cm, and later rounds keep 3 cm.
            var limit = round == 0 ? Mathf.Max(Radius, sorted[sorted.Count / 5]) : Radius;
            var kept = new List<Vector3>();
            // Distances are taken over all points each round, not just the previous survivors, so
            // a point dropped earlier can return once the axis moves.
            for (int j = 0; j < all.Count; j++) if (lateral[j] <= limit) kept.Add(all[j]);
            // Too few survivors ends the loop and keeps the previous round's mean and axis.
            if (kept.Count < 8) break;
            points = kept; mean = Mean(points); axis = Principal(points, mean, axis);
        }
        float low = float.MaxValue, high = float.MinValue;
        // The span uses every vertex, so parts trimmed from the fit, such as a guard, still set
        // the ends and the length.
        foreach (var v in all) { var u = Vector3.Dot(v - mean, axis); if (u < low) low = u; if (u > high) high = u; }
        centre = mean + axis * ((low + high) / 2);
        length = high - low;
        return length > 0.01f;
    }

    private static float Across(Vector3 p, Vector3 mean, Vector3 axis)
    {
        var d = p - mean;
        // Distance from p to the infinite line through mean along axis, found by removing the
        // along-axis part of the offset.
        return (d - Vector3.Dot(d, axis) * axis).magnitude;
    }

    private static Vector3 Mean(List<Vector3> points)
    {
        var sum = Vector3.zero;
        foreach (var p in points) sum += p;
        // Callers only pass lists of at least eight points, so the division never sees zero.
        return sum / points.Count;
    }

    private static Vector3 Principal(List<Vector3> points, Vector3 mean, Vector3? start = null)
    {
        float xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
        foreach (var p in points)
        {
            var d = p - mean;
            xx += d.x * d.x; xy += d.x * d.y; xz += d.x * d.z;
            yy += d.y * d.y; yz += d.y * d.z; zz += d.z * d.z;
        }
        // A refit starts from the previous axis; the first fit starts from a fixed vector that is
        // not along any coordinate axis, and 40 rounds of multiplying by the covariance turn it
        // toward the dominant direction.
        var v = start ?? new Vector3(1, 0.7f, 0.4f);
        for (int i = 0; i < 40; i++)
        {
            var next = new Vector3(xx * v.x + xy * v.y + xz * v.z,
                                   xy * v.x + yy * v.y + yz * v.z,
                                   xz * v.x + yz * v.y + zz * v.z);
            // When every point sits on the mean, the product vanishes and the current vector is
            // kept rather than normalising zero.
            if (next.sqrMagnitude < 1e-12f) break;
            v = next.normalized;
        }
        return v.normalized;
    }
}
