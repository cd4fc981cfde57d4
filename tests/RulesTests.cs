/*
 * Checks with xUnit that BodySlimmer.Build moves only vertices of named bones, halves its moved
 * count when one side is dropped and renormalises split weights, and that FacePaint.Soften
 * brightens only dark pixels in an eye patch of a 256 by 256 image.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace FeminineFigure.Tests
{
    /// <summary>The rules the slimmer body and the softer paint rest on.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Shared by every Build call, so results differ only by bone names and weights.
        /// </summary>
        private static readonly ArmShape Thin = new ArmShape { UpperArm = 0.5f, Forearm = 0.5f, Hand = 0.5f };

        [Fact]
        public void SlimmerSkipsASideThatLacksABoneAndRenormalisesWeights()
        {
            var names = Host.Bones.Select(bone => bone.Name).ToArray();
            var whole = BodySlimmer.Build(Host.GameMeshes[1], names, Thin, out var both).vertices;
            // Blanking RightHand must make Build skip the whole right side, as the checks below
            // expect.
            var oneHand = names.Select(name => name == "RightHand" ? "" : name).ToArray();
            var left = BodySlimmer.Build(Host.GameMeshes[1], oneHand, Thin, out var moved).vertices;
            // Dropping one side must exactly halve the number of moved vertices.
            Assert.Equal(both / 2, moved);
            var weights = Host.GameMeshes[1].boneWeights;
            for (var i = 0; i < whole.Length; i++)
            {
                var name = names[weights[i].boneIndex0];
                // Vertices led by a Right bone keep their source position; all others match the
                // full build.
                Assert.Equal(name.StartsWith("Right") ? Host.GameMeshes[1].vertices[i] : whole[i], left[i]);
            }

            // 0.5 and 0.3 on the same bone move a vertex as 1 does.
            var uneven = Object.Instantiate(Host.GameMeshes[1]);
            uneven.boneWeights = weights.Select(w => new BoneWeight { boneIndex0 = w.boneIndex0, weight0 = 0.5f, boneIndex1 = w.boneIndex0, weight1 = 0.3f }).ToArray();
            var renormalised = BodySlimmer.Build(uneven, names, Thin, out _).vertices;
            // A squared distance under 1e-8 allows for float rounding when the 0.8 total is
            // renormalised.
            Assert.All(Enumerable.Range(0, whole.Length), i => Assert.True((renormalised[i] - whole[i]).sqrMagnitude < 1e-8f));
        }

        [Fact]
        public void SoftenLiftsOnlyDarkPixelsInTheEyePatchesAndKeepsAlpha()
        {
            var skin = new Color(0.8f, 0.6f, 0.5f);
            var pixels = Enumerable.Repeat(skin, 256 * 256).ToArray();
            // Row 213, column 96 is the middle of an eye patch, where shadows are lifted by 0.6.
            var (dark, light, outside) = (213 * 256 + 96, 213 * 256 + 97, 10 * 256 + 10);
            // Index is row times 256 plus column, so dark is 54624 and light is its right
            // neighbour.
            pixels[dark] = new Color(0.2f, 0.1f, 0.1f, 0.5f);
            pixels[light] = new Color(1f, 0.9f, 0.9f, 0.7f);
            pixels[outside] = new Color(0.2f, 0.1f, 0.1f, 0.5f);
            FacePaint.Soften(pixels, 256, 256, 1f, 1f, 1f);
            // Red 0.2 must rise to 0.56 and green 0.1 to 0.4, to three decimal places.
            Assert.Equal(0.56f, pixels[dark].r, 3);
            Assert.Equal(0.4f, pixels[dark].g, 3);
            Assert.Equal(0.5f, pixels[dark].a);
            Assert.Equal(new Color(1f, 0.9f, 0.9f, 0.7f), pixels[light]);
            Assert.Equal(new Color(0.2f, 0.1f, 0.1f, 0.5f), pixels[outside]);
        }
    }
}
