/*
 * Drives the plug-in end to end through the example game. It covers settings that take effect at
 * once, slimmer arms and hands on the female body only, and a chosen face that reshapes the head
 * and softens the paint. It also covers the femface console command, the Face row on the character
 * screen, and a face shared with another peer. A test that changes a setting puts it back in a
 * finally block, so the others see the defaults.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace FeminineFigure.Tests
{
    /// <summary>One test a job, through the plug-in as the loader loads it and the game as the example joins it.</summary>
    public class PluginTests
    {
        /// <summary>
        /// Property id of the body material's main texture, which Paint reads.
        /// </summary>
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");

        // The plug-in's default widths.
        private const float UpperArm = 0.85f, Forearm = 0.85f, Hand = 0.9f;

        private static Texture2D Paint(VisEquipment look) => (Texture2D)look.m_bodyModel.sharedMaterial.GetTexture(MainTex);

        [Fact]
        public void LoadingInstallsThePatchesAndAppliesEachChangedSettingAtOnce()
        {
            var look = Loaded.InWorld();
            var screen = Host.OpenScreen(look.m_playerComponent);
            Host.Frame(look, screen);
            var copy = look.m_bodyModel.sharedMesh;
            // After one frame the body with model 1 draws a copy, not the game's own mesh object.
            Assert.NotSame(Host.GameMeshes[1], copy);
            Assert.Contains(Host.Rows(screen), row => row.Title == "Face");

            // Binding a section and key that are already bound gives back the plug-in's own entry,
            // so setting Value raises its SettingChanged. For the same reason DefaultValue below
            // is the plug-in's 0.85, not the 1 passed here.
            var upperArm = Loaded.Plugin.Config.Bind("Body", "Upper arm width", 1f, "");
            var enabled = Loaded.Plugin.Config.Bind("General", "Enabled", true, "");
            var before = copy.vertices;
            try
            {
                upperArm.Value = 0.5f;
                // No frame runs in between, so the copy already drawn must change at once.
                Assert.NotEqual(before, copy.vertices);
                enabled.Value = false;
                // Turning the plug-in off takes a frame to put the game's mesh back and drop the
                // Face row.
                Host.Frame(look, screen);
                Assert.Same(Host.GameMeshes[1], look.m_bodyModel.sharedMesh);
                Assert.DoesNotContain(Host.Rows(screen), row => row.Title == "Face");
            }
            finally
            {
                upperArm.Value = (float)upperArm.DefaultValue;
                enabled.Value = true;
            }
        }

        [Fact]
        public void FemaleArmsAndHandsAreSlimmerAndEverythingElseStays()
        {
            var drawn = Loaded.InWorld().m_bodyModel.sharedMesh.vertices;
            var own = Host.GameMeshes[1].vertices;
            var weights = Host.GameMeshes[1].boneWeights;
            // Each vertex is judged by its first bone only. Hand bones scale about the wrist by
            // Hand on every axis, arm bones keep x and scale y and z about their own joint, and
            // all other bones stay put. For example, a forearm vertex 0.04 above its joint ends
            // 0.034 above it.
            for (var i = 0; i < own.Length; i++)
            {
                var name = Host.Bones[weights[i].boneIndex0].Name;
                var joint = Host.Bones[weights[i].boneIndex0].Joint;
                var wrist = Host.Bones.First(bone => bone.Name == (name.StartsWith("Left") ? "LeftHand" : "RightHand")).Joint;
                var (from, to) = (own[i] - joint, drawn[i] - joint);
                // The arms run along x: narrower across, as long as before.
                var across = name.EndsWith("ForeArm") ? Forearm : name.EndsWith("Arm") ? UpperArm : 1f;
                var expected = name.Contains("Hand") ? wrist + (own[i] - wrist) * Hand : joint + new Vector3(from.x, from.y * across, from.z * across);
                // 1e-6 on the squared distance allows 0.001 of error.
                Assert.True((expected - drawn[i]).sqrMagnitude < 1e-6f, $"{name} vertex {i}: {drawn[i]}, not {expected}");
            }
            var male = Loaded.InWorld(model: 0);
            Assert.Same(Host.GameMeshes[0], male.m_bodyModel.sharedMesh);
        }

        [Fact]
        public void ChosenFaceReshapesTheHeadAloneWithSofterPaint()
        {
            var vanilla = Loaded.InWorld();
            var heart = Loaded.InWorld("Heart");
            var plain = vanilla.m_bodyModel.sharedMesh.vertices;
            var shaped = heart.m_bodyModel.sharedMesh.vertices;
            var weights = Host.GameMeshes[1].boneWeights;
            var head = Enumerable.Range(0, plain.Length).Where(i => Host.Bones[weights[i].boneIndex0].Name == "Head").ToArray();
            // With the vanilla face the head vertices are the game's own. Heart moves at least one
            // of them and leaves every non-head vertex as vanilla has it.
            Assert.Equal(Host.GameMeshes[1].vertices.Where((point, i) => head.Contains(i)), plain.Where((point, i) => head.Contains(i)));
            Assert.Contains(head, i => (shaped[i] - plain[i]).sqrMagnitude > 1e-8f);
            Assert.Equal(plain.Where((point, i) => !head.Contains(i)), shaped.Where((point, i) => !head.Contains(i)));

            // Vanilla draws the game's texture object itself. Heart's pixels must equal
            // FacePaint.Soften run on the game's pixels with these arguments, so the arguments
            // have to follow the plug-in's call.
            Assert.Same(Host.GamePaint, Paint(vanilla));
            var softened = Host.GamePaint.GetPixels();
            FacePaint.Soften(softened, 64, 64, 1f, 1f, 1f);
            Assert.NotEqual(Host.GamePaint.GetPixels(), softened);
            Assert.Equal(softened, Paint(heart).GetPixels());
        }

        [Fact]
        public void FemfaceListsChoosesForgetsAndRefuses()
        {
            // Reading Loaded.Plugin makes sure the plug-in is loaded before the console runs
            // femface.
            _ = Loaded.Plugin;
            var console = new GameObject("Console").AddComponent<Terminal>();
            string Say(string line)
            {
                console.RunLine(line);
                return console.m_lines.Last();
            }
            Player.m_localPlayer = null;
            Assert.Equal("Enter a world with a character first.", Say("femface"));

            var saved = Loaded.InWorld().m_playerComponent.m_customData;
            Assert.Equal("Tester has no face of its own, so the default, Vanilla. Faces: Vanilla, Soft, Heart, Oval, Delicate. " +
                         "Type 'femface <face>' to choose one, or 'femface default' to forget the choice.", Say("femface"));
            // Case is ignored, the reply uses the face's own spelling, and the name is saved in
            // the character's custom data under SaveKey.
            Assert.Equal("Tester now has the Heart face. It is saved with the character.", Say("femface hEaRt"));
            Assert.Equal("Heart", saved[FaceChoice.SaveKey]);
            Assert.Equal("Tester now has no face of its own, so the default, Vanilla.", Say("femface default"));
            // Forgetting the choice leaves an empty string under the key rather than removing it.
            Assert.Equal("", saved[FaceChoice.SaveKey]);
            Assert.Equal("There is no face called 'nobody'. Faces: Vanilla, Soft, Heart, Oval, Delicate.", Say("femface nobody"));
            // An unknown name leaves the saved choice as it was.
            Assert.Equal("", saved[FaceChoice.SaveKey]);

            Loaded.InWorld(model: 0);
            Assert.EndsWith("This character has the male body, which this mod does not change, but the choice is kept.", Say("femface oval"));
        }

        [Fact]
        public void FaceRowStandsUnderTheBeardRowStepsTheFaceAndMakesRoom()
        {
            _ = Loaded.Plugin;
            Player.m_localPlayer = null;
            var look = Host.MakeCharacter("Preview", 1, 1);
            var screen = Host.OpenScreen(look.m_playerComponent);
            RectTransform Piece(string name) => (RectTransform)screen.transform.Cast<Transform>().Single(piece => piece.name == name);
            var (beard, done, backdrop) = (screen.m_beardPanel, Piece("Done"), Piece("Backdrop"));
            var (doneAt, tall) = (done.position, backdrop.rect.height);
            // There are six pieces before the first frame, so the Face row is added by a frame,
            // not by opening the screen.
            Assert.Equal(6, screen.transform.childCount);

            Host.Frame(look, screen);
            var rows = Host.Rows(screen).ToArray();
            Assert.Equal(new[] { "Hair", "Beard", "Face" }, rows.Select(row => row.Title));
            Assert.Equal("Vanilla", rows[2].Chosen);
            var face = rows[2].Row;
            Assert.Equal(beard.GetSiblingIndex() + 1, face.GetSiblingIndex());
            // The new row sits one place after the beard row and 40 units below it, and the Done
            // button and backdrop move and grow by the same 40.
            Assert.Equal(beard.position.y - 40f, face.position.y, 3);
            Assert.Equal(doneAt.y - 40f, done.position.y, 3);
            Assert.Equal(tall + 40f, backdrop.rect.height, 3);

            // false steps on to the next face, from Vanilla to Soft. Two steps back from Soft pass
            // Vanilla and wrap round to Delicate, the last, while the beard row keeps No beard.
            Host.Click(screen, "Face", false);
            Host.Frame(look, screen);
            Assert.Equal("Soft", Host.Rows(screen).Last().Chosen);
            Host.Click(screen, "Face", true);
            Host.Click(screen, "Face", true);
            Host.Frame(look, screen);
            Assert.Equal(new[] { "No beard", "Delicate" }, Host.Rows(screen).Skip(1).Select(row => row.Chosen));

            // With the beard row hidden, the Face row takes its place and the screen gives back
            // the 40 units.
            beard.gameObject.SetActive(false);
            Host.Frame(look, screen);
            Assert.Equal(doneAt.y, done.position.y, 3);
            Assert.Equal(tall, backdrop.rect.height, 3);
            Assert.Equal(beard.position.y, face.position.y, 3);

            look.m_modelIndex = 0;
            Host.Frame(look, screen);
            Assert.DoesNotContain(Host.Rows(screen), row => row.Title == "Face");
        }

        [Fact]
        public void OwnersFaceIsSharedAndTheCharactersOwnSaveWins()
        {
            var owner = Loaded.InWorld("Heart");
            var shared = owner.GetComponent<ZNetView>().GetZDO();
            // The shared object's key is the stable hash of this string, not FaceChoice.SaveKey.
            var key = "FeminineFigure_face".GetStableHashCode();
            Assert.True(shared.GetString(key, out var written) && written == "Heart");

            // The same character as another peer draws it: not the owner, with no saved choice.
            var copy = Host.MakeCharacter("Tester", 1, 2);
            // With the owner's shared object and no choice of its own, the copy reads the owner's
            // face and reuses the owner's mesh object.
            copy.GetComponent<ZNetView>().m_zdo = shared;
            copy.UpdateBaseModel();
            Assert.Same(owner.m_bodyModel.sharedMesh, copy.m_bodyModel.sharedMesh);

            // The copy's own saved choice wins over the shared value, giving a mesh unlike both
            // Heart and vanilla. The shared value stays Heart, because the copy is not its owner.
            copy.m_playerComponent.m_customData[FaceChoice.SaveKey] = "Oval";
            copy.UpdateBaseModel();
            Assert.NotSame(owner.m_bodyModel.sharedMesh, copy.m_bodyModel.sharedMesh);
            Assert.NotSame(Loaded.InWorld().m_bodyModel.sharedMesh, copy.m_bodyModel.sharedMesh);
            Assert.True(shared.GetString(key, out written) && written == "Heart");
        }
    }
}
