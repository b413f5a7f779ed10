// A stand-in for the game host, not the game: the world's clock, factions, messages, letters,
// log, random numbers and saving, in their plainest form.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using RimWorld;

namespace Verse
{
    public static class Find
    {
        public static TickManager TickManager { get; } = new TickManager();
        public static FactionManager FactionManager { get; } = new FactionManager();
        public static LetterStack LetterStack { get; } = new LetterStack();
        public static List<Map> Maps { get; } = new List<Map>();
    }

    public class TickManager
    {
        public int TicksGame { get; set; }

        // One tick of the game: map components, pawns (their comps and jobs), then lords.
        public void DoSingleTick()
        {
            TicksGame++;
            foreach (Map map in Find.Maps.ToList())
            {
                foreach (MapComponent comp in map.components) comp.MapComponentTick();
                // Only spawned pawns are ticked here, so the comps of other things never tick,
                // unlike the game, which ticks any thing whose def asks for it.
                foreach (Pawn pawn in map.mapPawns.AllPawnsSpawned.ToList())
                    if (pawn.Spawned) pawn.Tick();
                foreach (Verse.AI.Group.Lord lord in map.lordManager.lords.ToList()) lord.LordTick();
            }
        }
    }

    public class LetterStack
    {
        public List<string> received = new List<string>();

        public void ReceiveLetter(string label, string text, LetterDef def, LookTargets lookTargets)
        {
            received.Add(label + ": " + text);
            Console.WriteLine("[Letter] " + label + ": " + text);
        }
    }

    public class LookTargets
    {
        public Thing thing;

        public static implicit operator LookTargets(Thing thing) => new LookTargets { thing = thing };
    }

    public static class Messages
    {
        public static List<string> received = new List<string>();

        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true)
        {
            received.Add(text);
            Console.WriteLine("[Message] " + text);
        }
    }

    public static class Log
    {
        public static List<string> messages = new List<string>();

        public static void Message(string text) => Write("Message", text);
        public static void Warning(string text) => Write("Warning", text);
        public static void Error(string text) => Write("Error", text);

        private static void Write(string level, string text)
        {
            messages.Add(text);
            Console.WriteLine("[" + level + "] " + text);
        }
    }

    public static class Rand
    {
        private static readonly Random random = new Random();
        public static float Value => (float)random.NextDouble();
        public static int Range(int min, int maxExclusive) => random.Next(min, maxExclusive);
    }

    public static class GenCollection
    {
        public static bool NullOrEmpty<T>(this IList<T> list) => list == null || list.Count == 0;
    }

    public interface IExposable
    {
        void ExposeData();
    }

    public interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XElement node;

        public static string SaveToString(IExposable obj)
        {
            node = new XElement("saveable");
            mode = LoadSaveMode.Saving;
            try { obj.ExposeData(); return node.ToString(); }
            finally { mode = LoadSaveMode.Inactive; }
        }

        public static void LoadFromString(IExposable obj, string saved)
        {
            node = XElement.Parse(saved);
            mode = LoadSaveMode.LoadingVars;
            try { obj.ExposeData(); }
            finally { mode = LoadSaveMode.Inactive; }
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving && !Equals(value, defaultValue))
                Scribe.node.Add(new XElement(label, value));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement e = Scribe.node.Element(label);
                value = e == null ? defaultValue : (T)ParseHelper.FromString(e.Value, typeof(T));
            }
        }
    }

    // References are saved by load ID and found again among the factions and the maps' things.
    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label) where T : class, ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving && refee != null)
                Scribe.node.Add(new XElement(label, refee.GetUniqueLoadID()));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                string id = (string)Scribe.node.Element(label);
                // The ID is resolved at once while loading vars, so anything not among the
                // factions or spawned things at that moment gives null. RimWorld resolves
                // references in a later cross-reference pass instead.
                refee = Find.FactionManager.AllFactions.Cast<ILoadReferenceable>()
                    .Concat(Find.Maps.SelectMany(m => m.listerThings.AllThings))
                    .OfType<T>().FirstOrDefault(r => r.GetUniqueLoadID() == id);
            }
        }
    }
}

namespace RimWorld
{
    using Verse;

    public class Faction : ILoadReferenceable
    {
        private static int nextLoadID;
        public FactionDef def;
        public int loadID = nextLoadID++;

        public Faction(FactionDef def) { this.def = def; }

        public string GetUniqueLoadID() => "Faction_" + loadID;
    }

    public class FactionManager
    {
        public List<Faction> AllFactions { get; } = new List<Faction>();

        public void Add(Faction faction) => AllFactions.Add(faction);
    }
}

namespace UnityEngine
{
    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }
}
