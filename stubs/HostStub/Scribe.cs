/*
 * Stand-in of the host's Scribe: saves IExposable objects to an XML file and loads them back in
 * the host's three passes (LoadingVars, ResolvingCrossRefs, PostLoadInit), so references between
 * saved things are restored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using RimWorld;

namespace Verse
{
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }
    public enum LookMode { Undefined, Value, Deep, Reference, Def }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XElement curParent;
        private static readonly List<(IExposable obj, XElement el)> loaded = new List<(IExposable, XElement)>();
        private static readonly Dictionary<string, ILoadReferenceable> references = new Dictionary<string, ILoadReferenceable>();

        public static void SaveObject(string path, string rootName, IExposable obj)
        {
            var root = new XElement(rootName);
            mode = LoadSaveMode.Saving;
            try { WithParent(root, obj.ExposeData); }
            finally { mode = LoadSaveMode.Inactive; }
            new XDocument(root).Save(path);
        }

        /// <summary>Loads into an existing object, resolving references to what it or the known things hold.</summary>
        public static void LoadObject(string path, IExposable obj, IEnumerable<ILoadReferenceable> known = null)
        {
            var root = XDocument.Load(path).Root;
            loaded.Clear();
            references.Clear();
            foreach (var r in known ?? Enumerable.Empty<ILoadReferenceable>()) references[r.GetUniqueLoadID()] = r;
            try
            {
                mode = LoadSaveMode.LoadingVars;
                WithParent(root, obj.ExposeData);
                loaded.Insert(0, (obj, root));
                foreach (var (o, _) in loaded) if (o is ILoadReferenceable r) references[r.GetUniqueLoadID()] = r;
                foreach (var pass in new[] { LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    foreach (var (o, el) in loaded.ToList()) WithParent(el, o.ExposeData);
                }
            }
            finally { mode = LoadSaveMode.Inactive; loaded.Clear(); references.Clear(); }
        }

        internal static void WithParent(XElement el, Action action)
        {
            var old = curParent;
            curParent = el;
            try { action(); } finally { curParent = old; }
        }

        internal static XElement Child(string label) => curParent?.Element(label);

        internal static IExposable MakeDeep(XElement el, Type type, object[] ctorArgs)
        {
            var cls = el.Attribute("Class")?.Value;
            var t = cls != null ? DefLoader.FindType(cls) : type;
            var obj = (IExposable)(ctorArgs != null && ctorArgs.Length > 0 && t.GetConstructors().Any(c => c.GetParameters().Length == ctorArgs.Length)
                ? Activator.CreateInstance(t, ctorArgs) : Activator.CreateInstance(t));
            WithParent(el, obj.ExposeData);
            loaded.Add((obj, el));
            return obj;
        }

        internal static XElement SaveDeep(string label, IExposable obj, Type declared)
        {
            var el = new XElement(label);
            if (obj.GetType() != declared) el.SetAttributeValue("Class", obj.GetType().FullName);
            WithParent(el, obj.ExposeData);
            return el;
        }

        internal static object Resolve(string id) => id != null && references.TryGetValue(id, out var r) ? r : null;

        internal static string ToText(object value) => value switch
        {
            null => null,
            IntVec3 c => $"{c.x},{c.y},{c.z}",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            Def def => def.defName,
            IFormattable fm => fm.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static object FromText(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(IntVec3)) { var p = text.Split(',').Select(int.Parse).ToArray(); return new IntVec3(p[0], p[1], p[2]); }
            // A Def name missing from the database gives null with no message; the host logs an
            // error when it cannot load a def reference.
            if (typeof(Def).IsAssignableFrom(type))
                return typeof(DefDatabase<>).MakeGenericType(type).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { text });
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (forceSave || !EqualityComparer<T>.Default.Equals(value, defaultValue))
                    Scribe.curParent.Add(new XElement(label, Scribe.ToText(value)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var el = Scribe.Child(label);
                value = el == null ? defaultValue : (T)Scribe.FromText(el.Value, typeof(T));
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def => Scribe_Values.Look(ref value, label);
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs) where T : IExposable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (target != null) Scribe.curParent.Add(Scribe.SaveDeep(label, target, typeof(T)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var el = Scribe.Child(label);
                target = el == null ? default : (T)Scribe.MakeDeep(el, typeof(T), ctorArgs);
            }
        }
    }

    public static class Scribe_References
    {
        /// <summary>
        /// saveDestroyedThings is ignored, so a destroyed thing is still saved by its id; the host
        /// saves null for it unless the flag is set.
        /// </summary>
        public static void Look<T>(ref T refee, string label, bool saveDestroyedThings = false) where T : ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (refee != null) Scribe.curParent.Add(new XElement(label, refee.GetUniqueLoadID()));
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                refee = (T)Scribe.Resolve(Scribe.Child(label)?.Value);
            }
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            if (lookMode == LookMode.Undefined) lookMode = typeof(IExposable).IsAssignableFrom(typeof(T)) ? LookMode.Deep : LookMode.Value;
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null) return;
                var el = new XElement(label);
                foreach (var item in list) el.Add(SaveItem("li", item, lookMode));
                Scribe.curParent.Add(el);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars || (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && lookMode == LookMode.Reference))
            {
                var el = Scribe.Child(label);
                if (el == null) { if (Scribe.mode == LoadSaveMode.LoadingVars) list = null; return; }
                if (Scribe.mode == LoadSaveMode.LoadingVars && lookMode == LookMode.Reference) { list = new List<T>(); return; }
                list = el.Elements("li").Select(li => (T)LoadItem(li, typeof(T), lookMode, ctorArgs)).ToList();
            }
        }

        /// <summary>As in the host, a dictionary with reference keys or values loads only through the working-list form.</summary>
        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            if ((keyLookMode == LookMode.Reference || valueLookMode == LookMode.Reference) && Scribe.mode != LoadSaveMode.Saving)
            {
                if (Scribe.mode == LoadSaveMode.LoadingVars)
                {
                    Log.Error($"Scribe: dictionary '{label}' holds references and was loaded without working lists; it stays empty");
                    dict = null;
                }
                return;
            }
            List<K> keys = null;
            List<V> values = null;
            Look(ref dict, label, keyLookMode, valueLookMode, ref keys, ref values);
        }

        /// <summary>
        /// The working lists are never filled here. A dictionary holding references is made empty
        /// in LoadingVars and filled directly in ResolvingCrossRefs, whereas the host loads keys
        /// and values into the working lists and builds the dictionary from them in a later pass.
        /// </summary>
        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode, ref List<K> keysWorkingList, ref List<V> valuesWorkingList)
        {
            bool refs = keyLookMode == LookMode.Reference || valueLookMode == LookMode.Reference;
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (dict == null) return;
                var el = new XElement(label);
                foreach (var kv in dict)
                    el.Add(new XElement("li", SaveItem("key", kv.Key, keyLookMode), SaveItem("value", kv.Value, valueLookMode)));
                Scribe.curParent.Add(el);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars && refs)
            {
                dict = Scribe.Child(label) == null ? null : new Dictionary<K, V>();
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars || (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && refs))
            {
                var el = Scribe.Child(label);
                if (el == null) return;
                dict = new Dictionary<K, V>();
                foreach (var li in el.Elements("li"))
                {
                    var key = LoadItem(li.Element("key"), typeof(K), keyLookMode, null);
                    if (key != null) dict[(K)key] = (V)LoadItem(li.Element("value"), typeof(V), valueLookMode, null);
                }
            }
        }

        private static XElement SaveItem(string name, object item, LookMode mode)
        {
            if (item == null) return new XElement(name, new XAttribute("IsNull", "True"));
            // declared is passed as null, so every deep list or dictionary item gets a Class
            // attribute; the host writes it only when the item's type differs from the declared
            // one.
            if (mode == LookMode.Deep) return Scribe.SaveDeep(name, (IExposable)item, null);
            if (mode == LookMode.Reference) return new XElement(name, ((ILoadReferenceable)item).GetUniqueLoadID());
            return new XElement(name, Scribe.ToText(item));
        }

        private static object LoadItem(XElement el, Type type, LookMode mode, object[] ctorArgs)
        {
            if (el == null || el.Attribute("IsNull") != null) return null;
            if (mode == LookMode.Deep) return Scribe.MakeDeep(el, type, ctorArgs);
            if (mode == LookMode.Reference) return Scribe.Resolve(el.Value);
            return Scribe.FromText(el.Value, type);
        }
    }
}
