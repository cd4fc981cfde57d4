// The host's part, which the loader and the game play around the plug-in: it loads the plug-in as
// the loader does, sets up a character, the start screen with its character screen, and the console,
// then runs one frame after each typed line and shows what a player would see.
using System;
using System.Collections.Generic;
using System.Linq;
using FeminineFigure;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Example
{
    public static class Host
    {
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");

        // The skeleton in centimetres: each bone's joint and where its segment ends, and the radius of
        // the ring of skin around it; the right side mirrors the left.
        private static readonly (string Name, Vector3 Joint, Vector3 End, float Radius)[] Left =
        {
            ("Hips", new Vector3(0f, 100f, 0f), new Vector3(0f, 140f, 0f), 15f),
            ("Neck", new Vector3(0f, 145f, 0f), new Vector3(0f, 155f, 0f), 5f),
            ("Head", new Vector3(0f, 155f, 0f), new Vector3(0f, 175f, 0f), 10f),
            ("LeftArm", new Vector3(15f, 140f, 0f), new Vector3(43f, 140f, 0f), 5f),
            ("LeftForeArm", new Vector3(43f, 140f, 0f), new Vector3(68f, 140f, 0f), 4f),
            ("LeftHand", new Vector3(68f, 140f, 0f), new Vector3(78f, 140f, 0f), 3f),
            ("LeftHandIndex1", new Vector3(78f, 140f, 0f), new Vector3(86f, 140f, 0f), 1f),
        };

        public static readonly (string Name, Vector3 Joint, Vector3 End, float Radius)[] Bones = Left.Concat(Left
            .Where(bone => bone.Name.StartsWith("Left"))
            .Select(bone => ("Right" + bone.Name.Substring(4), Mirror(bone.Joint), Mirror(bone.End), bone.Radius))).ToArray();

        // The game's own assets, which every character's models share: model 0 is the male body, 1 the female one.
        public static readonly Mesh[] GameMeshes = { BodyMesh("Body male", 1.2f), BodyMesh("Body female", 1f) };
        public static readonly Texture2D GamePaint = Paint();
        public static readonly Material GameSkin = Skin();

        private static Vector3 Mirror(Vector3 point) => new Vector3(-point.x, point.y, point.z);

        /// <summary>Loads the plug-in as the loader does.</summary>
        public static FeminineFigurePlugin Load() => new GameObject("BepInEx_Manager").AddComponent<FeminineFigurePlugin>();

        /// <summary>
        /// A body whose skin is a ring of vertices around the middle of each bone and a ball around the
        /// head, each vertex carried by its bone alone; breadth widens it across.
        /// </summary>
        public static Mesh BodyMesh(string name, float breadth)
        {
            var points = new List<Vector3>();
            var weights = new List<BoneWeight>();
            var poses = new List<Matrix4x4>();
            var wide = new Vector3(breadth, 1f, 1f);
            for (var bone = 0; bone < Bones.Length; bone++)
            {
                var (bodyPart, joint, end, radius) = Bones[bone];
                var middle = (joint + end) * 0.5f;
                var across = Math.Abs(end.y - joint.y) > Math.Abs(end.x - joint.x) ? new Vector3(1f, 0f, 0f) : new Vector3(0f, 1f, 0f);
                var ring = new List<Vector3> { middle + across * radius, middle - across * radius, middle + new Vector3(0f, 0f, radius), middle - new Vector3(0f, 0f, radius) };
                if (bodyPart == "Head")
                {
                    // A ball of five rings of eight, whose front holds the face.
                    ring.Clear();
                    for (var up = -2; up <= 2; up++)
                        for (var round = 0; round < 8; round++)
                            ring.Add(middle + Quaternion.AngleAxis(45f * round, Vector3.up) * (Quaternion.AngleAxis(30f * up, new Vector3(1f, 0f, 0f)) * new Vector3(0f, 0f, radius)));
                }
                foreach (var point in ring)
                {
                    points.Add(Vector3.Scale(point, wide));
                    weights.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1f });
                }
                // The bind pose takes the mesh to the bone's own space, whose origin is the joint.
                var pose = Matrix4x4.identity;
                pose.m03 = -joint.x * breadth;
                pose.m13 = -joint.y;
                pose.m23 = -joint.z;
                poses.Add(pose);
            }
            var mesh = new Mesh { name = name, vertices = points.ToArray(), boneWeights = weights.ToArray(), bindposes = poses.ToArray() };
            mesh.RecalculateBounds();
            return mesh;
        }

        // A plain placeholder for the game's skin texture.
        private static Texture2D Paint()
        {
            var paint = new Texture2D(64, 64) { name = "Skin" };
            paint.SetPixels(Enumerable.Repeat(new Color(0.8f, 0.62f, 0.52f), 64 * 64).ToArray());
            paint.Apply();
            return paint;
        }

        private static Material Skin()
        {
            var skin = new Material { name = "Skin" };
            skin.SetTexture(MainTex, GamePaint);
            return skin;
        }

        /// <summary>A character on this peer, drawn in centimetres under a renderer scaled 0.01.</summary>
        public static VisEquipment MakeCharacter(string name, int model, long peer)
        {
            var root = new GameObject(name);
            root.AddComponent<ZNetView>().m_peer = peer;
            root.AddComponent<Player>().m_playerName = name;
            var visual = new GameObject("Visual");
            visual.transform.SetParent(root.transform);
            var body = new GameObject("Body");
            body.transform.SetParent(visual.transform);
            body.transform.localScale = Vector3.one * 0.01f;
            var renderer = body.AddComponent<SkinnedMeshRenderer>();
            renderer.bones = Bones.Select(bone => new GameObject(bone.Name).transform).ToArray();
            foreach (var bone in renderer.bones) bone.SetParent(visual.transform);
            var look = root.AddComponent<VisEquipment>();
            look.m_bodyModel = renderer;
            look.m_models = GameMeshes.Select(mesh => new VisEquipment.PlayerModel { m_mesh = mesh, m_baseMaterial = GameSkin }).ToArray();
            look.m_modelIndex = model;
            return look;
        }

        /// <summary>The start screen with the character as its preview player, and its character screen open.</summary>
        public static PlayerCustomizaton OpenScreen(Player preview)
        {
            var start = new GameObject("Start screen");
            start.AddComponent<FejdStartup>().m_previewPlayer = preview;
            var canvas = Place("Canvas", start.transform, 0f, 0f, 1920f, 1080f);
            canvas.gameObject.AddComponent<Canvas>();
            var panel = Place("Customization", canvas, 0f, 0f, 400f, 300f);
            panel.gameObject.SetActive(false);
            var screen = panel.gameObject.AddComponent<PlayerCustomizaton>();
            Place("Backdrop", panel, 0f, 0f, 400f, 300f).gameObject.AddComponent<Image>();
            screen.m_femaleToggle = Place("Female", panel, 0f, 120f, 30f, 30f).gameObject.AddComponent<Toggle>();
            screen.m_femaleToggle.isOn = preview.GetPlayerModel() == 1;
            Row(panel, "Hair", 80f, null, null, out screen.m_selectedHair);
            screen.m_selectedHair.text = "Ponytail";
            screen.m_beardPanel = Row(panel, "Beard", 40f, screen.OnBeardLeft, screen.OnBeardRight, out screen.m_selectedBeard);
            Place("Done", panel, 0f, -100f, 160f, 40f).gameObject.AddComponent<Button>();
            panel.gameObject.SetActive(true);
            return screen;
        }

        private static RectTransform Place(string name, Transform parent, float x, float y, float width, float height)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        // A row: its title, a left arrow, the chosen name and a right arrow.
        private static RectTransform Row(RectTransform panel, string title, float y, UnityAction left, UnityAction right, out TMP_Text chosen)
        {
            var row = Place(title, panel, 0f, y, 360f, 40f);
            Place("Title", row, -130f, 0f, 100f, 30f).gameObject.AddComponent<TMP_Text>().text = title;
            Arrow(row, "Left", -60f, "<", left);
            chosen = Place("Name", row, 30f, 0f, 120f, 30f).gameObject.AddComponent<TMP_Text>();
            Arrow(row, "Right", 130f, ">", right);
            return row;
        }

        private static void Arrow(RectTransform row, string name, float x, string label, UnityAction call)
        {
            var button = Place(name, row, x, 0f, 30f, 30f).gameObject.AddComponent<Button>();
            if (call != null) button.onClick.AddPersistentListener(call);
            Place("Label", button.transform, 0f, 0f, 30f, 30f).gameObject.AddComponent<TMP_Text>().text = label;
        }

        /// <summary>The shown rows of the screen, as their title and chosen name.</summary>
        public static IEnumerable<(RectTransform Row, string Title, string Chosen)> Rows(PlayerCustomizaton screen) =>
            from Transform child in screen.transform
            where child.gameObject.activeInHierarchy && child.GetComponentsInChildren<Button>().Length == 2
            let texts = child.GetComponentsInChildren<TMP_Text>().Where(text => !text.GetComponentInParent<Button>()).ToArray()
            select ((RectTransform)child, texts[0].text, texts[1].text);

        /// <summary>Clicks the left or right arrow of the shown row with this title; false when no such row is shown.</summary>
        public static bool Click(PlayerCustomizaton screen, string title, bool left)
        {
            var row = Rows(screen).FirstOrDefault(shown => shown.Title == title).Row;
            if (row == null) return false;
            var arrows = row.GetComponentsInChildren<Button>().OrderBy(button => button.transform.position.x);
            (left ? arrows.First() : arrows.Last()).onClick.Invoke();
            return true;
        }

        /// <summary>Enters a world: the character becomes the local player, owns its shared object, and the start screen closes.</summary>
        public static void Play(VisEquipment look, PlayerCustomizaton screen)
        {
            Player.m_localPlayer = look.m_playerComponent;
            var view = look.GetComponent<ZNetView>();
            view.m_zdo = new ZDO { m_owner = view.m_peer };
            if (screen) screen.GetComponentInParent<FejdStartup>().gameObject.SetActive(false);
        }

        public static void Frame(VisEquipment look, PlayerCustomizaton screen)
        {
            look.UpdateBaseModel();
            if (screen.gameObject.activeInHierarchy) screen.Update();
        }

        /// <summary>How many vertices of the drawn body differ from the game's own mesh of that model.</summary>
        public static int ChangedVertices(VisEquipment look)
        {
            var drawn = look.m_bodyModel.sharedMesh.vertices;
            var own = GameMeshes[look.m_modelIndex].vertices;
            return drawn.Where((point, i) => (point - own[i]).sqrMagnitude > 1e-10f).Count();
        }

        /// <summary>How many pixels of the drawn skin differ from the game's own paint.</summary>
        public static int ChangedPixels(VisEquipment look)
        {
            var drawn = ((Texture2D)look.m_bodyModel.sharedMaterial.GetTexture(MainTex)).GetPixels();
            var own = GamePaint.GetPixels();
            return drawn.Where((pixel, i) => !pixel.Equals(own[i])).Count();
        }

        public static void Main()
        {
            Load();
            var look = MakeCharacter("Astrid", 1, 1);
            var screen = OpenScreen(look.m_playerComponent);
            var console = new GameObject("Console").AddComponent<Terminal>();
            Console.WriteLine("Type < or > to step through the faces on the character screen, play to enter a world, or a console command such as femface or help.");
            for (var line = ""; line != null; line = Console.ReadLine()?.Trim())
            {
                if (line == "<" || line == ">")
                {
                    if (!screen.gameObject.activeInHierarchy || !Click(screen, "Face", line == "<")) Console.WriteLine("No Face row is shown.");
                }
                else if (line == "play") Play(look, screen);
                else if (line != "") console.RunLine(line);
                Frame(look, screen);
                foreach (var (_, title, chosen) in screen.gameObject.activeInHierarchy ? Rows(screen) : Enumerable.Empty<(RectTransform, string, string)>())
                    Console.WriteLine($"  {title}: {chosen}");
                Console.WriteLine($"  Body: {ChangedVertices(look)} of {look.m_bodyModel.sharedMesh.vertexCount} vertices differ from the game's own; skin: {ChangedPixels(look)} of {GamePaint.width * GamePaint.height} pixels.");
            }
        }
    }
}
