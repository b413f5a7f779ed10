/*
 * Gates a raid on psychite and drives its raiders toward it. A per-map tracker scans every 2500
 * ticks and counts unbroken time with and without psychite. It unlocks the raid after seven days
 * of presence and keeps it unlocked until seven days of absence; its def list and map scan are
 * reused by the job giver, the triggers and the retaliation code. The incident, allowed only while
 * unlocked, spawns raiders at a map edge under a lord. That lord moves from sapper assault to
 * assault, into a steal toil that hands out the Caltavel_WitheredSteal duty, and off the map once
 * psychite is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace RentaVio
{
    // ============================================================
    // PSYCHITE DETECTION COMPONENT
    // ------------------------------------------------------------
    // A MapComponent that runs once per game hour, checking whether any
    // Psychite items exist on the map. Tracks how long the map has
    // been Psychite-free vs how long Psychite has been present.
    //
    // It exposes a single bool (EventUnlocked) which the incident
    // worker checks before firing. Unlocks after ~7 d of Psychite
    // being present; relocks after ~7 d of it being absent.
    // ============================================================
    public class MapComponent_PsychiteTracker : MapComponent
    {
        private const int TickInterval = 2500;       // fire every ~1 hour game-time
        private const int DaysRequiredPresent = 7;   // need this much Psychite time to unlock
        private const int DaysRequiredAbsent = 7;    // need this much Psychite-free time to reset
        /// <summary>
        /// At 2500 ticks per check and 60000 per day there are 24 checks a day, so the 7-day
        /// threshold of 420000 ticks is reached after 168 checks in a row.
        /// </summary>
        private const int TicksPerDay = 60000;

        // Running counters of continuous time in each state.
        // Reset to zero when the opposite condition is observed.
        private int ticksWithPsychite;
        private int ticksWithoutPsychite;

        /// <summary>
        /// Stays set until a full absence period passes, so removing psychite briefly neither
        /// relocks it nor requires a new week of presence to keep it.
        /// </summary>
        private bool eventUnlocked;
        public bool EventUnlocked => eventUnlocked;

        public MapComponent_PsychiteTracker(Map map) : base(map)
        {
        }

// Resolve Psychite ThingDefs once and cache them.

        static readonly List<ThingDef> PsychiteDefs = new List<ThingDef>();

/// <summary>
/// Fills the shared static list on the first call that finds it empty. If none of the names
/// resolve, the list stays empty and each call repeats the lookup; once any resolve, the rest are
/// never retried. Being static, the list lasts for the whole session, across maps and loaded games.
/// </summary>
public static List<ThingDef> GetPsychiteDefs()
{
    if (PsychiteDefs.Count == 0)
    {
        // Known Psychite forms. Uses GetNamedSilentFail so missing mods don't crash.
        string[] names = { "PsychiteLeaves", "PsychiteTea", "Yayo", "Flake" };
        foreach (string name in names)
        {
            ThingDef def = DefDatabase<ThingDef>.GetNamedSilentFail(name);
            if (def != null) PsychiteDefs.Add(def);
        }
    }
    return PsychiteDefs;
}

// Check the map for any Psychite items. Covers items on the map and pawn inventories.

        public static bool MapHasPsychiteAnywhere(Map map)
        {
            // Check items on the map
            foreach (ThingDef psychiteDef in GetPsychiteDefs())
            {
                // Spawned psychite of any listed def returns true at once; inventories are scanned
                // only if none is found.
                if (map.listerThings.ThingsOfDef(psychiteDef).Count > 0)
                    return true;
            }

            // Check pawn inventories
            foreach (Pawn p in map.mapPawns.AllPawnsSpawned)
            {
                if (p.inventory != null)
                {
                    foreach (ThingDef psychiteDef in GetPsychiteDefs())
                    {
                        if (p.inventory.innerContainer.Contains(psychiteDef))
                            return true;
                    }
                }
            }

            return false;
        }

        public override void MapComponentTick()
        {
            // Only do work every TickInterval ticks to avoid constant scanning
            if (Find.TickManager.TicksGame % TickInterval != 0) return;

            bool hasPsychite = MapHasPsychiteAnywhere(map);

            if (hasPsychite)
            {
                ticksWithPsychite += TickInterval;
                ticksWithoutPsychite = 0;

                // Presence has to be unbroken: a single check without psychite zeroes
                // ticksWithPsychite, so after 100 checks one empty check means the unlock again
                // needs a full 168.
                if (!eventUnlocked && ticksWithPsychite >= DaysRequiredPresent * TicksPerDay)
                {
                    eventUnlocked = true;
                    Log.Warning("[WitheredRaid] EventUnlocked set to TRUE");
                }
            }
            else
            {
                ticksWithoutPsychite += TickInterval;
                ticksWithPsychite = 0;

                // While already locked, the absence counter keeps growing with no effect until
                // psychite appears and resets it.
                if (eventUnlocked && ticksWithoutPsychite >= DaysRequiredAbsent * TicksPerDay)
                {
                    eventUnlocked = false;
                    Log.Warning("[WitheredRaid] EventUnlocked set to FALSE");
                }
            }
        }

        // Standard persistence
        public override void ExposeData()
        {
            base.ExposeData();
            // Saving the counters lets partial progress toward unlocking or relocking survive a
            // reload.
            Scribe_Values.Look(ref ticksWithPsychite, "ticksWithPsychite", 0);
            Scribe_Values.Look(ref ticksWithoutPsychite, "ticksWithoutPsychite", 0);
            Scribe_Values.Look(ref eventUnlocked, "eventUnlocked", false);
        }
    }

    // ============================================================
    // DRUG-SNATCHING JOB GIVER.
    // ------------------------------------------------------------
    // The active part of the faction's AI. When a Withered Raider
    // asks this class for a Job, it hunts down Psychite items and
    // walks the raider to take them, bashing anything in the way,
    // and leaves the map once the raider carries some.
    // ============================================================
    public class JobGiver_StealPsychite : ThinkNode_JobGiver
    {
        /// <summary>
        /// Chooses in order: head for an exit if the pawn already carries psychite; otherwise take
        /// the nearest psychite reachable normally; otherwise, if some is reachable only by
        /// breaking through, melee the first blocker on the path, or go straight for the item when
        /// no blocker is found. Returning null hands control to the next node of the think tree.
        /// </summary>
        protected override Job TryGiveJob(Pawn pawn)
        {
            // Any amount of psychite triggers the exit, so a raider leaves after its first pickup
            // rather than collecting more.
            if (PawnCarriesPsychite(pawn))
            {
                // Exit the map. Job completes (and pawn despawns) when they arrive at the exit.
                if (RCellFinder.TryFindBestExitSpot(pawn, out IntVec3 exitSpot, TraverseMode.ByPawn))
                {
                    Job exitJob = JobMaker.MakeJob(JobDefOf.Goto, exitSpot);
                    exitJob.exitMapOnArrival = true;
                    exitJob.canBashDoors = true;
                    return exitJob;
                }
                // Fallback: no exit found means no job
                return null;
            }

            // Look first with the pawn's own traversal
            Thing target = FindNearestPsychite(pawn, TraverseMode.ByPawn, false);

            if (target != null)
            {
                Job takeJob = JobMaker.MakeJob(JobDefOf.TakeInventory, target);
                // The count is the whole stack, so one job takes all of it.
                takeJob.count = target.stackCount;
                takeJob.canBashDoors = true;
                return takeJob;
            }

            // Nothing accessible to normal traversal - look again, allowing destroyable obstacles
            target = FindNearestPsychite(pawn, TraverseMode.PassAllDestroyableThings, true);
            if (target == null) return null;
            // Something must be in the way - find it and attack it before taking the psychite.
            Thing blocker = FindFirstBlockingBuilding(pawn, target);

            if (blocker != null)
            {
                Job bashJob = JobMaker.MakeJob(JobDefOf.AttackMelee, blocker);
                bashJob.canBashDoors = true;
                // After 500 ticks the job expires and the think tree is consulted again, letting
                // the pawn switch to a new blocker or target; the high attack cap keeps the number
                // of swings from ending it sooner.
                bashJob.expiryInterval = 500;
                bashJob.checkOverrideOnExpire = true;
                bashJob.maxNumMeleeAttacks = 999;
                return bashJob;
            }

            // Edge case: with PassAllDestroyableThings mode we're pretending we can walk through
            // obstacles, but no blocker was found on the path - just go for the stash.
            Job forcedTakeJob = JobMaker.MakeJob(JobDefOf.TakeInventory, target);
            forcedTakeJob.count = target.stackCount;
            forcedTakeJob.canBashDoors = true;
            return forcedTakeJob;
        }
        // Check if a pawn is carrying any Psychite

        private bool PawnCarriesPsychite(Pawn p)
        {
            if (p.inventory == null) return false;

            foreach (ThingDef psychiteDef in MapComponent_PsychiteTracker.GetPsychiteDefs())
            {
                if (p.inventory.innerContainer.Contains(psychiteDef))
                    return true;
            }
            return false;
        }
        // Scan the whole map for Psychite items, pick the closest reachable one.

        private Thing FindNearestPsychite(Pawn pawn, TraverseMode mode, bool canBashDoors)
        {
            Map map = pawn.Map;
            Thing closest = null;
            float closestDistanceSquared = float.MaxValue;

            foreach (ThingDef psychiteDef in MapComponent_PsychiteTracker.GetPsychiteDefs())
            {
                foreach (Thing thing in map.listerThings.ThingsOfDef(psychiteDef))
                {
                    if (thing.IsBurning()) continue;
                    // Items another pawn has reserved are skipped, which spreads raiders over
                    // different stacks.
                    if (!pawn.CanReserve(thing, 1, -1, null, false)) continue;

                    // Reachability is tested for each item before its distance, with Danger.Deadly
                    // so that dangerous routes do not exclude an item.
                    if (!pawn.CanReach(thing, PathEndMode.ClosestTouch, Danger.Deadly, canBashDoors, false, mode))
                        continue;

                    // Distance is straight-line, not path length: an item 5 cells away at the end
                    // of a long detour beats one 8 cells away in the open. Ties keep the first
                    // item found because the comparison is strict.
                    float distSq = pawn.Position.DistanceToSquared(thing.Position);
                    if (distSq < closestDistanceSquared)
                    {
                        closest = thing;
                        closestDistanceSquared = distSq;
                    }
                }
            }

            return closest;
        }
        // Walk the path from pawn to target. Return the first building that is blocking traversal.

        private Thing FindFirstBlockingBuilding(Pawn pawn, Thing target)
        {
            // Uses the same break-through traversal as the second search, so the returned path can
            // cross the walls and locked doors this loop is looking for.
            TraverseParms parms = TraverseParms.For(pawn, Danger.Deadly, TraverseMode.PassAllDestroyableThings, true, false, false, true);

            PawnPath path = pawn.Map.pathFinder.FindPathNow(pawn.Position, target, parms, null, PathEndMode.ClosestTouch);
            if (path == null || !path.Found) return null;

            // The finally block returns the path to its pool on every exit, including the early
            // returns inside the loop.
            try
            {
                List<IntVec3> nodes = path.NodesReversed;

                // Nodes are stored target-first, so iterate from the pawn toward the target.
                for (int i = nodes.Count - 1; i >= 0; i--)
                {
                    IntVec3 cell = nodes[i];

                    Building_Door door = cell.GetDoor(pawn.Map);
                    // A door the pawn can open is not treated as a blocker.
                    if (door != null && !door.PawnCanOpen(pawn))
                        return door;

                    Building edifice = cell.GetEdifice(pawn.Map);
                    // Only impassable buildings with hit points count, so walls qualify while
                    // buildings without hit points are passed over.
                    if (edifice != null &&
                        edifice.def.useHitPoints &&
                        edifice.def.passability == Traversability.Impassable)
                    {
                        // Don't attack our own faction's buildings
                        if (edifice.Faction == null || edifice.Faction != pawn.Faction)
                            return edifice;
                    }
                }

                // Path exists but had nothing blocking? Weird. Return null and let the caller
                // fall back to a forced walk.
                return null;
            }
            finally
            {
                path.ReleaseToPool();
            }
        }
    }

    // ============================================================
    // RAID INCIDENT.
    // ------------------------------------------------------------
    // Spawns a group of raiders at the map edge, like a vanilla raid.
    // CanFireNowSub only allows it while the tracker is unlocked.
    // ============================================================
    public class IncidentWorker_WitheredRaid : IncidentWorker_RaidEnemy
    {
        /// <summary>
        /// A target that is not a map, or a map without the tracker component, never allows the
        /// raid.
        /// </summary>
        protected override bool CanFireNowSub(IncidentParms parms)
        {
            Map map = parms.target as Map;
            if (map == null) return false;

            MapComponent_PsychiteTracker tracker = map.GetComponent<MapComponent_PsychiteTracker>();
            return tracker != null && tracker.EventUnlocked;
        }

        /// <summary>
        /// Raider count is points divided by 80, truncated and clamped to 3–20: 500 points gives 6,
        /// 100 points gives 1 and so 3, and 2000 points gives 25 and so 20.
        /// </summary>
        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            Map map = parms.target as Map;
            if (map == null) return false;

            // Size scales with threat points, clamped to a sensible range
            int pawnCount = UnityEngine.Mathf.Clamp(
                (int)(parms.points / 80f),
                3,
                20);

            // ~25% of raiders are Wasters, rest are the custom Withered Raider kind
            float wasterChance = 0.25f;

            // The Withered raider kind is required; the Waster kind below is optional, and when it
            // is missing every raider uses the Withered kind.
            PawnKindDef raiderKind = DefDatabase<PawnKindDef>.GetNamedSilentFail("Caltavel_WitheredRaider");
            if (raiderKind == null)
            {
                return false;
            }

            PawnKindDef wasterKind = DefDatabase<PawnKindDef>.GetNamedSilentFail("Waster");

            // Hostile faction to host the raiders: the "PirateWaster" faction.
            // Without it there is no raid.
            Faction raiderFaction = Find.FactionManager.AllFactions.FirstOrDefault(f =>
            f.def.defName == "PirateWaster");
            // The first faction whose def is PirateWaster hosts the raid, whatever its relation to
            // the player.
            if (raiderFaction == null) return false;

            List<Pawn> spawnedRaiders = new List<Pawn>();

            for (int i = 0; i < pawnCount; i++)
            {
                // Each raider rolls Rand.Value on its own, so the 25% is only an expected share:
                // of 8 raiders about 2 are Wasters on average, but any number from 0 to 8 can be.
                Pawn raider = PawnGenerator.GeneratePawn(new PawnGenerationRequest(
                    wasterKind != null && Rand.Value < wasterChance ? wasterKind : raiderKind,
                    raiderFaction,
                    PawnGenerationContext.NonPlayer,
                    map.Tile,
                    true, false, false, true, false,
                    1f, false, true, false, true, true, false, false, false, false,
                    0f, 0f, null, 1f, null, null, null, null,
                    null, null, null, null, null, null, null, null,
                    false, false, false, false,
                    null, null, null, null, null, 0f,
                    DevelopmentalStage.Adult,
                    null, null, null,
                    false, false, false, -1, 0, false));

                spawnedRaiders.Add(raider);
            }

            // Pick an entry cell on the edge of the map
            IntVec3 entryCell;
            // The entry cell is chosen only after all raiders are generated; if none is found, the
            // incident returns false.
            if (!RCellFinder.TryFindRandomPawnEntryCell(out entryCell, map, 0f)) return false;

            // Spawn the raiders near the entry cell
            for (int i = 0; i < spawnedRaiders.Count; i++)
            {
                Pawn pawn = spawnedRaiders[i];
                // Each raider gets its own random walkable cell within 8 cells of the shared entry
                // cell.
                IntVec3 spawnCell = CellFinder.RandomClosewalkCellNear(entryCell, map, 8);
                GenSpawn.Spawn(pawn, spawnCell, map);
            }

            // Assign the custom LordJob. This is what tells the raiders HOW to behave -
            // including the bash-through behavior which we implement in our own stages.
                LordMaker.MakeNewLord(raiderFaction, new LordJob_WitheredAssault(raiderFaction), map, spawnedRaiders);

            // Notify the player
            Find.LetterStack.ReceiveLetter(
                "Caltavel_WitheredRaid_Label".Translate(),
                "Caltavel_WitheredRaid_Desc".Translate(),
                LetterDefOf.ThreatBig,
                spawnedRaiders[0]);

            return true;
        }
    }

    // Our own LordJob. It defines the high-level state machine for the raid:
    // Arrive -> Assault -> Steal -> Exit.
    public class LordJob_WitheredAssault : LordJob
    {
        private Faction assaulterFaction;

        public override bool GuiltyOnDowned => true;

        /// <summary>
        /// The parameterless constructor serves loading, where the lord job is created without
        /// arguments and ExposeData restores the faction.
        /// </summary>
        public LordJob_WitheredAssault() { }
        public LordJob_WitheredAssault(Faction faction) { assaulterFaction = faction; }


        /// <summary>
        /// arrivalToil is added first, which makes it the graph's starting toil. Transitions are
        /// checked in the order they are added, so from arrival the move to assault is tested
        /// before the move to steal.
        /// </summary>
        public override StateGraph CreateGraph()
        {
            StateGraph graph = new StateGraph();

            // ============================================================
            // States
            // ============================================================

            // Initial stage: sapper assault on arrival.
            LordToil_AssaultColonySappers arrivalToil = new LordToil_AssaultColonySappers();
            arrivalToil.useAvoidGrid = true;
            graph.AddToil(arrivalToil);

            // Whenever a pawn is lost, re-enter the arrival toil
            Transition pawnLostTransition = new Transition(arrivalToil, arrivalToil, true, true);
            // Source and target are the same toil: the third argument allows moving to the same
            // state and the fourth refreshes duties when that happens, so each lost pawn reassigns
            // the sappers' duties.
            pawnLostTransition.AddTrigger(new Trigger_PawnLost());
            graph.AddTransition(pawnLostTransition);

// Main assault state
LordToil_AssaultColony assaultToil = new LordToil_AssaultColony(false, false);
assaultToil.useAvoidGrid = true;
graph.AddToil(assaultToil);


            // Steal worklist state: custom state where raiders approach storage and take Psychite.
            // Uses its own duty. We register it here; the duty is defined in Defs/Duties/.
            LordToil_WitheredSteal stealToil = new LordToil_WitheredSteal();
            graph.AddToil(stealToil);

            // Exit state - raiders who finished their job leave.
            LordToil_ExitMap exitToil = new LordToil_ExitMap(LocomotionUrgency.Jog, false, true);
            exitToil.useAvoidGrid = true;
            graph.AddToil(exitToil);

            // ============================================================
            // Transitions
            // ============================================================

            // Arrival -> Assault once no sappers are fighting.
            Transition assaultTransition = new Transition(arrivalToil, assaultToil, false, true);
            assaultTransition.AddTrigger(new Trigger_NoFightingSappers());
            graph.AddTransition(assaultTransition);

            // From arrival or assault, raiders peel off into the steal behavior
            // once psychite is found on the map.
            Transition assaultToStealTransition = new Transition(assaultToil, stealToil, false, true);
            assaultToStealTransition.AddSources(new List<LordToil> { arrivalToil });
            Trigger_PsychitePresent psychitePresent = new Trigger_PsychitePresent();
            // The steal toil has no transition back, so once entered, the lord leaves it only
            // through the timed exit below.
            assaultToStealTransition.AddTrigger(psychitePresent);
            graph.AddTransition(assaultToStealTransition);

            // Once all psychite is gone from the map, the steal toil's job is done.
            // Raiders transition to exit. We use a pseudo-timer so they don't exit instantly,
            // giving the player a moment to see them finish before they vanish.
            Transition stealToExitTransition = new Transition(stealToil, exitToil, false, true);
            // 3600 ticks is 1.44 hours at the tracker's 2500 ticks per hour. The filter also
            // requires the map scan to find no psychite, and that scan counts raiders'
            // inventories, so the lord stays here while any raider still on the map carries some.
            Trigger_TicksPassed stealTimer = new Trigger_TicksPassed(3600);
            stealTimer.WithFilter(new TriggerFilter_NoPsychiteAnywhere());
            stealToExitTransition.AddTrigger(stealTimer);
            // The message is shown as the transition fires, before the exit toil takes over.
            stealToExitTransition.AddPreAction(new TransitionAction_Message("With nothing left to scavenge, the withered slink back into the dark."));
            graph.AddTransition(stealToExitTransition);



            // Also from arrival or assault: once no psychite is left, exit after a delay.
            Transition assaultExitTransition = new Transition(assaultToil, exitToil, false, true);
            // This exit is checked after the move to stealing and also needs no psychite, so a
            // raid that finds psychite steals first, and one that finds none leaves after the
            // timer.
            assaultExitTransition.AddSources(new List<LordToil> { arrivalToil });
            Trigger_TicksPassed exitsAfterNothingLeftToSteal = new Trigger_TicksPassed(3600);
            exitsAfterNothingLeftToSteal.WithFilter(new TriggerFilter_NoPsychiteAnywhere());
            assaultExitTransition.AddTrigger(exitsAfterNothingLeftToSteal);
            assaultExitTransition.AddPreAction(new TransitionAction_Message("With nothing left to scavenge, the withered slink back into the dark."));
            graph.AddTransition(assaultExitTransition);

            return graph;
        }

        public override void ExposeData()
        {
            Scribe_References.Look(ref assaulterFaction, "assaulterFaction");
        }
    }

    // ============================================================
    // SUPPORTING TRIGGERS / CONDITIONS
    // ============================================================

    public class Trigger_PsychitePresent : Trigger
    {
        // Fires once per tick-check when psychite becomes available on the raider's map
        public override bool ActivateOn(Lord lord, TriggerSignal signal)
        {
            // Only tick signals are considered; pawn-lost and other signals never fire this
            // trigger.
            if (signal.type != TriggerSignalType.Tick) return false;

            // this doesn't use TicksSinceTriggered - instead it checks
            // the map fresh each check interval.
            if (Find.TickManager.TicksGame % 250 != 0) return false; // ~every 4s game time

            // The map comes from the first pawn the lord owns, so a lord with no pawns never
            // fires.
            Map map = lord.ownedPawns.FirstOrDefault()?.Map;
            if (map == null) return false;

            return MapComponent_PsychiteTracker.MapHasPsychiteAnywhere(map);
        }
    }

    public class TriggerFilter_NoPsychiteAnywhere : TriggerFilter
    {
        public override bool AllowActivation(Lord lord, TriggerSignal signal)
        {
            Map map = lord.ownedPawns.FirstOrDefault()?.Map;
            // With no pawns left, the filter allows activation, so an empty lord is not held back
            // by it.
            if (map == null) return true;
            // The scan counts spawned pawns' inventories, so a raider carrying stolen psychite
            // keeps this false until it leaves the map.
            return !MapComponent_PsychiteTracker.MapHasPsychiteAnywhere(map);
        }
    }

    // ============================================================
    // STEAL TOIL
    // ------------------------------------------------------------
    // A LordToil whose entire job is to assign the steal-duty to
    // all raiders of this lord. As long as the pawn is in this toil,
    // its JobGiver_StealPsychite branch runs and picks
    // Psychite targets.
    // ============================================================
    public class LordToil_WitheredSteal : LordToil
    {
        /// <summary>
        /// If the duty def is missing, the error is logged on each call and pawns keep whatever
        /// duty they had.
        /// </summary>
        public override void UpdateAllDuties()
        {
            // Pull the DutyDef we defined in Defs/Duties/.
            DutyDef stealDuty = DefDatabase<DutyDef>.GetNamedSilentFail("Caltavel_WitheredSteal");
            if (stealDuty == null)
            {
                Log.Error("[WitheredRaid] Caltavel_WitheredSteal DutyDef not found");
                return;
            }

            // Every living pawn in this lord gets the steal duty.
            // Downed or dead pawns are skipped - AI-wise they can't act.
            foreach (Pawn pawn in lord.ownedPawns)
            {
                // Skipped pawns keep their old duty; a pawn that recovers later gets the steal
                // duty only when duties are next updated.
                if (pawn.Dead || pawn.Downed) continue;
                pawn.mindState.duty = new PawnDuty(stealDuty);
            }
        }
    }
}
