/*
 * Stand-in of the host's RimWorld namespace: the DefOfs the mod names, skills, needs (joy, mood
 * with memories), relations, letters, fire and lightning — as plain state that the start and the
 * tests read back. The host's own Defs are registered by HostDefs.Register.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace RimWorld
{
    public class MessageTypeDef : Def { }
    public class LetterDef : Def { }
    public class SkillDef : Def { }
    public class JoyKindDef : Def { }
    public class ThoughtDef : Def { public List<ThoughtStage> stages = new List<ThoughtStage>(); public float durationDays = 1f; }
    public class ThoughtStage { public string label; public string description; public float baseMoodEffect; }

    public enum RandomSocialMode { Off, Quiet, Normal, SuperActive }

    public static class MessageTypeDefOf
    {
        public static MessageTypeDef PositiveEvent = new MessageTypeDef { defName = "PositiveEvent" };
        public static MessageTypeDef NeutralEvent = new MessageTypeDef { defName = "NeutralEvent" };
        public static MessageTypeDef NegativeEvent = new MessageTypeDef { defName = "NegativeEvent" };
        public static MessageTypeDef RejectInput = new MessageTypeDef { defName = "RejectInput" };
        public static MessageTypeDef CautionInput = new MessageTypeDef { defName = "CautionInput" };
        public static MessageTypeDef ThreatBig = new MessageTypeDef { defName = "ThreatBig" };
    }

    public static class SkillDefOf
    {
        public static SkillDef Intellectual = new SkillDef { defName = "Intellectual" };
        public static SkillDef Social = new SkillDef { defName = "Social" };
    }

    public static class LetterDefOf { public static LetterDef ThreatBig = new LetterDef { defName = "ThreatBig" }; }
    public static class DamageDefOf { public static DamageDef Flame = new DamageDef { defName = "Flame" }; }
    public static class SoundDefOf { public static SoundDef Thunder_OnMap = new SoundDef { defName = "Thunder_OnMap" }; }

    /// <summary>Registers the host's own Defs that the mod looks up by name.</summary>
    public static class HostDefs
    {
        public static void Register()
        {
            foreach (var d in new Def[] { MessageTypeDefOf.PositiveEvent, MessageTypeDefOf.NeutralEvent, MessageTypeDefOf.NegativeEvent,
                MessageTypeDefOf.RejectInput, MessageTypeDefOf.CautionInput, MessageTypeDefOf.ThreatBig, SkillDefOf.Intellectual,
                SkillDefOf.Social, LetterDefOf.ThreatBig, DamageDefOf.Flame, SoundDefOf.Thunder_OnMap })
                DefLoader.Register(d);
            foreach (var name in new[] { "FoodPoisoning", "Flu", "Bruise", "Burn" })
                DefLoader.Register(new HediffDef { defName = name, label = name.ToLowerInvariant(), initialSeverity = 0.2f });
            DefLoader.Register(new ThingDef { defName = "DiningChair", label = "dining chair", thingClass = typeof(Building), building = new BuildingProperties { isSittable = true } });
        }
    }

    public class Faction
    {
        public static readonly Faction OfPlayer = new Faction { IsPlayer = true, Name = "Colony" };
        public bool IsPlayer;
        public string Name;
    }

    public class SkillRecord
    {
        public SkillDef def;
        public int levelInt;
        public float xpSinceLastLevel;
        public float XpTotalEarned;
        public int Level { get => levelInt; set => levelInt = Math.Max(0, Math.Min(20, value)); }
        public float XpRequiredForLevelUp => 1000f + levelInt * 1000f;

        /// <summary>
        /// direct is ignored, xp is added unscaled, and negative xp never drops a level; the host
        /// scales xp by passion and learn rate and can lose levels.
        /// </summary>
        public void Learn(float xp, bool direct = false)
        {
            XpTotalEarned += xp;
            xpSinceLastLevel += xp;
            while (xpSinceLastLevel >= XpRequiredForLevelUp && levelInt < 20) { xpSinceLastLevel -= XpRequiredForLevelUp; levelInt++; }
        }
    }

    public class Pawn_SkillTracker
    {
        public List<SkillRecord> skills = new List<SkillRecord>();
        public Pawn_SkillTracker(Pawn pawn)
        {
            foreach (var def in new[] { SkillDefOf.Intellectual, SkillDefOf.Social }) skills.Add(new SkillRecord { def = def });
        }
        public SkillRecord GetSkill(SkillDef def) => skills.FirstOrDefault(s => s.def == def);

        public void ExposeData()
        {
            foreach (var s in skills)
            {
                Scribe_Values.Look(ref s.levelInt, "skill_" + s.def.defName);
                Scribe_Values.Look(ref s.XpTotalEarned, "xp_" + s.def.defName);
            }
        }
    }

    public class Need
    {
        protected float curLevel = 0.5f;
        public float CurLevel { get => curLevel; set => curLevel = Mathf.Clamp01(value); }
        public float CurLevelPercentage { get => CurLevel; set => CurLevel = value; }
    }

    public class Need_Joy : Need
    {
        /// <summary>
        /// joyKind is ignored, so repeated joy of one kind gains as much as the first; the host
        /// lowers gains by the pawn's tolerance for that kind.
        /// </summary>
        public void GainJoy(float amount, JoyKindDef joyKind) => CurLevel += amount;
    }

    public class Need_Mood : Need
    {
        public ThoughtHandler thoughts;
        public Need_Mood(Pawn pawn) { thoughts = new ThoughtHandler(pawn); }
    }

    public class ThoughtHandler
    {
        public MemoryThoughtHandler memories;
        public ThoughtHandler(Pawn pawn) { memories = new MemoryThoughtHandler(pawn); }
    }

    public class Thought_Memory
    {
        public ThoughtDef def;
        public Pawn otherPawn;
        public int age;
        /// <summary>
        /// Only the first stage's effect counts here, where the host uses the memory's current
        /// stage.
        /// </summary>
        public float MoodOffset() => def.stages.FirstOrDefault()?.baseMoodEffect ?? 0f;
    }

    public class MemoryThoughtHandler
    {
        private readonly Pawn pawn;
        public List<Thought_Memory> Memories = new List<Thought_Memory>();
        public MemoryThoughtHandler(Pawn pawn) { this.pawn = pawn; }
        /// <summary>
        /// Each call adds a separate memory; the host merges repeated memories and keeps no more
        /// than the def's stack limit.
        /// </summary>
        public void TryGainMemory(ThoughtDef def, Pawn otherPawn = null)
        {
            if (def == null) return;
            Memories.Add(new Thought_Memory { def = def, otherPawn = otherPawn });
            Log.Message($"[thought] {pawn.LabelShort} gains {def.defName}");
        }
    }

    public class Pawn_NeedsTracker
    {
        public Need_Joy joy = new Need_Joy();
        public Need_Mood mood;
        public Pawn_NeedsTracker(Pawn pawn) { mood = new Need_Mood(pawn); }
        public void ExposeData()
        {
            float j = joy.CurLevel;
            Scribe_Values.Look(ref j, "joy", 0.5f);
            joy.CurLevel = j;
        }
    }

    public class Pawn_RelationsTracker
    {
        private readonly Pawn pawn;
        public Pawn_RelationsTracker(Pawn pawn) { this.pawn = pawn; }
        /// <summary>
        /// Opinion here is only how many memories name the other pawn, unlike the host, which sums
        /// thought and relation offsets within -100 to 100.
        /// </summary>
        public int OpinionOf(Pawn other) => pawn.needs.mood.thoughts.memories.Memories.Count(m => m.otherPawn == other);
    }

    public class Pawn_DraftController
    {
        private readonly Pawn pawn;
        private bool drafted;
        public Pawn_DraftController(Pawn pawn) { this.pawn = pawn; }
        /// <summary>Drafting ends the pawn's current job, as the host does.</summary>
        public bool Drafted
        {
            get => drafted;
            set { drafted = value; if (value) pawn.jobs.EndCurrentJob(JobCondition.InterruptForced); }
        }
    }

    public class CompAssignableToPawn : ThingComp
    {
        public List<Pawn> AssignedPawnsForReading = new List<Pawn>();
    }

    public class Letter { public string label; public string text; public LetterDef def; public LookTargets lookTargets; }

    public class LetterStack
    {
        public readonly List<Letter> LettersListForReading = new List<Letter>();
        public void ReceiveLetter(string label, string text, LetterDef textLetterDef, LookTargets lookTargets = null)
        {
            LettersListForReading.Add(new Letter { label = label, text = text, def = textLetterDef, lookTargets = lookTargets });
            Log.Message($"[letter:{textLetterDef?.defName}] {label}");
        }
    }

    public class Fire : Thing
    {
        public float fireSize;
        public override string Label => "fire";
    }

    public static class FireUtility
    {
        public static bool TryStartFireIn(IntVec3 c, Map map, float fireSize, Thing instigator = null)
        {
            // Only bounds and an existing fire are checked; the host also needs a chance above
            // zero to start a fire, based on what is in the cell.
            if (!c.InBounds(map) || c.GetThingList(map).OfType<Fire>().Any()) return false;
            var fire = new Fire { fireSize = fireSize, Position = c };
            fire.SpawnSetup(map, false);
            Log.Message($"[fire] started at {c}");
            return true;
        }
    }

    public class WeatherEvent_LightningStrike : WeatherEvent
    {
        private readonly IntVec3 strikeLoc;
        public WeatherEvent_LightningStrike(Map map, IntVec3 forcedStrikeLoc) : base(map) { strikeLoc = forcedStrikeLoc; }
        public override string ToString() => $"lightning strike at {strikeLoc}";
    }

    public static class PawnUtility
    {
        /// <summary>
        /// Empty here, so no comfort is gained; the host raises the comfort need from a sittable
        /// thing in the pawn's cell.
        /// </summary>
        public static void GainComfortFromCellIfPossible(Pawn p, bool chairsOnly = false) { }
    }
}

namespace Verse.Sound
{
    public static class SoundStarter
    {
        /// <summary>
        /// Only logs the def name; no sound is played.
        /// </summary>
        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null) => Log.Message($"[sound] {soundDef?.defName}");
    }
}

namespace Verse.AI.Group
{
    public class Lord { }
}

namespace LudeonTK
{
    public enum DebugActionType { Action, ToolMap, ToolMapForPawns }
    [Flags] public enum AllowedGameStates { Invalid = 0, Entry = 1, Playing = 2, WorldRenderedNow = 4, IsCurrentlyOnMap = 8, HasGameCondition = 16, PlayingOnMap = 10 }

    [AttributeUsage(AttributeTargets.Method)]
    public class DebugActionAttribute : Attribute
    {
        public string category, name;
        public DebugActionType actionType;
        public AllowedGameStates allowedGameStates;
        public DebugActionAttribute(string category = null, string name = null) { this.category = category; this.name = name; }
    }
}
