/*
 * Stand-in of the host's pawn: a Thing with a name, skills, needs, health, a job tracker and a
 * pather that walks one cell every few ticks. Plain state only.
 */
using System.Collections.Generic;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public class Pawn : ThingWithComps
    {
        public Name Name;
        public Faction Faction;
        public Pawn_SkillTracker skills;
        public Pawn_NeedsTracker needs;
        public Pawn_HealthTracker health;
        public Pawn_JobTracker jobs;
        public Pawn_PathFollower pather;
        public Pawn_RotationTracker rotationTracker;
        public Pawn_RelationsTracker relations;
        public Pawn_MindState mindState;
        public Pawn_DraftController drafter;
        public bool Downed;
        /// <summary>
        /// Dead here only means the thing was destroyed; the host takes death from the health
        /// tracker.
        /// </summary>
        public bool Dead => Destroyed;

        public Pawn()
        {
            skills = new Pawn_SkillTracker(this);
            needs = new Pawn_NeedsTracker(this);
            health = new Pawn_HealthTracker(this);
            jobs = new Pawn_JobTracker(this);
            pather = new Pawn_PathFollower(this);
            rotationTracker = new Pawn_RotationTracker();
            relations = new Pawn_RelationsTracker(this);
            mindState = new Pawn_MindState(this);
            drafter = new Pawn_DraftController(this);
        }

        public bool IsColonist => Faction != null && Faction.IsPlayer;
        public override string Label => Name?.ToStringShort ?? "pawn";

        public override void Tick()
        {
            pather.PatherTick();
            jobs.JobTrackerTick();
        }

        /// <summary>
        /// Any damage, whatever its amount or def, adds one Burn hediff (Bruise if Burn is absent),
        /// unlike the host, which passes damage through its damage worker.
        /// </summary>
        public override void TakeDamage(DamageInfo dinfo)
        {
            Log.Message($"[damage] {Label} takes {dinfo.Amount} {dinfo.Def?.defName} damage");
            var bruise = DefDatabase<HediffDef>.GetNamedSilentFail("Burn") ?? DefDatabase<HediffDef>.GetNamedSilentFail("Bruise");
            if (bruise != null) health.AddHediff(HediffMaker.MakeHediff(bruise, this));
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref Name, "name");
            bool colonist = IsColonist;
            Scribe_Values.Look(ref colonist, "colonist");
            if (Scribe.mode == LoadSaveMode.LoadingVars && colonist) Faction = Faction.OfPlayer;
            skills.ExposeData();
            Scribe_Collections.Look(ref health.hediffSet.hediffs, "hediffs", LookMode.Deep);
            needs.ExposeData();
        }
    }

    public class Pawn_RotationTracker
    {
        public Thing FacingTarget;
        public void FaceTarget(LocalTargetInfo target) { FacingTarget = target.Thing; }
    }
}
