/*
 * Checks FaceShaper.Apply on a four-vertex mesh skinned to a neck and a head bone. The tests cover
 * the count it returns, that only head-weighted vertices move, and that a mesh in centimetres
 * under a turn changes just as the same mesh in metres. The last test checks that Faces finds
 * names in any case and falls back to VanillaFace.
 */
using System;
using UnityEngine;
using Xunit;

namespace FeminineFigure.Tests
{
    public class FaceShaperTests
    {
        /// <summary>
        /// Bone indices in the weights point into this array, so index 1 is the head and index 0
        /// the neck.
        /// </summary>
        private static readonly string[] Bones = { "Neck", "Head" };
        // Upright metres, head joint at 1.6: a cheek, nose and chin on the head, a cheek on the neck.
        private static readonly Vector3[] Points =
            { new Vector3(0.05f, 1.66f, 0.07f), new Vector3(0f, 1.67f, 0.1f), new Vector3(0f, 1.59f, 0.09f), new Vector3(0.05f, 1.66f, 0.07f) };
        private static readonly FaceShape Narrow = new FaceShape { Name = "Narrow", Jaw = 0.9f, Chin = 0.9f, Cheeks = 0.9f, Nose = 0.9f };

        // place puts points and joints in other units and turns.
        private static Mesh Make(Converter<Vector3, Vector3> place) => new Mesh
        {
            vertices = Array.ConvertAll(Points, place),
            boneWeights = new[] { On(1), On(1), On(1), On(0) },
            bindposes = Array.ConvertAll(new[] { 1.5f, 1.6f }, y => Pose(place(new Vector3(0f, y, 0f)))),
        };

        /// <summary>
        /// Weights a vertex wholly to one bone; the fourth point sits where the first does but on
        /// the neck, so only its bone tells them apart.
        /// </summary>
        private static BoneWeight On(int bone) => new BoneWeight { boneIndex0 = bone, weight0 = 1f };

        /// <summary>
        /// A bind pose that only moves the joint to the origin: with the head joint at 1.6, m13 is
        /// -1.6 and the nose at y 1.67 lands 0.07 above it.
        /// </summary>
        private static Matrix4x4 Pose(Vector3 joint) =>
            new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f, m03 = -joint.x, m13 = -joint.y, m23 = -joint.z };

        [Fact]
        public void VanillaFaceOrNoHeadMovesNothing()
        {
            var mesh = Make(point => point);
            Assert.Equal(0, FaceShaper.Apply(mesh, Bones, Quaternion.identity, 1f, Faces.VanillaFace));
            Assert.Equal(Points, mesh.vertices);
            // Head lies past the last bind pose, so it is not read.
            mesh.bindposes = new[] { mesh.bindposes[0] };
            Assert.Equal(0, FaceShaper.Apply(mesh, Bones, Quaternion.identity, 1f, Narrow));
        }

        [Fact]
        public void FaceMovesHeadVerticesOnly()
        {
            var mesh = Make(point => point);
            Assert.Equal(3, FaceShaper.Apply(mesh, Bones, Quaternion.identity, 1f, Narrow));
            var after = mesh.vertices;
            // Each of the three head points must move by more than 1e-4 in length.
            Assert.All(Points[..3], (point, i) => Assert.True((after[i] - point).sqrMagnitude > 1e-8f));
            Assert.Equal(Points[3], after[3]);
            // The cheek narrows; bounds are recalculated.
            Assert.InRange(after[0].x, 0.04f, 0.049f);
            // The neck vertex keeps x 0.05, so the recalculated bounds still reach it after the
            // head cheek moved in.
            Assert.Equal(0.05f, mesh.bounds.max.x);
        }

        [Fact]
        public void CentimetresUnderATurnChangeAsMetres()
        {
            // The centimetre mesh is the metre mesh turned back by this turn and scaled by 100.
            // Apply is told the turn and the 0.01 scale, and its result, turned and scaled back,
            // must match the metre result within 1e-5 in length.
            var turn = Quaternion.AngleAxis(-90f, new Vector3(1f, 0f, 0f));
            var metres = Make(point => point);
            var centimetres = Make(point => Quaternion.Inverse(turn) * point * 100f);
            FaceShaper.Apply(metres, Bones, Quaternion.identity, 1f, Narrow);
            Assert.Equal(3, FaceShaper.Apply(centimetres, Bones, turn, 0.01f, Narrow));
            Assert.All(metres.vertices, (point, i) => Assert.True((turn * (centimetres.vertices[i] * 0.01f) - point).sqrMagnitude < 1e-10f));
        }

        [Fact]
        public void NamesIgnoreCaseAndFallBackToVanilla()
        {
            var names = Faces.Names;
            Assert.Equal(5, names.Length);
            Assert.Equal(Faces.VanillaFace.Name, names[0]);
            Assert.True(Faces.TryFind(names[2].ToUpperInvariant(), out var face));
            Assert.Equal(names[2], face.Name);
            // An unknown name and null both give the very same VanillaFace object.
            Assert.Same(Faces.VanillaFace, Faces.Find("none"));
            Assert.Same(Faces.VanillaFace, Faces.Find(null));
        }
    }
}
