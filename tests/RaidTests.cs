/*
 * Tests a map component that unlocks an event after psychite has stayed on the map for a full week
 * of hours and relocks it after a week without any, and a raid incident that can only fire once
 * that event is unlocked. The raid puts its raiders under one lord, which moves from arrival to
 * stealing and then to leaving the map. Each test builds a fresh map through the Game helper and
 * drives time either in tracker hours or in game ticks. Letters and messages are read back from
 * the received lists that the helper exposes.
 */
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI.Group;
using Xunit;

namespace RentaVio.Tests
{
    public class RaidTests
    {
        /// <summary>
        /// One week counted in the hours that Game.Hours advances: 7 × 24 = 168.
        /// </summary>
        private const int Week = 7 * 24;

        private static IncidentWorker Raid => DefDatabase<IncidentDef>.GetNamed("Caltavel_WitheredRaid").Worker;

        /// <summary>
        /// Keeps one Yayo stack on the map for a full week so the tracker unlocks, then destroys
        /// the stack. Relocking takes another week without psychite, so the map stays unlocked for
        /// the rest of a test.
        /// </summary>
        private static MapComponent_PsychiteTracker Unlocked(Map map)
        {
            var tracker = map.GetComponent<MapComponent_PsychiteTracker>();
            Thing stack = Game.Spawn("Yayo", map, 15, 15);
            Game.Hours(tracker, Week);
            stack.Destroy();
            return tracker;
        }

        [Fact]
        public void TrackerUnlocksAfterAWeekOfPsychiteAndRelocksAfterAWeekWithout()
        {
            Map map = Game.NewMap();
            var tracker = map.GetComponent<MapComponent_PsychiteTracker>();
            Thing stack = Game.Spawn("PsychiteTea", map, 3, 3);
            // Boundary check: 167 hours is not enough, and the 168th hour unlocks.
            Game.Hours(tracker, Week - 1);
            Assert.False(tracker.EventUnlocked);
            Game.Hours(tracker, 1);
            Assert.True(tracker.EventUnlocked);

            stack.Destroy();
            Game.Hours(tracker, Week - 1);
            // The 167 psychite-free hours must survive a save and load round trip, because a
            // single further hour on the loaded copy relocks it.
            var loaded = new MapComponent_PsychiteTracker(map);
            Scribe.LoadFromString(loaded, Scribe.SaveToString(tracker));
            Assert.True(loaded.EventUnlocked);
            Game.Hours(loaded, 1);
            Assert.False(loaded.EventUnlocked);
        }

        [Fact]
        public void BrokenPsychiteStreakRestartsTheCount()
        {
            Map map = Game.NewMap();
            var tracker = map.GetComponent<MapComponent_PsychiteTracker>();
            Thing stack = Game.Spawn("Flake", map, 3, 3);
            Game.Hours(tracker, Week - 1);
            // Taking the stack off the map for one hour breaks the streak. After it is spawned
            // again, another full 168 hours are needed rather than the single hour that was left.
            stack.DeSpawn();
            Game.Hours(tracker, 1);
            GenSpawn.Spawn(stack, new IntVec3(3, 0, 3), map);
            Game.Hours(tracker, Week - 1);
            Assert.False(tracker.EventUnlocked);
            Game.Hours(tracker, 1);
            Assert.True(tracker.EventUnlocked);
        }

        [Fact]
        public void RaidFiresOnlyOnceUnlockedAndSpawnsRaidersUnderItsLord()
        {
            Map map = Game.NewMap();
            var parms = new IncidentParms { target = map, points = 500 };
            // CanFireNow is the unlock gate, so it refuses on a new map and accepts after
            // Unlocked.
            Assert.False(Raid.CanFireNow(parms));

            Unlocked(map);
            Assert.True(Raid.CanFireNow(parms));
            Assert.True(Raid.TryExecute(parms));

            Lord lord = map.lordManager.lords.Single();
            Assert.IsType<LordJob_WitheredAssault>(lord.LordJob);
            // At 500 points the raid brings six raiders.
            Assert.Equal(6, lord.ownedPawns.Count);
            Assert.All(lord.ownedPawns, p => Assert.Same(Game.Wasters, p.Faction));
            // The letter text must not show any raw def name carrying the Caltavel_ prefix.
            Assert.DoesNotContain("Caltavel_", Find.LetterStack.received.Single());
        }

