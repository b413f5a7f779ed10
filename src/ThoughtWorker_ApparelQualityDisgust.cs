/*
 * Decides whether a pawn with the Caltavel_HollowArrogance gene is upset by what it wears, picking
 * a thought stage from the lowest quality among its worn apparel.
 */
using RimWorld;
using Verse;

namespace RentaVio
{
    public class ThoughtWorker_ApparelQualityDisgust : ThoughtWorker
    {
        protected override ThoughtState CurrentStateInternal(Pawn p)
        {
            if (p?.genes == null) return ThoughtState.Inactive;

            // Must have Arrogance
            if (!p.genes.HasActiveGene(DefDatabase<GeneDef>.GetNamedSilentFail("Caltavel_HollowArrogance")))
                return ThoughtState.Inactive;

            if (p.apparel == null || p.apparel.WornApparel.NullOrEmpty())
                return ThoughtState.Inactive;

            bool hasPoorApparel = false;

            foreach (Apparel worn in p.apparel.WornApparel)
            {
                // Apparel without a quality is skipped, so it never triggers the thought.
                if (QualityUtility.TryGetQuality(worn, out QualityCategory qc))
                {
                    // An awful item returns stage 1 at once, outranking poor items seen before or
                    // after it; only when there are poor items and no awful ones does the loop
                    // finish and yield stage 0.
                    if (qc == QualityCategory.Awful)
                        return ThoughtState.ActiveAtStage(1); // Distraught

                    if (qc == QualityCategory.Poor)
                        hasPoorApparel = true;
                }
            }

            if (hasPoorApparel)
                return ThoughtState.ActiveAtStage(0); // Disgust

            return ThoughtState.Inactive;
        }
    }
}
