/*
 * Decides which face each character gets and adds the femface console command that sets it. A
 * player's choice lives in its m_customData under SaveKey. For reads that first and, on the owner,
 * mirrors it into the character's ZDO under SharedKey; a character without the saved key takes the
 * ZDO value, and otherwise the default. Step and Choose write the saved key. Install adds a
 * postfix to Terminal.InitTerminal that registers the command once.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FeminineFigure
{
    /// <summary>Which face a character has, and the console command to choose one.</summary>
    internal static class FaceChoice
    {
        /// <summary>
        /// Kept in the character's save, as a normal character property.
        /// </summary>
        internal const string SaveKey = "com.lanbevio.valheim.femininefigure.face";

        /// <summary>
        /// Hashed once into the int key that ZDO values are stored under.
        /// </summary>
        private static readonly int SharedKey = "FeminineFigure_face".GetStableHashCode();
        private const string Command = "femface";
        /// <summary>
        /// Set on the first postfix call, so later terminal inits do not add the command again.
        /// </summary>
        private static bool _commandAdded;

        internal static FaceShape Default = Faces.VanillaFace;

        /// <summary>
        /// The face to give this character — from the character's own save, then the owner's copy, then the default.
        /// </summary>
        internal static FaceShape For(VisEquipment character, ZNetView view)
        {
            // Without a valid view there is no ZDO, and only the character's saved data counts.
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            var player = character.m_playerComponent;
            string chosen = null;
            // A saved empty string, which is what 'default' stores, still counts as the
            // character's own choice here: it is mirrored as "" and every client then falls back
            // to Default.
            if (player != null && player.m_customData.TryGetValue(SaveKey, out var saved))
            {
                chosen = saved;
                // The owner copies its own choice onto the character whenever
                // they differ, so others get it.
                if (zdo != null && view.IsOwner() &&
                    (!zdo.GetString(SharedKey, out var recorded) || recorded != saved))
                {
                    // Written only when the shared value is missing or different, not on every
                    // rebuild.
                    zdo.Set(SharedKey, saved);
                }
            }
            else if (zdo != null && zdo.GetString(SharedKey, out var shared))
            {
                chosen = shared;
            }
            return string.IsNullOrEmpty(chosen) || !Faces.TryFind(chosen, out var face) ? Default : face;
        }

        /// <summary>The name of the face a player has.</summary>
        internal static string NameFor(Player player) =>
            player.m_customData.TryGetValue(SaveKey, out var saved) && !string.IsNullOrEmpty(saved) &&
            Faces.TryFind(saved, out var face) ? face.Name : Default.Name;

        /// <summary>Moves the player to the next (or previous) face and returns its name.</summary>
        internal static string Step(Player player, int direction)
        {
            var names = Faces.Names;
            var current = NameFor(player);
            // A current name not in the list gives -1, which becomes 0.
            var at = Math.Max(0, Array.FindIndex(names, name => string.Equals(name, current, StringComparison.OrdinalIgnoreCase)));
            // The double modulo wraps both ways; with three faces, index 0 stepped by -1 gives
            // ((-1 % 3) + 3) % 3 = 2.
            at = ((at + direction) % names.Length + names.Length) % names.Length;
            player.m_customData[SaveKey] = names[at];
            return names[at];
        }

        /// <summary>Adds the console command once the terminal is set up.</summary>
        internal static void Install(Harmony harmony)
        {
            // The method is looked up by its name as a string.
            var target = AccessTools.Method(typeof(Terminal), "InitTerminal");
            if (target == null)
            {
                FeminineFigurePlugin.Log.LogWarning("Terminal.InitTerminal was not found in this game version, so the 'femface' console command is missing.");
                return;
            }
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(FaceChoice), nameof(AddCommand)));
        }

        private static void AddCommand()
        {
            if (_commandAdded)
            {
                return;
            }
            // Set before the try, so a failure is logged once and not retried.
            _commandAdded = true;
            try
            {
                // Args[0] is the command itself, so Args[1] is the face name, or "" when none is
                // typed; completion offers the face names plus "default".
                new Terminal.ConsoleCommand(Command,
                    "[face] gives your character a face from Feminine Figure. With no name it lists them; 'default' forgets the choice.",
                    args => args.Context?.AddString(Choose(args.Args.Length > 1 ? args.Args[1] : "")),
                    optionsFetcher: () => new List<string>(Faces.Names) { "default" });
            }
            catch (Exception e)
            {
                FeminineFigurePlugin.Log.LogWarning($"The '{Command}' console command could not be added: {e.Message}");
            }
        }

        /// <summary>What the console says, and what it remembers for next time.</summary>
        private static string Choose(string name)
        {
            var names = string.Join(", ", Faces.Names);
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return "Enter a world with a character first.";
            }
            // A missing key and an empty value both count as no face of its own.
            var own = player.m_customData.TryGetValue(SaveKey, out var saved) && !string.IsNullOrEmpty(saved);
            if (string.IsNullOrWhiteSpace(name))
            {
                return $"{player.GetPlayerName()} has {(own ? "the " + saved + " face" : "no face of its own, so the default, " + Default.Name)}. " +
                       $"Faces: {names}. Type '{Command} <face>' to choose one, or '{Command} default' to forget the choice.";
            }
            if (string.Equals(name, "default", StringComparison.OrdinalIgnoreCase))
            {
                // The key is kept with an empty value; For and NameFor both treat that as no
                // choice.
                player.m_customData[SaveKey] = "";
                return $"{player.GetPlayerName()} now has no face of its own, so the default, {Default.Name}.";
            }
            if (!Faces.TryFind(name, out var face))
            {
                return $"There is no face called '{name}'. Faces: {names}.";
            }
            // The name found by TryFind is saved, not the text as typed.
            player.m_customData[SaveKey] = face.Name;
            FeminineFigurePlugin.Log.LogInfo($"{player.GetPlayerName()} was given the {face.Name} face.");
            // The choice is stored whatever the body, but SwapMesh only handles the model at
            // ModelIndex.
            var note = player.GetPlayerModel() == BodyMeshSwap.ModelIndex ? "" : " This character has the male body, which this mod does not change, but the choice is kept.";
            return $"{player.GetPlayerName()} now has the {face.Name} face. It is saved with the character." + note;
        }
    }
}