        [Theory]
        [InlineData(100, 3)]
        [InlineData(2000, 20)]
        public void RaiderCountIsClamped(float points, int raiders)
        {
            Map map = Game.NewMap(60, 60);
            // No Unlocked call here, so TryExecute alone decides the count. 100 points gives the
            // minimum of 3 raiders, and 2000 points gives the maximum of 20.
            Raid.TryExecute(new IncidentParms { target = map, points = points });
            Assert.Equal(raiders, map.mapPawns.AllPawnsSpawned.Count);
        }

        [Fact]
        public void NoRaidWithoutPirateWasters()
        {
            Map map = Game.NewMap(wasters: false);
            Unlocked(map);
            Assert.False(Raid.TryExecute(new IncidentParms { target = map, points = 500 }));
            Assert.Empty(map.mapPawns.AllPawnsSpawned);
        }

        // Fires the raid with psychite on the map and ticks until the lord steals.
        private static Lord RaidInStealToil(Map map, Pawn downed = null)
        {
            Unlocked(map);
            Thing stack = Game.Spawn("PsychiteLeaves", map, 15, 15);
            Raid.TryExecute(new IncidentParms { target = map, points = 400 });
            Lord lord = map.lordManager.lords.Single();
            // Adding an outside pawn to the lord before ticking lets tests check how the toils
            // treat a downed member.
            if (downed != null) lord.ownedPawns.Add(downed);
            Game.Tick(250);
            Assert.IsType<LordToil_WitheredSteal>(lord.CurLordToil);
            // With the stack gone, the next test expects the steal toil to hold for 3599 more
            // ticks and to switch to ExitMap on the 3600th.
            stack.Destroy();
            return lord;
        }

        [Fact]
        public void RaidLordStealsWhilePsychiteLastsThenLeaves()
        {
            Lord lord = RaidInStealToil(Game.NewMap());
            Game.Tick(3599);
            Assert.IsType<LordToil_WitheredSteal>(lord.CurLordToil);
            Game.Tick(1);
            Assert.IsType<LordToil_ExitMap>(lord.CurLordToil);
            Assert.Contains(Messages.received, m => m.Contains("slink back into the dark"));
        }

        [Fact]
        public void StealToilGivesStandingRaidersTheStealDuty()
        {
            Map map = Game.NewMap();
            Pawn downed = Game.Pawn(map, 28, 28, Game.Wasters);
            downed.Downed = true;
            Lord lord = RaidInStealToil(map, downed);
            Assert.All(lord.ownedPawns.Where(p => p != downed), p => Assert.Equal("Caltavel_WitheredSteal", p.mindState.duty.def.defName));
            // The downed pawn keeps its assault duty, while the others switch to the steal duty.
            Assert.Equal("AssaultColony", downed.mindState.duty.def.defName);
        }

        [Fact]
        public void ExitWaitsWhileARaiderOnTheMapCarriesPsychite()
        {
            Map map = Game.NewMap();
            Pawn carrier = Game.Pawn(map, 28, 28, Game.Wasters);
            carrier.Downed = true;
            Lord lord = RaidInStealToil(map, carrier);
            // Psychite in a raider's inventory keeps the lord stealing even 4000 ticks later, well
            // past the 3600-tick exit.
            carrier.inventory.innerContainer.Add(Game.Make("Yayo"));
            Game.Tick(4000);
            Assert.IsType<LordToil_WitheredSteal>(lord.CurLordToil);
        }

        [Fact]
        public void LosingAPawnOnArrivalReassignsTheArrivalDuties()
        {
            Map map = Game.NewMap();
            Unlocked(map);
            Raid.TryExecute(new IncidentParms { target = map, points = 400 });
            Lord lord = map.lordManager.lords.Single();
            LordToil arrival = lord.CurLordToil;
            // Clearing one pawn's duty before another pawn dies checks that the death refreshes
            // the duties of all remaining pawns while the lord stays in the same arrival toil.
            lord.ownedPawns[1].mindState.duty = null;

            lord.ownedPawns[0].Kill(null);

            Assert.Same(arrival, lord.CurLordToil);
            Assert.All(lord.ownedPawns, p => Assert.Equal("Sapper", p.mindState.duty.def.defName));
        }
    }
}
