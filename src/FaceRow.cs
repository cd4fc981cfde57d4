using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace FeminineFigure
{
    /// <summary>
    /// Puts a Face row on the character screen, so the face can be chosen there without starting a game. The row is added after the
    /// screen's OnEnable and kept in step with the screen on every Update.
    /// </summary>
    internal static class FaceRow
    {
        internal static void Install(Harmony harmony)
        {
            Patch(harmony, "OnEnable", "AfterOnEnable");
            Patch(harmony, "Update", "AfterUpdate");
        }

        // One patch per method; a method missing from this game version is logged and skipped.
        private static void Patch(Harmony harmony, string method, string postfix)
        {
            // AccessTools returns null for a missing method, which is reported instead of
            // throwing.
            MethodInfo target = AccessTools.Method(typeof(PlayerCustomizaton), method);
            if (target == null)
            {
                FeminineFigurePlugin.Log.LogWarning("PlayerCustomizaton." + method + " was not found in this game version, so the character screen has no Face row. The 'femface' console command still works.");
                return;
            }
            // The postfix is found by name in FaceRow, so each name passed to Patch must match a
            // method below.
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(FaceRow), postfix));
        }

        private static void AfterOnEnable(PlayerCustomizaton __instance)
        {
            // A screen that failed once stays without a row, even when it is enabled again.
            if (GaveUp.Contains(__instance)) return;

            // A screen the row could not be added to is not tried again.
            try
            {
                Add(__instance);
            }
            catch (Exception e)
            {
                GaveUp.Add(__instance);
                FeminineFigurePlugin.Log.LogWarning("The Face row could not be added to the character screen. The 'femface' console command still works. " + e);
            }
        }

        private static void AfterUpdate(PlayerCustomizaton __instance)
        {
            // An exception thrown here would run through the game's Update, so it is caught and the row is given up on.
            if (!Rows.TryGetValue(__instance, out Row row) || !row.Panel) return;

            try
            {
                Player player = PlayerOf(__instance);
                // The row is shown only when the mod is enabled and the player's model is 1. On
                // any other model it is hidden, and the arrows do nothing.
                bool female = Enabled && player != null && player.GetPlayerModel() == BodyMeshSwap.ModelIndex;
                if (row.Panel.activeSelf != female) row.Panel.SetActive(female);

                RectTransform beard = __instance.m_beardPanel;
                bool showing = beard && beard.gameObject.activeSelf;

                // Room for the row is made once and then switched on and off with the beard row.
                bool shouldExpand = female && showing && !row.InLayout;
                // Measure runs at most once per row, even when it bails out early. An empty
                // Placements list then means no room was made.
                if (shouldExpand && !row.Measured) Measure(__instance, row);
                // Place is called only when the state changes, so the recorded positions are not
                // written again on every frame.
                if (row.Placements.Count > 0 && row.Expanded != shouldExpand) Place(row, shouldExpand);

                if (!female) return;

                // Where no room was made, the row is kept one step from the beard row.
                if (!row.InLayout && beard && (!shouldExpand || row.Placements.Count <= 0))
                {
                    // With the beard row hidden, the Face row takes the beard row's own place
                    // instead of leaving a gap.
                    Vector2 wanted = beard.anchoredPosition + (showing ? row.Step : Vector2.zero);
                    if (row.Rect.anchoredPosition != wanted) row.Rect.anchoredPosition = wanted;
                }

                string name = FaceChoice.NameFor(player);
                // Text is written only when it differs, so an unchanged name is not reassigned on
                // every frame.
                if (row.Selected.text != name) row.Selected.text = name;
            }
            catch (Exception e)
            {
                // With no Rows entry, later Updates return at once, and the copy stays as it was.
                Rows.Remove(__instance);
                GaveUp.Add(__instance);
                FeminineFigurePlugin.Log.LogWarning("The Face row stopped working and was left as it is. The 'femface' console command still works. " + e);
            }
        }

        /// <summary>
        /// Copies the beard row, places the copy right under it, points its arrows at the face choice and renames its titles to Face.
        /// The copy starts hidden; Update shows it for a female character.
        /// </summary>
        private static void Add(PlayerCustomizaton screen)
        {
            // Returning here adds nothing to GaveUp, so the next OnEnable tries again.
            if (!screen.m_femaleToggle || !screen.m_beardPanel || !screen.m_selectedBeard) return;
            // The copy outlives a disable and re-enable of the screen, so a live row is not copied
            // twice.
            if (Rows.TryGetValue(screen, out Row existing) && existing.Panel) return;

            // Forget the rows whose screen has been destroyed, so their copies are not kept alive.
            foreach (PlayerCustomizaton gone in Rows.Keys.Where(key => !key).ToList()) Rows.Remove(gone);
            GaveUp.RemoveWhere(key => !key);

            RectTransform source = screen.m_beardPanel;

            // The chosen name's text is found again in the copy by its place in the hierarchy.
            List<int> beardName = PathTo(source, screen.m_selectedBeard.transform);
            // PathTo gives null when the name text is not inside the beard row, so its index path
            // could not be followed in the copy.
            if (beardName == null) throw new InvalidOperationException("the beard row does not hold the beard's name, so the screen is not laid out as expected");

            // The copy is a sibling of the beard row, so it shares the same parent and any layout
            // group on it.
            GameObject copied = UnityEngine.Object.Instantiate(source.gameObject, source.parent);
            try
            {
                copied.name = "FeminineFigure_Face";

                // Right under the beard row.
                copied.transform.SetSiblingIndex(source.GetSiblingIndex() + 1);

                Transform walk = copied.transform;
                // The copy repeats the source hierarchy, so the same child indices lead to the
                // copied name text.
                foreach (int step in beardName) walk = walk.GetChild(step);
                TMP_Text selected = walk.GetComponent<TMP_Text>();
                if (!selected) throw new InvalidOperationException("the copy of the beard row has no text for the chosen name");

                // The arrows are the two buttons that walk the beard list.
                Button[] buttons = copied.GetComponentsInChildren<Button>(true);
                Button previous = null, next = null;
                foreach (Button button in buttons)
                    for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++)
                    {
                        string call = button.onClick.GetPersistentMethodName(i);
                        if (call == "OnBeardLeft") previous = button; else if (call == "OnBeardRight") next = button;
                    }
                if (!previous || !next)
                {
                    // Failing that, the leftmost and rightmost buttons of the row.
                    if (buttons.Length >= 2) { Button[] leftToRight = buttons.OrderBy(button => button.transform.position.x).ToArray(); previous = leftToRight[0]; next = leftToRight[leftToRight.Length - 1]; }
                }
                if (!previous || !next) throw new InvalidOperationException("the beard row has no pair of arrow buttons");

                // A new event object is used because AddListener would keep the persistent calls
                // copied from the beard row, which would still turn the beard.
                previous.onClick = new Button.ButtonClickedEvent();
                previous.onClick.AddListener(() => Turn(screen, -1));
                next.onClick = new Button.ButtonClickedEvent();
                next.onClick.AddListener(() => Turn(screen, 1));

                // Every other text that is not on a button is a title.
                int renamed = 0;
                foreach (TMP_Text label in copied.GetComponentsInChildren<TMP_Text>(true))
                    if (label != selected && !label.GetComponentInParent<Button>(true)) { label.text = "Face"; renamed++; }

                Row added = new Row
                {
                    Panel = copied,
                    Rect = copied.transform as RectTransform,
                    Selected = selected,
                    InLayout = source.parent.GetComponent<LayoutGroup>() != null,
                    Step = screen.m_selectedHair ? RowOf(screen.m_selectedHair.transform, source.parent) is RectTransform hair && hair != source
                        ? source.anchoredPosition - hair.anchoredPosition : new Vector2(0f, -source.rect.height) : new Vector2(0f, -source.rect.height)
                };
                // Only Update shows the row, so it never appears for a character whose model is
                // not 1.
                copied.SetActive(false);
                Rows[screen] = added;

                FeminineFigurePlugin.Log.LogInfo($"Added a Face row to the character screen: a copy of '{source.name}' under '{source.parent.name}', {(added.InLayout ? "placed by the screen's own layout" : "placed by this mod")}, arrows '{previous.name}' and '{next.name}', {renamed} title text(s) renamed, {buttons.Length} button(s) in the row, one row is {added.Step}.");
            }
            catch
            {
                // On any failure the half-made copy is removed. The exception then goes on to
                // AfterOnEnable, which gives up on the screen.
                UnityEngine.Object.Destroy(copied);
                throw;
            }
        }

        /// <summary>
        /// Makes room for the Face row under the beard row: the frames holding the rows grow by one row, what sits below the beard row
        /// moves down by one row, and every change is recorded so that Place can undo and redo it.
        /// </summary>
        private static void Measure(PlayerCustomizaton screen, Row row)
        {
            row.Measured = true;
            RectTransform beard = screen.m_beardPanel;
            RectTransform holder = beard.parent as RectTransform;
            if (holder == null) return;

            // Step.y is used when it is more than one unit; otherwise the beard row's height is
            // used. A step under one unit makes no room at all.
            float step = Mathf.Abs(row.Step.y) > 1f ? Mathf.Abs(row.Step.y) : beard.rect.height;
            if (step < 1f) return;
            // The row's height is turned into world units along the holder's own down direction,
            // so moves made with position match the local step.
            Vector3 down = -holder.up * (step * holder.lossyScale.y);

            // The holder and, if it draws nothing itself, its parents up to the first one that does.
            List<RectTransform> frames = new List<RectTransform> { holder };
            if (holder.GetComponent<Graphic>() == null)
            {
                for (Transform at = holder.parent; at != null && at.GetComponent<Canvas>() == null; at = at.parent)
                {
                    RectTransform frame = at as RectTransform;
                    if (frame == null) break;
                    frames.Add(frame);
                    if (at.GetComponent<Graphic>() != null) break;
                }
                // If no drawn frame is found below the canvas, only the holder is grown.
                if (frames[frames.Count - 1].GetComponent<Graphic>() == null) frames.RemoveRange(1, frames.Count - 1);
            }
            // Outermost first: a frame that stretches with its parent has already grown with it.
            // Its own growth is therefore measured against its current height, so it is not grown
            // twice.
            frames.Reverse();

            List<RectTransform> under = new List<RectTransform>();
            Dictionary<RectTransform, Vector3> underAt = new Dictionary<RectTransform, Vector3>();
            FindUnder(holder, beard, row.Rect, holder, down, under);
            // World positions are taken before any frame changes, since growing a frame can move
            // its children.
            foreach (RectTransform rect in under) underAt[rect] = rect.position;

            List<RectTransform> touched = new List<RectTransform>();
            foreach (RectTransform frame in frames)
            {
                if (!touched.Contains(frame)) touched.Add(frame);
                foreach (Transform child in frame)
                {
                    RectTransform rect = child as RectTransform;
                    if (rect != null && !touched.Contains(rect)) touched.Add(rect);
                }
            }
            foreach (RectTransform rect in under)
                if (!touched.Contains(rect)) touched.Add(rect);

            // The before values are recorded while nothing has been changed yet, so Place can
            // fully undo the room.
            List<Placement> placements = touched.Select(rect => new Placement { Rect = rect, PositionBefore = rect.anchoredPosition, SizeBefore = rect.sizeDelta }).ToList();

            StringBuilder report = new StringBuilder();
            report.AppendLine($"The character screen before making room for the Face row (one row is {step:0.#}; heights are up from the middle of '{holder.name}'):");
            foreach (RectTransform frame in frames) report.AppendLine("  " + Describe(frame, frames));
            Outline(holder, holder, row.Rect, 1, report);

            // Children pinned to a single height keep their place on screen while their frame grows.
            Dictionary<RectTransform, Vector3> pinned = new Dictionary<RectTransform, Vector3>();
            Dictionary<RectTransform, float> heights = new Dictionary<RectTransform, float>();
            foreach (RectTransform frame in frames)
            {
                heights[frame] = frame.rect.height;
                foreach (Transform child in frame)
                {
                    RectTransform rect = child as RectTransform;
                    if (rect != null && Mathf.Approximately(rect.anchorMin.y, rect.anchorMax.y)) pinned[rect] = rect.position;
                }
            }

            foreach (RectTransform frame in frames)
            {
                // The step is turned into this frame's units. With step 40, holder scale 1 and
                // frame scale 0.5, the frame should be 80 units taller.
                float wanted = heights[frame] + step * holder.lossyScale.y / Mathf.Max(1e-06f, frame.lossyScale.y);
                float grow = wanted - frame.rect.height;
                // Lowering offsetMin.y moves only the bottom edge down, so the top of the frame
                // stays where it was.
                if (grow > 0.5f) frame.offsetMin = new Vector2(frame.offsetMin.x, frame.offsetMin.y - grow);
                foreach (Transform child in frame)
                {
                    RectTransform rect = child as RectTransform;
                    if (rect == null || !pinned.ContainsKey(rect)) continue;
                    rect.position = pinned[rect];
                    // A pinned backdrop inside a frame is lengthened downward as well. The frames
                    // are left out here because they grow on their own.
                    if (!frames.Contains(rect) && IsBackdrop(rect, frame))
                        rect.offsetMin = new Vector2(rect.offsetMin.x, rect.offsetMin.y - step * holder.lossyScale.y / Mathf.Max(1e-06f, rect.lossyScale.y));
                }
            }

            foreach (RectTransform rect in under) rect.position = underAt[rect] + down;
            // The row goes one step under the beard row, in the shared parent's units.
            row.Rect.anchoredPosition = beard.anchoredPosition + new Vector2(0f, -step);

            foreach (Placement placement in placements)
            {
                placement.PositionAfter = placement.Rect.anchoredPosition;
                placement.SizeAfter = placement.Rect.sizeDelta;
            }
            row.Placements.AddRange(placements);
            row.Expanded = true;

            string summary = string.Format("Made {0} taller ({1}) and moved {2} down ({3})",
                frames.Count, string.Join(", ", frames.Select(frame => "'" + frame.name + "'")),
                under.Count, string.Join(", ", under.Select(rect => "'" + rect.name + "'")));
            FeminineFigurePlugin.Log.LogInfo("Made room for the Face row on the character screen. " + summary + ".");
            report.Append(summary + ".");
            FeminineFigurePlugin.Log.LogDebug(report.ToString());
        }

        /// <summary>
        /// Collects the pieces that stand more than a quarter of a row below the beard row; a piece that does not is searched for
        /// such pieces inside it.
        /// </summary>
        private static void FindUnder(Transform holder, RectTransform beard, RectTransform face, RectTransform board, Vector3 down, List<RectTransform> under)
        {
            foreach (Transform child in holder)
            {
                RectTransform rect = child as RectTransform;
                if (rect == null || rect == beard || rect == face) continue;
                // Stretched pieces follow their frame, and backdrops are lengthened rather than
                // moved, so neither is moved down.
                if (!Mathf.Approximately(rect.anchorMin.y, rect.anchorMax.y) || IsBackdrop(rect, board)) continue;
                // A piece is below when its offset from the beard row, along the down direction,
                // is more than a quarter of a row. With a 40-unit row that is more than 10 units.
                if (Vector3.Dot(rect.position - beard.position, down.normalized) > 0.25f * down.magnitude)
                    under.Add(rect);
                else
                    FindUnder(rect, beard, face, board, down, under);
            }
        }

        /// <summary>Writes the screen's pieces, three levels deep, into the report.</summary>
        private static void Outline(Transform holder, RectTransform board, RectTransform face, int depth, StringBuilder report)
        {
            foreach (Transform child in holder)
            {
                RectTransform rect = child as RectTransform;
                if (rect == null || rect == face) continue;

                List<string> kinds = new List<string>();
                if (rect.GetComponent<Slider>() != null) kinds.Add("slider");
                if (rect.GetComponent<Button>() != null) kinds.Add("button");
                if (rect.GetComponent<Toggle>() != null) kinds.Add("toggle");
                TMP_Text text = rect.GetComponent<TMP_Text>();
                if (text != null) kinds.Add("text \"" + text.text + "\"");
                else if (rect.GetComponent<Graphic>() != null) kinds.Add("drawn");

                // Heights are in the board's local space, measured from its pivot.
                float at = board.InverseTransformPoint(rect.position).y;
                report.AppendLine(new string(' ', depth * 2) + "'" + rect.name + "'"
                    + (kinds.Count > 0 ? " (" + string.Join(", ", kinds) + ")" : "")
                    + (rect.gameObject.activeSelf ? "" : " hidden") + ": "
                    + string.Format("at height {0:0.#}, {1:0.#} tall, anchors {2:0.##} to {3:0.##}", at, rect.rect.height, rect.anchorMin.y, rect.anchorMax.y));
                if (depth < 3) Outline(rect, board, face, depth + 1, report);
            }
        }

        /// <summary>Puts every recorded piece where it stood with or without the room made for the Face row.</summary>
        private static void Place(Row row, bool expanded)
        {
            foreach (Placement placement in row.Placements)
            {
                // Pieces destroyed since they were recorded are skipped.
                if (!placement.Rect) continue;
                placement.Rect.sizeDelta = expanded ? placement.SizeAfter : placement.SizeBefore;
                placement.Rect.anchoredPosition = expanded ? placement.PositionAfter : placement.PositionBefore;
            }
            row.Expanded = expanded;
        }

        /// <summary>A drawn, non-interactive piece taller than most of its holder: a background rather than a row.</summary>
        private static bool IsBackdrop(RectTransform rect, RectTransform holder)
        {
            if (rect.GetComponent<Graphic>() == null || rect.GetComponent<Selectable>() != null) return false;
            // Heights are compared in world units, so differently scaled pieces can be compared.
            return rect.rect.height * rect.lossyScale.y > 0.8f * holder.rect.height * holder.lossyScale.y;
        }

        private static string Describe(RectTransform rect, List<RectTransform> frames)
        {
            string where = frames.Contains(rect) ? "frame" : rect.parent != null ? "in '" + rect.parent.name + "'" : "";
            string drawn = rect.GetComponent<Graphic>() != null ? ", drawn" : "";
            return string.Format("'{0}' ({1}{2}{3}): anchors {4:0.##} to {5:0.##}, ", rect.name, where, drawn, rect.gameObject.activeSelf ? "" : ", hidden", rect.anchorMin.y, rect.anchorMax.y)
                + string.Format("pivot {0:0.##}, at {1:0.#},{2:0.#}, size {3:0.#} x {4:0.#}", rect.pivot.y, rect.anchoredPosition.x, rect.anchoredPosition.y, rect.rect.width, rect.rect.height);
        }

        private static void Turn(PlayerCustomizaton screen, int direction)
        {
            Player player = PlayerOf(screen);
            if (player == null || player.GetPlayerModel() != BodyMeshSwap.ModelIndex) return;
            string name = FaceChoice.Step(player, direction);
            FeminineFigurePlugin.Log.LogDebug("Character screen: face set to " + name + ".");
        }

        /// <summary>The player in the world, or else the preview player of the start screen.</summary>
        private static Player PlayerOf(PlayerCustomizaton screen)
        {
            // The in-world player comes before the start screen's preview player.
            if (Player.m_localPlayer) return Player.m_localPlayer;
            FejdStartup startup = screen.GetComponentInParent<FejdStartup>();
            if (!startup) return null;
            return startup.GetPreviewPlayer();
        }

        /// <summary>
        /// The child path to a descendant of a transform, shallowest first, or null if the descendant is not under the transform.
        /// </summary>
        private static List<int> PathTo(Transform from, Transform to)
        {
            List<int> path = new List<int>();
            // If from and to are the same transform, the path is empty. Reaching the root without
            // meeting from gives null.
            for (Transform at = to; at != from; at = at.parent)
            {
                if (at == null || at.parent == null) return null;
                path.Insert(0, at.GetSiblingIndex());
            }
            return path;
        }

        /// <summary>The direct child of a parent that holds a transform.</summary>
        private static Transform RowOf(Transform inside, Transform parent)
        {
            for (Transform at = inside; at != null; at = at.parent)
                if (at.parent == parent) return at;
            return null;
        }

        /// <summary>
        /// Each screen has at most one row. Destroyed screens are removed only in Add.
        /// </summary>
        private static readonly Dictionary<PlayerCustomizaton, Row> Rows = new Dictionary<PlayerCustomizaton, Row>();

        // Screens the row failed on, so they are not tried again.
        private static readonly HashSet<PlayerCustomizaton> GaveUp = new HashSet<PlayerCustomizaton>();

        internal static bool Enabled = true;

        private sealed class Row
        {
            public GameObject Panel;
            public RectTransform Rect;
            public TMP_Text Selected;
            public bool InLayout;
            public Vector2 Step;
            public bool Measured;
            public bool Expanded;
            public readonly List<Placement> Placements = new List<Placement>();
        }

        /// <summary>
        /// Where a piece of the screen stood before room was made for the Face row, and where it stands after.
        /// </summary>
        private sealed class Placement
        {
            public RectTransform Rect;
            public Vector2 PositionBefore, SizeBefore, PositionAfter, SizeAfter;
        }
    }
}
