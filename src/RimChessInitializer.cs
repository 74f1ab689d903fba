/*
 * Runs once at startup through StaticConstructorOnStartup and applies every Harmony patch in this
 * assembly under a single Harmony id.
 */
using HarmonyLib;
using Verse;

namespace RimChess
{
    [StaticConstructorOnStartup]
    public static class RimChessInitializer
    {
        static RimChessInitializer()
        {
            Log.Message("RimChess: Initializing Chess Master mod...");
            new Harmony("rimchess.chessmaster").PatchAll();
            Log.Message("RimChess: Chess Master mod loaded successfully!");
        }
    }
}
