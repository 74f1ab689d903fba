/*
 * Drives a colonist through a chess session at a table. The pawn reserves the table, and its
 * assigned chair if it can, then walks to that chair or to the table's interaction cell. It stays
 * there until the table is neither waiting for players nor running a game. While waiting it gains
 * a little recreation; during an active game it gains recreation, Intellectual experience and,
 * when player2 is set, Social experience, scaled by settings, game mode and skill gap. The toils
 * must run in order, because the instant setup toil sets targetB before the goto toil reads it,
 * and both concrete drivers share this behaviour unchanged.
 */
using RimChess.Chess;
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using Verse.AI;
using RimWorld;

namespace RimChess
{
    /// <summary>
    /// Enhanced chess job driver with improved multiplayer support
    /// </summary>
    public abstract class JobDriver_Chess : JobDriver
    {
        /// <summary>
        /// Casts the job's first target to the table; it yields null when that target holds no
        /// thing, which the fail condition and the null checks below rely on, while a thing of
        /// another type would throw here.
        /// </summary>
        protected Building_ChessTable ChessTable => (Building_ChessTable)job.targetA.Thing;

        // Enhanced debugging methods that leverage existing system
        protected void DebugLog(string message)
        {
            // Logs nothing at DebugLevel.None; otherwise it logs when job-driver logging is on or
            // the level is Verbose or higher, so the comparison depends on the order of the
            // DebugLevel members.
            var settings = RimChessMod.Settings;
            if (settings.debugLevel == DebugLevel.None) return;
            if (settings.logJobDriverActions || settings.debugLevel >= DebugLevel.Verbose)
                Log.Message($"RimChess [JobDriver-{GetType().Name}] {pawn.Name}: {message}");
        }

        /// <summary>
        /// Unlike DebugLog, this has no early exit at None: the performance flag alone enables it,
        /// and otherwise it logs only at exactly Verbose.
        /// </summary>
        protected void DebugLogPerformance(string message)
        {
            var settings = RimChessMod.Settings;
            if (settings.enablePerformanceLogging || settings.debugLevel == DebugLevel.Verbose)
                Log.Message($"RimChess [Performance-JobDriver] {pawn.Name}: {message}");
        }

        /// <summary>
        /// The multiplayer flag alone enables these messages even at level None; otherwise they
        /// appear at Verbose or higher.
        /// </summary>
        protected void DebugLogMultiplayer(string message)
        {
            var settings = RimChessMod.Settings;
            if (settings.logMultiplayerSync || settings.debugLevel >= DebugLevel.Verbose)
                Log.Message($"RimChess [Multiplayer-JobDriver] {pawn.Name}: {message}");
        }

        /// <summary>
        /// Only the table reservation is required, and failing it cancels the job before any toil
        /// runs. A refused or missing chair does not fail the job. The multi-pawn block below only
        /// counts and logs; it changes no state.
        /// </summary>
        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            DebugLog("Attempting to make pre-toil reservations");
            
            // Reserves the table for this pawn for up to two pawns, both players, with stack count 0
            // and layer; errorOnFailed decides whether a refusal is reported as an error.
            if (!pawn.Reserve(job.targetA, job, 2, 0, null, errorOnFailed))
            {
                DebugLog("Failed to reserve chess table");
                return false;
            }

            // Reserve the assigned chair
            var assignedChair = ChessTable?.GetAssignedChair(pawn);
            if (assignedChair != null)
            {
                if (pawn.Reserve(assignedChair, job, 1, -1, null, errorOnFailed))
                {
                    DebugLog($"Successfully reserved assigned chair {assignedChair.Label}");
                }
                else
                {
                    DebugLog($"Could not reserve assigned chair {assignedChair.Label}, will stand at table");
                }
            }
            else
            {
                DebugLog("No assigned chair, will use table interaction cell");
            }

            // Check if this is a multiplayer setup and log it
            var table = ChessTable;
            if (table?.IsWaitingForPlayers == true)
            {
                var pendingPlayer = table.GetPendingPlayer();
                var pendingOpponent = table.GetPendingOpponent();
                
                if (pendingOpponent != null && (pawn == pendingPlayer || pawn == pendingOpponent))
                {
                    var playersReserved = 0;
                    // A pending pawn counts once its current job targets this table, so the log
                    // reads 1/2 while the other pawn is still on a different job.
                    if (pendingPlayer?.jobs?.curJob?.targetA.Thing == table) playersReserved++;
                    if (pendingOpponent?.jobs?.curJob?.targetA.Thing == table) playersReserved++;
                    
                    DebugLog($"Multi-pawn setup: {playersReserved}/2 pawns have reserved the table");
                }
            }

