/*
 * Drives the withered raiders' steal think tree and their lord job on small maps, most of them one
 * cell high so that every pawn, wall and drug sits on a single row. Tests either run the whole
 * tree or call one giver through Game.Give. The grudge tests send damage through TakeDamage so
 * that CompWitheredMemory records the attacker, and retaliation reads that record.
 */
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using Xunit;

namespace RentaVio.Tests
{
    public class JobGiverTests
    {
        /// <summary>
        /// Makes a colony pawn on row 0 at column x with one psychite tea in its inventory, the
        /// bait for mugging.
        /// </summary>
        private static Pawn Carrier(Map map, int x)
        {
            Pawn pawn = Game.Pawn(map, x, 0, Game.Colony, "Colonist");
            pawn.inventory.innerContainer.Add(Game.Make("PsychiteTea"));
            return pawn;
        }

        [Fact]
        public void StealTakesTheNearestPsychiteBashesTheWallAndLeavesWithIt()
        {
            // On a 12 by 1 map, the raider at x 1 is 3 cells from the near yayo and 6 cells from
            // the far one.
            Map map = Game.NewMap(12, 1);
            Pawn raider = Game.Pawn(map, 1, 0, Game.Wasters);
            Thing near = Game.Spawn("Yayo", map, 4, 0);
            near.stackCount = 7;
            Thing far = Game.Spawn("Yayo", map, 7, 0);
            Job take = Game.StealTree.TryIssueJobPackage(raider);
            Assert.Equal(JobDefOf.TakeInventory, take.def);
            Assert.Same(near, take.targetA.Thing);
            // The job takes the whole stack, so its count equals the 7 set on stackCount.
            Assert.Equal(7, take.count);

            // Both drugs are removed so the next check sees only the yayo at 8, behind the colony
            // wall at 5, which blocks the only row.
            near.Destroy();
            far.Destroy();
            Thing wall = Game.Spawn("Wall", map, 5, 0, Game.Colony);
            Game.Spawn("Yayo", map, 8, 0);
            Job bash = Game.StealTree.TryIssueJobPackage(raider);
            Assert.Equal(JobDefOf.AttackMelee, bash.def);
            Assert.Same(wall, bash.targetA.Thing);

            // Once the raider holds psychite, flake here, it gets a Goto job that leaves the map
            // on arrival.
            raider.inventory.innerContainer.Add(Game.Make("Flake"));
            Job exit = Game.StealTree.TryIssueJobPackage(raider);
            Assert.Equal(JobDefOf.Goto, exit.def);
            Assert.True(exit.exitMapOnArrival);
        }

        [Fact]
        public void StealSkipsPsychiteThatAnotherPawnReserved()
        {
            Map map = Game.NewMap(12, 1);
            Pawn raider = Game.Pawn(map, 1, 0, Game.Wasters);
            Thing near = Game.Spawn("Yayo", map, 4, 0);
            Thing far = Game.Spawn("Yayo", map, 7, 0);
            // Setting another pawn's current job to take near counts as reserving it, so the giver
            // moves on to far.
            Game.Pawn(map, 10, 0, Game.Wasters).CurJob = JobMaker.MakeJob(JobDefOf.TakeInventory, near);
            Assert.Same(far, Game.Give<JobGiver_StealPsychite>(raider).targetA.Thing);
        }

        [Fact]
        public void StealPassesItsOwnDoorAndWallAndBashesTheColonysWall()
        {
            Map map = Game.NewMap(12, 1);
            Pawn raider = Game.Pawn(map, 1, 0, Game.Wasters);
            // The door at 3 and the wall at 5 belong to the raider's own faction and do not stop
            // it. Only the colony wall at 7 stands before the yayo at 9, so that wall is the
            // target.
            Game.Spawn("Door", map, 3, 0, Game.Wasters);
            Game.Spawn("Wall", map, 5, 0, Game.Wasters);
            Thing wall = Game.Spawn("Wall", map, 7, 0, Game.Colony);
            Game.Spawn("Yayo", map, 9, 0);
            Assert.Same(wall, Game.Give<JobGiver_StealPsychite>(raider).targetA.Thing);
        }

        [Fact]
        public void GrudgeRecordsTheAttackerForSixHundredTicksAndSurvivesSaving()
        {
            Map map = Game.NewMap();
            Pawn raider = Game.Pawn(map, 1, 1, Game.Wasters);
            Pawn colonist = Game.Pawn(map, 2, 1, Game.Colony, "Colonist");
            var memory = raider.GetComp<CompWitheredMemory>();
            // The attack is stamped at tick 1000, and each Game.Tick adds one to the clock. The
            // grudge therefore still holds at 1600 and is gone at 1601, just over 600 ticks after
            // the attack.
            Find.TickManager.TicksGame = 1000;
            raider.TakeDamage(new DamageInfo(1, colonist));
            // The save is made before the grudge expires, so loading it restores the attacker and
            // tick even after the memory was cleared.
            string saved = Scribe.SaveToString(raider);

            Game.Tick(600);
            Assert.True(memory.HasLiveGrudge);
            Game.Tick(1);
            Assert.Null(memory.lastAttacker);

            Scribe.LoadFromString(raider, saved);
            Assert.Same(colonist, memory.lastAttacker);
            Assert.Equal(1000, memory.lastAttackTick);
        }

