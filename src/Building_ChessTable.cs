/*
 * Implements a chess table building that takes a pawn from choosing a game mode and opponent,
 * through seating, to a running ChessGameSession, and then watches that session. Float menus open
 * the settings dialog, which stores the pending player, opponent and mode and sets
 * waitingForPlayers. StartNewGameSetup then assigns adjacent chairs and gives out jobs, either at
 * once or after a delay through GameComponent_ChessManager. OnPlayerSeated turns the pending setup
 * into a session once every required pawn is at its spot. Tick pauses and ends abandoned sessions,
 * and the pending fields, chair map and session are all written to the save.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RimWorld;
using RimChess.Chess;
using RimChess.Online;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace RimChess
{
    public class Building_ChessTable : Building
    {
        /// <summary>
        /// The running session; it is owned by this table and saved deeply. It is null between
        /// games.
        /// </summary>
        private ChessGameSession currentGame;
        /// <summary>
        /// The pawn who started the setup. It is cleared once the game starts, so it only means
        /// something while waitingForPlayers is true.
        /// </summary>
        private Pawn pendingPlayer;
        /// <summary>
        /// Null means a game against the AI. Many branches below choose between the one-player and
        /// two-player paths by this field alone.
        /// </summary>
        private Pawn pendingOpponent;
        private GameMode pendingGameMode;
        private bool waitingForPlayers = false;
        /// <summary>
        /// Holds the tick of the last Tick check, and is also set to the current tick when a setup
        /// begins.
        /// </summary>
        private int lastPlayerCheckTick = 0;
        /// <summary>Tick at which the pending setup began; the setup is cancelled 7200 ticks later.</summary>
        private int setupStartTick = 0;
        /// <summary>
        /// Maps each player to the chair they should walk to. A pawn with no entry uses the table's
        /// interaction cell instead.
        /// </summary>
        private Dictionary<Pawn, Building> assignedChairs = new Dictionary<Pawn, Building>();
        private List<Pawn> chairPawnsWorkingList;
        private List<Building> chairsWorkingList;
        private HashSet<Pawn> pawnsWithJobs = new HashSet<Pawn>(); // Track which pawns have started their jobs

        /// <summary>
        /// A paused session still counts as active even if its board has left InProgress or Check.
        /// This keeps the table occupied until the session is ended.
        /// </summary>
        public bool HasActiveGame => currentGame != null && (currentGame.board.CurrentState == GameState.InProgress || currentGame.board.CurrentState == GameState.Check || currentGame.isPaused);
        public bool IsWaitingForPlayers => waitingForPlayers;
        public ChessGameSession CurrentGame => currentGame;

        private void DebugLog(string message)
        {
            var settings = RimChessMod.Settings;
            // Returning here first means logTableInteractions alone logs nothing while debugLevel
            // is None.
            if (settings.debugLevel == DebugLevel.None) return;
            if (settings.logTableInteractions || settings.debugLevel >= DebugLevel.Basic)
            {
                Log.Message($"RimChess [Table-DEBUG]: {message}");
            }
        }

        private void DebugLogMultiplayer(string message)
        {
            var settings = RimChessMod.Settings;
            // Unlike DebugLog there is no None check, so logMultiplayerSync logs even when
            // debugLevel is None.
            if (settings.logMultiplayerSync || settings.debugLevel >= DebugLevel.Detailed)
            {
                Log.Message($"RimChess [Table-Multiplayer]: {message}");
            }
        }

        private void DebugLogPerformance(string message)
        {
            var settings = RimChessMod.Settings;
            if (settings.enablePerformanceLogging || settings.debugLevel == DebugLevel.Verbose)
            {
                Log.Message($"RimChess [Table-Performance]: {message}");
            }
        }

        public override void Tick()
        {
            base.Tick();

            // The body runs at most once per 240 ticks. Everything below, including the
            // abandonment timeout, is checked only at that rate.
            if (Find.TickManager.TicksGame > lastPlayerCheckTick + 240) // Check every 4 seconds
            {
                lastPlayerCheckTick = Find.TickManager.TicksGame;
                // Lets the session refresh its paused flag from where its players are. This is
                // skipped while a setup is still pending.
                if (HasActiveGame && !IsWaitingForPlayers)
                {
                    currentGame?.UpdatePausedState();
                }

                if (waitingForPlayers && pendingPlayer != null && Find.TickManager.TicksGame - setupStartTick > 7200)
                {
                    DebugLog("Players did not arrive for chess setup. Cleaning up...");
                    CancelGameSetup();
                    return;
                }

                // The game ends once it has stayed paused for more than 7200 ticks after the
                // leaving pawn's recorded tick. EndCurrentGame also resets any setup state.
                if (HasActiveGame && currentGame.isPaused && Find.TickManager.TicksGame - currentGame.lastTickPawnLeft > 7200)
                {
                    DebugLog($"{currentGame.pawnWhoLeft?.Name.ToStringShort ?? "A player"} abandoned the game mid-play. Ending game.");
                    EndCurrentGame();
                }
            }
        }

        public override IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn)
        {
            foreach (var option in base.GetFloatMenuOptions(selPawn))
            {
                yield return option;
            }

            // A pawn that cannot reach the interaction cell gets only a disabled option, and the
            // menu stops there.
            if (!selPawn.CanReach(this, Verse.AI.PathEndMode.InteractionCell, Danger.Some))
            {
                yield return new FloatMenuOption("CannotUseNoPath".Translate(), null);
                yield break;
            }

            if (HasActiveGame)
            {
                var game = this.CurrentGame;
                // Only the two registered players get game actions; anyone else sees a disabled
                // "Table occupied" entry.
                if (game.player1 == selPawn || game.player2 == selPawn)
                {
                    // Player is registered in the game, but may not be at the board
                    if (selPawn.jobs?.curJob?.def != DefDatabase<JobDef>.GetNamed("PlayChess") && 
                        selPawn.jobs?.curJob?.def != DefDatabase<JobDef>.GetNamed("ChessPartner"))
                    {
                        // A player who wandered off is sent back with the matching job. Player1
                        // gets PlayChess, and player2 gets the partner job aimed at player1.
                        yield return new FloatMenuOption("Return to chess game", () => {
                            if (game.player1 == selPawn) {
                                StartMainPlayerJob(selPawn);
                            } else if (game.player2 == selPawn) {
                                StartChessPartnerJob(selPawn, game.player1);
                            }
                        });
                    }
                    else if (game.CanPlayerMove(selPawn))
                    {
                        // The move window opens only while the pawn is already in a chess job and
                        // the session says it may move.
                        yield return new FloatMenuOption("Make your move (Open UI)", () => { Find.WindowStack.Add(new Window_Chess(game, selPawn)); });
                    }
                    else
                    {
                        yield return new FloatMenuOption("Wait for opponent's move", null);
                    }
                }
                else
                {
                    yield return new FloatMenuOption("Table occupied", null);
                }
            }
            else if (waitingForPlayers)
            {
                yield return new FloatMenuOption("Game setup in progress...", null);
            }
            else
            {
                // A free table offers a submenu. Online play goes to login or matchmaking, and
                // each local mode goes on to opponent selection with its GameMode.
                yield return new FloatMenuOption("Play chess...", () => {
                    List<FloatMenuOption> options = new List<FloatMenuOption>
                    {
                        // Option to play online instead of locally
                        new FloatMenuOption("Play online chess...", () => {
                            OpenOnlineChessLogin(selPawn);
                        }),
                        // Game mode submenu
                        new FloatMenuOption("Casual Game", () => { OpenOpponentSelection(selPawn, GameMode.Normal); }),
                        new FloatMenuOption("Ranked Game", () => { OpenOpponentSelection(selPawn, GameMode.Ranked); }),
                        new FloatMenuOption("DEATH MATCH", () => { OpenOpponentSelection(selPawn, GameMode.DeathMatch); })
                    };
                    Find.WindowStack.Add(new FloatMenu(options));
                });
            }
        }

        private void OpenOnlineChessLogin(Pawn player)
        {
            var networkManager = NetworkManager.Instance;
            
            // Check if NetworkManager is available and user is already connected
            if (networkManager != null && networkManager.IsConnected && networkManager.IsAuthenticated)
            {
                DebugLog($"User already connected and authenticated, opening matchmaking for {player.Name}");
                Find.WindowStack.Add(new Window_OnlineMatchmaking(player, this));
            }
            else
            {
                DebugLog($"User not connected or not authenticated, opening login window for {player.Name}");
                Find.WindowStack.Add(new Window_OnlineLogin(player, this));
            }
        }

        private void OpenOpponentSelection(Pawn player, GameMode mode)
        {
            var opponentOptions = new List<FloatMenuOption>();

            // Option for single player mode
            opponentOptions.Add(new FloatMenuOption("AI Opponent", () => { OpenGameSettingsDialog(player, null, mode); }));

            // Option for two player mode
            List<Pawn> possiblePartners = GetNearbyPawns(player);
            if (possiblePartners.Any())
            {
                // This is a disabled header entry that only labels the colonist entries after it.
                opponentOptions.Add(new FloatMenuOption("--- Nearby Colonists ---", null));
                foreach (var partner in possiblePartners)
                {
                    opponentOptions.Add(new FloatMenuOption($"{partner.Name.ToStringShort}", () => { OpenGameSettingsDialog(player, partner, mode); }));
                }
            }
            Find.WindowStack.Add(new FloatMenu(opponentOptions));
        }
        
        private List<Building> GetAvailableChairs()
        {
            var chairs = new List<Building>();
            // Chairs are gathered in the order the adjacent cells are listed.
            // AssignChairsToPlayers gives the first one to the main player and the second to the
            // opponent.
            foreach(var c in GenAdj.CellsAdjacent8Way(this))
            {
                if(c.InBounds(this.Map))
                {
                    var building = c.GetFirstBuilding(this.Map);
                    // A chair counts only if it is sittable and has no pawn assigned as owner
                    // through CompAssignableToPawn. A building with no such component passes this
                    // check.
                    if(building != null && (building.def.building?.isSittable ?? false) && !(building.GetComp<CompAssignableToPawn>()?.AssignedPawnsForReading.Any() ?? false))
                    {
                        // A chair already occupied by any pawn on its cell is skipped.
                        if (!building.Position.GetThingList(this.Map).Any(t => t is Pawn))
                        {
                            chairs.Add(building);
                        }
                    }
                }
            }
            DebugLog($"Found {chairs.Count} available adjacent chairs.");
            return chairs;
        }

        private List<Pawn> GetNearbyPawns(Pawn excludePawn)
        {
            // Candidates must be spawned free colonists other than the selecting pawn. They need
            // an Intellectual skill record and a path to the interaction cell with Danger.None,
            // which is stricter than the Danger.Some check used for the menu itself.
            return this.Map.mapPawns.FreeColonistsSpawned
                .Where(p => p != excludePawn && p.skills?.GetSkill(SkillDefOf.Intellectual) != null && p.CanReach(this, PathEndMode.InteractionCell, Danger.None))
                .ToList();
        }

        public void OpenGameSettingsDialog(Pawn player, Pawn opponent, GameMode mode)
        {
            // This blocks a second setup while one is pending or a game is active, including a
            // paused one.
            if (HasActiveGame || waitingForPlayers)
            {
                Messages.Message("Chess table is already in use!", this, MessageTypeDefOf.RejectInput, true);
                return; 
            }

            // For 2-player games, require at least 2 chairs
            if (opponent != null && GetAvailableChairs().Count < 2)
            {
                Messages.Message("Cannot start a two-player game without at least two available chairs next to the table.", MessageTypeDefOf.RejectInput, true);
                return;
            }

            pendingPlayer = player;
            pendingOpponent = opponent;
            pendingGameMode = mode;
            // From here on the table reports a setup in progress, so other pawns' menus show that
            // state until the setup starts or is reset.
            waitingForPlayers = true;
            lastPlayerCheckTick = Find.TickManager.TicksGame;
            setupStartTick = lastPlayerCheckTick;

            DebugLog($"Opening settings dialog for {player.Name} vs {opponent?.Name?.ToStringShort ?? "AI"}. Setting waitingForPlayers=true.");
            Find.WindowStack.Add(new Window_ChessGameSettings(this, player, opponent, mode));
        }

        public bool IsPawnAtSpot(Pawn pawn)
        {
            // Dead or downed pawns are never counted as in place, so a downed player blocks
            // OnPlayerSeated from starting a game.
            if (pawn == null || pawn.Dead || pawn.Downed) return false;

            var chair = GetAssignedChair(pawn);
            // The target spot is the assigned chair if there is one, otherwise the interaction
            // cell. A pawn counts only when on exactly that cell.
            var targetPos = chair?.Position ?? this.InteractionCell;
            return pawn.Position == targetPos;
        }

        public void StartNewGameSetup(Pawn player, Pawn opponent, GameMode mode)
        {
            // Reset any existing setup
            ResetGameSetup();
            
            pendingPlayer = player;
            pendingOpponent = opponent;
            pendingGameMode = mode;
            waitingForPlayers = true;
            lastPlayerCheckTick = Find.TickManager.TicksGame;
            setupStartTick = lastPlayerCheckTick;
            
            DebugLog($"Starting game setup: {player.Name} vs {opponent?.Name?.ToStringShort ?? "AI"}");
            
            // Assign chairs first
            var availableChairs = GetAvailableChairs();
            // Chairs are assigned before jobs are given, so the jobs can look up each pawn's chair
            // through GetAssignedChair.
            AssignChairsToPlayers(availableChairs);
            
            // Use delayed job assignment for multiplayer games to ensure better synchronization
            if (opponent != null)
            {
                DebugLogMultiplayer("Setting up multiplayer chess game with enhanced synchronization");
                
                // Cancel any existing jobs first
                if (player.jobs?.curJob != null)
                {
                    // Both pawns' current jobs are ended by force so the ordered chess jobs given
                    // after the delay do not queue behind them.
                    player.jobs.EndCurrentJob(JobCondition.InterruptForced);
                }
                if (opponent.jobs?.curJob != null)
                {
                    opponent.jobs.EndCurrentJob(JobCondition.InterruptForced);
                }
                
                // Schedule delayed job assignment (60 ticks = 1 second)
                GameComponent_ChessManager.Instance?.ScheduleDelayedJobAssignment(this, player, opponent, 60);
            }
            else
            {
                // Single player game - start immediately
                DebugLog("Setting up single-player chess game vs AI");
                // The AI game needs only the main player's PlayChess job, given with no delay.
                StartMainPlayerJob(player);
            }
        }
        
        /// <summary>
        /// Execute the actual job assignment - called after a delay for better synchronization
        /// </summary>
        public void ExecuteJobAssignment(Pawn player, Pawn opponent)
        {
            DebugLogMultiplayer("Executing delayed job assignment for better synchronization");
            
            // Start main player job (PlayChess)
            bool playerJobStarted = StartMainPlayerJob(player);
            
            // Start partner job simultaneously 
            bool opponentJobStarted = StartChessPartnerJob(opponent, player);
            
            if (playerJobStarted && opponentJobStarted)
            {
                DebugLogMultiplayer($"Successfully assigned simultaneous chess jobs to {player.Name} and {opponent.Name}");
            }
            else
            {
                Log.Warning($"RimChess: Job assignment partially failed. Player: {playerJobStarted}, Opponent: {opponentJobStarted}");
                
                // If job assignment fails, clean up
                if (!playerJobStarted && !opponentJobStarted)
                {
                    CancelGameSetup();
                    Messages.Message("Failed to start chess game - pawns are busy with other tasks", MessageTypeDefOf.RejectInput, true);
                }
            }
        }

        private void AssignChairsToPlayers(List<Building> availableChairs)
        {
            // Clearing first means a pawn never keeps a chair from an earlier setup.
            assignedChairs.Clear();
            
            if (!availableChairs.Any()) 
            {
                DebugLog("No chairs available - players will stand.");
                return;
            }
            
            // Assign first available chair to main player
            assignedChairs[pendingPlayer] = availableChairs[0];
            DebugLog($"Assigned chair {availableChairs[0].Label} to {pendingPlayer.Name}.");

            // If second player exists and there's a second chair, assign it
            if (pendingOpponent != null && availableChairs.Count > 1)
            {
                assignedChairs[pendingOpponent] = availableChairs[1];
                DebugLog($"Assigned chair {availableChairs[1].Label} to {pendingOpponent.Name}.");
            }
        }

        public bool StartMainPlayerJob(Pawn player)
        {
            // The lookup passes false so a missing def gives a logged error and a false result
            // rather than an exception.
            var jobDef = DefDatabase<JobDef>.GetNamed("PlayChess", false);
            if (jobDef == null) 
            {
                Log.Error("RimChess: PlayChess JobDef not found!");
                return false;
            }
            
            // The job targets this table. CancelGameSetup later recognises the job by checking
            // targetA against the table.
            Job job = JobMaker.MakeJob(jobDef, new LocalTargetInfo(this));
            // Taken as an ordered job at the Misc tag. The result is false when the pawn's job
            // tracker refuses it.
            bool success = player.jobs.TryTakeOrderedJob(job, JobTag.Misc);
            if (success)
            {
                DebugLog($"Gave PlayChess job to main player {player.Name}");
            }
            else
            {
                Log.Warning($"RimChess: Failed to assign PlayChess job to {player.Name}");
            }
            return success;
        }

        public bool StartChessPartnerJob(Pawn partner, Pawn mainPlayer)
        {
            DebugLog($"Attempting to start chess partner job for {partner.Name}");
            
            // First try to use ChessPartner job
            var jobDef = DefDatabase<JobDef>.GetNamed("ChessPartner", false);
            if (jobDef == null) 
            {
                Log.Warning("RimChess: ChessPartner JobDef not found in XML Defs! Falling back to PlayChess job for the partner.");
                // Fallback: use PlayChess job for partner too
                jobDef = DefDatabase<JobDef>.GetNamed("PlayChess", false);
            }
            
            if (jobDef == null) 
            {
                Log.Error("RimChess: No chess jobs available at all!");
                return false;
            }

            Job job = JobMaker.MakeJob(jobDef, new LocalTargetInfo(this));
            bool success = partner.jobs.TryTakeOrderedJob(job, JobTag.Misc);
            if (success)
            {
                DebugLog($"Gave {jobDef.defName} job to partner {partner.Name}");
            }
            else
            {
                Log.Warning($"RimChess: Failed to assign {jobDef.defName} job to {partner.Name}");
            }
            return success;
        }

        public void RegisterPawnJobStarted(Pawn pawn)
        {
            // A pawn registered twice is counted once because this is a set. The set is emptied
            // only by ResetGameSetup.
            pawnsWithJobs.Add(pawn);
            DebugLog($"Registered job start for {pawn.Name}. Jobs started: {pawnsWithJobs.Count}");
            
            // For multiplayer games, check if both pawns have started their jobs
            if (pendingOpponent != null)
            {
                // Nulls are removed so the superset check works when either pending pawn is
                // missing.
                var requiredPawns = new HashSet<Pawn> { pendingPlayer, pendingOpponent };
                requiredPawns.RemoveWhere(p => p == null);
                
                // This only logs progress and does not start the game; the start comes from
                // OnPlayerSeated. For example, with just the opponent registered, the missing list
                // names the main player.
                if (pawnsWithJobs.IsSupersetOf(requiredPawns))
                {
                    DebugLogMultiplayer($"All {requiredPawns.Count} pawns have successfully started their chess jobs!");
                }
                else
                {
                    var missingPawns = requiredPawns.Except(pawnsWithJobs);
                    DebugLogMultiplayer($"Still waiting for jobs: {string.Join(", ", missingPawns.Select(p => p.Name))}");
                }
            }
            else
            {
                if (pendingPlayer != null && pawnsWithJobs.Contains(pendingPlayer))
                {
                    DebugLog("Single player job started successfully for chess vs AI");
                }
            }
        }

        public Building GetAssignedChair(Pawn pawn)
        {
            // Returns null for a pawn with no chair. Callers treat that as standing at the
            // interaction cell.
            assignedChairs.TryGetValue(pawn, out var chair);
            return chair;
        }

        public Pawn GetPendingPlayer()
        {
            return pendingPlayer;
        }

        public Pawn GetPendingOpponent()
        {
            return pendingOpponent;
        }


        public void OnPlayerSeated(Pawn pawn)
        {
            // Seating reports that arrive when no setup is pending are ignored, so a returning
            // player in a running game starts nothing.
            if (!waitingForPlayers) return;

            DebugLog($"{pawn.Name} is in position at the chess table");

            // Check if we're waiting for multiple players or just main player
            if (pendingOpponent != null)
            {
                // Two player game - check if both are seated
                bool mainPlayerSeated = IsPawnAtSpot(pendingPlayer);
                bool opponentSeated = IsPawnAtSpot(pendingOpponent);
                
                DebugLogMultiplayer($"Multiplayer seating status: Player1({pendingPlayer?.Name}) = {mainPlayerSeated}, Player2({pendingOpponent?.Name}) = {opponentSeated}");
                
                if (mainPlayerSeated && opponentSeated)
                {
                    DebugLog("Both players are seated! Chess game can begin.");
                    // Use default time control
                    int timeControl = RimChessMod.Settings?.defaultTimeControlMinutes ?? 30;
                    StartActualGame(timeControl, false, 0);
                }
                else
                {
                    // Names the first pawn not yet in place, checking the main player before the
                    // opponent.
                    string missingPlayer = !mainPlayerSeated ? (pendingPlayer?.Name?.ToStringShort ?? "Player1") : (pendingOpponent?.Name?.ToStringShort ?? "Player2");
                    DebugLog($"Still waiting for {missingPlayer} to be seated before starting chess game");
                }
            }
            else
            {
                // Single player game - start when main player is seated
                if (IsPawnAtSpot(pendingPlayer))
                {
                    DebugLog("Single player seated, chess vs AI can begin");
                    // Use default time control
                    int timeControl = RimChessMod.Settings?.defaultTimeControlMinutes ?? 30;
                    StartActualGame(timeControl, false, 0);
                }
            }
        }
        
        public void StartActualGame(int timeControlMinutes, bool enableIncrement, int incrementSeconds)
        {
            // Without a pending player there is nothing to build a session from, so the setup is
            // dropped.
            if (pendingPlayer == null)
            {
                Log.Error("RimChess: Cannot start game - no pending player.");
                ResetGameSetup();
                return;
            }

            DebugLog($"Starting actual chess game: {pendingPlayer.Name} vs {pendingOpponent?.Name?.ToStringShort ?? "AI"}");
            
            // Create the new game with user settings
            currentGame = new ChessGameSession(pendingPlayer, pendingOpponent, this, pendingGameMode)
            {
                timeControlMinutes = timeControlMinutes,
                incrementSeconds = enableIncrement ? incrementSeconds : 0
            };

            // Initialize time remaining
            int timeInSeconds = timeControlMinutes * 60;
            // The seconds are multiplied by 60 again for the stored value. For example, 30 minutes
            // gives 1800 seconds and then 108000 for each player.
            currentGame.player1TimeRemaining = timeInSeconds * 60;
            currentGame.player2TimeRemaining = timeInSeconds * 60;

            // The chess manager registers the session here. EndCurrentGame later unregisters it.
            GameComponent_ChessManager.Instance?.RegisterGame(currentGame);

            // Clearing this turns HasActiveGame into the table's busy state, and OnPlayerSeated
            // stops reacting.
            waitingForPlayers = false;
            DebugLog($"Game session {currentGame.gameId} started. waitingForPlayers=false.");

            // Get important information before clearing pendingPlayer
            string opponentName = pendingOpponent?.Name?.ToStringShort ?? "AI";
            
            // Any mode value other than the three named ones shows as plain "Chess".
            string modeText = pendingGameMode switch
            {
                GameMode.Normal => "Casual",
                GameMode.Ranked => "Ranked",
                GameMode.DeathMatch => "Death Match",
                _ => "Chess"
            };
            
            if (pendingOpponent != null)
            {
                Messages.Message($"{modeText} chess game started: {pendingPlayer.Name.ToStringShort} vs {opponentName}", this, MessageTypeDefOf.PositiveEvent);
                
                var memory = DefDatabase<ThoughtDef>.GetNamed("ChessVictory");
                if (memory != null)
                {
                    // Both pawns in a two-player game gain the ChessVictory memory, where they
                    // have mood needs.
                    pendingPlayer.needs?.mood?.thoughts?.memories?.TryGainMemory(memory, null);
                    pendingOpponent.needs?.mood?.thoughts?.memories?.TryGainMemory(memory, null);
                }

                DebugLog($"Multiplayer {modeText} game initialized successfully");
            }
            else
            {
                Messages.Message($"{modeText} chess game vs AI started: {pendingPlayer.Name.ToStringShort}", this, MessageTypeDefOf.PositiveEvent);
                DebugLog($"Single-player {modeText} game vs AI initialized successfully");
            }

            // Clean up regardless
            Pawn tempPendingPlayer = pendingPlayer; // Keep reference before clearing
            
            // The pending pawns are cleared only after the session and messages no longer need
            // them.
            pendingPlayer = null;
            pendingOpponent = null;

            // Auto-open chess window for the main player after a longer delay to ensure jobs are set up
            if (tempPendingPlayer != null && currentGame != null)
            {
                DebugLog($"Auto-opening chess window for {tempPendingPlayer.Name}");
                // The window opens through the chess manager 120 ticks later rather than at once,
                // using the saved main player reference.
                GameComponent_ChessManager.Instance?.ScheduleDelayedWindowOpening(currentGame, tempPendingPlayer, 120); // 2 second delay
            }
        }

        public void CancelGameSetup()
        {
            DebugLog("Cancelling game setup.");
            // Only jobs aimed at this table are ended. A pawn that has already moved on to other
            // work is left alone.
            if (pendingPlayer?.jobs?.curJob?.targetA.Thing == this)
            {
                pendingPlayer.jobs.EndCurrentJob(JobCondition.InterruptForced);
            }
            if (pendingOpponent?.jobs?.curJob?.targetA.Thing == this)
            {
                pendingOpponent.jobs.EndCurrentJob(JobCondition.InterruptForced);
            }
            // The pending state is cleared after the jobs are ended, because the checks above read
            // pendingPlayer and pendingOpponent.
            ResetGameSetup();
        }

        private void ResetGameSetup()
        {
            waitingForPlayers = false;
            pendingPlayer = null;
            pendingOpponent = null;
            assignedChairs.Clear();
            pawnsWithJobs.Clear();
            // Resetting to zero makes the next Tick check run at once, since any current tick is
            // past 240.
            lastPlayerCheckTick = 0;
            DebugLog("Game setup has been reset.");
        }

        public void EndCurrentGame()
        {
            DebugLog($"Ending current game session.");
            if (currentGame != null)
            {
                // The session is unregistered before the reference is dropped. Calling this with
                // no game still resets the setup state.
                GameComponent_ChessManager.Instance?.UnregisterGame(currentGame);
                currentGame = null;
            }
            ResetGameSetup();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // The session is saved deeply as part of this table. Pawns and chairs are saved only
            // as references to objects the map saves itself.
            Scribe_Deep.Look(ref currentGame, "currentGame");
            Scribe_Values.Look(ref waitingForPlayers, "waitingForPlayers");
            Scribe_Values.Look(ref setupStartTick, "setupStartTick");
            Scribe_References.Look(ref pendingPlayer, "pendingPlayer");
            Scribe_References.Look(ref pendingOpponent, "pendingOpponent");
            Scribe_Values.Look(ref pendingGameMode, "pendingGameMode");
            // Both keys and values are saved as references, loaded through the two working lists.
            // This needs the pawns and chair buildings to exist in the same save.
            Scribe_Collections.Look(ref assignedChairs, "assignedChairs", LookMode.Reference, LookMode.Reference, ref chairPawnsWorkingList, ref chairsWorkingList);
            
            // After loading, a missing chair map is replaced with an empty one. pawnsWithJobs is
            // not written to the save, so it starts empty after load.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (assignedChairs == null) assignedChairs = new Dictionary<Pawn, Building>();
                if (pawnsWithJobs == null) pawnsWithJobs = new HashSet<Pawn>();
            }
        }

        public override string GetInspectString()
        {
            var sb = new StringBuilder();
            sb.Append(base.GetInspectString());

            // The pending setup takes priority, so during setup the inspect text never shows game
            // details.
            if (waitingForPlayers)
            {
                // A line break is added only when the base class already wrote text.
                if(sb.Length > 0) sb.AppendLine();
                sb.Append("Setting up chess game: ");
                sb.Append(pendingPlayer?.Name?.ToStringShort ?? "...");
                sb.Append(" vs ");
                sb.Append(pendingOpponent?.Name?.ToStringShort ?? "AI");
            }
            else if (HasActiveGame)
            {
                if(sb.Length > 0) sb.AppendLine();
                sb.AppendLine($"Chess game in progress ({currentGame.mode})");
                sb.AppendLine(currentGame.player1.Name.ToStringShort + " vs " + (currentGame.player2?.Name?.ToStringShort ?? "AI"));
                
                if(currentGame.isPaused)
                {
                    // The pause line takes the place of "Check!"; a paused game in check shows
                    // only the pause.
                    sb.AppendLine("Game Paused (waiting for " + (currentGame.pawnWhoLeft?.Name.ToStringShort ?? "player") + " to return)");
                }
                else if(currentGame.board.CurrentState == GameState.Check)
                {
                    sb.AppendLine("Check!");
                }

                // A null current pawn together with IsAITurn means the AI is to move. If neither
                // holds, no turn line is added.
                var current = currentGame.GetCurrentPlayerActual();
                if(current != null)
                {
                    sb.Append(current.Name.ToStringShort + "'s turn");
                }
                else if(currentGame.IsAITurn())
                {
                    sb.Append("AI is thinking...");
                }
            }
            
            // TrimEnd drops the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }
}
