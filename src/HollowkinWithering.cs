/*
 * Turns a qualifying pawn's death into a transformation. A Harmony patch applied at startup lets
 * Pawn.Kill run unless the pawn is a Caltavel_Hollowkin with the Caltavel_PsychiteDependency gene
 * and a GeneticDrugNeed hediff at its def's maxSeverity. When all of these hold, the kill is
 * cancelled whatever its cause. The pawn's genes are then replaced by the Caltavel_Withered set,
 * its skill levels are kept, the need is reset and a message is posted.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using HarmonyLib;

namespace RentaVio
{
    [StaticConstructorOnStartup]
    public static class HollowkinMod
    {
        /// <summary>
        /// StaticConstructorOnStartup makes the game run this once at startup, which applies the
        /// Pawn.Kill prefix below.
        /// </summary>
        static HollowkinMod()
        {
            var harmony = new Harmony("Caltavel.HollowkinWithered");

            // Automatically scans this mod's assembly for [HarmonyPatch] attributes
            harmony.PatchAll();
        }
    }

    [HarmonyPatch(typeof(Pawn), nameof(Pawn.Kill))]
    public static class Pawn_Kill_Patch
    {
        /// <summary>
        /// Harmony prefix: returning true lets the original Pawn.Kill run and returning false skips
        /// it, so each early true means a normal death.
        /// </summary>
        public static bool Prefix(Pawn __instance)
        {
            // Check this pawn is a Hollowkin
            if (__instance?.genes == null) return true;
            if (__instance.genes.Xenotype?.defName != "Caltavel_Hollowkin") return true;

            // Check has the Psychite Dependency gene
            GeneDef psychiteGene = DefDatabase<GeneDef>
                .GetNamedSilentFail("Caltavel_PsychiteDependency");
            if (psychiteGene == null || __instance.genes.GetGene(psychiteGene) == null)
                return true;

            // Check they're actually withdrawing
            HediffDef needHediff = DefDatabase<HediffDef>
                .GetNamedSilentFail("GeneticDrugNeed");
            if (needHediff == null) return true;

            Hediff needHediffInstance = __instance.health.hediffSet
                .GetFirstHediffOfDef(needHediff);
            if (needHediffInstance == null) return true;

            // Only a need at or above its def's maxSeverity is intercepted; any lower severity,
            // however close, lets the pawn die.
            if (needHediffInstance.Severity < needHediffInstance.def.maxSeverity)
                return true;

            // Intercept death - transform instead
            TransformToWithered(__instance);
            return false; // skip the actual kill
        }

        private static void TransformToWithered(Pawn pawn)
        {
            XenotypeDef witheredXenotype = DefDatabase<XenotypeDef>
                .GetNamedSilentFail("Caltavel_Withered");
            // Returning here still leaves the kill cancelled by the prefix, so the pawn survives
            // unchanged apart from the logged error.
            if (witheredXenotype == null)
            {
                Log.Error("[HollowkinWithered] Caltavel_Withered xenotype not found!");
                return;
            }

            // --- Snapshot skills BEFORE changing genes ---
            Dictionary<SkillDef, int> savedSkills = new Dictionary<SkillDef, int>();
            if (pawn.skills != null)
            {
                foreach (SkillRecord skill in pawn.skills.skills)
                {
                    savedSkills[skill.def] = skill.Level;
                }
            }

            // --- Strip existing genes safely ---
            for (int i = pawn.genes.Endogenes.Count - 1; i >= 0; i--)
                pawn.genes.RemoveGene(pawn.genes.Endogenes[i]);

            // Both strip loops walk from the last index down, so each RemoveGene leaves the
            // entries still to visit in place.
            for (int i = pawn.genes.Xenogenes.Count - 1; i >= 0; i--)
                pawn.genes.RemoveGene(pawn.genes.Xenogenes[i]);

            // --- Add Withered genes ---
            foreach (GeneDef gene in witheredXenotype.genes)
                pawn.genes.AddGene(gene, xenogene: true);

            // Every Withered gene was added as a xenogene; the stored xenotype name and def are
            // then set to match the Withered xenotype.
            pawn.genes.xenotypeName = witheredXenotype.label;
            pawn.genes.SetXenotypeDirect(witheredXenotype);

            // --- Restore skills after gene change ---
            if (pawn.skills != null)
            {
                foreach (SkillRecord skill in pawn.skills.skills)
                {
                    // Only skills present in the snapshot are written back; any other skill keeps
                    // the level it has after the gene change.
                    if (savedSkills.TryGetValue(skill.def, out int savedLevel))
                        skill.Level = savedLevel;
                }
            }

            // --- Reset GeneticDrugNeed to full ---
            HediffDef needHediff = DefDatabase<HediffDef>
                .GetNamedSilentFail("GeneticDrugNeed");
            if (needHediff != null)
            {
                Hediff existingNeed = pawn.health.hediffSet
                    .GetFirstHediffOfDef(needHediff);
                // If the pawn has no GeneticDrugNeed hediff at this point, none is created; an
                // existing one is set straight to 4.8.
                if (existingNeed != null)
                    existingNeed.Severity = 4.8f;
            }

            // --- Message the player ---
            Messages.Message(
                "The withering has taken " + pawn.LabelShortCap +
                ". They now join the ranks of the Withered.",
                pawn,
                MessageTypeDefOf.NegativeEvent,
                historical: true);
        }
    }
}
