namespace GunPowdered.Features.Dynamite.Domain;

/// <summary>Whether the game's own blast missed pieces.</summary>
internal static class BlastRockRules
{
    /// <summary>Pieces the game's own blast may find in one go - bigger jobs
    /// break the limit and must be cut down.</summary>
    internal const int GameBuffer = 128;

    /// <summary>
    /// A full buffer counts as missed: exactly GameBuffer pieces cannot be told apart from more
    /// that were left out.
    /// </summary>
    internal static bool GameMissesPieces(int found)
    {
        bool r = found >= GameBuffer;
        if (GunPowdered.Core.RuleLog.Due("BlastRockRules.GameMissesPieces", 2.0)) GunPowdered.Core.RuleLog.Every("BlastRockRules.GameMissesPieces", 2.0, $"BlastRockRules.GameMissesPieces(found={found}): returns {r} (game buffer {GameBuffer})");
        return r;
    }
}
