namespace FeminineFigure
{
    /// <summary>How much each part of a face is scaled, as ArmShape holds the body's widths.</summary>
    internal sealed class FaceShape
    {
        /// <summary>The name the player types and the save keeps.</summary>
        public required string Name { get; init; }

        /// <summary>Each part as a fraction of the game's face; 1 leaves it. Init-only: Faces shares them.</summary>
        public float Jaw { get; init; } = 1f;
        public float Chin { get; init; } = 1f;
        public float Cheeks { get; init; } = 1f;
        public float Nose { get; init; } = 1f;

        /// <summary>A part counts as untouched by ArmShape's own tolerance.</summary>
        public bool IsVanilla => ArmShape.Same(Jaw) && ArmShape.Same(Chin) && ArmShape.Same(Cheeks) && ArmShape.Same(Nose);
    }
}
