using System;
using System.Collections.Generic;
using UnityEngine;

namespace FeminineFigure
{
    /// <summary>Reshapes the face on the body mesh as BodySlimmer left it.</summary>
    internal static class FaceShaper
    {
        /// <summary>A part of the face, in metres about the head joint; Axes is 1 where it scales.</summary>
        private sealed record Region(Func<FaceShape, float> Factor, Vector3 Centre, Vector3 Radius, Vector3 Pivot, Vector3 Axes);

        // Upright, x right, y up, z forward; the joint is at the skull's base, so the face lies in
        // front of and above it, the nose some 0.07 m up and 0.10 m forward.
        private static readonly Region[] Regions =
        {
            // The jaw and cheeks narrow across x about the face's middle.
            new Region(face => face.Jaw, new Vector3(0f, 0f, 0.05f), new Vector3(0.09f, 0.05f, 0.08f), Vector3.zero, new Vector3(1f, 0f, 0f)),
            new Region(face => face.Cheeks, new Vector3(0f, 0.06f, 0.07f), new Vector3(0.08f, 0.035f, 0.06f), Vector3.zero, new Vector3(1f, 0f, 0f)),
            // The chin and nose shrink toward their root on the face.
            new Region(face => face.Chin, new Vector3(0f, -0.01f, 0.09f), new Vector3(0.04f, 0.035f, 0.04f), new Vector3(0f, 0.01f, 0.06f), Vector3.one),
            new Region(face => face.Nose, new Vector3(0f, 0.07f, 0.095f), new Vector3(0.025f, 0.035f, 0.035f), new Vector3(0f, 0.08f, 0.075f), Vector3.one),
        };

        /// <summary>Writes the face onto the mesh; returns how many vertices moved.</summary>
        internal static int Apply(Mesh mesh, IList<string> boneNames, Quaternion rotation, float metresPerUnit, FaceShape face)
        {
            if (face.IsVanilla)
            {
                return 0;
            }
            var bindPoses = mesh.bindposes;
            // A name past the last bind pose does not count, as in BodySlimmer.
            var head = boneNames.IndexOf("Head");
            var points = mesh.vertices;
            var weights = mesh.boneWeights;
            if (head < 0 || head >= bindPoses.Length || weights.Length != points.Length)
            {
                return 0;
            }
            var joint = bindPoses[head].inverse.MultiplyPoint3x4(Vector3.zero);
            var back = Quaternion.Inverse(rotation);
            var moved = 0;
            for (var i = 0; i < points.Length; i++)
            {
                var w = weights[i];
                // Only the share on the head moves, so the face blends into the neck.
                var share = On(w.boneIndex0, w.weight0, head) + On(w.boneIndex1, w.weight1, head) +
                            On(w.boneIndex2, w.weight2, head) + On(w.boneIndex3, w.weight3, head);
                if (share <= 0f)
                {
                    continue;
                }
                var start = rotation * ((points[i] - joint) * metresPerUnit);
                var change = Vector3.zero;
                foreach (var region in Regions)
                {
                    // All regions read the same start, so their order does not matter.
                    change += Vector3.Scale(start - region.Pivot, region.Axes) * ((region.Factor(face) - 1f) * share * Falloff(start, region));
                }
                if (change.sqrMagnitude > 0f)
                {
                    points[i] += back * change / metresPerUnit;
                    moved++;
                }
            }
            if (moved > 0)
            {
                mesh.vertices = points;
                // The vertices moved, so the bounds are recalculated.
                mesh.RecalculateBounds();
            }
            return moved;
        }

        private static float On(int bone, float weight, int head) => bone == head && weight > 0f ? weight : 0f;

        /// <summary>FacePaint.Patch's bump as an ellipsoid, so no edge of a region is hard.</summary>
        private static float Falloff(Vector3 point, Region region)
        {
            var d = point - region.Centre;
            var r = new Vector3(d.x / region.Radius.x, d.y / region.Radius.y, d.z / region.Radius.z);
            // A flat top out to 0.55 of the radius, then a smoothstep to 0 at the edge.
            var t = Mathf.Clamp01((1f - r.magnitude) / 0.45f);
            return t * t * (3f - 2f * t);
        }
    }
}
