/*
 * Runs one chess match between player1 and either a second colonist or an engine-driven opponent,
 * and keeps the clocks, pause state, move history and counters around a ChessBoard that owns the
 * position. Player input enters through MakeMove, which charges the clock, applies the move to the
 * board and then either ends the game or starts an AI coroutine whose callbacks apply the reply.
 * The waitingForAIMove flag is the shared lock between these paths: it blocks player moves and
 * duplicate AI requests until a callback clears it. Once the board reports an end state, or a
 * clock runs out, ApplyGameEndEffects gives out thoughts, joy and skill XP, bonds or punishes the
 * players by mode, and updates ranked ratings. ExposeData saves and restores the session fields
 * through Scribe.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RimWorld;
using Verse;
using Verse.Sound;

namespace RimChess.Chess
{
    /// <summary>
    /// Saved with the game through IExposable; the ChessBoard instance is the source of truth for
    /// the position, turn and game state.
    /// </summary>
    public class ChessGameSession : IExposable
    {
        public Pawn player1;      // Always the human player
        public Pawn player2;      // The opponent (human or null for AI)
        public ChessBoard board;
        public GameMode mode;
        public Building_ChessTable table;
        public bool isPlayer1White; // Determines who plays white
        /// <summary>
        /// Tick at which the session was constructed, taken from the game tick counter rather than
        /// real time.
        /// </summary>
        public int startTick;
        /// <summary>
        /// Starting point of the current clock charge: UpdateTimeControl subtracts it from the
        /// current tick, and it is reset after every applied player or AI move.
        /// </summary>
        public int lastMoveTick;
        /// <summary>
        /// Set while an AI move coroutine is in flight; CanPlayerMove refuses input and StartAIMove
        /// ignores new requests until OnAIMoveReceived or OnAIError clears it.
        /// </summary>
        public bool waitingForAIMove;
        /// <summary>
        /// A new GUID string; DebugLog prints its first four characters to tell concurrent sessions
        /// apart in the log.
        /// </summary>
        public string gameId;

        // Game state proxy - delegates to ChessBoard
        public GameState currentState
        {
            // Reads and writes go straight through to the board, so there is no separate session
            // state to keep in sync.
            get { return board.currentState; }
            set { board.currentState = value; }
        }

        // Timer fields
        public int timeControlMinutes;
        /// <summary>
        /// Counts down in game ticks at 60 per second, so 30 minutes is 30 × 60 × 60 = 108000
        /// ticks.
        /// </summary>
        public int player1TimeRemaining; // in ticks
        public int player2TimeRemaining; // in ticks
        /// <summary>
        /// Stored in seconds and converted to ticks with × 60 each time it is added after a move.
        /// </summary>
        public int incrementSeconds;
        
        // Pausing fields
        public bool isPaused;
        /// <summary>
        /// Set when a pause begins and not cleared on resume; if both players are away it records
        /// player1.
        /// </summary>
        public Pawn pawnWhoLeft;
        public int lastTickPawnLeft;
        
        // ELO fields
        public int player1StartingELO;
        /// <summary>
        /// Filled only for Ranked games at construction; for an AI opponent this holds aiDifficulty
        /// instead of a stored rating.
        /// </summary>
        public int player2StartingELO;
        
        // AI fields
        public int aiDifficulty;
        /// <summary>
        /// Label chosen from aiDifficulty by DetermineAIPersonality; it is used in log text here.
        /// </summary>
        public string aiPersonality;
        
        // Game statistics
        public int totalMoves;
        /// <summary>
        /// Entries look like "P1:e4", with P1 for player1, P2 for a second colonist and AI for the
        /// engine opponent.
        /// </summary>
        public List<string> moveHistory;

        // Debug logging helper
        private void DebugLog(string message)
        {
            // Null settings count as debugging off, so nothing is written before the mod settings
            // exist.
            if (RimChessMod.Settings?.enableDebugging ?? false)
                Log.Message($"RimChess [Game-{gameId.Substring(0, 4)}]: {message}");
        }

        /// <summary>
        /// Used when a saved game is loaded: it builds a fresh board and defaults, and ExposeData
        /// then overwrites the saved fields. It reads Find.TickManager, so it needs a running game.
        /// </summary>
        public ChessGameSession()
        {
            // Parameterless constructor for Scribe loading
            board = new ChessBoard();
            // Replaced by the saved id when ExposeData runs during loading.
            gameId = System.Guid.NewGuid().ToString();
            timeControlMinutes = RimChessMod.Settings?.defaultTimeControlMinutes ?? 30;
            incrementSeconds = 0;
            startTick = Find.TickManager.TicksGame;
            lastMoveTick = startTick;
            moveHistory = new List<string>();
            totalMoves = 0;
        }

        /// <summary>
        /// Sets up a new match and, when the board starts in progress, picks colours, fills both
        /// clocks, stores ranked ratings and starts the AI at once if player1 is black. Any
        /// exception is logged and leaves a fresh board in place so later AI calls have a board to
        /// read.
        /// </summary>
        public ChessGameSession(Pawn p1, Pawn p2, Building_ChessTable chessTable, GameMode gameMode)
        {
            try
            {
                player1 = p1;
                player2 = p2;
                table = chessTable;
                mode = gameMode;
                board = new ChessBoard();
                gameId = System.Guid.NewGuid().ToString(); // Generate unique game ID
                timeControlMinutes = RimChessMod.Settings?.defaultTimeControlMinutes ?? 30;
                incrementSeconds = 0;
                startTick = Find.TickManager.TicksGame;
                lastMoveTick = startTick;
                moveHistory = new List<string>();
                totalMoves = 0;

                // Calculate AI difficulty and personality (for single or dual player games)
                aiDifficulty = player2 != null ? ChessAPIHandler.GetAIDifficulty(player2) : ChessAPIHandler.GetAIDifficulty(p1);
                aiPersonality = DetermineAIPersonality(aiDifficulty);
                // Only used for the debug line below.
                var opponentName = player2 != null ? $"{player2.Name.ToStringShort} (AI-controlled)" : "AI";
                DebugLog($"Created new game session with opponent: {opponentName}, difficulty {aiDifficulty} ({aiPersonality})");

                // Check that the board is ready
                if (board?.CurrentState == GameState.InProgress)
                {
                    // Randomly determine who plays white every time - gives players fair chance
                    isPlayer1White = Rand.Bool;

                    // Initialize timers
                    int timeInTicks = timeControlMinutes * 60 * 60; // Convert minutes to ticks
                    // Both clocks start from the same budget; with timeControlMinutes of 0 they
                    // start at 0, and UpdateTimeControl then skips all clock handling.
                    player1TimeRemaining = timeInTicks;
                    player2TimeRemaining = timeInTicks;

                    // Store starting ELOs
                    if (mode == GameMode.Ranked)
                    {
                        player1StartingELO = GetPlayerELO(player1);
                        // An engine opponent has no rating hediff, so its difficulty number stands
                        // in as its rating.
                        player2StartingELO = player2 != null ? GetPlayerELO(player2) : aiDifficulty;
                    }

                    DebugLog($"Game initialized successfully. Player1 is {(isPlayer1White ? "White" : "Black")}");

                    // If player1 plays black, start AI move immediately
                    if (!isPlayer1White)
                    {
                        DebugLog("AI/AI-controlled player plays white, starting AI move");
                        // With player1 on black the opponent has the first move, so the AI
                        // coroutine is started before any player input arrives.
                        StartAIMove();
                    }
                }
                else
                {
                    // On this path colours, clocks and ratings keep their default values.
                    Log.Error("RimChess: ChessBoard failed to initialize properly");
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error creating ChessGameSession: {ex}");
                // Create a basic board to prevent AI calls from dereferencing null
                board = new ChessBoard();
                return;
            }
        }

        /// <summary>
        /// Maps a difficulty number onto five bands with upper bounds checked in order: 1450 is not
        /// below 800 or 1200 but is below 1600, so it is "Intermediate"; 2000 and above is
        /// "Master".
        /// </summary>
        private string DetermineAIPersonality(int difficulty)
        {
            if (difficulty < 800) return "Beginner";
            if (difficulty < 1200) return "Casual"; 
            if (difficulty < 1600) return "Intermediate";
            if (difficulty < 2000) return "Advanced";
            return "Master";
        }

        /// <summary>
        /// Returns player1 when the side to move is player1's colour and null otherwise, including
        /// when a second colonist is on move; CanPlayerMove, GetWaitingPlayer and IsAITurn rely on
        /// this.
        /// </summary>
        public Pawn GetCurrentPlayer()
        {
            if (board.CurrentPlayer == PieceColor.White)
            {
                // The opponent's turn always reads as null here.
                return isPlayer1White ? player1 : null;
            }
            else
            {
                return isPlayer1White ? null : player1;
            }
        }

        /// <summary>
        /// Unlike GetCurrentPlayer, this returns the real opponent pawn on the opponent's turn, and
        /// null only when the opponent is the engine.
        /// </summary>
        public Pawn GetCurrentPlayerActual()
        {
            if (board.CurrentPlayer == PieceColor.White)
            {
                return isPlayer1White ? player1 : player2;
            }
            else
            {
                return isPlayer1White ? player2 : player1;
            }
        }

        /// <summary>
        /// When GetCurrentPlayer returns null on the opponent's turn, the result is player1.
        /// </summary>
        public Pawn GetWaitingPlayer()
        {
            return GetCurrentPlayer() == player1 ? player2 : player1;
        }

        /// <summary>
        /// Compares by reference against both player fields; a pawn that is neither gets false.
        /// </summary>
        public bool IsPlayerWhite(Pawn pawn)
        {
            if (pawn == player1) return isPlayer1White;
            // In an engine game player2 is null, so passing null matches here and returns the
            // engine's colour.
            if (pawn == player2) return !isPlayer1White;
            return false; // AI
        }

        /// <summary>
        /// A session with no second colonist is treated as a game against the engine.
        /// </summary>
        public bool IsAIGame => player2 == null;

        /// <summary>
        /// True on the second colonist's colour, or in an engine game when the side to move is not
        /// player1's.
        /// </summary>
        public bool IsAITurn()
        {
            var currentPlayerActual = GetCurrentPlayerActual();
            return (currentPlayerActual == player2 && player2 != null) || 
                   (player2 == null && GetCurrentPlayer() == null); // AI when player2 is null
        }

        /// <summary>
        /// A move is allowed only while unpaused, while the board is in progress or in check, while
        /// no AI move is pending, and only for the pawn GetCurrentPlayer returns for the side to
        /// move.
        /// </summary>
        public virtual bool CanPlayerMove(Pawn pawn)
        {
            if (isPaused) return false;
            // Check still counts as a live game; any other state blocks input.
            var inGame = board.CurrentState == GameState.InProgress || board.CurrentState == GameState.Check;
            return GetCurrentPlayer() == pawn && inGame && !waitingForAIMove;
        }
        
        /// <summary>
        /// Pauses the match when either player is away from their spot at the table and resumes
        /// when both are back. Finished games are always left unpaused.
        /// </summary>
        public void UpdatePausedState()
        {
            // Clears the pause first, so a game that ended while someone was away does not stay
            // paused.
            if (board.IsGameEnded())
            {
                isPaused = false;
                return;
            }

            bool p1AtTable = table.IsPawnAtSpot(player1);
            // With no second colonist, only player1's presence decides the pause.
            bool p2AtTable = player2 == null || table.IsPawnAtSpot(player2);

            // The flag and the log entry change only on a transition, so repeated calls while
            // already paused keep the first pawnWhoLeft and lastTickPawnLeft.
            bool shouldBePaused = !p1AtTable || !p2AtTable;

            if (shouldBePaused && !isPaused)
            {
                isPaused = true;
                // If both players left, player1 is recorded.
                pawnWhoLeft = !p1AtTable ? player1 : player2;
                lastTickPawnLeft = Find.TickManager.TicksGame;
                DebugLog($"Game paused. Waiting for {pawnWhoLeft?.Name.ToStringShort ?? "a player"} to return.");
            }
            else if (!shouldBePaused && isPaused)
            {
                // pawnWhoLeft and lastTickPawnLeft keep their last values after the resume.
                isPaused = false;
                DebugLog("Both players are back. Game resumed.");
            }
        }

        /// <summary>
        /// Player-side move entry. It rejects any pawn other than player1, charges player1's clock,
        /// lets the board validate and apply the move, records it, and then either ends the game or
        /// hands the turn to the AI. Returns the board's verdict.
        /// </summary>
        public virtual bool MakeMove(ChessMove move, Pawn movingPawn)
        {
            // The reference check runs before CanPlayerMove, so a second colonist can never move
            // through this method; its moves come from the AI path.
            if (movingPawn != player1 || !CanPlayerMove(movingPawn))
            {
                DebugLog($"Cannot make move: player is {movingPawn?.Name}, can move: {CanPlayerMove(movingPawn)}");
                return false;
            }

            // The clock is charged below before the board checks the move, so the elapsed time is
            // deducted whether or not the move is accepted.
            DebugLog($"Player making move: {move.from} to {move.to}");

            // Update timer for the moving player first
            UpdateTimeControl(movingPawn);

            // Only an applied move updates lastMoveTick and the counters; a rejected move leaves
            // them unchanged.
            bool success = board.MakeMove(move);
            if (success)
            {
                // Starts the opponent's clock interval from this tick.
                lastMoveTick = Find.TickManager.TicksGame;
                totalMoves++;
                
                try
                {
                    // Record move in the player's colored history format
                    string algebraicMove = move.ToAlgebraic();
                    // A missing algebraic string falls back to the two squares joined, as in
                    // "e2e4".
                    if (string.IsNullOrEmpty(algebraicMove))
                    {
                        algebraicMove = $"{move.from}{move.to}";
                        DebugLog($"Warning: Empty algebraic notation for player move, using basic notation: {algebraicMove}");
                    }
                    // The P1 prefix marks player1's moves in the history list.
                    moveHistory.Add($"P1:{algebraicMove}");
                    DebugLog($"Player move recorded in history: P1:{algebraicMove} (Total moves: {moveHistory.Count})");
                }
                catch (Exception ex)
                {
                    Log.Error($"RimChess: Error recording player move in history: {ex}");
                    // Add a basic move entry so history isn't empty
                    var basicMove = $"P1:{move.from}-{move.to}";
                    // The fallback uses a dash between the squares, which makes these entries
                    // distinct from the normal fallback.
                    moveHistory.Add(basicMove);
                    DebugLog($"Fallback move recorded: {basicMove}");
                }
                
                DebugLog($"Move successful: Total moves: {totalMoves}");

                // Check if game ended after player move
                if (board.IsGameEnded())
                {
                    DebugLog($"Game ended with state: {board.CurrentState}");
                    // Ending here means no AI move is started for the finished game.
                    OnGameEnd();
                }
                else
                {
                    DebugLog("Starting AI move after player move");
                    // StartAIMove returns at once if an AI move is already pending.
                    StartAIMove();
                }
            }
            else
            {
                DebugLog("Move failed validation");
            }

            return success;
        }

        /// <summary>
        /// Charges the moving player's clock with the ticks since lastMoveTick, floors it at zero
        /// and then adds the increment. A player whose clock is at zero or below afterwards loses
        /// on time. Example: 36000 ticks left, 1200 ticks elapsed, 5 second increment gives 36000 −
        /// 1200 + 300 = 35100.
        /// </summary>
        private void UpdateTimeControl(Pawn movingPawn)
        {
            // A time control of 0 minutes disables the clocks entirely, including the timeout
            // check.
            if (timeControlMinutes == 0) return; // No time control

            // Uses game ticks, so time spent with the game paused or at higher speed follows the
            // game clock, not the wall clock.
            int timeSpent = Find.TickManager.TicksGame - lastMoveTick;
            
            if (movingPawn == player1)
            {
                // The floor at zero comes before the increment, so any non-zero increment leaves
                // the clock above zero here.
                player1TimeRemaining = Math.Max(0, player1TimeRemaining - timeSpent);
                // 60 ticks per second turns the seconds increment into ticks.
                player1TimeRemaining += incrementSeconds * 60; // Add increment
                // Integer division truncates, so 35100 ticks logs as 9 minutes.
                DebugLog($"Player1 time remaining: {player1TimeRemaining / 60 / 60} minutes");
            }
            else if (movingPawn == player2)
            {
                player2TimeRemaining = Math.Max(0, player2TimeRemaining - timeSpent);
                player2TimeRemaining += incrementSeconds * 60; // Add increment
                DebugLog($"Player2 time remaining: {player2TimeRemaining / 60 / 60} minutes");
            }

            // Check for timeout
            if (player1TimeRemaining <= 0)
            {
                // player1 is checked first; a timeout for player2 is only considered when a second
                // colonist exists.
                DebugLog("Player1 lost on time!");
                OnTimeOut(player1);
            }
            else if (player2TimeRemaining <= 0 && player2 != null)
            {
                DebugLog("Player2 lost on time!");
                OnTimeOut(player2);
            }
        }

        /// <summary>
        /// Ends the game by time forfeit: the other player wins and effects are applied before the
        /// board state is set to Resigned. In an engine game where player1 timed out, the winner is
        /// null.
        /// </summary>
        private void OnTimeOut(Pawn timedOutPlayer)
        {
            Log.Message($"RimChess: {timedOutPlayer.Name} lost on time!");
            // A timed-out player2 makes player1 the winner, and a timed-out player1 makes player2
            // (possibly null) the winner.
            Pawn winner = (timedOutPlayer == player1) ? player2 : player1;
            ApplyGameEndEffects(winner, timedOutPlayer, "time forfeit");
            // Resigned is the state written for a time loss; it is set after ApplyGameEndEffects.
            board.currentState = GameState.Resigned;
        }

        /// <summary>
        /// Requests an opponent move by running ChessAPIHandler's coroutine on the chess manager
        /// component. It sets waitingForAIMove first, and clears it on every early exit and on a
        /// failure to start, so a failed request does not lock the session.
        /// </summary>
        protected virtual void StartAIMove()
        {
            // Guards against a second coroutine for the same turn, for example if MakeMove and the
            // constructor both ask.
            if (waitingForAIMove)
            {
                DebugLog("Already waiting for AI move, ignoring duplicate request");
                return;
            }
            
            // Double-check if we have the GameComponent_ChessManager instance
            var chessManager = GameComponent_ChessManager.Instance;
            // The manager hosts the coroutine; without it no AI move can run, so the flag stays
            // cleared.
            if (chessManager == null)
            {
                Log.Error("RimChess: GameComponent_ChessManager.Instance is null! Cannot start AI move.");
                waitingForAIMove = false;
                return;
            }

            // Set before the coroutine starts so that a callback completing quickly still sees a
            // consistent flag.
            waitingForAIMove = true;
            
            // Determine which player's skill should be used for AI difficulty
            Pawn aiSkillPawn = player2 ?? player1; // Use actual opponent's skill, or player1 for AI
            
            // Safety check: Ensure we have a valid pawn to base AI difficulty on
            if (aiSkillPawn == null)
            {
                Log.Error("RimChess: No valid pawn found for AI difficulty calculation");
                waitingForAIMove = false;
                return;
            }
            
            // Recomputed from the pawn's current skill at each move; here it only feeds the log
            // lines, while the coroutine receives the pawn itself.
            int currentAiDifficulty = ChessAPIHandler.GetAIDifficulty(aiSkillPawn);
            
            DebugLog($"Starting AI move calculation using {aiSkillPawn.Name}'s current intelligence");
            DebugLog($"Current intelligence level: {aiSkillPawn.skills?.GetSkill(SkillDefOf.Intellectual)?.Level ?? 0}");
            DebugLog($"Calculated AI difficulty: {currentAiDifficulty} ELO");
            DebugLog($"AI depth will be: {ChessAPIHandler.GetDepthFromDifficulty(currentAiDifficulty)}");
            DebugLog($"AI thinking time will be: {ChessAPIHandler.GetThinkingTimeFromDifficulty(currentAiDifficulty)} seconds");
            
            // Use the Unity Main Thread dispatcher to run the coroutine
            try 
            {
                // The board is passed by reference, so the coroutine reads the live position; the
                // two callbacks return the result to this session.
                chessManager.StartCoroutine(ChessAPIHandler.GetBestMoveCoroutine(board, aiSkillPawn, OnAIMoveReceived, OnAIError));
            }
            catch (System.Exception ex)
            {
                Log.Error($"RimChess: Failed to start AI move coroutine: {ex}");
                waitingForAIMove = false;
            }
        }

        /// <summary>
        /// Success callback from the AI coroutine. It clears the pending flag first so that a null,
        /// invalid or failed move leaves the session able to request again, then validates and
        /// applies the move, records it and checks for the end of the game.
        /// </summary>
        private void OnAIMoveReceived(ChessMove move)
        {
            waitingForAIMove = false;
            
            // The move is checked with IsValidMove before MakeMove, so an illegal engine reply is
            // logged and discarded without touching the board.
            if (move != null && board.IsValidMove(move))
            {
                var currentPlayer = GetCurrentPlayerActual()?.Name?.ToStringShort ?? "AI";
                DebugLog($"{currentPlayer} (AI-controlled) making move: {move.from} to {move.to}");
                if (board.MakeMove(move))
                {
                    // Resetting the tick here starts player1's clock interval for the next
                    // MakeMove.
                    lastMoveTick = Find.TickManager.TicksGame;
                    totalMoves++;
                    
                    try
                    {
                        // Record move in the player's colored history format
                        string algebraicMove = move.ToAlgebraic();
                        if (string.IsNullOrEmpty(algebraicMove))
                        {
                            algebraicMove = $"{move.from}{move.to}";
                            DebugLog($"Warning: Empty algebraic notation, using basic notation: {algebraicMove}");
                        }
                        // Moves for a second colonist are prefixed P2 and engine moves AI,
                        // matching the P1 prefix in MakeMove.
                        string playerPrefix = player2 != null ? "P2" : "AI";
                        moveHistory.Add($"{playerPrefix}:{algebraicMove}");
                        DebugLog($"AI move recorded in history: {playerPrefix}:{algebraicMove} (Total moves: {moveHistory.Count})");
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"RimChess: Error recording AI move in history: {ex}");
                        // Add a basic move entry so history isn't empty
                        var basicMove = $"AI:{move.from}-{move.to}";
                        // The fallback entry uses the AI prefix even when a second colonist made
                        // the move.
                        moveHistory.Add(basicMove);
                        DebugLog($"Fallback move recorded: {basicMove}");
                    }
                    
                    // Check if game ended after AI move
                    if (board.IsGameEnded())
                    {
                        DebugLog($"Game ended after AI move with state: {board.CurrentState}");
                        OnGameEnd();
                    }
                    else
                    {
                        DebugLog($"AI move complete, player's turn");
                    }
                }
                else
                {
                    Log.Error($"RimChess: AI move failed to execute properly: {move.from} to {move.to}");
                }
            }
            else
            {
                // A rejected move is asked for again, so the turn does not stay with the opponent.
                if (move == null)
                    Log.Warning("RimChess: AI provided null move");
                else
                    Log.Warning($"RimChess: AI provided invalid move: {move.from} to {move.to}");
                if (!board.IsGameEnded())
                    StartAIMove();
            }
        }

        /// <summary>
        /// Failure callback; clearing the flag is what lets a later StartAIMove call try again.
        /// </summary>
        private void OnAIError(string error)
        {
            waitingForAIMove = false;
            Log.Warning($"RimChess: AI move failed: {error}");
        }

        /// <summary>
        /// Works out winner, loser and a reason string from the board's final state and passes them
        /// to ApplyGameEndEffects. Stalemate and draw leave both pawns null; any other state leaves
        /// the reason empty.
        /// </summary>
        private void OnGameEnd()
        {
            Pawn winner = null;
            Pawn loser = null;
            string endReason = "";

            if (board.CurrentState == GameState.Checkmate)
            {
                // The side still to move at checkmate is treated as the loser: if that is player1,
                // player2 (null for the engine) won.
                if (GetCurrentPlayerActual() == player1)
                {
                    winner = player2;
                    loser = player1;
                    endReason = player2 != null ? $"checkmate ({player2.Name.ToStringShort} won)" : "checkmate (AI won)";
                }
                else
                {
                    winner = player1;
                    loser = player2;
                    endReason = "checkmate (player won)";
                }
            }
            else if (board.CurrentState == GameState.Stalemate)
            {
                // Stalemate and draw both leave winner and loser null, so the effects only give
                // the shared PvP rewards and a rating draw.
                endReason = "stalemate";
            }
            else if (board.CurrentState == GameState.Draw)
            {
                endReason = "draw";
            }

            var winnerName = winner?.Name?.ToStringShort ?? "AI";
            var loserName = loser?.Name?.ToStringShort ?? "AI";
            DebugLog($"Game ended: {endReason}. Winner: {winnerName}, Loser: {loserName}");
            ApplyGameEndEffects(winner, loser, endReason);
        }

        /// <summary>
        /// Applies all end-of-game consequences in a fixed order: winner rewards, loser rewards and
        /// punishments, shared PvP effects, ranked rating updates, then a summary log line. Null
        /// winner or loser, such as the engine or a draw, skips that side's block.
        /// </summary>
        private void ApplyGameEndEffects(Pawn winner, Pawn loser, string endReason)
        {
            // Winner gets massive joy and intellectual XP
            if (winner != null)
            {
                // Use mode-specific victory thoughts
                ThoughtDef victoryThought = null;
                // Each mode maps to its own victory thought def; an unlisted mode falls back to
                // the Normal one.
                switch (mode)
                {
                    case GameMode.Normal:
                        victoryThought = DefDatabase<ThoughtDef>.GetNamed("ChessVictory");
                        break;
                    case GameMode.Ranked:
                        victoryThought = DefDatabase<ThoughtDef>.GetNamed("ChessRankedVictory");
                        break;
                    case GameMode.DeathMatch:
                        victoryThought = DefDatabase<ThoughtDef>.GetNamed("ChessDeathMatchVictory");
                        break;
                    default:
                        victoryThought = DefDatabase<ThoughtDef>.GetNamed("ChessVictory");
                        break;
                }
                
                if (victoryThought != null)
                {
                    winner.needs?.mood?.thoughts?.memories?.TryGainMemory(victoryThought);
                }

                // The joy gain scales with the recreation multiplier from the settings; with a
                // multiplier of 1 the winner gets 0.8.
                winner.needs?.joy?.GainJoy(0.8f * RimChessMod.Settings.recreationValueMultiplier, DefDatabase<JoyKindDef>.GetNamed("ChessPlaying"));

                // Intellectual XP reward based on game length - mode-specific bonuses
                if (endReason != "resignation" && totalMoves > 10) // Must play a real game
                {
                    // XP is granted only when the reason is not "resignation" and more than ten
                    // moves were made; totalMoves counts both sides' moves.
                    int baseXP;
                    switch (mode)
                    {
                        case GameMode.Normal:
                            // Normal mode: Solid base reward
                            baseXP = Rand.Range(1200, 1800);
                            break;
                        case GameMode.Ranked:
                            // Ranked mode: Higher reward for competitive play
                            baseXP = Rand.Range(1800, 2700);
                            break;
                        case GameMode.DeathMatch:
                            // Death Match: Highest reward for the challenge
                            baseXP = Rand.Range(2250, 3750);
                            break;
                        default:
                            baseXP = Rand.Range(900, 1500);
                            break;
                    }
                    
                    // Bonus for multiplayer games (player vs player)
                    if (player2 != null)
                    {
                        // PvP multiplies the base by 1.3 and truncates: 1500 becomes 1950.
                        baseXP = (int)(baseXP * 1.3f); // 30% bonus for PvP
                        DebugLog($"{winner.Name} gets multiplayer learning bonus!");
                    }
                    
                    // 15 XP per move, capped at 750: 40 moves give 600, while 60 moves would give
                    // 900 and are capped. With a 1950 base and 40 moves the winner learns 2550.
                    int gameBonus = Math.Min(totalMoves * 15, 750); // Up to 750 bonus XP for long games
                    int totalIntellectualXP = baseXP + gameBonus;

                    var intellectualSkill = winner.skills?.GetSkill(SkillDefOf.Intellectual);
                    if (intellectualSkill != null)
                    {
                        int levelBefore = intellectualSkill.Level;
                        intellectualSkill.Learn(totalIntellectualXP);
                        DebugLog($"{winner.Name} gained {totalIntellectualXP} intellectual XP for winning chess game!");
                        
                        // Show message with mode-specific flavor
                        Messages.Message($"🧠 {winner.Name.ToStringShort} gained massive intellectual skill from winning chess! (+{totalIntellectualXP} XP)", 
                            new TargetInfo(winner), MessageTypeDefOf.PositiveEvent);
                        
                        // Level up notification if they gained significant skill
                        if (intellectualSkill.Level > levelBefore)
                        {
                            // Learn has already applied the level-up, so the message shows the
                            // level reached.
                            Messages.Message($"🎓 {winner.Name.ToStringShort} intellectual skill increased to level {intellectualSkill.Level}!", 
                                new TargetInfo(winner), MessageTypeDefOf.PositiveEvent);
                        }
                    }
                }
            }

            // Loser gets negative mood and some learning (mode-specific)
            if (loser != null)
            {
                // Use mode-specific defeat thoughts
                ThoughtDef defeatThought = null;
                // Same mode-to-def mapping as the victory thoughts, with Normal as the fallback.
                switch (mode)
                {
                    case GameMode.Normal:
                        defeatThought = DefDatabase<ThoughtDef>.GetNamed("ChessDefeat");
                        break;
                    case GameMode.Ranked:
                        defeatThought = DefDatabase<ThoughtDef>.GetNamed("ChessRankedDefeat");
                        break;
                    case GameMode.DeathMatch:
                        defeatThought = DefDatabase<ThoughtDef>.GetNamed("ChessDeathMatchDefeat");
                        break;
                    default:
                        defeatThought = DefDatabase<ThoughtDef>.GetNamed("ChessDefeat");
                        break;
                }
                
                if (defeatThought != null)
                {
                    loser.needs?.mood?.thoughts?.memories?.TryGainMemory(defeatThought);
                }

                // The loser gets 0.6 joy before the multiplier, less than the winner's 0.8.
                loser.needs?.joy?.GainJoy(0.6f * RimChessMod.Settings.recreationValueMultiplier, DefDatabase<JoyKindDef>.GetNamed("ChessPlaying"));

                // Small intellectual XP for playing and learning
                if (totalMoves > 10)
                {
                    // Unlike the winner's block, there is no resignation check here, only the
                    // ten-move minimum.
                    int baseXP;
                    switch (mode)
                    {
                        case GameMode.Normal:
                            baseXP = Rand.Range(300, 600);
                            break;
                        case GameMode.Ranked:
                            baseXP = Rand.Range(450, 900);
                            break;
                        case GameMode.DeathMatch:
                            baseXP = Rand.Range(150, 450);
                            break;
                        default:
                            baseXP = Rand.Range(225, 450);
                            break;
                    }
                    
                    // Multiplayer games provide extra learning for loser too
                    if (player2 != null)
                    {
                        // PvP raises the base by 20% and truncates: 350 becomes 420.
                        baseXP = (int)(baseXP * 1.2f); // 20% bonus for learning from PvP loss
                    }
                    
                    loser.skills?.GetSkill(SkillDefOf.Intellectual)?.Learn(baseXP);
                    DebugLog($"{loser.Name} gained {baseXP} intellectual XP for playing chess");
                    
                    // Only amounts above 400 produce a message: Ranked's base of at least 450
                    // always passes, while Normal's 300 to 600 only sometimes does.
                    if (baseXP > 400)
                    {
                        Messages.Message($"📚 {loser.Name.ToStringShort} learned valuable lessons from the chess game (+{baseXP} XP)", 
                            new TargetInfo(loser), MessageTypeDefOf.NeutralEvent);
                    }
                }

                // Death Match special consequences for losers - ALWAYS apply to death match losers
                if (mode == GameMode.DeathMatch && RimChessMod.Settings.enableDeathMatchMode)
                {
                    // Runs only in DeathMatch with the setting enabled and a non-null loser, so an
                    // engine opponent losing a death match gets neither injury nor lightning.
                    ApplyDeathMatchConsequences(loser);
                    
                    // Schedule lightning strike
                    ScheduleDeathMatchLightningStrike(loser);
                }
            }
            
            // Multiplayer social effects
            if (player2 != null)
            {
                // Runs for every PvP game, including draws, where winner and loser are both null.
                DebugLog("Applying enhanced multiplayer social effects");
                
                // Both players get joy from social interaction, regardless of outcome
                player1.needs?.joy?.GainJoy(0.25f * RimChessMod.Settings.recreationValueMultiplier, DefDatabase<JoyKindDef>.GetNamed("ChessPlaying"));
                // Each player gets 0.25 joy before the multiplier, on top of any win or loss joy
                // above.
                player2.needs?.joy?.GainJoy(0.25f * RimChessMod.Settings.recreationValueMultiplier, DefDatabase<JoyKindDef>.GetNamed("ChessPlaying"));
                
                // Social skill improvements from playing with others
                player1.skills?.GetSkill(SkillDefOf.Social)?.Learn(Rand.Range(100, 300));
                // Each player draws a separate random Social XP amount.
                player2.skills?.GetSkill(SkillDefOf.Social)?.Learn(Rand.Range(100, 300));
                
                // Relationship building opportunity (non-death match)
                if (mode != GameMode.DeathMatch && player1.relations != null && player2.relations != null)
                {
                    // Chance to improve relationships through shared experience
                    var sharedExperienceThought = DefDatabase<ThoughtDef>.GetNamed("ChessVictory");
                    // Both players receive the ChessVictory memory as a shared-experience thought,
                    // the loser included.
                    if (sharedExperienceThought != null)
                    {
                        player1.needs?.mood?.thoughts?.memories?.TryGainMemory(sharedExperienceThought);
                        player2.needs?.mood?.thoughts?.memories?.TryGainMemory(sharedExperienceThought);
                    }
                    
                    // Small chance for relationship improvement from good games
                    if (Rand.Chance(0.7f)) // 70% chance for good social interaction
                    {
                        // A 70% roll produces a bonus amount by mode, wider for Normal than for
                        // Ranked; the amount appears in the log and the bonding message is shown.
                        int relationshipBonus;
                        switch (mode)
                        {
                            case GameMode.Normal:
                                relationshipBonus = Rand.Range(5, 15);
                                break;
                            case GameMode.Ranked:
                                relationshipBonus = Rand.Range(3, 10);
                                break;
                            default:
                                relationshipBonus = Rand.Range(2, 8);
                                break;
                        }
                        
                        // The drawn bonus is reported here in the log line.
                        DebugLog($"Chess game improved relationship between {player1.Name} and {player2.Name} (+{relationshipBonus} opinion)");
                        Messages.Message($"💙 {player1.Name.ToStringShort} and {player2.Name.ToStringShort} bonded over their chess game!", 
                            new TargetInfo(table), MessageTypeDefOf.PositiveEvent);
                    }
                    
                    DebugLog($"Chess social interaction completed between {player1.Name} and {player2.Name}");
                }
                else if (mode == GameMode.DeathMatch)
                {
                    // Death match is more intense, no relationship building but special winner/loser dynamics
                    if (winner != null && loser != null)
                    {
                        DebugLog($"Death match completed: {winner.Name} defeated {loser.Name}");
                        // Special consequences already handled in ApplyDeathMatchConsequences for loser
                    }
                }
            }

            // ELO update for ranked games
            if (mode == GameMode.Ranked)
            {
                // Runs for every ranked result, including draws and time losses, using current
                // ratings read inside UpdateELORatings.
                UpdateELORatings(winner, loser, endReason);
            }

            // Log game completion
            var logMessage = $"RimChess: Game ended by {endReason} after {totalMoves} moves";
            // Null sides print as "AI" only when one side is named; with both null the line ends
            // in ", draw".
            var winnerName = winner?.Name?.ToStringShort ?? "AI";
            var loserName = loser?.Name?.ToStringShort ?? "AI";
            if (winner != null && loser != null)
                logMessage += $", {winnerName} beat {loserName}";
            else if (winner != null)
                logMessage += $", {winnerName} won";
            else if (loser != null)
                logMessage += $", {loserName} lost";
            else
                logMessage += ", draw";
            Log.Message(logMessage);
        }

        /// <summary>
        /// Warns immediately and starts the delayed lightning coroutine on the chess manager. A
        /// loser who is not spawned on a map is skipped without a message.
        /// </summary>
        private void ScheduleDeathMatchLightningStrike(Pawn loser)
        {
            // Covers despawned pawns and pawns without a map in one check.
            if (loser?.Spawned != true || loser.Map == null)
            {
                return;
            }
            
            try
            {
                DebugLog($"🌩️ Scheduling DeathMatch lightning strike for {loser.Name} in 10 seconds...");
                
                // Send immediate warning message
                Messages.Message($"⚡ The chess gods are displeased with {loser.Name.ToStringShort}'s performance! Lightning approaches...", 
                    new TargetInfo(loser), MessageTypeDefOf.ThreatBig);
                
                // Use the chess manager coroutine system
                var chessManager = GameComponent_ChessManager.Instance;
                if (chessManager != null)
                {
                    // The coroutine holds the pawn reference and checks it again before striking.
                    chessManager.StartCoroutine(DeathMatchLightningStrikeCoroutine(loser));
                }
                else
                {
                    Log.Error("RimChess: Cannot schedule lightning strike - GameComponent_ChessManager not found");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error scheduling DeathMatch lightning strike: {ex}");
            }
        }
        
        /// <summary>
        /// Waits about ten seconds in 0.1 second steps, posting a countdown for the last five
        /// seconds, then strikes if the pawn is still spawned. A pawn that despawns during the wait
        /// ends the loop early and cancels the strike.
        /// </summary>
        private IEnumerator DeathMatchLightningStrikeCoroutine(Pawn targetPawn)
        {
            // Safety check at the start
            if (targetPawn?.Spawned != true)
            {
                yield break;
            }
            
            DebugLog($"Lightning strike coroutine started for {targetPawn.Name}");
            
            // Wait 10 seconds in real time
            float waitTime = 10f; // 10 seconds
            // Accumulated in 0.1 steps, so after 100 steps it reaches about 10 and the loop ends.
            float elapsed = 0f;
            
            // Show countdown warnings for the last 5 seconds
            int lastWarningSecond = 10;
            
            // Re-checks the pawn every step, so despawning stops the countdown at once.
            while (elapsed < waitTime && targetPawn?.Spawned == true)
            {
                // Each wait is handled by Unity's WaitForSeconds inside the manager's coroutine.
                yield return new WaitForSeconds(0.1f);
                elapsed += 0.1f;
                
                // Check if we should show a countdown warning
                int currentSecond = Mathf.CeilToInt(waitTime - elapsed);
                // Ceiling of the remaining time gives 5, 4, 3, 2, 1 as the loop nears the end; the
                // lastWarningSecond check posts each number once. Example: elapsed 5.3 leaves 4.7,
                // which rounds up to 5.
                if (currentSecond != lastWarningSecond && currentSecond <= 5 && currentSecond > 0)
                {
                    Messages.Message($"⚡ Lightning strike in {currentSecond}...", new TargetInfo(targetPawn), MessageTypeDefOf.ThreatBig);
                    lastWarningSecond = currentSecond;
                }
            }
            
            // Execute lightning strike
            if (targetPawn?.Spawned == true && targetPawn.Map != null)
            {
                // The map check is repeated here because the pawn may have moved maps during the
                // wait.
                ExecuteDeathMatchLightningStrike(targetPawn);
            }
            else
            {
                DebugLog("Lightning strike cancelled - target pawn no longer valid");
            }
        }
        
        /// <summary>
        /// Performs the strike: 15 flame damage to the target, fires on open cells around it, a
        /// lightning weather event, a thunder sound, a message, witness thoughts and a letter.
        /// Errors are logged and not rethrown, so the coroutine ends normally.
        /// </summary>
        private void ExecuteDeathMatchLightningStrike(Pawn target)
        {
            try
            {
                // A third check, since this method only needs a spawned pawn and can be reached
                // from any caller.
                if (target?.Map == null || !target.Spawned)
                {
                    return;
                }
                
                DebugLog($"🌩️ Executing DeathMatch lightning strike on {target.Name}!");
                
                // Map and position are captured before damage, so the fires and the weather event
                // use the spot where the strike hit.
                var targetMap = target.Map;
                var targetPosition = target.Position;
                
                // Create a lightning effect 
                var lightningDamage = new DamageInfo(DamageDefOf.Flame, 15f, 0f, -1f, null, null, null, DamageInfo.SourceCategory.ThingOrUnknown, null, true);
                // Flame damage with armor penetration 0 and amount 15 stands for the lightning
                // hit.
                target.TakeDamage(lightningDamage);
                
                // Add some fire around the impact for drama
                for (int i = -1; i <= 1; i++)
                {
                    // Walks the 3 by 3 block centred on the target, the target cell included.
                    for (int j = -1; j <= 1; j++)
                    {
                        var firePos = targetPosition + new IntVec3(i, 0, j);
                        // Fires are only started in cells inside the map and without a roof.
                        if (firePos.InBounds(targetMap) && firePos.GetRoof(targetMap) == null)
                        {
                            float fireSize = UnityEngine.Random.Range(0.2f, 0.8f);
                            FireUtility.TryStartFireIn(firePos, targetMap, fireSize);
                        }
                    }
                }
                
                // Create visual lightning effect
                var lightningEffect = new WeatherEvent_LightningStrike(targetMap, targetPosition);
                // The weather event draws the visual strike at the captured position.
                targetMap.weatherManager.eventHandler.AddEvent(lightningEffect);
                
                // Play lightning sound
                var lightningSound = SoundDefOf.Thunder_OnMap;
                // Played on the camera, so it is heard wherever the player is looking.
                lightningSound.PlayOneShotOnCamera(null);
                
                // Show dramatic message
                Messages.Message($"⚡ LIGHTNING STRIKE! {target.Name.ToStringShort} has been struck by divine retribution for their chess failure!", 
                    new TargetInfo(target), MessageTypeDefOf.ThreatBig);
                
                // Add legendary thought for witnessing lightning strike
                foreach (var pawn in targetMap.mapPawns.FreeColonistsSpawned)
                {
                    // Only free colonists on the same map within 20 cells, other than the target,
                    // get the witness thought.
                    if (pawn != target && pawn.Position.DistanceTo(targetPosition) < 20f)
                    {
                        // Passing false makes a missing def return null instead of logging an
                        // error, and the null check below then skips the thought.
                        var witnessThought = DefDatabase<ThoughtDef>.GetNamed("WitnessedDeathMatchLightning", false);
                        if (witnessThought != null)
                        {
                            pawn.needs?.mood?.thoughts?.memories?.TryGainMemory(witnessThought);
                        }
                    }
                }
                
                DebugLog($"⚡ DeathMatch lightning strike completed on {target.Name}!");
                
                // Send letter notification for dramatic effect
                Find.LetterStack.ReceiveLetter(
                    "Divine Chess Retribution",
                    $"{target.Name.ToStringFull} has been struck by lightning as divine punishment for losing a DeathMatch chess game!\n\n" +
                    "The chess gods do not look kindly upon those who fail in mortal combat through strategic thinking.\n\n" +
                    $"Perhaps {target.Name.ToStringShort} will think twice before challenging opponents to DeathMatch mode again...",
                    LetterDefOf.ThreatBig,
                    new TargetInfo(target)
                );
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error executing DeathMatch lightning strike: {ex}");
            }
        }

        /// <summary>
        /// Applies one random death-match penalty to the loser on top of the lightning: a mild
        /// bruise, a mild illness, a mood mental break, lost Intellectual XP, or nothing. A pawn
        /// without a health tracker gets nothing.
        /// </summary>
        private void ApplyDeathMatchConsequences(Pawn loser)
        {
            if (loser?.health == null) return;
            
            DebugLog($"Applying death match consequences to {loser.Name}");
            
            // Random injury (reduced severity since lightning strike is coming separately)
            int consequence = Rand.Range(0, 5);
            // The switch handles the values 0 to 4; 4 is the no-penalty case.
            switch (consequence)
            {
                case 0: // Minor injury
                    // Picks any body part the pawn still has for the bruise.
                    var bodyPart = loser.health.hediffSet.GetNotMissingParts().RandomElement();
                    var injury = HediffMaker.MakeHediff(DefDatabase<HediffDef>.GetNamed("Bruise"), loser, bodyPart);
                    // Make the injury minor since lightning strike is coming separately
                    injury.Severity = Rand.Range(0.1f, 0.3f);
                    loser.health.AddHediff(injury);
                    Messages.Message($"{loser.Name} sustained minor injuries from the devastating chess defeat!", MessageTypeDefOf.NegativeEvent);
                    break;
                    
                case 1: // Sickness
                    // Picks Flu or FoodPoisoning with even odds; the hediff is made without a body
                    // part.
                    var illness = HediffMaker.MakeHediff(Rand.Bool ? DefDatabase<HediffDef>.GetNamed("Flu") : DefDatabase<HediffDef>.GetNamed("FoodPoisoning"), loser);
                    // Mild illness since lightning strike is the main consequence
                    illness.Severity = Rand.Range(0.1f, 0.4f);
                    loser.health.AddHediff(illness);
                    Messages.Message($"{loser.Name} fell ill after the brutal chess defeat!", MessageTypeDefOf.NegativeEvent);
                    break;
                    
                case 2: // Mental break
                    // TryDoRandomMoodCausedMentalBreak can decline to start a break, in which case
                    // this case has no effect.
                    loser.mindState.mentalBreaker.TryDoRandomMoodCausedMentalBreak();
                    break;
                    
                case 3: // Skill reduction
                    var intellectualSkill = loser.skills.GetSkill(SkillDefOf.Intellectual);
                    // Only pawns above level 0 lose XP, and the message only appears in that case.
                    if (intellectualSkill.Level > 0)
                    {
                        // Negative XP removes experience through the skill's normal Learn path.
                        intellectualSkill.Learn(-Rand.Range(500, 1500));
                        Messages.Message($"{loser.Name} lost confidence in their intellectual abilities!", MessageTypeDefOf.NegativeEvent);
                    }
                    break;
                    
                case 4: // No immediate consequence (lightning strike is punishment enough)
                    break;
            }
        }

        /// <summary>
        /// Standard Elo update with K = 32 for each human participant, the engine's rating being
        /// aiDifficulty. Both updates use ratings from before either change. Example: player1 at
        /// 1200 against 1600 expects 1/(1+10^(400/400)) ≈ 0.091; a win gives 1200 + 32 × 0.909 ≈
        /// 1229 and a draw 1200 + 32 × 0.409 ≈ 1213.
        /// </summary>
        private void UpdateELORatings(Pawn winner, Pawn loser, string endReason)
        {
            // Remember player1's rating before it is updated
            int player1ELOBeforeUpdate = player1 != null ? GetPlayerELO(player1) : 0;

            // Update ELO ratings for both players
            if (player1 != null)
            {
                int player1ELO = GetPlayerELO(player1);
                // Read before SetPlayerELO changes anything, so player1's update uses player2's
                // pre-game rating.
                int player2ELO = player2 != null ? GetPlayerELO(player2) : aiDifficulty; // Use AI ELO if no human opponent

                // Calculate expected scores
                double expectedScore1 = 1.0 / (1.0 + Math.Pow(10.0, (player2ELO - player1ELO) / 400.0));
                
                // Calculate actual scores
                double actualScore1 = 0.5; // Draw
                // A null winner and loser, as in a draw or stalemate, leave the score at 0.5.
                if (winner == player1) actualScore1 = 1.0;
                else if (loser == player1) actualScore1 = 0.0;

                // Calculate new ELO (K-factor of 32 for ranked games)
                const int kFactor = 32;
                // The cast truncates toward zero, so 1229.09 becomes 1229.
                int newELO1 = (int)(player1ELO + kFactor * (actualScore1 - expectedScore1));

                // Update player1 ELO
                SetPlayerELO(player1, newELO1);

                DebugLog($"Player1 ELO updated - {player1.Name}: {player1ELO} → {newELO1}");
                Log.Message($"RimChess: {player1.Name} ELO: {player1ELO} → {newELO1}");
            }

            // Update player2 ELO if human player
            if (player2 != null)
            {
                int player2ELO = GetPlayerELO(player2);
                // player1's rating has already been written back at this point, so the value saved
                // at the top of the method is used instead. The same formula from player2's side;
                // the two expected scores add up to 1.
                double expectedScore2 = 1.0 / (1.0 + Math.Pow(10.0, (player1ELOBeforeUpdate - player2ELO) / 400.0));
                
                double actualScore2 = 0.5; // Draw
                if (winner == player2) actualScore2 = 1.0;
                else if (loser == player2) actualScore2 = 0.0;

                const int kFactor = 32;
                // The engine never gets a stored rating; only a second colonist is updated here.
                int newELO2 = (int)(player2ELO + kFactor * (actualScore2 - expectedScore2));

                SetPlayerELO(player2, newELO2);

                DebugLog($"Player2 ELO updated - {player2.Name}: {player2ELO} → {newELO2}");
                Log.Message($"RimChess: {player2.Name} ELO: {player2ELO} → {newELO2}");
            }
        }

        /// <summary>
        /// Ratings live in the severity of a ChessELORating hediff: severity 0.5 reads as 0.5 ×
        /// 1000 + 1000 = 1500. A pawn without the hediff reads as 1200.
        /// </summary>
        private int GetPlayerELO(Pawn pawn)
        {
            var eloHediff = pawn.health?.hediffSet?.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamed("ChessELORating"));
            if (eloHediff == null) return 1200; // Default ELO if not set
            // Truncation to int can drop a fraction left by float severity.
            return (int)(eloHediff.Severity * 1000f) + 1000;
        }

        /// <summary>
        /// Stores a rating as hediff severity, adding the hediff on first use. The severity is
        /// clamped to 0..3, so stored ratings cover 1000 to 4000: 1229 is stored as 0.229, and 850
        /// is stored as 0 and reads back as 1000.
        /// </summary>
        private void SetPlayerELO(Pawn pawn, int elo)
        {
            var eloHediff = pawn.health?.hediffSet?.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamed("ChessELORating"));
            if (eloHediff == null)
            {
                eloHediff = HediffMaker.MakeHediff(DefDatabase<HediffDef>.GetNamed("ChessELORating"), pawn);
                pawn.health.AddHediff(eloHediff);
            }
            // Example: elo 1500 gives (1500 − 1000) / 1000 = 0.5; elo 4500 gives 3.5, which the
            // clamp cuts to 3.
            eloHediff.Severity = Math.Max(0f, Math.Min(3f, (elo - 1000) / 1000f)); // Convert ELO to severity (0-3)
        }

        /// <summary>
        /// Saves and loads the session fields by Scribe key; pawns, the table and pawnWhoLeft are
        /// saved as references and resolve to the live objects on load. The Scribe keys must stay
        /// the same for older saves to load.
        /// </summary>
        public virtual void ExposeData()
        {
            Scribe_References.Look(ref player1, "player1");
            Scribe_References.Look(ref player2, "player2");
            Scribe_References.Look(ref table, "table");
            Scribe_Values.Look(ref mode, "mode", GameMode.Normal);
            Scribe_Values.Look(ref isPlayer1White, "isPlayer1White", false);
            Scribe_Values.Look(ref startTick, "startTick");
            Scribe_Values.Look(ref lastMoveTick, "lastMoveTick");
            Scribe_Values.Look(ref waitingForAIMove, "waitingForAIMove", false);
            // No coroutine survives a load: the session the table holds asks for that AI move again.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && waitingForAIMove && table?.CurrentGame == this)
            {
                waitingForAIMove = false;
                StartAIMove();
            }
            Scribe_Values.Look(ref gameId, "gameId");
            // The board is kept as its FEN: pieces, side to move, castling and en passant.
            string boardFEN = board?.ToFEN();
            Scribe_Values.Look(ref boardFEN, "boardFEN");
            if (Scribe.mode == LoadSaveMode.LoadingVars && boardFEN != null)
                board.LoadFromFEN(boardFEN);
            
            // Timer fields
            Scribe_Values.Look(ref timeControlMinutes, "timeControlMinutes");
            // Remaining clock time is saved in ticks, so a loaded game resumes with the same
            // budget.
            Scribe_Values.Look(ref player1TimeRemaining, "player1TimeRemaining");
            Scribe_Values.Look(ref player2TimeRemaining, "player2TimeRemaining");
            Scribe_Values.Look(ref incrementSeconds, "incrementSeconds");
            
            // ELO fields
            Scribe_Values.Look(ref player1StartingELO, "player1StartingELO");
            Scribe_Values.Look(ref player2StartingELO, "player2StartingELO");
            
            // AI fields
            Scribe_Values.Look(ref aiDifficulty, "aiDifficulty");
            Scribe_Values.Look(ref aiPersonality, "aiPersonality");
            
            // Statistics
            Scribe_Values.Look(ref totalMoves, "totalMoves");
            // Saved as a list of plain strings.
            Scribe_Collections.Look(ref moveHistory, "moveHistory", LookMode.Value);
            
            // Pausing
            Scribe_Values.Look(ref isPaused, "isPaused", false);
            Scribe_References.Look(ref pawnWhoLeft, "pawnWhoLeft");
            Scribe_Values.Look(ref lastTickPawnLeft, "lastTickPawnLeft");

            // Initialize collections if null after loading
            if (moveHistory == null)
            {
                // A save without the moveHistory key loads it as null, so an empty list is put in
                // its place before MakeMove adds to it.
                moveHistory = new List<string>();
            }
        }
    }
}
