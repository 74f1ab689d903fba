/*
 * Plays whole games through the host. Each test starts a new game through TestHost and sets up a
 * chess table through menu commands. It then ticks the host until a condition holds, or until a
 * tick limit, and checks the game, the pawns' jobs, thoughts, hediffs and skills, the saved
 * settings file and log lines. The AI opponent is covered with the engine running, stopped and
 * switched off, and a direct local search is covered too. Several tests start games until player1
 * gets white, so that the moves they make are white's.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RimChess.Chess;
using RimChessStart;
using RimWorld;
using Verse;
using Xunit;

namespace RimChess.Tests
{
    [Collection("host")]
    public class JobTests
    {
        [Fact]
        public void GameAgainstAIGetsEngineMoves()
        {
            var host = TestHost.NewGame();
            RimChessMod.Settings.enableAPIIntegration = true;
            Host.StartEngine();
            RimChessMod.Settings.allowAIBlunders = false;
            TestHost.SetUpGame(host, "Alice", 2, null);
            var game = host.Table.CurrentGame;
            Assert.NotNull(game);
            // If player1 is black, this waits for the AI's first move; the count of 0 for white
            // always passes. Either way it waits until player1 may move.
            Assert.True(host.TickUntil(() => game.moveHistory.Count(m => m.StartsWith("AI:")) >= (game.isPlayer1White ? 0 : 1) && game.CanPlayerMove(game.player1)));
            var board = game.board;
            // Scans the squares a1 to h8 (i % 8 is the file, i / 8 the rank) and takes the first
            // generated move found.
            var move = Enumerable.Range(0, 64).SelectMany(i => board.GetLegalMoves(new Vector2i(i % 8, i / 8))).First();
            Assert.True(game.MakeMove(move, game.player1));
            int before = game.moveHistory.Count;
            // Waits for any new history entry and then requires it to be the AI's reply.
            Assert.True(host.TickUntil(() => game.moveHistory.Count > before));
            Assert.StartsWith("AI:", game.moveHistory.Last());
        }

        [Fact]
        public void EngineStoppedAIMovesLocally()
        {
            var host = TestHost.NewGame();
            RimChessMod.Settings.enableAPIIntegration = true;
            TestHost.SetUpGame(host, "Alice", 2, null);
            var game = host.Table.CurrentGame;
            // Integration is on but the engine was never started and the URL points at a closed
            // port, so the request fails. If player1 is white, e2e4 is played first so the AI has
            // to move.
            if (game.isPlayer1White) game.MakeMove(new ChessMove(new Vector2i(4, 1), new Vector2i(4, 3)), game.player1);
            Assert.True(host.TickUntil(() => game.moveHistory.Any(m => m.StartsWith("AI:"))));
            Assert.Contains(Log.Lines, l => l.Contains("the local AI moves instead"));
        }

        [Fact]
        public void IntegrationOffAIAnswersEachMove()
        {
            var host = TestHost.NewGame();
            RimChessMod.Settings.enableAPIIntegration = false;
            TestHost.SetUpGame(host, "Alice", 2, null);
            var game = host.Table.CurrentGame;
            // Waits until player1 may move and no AI move is pending.
            Assert.True(host.TickUntil(() => game.CanPlayerMove(game.player1) && !game.waitingForAIMove));
            var move = Enumerable.Range(0, 64).SelectMany(i => game.board.GetLegalMoves(new Vector2i(i % 8, i / 8))).First();
            Assert.True(game.MakeMove(move, game.player1));
            Assert.True(host.TickUntil(() => game.moveHistory.Last().StartsWith("AI:") && game.CanPlayerMove(game.player1)));
        }

        private static (ChessMove move, string error) LocalMove(string fen)
        {
            var board = new ChessBoard();
            board.LoadFromFEN(fen);
            ChessMove move = null;
            string error = null;
            // Passing null and pumping MoveNext to the end runs the local search at once, with no
            // ticks. The callbacks store either the move or an error.
            var steps = ChessAPIHandler.GetBestMoveCoroutine(board, null, m => move = m, e => error = e);
            while (steps.MoveNext()) { }
            return (move, error);
        }

        [Fact]
        public void LocalAIPrefersMateThenBiggestCaptureAndReportsNoMove()
        {
            TestHost.NewGame();
            RimChessMod.Settings.enableAPIIntegration = false;
            // Ra8 mates, because f7, g7 and h7 block the king, and it is preferred over Nxh5
            // winning the queen.
            Assert.Equal("a1a8", LocalMove("6k1/5ppp/8/7q/5N2/8/8/R5K1 w - - 0 1").move.ToAlgebraic());
            // The black pawn on a2 blocks the rook's file, so no mate exists and the queen capture
            // Nxh5 is chosen.
            Assert.Equal("f4h5", LocalMove("6k1/8/8/7q/5N2/8/p7/R5K1 w - - 0 1").move.ToAlgebraic());
            // Black to move is stalemated by the f7 queen and the g6 king, so no move comes back
            // and an error is reported.
            var none = LocalMove("7k/5Q2/6K1/8/8/8/8/8 b - - 0 1");
            Assert.Null(none.move);
            Assert.NotNull(none.error);
        }

        [Fact]
        public void GameWithColonistGivesJobsAndSeatsBoth()
        {
            var host = TestHost.NewGame();
            TestHost.SetUpGame(host, "Alice", 3, "Bob");
            // Allows up to 2000 ticks for both pawns to walk to their seats.
            Assert.True(host.TickUntil(() => host.Table.IsPawnAtSpot(host.PawnNamed("Alice")) && host.Table.IsPawnAtSpot(host.PawnNamed("Bob")), 2000));
            Assert.Equal("PlayChess", host.PawnNamed("Alice").jobs.curJob.def.defName);
            Assert.Equal("ChessPartner", host.PawnNamed("Bob").jobs.curJob.def.defName);
            Assert.Contains("Ranked", host.Run("inspect"));
            // A setup left waiting (saved with the settings window open) is cancelled after 7200 ticks.
            host = TestHost.NewGame();
            // These choices follow SetUpGame with mode option 3 and opponent option 3 (Bob), but
            // Start Game is never clicked, so the table is still waiting when saved.
            host.Run("menu Alice");
            host.Run("choose 1");
            host.Run("choose 3");
            host.Run("choose 3");
            host.Run("save");
            host.Run("load");
            Assert.True(host.Table.IsWaitingForPlayers);
            // 7300 ticks is past the 7200-tick limit.
            host.Run("tick 7300");
            Assert.False(host.Table.IsWaitingForPlayers);
        }

        /// <summary>Sets up a game against Bob, then player1 mates from a loaded position on player1's turn.</summary>
        private static ChessGameSession MateByPlayer1(Host host, int modeOption)
        {
            TestHost.SetUpGame(host, "Alice", modeOption, "Bob");
            var game = host.Table.CurrentGame;
            // Allows up to 3000 ticks for the pawns to sit down and for player1's turn to come.
            Assert.True(host.TickUntil(() => !game.isPaused && !game.waitingForAIMove && game.CanPlayerMove(game.player1), 3000));
            // Replaces the played position with a back-rank mate in one for player1's colour, with
            // player1 still to move.
            game.board.LoadFromFEN(game.isPlayer1White ? "6k1/5ppp/8/8/8/8/8/R5K1 w - - 0 1" : "r5k1/8/8/8/8/8/5PPP/6K1 b - - 0 1");
            // The rook goes from a1 to a8 for white (rank 0 to 7) or from a8 to a1 for black (rank
            // 7 to 0).
            int rank = game.isPlayer1White ? 0 : 7;
            Assert.True(game.MakeMove(new ChessMove(new Vector2i(0, rank), new Vector2i(0, 7 - rank)), game.player1));
            Assert.Equal(GameState.Checkmate, game.board.CurrentState);
            return game;
        }

        private static bool HasThought(Pawn pawn, string def) => pawn.needs.mood.thoughts.memories.Memories.Any(m => m.def.defName == def);

        [Fact]
        public void RankedColonistGameToCheckmateGivesThoughtsEloAndSkill()
        {
            var host = TestHost.NewGame();
            var game = MateByPlayer1(host, 3);
            Assert.True(HasThought(game.player1, "ChessRankedVictory"));
            Assert.True(HasThought(game.player2, "ChessRankedDefeat"));
            var elo = DefDatabase<HediffDef>.GetNamed("ChessELORating");
            // The ELO hediff's severity ends above 0.2 for the winner and below it for the loser.
            Assert.True(game.player1.health.hediffSet.GetFirstHediffOfDef(elo).Severity > 0.2f);
            Assert.True(game.player2.health.hediffSet.GetFirstHediffOfDef(elo).Severity < 0.2f);
            // The loser still earns at least 100 Social XP from the game.
            Assert.True(game.player2.skills.GetSkill(SkillDefOf.Social).XpTotalEarned >= 100);
        }

        [Fact]
        public void DeathMatchLoserIsStruckByLightning()
        {
            var host = TestHost.NewGame();
            // Death match mode is switched on before setup, and mode option 4 is chosen.
            RimChessMod.Settings.enableDeathMatchMode = true;
            var game = MateByPlayer1(host, 4);
            Assert.True(HasThought(game.player2, "ChessDeathMatchDefeat"));
            // The lightning letter comes only after some ticks. Carol, who is not playing, gets
            // the witness thought, and the log shows that a fire started.
            Assert.True(host.TickUntil(() => Find.LetterStack.LettersListForReading.Any(l => l.label == "Divine Chess Retribution")));
            Assert.True(HasThought(host.PawnNamed("Carol"), "WitnessedDeathMatchLightning"));
            Assert.Contains(Log.Lines, l => l.Contains("[fire] started"));
        }

        [Fact]
        public void ClockRunOutLosesOnTime()
        {
            Host host;
            do { host = TestHost.NewGame(); TestHost.SetUpGame(host, "Alice", 2, null); }
            while (!host.Table.CurrentGame.isPlayer1White);
            var game = host.Table.CurrentGame;
            Assert.True(host.TickUntil(() => !game.isPaused, 3000));
            game.player1TimeRemaining = 30;
            host.Run("tick 60");
            // Player1's 30 remaining units run out during the 60 ticks, and the loss on time shows
            // as the Resigned state.
            Assert.Equal(GameState.Resigned, game.currentState);
            Assert.True(HasThought(game.player1, "ChessDefeat"));
        }

        [Fact]
        public void BoardWindowMakesMoveAndRefusesIllegalPick()
        {
            Host host;
            do { host = TestHost.NewGame(); TestHost.SetUpGame(host, "Alice", 2, null); }
            while (!host.Table.CurrentGame.isPlayer1White);
            var game = host.Table.CurrentGame;
            // 200 ticks give the pawns time to sit, so the board window is open.
            host.Run("tick 200");
            Assert.NotNull(Find.WindowStack.WindowOfType<Window_Chess>());
            // On white's turn, picking e7 (a black pawn) is refused, while e2 followed by e4 moves
            // the pawn to (4,3).
            Assert.Contains("Illegal move", host.Run("click e7"));
            host.Run("click e2");
            host.Run("click e4");
            Assert.Equal(PieceType.Pawn, game.board.GetPiece(new Vector2i(4, 3))?.type);
        }

        [Fact]
        public void SettingsPageSavesValue()
        {
            var host = TestHost.NewGame();
            bool before = RimChessMod.Settings.enableDeathMatchMode;
            host.Run("settings");
            host.Run("click Enable Death Match Mode");
            host.Run("close Dialog_ModSettings");
            Assert.Equal(!before, RimChessMod.Settings.enableDeathMatchMode);
            var file = Directory.GetFiles(TestHost.Config, "Mod_*.xml").Single();
            // The setting is read from the saved Mod_*.xml in the test folder. An absent element
            // counts as "True".
            Assert.Equal((!before).ToString(), XDocument.Load(file).Root.Element("enableDeathMatchMode")?.Value ?? "True");
        }

        [Fact]
        public void SaveAndLoadKeepsPositionAndRunsClock()
        {
            Host host;
            do { host = TestHost.NewGame(); TestHost.SetUpGame(host, "Alice", 2, null); }
            while (!host.Table.CurrentGame.isPlayer1White);
            Assert.True(host.TickUntil(() => !host.Table.CurrentGame.isPaused, 3000));
            var game = host.Table.CurrentGame;
            // e2e4 is played, and the local AI answers before integration is switched on below.
            Assert.True(game.MakeMove(new ChessMove(new Vector2i(4, 1), new Vector2i(4, 3)), game.player1));
            Assert.True(host.TickUntil(() => game.CanPlayerMove(game.player1)));
            // Saved while the AI's request is still out: after loading, the AI is asked again.
            RimChessMod.Settings.enableAPIIntegration = true;
            // d2d4, so black's reply is still due when the game is saved.
            Assert.True(game.MakeMove(new ChessMove(new Vector2i(3, 1), new Vector2i(3, 3)), game.player1));
            var fen = game.board.ToFEN();
            host.Run("save");
            host.Run("load");
            game = host.Table.CurrentGame;
            Assert.Equal(fen, game.board.ToFEN());
            Assert.Same(host.PawnNamed("Alice"), game.player1);
            Assert.NotNull(host.Table.GetAssignedChair(game.player1));
            // After loading, the AI is asked again and answers within the wait, so white is to
            // move.
            host.Run("wait 2000");
            Assert.Equal(PieceColor.White, game.board.CurrentPlayer);
            // The menu offers to resume, and choosing it unpauses the game. The clock must then
            // fall over 600 ticks.
            Assert.Contains("Return to chess game", host.Run("menu Alice"));
            host.Run("choose 1");
            Assert.True(host.TickUntil(() => !game.isPaused, 3000));
            int left = game.player1TimeRemaining;
            host.Run("tick 600");
            Assert.True(game.player1TimeRemaining < left);
        }

        [Fact]
        public void EachDebugActionRuns()
        {
            var host = TestHost.NewGame();
            TestHost.SetUpGame(host, "Alice", 2, "Bob");
            foreach (var (method, attr) in Host.DebugActions())
            {
                // Every registered debug action is run with Alice as target, and none may print an
                // error. One of them sets her ELO to 2400.
                var output = host.Run($"debug {attr.name} @Alice");
                Assert.DoesNotContain("[error]", output);
            }
            Assert.Contains(Log.Lines, l => l.Contains("Set Alice ELO to 2400"));
        }

        [Fact]
        public void ShippedDefsHoldEveryNameTheCodeAsksFor()
        {
            TestHost.NewGame();
            var src = Path.Combine(Program.FindRoot(), "src");
            var names = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
                .SelectMany(f => System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(f), "(GetNamed\\(|thoughtDefName = )\"([A-Za-z]+)\"").Select(m => m.Groups[2].Value))
                .Distinct().ToList();
            // Guards against the pattern matching nothing, which would let the loop pass without
            // checking any name.
            Assert.Contains("ChessELORating", names);
            foreach (var name in names)
                Assert.True(DefDatabase<ThoughtDef>.GetNamedSilentFail(name) != null || DefDatabase<HediffDef>.GetNamedSilentFail(name) != null
                    || DefDatabase<JobDef>.GetNamedSilentFail(name) != null || DefDatabase<JoyKindDef>.GetNamedSilentFail(name) != null, name);
        }
    }
}