            DebugLog("Pre-toil reservations completed successfully");
            return true;
        }

        /// <summary>
        /// Yields three toils in order: an instant setup that picks the destination, a walk to it,
        /// and a wait that never completes by itself and ends only through EndJobWith.
        /// </summary>
        protected override IEnumerable<Toil> MakeNewToils()
        {
            DebugLog("Starting chess job with enhanced multi-pawn support");

            // Fail conditions
            this.FailOnDespawnedNullOrForbidden(TargetIndex.A);
            // These conditions are registered on the driver rather than on one toil, so the
            // despawn, forbid and null checks apply to the setup, the walk and the wait alike.
            this.FailOn(() => ChessTable == null);

            // PHASE 1: Setup destination based on assigned chairs
            var setupDestination = new Toil
            {
                initAction = delegate
                {
                    var table = ChessTable;
                    if (table == null)
                    {
                        DebugLog("Chess table not found during setup");
                        EndJobWith(JobCondition.Incompletable);
                        return;
                    }

                    // Use assigned chair if available, otherwise table interaction cell
                    var assignedChair = table.GetAssignedChair(pawn);
                    // targetB must be set here because the goto toil reads TargetIndex.B. The
                    // assigned chair is chosen whether or not its reservation succeeded, and the
                    // interaction cell is used only when no chair is assigned.
                    job.targetB = assignedChair != null ? 
                        new LocalTargetInfo(assignedChair) : 
                        new LocalTargetInfo(table.InteractionCell);

                    var location = assignedChair != null ? $"Chair at {assignedChair.Position}" : $"Interaction Cell at {table.InteractionCell}";
                    DebugLog($"Destination set to: {location}");

                    // Multi-pawn setup indicators
                    if (table.IsWaitingForPlayers)
                    {
                        var player = table.GetPendingPlayer();
                        var opponent = table.GetPendingOpponent();
                        
                        // Only one of the two pending participants registers its job start, and
                        // only when an opponent exists.
                        if (opponent != null && (pawn == player || pawn == opponent))
                        {
                            DebugLog($"Multi-pawn chess setup detected. Player: {player?.Name}, Opponent: {opponent?.Name}");
                            table.RegisterPawnJobStarted(pawn);
                        }
                    }
                },
                defaultCompleteMode = ToilCompleteMode.Instant
            };
            yield return setupDestination;

            // PHASE 2: Goto to destination (chair or interaction cell)
            yield return Toils_Goto.GotoCell(TargetIndex.B, PathEndMode.OnCell)
                .FailOn(() => {
                    var table = ChessTable;
                    if (table == null) {
                        DebugLog("Table despawned while traveling");
                        return true;
                    }
                    
                    // The walk fails once the table is neither collecting players nor hosting a
                    // game, so the pawn stops travelling to a table that has no session.
                    bool shouldFail = !table.IsWaitingForPlayers && !table.HasActiveGame;
                    if (shouldFail) {
                        DebugLog("Table no longer waiting for players or has no active game");
                    }
                    return shouldFail;
                });

            // PHASE 3: Wait/Sit at chess table with enhanced session management
            var waitingToil = new Toil
            {
                tickAction = delegate
                {
                    var table = ChessTable;
                    
                    // The same condition that fails the walk ends this toil as Succeeded instead,
                    // because the wait has no other way to complete.
                    if (table == null || (!table.IsWaitingForPlayers && !table.HasActiveGame)) {
                        DebugLog("Chess session ended, finishing job");
                        EndJobWith(JobCondition.Succeeded);
                        return;
                    }

                    // Face the table
                    pawn.rotationTracker.FaceTarget(table);
                    PawnUtility.GainComfortFromCellIfPossible(pawn, true);

                    // Handle multi-pawn positioning
                    if (table.IsWaitingForPlayers)
                    {
                        var player = table.GetPendingPlayer();
                        var opponent = table.GetPendingOpponent();
                        
                        // This runs on every waiting tick, not once, so the table receives
                        // repeated seat notifications for the same pawn.
                        table.OnPlayerSeated(pawn);
                        
                        if (opponent != null)
                        {
                            bool playerAtSpot = table.IsPawnAtSpot(player);
                            bool opponentAtSpot = table.IsPawnAtSpot(opponent);
                            
                            if (playerAtSpot && opponentAtSpot)
                            {
                                DebugLogMultiplayer("Both pawns are ready for multiplayer chess!");
                            }
                            else
                            {
                                // Names whoever is not yet at their spot: the opponent when the
                                // player is already there, otherwise the player, with placeholder
                                // labels for pawns without a name.
                                var missingPlayer = playerAtSpot ? (opponentAtSpot ? "unknown" : opponent?.Name?.ToStringShort ?? "Player2") : (player?.Name?.ToStringShort ?? "Player1");
                                // IsHashIntervalTick(600) is true once every 600 ticks, offset by
                                // the pawn's id so that different pawns do not all log on the same
                                // tick.
                                if (pawn.IsHashIntervalTick(600))
                                {
                                    DebugLogMultiplayer($"Waiting for {missingPlayer} to reach the chess table");
                                }
                            }
                        }
                        
                        // Light joy gain while waiting for opponent (configurable)
                        if (pawn.IsHashIntervalTick(600))
                        {
                            // Waiting joy is 0.001 per 600-tick interval times the recreation
                            // multiplier, so a multiplier of 2 gives 0.002 per interval.
                            pawn.needs.joy?.GainJoy(0.001f * RimChessMod.Settings.recreationValueMultiplier, DefDatabase<JoyKindDef>.GetNamed("ChessPlaying"));
                        }
                    }
                    else if (table.HasActiveGame)
                    {
                        // Make sure the pawn is part of the active game
                        var gameSession = table.CurrentGame;
                        // A pawn whose table hosts a game it does not play in leaves with
                        // Succeeded instead of joining it.
                        if (gameSession == null || (gameSession.player1 != pawn && gameSession.player2 != pawn))
                        {
                            DebugLog("Pawn is not part of the active game");
                            EndJobWith(JobCondition.Succeeded);
                            return;
                        }
                        
                        // Active game - gain joy and learn skills based on configuration
                        if (pawn.IsHashIntervalTick(300)) // Every 5 seconds
                        {
                            // With a multiplier of 1, the base is 0.004; against another pawn it
                            // becomes 0.005, and in Ranked mode it becomes 0.00575 for each
                            // 300-tick interval.
                            var joyGain = 0.004f * RimChessMod.Settings.recreationValueMultiplier;
                            
                            // Bonus joy for multiplayer games
                            if (gameSession.player2 != null)
                            {
                                joyGain *= 1.25f; // 25% bonus for multiplayer
                            }
                            
                            // Game mode bonus
                            float gameModeBonus = gameSession.mode switch
                            {
                                GameMode.Normal => 1.0f,
                                GameMode.Ranked => 1.15f,
                                GameMode.DeathMatch => 0.85f,
                                _ => 1.0f
                            };
                            
                            joyGain *= gameModeBonus;
                            
                            pawn.needs.joy?.GainJoy(joyGain, DefDatabase<JoyKindDef>.GetNamed("ChessPlaying"));
                            
                            // Skill learning based on opponent strength and game configuration
                            var intellectualSkill = pawn.skills?.GetSkill(SkillDefOf.Intellectual);
                            if (intellectualSkill != null)
                            {
                                int xpGain = 8; // Base XP
                                
                                // XP scaling based on current skill level (diminishing returns)
                                float skillLevelMultiplier = intellectualSkill.Level switch
                                {
                                    < 5 => 1.5f,   // Rapid gain for beginners
                                    < 10 => 1.2f,  // Moderate gain for intermediate
                                    < 15 => 1.0f,  // Normal gain for advanced
                                    _ => 0.8f       // Reduced gain for experts
                                };
                                
                                // Game mode XP bonus
                                float modeXPMultiplier = gameSession.mode switch
                                {
                                    GameMode.Normal => 1.0f,
                                    GameMode.Ranked => 1.3f,      // More XP from ranked
                                    GameMode.DeathMatch => 1.1f,  // Slightly more for high stakes
                                    _ => 1.0f
                                };
                                
                                // Bonus XP from harder opponents
                                float opponentBonus = 1.0f;
                                if (gameSession.IsAIGame || gameSession.player2 != null)
                                {
                                    // Reads player2's Intellectual level. If player2 or its skill
                                    // is missing, it falls back to aiDifficulty divided by 200
                                    // with integer division, so 1300 gives 6.
                                    int opponentSkillLevel = gameSession.player2?.skills?.GetSkill(SkillDefOf.Intellectual)?.Level ?? (gameSession.aiDifficulty / 200);
                                    int mySkillLevel = intellectualSkill.Level;
                                    
                                    if (opponentSkillLevel > mySkillLevel)
                                    {
                                        // Each level of gap adds 10 percent, capped at 50 percent
                                        // from a gap of 5; an equal or lower opponent level adds
                                        // nothing.
                                        opponentBonus = 1.0f + Math.Min((opponentSkillLevel - mySkillLevel) * 0.1f, 0.5f);
                                    }
                                }
                                
                                // The cast truncates toward zero: a level 3 pawn in a Ranked game
                                // against level 7 gets 8 × 1.5 × 1.3 × 1.4 = 21.84, learned as 21.
                                xpGain = (int)(xpGain * skillLevelMultiplier * modeXPMultiplier * opponentBonus);
                                
                                intellectualSkill.Learn(xpGain, false);
                                
                                // Debug logging for XP gains
                                if (pawn.IsHashIntervalTick(3600) && intellectualSkill.Level >= 8) // Only for experienced pawns
                                {
                                    // This sits inside the 300-tick check, and 3600 is a multiple
                                    // of 300 with the same per-pawn offset, so the message appears
                                    // once every 3600 ticks and only for pawns at level 8 or
                                    // higher.
                                    DebugLogPerformance($"{pawn.Name} gained {xpGain} intellectual XP from chess (level {intellectualSkill.Level})");
                                }
                            }
                            
                            // Social skill bonus for multiplayer
                            if (gameSession.player2 != null && pawn.IsHashIntervalTick(900)) // Every 15 seconds
                            {
                                // Nested in the 300-tick block, the 900-tick check passes on every
                                // third interval, so Social gains 2 XP every 900 ticks and only
                                // when player2 is set.
                                var socialSkill = pawn.skills?.GetSkill(SkillDefOf.Social);
                                if (socialSkill != null)
                                {
                                    socialSkill.Learn(2, false);
                                }
                            }
                        }
                        
                        // Check if pawn is still at assigned spot during active games
                        if (pawn.IsHashIntervalTick(60)) // Check every second during active games
                        {
                            // Every 60 ticks, a pawn that IsPawnAtSpot reports as away has its
                            // current path halted and a new one started to its chair or to the
                            // interaction cell; the repath is skipped when the pawn already stands
                            // on that cell.
                            if (!table.IsPawnAtSpot(pawn))
                            {
                                // Pawn wandered off - send them back
                                DebugLogMultiplayer($"{pawn.Name} drifted from chess table, redirecting...");
                                var targetPosition = table.GetAssignedChair(pawn)?.Position ?? table.InteractionCell;
                                if (pawn.Position != targetPosition)
                                {
                                    pawn.pather?.StopDead();
                                    pawn.pather?.StartPath(targetPosition, PathEndMode.OnCell);
                                }
                            }
                        }
                    }
                },
                defaultCompleteMode = ToilCompleteMode.Never,
                socialMode = RandomSocialMode.Off
            };

            // Runs however the job ends; it only logs for a pending participant and changes no
            // table state.
            waitingToil.AddFinishAction(delegate
            {
                DebugLog("Chess job is ending - cleaning up");
                var table = ChessTable;
                if (table?.IsWaitingForPlayers == true)
                {
                    var player = table.GetPendingPlayer();
                    var opponent = table.GetPendingOpponent();
                    if (pawn == player || pawn == opponent)
                    {
                        DebugLog($"Cleaning up multiplayer chess setup for {pawn.Name}");
                    }
                }
            });

            yield return waitingToil;
        }
    }

    /// <summary>
    /// Job driver for playing chess - inherits all enhanced functionality
    /// </summary>
    public class JobDriver_PlayChess : JobDriver_Chess
    {
        // Inherits all enhanced functionality from base class
    }

    /// <summary>
    /// Job driver for chess partners - inherits all enhanced functionality  
    /// </summary>
    public class JobDriver_ChessPartner : JobDriver_Chess
    {
        // Inherits all enhanced functionality from base class
    }
}