        [Fact]
        public void DamageWithoutAPawnInstigatorLeavesTheMemory()
        {
            Map map = Game.NewMap();
            Pawn raider = Game.Pawn(map, 1, 1, Game.Wasters);
            Pawn colonist = Game.Pawn(map, 2, 1, Game.Colony, "Colonist");
            raider.TakeDamage(new DamageInfo(1, colonist));
            // The clock moves to 100 before the two later hits, so an unchanged tick of 0 shows
            // that neither of them was recorded.
            Find.TickManager.TicksGame = 100;

            raider.TakeDamage(new DamageInfo(1));
            // A wall as instigator is a thing but not a pawn, and like a missing instigator it
            // leaves the memory alone.
            raider.TakeDamage(new DamageInfo(1, Game.Spawn("Wall", map, 5, 5)));

            var memory = raider.GetComp<CompWitheredMemory>();
            Assert.Same(colonist, memory.lastAttacker);
            Assert.Equal(0, memory.lastAttackTick);
        }

        [Fact]
        public void RetaliationAttacksTheRememberedAttacker()
        {
            Map map = Game.NewMap();
            Pawn raider = Game.Pawn(map, 1, 1, Game.Wasters);
            Pawn colonist = Game.Pawn(map, 8, 1, Game.Colony, "Colonist");
            raider.TakeDamage(new DamageInfo(1, colonist));
            Job job = Game.StealTree.TryIssueJobPackage(raider);
            Assert.Equal(JobDefOf.AttackMelee, job.def);
            Assert.Same(colonist, job.targetA.Thing);
            // The retaliation job expires after 300 ticks.
            Assert.Equal(300, job.expiryInterval);
        }

        [Fact]
        public void UnreachableTargetsGiveNoAttack()
        {
            Map map = Game.NewMap(12, 1);
            Pawn raider = Game.Pawn(map, 1, 0, Game.Wasters);
            // The colony wall at 3 cuts the row, so the attacker at 6, who also carries tea, is
            // out of reach for both givers.
            Game.Spawn("Wall", map, 3, 0, Game.Colony);
            raider.TakeDamage(new DamageInfo(1, Carrier(map, 6)));
            Assert.Null(Game.Give<JobGiver_RetaliateAgainstAttacker>(raider));
            Assert.Null(Game.Give<JobGiver_MugDrugCarrier>(raider));
        }

        [Fact]
        public void MuggingAttacksTheNearestCarrierInRangeUnlessTheRaiderHasPsychite()
        {
            // On a 70-cell row, the carrier at 61 is out of range, so the tree gives no job at
            // all. Of the carriers at 50 and 30, the nearer one is attacked.
            Map map = Game.NewMap(70, 1);
            Pawn raider = Game.Pawn(map, 0, 0, Game.Wasters);
            Carrier(map, 61);
            Assert.Null(Game.StealTree.TryIssueJobPackage(raider));

            Carrier(map, 50);
            Pawn nearest = Carrier(map, 30);
            Job job = Game.StealTree.TryIssueJobPackage(raider);
            Assert.Equal(JobDefOf.AttackMelee, job.def);
            Assert.Same(nearest, job.targetA.Thing);

            // Once the raider holds yayo itself, the mugging giver gives no job.
            raider.inventory.innerContainer.Add(Game.Make("Yayo"));
            Assert.Null(Game.Give<JobGiver_MugDrugCarrier>(raider));
        }

        [Fact]
        public void StealPsychiteLordSendsCarriersOffAndOthersWithinTwentyCellsAfterThem()
        {
            Map map = Game.NewMap(30, 1);
            Pawn carrier = Game.Pawn(map, 0, 0, Game.Wasters);
            carrier.carryTracker.CarriedThing = Game.Make("Yayo");
            // The carrier holds yayo in its carry tracker. near stands 20 cells from it and far
            // stands 21, which puts them on either side of the 20-cell limit in the test's name.
            Pawn near = Game.Pawn(map, 20, 0, Game.Wasters);
            Pawn far = Game.Pawn(map, 21, 0, Game.Wasters);
            Lord lord = LordMaker.MakeNewLord(Game.Wasters, new LordJob_StealPsychite(), map, new[] { carrier, near, far });

            Assert.Same(DutyDefOf.ExitMapBest, carrier.mindState.duty.def);
            Assert.Same(DutyDefOf.AssaultThing, near.mindState.duty.def);
            Assert.Same(carrier, near.mindState.duty.focus.Thing);
            Assert.Same(DutyDefOf.Steal, far.mindState.duty.def);

            // far is despawned outside the lord's control; within 60 ticks of lord ticking, the
            // lord drops it and clears its duty.
            far.DeSpawn();
            Game.Tick(60);
            Assert.DoesNotContain(far, lord.ownedPawns);
            Assert.Null(far.mindState.duty);
        }
    }
}
