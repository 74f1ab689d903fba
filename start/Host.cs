/*
 * The host's part, and no more: loads the mod folder (Defs, [StaticConstructorOnStartup] classes,
 * the Mod with its settings), makes a game with the mod's GameComponents, a map with a chess
 * table, chairs and colonists, runs ticks and frames, and carries out the typed commands that
 * stand for a player's clicks. Program.cs reads the commands; the tests drive the same class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using LudeonTK;
using RimChess;
using RimWorld;
using UnityEngine;
using Verse;

namespace RimChessStart
{
    /// <summary>
    /// Static members hold what is loaded once per process (the mod, its root and the engine
    /// process). An instance holds the state of one command session: the last menu and the log
    /// position.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Set before any loading, so every later LoadMod call returns at once, whatever root it is
        /// given.
        /// </summary>
        private static bool modLoaded;
        public static RimChessMod Mod { get; private set; }
        public static string Root { get; private set; }
        /// <summary>
        /// The engine's child process, which StartEngine reuses while it runs.
        /// </summary>
        private static Process engine;

        /// <summary>
        /// The first colonist chess table on the current map, or null once there is none; menu,
        /// inspect and destroy all go through it.
        /// </summary>
        public Building_ChessTable Table => Find.CurrentMap.listerBuildings.AllBuildingsColonistOfClass<Building_ChessTable>().FirstOrDefault();
        /// <summary>
        /// Builds a fresh list of every pawn on the map on each read.
        /// </summary>
        public List<Pawn> Pawns => Find.CurrentMap.things.OfType<Pawn>().ToList();
        /// <summary>
        /// The options of the last "menu" command, which "choose" uses when no FloatMenu window is
        /// open.
        /// </summary>
        private List<FloatMenuOption> lastMenu = new List<FloatMenuOption>();
        /// <summary>
        /// How many log lines NewLog has already handed out.
        /// </summary>
        private int logMark;
        public string SavePath = "rimchess-save.xml";

        /// <summary>Loads the mod once per process: host Defs, the mod's Defs, static constructors, the Mod.</summary>
        public static void LoadMod(string root, string configFolder)
        {
            if (modLoaded) return;
            modLoaded = true;
            Root = root;
            // Host Defs are registered before the mod's folder is loaded.
            HostDefs.Register();
            int defs = DefLoader.LoadFolder(Path.Combine(root, "Defs"));
            Log.Message($"[host] loaded {defs} Defs from {Path.Combine(root, "Defs")}");
            // These static constructors run after the Defs are in DefDatabase, so those classes
            // find them there.
            foreach (var type in typeof(RimChessMod).Assembly.GetTypes().Where(t => t.GetCustomAttribute<StaticConstructorOnStartupAttribute>() != null))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            // The config folder is created and set before the Mod is constructed.
            Directory.CreateDirectory(configFolder);
            Verse.Mod.ConfigFolder = configFolder;
            Mod = new RimChessMod(new ModContentPack(root, "RimChess"));
        }

        /// <summary>Starts the chess-engine replacement (stubs/engine) on a free loopback port and points the setting at it.</summary>
        public static string StartEngine()
        {
            // While the engine runs, its URL is returned and no second process starts.
            if (engine != null && !engine.HasExited) return RimChessMod.Settings.chessApiUrl;
            // Port 0 lets the system choose a free loopback port, which FreePort then releases for
            // the engine to bind.
            int port = FreePort();
            // Runs node with engine/server.js and the port from the stubs folder; standard output
            // is redirected so the ready line can be read.
            engine = Process.Start(new ProcessStartInfo("node", $"engine/server.js {port}")
            {
                WorkingDirectory = Path.Combine(Root, "stubs"),
                RedirectStandardOutput = true,
                UseShellExecute = false
            });
            string ready;
            // Blocks until a line containing "listening" arrives, or until output ends, in which
            // case ready is null.
            while ((ready = engine.StandardOutput.ReadLine()) != null && !ready.Contains("listening")) { }
            // Kills the engine when this process exits.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => StopEngine();
            // From here on, the API handler posts to the local engine under /v1.
            RimChessMod.Settings.chessApiUrl = $"http://127.0.0.1:{port}/v1";
            Log.Message($"[host] {ready}");
            return RimChessMod.Settings.chessApiUrl;
        }

        public static void StopEngine()
        {
            // Kill(true) ends the whole process tree. An InvalidOperationException, as when the
            // process is gone between the check and the kill, is ignored.
            try { if (engine != null && !engine.HasExited) engine.Kill(true); } catch (InvalidOperationException) { }
            engine = null;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A new game: the mod's GameComponents made by reflection with the Game, a map, table, chairs and colonists.</summary>
        public void NewGame(params (string name, int intellectual)[] colonists)
        {
            // Windows left over from a previous game are removed first.
            foreach (var window in Find.WindowStack.Windows) Find.WindowStack.TryRemove(window, false);
            var game = new Game();
            Current.Game = game;
            // Every non-abstract GameComponent in the mod assembly is created through a
            // constructor that takes the Game.
            foreach (var type in typeof(RimChessMod).Assembly.GetTypes().Where(t => typeof(GameComponent).IsAssignableFrom(t) && !t.IsAbstract))
                game.components.Add((GameComponent)Activator.CreateInstance(type, game));
            var map = new Map();
            game.Maps.Add(map);
            // The table is built from its Def's thingClass, so the mod's own table type is
            // spawned; the two chairs flank it at x 9 and 12.
            Spawn((Thing)Activator.CreateInstance(DefDatabase<ThingDef>.GetNamed("ChessTable").thingClass), "ChessTable", new IntVec3(10, 0, 10), map);
            Spawn(new Building(), "DiningChair", new IntVec3(9, 0, 10), map);
            Spawn(new Building(), "DiningChair", new IntVec3(12, 0, 10), map);
            // Without arguments, three colonists are made with Intellectual 8, 12 and 3.
            if (colonists.Length == 0) colonists = new[] { ("Alice", 8), ("Bob", 12), ("Carol", 3) };
            int x = 5;
            // Colonists stand in a row at z 4, three cells apart from x 5: at 5, 8 and 11.
            foreach (var (name, level) in colonists)
            {
                var pawn = new Pawn { Name = new NameSingle(name), Faction = Faction.OfPlayer };
                pawn.skills.GetSkill(SkillDefOf.Intellectual).Level = level;
                // Social is set to 5 for every colonist.
                pawn.skills.GetSkill(SkillDefOf.Social).Level = 5;
                Spawn(pawn, null, new IntVec3(x, 0, 4), map);
                x += 3;
            }
            // The program state is set to Playing before the components' FinalizeInit runs.
            Current.ProgramState = ProgramState.Playing;
            foreach (var c in game.components) c.FinalizeInit();
        }

        private static void Spawn(Thing thing, string def, IntVec3 pos, Map map)
        {
            // Pawns pass null and keep their own def.
            if (def != null) thing.def = DefDatabase<ThingDef>.GetNamed(def);
            thing.Position = pos;
            thing.SpawnSetup(map, false);
        }

        /// <summary>
        /// Matches labels case-insensitively after trimming. An unknown name throws
        /// ArgumentException, which Run passes on to its caller.
        /// </summary>
        public Pawn PawnNamed(string name) =>
            Pawns.FirstOrDefault(p => p.Label.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"no pawn named {name}");

        /// <summary>One frame: coroutines, queued events, and every window draws.</summary>
        public void Frame()
        {
            // Coroutines advance here, so the API handler's coroutine moves on only while frames
            // are run.
            MonoBehaviour.RunFrame();
            LongEventHandler.RunQueued();
            foreach (var c in Current.Game.components) c.GameComponentUpdate();
            foreach (var c in Current.Game.components) c.GameComponentOnGUI();
            // Click, type and DescribeWindow read each window's LastDrawn, which is why they call
            // Frame first.
            Find.WindowStack.DrawAll();
        }

        /// <summary>
        /// Reports a paused game by the type name of the first window with forcePause, or null if
        /// there is none.
        /// </summary>
        public string PausedBy => Find.WindowStack.Windows.FirstOrDefault(w => w.forcePause)?.GetType().Name;

        /// <summary>Runs n ticks (not while a window pauses the game); a frame is drawn every 6 ticks.</summary>
        public void Tick(int n)
        {
            for (int i = 0; i < n; i++)
            {
                // Time moves on even while paused, so time-based code keeps running while game
                // ticks stop.
                Time.time += Time.deltaTime;
                if (PausedBy == null)
                {
                    Find.TickManager.TicksGame++;
                    // Copies are iterated, so components or things added or removed during a tick
                    // do not break the loop; only spawned things tick.
                    foreach (var c in Current.Game.components.ToList()) c.GameComponentTick();
                    foreach (var map in Current.Game.Maps)
                        foreach (var t in map.things.ToList())
                            if (t.Spawned) t.Tick();
                }
                // Frames come on every sixth tick and on the last one: Tick(60) draws 11 frames,
                // at i = 0, 6, ..., 54 and 59.
                if (i % 6 == 0 || i == n - 1) Frame();
            }
        }

        /// <summary>Runs frames (and ticks) until the condition holds or the real-time limit passes.</summary>
        public bool TickUntil(Func<bool> condition, int maxTicks = 200000, int realMs = 30000)
        {
            var watch = Stopwatch.StartNew();
            // Both limits apply, and whichever is reached first ends the loop.
            for (int i = 0; i < maxTicks && watch.ElapsedMilliseconds < realMs; i++)
            {
                // The condition is checked before every tick, so a condition that is already true
                // costs no tick.
                if (condition()) return true;
                Tick(1);
                // Sleeping a millisecond every 20 ticks gives worker threads, such as an engine
                // request, time to finish.
                if (i % 20 == 0) System.Threading.Thread.Sleep(1);
            }
            // One last check is made after a limit is reached.
            return condition();
        }

        public string NewLog()
        {
            // Returns the lines since the previous call and moves the mark to the end, so each
            // line is returned only once.
            var lines = Log.Lines.Skip(logMark).ToList();
            logMark = Log.Lines.Count;
            return string.Join("\n", lines);
        }

        public string Run(string line)
        {
            // Splits at the first space: "type Name = Bob" gives the command "type" and the
            // argument "Name = Bob".
            var parts = line.Trim().Split(' ', 2);
            string cmd = parts[0].ToLowerInvariant(), arg = parts.Length > 1 ? parts[1].Trim() : "";
            var sb = new StringBuilder();
            switch (cmd)
            {
                case "":
                // Only a bare "#", or "#" followed by a space and text, is a comment line; "#text"
                // is an unknown command.
                case "#":
                    return "";
                case "pawns":
                    foreach (var p in Pawns) sb.AppendLine(Describe(p));
                    break;
                case "tick":
                    // Defaults to 60 ticks; an argument that is not a number throws
                    // FormatException.
                    int n = arg == "" ? 60 : int.Parse(arg);
                    Tick(n);
                    sb.AppendLine($"tick {Find.TickManager.TicksGame}{(PausedBy != null ? $" (paused by {PausedBy})" : "")}");
                    break;
                case "wait":
                    var watch = Stopwatch.StartNew();
                    int ms = arg == "" ? 2000 : int.Parse(arg);
                    // Ticks one at a time for the given real milliseconds, 2000 by default,
                    // sleeping between ticks.
                    while (watch.ElapsedMilliseconds < ms) { Tick(1); System.Threading.Thread.Sleep(2); }
                    sb.AppendLine($"tick {Find.TickManager.TicksGame}");
                    break;
                case "menu":
                    lastMenu = Table.GetFloatMenuOptions(PawnNamed(arg)).ToList();
                    sb.Append(ListOptions(lastMenu));
                    break;
                case "choose":
                    // Option numbers are 1-based, as they are listed.
                    int index = int.Parse(arg) - 1;
                    var menu = Find.WindowStack.Windows.OfType<FloatMenu>().LastOrDefault();
                    // An open FloatMenu's options take precedence over the last "menu" listing.
                    var options = menu?.options ?? lastMenu;
                    if (index < 0 || index >= options.Count) return "no such option";
                    // The menu is closed before the option runs, so a menu the option opens stays
                    // on top.
                    menu?.Close();
                    if (options[index].Disabled) sb.AppendLine($"'{options[index].Label}' cannot be chosen");
                    else options[index].Chosen();
                    Frame();
                    var opened = Find.WindowStack.Windows.OfType<FloatMenu>().LastOrDefault();
                    // After a frame, any newly opened FloatMenu is listed at once.
                    if (opened != null && opened != menu) sb.Append(ListOptions(opened.options));
                    break;
                case "windows":
                    Frame();
                    foreach (var w in Find.WindowStack.Windows) sb.Append(DescribeWindow(w));
                    if (Find.WindowStack.Count == 0) sb.AppendLine("no windows open");
                    break;
                case "click":
                case "type":
                    // The frame first brings every window's LastDrawn up to date.
                    Frame();
                    string field = null, text = arg;
                    if (cmd == "type")
                    {
                        // "type Name = Bob" sets the field "Name" to "Bob"; without "=" the usage
                        // text is returned.
                        int eq = arg.IndexOf('=');
                        if (eq < 0) return "usage: type <field label> = <text>";
                        field = arg.Substring(0, eq).Trim();
                        text = arg.Substring(eq + 1).Trim();
                    }
                    // Windows are tried from the top down, and the first whose drawn elements
                    // accept the queued click or text becomes the target.
                    var target = Find.WindowStack.Windows.Reverse().FirstOrDefault(w => cmd == "click" ? HostUI.QueueClick(w.LastDrawn, text) : HostUI.QueueText(w.LastDrawn, field, text));
                    if (target == null) return $"nothing to {cmd} matches '{arg}'";
                    // One frame lets the window act on the queued input. The input is then cleared
                    // so a later frame does not repeat it, and another frame draws the result.
                    Frame();
                    HostUI.ClearPending();
                    Frame();
                    var floatMenu = Find.WindowStack.Windows.OfType<FloatMenu>().LastOrDefault();
                    if (floatMenu != null) sb.Append(ListOptions(floatMenu.options));
                    break;
                case "settings":
                    Find.WindowStack.Add(new Dialog_ModSettings(Mod));
                    Frame();
                    sb.Append(DescribeWindow(Find.WindowStack.WindowOfType<Dialog_ModSettings>()));
                    break;
                case "close":
                    // With an argument, picks the topmost window whose type name contains it,
                    // case-insensitively; without one, picks the topmost window.
                    var top = Find.WindowStack.Windows.LastOrDefault(w => arg == "" || w.GetType().Name.IndexOf(arg, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (top == null) return "no such window";
                    top.Close();
                    sb.AppendLine($"closed {top.GetType().Name}");
                    break;
                case "debug":
                    sb.Append(RunDebugAction(arg));
                    break;
                case "inspect":
                    sb.AppendLine(Table.GetInspectString());
                    break;
                case "draft":
                    PawnNamed(arg).drafter.Drafted = true;
                    break;
                case "undraft":
                    PawnNamed(arg).drafter.Drafted = false;
                    break;
                case "destroy":
                    Table.Destroy();
                    sb.AppendLine("table destroyed");
                    break;
                case "save":
                    // Without a file name, SavePath is used, for save and load alike.
                    Scribe.SaveObject(arg == "" ? SavePath : arg, "savegame", Current.Game);
                    sb.AppendLine($"saved to {(arg == "" ? SavePath : arg)}");
                    break;
                case "load":
                    Load(arg == "" ? SavePath : arg);
                    sb.AppendLine($"loaded, tick {Find.TickManager.TicksGame}");
                    break;
                case "engine":
                    // "engine stop" stops the engine; any other argument starts it or reports the
                    // one already running.
                    if (arg == "stop") { StopEngine(); sb.AppendLine("engine stopped"); }
                    else sb.AppendLine($"engine at {StartEngine()}");
                    break;
                case "help":
                    return "commands: pawns, tick N, wait MS, menu <pawn>, choose N, windows, click <label>, type <field> = <text>, settings, close [window], debug <action> [@pawn], inspect, draft|undraft <pawn>, destroy, save [file], load [file], engine [stop], quit";
                default:
                    return $"unknown command '{cmd}' (try help)";
            }
            string log = NewLog();
            // New log lines come before the command's own output.
            return (log.Length > 0 ? log + "\n" : "") + sb.ToString().TrimEnd();
        }

        public void Load(string path)
        {
            // Open windows are closed before the game is replaced.
            Find.WindowStack.Windows.ToList().ForEach(w => w.Close());
            var game = new Game();
            Current.Game = game;
            // Unlike NewGame, components are not added by reflection; FinalizeInit runs on
            // whatever the loaded Game holds.
            Scribe.LoadObject(path, game);
            foreach (var c in game.components) c.FinalizeInit();
        }

        private static string ListOptions(List<FloatMenuOption> options)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < options.Count; i++)
                sb.AppendLine($"  {i + 1}. {options[i].Label}{(options[i].Disabled ? " (disabled)" : "")}");
            return sb.ToString();
        }

        public static string DescribeWindow(Window w)
        {
            var sb = new StringBuilder($"== {w.GetType().Name} ==\n");
            var row = new List<string>();
            foreach (var e in w.LastDrawn)
            {
                // A button joins the current row when the row has fewer than 8 buttons and, if the
                // row is not empty, the previous element lies at the same y. Each board rank
                // therefore prints as one line of eight.
                if (e.Kind == "button" && row.Count < 8 && (row.Count == 0 || e.Rect.y == w.LastDrawn[w.LastDrawn.IndexOf(e) - 1].Rect.y))
                {
                    row.Add($"[{e.Text}]");
                    continue;
                }
                // Any other element ends the row, and a button that could not join starts a new
                // one.
                if (row.Count > 0) { sb.AppendLine("  " + string.Join(" ", row)); row.Clear(); }
                if (e.Kind == "button") { row.Add($"[{e.Text}]"); continue; }
                // Elements without visible text are skipped.
                if (!string.IsNullOrWhiteSpace(e.Text)) sb.AppendLine("  " + e);
            }
            if (row.Count > 0) sb.AppendLine("  " + string.Join(" ", row));
            return sb.ToString();
        }

        public static string Describe(Pawn p)
        {
            // The ELO hediff's severity maps to a rating as severity * 1000 + 1000, so 0.25 shows
            // as 1250.
            var elo = p.health.hediffSet.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamed("ChessELORating"));
            var thoughts = string.Join(",", p.needs.mood.thoughts.memories.Memories.Select(m => m.def.defName));
            // All other hediffs are listed by defName, and DEAD is added for a destroyed pawn.
            return $"{p.Label} at {p.Position}, job {p.jobs.curJob?.def?.defName ?? "none"}, Intellectual {p.skills.GetSkill(SkillDefOf.Intellectual).Level} " +
                   $"(xp {p.skills.GetSkill(SkillDefOf.Intellectual).XpTotalEarned:0}), Social xp {p.skills.GetSkill(SkillDefOf.Social).XpTotalEarned:0}, joy {p.needs.joy.CurLevel:0.00}" +
                   $"{(elo != null ? $", ELO {(int)(elo.Severity * 1000f) + 1000}" : "")}{(thoughts.Length > 0 ? ", thoughts " + thoughts : "")}" +
                   $"{(p.health.hediffSet.hediffs.Any(h => h != elo) ? ", hediffs " + string.Join(",", p.health.hediffSet.hediffs.Where(h => h != elo).Select(h => h.def.defName)) : "")}{(p.Destroyed ? ", DEAD" : "")}";
        }

        /// <summary>
        /// Collects every static method in the mod assembly, public or not, that carries
        /// DebugActionAttribute.
        /// </summary>
        public static IEnumerable<(MethodInfo method, DebugActionAttribute attr)> DebugActions() =>
            typeof(RimChessMod).Assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (m, m.GetCustomAttribute<DebugActionAttribute>())).Where(x => x.Item2 != null);

        private string RunDebugAction(string arg)
        {
            string pawnName = null;
            int at = arg.IndexOf('@');
            // "name @Bob" splits into the action name and the pawn name.
            if (at >= 0) { pawnName = arg.Substring(at + 1).Trim(); arg = arg.Substring(0, at).Trim(); }
            if (arg == "")
                return string.Join("\n", DebugActions().Select(a => $"  {a.attr.name}{(a.attr.actionType == DebugActionType.ToolMapForPawns ? " @<pawn>" : "")}")) + "\n";
            // Names match case-insensitively, and the first match is run.
            var action = DebugActions().FirstOrDefault(a => a.attr.name.Equals(arg, StringComparison.OrdinalIgnoreCase));
            if (action.method == null) return $"no debug action '{arg}'\n";
            // ToolMapForPawns actions get the named pawn as their only argument and others get
            // none; a pawn action without "@" throws ArgumentException.
            object[] args = action.attr.actionType == DebugActionType.ToolMapForPawns
                ? new object[] { PawnNamed(pawnName ?? throw new ArgumentException("this action needs @<pawn>")) }
                : new object[0];
            action.method.Invoke(null, args);
            return "";
        }
    }
}
