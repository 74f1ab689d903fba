/*
 * Runs the colony's chess bookkeeping from the game tick. Each tick it polls hotkeys, fires any
 * delayed job assignments and board-window openings whose tick has arrived, and runs each
 * registered session's clock and stalled-AI check. Every 300 ticks it also drops sessions that
 * have ended or whose player or table is gone. Sessions enter and leave the active list through
 * RegisterGame and UnregisterGame, and only that list is saved; delayed actions and coroutines are
 * transient. Ratings are stored on each pawn as a hediff whose severity encodes the number, and
 * are used for ranked timeout losses and the colony leaderboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using RimWorld;
using RimChess.Chess;
using UnityEngine;

namespace RimChess
{
    /// <summary>
    /// Game component that manages chess games, AI, and cleanup
    /// </summary>
    public class GameComponent_ChessManager : GameComponent
    {
        /// <summary>
        /// Set by the constructor, so it points at the component of the most recently constructed
        /// game; other code reaches the manager through this rather than through the game's
        /// component list.
        /// </summary>
        public static GameComponent_ChessManager Instance { get; private set; }
        
        // Enhanced debug logging helper
        private void DebugLog(string message)
        {
            // Messages appear only when the settings object exists and debugging is explicitly on;
            // a missing settings object counts as off.
            if (RimChessMod.Settings?.enableDebugging == true)
            {
                Log.Message($"RimChess [MANAGER-DEBUG]: {message}");
            }
        }
        
        // Track active games and their state
        private List<ChessGameSession> activeGames = new List<ChessGameSession>();
        /// <summary>
        /// Holds handles returned by StartCoroutine so StopCoroutine and ForceCleanupAll can stop
        /// them; ExposeData rebuilds it empty.
        /// </summary>
        private List<Coroutine> activeCoroutines = new List<Coroutine>();
        
        // Tick management
        private int gameCleanupTicks = 0;
        
        // Simple delayed actions
        private List<DelayedJobAssignment> pendingJobAssignments = new List<DelayedJobAssignment>();
        /// <summary>
        /// Both delayed-action lists store an absolute due tick per entry, and the tick loop scans
        /// them on every tick until that tick is reached.
        /// </summary>
        private List<DelayedWindowOpening> pendingWindowOpenings = new List<DelayedWindowOpening>();
        
        /// <summary>
        /// The game argument is unused; construction only publishes this instance as the shared
        /// one.
        /// </summary>
        public GameComponent_ChessManager(Game game)
        {
            Instance = this;
            DebugLog("Chess Manager initialized");
        }
        
        /// <summary>
        /// The order matters. Delayed actions fire before sessions are updated, so a window
        /// scheduled for this tick opens before the session's clock moves.
        /// </summary>
        public override void GameComponentTick()
        {
            base.GameComponentTick();
            
            // The counter starts at zero and is not saved, so periodic work runs on ticks 300, 600
            // and so on after each load, not on absolute game ticks.
            gameCleanupTicks++;
            
            // Process pending job assignments
            ProcessPendingJobAssignments();
            
            // Process pending window openings
            ProcessPendingWindowOpenings();
            
            // Clean up finished games periodically
            if (gameCleanupTicks % 300 == 0) // Every 5 seconds
            {
                // With 60 ticks per second at normal speed, 300 ticks gives the five-second
                // cadence; at faster game speeds cleanup comes sooner in real time.
                CleanupFinishedGames();
            }
            
            // Update active games
            foreach (var game in activeGames.ToList())
            {
                // Iterating a ToList copy lets UpdateGame's callbacks or the catch below change
                // activeGames without breaking the enumeration.
                try
                {
                    UpdateGame(game);
                }
                catch (Exception ex)
                {
                    Log.Error($"RimChess: Error updating game {game.gameId}: {ex}");
                    // One exception drops the session from tracking for good; its pawns' jobs are
                    // not ended here, unlike in CleanupFinishedGames.
                    activeGames.Remove(game);
                }
            }
            
            // Debug logging every 30 seconds
            if (gameCleanupTicks % 1800 == 0)
            {
                // 1800 ticks is six cleanup periods, so this status dump shares ticks with every
                // sixth cleanup.
                if (RimChessMod.Settings?.enableDebugging == true)
                {
                    DebugLog($"Active games: {activeGames.Count}, Active coroutines: {activeCoroutines.Count}");
                    foreach (var g in activeGames)
                    {
                        var playerName = g.player1?.Name?.ToStringShort ?? "Unknown";
                        // Assumes every gameId has at least eight characters, since Substring(0,
                        // 8) throws otherwise, and this loop sits outside the per-game try above.
                        DebugLog($"  Game {g.gameId.Substring(0, 8)}: {playerName} vs AI, State: {g.board.CurrentState}, AI thinking: {g.waitingForAIMove}");
                    }
                }
            }
        }
        
        /// <summary>
        /// The interface pass, where the key event is present; it runs while paused too.
        /// </summary>
        public override void GameComponentOnGUI()
        {
            // Handle hotkeys
            if (RimChessMod.Settings?.enableHotkeys ?? true)
            {
                // A null settings object leaves hotkeys on, the opposite default from debug
                // logging.
                HandleHotkeys();
            }
        }
        
        /// <summary>
        /// Handle hotkeys for quick access to online chess
        /// </summary>
        private void HandleHotkeys()
        {
            // Only check for hotkeys when in-game
            if (Current.ProgramState != ProgramState.Playing)
                return;
                
            // Check for our hotkey combination (Ctrl+Shift+C for "Chess")
            if (Event.current != null && Event.current.type == EventType.KeyDown)
            {
                // Ctrl+Shift+C to open online chess
                if (Event.current.control && Event.current.shift && Event.current.keyCode == KeyCode.C)
                {
                    // Read in the OnGUI pass, where Unity's current IMGUI event is the key-down.
                    DebugLog("Hotkey pressed: Ctrl+Shift+C - Opening online chess window");
                    OpenOnlineChessWindow();
                    Event.current.Use(); // Consume the event to prevent other systems from seeing it
                }
                
                // Ctrl+Shift+H to show help
                if (Event.current.control && Event.current.shift && Event.current.keyCode == KeyCode.H)
                {
                    // Checked separately from the C combination; both blocks test the same event,
                    // but only one key code can match.
                    ShowHotkeyHelp();
                    Event.current.Use();
                }
            }
        }
        
        /// <summary>
        /// Show help message for hotkeys
        /// </summary>
        private void ShowHotkeyHelp()
        {
            // The final true is the historical flag, so the help also goes to the message log.
            Messages.Message(
                "RimChess Hotkeys:\n" +
                "• Ctrl+Shift+C: Open online chess\n" +
                "• Ctrl+Shift+H: Show this help", 
                MessageTypeDefOf.NeutralEvent, 
                true);
            
            DebugLog("Displayed hotkey help");
        }
        
        /// <summary>
        /// Open the online chess window with a suitable colonist
        /// </summary>
        private void OpenOnlineChessWindow()
        {
            try
            {
                // Find a suitable colonist to use as the player
                Pawn player = Find.Selector.SelectedPawns.FirstOrDefault() ??
                              Find.CurrentMap.mapPawns.FreeColonistsSpawned.FirstOrDefault();
                
                // The player is the first selected pawn, which may be any pawn type, or else the
                // first free spawned colonist on the current map; a null current map throws and
                // ends in the catch below.
                if (player == null)
                {
                    Messages.Message("No colonist available for online chess", MessageTypeDefOf.RejectInput, true);
                    DebugLog("No colonist available for online chess");
                    return;
                }
                
                // Check if window is already open
                var existingWindow = Find.WindowStack.WindowOfType<Online.Window_ChessOnline>();
                // The priority order is: board window already open, then active online game, then
                // matchmaking window, then login, then a new matchmaking window. Only the first
                // match acts.
                if (existingWindow != null)
                {
                    Messages.Message("Online chess window is already open", MessageTypeDefOf.NeutralEvent, true);
                    DebugLog("Online chess window already open - bringing to front");
                    
                    // Bring window to front
                    Find.WindowStack.TryRemove(existingWindow, true);
                    // Removing and re-adding the same window instance moves it to the top of the
                    // stack without building a new one.
                    Find.WindowStack.Add(existingWindow);
                    return;
                }
                
                // Check for existing matchmaking window
                var existingMatchmakingWindow = Find.WindowStack.WindowOfType<Online.Window_OnlineMatchmaking>();
                
                // Check for existing online game
                var networkManager = Online.NetworkManager.Instance;
                // An active online game takes precedence over matchmaking, so a stale matchmaking
                // window is closed before the board is restored.
                if (networkManager?.CurrentOnlineGame != null)
                {
                    // Close matchmaking window if it exists
                    if (existingMatchmakingWindow != null)
                    {
                        // Closing happens before the board window is added, so the two windows
                        // never show together.
                        existingMatchmakingWindow.Close();
                        DebugLog("Closed matchmaking window - active game found");
                    }
                    
                    // Open the existing game
                    var chessWindow = new Online.Window_ChessOnline(networkManager.CurrentOnlineGame, player);
                    // A fresh window is built around the network manager's current game with the
                    // chosen pawn; the online game state itself is reused.
                    Find.WindowStack.Add(chessWindow);
                    Messages.Message($"Restored active online chess game for {player.Name.ToStringShort}", MessageTypeDefOf.PositiveEvent, true);
                    DebugLog($"Restored active online chess game for {player.Name} via hotkey");
                    return;
                }
                
                // Check if matchmaking window is already open
                if (existingMatchmakingWindow != null)
                {
                    // Reached only when no online game is active, so an open matchmaking window is
                    // simply brought forward.
                    Messages.Message("Matchmaking window is already open", MessageTypeDefOf.NeutralEvent, true);
                    DebugLog("Matchmaking window already open - bringing to front");
                    
                    // Bring window to front
                    Find.WindowStack.TryRemove(existingMatchmakingWindow, true);
                    Find.WindowStack.Add(existingMatchmakingWindow);
                    return;
                }
                
                // No existing games or matchmaking, determine appropriate action
                if (networkManager == null || !networkManager.IsConnected)
                {
                    // A missing network manager is treated the same as a disconnected one.
                    var loginWindow = new Online.Window_OnlineLogin(player, null);
                    Find.WindowStack.Add(loginWindow);
                    Messages.Message("Opened online chess login window", MessageTypeDefOf.NeutralEvent, true);
                    DebugLog("Opened online chess login window via hotkey - not connected");
                }
                else if (!networkManager.IsAuthenticated)
                {
                    // Connected but not authenticated opens the same login window, with a
                    // different message.
                    var loginWindow = new Online.Window_OnlineLogin(player, null);
                    Find.WindowStack.Add(loginWindow);
                    Messages.Message("Please log in to play online chess", MessageTypeDefOf.NeutralEvent, true);
                    DebugLog("Opened login window - user not authenticated");
                }
                else
                {
                    // The only path that starts matchmaking: connected, authenticated, no active
                    // game and no open matchmaking window.
                    var matchmakingWindow = new Online.Window_OnlineMatchmaking(player, null);
                    Find.WindowStack.Add(matchmakingWindow);
                    Messages.Message("Opened online chess matchmaking", MessageTypeDefOf.PositiveEvent, true);
                    DebugLog("Opened matchmaking window via hotkey - authenticated but no active game");
                }
            }
            catch (Exception ex)
            {
                // Any failure in the chain, including a null map or selector, is logged and shown
                // to the player instead of escaping the tick.
                Log.Error($"RimChess: Error opening online chess window via hotkey: {ex}");
                Messages.Message("Error opening online chess window", MessageTypeDefOf.RejectInput, true);
            }
        }
        
        /// <summary>
        /// Fires each job assignment whose due tick has arrived, calling back into the table that
        /// scheduled it.
        /// </summary>
        private void ProcessPendingJobAssignments()
        {
            // Walking from the end keeps indices valid after RemoveAt; forward iteration would
            // skip the entry that slides into a removed slot.
            for (int i = pendingJobAssignments.Count - 1; i >= 0; i--)
            {
                var pending = pendingJobAssignments[i];
                if (Find.TickManager.TicksGame >= pending.scheduledTick)
                {
                    // A table that was destroyed or released in the meantime turns the entry into
                    // a no-op; the pawns are not checked here.
                    if (pending.table != null && !pending.table.Destroyed)
                    {
                        pending.table.ExecuteJobAssignment(pending.player, pending.opponent);
                    }
                    // Due entries are removed whether or not they ran, so each one fires at most
                    // once.
                    pendingJobAssignments.RemoveAt(i);
                }
            }
        }
        
        /// <summary>
        /// Opens a delayed board window once its tick arrives, using the same reverse scan as the
        /// job queue.
        /// </summary>
        private void ProcessPendingWindowOpenings()
        {
            for (int i = pendingWindowOpenings.Count - 1; i >= 0; i--)
            {
                var pending = pendingWindowOpenings[i];
                if (Find.TickManager.TicksGame >= pending.scheduledTick)
                {
                    // The game and a live player are required; a destroyed player drops the entry
                    // silently.
                    if (pending.game != null && pending.player != null && !pending.player.Destroyed)
                    {
                        // A constructor failure is contained here, so the other queued openings
                        // still run this tick.
                        try
                        {
                            DebugLog($"Opening chess window for {pending.player.Name}");
                            Find.WindowStack.Add(new Window_Chess(pending.game, pending.player));
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"RimChess: Error opening chess window: {ex}");
                        }
                    }
                    // Removed even after a failed open, so no retry ever happens.
                    pendingWindowOpenings.RemoveAt(i);
                }
            }
        }
        
        /// <summary>
        /// The default delay of 60 ticks is about one second at normal speed; a delay of 0 or less
        /// fires on the next tick pass.
        /// </summary>
        public void ScheduleDelayedJobAssignment(Building_ChessTable table, Pawn player, Pawn opponent, int delayTicks = 60)
        {
            if (table == null || player == null || opponent == null)
            {
                Log.Warning("RimChess: Cannot schedule delayed job assignment - null parameters");
                return;
            }
            
            // The due tick is fixed now, as the current tick plus the delay, so later pauses or
            // speed changes do not move it.
            var pending = new DelayedJobAssignment(table, player, opponent, delayTicks);
            pendingJobAssignments.Add(pending);
            DebugLog($"Scheduled delayed job assignment for {player.Name} vs {opponent.Name} in {delayTicks} ticks");
        }
        
        /// <summary>
        /// Uses a default of 120 ticks, twice the job delay, so with defaults the window opens
        /// about one second after a job assignment scheduled at the same time.
        /// </summary>
        public void ScheduleDelayedWindowOpening(ChessGameSession game, Pawn player, int delayTicks = 120)
        {
            if (game == null || player == null)
            {
                Log.Warning("RimChess: Cannot schedule delayed window opening - null parameters");
                return;
            }
            
            // Duplicate requests are not merged; two schedules for the same game open two windows.
            var pending = new DelayedWindowOpening(game, player, delayTicks);
            pendingWindowOpenings.Add(pending);
            DebugLog($"Scheduled delayed window opening for {player.Name} in {delayTicks} ticks");
        }
        
        /// <summary>
        /// Update a specific chess game (AI moves, time controls, etc.)
        /// </summary>
        private void UpdateGame(ChessGameSession game)
        {
            // Called once per tick per session, so every counter it changes advances at tick rate.
            if (game?.board == null) return;
            
            // Update time control if applicable
            if (game.timeControlMinutes > 0)
            {
                // A zero or negative limit means the game is untimed and the clock is never
                // touched.
                UpdateGameTimeControl(game);
            }
            
            // Check for AI timeout or stuck state
            if (game.waitingForAIMove)
            {
                int currentTick = Find.TickManager.TicksGame;
                // 7200 ticks is two minutes at normal speed, measured from the last recorded move;
                // a lastMoveTick that is never updated would trigger this as soon as AI thinking
                // starts.
                if (currentTick - game.lastMoveTick > 7200) // 2 minutes timeout
                {
                    DebugLog($"AI timeout in game {game.gameId.Substring(0, 8)}, forcing local AI move");
                    // The flag is cleared before the request so later ticks do not start a second
                    // fallback request; if this request fails, nothing here sets the flag again.
                    game.waitingForAIMove = false;
                    
                    // Try to force a local AI move
                    StartCoroutine(ChessAPIHandler.GetBestMoveCoroutine(
                        game.board,
                        game.player1,
                        (move) => {
                            // The move is checked against the current board, because the position
                            // may have changed while the request was running.
                            if (move != null && game.board.IsValidMove(move))
                            {
                                game.board.MakeMove(move);
                                // Resetting lastMoveTick restarts the two-minute window for the
                                // next AI wait.
                                game.lastMoveTick = Find.TickManager.TicksGame;
                                DebugLog($"Emergency AI move completed: {move.from} to {move.to}");
                            }
                        },
                        (error) => {
                            // Failure is only logged; the session stays active without an AI
                            // request pending.
                            DebugLog($"Emergency AI move failed: {error}");
                        }
                    ));
                }
            }
        }
        
        /// <summary>
        /// Clean up games that are finished or have invalid state
        /// </summary>
        private void CleanupFinishedGames()
        {
            // The starting count is kept only to report how many sessions were removed.
            int initialCount = activeGames.Count;
            
            // Remove finished or invalid games
            for (int i = activeGames.Count - 1; i >= 0; i--)
            {
                var game = activeGames[i];
                
                // Check if game is still valid and active
                bool shouldRemove = false;
                
                // A null session or board is dropped first, which also keeps the state checks
                // below from dereferencing null.
                if (game?.board == null)
                {
                    shouldRemove = true;
                }
                else if (game.board.CurrentState == GameState.Checkmate ||
                         game.board.CurrentState == GameState.Stalemate ||
                         game.board.CurrentState == GameState.Draw ||
                         game.board.CurrentState == GameState.Resigned ||
                         game.board.CurrentState == GameState.Abandoned)
                {
                    // These five states are terminal; any other state, including one set only on
                    // the session object, keeps the game listed.
                    shouldRemove = true;
                }
                else if (game.player1?.Destroyed == true || game.table?.Destroyed == true)
                {
                    // A destroyed player or table ends tracking even mid-game; a missing table
                    // reference does not.
                    shouldRemove = true;
                }
                
                if (shouldRemove)
                {
                    DebugLog($"Cleaning up finished game {game?.gameId?.Substring(0, 8) ?? "unknown"} with state {game?.board?.CurrentState}");
                    
                    // Clean up any remaining job references
                    if (game?.player1 != null)
                    {
                        // Jobs are ended for both seats before removal, so pawns don't stay in a
                        // chess job for a game no longer tracked.
                        EndPlayerChessJobs(game.player1);
                    }
                    if (game?.player2 != null)
                    {
                        EndPlayerChessJobs(game.player2);
                    }
                    
                    // RemoveAt by index is safe because the loop runs from the end.
                    activeGames.RemoveAt(i);
                }
            }
            
            if (initialCount != activeGames.Count)
            {
                DebugLog($"Cleaned up {initialCount - activeGames.Count} finished games");
            }
        }
        
        /// <summary>
        /// Update time control for a game and handle timeout
        /// </summary>
        private void UpdateGameTimeControl(ChessGameSession game)
        {
            // A paused game or one the board reports as ended keeps its clock frozen.
            if (game.isPaused || game.board.IsGameEnded()) return;
            
            // Check current player and decrement their time
            var currentPlayer = game.GetCurrentPlayer();
            
            if (currentPlayer == game.player1)
            {
                // Only player1's clock runs here, one unit per tick, clamped at zero; with 600
                // remaining, the loss fires on the 600th ticking call.
                game.player1TimeRemaining = Math.Max(0, game.player1TimeRemaining - 1);
                if (game.player1TimeRemaining <= 0)
                {
                    // The clamp keeps the value at zero, so this branch is reached again on later
                    // ticks unless pause or the board's ended check stops it.
                    EndGameByTimeout(game, game.player1);
                }
            }
        }
        
        /// <summary>
        /// End game due to timeout - AI wins on time
        /// </summary>
        private void EndGameByTimeout(ChessGameSession game, Pawn timedOutPlayer)
        {
            // Called with the pawn whose clock ran out; the message and effects always treat the
            // AI as the winner.
            DebugLog($"Ending game {game.gameId.Substring(0, 8)} due to timeout by {timedOutPlayer.Name}");
            
            Messages.Message(
                $"{timedOutPlayer.Name.ToStringShort} lost on time! AI wins!", 
                MessageTypeDefOf.NeutralEvent
            );
            
            // The timeout is recorded as Resigned, one of the terminal states CleanupFinishedGames
            // recognises.
            game.currentState = GameState.Resigned;
            
            // End the chess jobs for the defeated player
            EndPlayerChessJobs(timedOutPlayer);
            
            // Apply defeat effects
            ApplyTimeoutEffects(game, timedOutPlayer);
        }
        
        /// <summary>
        /// Apply effects for timeout defeat
        /// </summary>
        private void ApplyTimeoutEffects(ChessGameSession game, Pawn loser)
        {
            // Grants a defeat thought, a small joy gain and, in ranked games, a rating loss, all
            // inside one try.
            try
            {
                string thoughtDefName;
                // Each mode maps to its own defeat thought; unknown modes fall back to the normal
                // one.
                switch (game.mode)
                {
                    case GameMode.Normal:
                        thoughtDefName = "ChessDefeat";
                        break;
                    case GameMode.Ranked:
                        thoughtDefName = "ChessRankedDefeat";
                        break;
                    case GameMode.DeathMatch:
                        thoughtDefName = "ChessDeathMatchDefeat";
                        break;
                    default:
                        thoughtDefName = "ChessDefeat";
                        break;
                }
                
                // Apply defeat thought
                var defeatThought = DefDatabase<ThoughtDef>.GetNamed(thoughtDefName);
                // The null check guards the case where the def database yields nothing for the
                // name.
                if (defeatThought != null)
                {
                    // Null-conditional calls let pawns without mood needs lose on time without
                    // error.
                    loser.needs?.mood?.thoughts?.memories?.TryGainMemory(defeatThought);
                }
                
                // Joy from playing
                loser.needs?.joy?.GainJoy(
                    0.2f * RimChessMod.Settings.recreationValueMultiplier,
                    DefDatabase<JoyKindDef>.GetNamed("ChessPlaying")
                );
                
                // Joy is granted for every mode, scaled by the settings multiplier, for example
                // 0.2 × 1.5 = 0.3. Only ranked games change ratings.
                if (game.mode == GameMode.Ranked)
                {
                    UpdateELOForTimeout(loser, game.aiDifficulty);
                }
            }
            catch (Exception ex)
            {
                // An exception stops the remaining steps, so effects already granted before it
                // stay in place.
                Log.Error($"RimChess: Error applying timeout effects: {ex}");
            }
        }
        
        /// <summary>
        /// Update ELO for timeout defeat
        /// </summary>
        private void UpdateELOForTimeout(Pawn loser, int aiDifficulty)
        {
            // Applies one Elo update for a loss, treating the AI difficulty value as the
            // opponent's rating.
            try
            {
                // A pawn without the rating hediff starts from the default 1200.
                int loserELO = GetPlayerELO(loser);
                
                // Calculate new ELO for loser (AI wins)
                double expectedScore = 1.0 / (1 + Math.Pow(10, (aiDifficulty - loserELO) / 400.0));
                // A K-factor of 32 means a single loss costs at most 32 points.
                int kFactor = 32;
                
                // Score 0 for a loss. At 1200 against 1200 the expected score is 0.5, giving 1200
                // − 16 = 1184. Against 1400, expected is 1/(1+10^0.5) ≈ 0.240, giving 1192.31,
                // which the cast truncates to 1192.
                int newLoserELO = (int)(loserELO + kFactor * (0 - expectedScore));
                
                // SetPlayerELO clamps the stored value, so a result below 1000 reads back as 1000.
                SetPlayerELO(loser, newLoserELO);
                
                // The reported new rating is the computed value before clamping, so the message
                // can differ from what is stored.
                DebugLog($"ELO updated for timeout - {loser.Name}: {loserELO} → {newLoserELO}");
                
                Messages.Message(
                    $"{loser.Name.ToStringShort} ELO: {loserELO} → {newLoserELO} (timeout loss)",
                    MessageTypeDefOf.NeutralEvent
                );
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error updating ELO for timeout: {ex}");
            }
        }
        
        /// <summary>
        /// Get player ELO rating
        /// </summary>
        private int GetPlayerELO(Pawn pawn)
        {
            // Reads the rating back from the hediff severity, the inverse of SetPlayerELO's
            // mapping.
            var eloHediff = pawn.health?.hediffSet?.GetFirstHediffOfDef(
                DefDatabase<HediffDef>.GetNamed("ChessELORating")
            );
            
            if (eloHediff != null)
            {
                // Severity 0.2 gives 200 + 1000 = 1200; the cast truncates rather than rounds.
                return (int)(eloHediff.Severity * 1000f) + 1000;
            }
            
            // Pawns without the hediff report 1200, even though the stored scale begins at 1000.
            return 1200;
        }
        
        /// <summary>
        /// Set player ELO rating
        /// </summary>
        private void SetPlayerELO(Pawn pawn, int elo)
        {
            // Creates the rating hediff on first use, then overwrites its severity with the mapped
            // value.
            var eloHediff = pawn.health?.hediffSet?.GetFirstHediffOfDef(
                DefDatabase<HediffDef>.GetNamed("ChessELORating")
            );
            
            // The lookup and creation use the same def name, so each pawn has one rating hediff.
            if (eloHediff == null)
            {
                eloHediff = HediffMaker.MakeHediff(
                    DefDatabase<HediffDef>.GetNamed("ChessELORating"), 
                    pawn
                );
                // After adding, severity is set to (elo − 1000) / 1000 clamped to 0..3, so 1184
                // becomes 0.184, 900 becomes 0 and 4500 becomes 3.
                pawn.health.AddHediff(eloHediff);
            }
            
            // Convert ELO to severity (0-3 range for 1000-4000 ELO)
            eloHediff.Severity = Math.Max(0f, Math.Min(3f, (elo - 1000) / 1000f));
        }
        
        /// <summary>
        /// Force end chess jobs for a player
        /// </summary>
        private void EndPlayerChessJobs(Pawn pawn)
        {
            // Only the two chess job defs are ended; a pawn that has already moved on to other
            // work is left alone.
            if (pawn?.jobs?.curJob?.def?.defName == "PlayChess" || 
                pawn?.jobs?.curJob?.def?.defName == "ChessPartner")
            {
                DebugLog($"Ending chess job ({pawn.jobs.curJob.def.defName}) for {pawn.Name}");
                // InterruptForced ends the job immediately as a forced interruption rather than a
                // normal completion.
                pawn.jobs.EndCurrentJob(JobCondition.InterruptForced);
            }
        }
        
        /// <summary>
        /// Register a new chess game
        /// </summary>
        public void RegisterGame(ChessGameSession game)
        {
            // A null session is rejected with an error rather than stored.
            if (game == null)
            {
                Log.Error("RimChess: Attempted to register null game");
                return;
            }
            
            // Repeated registration of the same session is ignored, so the list holds each session
            // once.
            if (!activeGames.Contains(game))
            {
                activeGames.Add(game);
                DebugLog($"Registered new game {game.gameId.Substring(0, 8)} - {game.player1?.Name?.ToStringShort} vs AI");
                // This is logged unconditionally, unlike the debug line above it.
                Log.Message($"RimChess: Registered new game {game.gameId}");
            }
        }
        
        /// <summary>
        /// Unregister a chess game
        /// </summary>
        public void UnregisterGame(ChessGameSession game)
        {
            // Unknown or null sessions are ignored, so unregistering twice does nothing.
            if (game != null && activeGames.Contains(game))
            {
                activeGames.Remove(game);
                DebugLog($"Unregistered game {game.gameId.Substring(0, 8)}");
                Log.Message($"RimChess: Unregistered game {game.gameId}");
            }
        }
        
        /// <summary>
        /// Get game for a specific pawn
        /// </summary>
        public ChessGameSession GetGameForPawn(Pawn pawn)
        {
            // Only the player1 seat is searched; a pawn seated as player2 gets null, and the first
            // match wins if several exist.
            return activeGames.FirstOrDefault(g => g.player1 == pawn);
        }
        
        /// <summary>
        /// Get all active games
        /// </summary>
        public List<ChessGameSession> GetAllActiveGames()
        {
            // Returns a copy, so callers can iterate or change it without affecting the tracked
            // list.
            return activeGames.ToList();
        }
        
        /// <summary>
        /// Get count of active games
        /// </summary>
        public int GetActiveGameCount()
        {
            // Counts listed sessions, including ended ones awaiting the next cleanup pass.
            return activeGames.Count;
        }
        
        /// <summary>
        /// Start a managed coroutine
        /// </summary>
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            // Starts the routine on the shared runner and remembers the handle for later stopping.
            try
            {
                var coroutine = GameCoroutineManager.StartCoroutine(routine);
                // The handle stays in the list after the routine finishes on its own; only
                // StopCoroutine or ForceCleanupAll removes it.
                activeCoroutines.Add(coroutine);
                return coroutine;
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error starting coroutine: {ex}");
                return null;
            }
        }
        
        /// <summary>
        /// Stop a managed coroutine
        /// </summary>
        public void StopCoroutine(Coroutine coroutine)
        {
            // Only handles started through this component are stopped; others are ignored.
            if (coroutine != null && activeCoroutines.Contains(coroutine))
            {
                try
                {
                    GameCoroutineManager.StopCoroutine(coroutine);
                    activeCoroutines.Remove(coroutine);
                }
                catch (Exception ex)
                {
                    Log.Error($"RimChess: Error stopping coroutine: {ex}");
                }
            }
        }
        
        /// <summary>
        /// Force cleanup of all chess games and coroutines
        /// </summary>
        public void ForceCleanupAll()
        {
            // Ends player chess jobs, forgets every session, stops tracked coroutines and clears
            // the API cache, in that order.
            DebugLog($"Force cleanup - {activeGames.Count} games, {activeCoroutines.Count} coroutines");
            
            // End all chess jobs
            foreach (var game in activeGames)
            {
                // Only the player1 seat has its jobs ended on this path.
                if (game.player1 != null)
                {
                    EndPlayerChessJobs(game.player1);
                }
            }
            
            // The delayed job and window queues are left untouched, so scheduled actions can still
            // fire afterwards.
            activeGames.Clear();
            
            // Stop all coroutines
            foreach (var coroutine in activeCoroutines.ToList())
            {
                try
                {
                    // A failure stopping one routine is logged and the loop goes on to the rest.
                    GameCoroutineManager.StopCoroutine(coroutine);
                }
                catch (Exception ex)
                {
                    Log.Warning($"RimChess: Error stopping coroutine during cleanup: {ex}");
                }
            }
            // Cleared after the loop because the loop iterates a copy.
            activeCoroutines.Clear();
            
            // Clear API cache
            ChessAPIHandler.ClearCache();
            
            // The API cache is emptied, so later AI move requests begin with an empty cache.
            Log.Message("RimChess: Force cleanup completed");
        }
        
        /// <summary>
        /// Save/load game state
        /// </summary>
        public override void ExposeData()
        {
            // ExposeData runs on both save and load.
            base.ExposeData();
            
            // Deep mode writes each session's own fields into the save, so every session type must
            // support deep saving.
            Scribe_Collections.Look(ref activeGames, "activeGames", LookMode.Deep);
            
            // A save without this node loads null, so an empty list is substituted to keep the
            // rest of the class null-free.
            if (activeGames == null)
                activeGames = new List<ChessGameSession>();
            // The table saves the same session too; after loading both hold the table's copy.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
                activeGames = activeGames.Select(g => g.table?.CurrentGame?.gameId == g.gameId ? g.table.CurrentGame : g).ToList();
            
            // Don't save/load coroutines or delayed actions - they should be recreated as needed.
            // They are reset only when loading, so those running or queued at a save go on.
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                activeCoroutines = new List<Coroutine>();
                pendingJobAssignments = new List<DelayedJobAssignment>();
                pendingWindowOpenings = new List<DelayedWindowOpening>();
            }
            
            // Also logged on save, where the count is the number of sessions written.
            DebugLog($"ExposeData: {activeGames.Count} games loaded");
        }
        
        /// <summary>
        /// Get colony chess leaderboard
        /// </summary>
        public List<(Pawn pawn, int elo, string rank)> GetColonyLeaderboard()
        {
            // Builds a rating table for colonists spawned on the current map; other maps are not
            // included.
            var leaderboard = new List<(Pawn pawn, int elo, string rank)>();
            
            // Uses the current map, so the result changes with whichever map the player is
            // viewing.
            foreach (var pawn in Find.CurrentMap.mapPawns.FreeColonistsSpawned)
            {
                // Only pawns with an Intellectual skill record are listed; pawns without a skills
                // tracker are skipped.
                if (pawn.skills?.GetSkill(SkillDefOf.Intellectual) != null)
                {
                    int elo = GetPlayerELO(pawn);
                    
                    // Player rank based on ELO
                    string rank;
                    // Thresholds are checked from the top down, so 1850 becomes Expert and exactly
                    // 1200 becomes Amateur.
                    if (elo >= 2200) rank = "Grandmaster";
                    else if (elo >= 2000) rank = "Master";
                    else if (elo >= 1800) rank = "Expert";
                    else if (elo >= 1600) rank = "Advanced";
                    else if (elo >= 1400) rank = "Intermediate";
                    else if (elo >= 1200) rank = "Amateur";
                    else if (elo >= 800) rank = "Novice";
                    else rank = "Beginner";
                    
                    leaderboard.Add((pawn, elo, rank));
                }
            }
            
            // Sorted highest first; OrderByDescending is stable, so equal ratings keep map order.
            return leaderboard.OrderByDescending(x => x.elo).ToList();
        }
        
        /// <summary>
        /// Debug method to log current state
        /// </summary>
        public void DebugInfo()
        {
            // Writes a one-off snapshot of sessions, coroutines, the API cache and the leaderboard
            // to the log.
            Log.Message($"=== RimChess Debug Info ===");
            Log.Message($"Active Games: {activeGames.Count}");
            Log.Message($"Active Coroutines: {activeCoroutines.Count}");
            Log.Message($"API Cache: {ChessAPIHandler.GetCacheStatistics()}");
            
            foreach (var game in activeGames)
            {
                var playerName = game.player1?.Name?.ToStringShort ?? "Unknown";
                Log.Message($"  Game {game.gameId}: {playerName} vs AI ({game.aiDifficulty}), " +
                          $"State: {game.board.CurrentState}, Moves: {game.totalMoves}, " +
                          $"AI Thinking: {game.waitingForAIMove}");
            }
            
            var leaderboard = GetColonyLeaderboard();
            Log.Message($"Colony Chess Leaderboard:");
            // Only the top five entries of the sorted leaderboard are printed.
            foreach (var (pawn, elo, rank) in leaderboard.Take(5))
            {
                Log.Message($"  {pawn.Name.ToStringShort}: {elo} ({rank})");
            }
        }
        
        /// <summary>
        /// Simple data structures for delayed actions
        /// </summary>
        private class DelayedJobAssignment
        {
            /// <summary>
            /// Table and pawns are kept as references and checked for destruction only when the
            /// entry comes due.
            /// </summary>
            public Building_ChessTable table;
            public Pawn player;
            public Pawn opponent;
            public int scheduledTick;
            
            public DelayedJobAssignment(Building_ChessTable table, Pawn player, Pawn opponent, int delayTicks)
            {
                this.table = table;
                this.player = player;
                this.opponent = opponent;
                // scheduledTick is absolute game time, so a delay of 60 at tick 1000 is due at
                // tick 1060.
                this.scheduledTick = Find.TickManager.TicksGame + delayTicks;
            }
        }
        
        /// <summary>
        /// Holds the session and pawn for a window to open at a later tick; it is never saved.
        /// </summary>
        private class DelayedWindowOpening
        {
            public ChessGameSession game;
            public Pawn player;
            public int scheduledTick;
            
            public DelayedWindowOpening(ChessGameSession game, Pawn player, int delayTicks)
            {
                this.game = game;
                this.player = player;
                // Computed the same way as for job assignments, from the tick at construction.
                this.scheduledTick = Find.TickManager.TicksGame + delayTicks;
            }
        }
    }
    
    /// <summary>
    /// Custom coroutine manager that works with RimWorld's game loop
    /// </summary>
    public static class GameCoroutineManager
    {
        /// <summary>
        /// Null when static setup failed, which StartCoroutine checks before every call.
        /// </summary>
        private static MonoBehaviour coroutineRunner;
        
        /// <summary>
        /// Runs once, on first use of this class, creating the host object that every chess
        /// coroutine runs on.
        /// </summary>
        static GameCoroutineManager()
        {
            try
            {
                // Create a dummy GameObject to run coroutines
                var runnerGO = new GameObject("ChessCoroutineRunner");
                // DontDestroyOnLoad keeps the runner alive across scene changes such as loading
                // another save, so routines are not torn down with the scene.
                UnityEngine.Object.DontDestroyOnLoad(runnerGO);
                // The runner is an empty MonoBehaviour; it exists only because Unity coroutines
                // must run on a component.
                coroutineRunner = runnerGO.AddComponent<CoroutineRunner>();
                
                Log.Message("RimChess: Coroutine manager initialized");
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Failed to initialize coroutine manager: {ex}");
            }
        }
        
        /// <summary>
        /// Returns null instead of throwing when the runner is missing or Unity rejects the
        /// routine.
        /// </summary>
        public static Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            try
            {
                // After a failed static setup this check fails on every call, since the static
                // constructor does not run again.
                if (coroutineRunner == null)
                {
                    Log.Error("RimChess: Coroutine runner is null");
                    return null;
                }
                
                // The routine is advanced by Unity's update loop, independent of the RimWorld tick
                // or pause state.
                return coroutineRunner.StartCoroutine(routine);
            }
            catch (Exception ex)
            {
                Log.Error($"RimChess: Error starting coroutine: {ex}");
                return null;
            }
        }
        
        /// <summary>
        /// Null handles and a missing runner make this a no-op; failures are logged as warnings.
        /// </summary>
        public static void StopCoroutine(Coroutine coroutine)
        {
            try
            {
                // Both checks are needed, because Unity's StopCoroutine requires a live component
                // and a real handle.
                if (coroutineRunner != null && coroutine != null)
                {
                    coroutineRunner.StopCoroutine(coroutine);
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"RimChess: Error stopping coroutine: {ex}");
            }
        }
        
        /// <summary>
        /// MonoBehaviour that runs coroutines
        /// </summary>
        private class CoroutineRunner : MonoBehaviour
        {
            /// <summary>
            /// Logs when Unity destroys the runner, after which coroutines can no longer be started
            /// until the game restarts.
            /// </summary>
            private void OnDestroy()
            {
                Log.Message("RimChess: Coroutine runner destroyed");
            }
        }
    }
}
