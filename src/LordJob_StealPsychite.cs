/*
 * Raiders in one group are given duties based on whether they carry any of a fixed set of drug
 * items, looked up by def name and cached in a static list on first use. The lord job's graph
 * holds a single toil, so the group never changes toil. When duties are updated, carriers are sent
 * to leave the map. Non-carriers attack a carrier within 20 cells, or otherwise get a steal duty.
 * Every 60 ticks, members that are dead or not spawned are dropped from the group.
 */
using RimWorld;
using System.Collections.Generic;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace RentaVio
{
    public class LordJob_StealPsychite : LordJob
    {
        public LordJob_StealPsychite() {}

        public override StateGraph CreateGraph()
        {
            StateGraph graph = new StateGraph();
            graph.AddToil(new LordToil_StealPsychite());
            return graph;
        }
    }

    public class LordToil_StealPsychite : LordToil
    {
        private static readonly List<ThingDef> PsychiteDefs = new List<ThingDef>();

        private static List<ThingDef> GetPsychiteDefs()
        {
            // The cache refills whenever it is empty, so if none of the names resolve, the lookup
            // repeats on every call.
            if (PsychiteDefs.Count == 0)
            {
                string[] defNames = { "PsychiteLeaves", "PsychiteTea", "Yayo", "Flake" };
                foreach (string name in defNames)
                {
                    ThingDef td = DefDatabase<ThingDef>.GetNamedSilentFail(name);
                    if (td != null) PsychiteDefs.Add(td);
                }
            }
            return PsychiteDefs;
        }

        private bool PawnCarriesPsychite(Pawn p)
        {
            foreach (var def in GetPsychiteDefs())
            {
                // Counts as carrying whether the item is in the inventory or held in the hands.
                if (p.inventory.innerContainer.Contains(def) ||
                    p.carryTracker.CarriedThing?.def == def)
                    return true;
            }
            return false;
        }

        public override void UpdateAllDuties()
        {
            foreach (Pawn p in lord.ownedPawns)
            {
                // Dead or downed pawns keep whatever duty they already had.
                if (p.Dead || p.Downed) continue;

                if (PawnCarriesPsychite(p))
                {
                    // Has psychite — head for exit
                    p.mindState.duty = new PawnDuty(DutyDefOf.ExitMapBest);
                }
                else
                {
                    // Look for a nearby carrier to attack, otherwise go stealing
                    Pawn stealTarget = FindNearbyCarrier(p);
                    if (stealTarget != null)
                        p.mindState.duty = new PawnDuty(DutyDefOf.AssaultThing, stealTarget);
                    else
                        p.mindState.duty = new PawnDuty(DutyDefOf.Steal);
                }
            }
        }

        private Pawn FindNearbyCarrier(Pawn seeker)
        {
            // Returns the first qualifying pawn in list order, not the nearest one.
            foreach (Pawn other in lord.ownedPawns)
            {
                if (other == seeker || other.Dead || other.Downed) continue;
                // The bound is inclusive: a carrier exactly 20 cells away qualifies.
                if (PawnCarriesPsychite(other) && seeker.Position.DistanceTo(other.Position) <= 20f)
                    return other;
            }
            return null;
        }

        public override void LordToilTick()
        {
            // Runs only on ticks that are multiples of 60, such as 60 and 120.
            if (Find.TickManager.TicksGame % 60 != 0) return;

            // Clean up dead/despawned pawns
            List<Pawn> toRemove = new List<Pawn>();
            foreach (Pawn p in lord.ownedPawns)
            {
                if (p.Dead || !p.Spawned)
                    toRemove.Add(p);
            }
            // Removal happens in a separate pass because changing the list while it is being
            // iterated would throw.
            foreach (Pawn p in toRemove)
                lord.Notify_PawnLost(p, p.Dead ? PawnLostCondition.IncappedOrKilled : PawnLostCondition.Vanished);
        }
    }
}
