/*
 * Checks the Hollowkin mod from outside through the stubbed host. It tests that start-up put a
 * prefix on Pawn.Kill and that the loaded defs have the expected shape. It tests that a hollowkin
 * at full drug need becomes withered instead of dying, and that the apparel disgust thought
 * follows the worst worn quality. Each test starts with Game.NewMap, so the static world begins
 * empty.
 */
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Xunit;

namespace RentaVio.Tests
{
    public class HollowkinTests
    {
        [Fact]
        public void StartUpPatchesPawnKill()
        {
            // NewMap runs first so that Game's static constructor has loaded the mod before the
            // patches on Kill are looked up.
            Game.NewMap();
            Patches patches = Harmony.GetPatchInfo(typeof(Pawn).GetMethod(nameof(Pawn.Kill)));
            // A Harmony patch is recognised by the ID it was registered under.
            Assert.Contains(patches.Prefixes, p => p.owner == "Caltavel.HollowkinWithered");
        }

        [Fact]
        public void DataHoldsTheModsDefsAndThePatchedComp()
        {
            Map map = Game.NewMap();
            Assert.Equal(2, DefDatabase<XenotypeDef>.GetNamed("Caltavel_Hollowkin").genes.Count);
            Assert.NotEmpty(DefDatabase<XenotypeDef>.GetNamed("Caltavel_Withered").genes);
            Assert.IsType<IncidentWorker_WitheredRaid>(DefDatabase<IncidentDef>.GetNamed("Caltavel_WitheredRaid").Worker);
            Assert.Equal(2, DefDatabase<ThoughtDef>.GetNamed("Caltavel_ApparelQualityDisgust").stages.Count);
            // The steal duty's think tree must hold three sub nodes; Game.Give also needs each
            // giver type to appear there only once.
            Assert.Equal(3, Game.StealTree.subNodes.Count);
            // ThingMaker builds comps from the def's comp list, so a generated raider that carries
            // CompWitheredMemory shows that the comp reached the raider's def.
            Assert.NotNull(Game.Pawn(map, 1, 1, Game.Wasters).GetComp<CompWitheredMemory>());
        }

        /// <summary>
        /// Builds a colonist that carries the given xenotype's genes as endogenes, optionally
        /// without the psychite dependency gene, plus a drug-need hediff at the given severity. The
        /// tests vary these three inputs to mark where withering starts.
        /// </summary>
        private static Pawn Hollowkin(Map map, string xenotype, bool dependency, float need)
        {
            Pawn pawn = Game.Pawn(map, 5, 5, Game.Colony, "Colonist");
            XenotypeDef def = DefDatabase<XenotypeDef>.GetNamed(xenotype);
            pawn.genes.SetXenotypeDirect(def);
            foreach (GeneDef gene in def.genes.Where(g => dependency || g.defName != "Caltavel_PsychiteDependency"))
                pawn.genes.AddGene(gene, false);
            pawn.health.AddHediff(DefDatabase<HediffDef>.GetNamed("GeneticDrugNeed")).Severity = need;
            return pawn;
        }

        [Fact]
        public void HollowkinAtMaximumNeedWithersInsteadOfDying()
        {
            Map map = Game.NewMap();
            Pawn pawn = Hollowkin(map, "Caltavel_Hollowkin", true, 5f);
            // Skill levels are random for each pawn, so they are captured before the kill to prove
            // that withering leaves them unchanged.
            int[] skills = pawn.skills.skills.Select(s => s.Level).ToArray();

            pawn.Kill(null);

            XenotypeDef withered = DefDatabase<XenotypeDef>.GetNamed("Caltavel_Withered");
            // Withering keeps the pawn alive and on the map. It also moves every gene to the
            // withered xenotype's xenogenes, leaving no endogenes.
            Assert.False(pawn.Dead);
            Assert.True(pawn.Spawned);
            Assert.Same(withered, pawn.genes.Xenotype);
            Assert.Equal("withered", pawn.genes.xenotypeName);
            Assert.Empty(pawn.genes.Endogenes);
            Assert.Equal(withered.genes, pawn.genes.Xenogenes.Select(g => g.def));
            Assert.Equal(skills, pawn.skills.skills.Select(s => s.Level));
            // The need drops from 5 to 4.8, and Single also proves that no second hediff was
            // added.
            Assert.Equal(4.8f, pawn.health.hediffSet.hediffs.Single().Severity);
            Assert.Contains(Messages.received, m => m.Contains("withering has taken " + pawn.Name));
        }

        /// <summary>
        /// Each case breaks exactly one condition: the pawn is already withered, lacks the
        /// dependency gene, or has a need just below 5.
        /// </summary>
        [Theory]
        [InlineData("Caltavel_Withered", true, 5f)]
        [InlineData("Caltavel_Hollowkin", false, 5f)]
        [InlineData("Caltavel_Hollowkin", true, 4.99f)]
        public void OtherPawnsDieNormally(string xenotype, bool dependency, float need)
        {
            Pawn pawn = Hollowkin(Game.NewMap(), xenotype, dependency, need);
            pawn.Kill(null);
            Assert.True(pawn.Dead);
            Assert.False(pawn.Spawned);
        }

        /// <summary>
        /// A piece with no quality and a Good piece are always worn too, so only the third piece
        /// decides the result. Poor gives stage 0, Awful gives stage 1, and Normal gives no
        /// thought, written as -1.
        /// </summary>
        [Theory]
        [InlineData(QualityCategory.Poor, 0)]
        [InlineData(QualityCategory.Awful, 1)]
        [InlineData(QualityCategory.Normal, -1)]
        public void ApparelDisgustFollowsTheWorstQuality(QualityCategory quality, int stage)
        {
            Pawn pawn = Game.Pawn(Game.NewMap(), 5, 5, Game.Colony, "Colonist");
            pawn.genes.AddGene(DefDatabase<GeneDef>.GetNamed("Caltavel_HollowArrogance"), false);
            foreach (QualityCategory? q in new QualityCategory?[] { null, QualityCategory.Good, quality })
            {
                var worn = (Apparel)Game.Make("Apparel_Parka");
                worn.quality = q;
                pawn.apparel.WornApparel.Add(worn);
            }

            ThoughtState state = DefDatabase<ThoughtDef>.GetNamed("Caltavel_ApparelQualityDisgust").Worker.CurrentState(pawn);

            // StageIndex is checked only when the thought is active, since -1 stands for an
            // inactive one.
            Assert.Equal(stage >= 0, state.Active);
            if (state.Active) Assert.Equal(stage, state.StageIndex);
        }
    }
}
