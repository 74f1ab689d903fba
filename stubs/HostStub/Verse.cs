/*
 * Stand-in of the host program's Verse namespace: only the members the mod calls. It draws and
 * simulates nothing beyond plain state — ticks, things on a grid, pawns with skills, needs,
 * hediffs and jobs, Defs loaded from XML, and a Scribe that saves to an XML file — so that the
 * mod's code runs and its effects can be read back by the start and the tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    /// <summary>Everything the mod logs or tells the player, in order, for the start to print.</summary>
    public static class Log
    {
        public static readonly List<string> Lines = new List<string>();
        public static bool Echo;
        private static void Add(string line) { Lines.Add(line); if (Echo) Console.WriteLine(line); }
        public static void Message(string text) => Add(text);
        public static void Warning(string text) => Add("[warning] " + text);
        public static void Error(string text) => Add("[error] " + text);
    }

    public static class Messages
    {
        /// <summary>
        /// Logged with the def name instead of being shown on screen as in the host.
        /// </summary>
        public static void Message(string text, MessageTypeDef def, bool historical = true) => Log.Message($"[message:{def?.defName}] {text}");
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true) => Message(text, def, historical);
    }

    public class LookTargets
    {
        public Thing thing;
        public LookTargets(Thing thing) { this.thing = thing; }
        public static implicit operator LookTargets(Thing t) => new LookTargets(t);
        public static implicit operator LookTargets(TargetInfo t) => new LookTargets(t.Thing);
    }

    public static class Rand
    {
        private static readonly System.Random rng = new System.Random();
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static bool Bool => rng.Next(2) == 0;
        public static bool Chance(float chance) => rng.NextDouble() < chance;
        public static float Value => (float)rng.NextDouble();
    }

    public interface IExposable { void ExposeData(); }
    public interface ILoadReferenceable { string GetUniqueLoadID(); }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public bool Equals(IntVec3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object obj) => obj is IntVec3 o && Equals(o);
        public override int GetHashCode() => x * 1000 + z;
        public float DistanceTo(IntVec3 o) => (float)Math.Sqrt(DistanceToSquared(o));
        public int DistanceToSquared(IntVec3 o) => (x - o.x) * (x - o.x) + (z - o.z) * (z - o.z);
        public bool InBounds(Map map) => map != null && x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        public List<Thing> GetThingList(Map map) { var at = this; return map.things.Where(t => t.Spawned && t.OccupiedCells().Contains(at)).ToList(); }
        public Building GetFirstBuilding(Map map) => GetThingList(map).OfType<Building>().FirstOrDefault();
        /// <summary>
        /// Always null, so every cell counts as unroofed. The host returns the map's roof at the
        /// cell.
        /// </summary>
        public RoofDef GetRoof(Map map) => null;
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public class RoofDef : Def { }

    public struct TargetInfo
    {
        public Thing Thing;
        public IntVec3 Cell;
        public Map Map;
        public TargetInfo(Thing thing) { Thing = thing; Cell = thing?.Position ?? IntVec3.Invalid; Map = thing?.Map; }
        public TargetInfo(IntVec3 cell, Map map) { Thing = null; Cell = cell; Map = map; }
    }

    public struct LocalTargetInfo
    {
        public Thing Thing;
        private IntVec3 cell;
        public LocalTargetInfo(Thing thing) { Thing = thing; cell = IntVec3.Invalid; }
        public LocalTargetInfo(IntVec3 cell) { Thing = null; this.cell = cell; }
        public IntVec3 Cell => Thing != null ? Thing.Position : cell;
        public bool IsValid => Thing != null || cell.IsValid;
        public bool HasThing => Thing != null;
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo(t);
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo(c);
    }

    /// <summary>How a job ended (in Verse.AI in the host; here visible to Verse callers as well).</summary>
    public enum JobCondition { None, Ongoing, Succeeded, Incompletable, InterruptForced, InterruptOptional, Errored }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin) => new Rect(rect.x + margin, rect.y + margin, rect.width - 2 * margin, rect.height - 2 * margin);
    }

    public static class GenCollection
    {
        private static readonly System.Random rng = new System.Random();
        public static T RandomElement<T>(this IEnumerable<T> source) { var l = source.ToList(); return l.Count == 0 ? default : l[rng.Next(l.Count)]; }
    }

    /// <summary>Runs queued work on the main loop in the next frame, as the host does.</summary>
    public static class LongEventHandler
    {
        private static readonly List<Action> queue = new List<Action>();
        /// <summary>
        /// Only the action is kept, and it runs at the next RunQueued call. doAsynchronously and
        /// exceptionHandler are ignored, so a throw never reaches the handler.
        /// </summary>
        public static void QueueLongEvent(Action action, string textKey, bool doAsynchronously, Action<Exception> exceptionHandler, bool showExtraUIInfo = true)
            => queue.Add(action);
        public static void RunQueued()
        {
            var now = queue.ToList();
            queue.Clear();
            foreach (var a in now) a();
        }
    }

    public enum DestroyMode { Vanish, KillFinalize, Deconstruct }

    public class Thing : ILoadReferenceable, IExposable
    {
        private static int nextId = 1;
        public ThingDef def;
        public int thingIDNumber = nextId++;
        public IntVec3 Position;
        public Map mapIndex;
        public int HitPoints = 100;
        public bool Destroyed { get; private set; }
        public Map Map => Spawned ? mapIndex : null;
        public bool Spawned => mapIndex != null && !Destroyed;
        public virtual string Label => def?.label ?? GetType().Name;
        public string LabelCap => Label;
        public string LabelShort => Label;
        /// <summary>
        /// Adds the offset without turning it by the thing's rotation, as the host does.
        /// </summary>
        public IntVec3 InteractionCell => Position + (def?.interactionCellOffset ?? new IntVec3(0, 0, -1));
        public List<ThingComp> comps = new List<ThingComp>();

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();
        public IEnumerable<IntVec3> OccupiedCells()
        {
            var size = def?.size ?? new IntVec2(1, 1);
            for (int dx = 0; dx < size.x; dx++)
                for (int dz = 0; dz < size.z; dz++)
                    yield return Position + new IntVec3(dx, 0, dz);
        }

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad) { mapIndex = map; if (!map.things.Contains(this)) map.things.Add(this); }
        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish) { mapIndex?.things.Remove(this); mapIndex = null; }
        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish) { if (Spawned) DeSpawn(mode); Destroyed = true; }
        public virtual void Tick() { }
        public virtual string GetInspectString() => "";
        public virtual IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn) { yield break; }
        /// <summary>
        /// Subtracts the amount straight from HitPoints, with no armor or damage workers, and
        /// destroys the thing at zero or below.
        /// </summary>
        public virtual void TakeDamage(DamageInfo dinfo) { HitPoints -= (int)dinfo.Amount; if (HitPoints <= 0) Destroy(DestroyMode.KillFinalize); }
        public bool IsHashIntervalTick(int interval) => (Find.TickManager.TicksGame + thingIDNumber * 7) % interval == 0;
        public string GetUniqueLoadID() => "Thing_" + thingIDNumber;
        public override string ToString() => Label;

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref Position, "pos");
            Scribe_Values.Look(ref HitPoints, "health", 100);
            if (Scribe.mode == LoadSaveMode.LoadingVars) nextId = Math.Max(nextId, thingIDNumber + 1);
        }
    }

    public struct IntVec2 { public int x, z; public IntVec2(int x, int z) { this.x = x; this.z = z; } }

    public class ThingComp { public Thing parent; }
    public class ThingWithComps : Thing { }
    public class Building : ThingWithComps { }

    public class DamageDef : Def { }

    public struct DamageInfo
    {
        public enum SourceCategory { ThingOrUnknown }
        public DamageDef Def;
        public float Amount;
        /// <summary>
        /// Only def and amount are kept, and all other arguments are dropped.
        /// </summary>
        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f, Thing instigator = null,
            BodyPartRecord hitPart = null, ThingDef weapon = null, SourceCategory category = SourceCategory.ThingOrUnknown,
            Thing intendedTarget = null, bool instigatorGuilty = true)
        { Def = def; Amount = amount; }
    }

    public class BodyPartRecord { }

    public abstract class Name : IExposable
    {
        public abstract string ToStringShort { get; }
        public abstract string ToStringFull { get; }
        public abstract void ExposeData();
        public override string ToString() => ToStringFull;
    }

    public class NameSingle : Name
    {
        private string name;
        public NameSingle() { }
        public NameSingle(string name) { this.name = name; }
        public override string ToStringShort => name;
        public override string ToStringFull => name;
        public override void ExposeData() => Scribe_Values.Look(ref name, "name");
    }

    public class Map : IExposable
    {
        public IntVec3 Size = new IntVec3(50, 1, 50);
        public List<Thing> things = new List<Thing>();
        public MapPawns mapPawns;
        public ListerBuildings listerBuildings;
        public WeatherManager weatherManager = new WeatherManager();
        public ReservationManager reservationManager = new ReservationManager();
        public Map() { mapPawns = new MapPawns(this); listerBuildings = new ListerBuildings(this); }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref things, "things", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                foreach (var t in things) t.mapIndex = this;
        }
    }

    public class MapPawns
    {
        private readonly Map map;
        public MapPawns(Map map) { this.map = map; }
        public List<Pawn> FreeColonistsSpawned => map.things.OfType<Pawn>().Where(p => p.Spawned && p.IsColonist).ToList();
        public List<Pawn> AllPawnsSpawned => map.things.OfType<Pawn>().Where(p => p.Spawned).ToList();
    }

    public class ListerBuildings
    {
        private readonly Map map;
        public ListerBuildings(Map map) { this.map = map; }
        /// <summary>
        /// Returns every spawned building of the type whatever its faction. The host lists only the
        /// colony's buildings.
        /// </summary>
        public IEnumerable<T> AllBuildingsColonistOfClass<T>() where T : Building => map.things.OfType<T>().Where(b => b.Spawned).ToList();
    }

    public class WeatherManager { public WeatherEventHandler eventHandler = new WeatherEventHandler(); }

    public class WeatherEventHandler
    {
        public readonly List<WeatherEvent> LiveEvents = new List<WeatherEvent>();
        /// <summary>
        /// The event is only stored and logged here, and it never fires or expires.
        /// </summary>
        public void AddEvent(WeatherEvent ev) { LiveEvents.Add(ev); Log.Message($"[weather] {ev}"); }
    }

    public abstract class WeatherEvent { protected Map map; protected WeatherEvent(Map map) { this.map = map; } }

    public class TickManager
    {
        public int TicksGame;
        public bool Paused;
    }

    public enum ProgramState { Entry, MapInitializing, Playing }

    public static class Current
    {
        public static Game Game;
        public static ProgramState ProgramState = ProgramState.Entry;
    }

    public class Game : IExposable
    {
        public List<GameComponent> components = new List<GameComponent>();
        public List<Map> Maps = new List<Map>();
        public TickManager tickManager = new TickManager();
        /// <summary>
        /// The first map is taken as current, where the host uses the map being viewed.
        /// </summary>
        public Map CurrentMap => Maps.FirstOrDefault();
        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        public void ExposeData()
        {
            Scribe_Values.Look(ref tickManager.TicksGame, "ticksGame");
            Scribe_Collections.Look(ref Maps, "maps", LookMode.Deep);
            Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
        }
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick() { }
        public virtual void GameComponentUpdate() { }
        public virtual void GameComponentOnGUI() { }
        public virtual void FinalizeInit() { }
        public virtual void ExposeData() { }
    }

    public class Selector { public List<Pawn> SelectedPawns = new List<Pawn>(); }

    public static class Find
    {
        public static readonly WindowStack WindowStack = new WindowStack();
        public static readonly Selector Selector = new Selector();
        public static readonly RimWorld.LetterStack LetterStack = new RimWorld.LetterStack();
        public static Game Game => Current.Game;
        public static TickManager TickManager => Current.Game?.tickManager;
        public static Map CurrentMap => Current.Game?.CurrentMap;
    }

    public class ModContentPack
    {
        public string RootDir;
        public string Name;
        public ModContentPack(string rootDir, string name) { RootDir = rootDir; Name = name; }
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;
        public virtual void ExposeData() { }
        public void Write() => Mod?.WriteSettings();
    }

    /// <summary>A mod: settings are kept in &lt;ConfigFolder&gt;/Mod_&lt;Name&gt;.xml through Scribe.</summary>
    public abstract class Mod
    {
        public static string ConfigFolder = ".";
        private ModSettings modSettings;
        public ModContentPack Content { get; }
        protected Mod(ModContentPack content) { Content = content; LoadedModManager.RunningMods.Add(this); }
        private string SettingsPath => System.IO.Path.Combine(ConfigFolder, $"Mod_{Content?.Name ?? GetType().Name}_{GetType().Name}.xml");

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings != null) return (T)modSettings;
            var settings = new T { Mod = this };
            if (System.IO.File.Exists(SettingsPath))
                Scribe.LoadObject(SettingsPath, settings);
            modSettings = settings;
            return settings;
        }

        public virtual void WriteSettings()
        {
            if (modSettings != null) Scribe.SaveObject(SettingsPath, "SettingsBlock", modSettings);
        }

        public virtual void DoSettingsWindowContents(Rect inRect) { }
        public virtual string SettingsCategory() => "";
    }

    public static class LoadedModManager
    {
        public static readonly List<Mod> RunningMods = new List<Mod>();
        public static T GetMod<T>() where T : Mod => RunningMods.OfType<T>().FirstOrDefault();
    }

    public static class GenAdj
    {
        public static IEnumerable<IntVec3> CellsAdjacent8Way(Thing t)
        {
            var occupied = t.OccupiedCells().ToList();
            var result = new List<IntVec3>();
            foreach (var c in occupied)
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        var n = c + new IntVec3(dx, 0, dz);
                        if (!occupied.Contains(n) && !result.Contains(n)) result.Add(n);
                    }
            return result;
        }
    }

    public static class HediffMaker
    {
        /// <summary>
        /// The part argument is ignored.
        /// </summary>
        public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord part = null)
            => new Hediff { def = def, pawn = pawn, Severity = def.initialSeverity };
    }

    public class Hediff : IExposable
    {
        public HediffDef def;
        public Pawn pawn;
        private float severity;
        public virtual float Severity { get => severity; set => severity = value; }
        public string Label => def?.label ?? def?.defName;
        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref severity, "severity");
        }
    }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();
        /// <summary>
        /// mustBeVisible is ignored, so hidden hediffs are returned too.
        /// </summary>
        public Hediff GetFirstHediffOfDef(HediffDef def, bool mustBeVisible = false) => hediffs.FirstOrDefault(h => h.def == def);
        /// <summary>
        /// Yields one new empty part on each call, not the pawn's body parts as in the host.
        /// </summary>
        public IEnumerable<BodyPartRecord> GetNotMissingParts() { yield return new BodyPartRecord(); }
        public bool HasHediff(HediffDef def) => GetFirstHediffOfDef(def) != null;
    }

    public class Pawn_HealthTracker
    {
        private readonly Pawn pawn;
        public HediffSet hediffSet = new HediffSet();
        public Pawn_HealthTracker(Pawn pawn) { this.pawn = pawn; }
        /// <summary>
        /// The part and dinfo arguments are ignored.
        /// </summary>
        public void AddHediff(Hediff hediff, BodyPartRecord part = null, DamageInfo? dinfo = null)
        {
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
            Log.Message($"[health] {pawn.LabelShort} gains {hediff.def?.defName} ({hediff.Severity:0.##})");
        }
        public void RemoveHediff(Hediff hediff)
        {
            if (hediffSet.hediffs.Remove(hediff)) Log.Message($"[health] {pawn.LabelShort} loses {hediff.def?.defName}");
        }
    }
}
