/*
 * Stand-in of the host's Verse.AI: jobs, job drivers and toils run the way the host runs them
 * (reservations, init/tick/finish actions, fail conditions, walking to a cell), in plain state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse.AI
{
    public enum PathEndMode { None, OnCell, Touch, ClosestTouch, InteractionCell }
    public enum Danger { Unspecified, None, Some, Deadly }
    public enum TargetIndex { None, A, B, C }
    public enum ToilCompleteMode { Undefined, Instant, PatherArrival, Delay, Never }
    public enum JobTag { Misc }

    public interface IJobEndable { void AddEndCondition(Func<JobCondition> condition); }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA, targetB, targetC;
        public LocalTargetInfo GetTarget(TargetIndex ind) => ind == TargetIndex.A ? targetA : ind == TargetIndex.B ? targetB : targetC;
        public override string ToString() => def?.defName ?? "job";
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
    }

    public class Toil : IJobEndable
    {
        public Pawn actor;
        public Action initAction;
        public Action tickAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public RandomSocialMode socialMode;
        public readonly List<Func<JobCondition>> endConditions = new List<Func<JobCondition>>();
        public readonly List<Action> finishActions = new List<Action>();
        public void AddFinishAction(Action action) => finishActions.Add(action);
        public void AddEndCondition(Func<JobCondition> condition) => endConditions.Add(condition);
    }

    public abstract class JobDriver : IJobEndable
    {
        public Pawn pawn;
        public Job job;
        private List<Toil> toils;
        private int curToilIndex = -1;
        private bool ended;
        private readonly List<Func<JobCondition>> globalEndConditions = new List<Func<JobCondition>>();

        public Toil CurToil => toils != null && curToilIndex >= 0 && curToilIndex < toils.Count ? toils[curToilIndex] : null;
        public abstract bool TryMakePreToilReservations(bool errorOnFailed);
        protected abstract IEnumerable<Toil> MakeNewToils();
        public void AddEndCondition(Func<JobCondition> condition) => globalEndConditions.Add(condition);

        internal void Start()
        {
            toils = MakeNewToils().ToList();
            foreach (var t in toils) t.actor = pawn;
            NextToil();
        }

        private void NextToil()
        {
            while (!ended)
            {
                curToilIndex++;
                var toil = CurToil;
                if (toil == null) { EndJobWith(JobCondition.Succeeded); return; }
                toil.initAction?.Invoke();
                if (ended || toil.defaultCompleteMode != ToilCompleteMode.Instant) return;
            }
        }

        internal void DriverTick()
        {
            if (CheckEndConditions()) return;
            var toil = CurToil;
            if (toil == null) return;
            toil.tickAction?.Invoke();
            if (!ended && toil.defaultCompleteMode == ToilCompleteMode.PatherArrival && !pawn.pather.Moving)
                NextToil();
        }

        private bool CheckEndConditions()
        {
            foreach (var cond in globalEndConditions.Concat(CurToil?.endConditions ?? Enumerable.Empty<Func<JobCondition>>()))
            {
                var result = cond();
                if (result != JobCondition.Ongoing) { EndJobWith(result); return true; }
            }
            return false;
        }

        public void EndJobWith(JobCondition condition)
        {
            if (!ended) pawn.jobs.EndCurrentJob(condition);
        }

        internal void Cleanup(JobCondition condition)
        {
            if (ended) return;
            ended = true;
            foreach (var toil in toils ?? new List<Toil>())
                foreach (var action in toil.finishActions) action();
            pawn.Map?.reservationManager.ReleaseAllClaimedBy(pawn);
            pawn.pather.StopDead();
        }
    }

    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        public bool TryTakeOrderedJob(Job job, JobTag tag = JobTag.Misc)
        {
            if (curJob != null) EndCurrentJob(JobCondition.InterruptForced);
            var driver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
            driver.pawn = pawn;
            driver.job = job;
            if (!driver.TryMakePreToilReservations(true))
            {
                pawn.Map?.reservationManager.ReleaseAllClaimedBy(pawn);
                return false;
            }
            curJob = job;
            curDriver = driver;
            Log.Message($"[job] {pawn.LabelShort} starts {job.def.defName}");
            driver.Start();
            return true;
        }

        public void EndCurrentJob(JobCondition condition, bool startNewJob = true)
        {
            var driver = curDriver;
            if (driver == null) return;
            Log.Message($"[job] {pawn.LabelShort} ends {curJob?.def?.defName}: {condition}");
            curJob = null;
            curDriver = null;
            driver.Cleanup(condition);
        }

        public void JobTrackerTick() => curDriver?.DriverTick();
    }

    public class Pawn_PathFollower
    {
        public const int TicksPerCell = 8;
        private readonly Pawn pawn;
        private IntVec3 destination = IntVec3.Invalid;
        private int nextMoveTick;
        public Pawn_PathFollower(Pawn pawn) { this.pawn = pawn; }
        public bool Moving => destination.IsValid;
        public IntVec3 Destination => destination;

        public void StartPath(LocalTargetInfo dest, PathEndMode peMode)
        {
            destination = dest.Cell;
            nextMoveTick = Find.TickManager.TicksGame + TicksPerCell;
            if (pawn.Position == destination) destination = IntVec3.Invalid;
        }

        public void StopDead() { destination = IntVec3.Invalid; }

        /// <summary>
        /// Steps one cell, diagonals included, every 8 ticks straight toward the target, with no
        /// path search, walls or move speed. The game's pather instead follows a found path at the
        /// pawn's speed.
        /// </summary>
        public void PatherTick()
        {
            if (!Moving || Find.TickManager.TicksGame < nextMoveTick) return;
            nextMoveTick = Find.TickManager.TicksGame + TicksPerCell;
            var p = pawn.Position;
            p.x += Math.Sign(destination.x - p.x);
            p.z += Math.Sign(destination.z - p.z);
            pawn.Position = p;
            if (p == destination)
            {
                destination = IntVec3.Invalid;
                Log.Message($"[path] {pawn.LabelShort} arrives at {p}");
            }
        }
    }

    public class ReservationManager
    {
        private readonly List<(Thing thing, Pawn pawn)> claims = new List<(Thing, Pawn)>();
        public bool Reserve(Pawn claimant, LocalTargetInfo target, int maxPawns)
        {
            if (target.Thing == null) return true;
            var others = claims.Count(c => c.thing == target.Thing && c.pawn != claimant);
            if (others >= maxPawns) return false;
            claims.Add((target.Thing, claimant));
            return true;
        }
        public void ReleaseAllClaimedBy(Pawn claimant) => claims.RemoveAll(c => c.pawn == claimant);
    }

    public static class ReservationUtility
    {
        /// <summary>
        /// The job, stackCount, layer and errorOnFailed arguments are ignored here, whereas the
        /// game's reservations take them into account.
        /// </summary>
        public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1, object layer = null, bool errorOnFailed = true)
            => p.Map != null && p.Map.reservationManager.Reserve(p, target, maxPawns);
    }

    public static class ReachabilityUtility
    {
        /// <summary>
        /// Checks only that the pawn is spawned, not downed and on the target's map, ignoring
        /// peMode, danger and the cell. The game runs a real reachability check.
        /// </summary>
        public static bool CanReach(this Pawn pawn, LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger)
            => pawn.Spawned && !pawn.Downed && (dest.Thing == null || dest.Thing.Map == pawn.Map);
    }

    public static class ToilFailConditions
    {
        public static T FailOn<T>(this T f, Func<bool> condition) where T : IJobEndable
        {
            f.AddEndCondition(() => condition() ? JobCondition.Incompletable : JobCondition.Ongoing);
            return f;
        }

        public static T FailOnDespawnedNullOrForbidden<T>(this T f, TargetIndex ind) where T : JobDriver
        {
            // Fails only when the target is null or despawned. The game's version also fails when
            // the target is forbidden to the pawn.
            f.AddEndCondition(() => f.job.GetTarget(ind).Thing?.Spawned == true ? JobCondition.Ongoing : JobCondition.Incompletable);
            return f;
        }
    }

    public static class Toils_Goto
    {
        public static Toil GotoCell(TargetIndex ind, PathEndMode peMode)
        {
            var toil = new Toil { defaultCompleteMode = ToilCompleteMode.PatherArrival };
            toil.initAction = () => toil.actor.pather.StartPath(toil.actor.jobs.curJob.GetTarget(ind), peMode);
            return toil;
        }
    }

    public class Pawn_MindState
    {
        public MentalBreaker mentalBreaker;
        public Pawn_MindState(Pawn pawn) { mentalBreaker = new MentalBreaker(pawn); }
    }

    public class MentalBreaker
    {
        private readonly Pawn pawn;
        public bool InMentalBreak;
        public MentalBreaker(Pawn pawn) { this.pawn = pawn; }
        public bool TryDoRandomMoodCausedMentalBreak()
        {
            // Always succeeds with no break chosen. The game's version picks a break from the
            // pawn's mood and can return false.
            InMentalBreak = true;
            Log.Message($"[mental] {pawn.LabelShort} has a mental break");
            return true;
        }
    }
}
