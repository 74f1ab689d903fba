/*
 * Stand-in of the host's Defs: DefDatabase holds the host's own Defs and those loaded from a
 * mod's Defs/ XML folder. Fields are filled by name from the XML elements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using RimWorld;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;
        /// <summary>
        /// Returns the label as written, or defName when it is null; the host instead capitalizes
        /// the first letter.
        /// </summary>
        public string LabelCap => label ?? defName;
        public override string ToString() => defName;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public IntVec2 size = new IntVec2(1, 1);
        public IntVec3 interactionCellOffset = new IntVec3(0, 0, -1);
        public BuildingProperties building;
        public string texPath;
    }

    public class BuildingProperties { public bool isSittable; }

    public class JobDef : Def { public Type driverClass; public string reportString; public JoyKindDef joyKind; }
    public class HediffDef : Def { public float initialSeverity = 0.5f; public float maxSeverity = float.MaxValue; }
    public class SoundDef : Def { }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> defs = new Dictionary<string, T>();
        public static IEnumerable<T> AllDefs => defs.Values;
        public static void Add(T def) => defs[def.defName] = def;
        public static T GetNamedSilentFail(string defName) => defs.TryGetValue(defName, out var d) ? d : null;
        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            var def = GetNamedSilentFail(defName);
            if (def == null && errorOnFail) Log.Error($"Failed to find {typeof(T).Name} named {defName}.");
            return def;
        }
    }

    /// <summary>Reads a mod's Defs/**.xml: each element under &lt;Defs&gt; names its Def class.</summary>
    public static class DefLoader
    {
        public static int LoadFolder(string defsFolder)
        {
            int count = 0;
            var pending = new List<(Def def, XElement xml)>();
            foreach (var file in Directory.GetFiles(defsFolder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f))
                foreach (var el in XDocument.Load(file).Root.Elements())
                {
                    var type = FindType(el.Name.LocalName) ?? throw new InvalidDataException($"{file}: unknown Def type {el.Name.LocalName}");
                    var def = (Def)Activator.CreateInstance(type);
                    def.defName = el.Element("defName")?.Value;
                    Register(def);
                    pending.Add((def, el));
                    count++;
                }
            // Every Def is registered before any is filled, so a field naming a Def from any file
            // resolves at once; the host resolves such cross-references only after all XML is
            // read.
            foreach (var (def, el) in pending) Fill(def, el);
            return count;
        }

        public static void Register(Def def) =>
            typeof(DefDatabase<>).MakeGenericType(def.GetType()).GetMethod("Add").Invoke(null, new object[] { def });

        internal static Type FindType(string name)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                foreach (var ns in new[] { "Verse.", "RimWorld.", "Verse.AI.", "" })
                {
                    var t = asm.GetType(ns + name, false);
                    if (t != null) return t;
                }
            return null;
        }

        private static void Fill(object target, XElement el)
        {
            foreach (var child in el.Elements())
            {
                var field = target.GetType().GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.Instance);
                // An element with no matching field stops loading with an exception here, whereas
                // the host logs an XML error and goes on.
                if (field == null) throw new InvalidDataException($"{el.Name.LocalName} {el.Element("defName")?.Value}: no field {child.Name.LocalName}");
                field.SetValue(target, Parse(field.FieldType, child));
            }
        }

        private static object Parse(Type type, XElement el)
        {
            string text = el.Value.Trim();
            if (type == typeof(string)) return text;
            if (type == typeof(Type)) return FindType(text) ?? throw new InvalidDataException("unknown class " + text);
            if (typeof(Def).IsAssignableFrom(type))
                return typeof(DefDatabase<>).MakeGenericType(type).GetMethod("GetNamed").Invoke(null, new object[] { text, true });
            if (type == typeof(IntVec2)) { var p = Ints(text); return new IntVec2(p[0], p[1]); }
            if (type == typeof(IntVec3)) { var p = Ints(text); return new IntVec3(p[0], p[1], p[2]); }
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (var li in el.Elements("li")) list.Add(Parse(type.GetGenericArguments()[0], li));
                return list;
            }
            if (type.IsPrimitive) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            var obj = Activator.CreateInstance(type);
            Fill(obj, el);
            return obj;
        }

        private static int[] Ints(string text) => text.Trim('(', ')').Split(',').Select(s => int.Parse(s.Trim())).ToArray();
    }
}
