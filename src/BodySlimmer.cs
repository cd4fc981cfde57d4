using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace FeminineFigure
{
    /// <summary>Everything about the leaner arms, away from the game's methods.</summary>
    public sealed class ArmShape
    {
        /// <summary>Each width as a fraction of the base body; 1 is untouched.</summary>
        public float UpperArm = 1f, Forearm = 1f, Hand = 1f, Neck = 1f;

        /// <summary>
        /// A width counts as untouched within 0.0005 of 1, the same tolerance that Squeeze and
        /// Shrink use.
        /// </summary>
        public bool IsVanilla => Same(UpperArm) && Same(Forearm) && Same(Hand) && Same(Neck);

        internal static bool Same(float value) => Mathf.Abs(value - 1f) < 0.0005f;
        /// <summary>
        /// The neck is only written when it differs from 1.
        /// </summary>
        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "upper arm {0:0.###}, forearm {1:0.###}, hand {2:0.###}", UpperArm, Forearm, Hand) +
            (Same(Neck) ? "" : string.Format(CultureInfo.InvariantCulture, ", neck {0:0.###}", Neck));
    }

    /// <summary>
    /// Builds the leaner body from the game's own body mesh.
    /// </summary>
    public static class BodySlimmer
    {
        /// <summary>
        /// A reshaped copy of the mesh: the original is never touched.
        /// </summary>
        public static Mesh Build(Mesh source, IList<string> boneNames, ArmShape shape, out int moved)
        {
            var copy = UnityEngine.Object.Instantiate(source);
            copy.name = source.name;
            moved = Apply(source, copy, boneNames, shape);
            return copy;
        }

        /// <summary>The shape, in joints, written onto a mesh; returns how many vertices moved.</summary>
        public static int Apply(Mesh source, Mesh target, IList<string> boneNames, ArmShape shape)
        {
            var bindPoses = source.bindposes;
            // Bones past the end of either list are ignored, so a short name list never indexes
            // past the bind poses.
            var count = Mathf.Min(bindPoses.Length, boneNames.Count);
            var change = new Matrix4x4[bindPoses.Length];
            var changes = new bool[bindPoses.Length];
            for (var i = 0; i < change.Length; i++)
            {
                change[i] = Matrix4x4.identity;
            }
            foreach (var side in new[] { "Left", "Right" })
            {
                // If one side lacks any of its three bones, that side is skipped entirely.
                var arm = Find(boneNames, count, side + "Arm");
                var forearm = Find(boneNames, count, side + "ForeArm");
                var hand = Find(boneNames, count, side + "Hand");
                if (arm < 0 || forearm < 0 || hand < 0)
                {
                    continue;
                }
                var shoulder = Joint(bindPoses[arm]);
                var elbow = Joint(bindPoses[forearm]);
                var wrist = Joint(bindPoses[hand]);
                // Each arm segment is narrowed across the line from its joint to the next one,
                // while its length stays the same.
                Set(change, changes, arm, Squeeze(shoulder, elbow - shoulder, shape.UpperArm));
                Set(change, changes, forearm, Squeeze(elbow, wrist - elbow, shape.Forearm));
                // The hand and every finger bone below it shrink together about the wrist.
                var hands = Shrink(wrist, shape.Hand);
                for (var i = 0; i < count; i++)
                {
                    // This catches the hand bone itself and every bone whose name starts with it,
                    // such as the fingers.
                    if (boneNames[i] != null && boneNames[i].StartsWith(side + "Hand", StringComparison.Ordinal))
                    {
                        Set(change, changes, i, hands);
                    }
                }
            }
            var neck = Find(boneNames, count, "Neck");
            var head = Find(boneNames, count, "Head");
            if (neck >= 0 && head >= 0)
            {
                var bottom = Joint(bindPoses[neck]);
                Set(change, changes, neck, Squeeze(bottom, Joint(bindPoses[head]) - bottom, shape.Neck));
            }

            // A vertex is moved by the weighted average of its bones' change, which
            // is what the skinning itself does to it. Normals use the inverse
            // transpose, tangents the change itself, and both are normalized.
            var points = source.vertices;
            var normals = source.normals;
            var tangents = source.tangents;
            var weights = source.boneWeights;
            // A channel is only transformed and written back when it has one entry per vertex.
            var hasNormals = normals.Length == points.Length;
            var hasTangents = tangents.Length == points.Length;
            var moved = 0;
            if (weights.Length == points.Length)
            {
                for (var i = 0; i < points.Length; i++)
                {
                    var w = weights[i];
                    // A vertex whose bones have no change keeps its position, normal and tangent,
                    // and is not counted.
                    if (!(Counts(changes, w.boneIndex0, w.weight0) || Counts(changes, w.boneIndex1, w.weight1) ||
                          Counts(changes, w.boneIndex2, w.weight2) || Counts(changes, w.boneIndex3, w.weight3)))
                    {
                        continue;
                    }
                    // The default matrix is all zeros, which is the start of a weighted sum.
                    var sum = new Matrix4x4();
                    var total = 0f;
                    total += Add(ref sum, change, w.boneIndex0, w.weight0);
                    total += Add(ref sum, change, w.boneIndex1, w.weight1);
                    total += Add(ref sum, change, w.boneIndex2, w.weight2);
                    total += Add(ref sum, change, w.boneIndex3, w.weight3);
                    if (total <= 0.000001f)
                    {
                        continue;
                    }
                    // This divides by the weight actually counted, so weights that are dropped or
                    // do not sum to 1 are renormalised: 0.5 and 0.3 are divided by 0.8.
                    for (var k = 0; k < 16; k++)
                    {
                        sum[k] /= total;
                    }
                    // The bottom row is set exactly, so the result stays affine.
                    sum.m30 = sum.m31 = sum.m32 = 0f;
                    sum.m33 = 1f;
                    points[i] = sum.MultiplyPoint3x4(points[i]);
                    if (hasNormals)
                    {
                        // The inverse transpose keeps normals perpendicular to the surface under a
                        // squeeze that is not uniform.
                        var turned = sum.inverse.transpose.MultiplyVector(normals[i]);
                        if (turned.sqrMagnitude > 0.000000000001f)
                        {
                            normals[i] = turned.normalized;
                        }
                    }
                    if (hasTangents)
                    {
                        var turned = sum.MultiplyVector(new Vector3(tangents[i].x, tangents[i].y, tangents[i].z));
                        if (turned.sqrMagnitude > 0.000000000001f)
                        {
                            turned.Normalize();
                            // The w component keeps the tangent's handedness sign.
                            tangents[i] = new Vector4(turned.x, turned.y, turned.z, tangents[i].w);
                        }
                    }
                    moved++;
                }
            }
            // The vertices are always written, even when no vertex moved.
            target.vertices = points;
            if (hasNormals)
            {
                target.normals = normals;
            }
            if (hasTangents)
            {
                target.tangents = tangents;
            }
            // The bounds are recalculated because the vertices moved.
            target.RecalculateBounds();
            return moved;
        }

        /// <summary>The index of the bone with this name, or -1 when it is not there.</summary>
        private static int Find(IList<string> names, int count, string name)
        {
            for (var i = 0; i < count; i++)
            {
                if (names[i] == name)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Where the joint sits in the mesh's own space.
        /// </summary>
        private static Vector3 Joint(Matrix4x4 bindPose) => bindPose.inverse.MultiplyPoint3x4(Vector3.zero);

        /// <summary>
        /// Sets a bone's change, and remembers whether there is now one to average in.
        /// </summary>
        private static void Set(Matrix4x4[] change, bool[] changes, int bone, Matrix4x4 matrix)
        {
            change[bone] = matrix;
            // An identity change is not flagged, so it never marks a vertex as moved.
            changes[bone] = !matrix.isIdentity;
        }

        // A vertex moves only if a bone carrying it has a change.
        private static bool Counts(bool[] changes, int bone, float weight) =>
            weight > 0f && bone >= 0 && bone < changes.Length && changes[bone];

        /// <summary>Adds a bone's change, weighted, and returns the weight it counted.</summary>
        private static float Add(ref Matrix4x4 sum, Matrix4x4[] change, int bone, float weight)
        {
            if (weight <= 0f || bone < 0 || bone >= change.Length)
            {
                return 0f;
            }
            var m = change[bone];
            for (var i = 0; i < 16; i++)
            {
                sum[i] += m[i] * weight;
            }
            return weight;
        }

        /// <summary>Scales everything across a direction about a point, leaving the length along it.</summary>
        private static Matrix4x4 Squeeze(Vector3 point, Vector3 along, float factor)
        {
            // A zero-length bone or a factor of 1 gives the identity, and the bone stays
            // unchanged.
            if (along.sqrMagnitude < 0.000000000001f || Mathf.Abs(factor - 1f) < 0.0005f)
            {
                return Matrix4x4.identity;
            }
            var a = along.normalized;
            var b = 1f - factor;
            var linear = Matrix4x4.identity;
            // This builds factor·I + (1−factor)·aaᵀ: along a, the scale is factor + (1−factor) =
            // 1, and across a it is the factor; for a = x and a factor of 0.8, the diagonal is (1,
            // 0.8, 0.8).
            linear.m00 = factor + b * a.x * a.x;
            linear.m01 = b * a.x * a.y;
            linear.m02 = b * a.x * a.z;
            linear.m10 = b * a.y * a.x;
            linear.m11 = factor + b * a.y * a.y;
            linear.m12 = b * a.y * a.z;
            linear.m20 = b * a.z * a.x;
            linear.m21 = b * a.z * a.y;
            linear.m22 = factor + b * a.z * a.z;
            return About(point, linear);
        }

        /// <summary>The same scale in every direction about a point, or the identity when the shape does not ask for it.</summary>
        private static Matrix4x4 Shrink(Vector3 point, float factor) =>
            Mathf.Abs(factor - 1f) < 0.0005f ? Matrix4x4.identity
                : About(point, Matrix4x4.Scale(new Vector3(factor, factor, factor)));

        private static Matrix4x4 About(Vector3 point, Matrix4x4 linear)
        {
            // The translation p − Lp keeps the point fixed: when shrinking by 0.5 about (0,1,0),
            // the point (0,2,0) goes to (0,1.5,0).
            var fixedPoint = point - linear.MultiplyVector(point);
            linear.m03 = fixedPoint.x;
            linear.m13 = fixedPoint.y;
            linear.m23 = fixedPoint.z;
            return linear;
        }
    }
}
