using System.IO;
using Example;
using Xunit;

// The plug-in's patches and static state last for the process, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FeminineFigure.Tests
{
    /// <summary>The plug-in, loaded once per run as the loader loads it, with the settings file's defaults.</summary>
    internal static class Loaded
    {
        internal static readonly FeminineFigurePlugin Plugin = Load();

        private static FeminineFigurePlugin Load()
        {
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            return Host.Load();
        }

        /// <summary>A female character in a world on this peer, with no screen open, drawn once.</summary>
        internal static VisEquipment InWorld(string face = null, int model = 1)
        {
            _ = Plugin;
            var look = Host.MakeCharacter("Tester", model, 1);
            if (face != null) look.m_playerComponent.m_customData[FaceChoice.SaveKey] = face;
            Host.Play(look, null);
            look.UpdateBaseModel();
            return look;
        }
    }
}
