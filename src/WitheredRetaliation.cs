/*
 * Gives pawns a short memory of the pawn that last damaged them and supplies two melee job givers.
 * CompWitheredMemory records the instigating pawn on each hit and drops it after 600 ticks, or
 * once that pawn is dead, destroyed or despawned; it checks every tick and before saving.
 * JobGiver_RetaliateAgainstAttacker attacks the remembered pawn while the grudge is live and
 * reachable. JobGiver_MugDrugCarrier attacks the nearest reachable pawn within 60 cells that
 * carries psychite, but only if the asking pawn carries none.
 */
using RimWorld;
using Verse;
using Verse.AI;
using System.Linq;

namespace RentaVio
{
    // Add a comp to withered pawns that tracks the last attacker
    public class CompWitheredMemory : ThingComp
    {
        public Pawn lastAttacker;
        /// <summary>
        /// -99999 lies far before any real tick, so a cleared memory is never inside the 600-tick
        /// window.
        /// </summary>
        public int lastAttackTick = -99999;
        const int GrudgeDuration = 600;

        private void ClearIfStale()
        {
            if (lastAttacker == null) return;
            // The stale test (more than 600) matches HasLiveGrudge (600 or less): a hit at tick
            // 1000 keeps the grudge through tick 1600 and clears it on the first check after. A
            // downed attacker is not cleared here, only ignored by HasLiveGrudge, so the grudge
            // resumes if it gets up within the window.
            if (lastAttacker.Destroyed || lastAttacker.Dead || !lastAttacker.Spawned
                || Find.TickManager.TicksGame - lastAttackTick > GrudgeDuration)
            {
                lastAttacker = null;
                lastAttackTick = -99999;
            }
        }

        public override void CompTick()
        {
            base.CompTick();

            ClearIfStale();
        }

        public override void PostExposeData()
        {
            base.PostExposeData();

            // Clearing before writing keeps a dead, despawned or stale attacker out of the saved
            // reference.
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                ClearIfStale();
            }

            Scribe_References.Look(ref lastAttacker, "lastAttacker");

            Scribe_Values.Look(ref lastAttackTick, "lastAttackTick", -99999);
        }

        public override void PostPostApplyDamage(DamageInfo dinfo, float totalDamageDealt)
        {
            base.PostPostApplyDamage(dinfo, totalDamageDealt);

            // Damage with no instigator, or with a non-pawn instigator, leaves the memory
            // unchanged.
            Pawn attacker = dinfo.Instigator as Pawn;

            if (attacker == null)
            {
                return;
            }

            if (attacker == parent)
            {
                return;
            }

            if (attacker.Dead || !attacker.Spawned)
            {
                return;
            }

            // Each qualifying hit overwrites the memory, so the latest attacker wins and the
            // window restarts from this tick.
            lastAttacker = attacker;
            lastAttackTick = Find.TickManager.TicksGame;
        }

        public bool HasLiveGrudge =>
            lastAttacker != null &&
            !lastAttacker.Dead &&
            !lastAttacker.Downed &&
            lastAttacker.Spawned &&
            (Find.TickManager.TicksGame - lastAttackTick) <= GrudgeDuration;
    }

    public class CompProperties_WitheredMemory : CompProperties
    {
        public CompProperties_WitheredMemory() { compClass = typeof(CompWitheredMemory); }
    }

    public class JobGiver_RetaliateAgainstAttacker : ThinkNode_JobGiver
    {
        protected override Job TryGiveJob(Pawn pawn)
        {
            CompWitheredMemory comp = pawn.GetComp<CompWitheredMemory>();
            if (comp == null || !comp.HasLiveGrudge) return null;

            Pawn target = comp.lastAttacker;
            // An unreachable attacker gives no job, letting the think tree fall through while the
            // grudge lasts.
            if (!pawn.CanReach(target, PathEndMode.Touch, Danger.Deadly, true, false, TraverseMode.PassDoors)) return null;

            Job job = JobMaker.MakeJob(JobDefOf.AttackMelee, target);
            job.canBashDoors = true;
            // After 300 ticks the job expires and the think tree is consulted again, so a grudge
            // that has ended stops the attack.
            job.expiryInterval = 300;
            job.checkOverrideOnExpire = true;
            job.maxNumMeleeAttacks = 999;
            return job;
        }
    }

    public class JobGiver_MugDrugCarrier : ThinkNode_JobGiver
    {
        private const float MaxMugDistance = 60f;

        protected override Job TryGiveJob(Pawn pawn)
        {
            if (PawnHasPsychite(pawn))
                return null;

            Pawn target = FindClosestDrugCarrier(pawn);
            if (target == null) return null;

            Job job = JobMaker.MakeJob(JobDefOf.AttackMelee, target);
            job.canBashDoors = true;
            job.expiryInterval = 500;
            job.checkOverrideOnExpire = true;
            job.maxNumMeleeAttacks = 999;
            return job;
        }

        private Pawn FindClosestDrugCarrier(Pawn pawn)
        {
            Pawn closest = null;
            // maxDistSq starts at 60² = 3600 and shrinks to each better candidate, serving as both
            // range limit and best distance: candidates at 50 and 30 cells (2500 and 900) end with
            // the 30-cell one, in either order.
            float maxDistSq = MaxMugDistance * MaxMugDistance;

            // Faction is not checked, so any spawned pawn with psychite qualifies, including
            // fellow raiders who have picked some up.
            foreach (Pawn other in pawn.Map.mapPawns.AllPawnsSpawned)
            {
                if (other == pawn) continue;
                if (other.Dead || other.Downed) continue;
                if (!PawnHasPsychite(other)) continue;
                if (!pawn.CanReach(other, PathEndMode.Touch, Danger.Deadly, true, false, TraverseMode.PassDoors)) continue;

                float distSq = (pawn.Position - other.Position).LengthHorizontalSquared;
                if (distSq < maxDistSq)
                {
                    closest = other;
                    maxDistSq = distSq;
                }
            }

            return closest;
        }

        private static bool PawnHasPsychite(Pawn p)
        {
            if (p.inventory == null) return false;
            foreach (ThingDef psychiteDef in MapComponent_PsychiteTracker.GetPsychiteDefs())
            {
                if (p.inventory.innerContainer.Contains(psychiteDef))
                    return true;
            }
            return false;
        }
    }
}
