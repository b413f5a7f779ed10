// A stand-in for the game host, not the game: defs, their database and the loader that reads
// Defs/, Patches/ and Languages/ the way the game does at start-up, in its plainest form.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using System.Xml.XPath;
using Verse.AI;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();
        public static List<T> AllDefsListForReading => defs;
        public static void Add(T def) => defs.Add(def);
        public static T GetNamedSilentFail(string defName) => defs.FirstOrDefault(d => d.defName == defName);

        public static T GetNamed(string defName)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null) Log.Error("Could not find " + typeof(T).Name + " named " + defName);
            return def;
        }
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public bool useHitPoints = true;
        public int hitPoints = 100;
        public Traversability passability;
        public List<CompProperties> comps = new List<CompProperties>();
    }

    public class HediffDef : Def
    {
        public float maxSeverity = 1f;
    }

    public class JobDef : Def { }

    public class SkillDef : Def { }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public static class Translator
    {
        internal static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        public static string Translate(this string key) => keyed.TryGetValue(key, out string text) ? text : key;
    }

    // Reads every Defs/**/*.xml below the given folders into defs, after applying their
    // Patches/*.xml, then the Keyed strings, the [DefOf] fields and the start-up constructors.
    public static class PlayDataLoader
    {
        private static readonly List<Def> loaded = new List<Def>();

        public static void LoadAll(Assembly modAssembly, params string[] folders)
        {
            GenTypes.Index(modAssembly);
            List<XDocument> docs = folders
                .SelectMany(f => Directory.GetFiles(Path.Combine(f, "Defs"), "*.xml", SearchOption.AllDirectories))
                .Select(XDocument.Load).ToList();
            // Only PatchOperationAdd is applied in this stub, and other operation classes are
            // skipped without a word. The game runs every PatchOperation class it finds.
            foreach (string patchFile in folders.SelectMany(f => FilesIn(f, "Patches")))
                foreach (XElement op in XDocument.Load(patchFile).Root.Elements("Operation"))
                    if ((string)op.Attribute("Class") == "PatchOperationAdd")
                        foreach (XElement target in docs.SelectMany(d => d.XPathSelectElements((string)op.Element("xpath"))).ToList())
                            target.Add(op.Element("value").Elements());

            var read = new List<(Def, XElement)>();
            // The Name, ParentName and Abstract attributes are not read in this stub, so a def
            // gets only the fields written in its own node. The game first merges in the nodes it
            // inherits from.
            foreach (XElement e in docs.SelectMany(d => d.Root.Elements()))
            {
                Type type = GenTypes.Named(e.Name.LocalName);
                if (type == null || !typeof(Def).IsAssignableFrom(type)) continue;
                Def def = (Def)Activator.CreateInstance(type);
                def.defName = (string)e.Element("defName");
                typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new object[] { def });
                loaded.Add(def);
                read.Add((def, e));
            }
            foreach ((Def def, XElement e) in read) Fill(def, e);

            // Only the English Keyed folder is read in this stub, whereas the game loads the
            // strings of the active language.
            foreach (string keyedFile in folders.SelectMany(f => FilesIn(f, Path.Combine("Languages", "English", "Keyed"))))
                foreach (XElement e in XDocument.Load(keyedFile).Root.Elements())
                    Translator.keyed[e.Name.LocalName] = e.Value;

            foreach (Type type in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(RimWorld.DefOf), false)))
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                    field.SetValue(null, FindDef(field.FieldType, field.Name) ?? throw new Exception("No def for " + type.Name + "." + field.Name));

            foreach (Type type in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        private static IEnumerable<string> FilesIn(string folder, string sub)
        {
            string path = Path.Combine(folder, sub);
            return Directory.Exists(path) ? Directory.GetFiles(path, "*.xml") : new string[0];
        }

        private static Def FindDef(Type type, string defName) =>
            loaded.FirstOrDefault(d => type.IsInstanceOfType(d) && d.defName == defName);

        private static void Fill(object obj, XElement e)
        {
            foreach (XElement child in e.Elements())
            {
                FieldInfo field = obj.GetType().GetField(child.Name.LocalName);
                // An element with no matching field is skipped without a word in this stub,
                // whereas the game logs an XML error for it.
                if (field != null) field.SetValue(obj, Parse(child, field.FieldType));
            }
        }

        private static object Parse(XElement e, Type type)
        {
            if (e.Attribute("Class") != null) type = GenTypes.Named((string)e.Attribute("Class"));
            if (type == typeof(Type)) return GenTypes.Named(e.Value);
            if (typeof(Def).IsAssignableFrom(type)) return FindDef(type, e.Value);
            if (type == typeof(string) || type.IsPrimitive || type.IsEnum) return ParseHelper.FromString(e.Value, type);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (XElement li in e.Elements("li")) list.Add(Parse(li, type.GetGenericArguments()[0]));
                return list;
            }
            object obj = Activator.CreateInstance(type);
            Fill(obj, e);
            return obj;
        }
    }

    public static class ParseHelper
    {
        public static object FromString(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public static class GenTypes
    {
        public static List<Type> AllTypes { get; private set; } = new List<Type>();

        internal static void Index(Assembly modAssembly) =>
            AllTypes = AppDomain.CurrentDomain.GetAssemblies().Union(new[] { modAssembly }).SelectMany(a =>
            {
                try { return a.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
            }).ToList();

        public static Type Named(string name) =>
            AllTypes.FirstOrDefault(t => t.FullName == name) ?? AllTypes.FirstOrDefault(t => t.Name == name);
    }
}

namespace RimWorld
{
    using Verse;

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    public class GeneDef : Def { }

    public class XenotypeDef : Def
    {
        public List<GeneDef> genes = new List<GeneDef>();
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
    }

    public class FactionDef : Def
    {
        public bool isPlayer;
    }

    public class MessageTypeDef : Def { }

    public class LetterDef : Def { }

    public class IncidentDef : Def
    {
        public Type workerClass;
        private IncidentWorker worker;

        public IncidentWorker Worker => worker ?? (worker = (IncidentWorker)Activator.CreateInstance(workerClass));
    }

    public class ThoughtDef : Def
    {
        public Type workerClass;
        public List<ThoughtStage> stages = new List<ThoughtStage>();
        private ThoughtWorker worker;

        public ThoughtWorker Worker => worker ?? (worker = (ThoughtWorker)Activator.CreateInstance(workerClass));
    }

    public class ThoughtStage
    {
        public string label;
    }

    public class DutyDef : Def
    {
        public ThinkNode thinkNode;
    }

    [DefOf]
    public static class JobDefOf
    {
        public static JobDef Goto, TakeInventory, AttackMelee;
    }

    [DefOf]
    public static class DutyDefOf
    {
        public static DutyDef ExitMapBest, AssaultThing, Steal;
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef NegativeEvent;
    }

    [DefOf]
    public static class LetterDefOf
    {
        public static LetterDef ThreatBig;
    }
}
