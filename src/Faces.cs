using System;

namespace FeminineFigure
{
    /// <summary>The faces a player can choose, the game's own first.</summary>
    internal static class Faces
    {
        /// <summary>The game's own face, untouched.</summary>
        internal static readonly FaceShape VanillaFace = new FaceShape { Name = "Vanilla" };

        // Vanilla first, so a player can step or type back to it; Step walks this order.
        private static readonly FaceShape[] All =
        {
            VanillaFace,
            new FaceShape { Name = "Soft", Jaw = 0.93f, Chin = 0.95f, Cheeks = 1.02f, Nose = 0.95f },
            new FaceShape { Name = "Heart", Jaw = 0.86f, Chin = 0.88f, Cheeks = 1.04f, Nose = 0.95f },
            new FaceShape { Name = "Oval", Jaw = 0.91f, Chin = 1.02f, Cheeks = 0.95f, Nose = 0.96f },
            new FaceShape { Name = "Delicate", Jaw = 0.9f, Chin = 0.9f, Cheeks = 0.94f, Nose = 0.86f },
        };

        /// <summary>The names in a fixed order, in a new array no caller can reorder.</summary>
        internal static string[] Names => Array.ConvertAll(All, face => face.Name);

        /// <summary>The face with this name in any case; its Name keeps its own spelling.</summary>
        internal static bool TryFind(string name, out FaceShape face)
        {
            face = Array.Find(All, shape => string.Equals(shape.Name, name, StringComparison.OrdinalIgnoreCase));
            return face != null;
        }

        /// <summary>The face with this name; the vanilla face for an unknown name or null.</summary>
        internal static FaceShape Find(string name) => TryFind(name, out var face) ? face : VanillaFace;
    }
}
