/*
 * Gives the tests one entry point to the stubbed host. The static constructor loads every def
 * once, the first time any Game member is used. NewMap wipes the static world state and returns
 * the map that the spawn, tick and job helpers then work on. Factions are added in a fixed order,
 * so Wasters and Colony can find them by index.
 */
using System;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

// The game's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RentaVio.Tests
{
    // Does the host's part for the tests: loads the data once and sets up a fresh map.
    public static class Game
    {
        /// <summary>
        /// The defs and the mod's code are read from the Data and Mod folders under the test
        /// binaries' base directory.
        /// </summary>
        static Game() => PlayDataLoader.LoadAll(typeof(HollowkinMod).Assembly,
            Path.Combine(AppContext.BaseDirectory, "Data"), Path.Combine(AppContext.BaseDirectory, "Mod"));

        /// <summary>
        /// These are valid only after NewMap. With wasters true, the waster faction is at index 0
        /// and the colony at index 1. With wasters false, the colony is the only faction, so only
        /// index 0 exists.
        /// </summary>
        public static Faction Wasters => Find.FactionManager.AllFactions[0];
        public static Faction Colony => Find.FactionManager.AllFactions[1];

        public static Map NewMap(int width = 30, int height = 30, bool wasters = true)
        {
            // Each static store the tests read is reset here, so a test sees no maps, factions,
            // messages or letters left by earlier tests; Log.messages is not cleared.
            Find.Maps.Clear();
            Find.FactionManager.AllFactions.Clear();
            Find.TickManager.TicksGame = 0;
            Messages.received.Clear();
            Find.LetterStack.received.Clear();
            foreach (string def in wasters ? new[] { "PirateWaster", "PlayerColony" } : new[] { "PlayerColony" })
                Find.FactionManager.Add(new Faction(DefDatabase<FactionDef>.GetNamed(def)));
            return new Map(width, height);
        }

        /// <summary>
        /// The pawn is spawned at (x, 0, z) and its kind defaults to the mod's withered raider; its
        /// skill levels come out random from the generator.
        /// </summary>
        public static Pawn Pawn(Map map, int x, int z, Faction faction, string kind = "Caltavel_WitheredRaider") =>
            (Pawn)GenSpawn.Spawn(PawnGenerator.GeneratePawn(new PawnGenerationRequest(
                DefDatabase<PawnKindDef>.GetNamed(kind), faction, PawnGenerationContext.NonPlayer, map.Tile)), new IntVec3(x, 0, z), map);

        public static Thing Make(string def) => ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(def));

        public static Thing Spawn(string def, Map map, int x, int z, Faction faction = null)
        {
            Thing thing = Make(def);
            thing.Faction = faction;
            return GenSpawn.Spawn(thing, new IntVec3(x, 0, z), map);
        }

        public static void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++) Find.TickManager.DoSingleTick();
        }

        // Runs the tracker's hourly checks alone, as the game's clock would.
        public static void Hours(MapComponent_PsychiteTracker tracker, int hours)
        {
            for (int i = 0; i < hours; i++)
            {
                // 2500 ticks make one in-game hour. Only the clock moves here; no pawn, comp or
                // lord is ticked.
                Find.TickManager.TicksGame += 2500;
                tracker.MapComponentTick();
            }
        }

        public static ThinkNode StealTree => DefDatabase<DutyDef>.GetNamed("Caltavel_WitheredSteal").thinkNode;

        /// <summary>
        /// Single throws unless the steal tree holds exactly one node of type T, so a test gets
        /// that one giver's job without the other sub nodes taking part.
        /// </summary>
        public static Job Give<T>(Pawn pawn) where T : ThinkNode => StealTree.subNodes.OfType<T>().Single().TryIssueJobPackage(pawn);
    }
}
