/*
 * Sets up the plug-in when the loader wakes it. It binds seven settings, installs the patches of
 * BodyMeshSwap, FaceChoice and FaceRow on one Harmony instance, then copies the current settings
 * into those classes through Apply. Apply only writes static members, so the patches act on
 * whatever it last set. It runs once at start and again whenever any of the seven settings
 * changes.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace FeminineFigure
{
    /// <summary>The plug-in's start: binds the settings, installs the patches and applies the settings.</summary>
    [BepInPlugin(Guid, "Feminine Figure", "1.0.0")]
    public sealed class FeminineFigurePlugin : BaseUnityPlugin
    {
        // The face's save key is this GUID with ".face" after it.
        public const string Guid = "com.lanbevio.valheim.femininefigure";

        /// <summary>
        /// Static so that other classes can log through it; it is set first in Awake, before the
        /// patches are installed.
        /// </summary>
        internal static ManualLogSource Log;

        private ConfigEntry<bool> _enabled;
        private ConfigEntry<float> _upperArm, _forearm, _hand, _neck;
        private ConfigEntry<bool> _softerPaint;
        private ConfigEntry<string> _defaultFace;

        private void Awake()
        {
            Log = Logger;
            _enabled = Config.Bind("General", "Enabled", true, "Reshape female characters; off gives the game's own body back.");
            _upperArm = Config.Bind("Body", "Upper arm width", 0.85f, "Width of the upper arms across their bones; 1 leaves them as they are.");
            _forearm = Config.Bind("Body", "Forearm width", 0.85f, "Width of the forearms across their bones; 1 leaves them as they are.");
            _hand = Config.Bind("Body", "Hand width", 0.9f, "Size of the hands and fingers about the wrist; 1 leaves them as they are.");
            _neck = Config.Bind("Body", "Neck width", 1f, "Width of the neck across its bone; 1 leaves it as it is.");
            _softerPaint = Config.Bind("Face", "Softer paint", true, "Soften the face paint of characters that have a face of this plug-in.");
            // The default face is kept as a name, and the description lists every name in
            // Faces.Names, so the choices shown follow that list.
            _defaultFace = Config.Bind("Face", "Default face", Faces.VanillaFace.Name, "The face of characters that have not chosen one: " + string.Join(", ", Faces.Names) + ".");

            var harmony = new Harmony(Guid);
            BodyMeshSwap.Install(harmony);
            FaceChoice.Install(harmony);
            FaceRow.Install(harmony);

            // Runs before the handlers are attached, so the values read at start are pushed once
            // here and each later change once by its handler.
            Apply();
            // A setting changed while the game runs is applied at once, reshaping the copies already made.
            EventHandler apply = (sender, args) => Apply();
            _enabled.SettingChanged += apply;
            _upperArm.SettingChanged += apply;
            _forearm.SettingChanged += apply;
            _hand.SettingChanged += apply;
            _neck.SettingChanged += apply;
            _softerPaint.SettingChanged += apply;
            _defaultFace.SettingChanged += apply;
        }

        private void Apply()
        {
            // Faces.Find gives VanillaFace for null or a name it does not know, so a mistyped
            // setting leaves faces as the game has them rather than failing.
            FaceChoice.Default = Faces.Find(_defaultFace.Value);
            FaceRow.Enabled = _enabled.Value;
            // All four widths go over together in a fresh ArmShape each time, whichever one
            // setting changed.
            BodyMeshSwap.Set(_enabled.Value,
                new ArmShape { UpperArm = _upperArm.Value, Forearm = _forearm.Value, Hand = _hand.Value, Neck = _neck.Value },
                _softerPaint.Value);
        }
    }
}
