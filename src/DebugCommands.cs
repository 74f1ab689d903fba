/*
 * Developer actions, registered through LudeonTK.DebugAction attributes under a "RimChess"
 * category, all limited to play on a map. Each action reads the colony's Building_ChessTable
 * buildings from the current map. Some only log what they find, and others end games, remove or
 * add the "ChessELORating" hediff, flip the session debug level, or blank board squares. Actions
 * that work on a board take the first table reporting an active game. On a board still in its
 * starting layout, ClearPiecesForCastling empties the squares castling needs, and
 * TestCastlingSetup can then list the castling moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimChess.Chess;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
namespace RimChess
{
    /// <summary>
    /// Debug commands for testing and troubleshooting chess functionality
    /// </summary>
    public static class DebugCommands
    {
        [LudeonTK.DebugAction("RimChess", "List all chess tables", actionType = LudeonTK.DebugActionType.Action, allowedGameStates = LudeonTK.AllowedGameStates.PlayingOnMap)]
        public static void ListChessTables()
        {
            // Only colonist-owned tables are listed, so tables of other factions on the map are
            // skipped.
            var tables = Find.CurrentMap.listerBuildings.AllBuildingsColonistOfClass<Building_ChessTable>();
            // Count() walks the sequence once, and the foreach below walks it again.
            Log.Message($"=== RimChess Debug: Found {tables.Count()} chess tables ===");
            foreach (var table in tables)
            {
                var availableChairs = GetAvailableChairs(table);
                var hasGame = table.HasActiveGame;
                // Access waitingForPlayers field via reflection since it's private
                var waitingField = table.GetType().GetField("waitingForPlayers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // If the private field cannot be found, the null-conditional gives null and the
                // value falls back to false, so the log prints False rather than failing.
                var waitingValue = waitingField?.GetValue(table) ?? false;
                Log.Message($"Chess Table at {table.Position}:");
                Log.Message($"  - Available chairs: {availableChairs.Count}");
                Log.Message($"  - Has active game: {hasGame}");
                Log.Message($"  - Waiting for players: {waitingValue}");
                // CurrentGame is checked on its own as well, so a table flagged active but holding
                // no game prints only the four summary lines.
                if (hasGame && table.CurrentGame != null)
                {
                    var game = table.CurrentGame;
                    Log.Message($"  - Game mode: {game.mode}");
                    Log.Message($"  - Player 1: {game.player1?.Name?.ToStringShort ?? "None"}");
                    // A null second player is shown as "AI", while a null first player is shown as
                    // "None".
                    Log.Message($"  - Player 2: {game.player2?.Name?.ToStringShort ?? "AI"}");
                    // A missing board is logged as InProgress, the same as a real game still in
                    // progress.
                    Log.Message($"  - Game state: {game.board?.CurrentState ?? GameState.InProgress}");
                }
            }
        }
        [LudeonTK.DebugAction("RimChess", "Force end all chess games", actionType = LudeonTK.DebugActionType.Action, allowedGameStates = LudeonTK.AllowedGameStates.PlayingOnMap)]
        public static void ForceEndAllGames()
        {
            var tables = Find.CurrentMap.listerBuildings.AllBuildingsColonistOfClass<Building_ChessTable>();
            int endedGames = 0;
            foreach (var table in tables)
            {
                // Only tables that report an active game are ended and counted, so idle tables
                // leave the total at zero.
                if (table.HasActiveGame)
                {
                    table.EndCurrentGame();
                    endedGames++;
                }
            }
            // The count goes both to the on-screen message feed and to the log.
            Messages.Message($"RimChess Debug: Ended {endedGames} chess games", MessageTypeDefOf.NeutralEvent);
            Log.Message($"RimChess Debug: Force ended {endedGames} chess games");
        }
        /// <summary>
        /// ToolMapForPawns makes the action a map tool, and the clicked pawn is passed in.
        /// </summary>
        [LudeonTK.DebugAction("RimChess", "Show pawn chess stats", actionType = LudeonTK.DebugActionType.ToolMapForPawns, allowedGameStates = LudeonTK.AllowedGameStates.PlayingOnMap)]
        public static void ShowPawnChessStats(Pawn pawn)
        {
            if (pawn == null)
            {
                Log.Error("RimChess Debug: No pawn selected");
                return;
            }
            var intellectualSkill = pawn.skills?.GetSkill(SkillDefOf.Intellectual);
            // GetNamed with true logs an error when the def is missing, and the null-conditionals
            // then leave eloHediff null.
            var eloHediff = pawn.health?.hediffSet?.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamed("ChessELORating", true));
            var aiDifficulty = ChessAPIHandler.GetAIDifficulty(pawn);
            var jobDef = pawn.jobs?.curJob?.def;
            var currentJob = jobDef?.defName ?? "None";
            Log.Message($"=== RimChess Debug: {pawn.Name?.ToStringShort ?? pawn.LabelShort} Chess Stats ===");
            // A pawn without skills reports level 0.
            Log.Message($"Intellectual Skill: {intellectualSkill?.Level ?? 0}/20");
            // Rating is severity × 1000, truncated, plus 1000: severity 0.2 gives 1200 and 1.4
            // gives 2400. A pawn without the hediff shows 1200.
            Log.Message($"Current ELO: {(eloHediff != null ? (int)(eloHediff.Severity * 1000f) + 1000 : 1200)}");
            Log.Message($"AI Difficulty: {aiDifficulty}");
            Log.Message($"Current Job: {currentJob}");
            Log.Message($"Can reach chess tables: {CanReachAnyChessTable(pawn)}");
            // A squared distance of at most 100 keeps tables within 10 cells, sorted nearest
            // first.
            var nearbyTables = Find.CurrentMap.listerBuildings.AllBuildingsColonistOfClass<Building_ChessTable>()
                .Where(t => pawn.Position.DistanceToSquared(t.Position) <= 100)
                .OrderBy(t => pawn.Position.DistanceToSquared(t.Position));
            // Count() runs the whole filtered query, and Take(3) below runs it again to print the
            // closest three.
            Log.Message($"Nearby chess tables: {nearbyTables.Count()}");
            foreach (var table in nearbyTables.Take(3))
            {
                // The square root turns the squared distance back into cells; for example, a
                // squared distance of 50 prints 7.1.
                var distance = Mathf.Sqrt(pawn.Position.DistanceToSquared(table.Position));
                Log.Message($"  - Table at {table.Position}, distance: {distance:F1}");
            }
        }
        [LudeonTK.DebugAction("RimChess", "Test AI move", actionType = LudeonTK.DebugActionType.Action, allowedGameStates = LudeonTK.AllowedGameStates.PlayingOnMap)]
        public static void TestAIMove()
        {
            var tables = Find.CurrentMap.listerBuildings.AllBuildingsColonistOfClass<Building_ChessTable>();
            // Only the first active table in enumeration order is inspected, even when several
            // games run at once.
            var activeTable = tables.FirstOrDefault(t => t.HasActiveGame);
            if (activeTable?.CurrentGame == null)
            {
                Messages.Message("RimChess Debug: No active chess game found", MessageTypeDefOf.RejectInput);
                return;
            }
            var game = activeTable.CurrentGame;
            Log.Message($"=== RimChess Debug: Testing AI Move ===");
            // GetCurrentPlayer returning null is shown as "AI".
            Log.Message($"Current player: {game.GetCurrentPlayer()?.Name?.ToStringShort ?? "AI"}");
            Log.Message($"Board FEN: {game.board.ToFEN()}");
            Log.Message($"Game state: {game.board.CurrentState}");
            if (game.IsAIGame)
            {
                Log.Message("Requesting AI move...");
            }
            else
            {
                Log.Message("Not an AI game or no AI player available");
            }
        }
        [LudeonTK.DebugAction("RimChess", "Clear chess ELO for all pawns", actionType = LudeonTK.DebugActionType.Action, allowedGameStates = LudeonTK.AllowedGameStates.PlayingOnMap)]
        public static void ClearAllELO()
        {
            // Only free colonists spawned on the current map are visited, so pawns away from the
            // map keep their ratings.
            var pawns = Find.CurrentMap.mapPawns.FreeColonistsSpawned;
            int clearedCount = 0;
            foreach (var pawn in pawns)
            {
                var eloHediff = pawn.health?.hediffSet?.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamed("ChessELORating", true));
                // Only pawns that actually carry the hediff are counted.
                if (eloHediff != null)
                {
                    pawn.health.RemoveHediff(eloHediff);
                    clearedCount++;
                }
            }
            Messages.Message($"RimChess Debug: Cleared ELO ratings for {clearedCount} pawns", MessageTypeDefOf.NeutralEvent);
            Log.Message($"RimChess Debug: Cleared ELO ratings for {clearedCount} pawns");
        }
        [LudeonTK.DebugAction("RimChess", "Set pawn ELO to master level", actionType = LudeonTK.DebugActionType.ToolMapForPawns, allowedGameStates = LudeonTK.AllowedGameStates.PlayingOnMap)]
        public static void SetPawnELOMaster(Pawn pawn)
        {
            if (pawn == null)
            {
                Log.Error("RimChess Debug: No pawn selected");
                return;
            }
            var existingHediff = pawn.health?.hediffSet?.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamed("ChessELORating", true));
            if (existingHediff != null)
            {
                pawn.health.RemoveHediff(existingHediff);
            }
            var eloHediffDef = DefDatabase<HediffDef>.GetNamed("ChessELORating", true);
            if (eloHediffDef != null)
            {
                var hediff = HediffMaker.MakeHediff(eloHediffDef, pawn);
                hediff.Severity = 1.4f; // 2400 ELO master level
                pawn.health.AddHediff(hediff);
                Messages.Message($"RimChess Debug: Set {pawn.Name.ToStringShort} ELO to 2400 (Master)", 
                    new TargetInfo(pawn), MessageTypeDefOf.PositiveEvent);
                Log.Message($"RimChess Debug: Set {pawn.Name.ToStringShort} ELO to 2400");
            }
        }
        [LudeonTK.DebugAction("RimChess", "Toggle debugging for this session", actionType = LudeonTK.DebugActionType.Action, allowedGameStates = LudeonTK.AllowedGameStates.PlayingOnMap)]
        public static void ToggleDebugging()
        {
            var currentLevel = RimChessMod.Settings.debugLevel;
            // None switches to Basic, and any other level switches to None, so a
            // higher level is not restored by toggling twice.
            var newLevel = currentLevel == DebugLevel.None ? DebugLevel.Basic : DebugLevel.None;
            
            // The value is only assigned here; nothing in this method writes the settings out.
            RimChessMod.Settings.debugLevel = newLevel;
            
            Messages.Message($"RimChess Debug: Debugging {(newLevel != DebugLevel.None ? "ENABLED" : "DISABLED")}", 
                MessageTypeDefOf.NeutralEvent);
            Log.Message($"RimChess Debug: Debugging toggled to {newLevel}");
        }
        [LudeonTK.DebugAction("RimChess", "Test castling setup", actionType = LudeonTK.DebugActionType.Action, allowedGameStates = LudeonTK.AllowedGameStates.PlayingOnMap)]
        public static void TestCastlingSetup()
        {
            var tables = Find.CurrentMap.listerBuildings.AllBuildingsColonistOfClass<Building_ChessTable>();
            var activeTable = tables.FirstOrDefault(t => t.HasActiveGame);
            
            if (activeTable?.CurrentGame == null)
            {
                Messages.Message("No active chess game found!", MessageTypeDefOf.RejectInput);
                return;
            }
            
            var board = activeTable.CurrentGame.board;
            Log.Message("=== CASTLING DEBUG INFORMATION ===");
            // The board prints its own layout before the check and castling details follow.
            board.DebugPrintBoard();
            
            Log.Message($"Current player: {board.CurrentPlayer}");
            Log.Message($"White king in check: {board.IsInCheck(PieceColor.White)}");
            Log.Message($"Black king in check: {board.IsInCheck(PieceColor.Black)}");
            
            // Test legal moves for both kings
            var whiteKingPos = new Vector2i(4, 0);
            var blackKingPos = new Vector2i(4, 7);
            
            var whiteMoves = board.GetLegalMoves(whiteKingPos);
            var blackMoves = board.GetLegalMoves(blackKingPos);
            
            // Only moves flagged isCastling are kept, so ordinary king steps are left out.
            var whiteCastlingMoves = whiteMoves.Where(m => m.isCastling).ToList();
            var blackCastlingMoves = blackMoves.Where(m => m.isCastling).ToList();
            
            Log.Message($"White king legal castling moves: {whiteCastlingMoves.Count}");
            foreach (var move in whiteCastlingMoves)
            {
                // A destination on file 6 (g) is labelled kingside, and any other destination
                // queenside.
                Log.Message($"  - {move.from} to {move.to} ({(move.to.x == 6 ? "Kingside" : "Queenside")})");
            }
            
            Log.Message($"Black king legal castling moves: {blackCastlingMoves.Count}");
            foreach (var move in blackCastlingMoves)
            {
                Log.Message($"  - {move.from} to {move.to} ({(move.to.x == 6 ? "Kingside" : "Queenside")})");
            }
            
            Log.Message("=== END CASTLING DEBUG ===");
        }
        [LudeonTK.DebugAction("RimChess", "Clear pieces for castling test", actionType = LudeonTK.DebugActionType.Action, allowedGameStates = LudeonTK.AllowedGameStates.PlayingOnMap)]
        public static void ClearPiecesForCastling()
        {
            var tables = Find.CurrentMap.listerBuildings.AllBuildingsColonistOfClass<Building_ChessTable>();
            var activeTable = tables.FirstOrDefault(t => t.HasActiveGame);
            
            if (activeTable?.CurrentGame == null)
            {
                Messages.Message("No active chess game found!", MessageTypeDefOf.RejectInput);
                return;
            }
            
            // The squares are changed directly on the live board of the first active game, not
            // played as moves.
            var board = activeTable.CurrentGame.board;
            
            // Clear pieces between kings and rooks for castling test
            board.SetPiece(new Vector2i(1, 0), null); // White b1
            board.SetPiece(new Vector2i(2, 0), null); // White c1  
            board.SetPiece(new Vector2i(3, 0), null); // White d1
            board.SetPiece(new Vector2i(5, 0), null); // White f1
            board.SetPiece(new Vector2i(6, 0), null); // White g1
            
            board.SetPiece(new Vector2i(1, 7), null); // Black b8
            board.SetPiece(new Vector2i(2, 7), null); // Black c8
            board.SetPiece(new Vector2i(3, 7), null); // Black d8
            board.SetPiece(new Vector2i(5, 7), null); // Black f8
            board.SetPiece(new Vector2i(6, 7), null); // Black g8
            
            Messages.Message("Cleared pieces between kings and rooks for castling test!", MessageTypeDefOf.PositiveEvent);
            Log.Message("RimChess: Cleared pieces for castling test");
        }
        
        // Helper methods
        private static List<Building> GetAvailableChairs(Building_ChessTable table)
        {
            var chairs = new List<Building>();
            
            // The eight cells around the table's Position are checked. The centre cell is skipped,
            // and the InBounds check stops a table at the map edge from looking off the map.
            for (int x = -1; x <= 1; x++)
            {
                for (int z = -1; z <= 1; z++)
                {
                    if (x == 0 && z == 0) continue;
                    
                    var pos = table.Position + new IntVec3(x, 0, z);
                    if (pos.InBounds(table.Map))
                    {
                        // Only the first building in each cell is tested, and a sittable building
                        // counts whether or not someone is sitting on it.
                        var building = pos.GetFirstBuilding(table.Map);
                        if (building?.def.building?.isSittable == true)
                        {
                            chairs.Add(building);
                        }
                    }
                }
            }
            
            return chairs;
        }
        
        /// <summary>
        /// Returns true when the pawn can path to touch at least one colony chess table, with the
        /// danger along the route capped at Danger.Some.
        /// </summary>
        private static bool CanReachAnyChessTable(Pawn pawn)
        {
            var tables = Find.CurrentMap.listerBuildings.AllBuildingsColonistOfClass<Building_ChessTable>();
            return tables.Any(t => pawn.CanReach(t, PathEndMode.Touch, Danger.Some));
        }
    }
}
