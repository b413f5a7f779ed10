// A stand-in for the game host, not the game: jobs and think trees, the plain running of jobs,
// reservations, and lords with their state graphs, transitions, triggers and the game's toils.
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse.AI.Group;

namespace Verse.AI
{
    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;
        public int count = -1;
        public bool canBashDoors, checkOverrideOnExpire, exitMapOnArrival;
        public int expiryInterval = -1;
        public int maxNumMeleeAttacks = int.MaxValue;
        internal int startTick, meleeAttacks;

        public override string ToString() => def.defName + " " + (targetA.Thing?.Label ?? targetA.Cell.ToString());
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
    }

    public class PawnDuty
    {
        public DutyDef def;
        public LocalTargetInfo focus;

        public PawnDuty(DutyDef def) { this.def = def; }
        public PawnDuty(DutyDef def, LocalTargetInfo focus) { this.def = def; this.focus = focus; }
    }

    public abstract class ThinkNode
    {
        public List<ThinkNode> subNodes = new List<ThinkNode>();

        public abstract Job TryIssueJobPackage(Pawn pawn);
    }

    public class ThinkNode_Priority : ThinkNode
    {
        public override Job TryIssueJobPackage(Pawn pawn) =>
            subNodes.Select(n => n.TryIssueJobPackage(pawn)).FirstOrDefault(j => j != null);
    }

    public abstract class ThinkNode_JobGiver : ThinkNode
    {
        protected abstract Job TryGiveJob(Pawn pawn);

        public override Job TryIssueJobPackage(Pawn pawn) => TryGiveJob(pawn);
    }

    public static class ReservationUtility
    {
        // A thing is reserved while another spawned pawn's current job targets it.
        public static bool CanReserve(this Pawn p, LocalTargetInfo target, int maxPawns = 1, int stackCount = -1,
            object layer = null, bool ignoreOtherReservations = false) =>
            ignoreOtherReservations || !p.Map.mapPawns.AllPawnsSpawned.Any(o => o != p && o.CurJob?.targetA.Thing == target.Thing);
    }

    // A pawn with no job asks its duty's think node for one; a job takes one step a tick.
    public static class JobRunner
    {
        /// <summary>
        /// Every melee hit in this stub deals a fixed 10 damage, whereas the game derives melee
        /// damage from the attacker's weapon or body tools.
        /// </summary>
        public const float MeleeDamage = 10f;

        public static void Tick(Pawn pawn)
        {
            if (pawn.CurJob == null)
            {
                pawn.CurJob = pawn.mindState.duty?.def.thinkNode?.TryIssueJobPackage(pawn);
                if (pawn.CurJob == null) return;
                pawn.CurJob.startTick = Find.TickManager.TicksGame;
            }
            if (!Step(pawn, pawn.CurJob)) pawn.CurJob = null;
        }

        // Moves one cell toward the target, or acts on arrival; false once the job has ended.
        private static bool Step(Pawn pawn, Job job)
        {
            Thing target = job.targetA.Thing;
            if (target != null && (target.Map != pawn.Map || (target is Pawn victim && victim.Downed))) return false;
            if (job.expiryInterval > 0 && Find.TickManager.TicksGame - job.startTick >= job.expiryInterval) return false;

            PathEndMode mode = job.def == JobDefOf.Goto ? PathEndMode.OnCell : PathEndMode.Touch;
            PawnPath path = pawn.Map.pathFinder.FindPathNow(pawn.Position, job.targetA, TraverseParms.For(pawn), null, mode);
            if (!path.Found) return false;
            if (path.NodesReversed.Count > 1)
            {
                // In this stub a pawn advances one whole cell every tick whatever its speed,
                // unlike the game, where move speed and cell cost set the ticks per cell.
                pawn.Position = path.NodesReversed[path.NodesReversed.Count - 2];
                return true;
            }

            if (job.def == JobDefOf.AttackMelee)
            {
                target.TakeDamage(new DamageInfo(MeleeDamage, pawn));
                return ++job.meleeAttacks < job.maxNumMeleeAttacks && target.Spawned;
            }
            if (job.def == JobDefOf.TakeInventory)
            {
                target.DeSpawn();
                pawn.inventory.innerContainer.Add(target);
            }
            else if (job.exitMapOnArrival) pawn.ExitMap();
            return false;
        }
    }
}

namespace Verse.AI.Group
{
    public class LordManager
    {
        public List<Lord> lords = new List<Lord>();
    }

    public static class LordMaker
    {
        public static Lord MakeNewLord(Faction faction, LordJob lordJob, Map map, IEnumerable<Pawn> startingPawns = null)
        {
            Lord lord = new Lord { faction = faction, LordJob = lordJob, Map = map };
            lordJob.lord = lord;
            lord.graph = lordJob.CreateGraph();
            foreach (LordToil toil in lord.graph.lordToils) toil.lord = lord;
            if (startingPawns != null) lord.ownedPawns.AddRange(startingPawns);
            map.lordManager.lords.Add(lord);
            lord.GotoToil(lord.graph.StartingToil, true);
            return lord;
        }
    }

    public class Lord
    {
        public Faction faction;
        public LordJob LordJob;
        public Map Map;
        public StateGraph graph;
        public List<Pawn> ownedPawns = new List<Pawn>();
        public int ticksInToil;

        public LordToil CurLordToil { get; private set; }

        public void LordTick()
        {
            ticksInToil++;
            CurLordToil.LordToilTick();
            CheckTransitions(new TriggerSignal { type = TriggerSignalType.Tick });
        }

        public void Notify_PawnLost(Pawn pawn, PawnLostCondition cond)
        {
            ownedPawns.Remove(pawn);
            pawn.mindState.duty = null;
            CheckTransitions(new TriggerSignal { type = TriggerSignalType.PawnLost });
        }

        // The first transition, in the order added, that fires wins.
        private void CheckTransitions(TriggerSignal signal)
        {
            foreach (Transition transition in graph.transitions)
                if (transition.TryFire(this, signal)) return;
        }

        public void GotoToil(LordToil toil, bool updateDuties)
        {
            if (toil != CurLordToil) ticksInToil = 0;
            CurLordToil = toil;
            if (updateDuties) toil.UpdateAllDuties();
        }
    }

    public abstract class LordJob : IExposable
    {
        public Lord lord;

        public virtual bool GuiltyOnDowned => false;
        public abstract StateGraph CreateGraph();
        public virtual void ExposeData() { }
    }

    public class StateGraph
    {
        public List<LordToil> lordToils = new List<LordToil>();
        public List<Transition> transitions = new List<Transition>();

        public LordToil StartingToil => lordToils[0];
        public void AddToil(LordToil toil) => lordToils.Add(toil);
        public void AddTransition(Transition transition) => transitions.Add(transition);
    }

    public abstract class LordToil
    {
        public Lord lord;
        public bool useAvoidGrid;

        public abstract void UpdateAllDuties();
        public virtual void LordToilTick() { }
    }

    // The game's own toils, each giving every owned pawn one duty.
    public abstract class LordToil_GiveDuty : LordToil
    {
        private readonly string dutyName;

        protected LordToil_GiveDuty(string dutyName) { this.dutyName = dutyName; }

        public override void UpdateAllDuties()
        {
            DutyDef duty = DefDatabase<DutyDef>.GetNamed(dutyName);
            foreach (Pawn pawn in lord.ownedPawns) pawn.mindState.duty = new PawnDuty(duty);
        }
    }

    public class LordToil_AssaultColonySappers : LordToil_GiveDuty
    {
        public LordToil_AssaultColonySappers() : base("Sapper") { }
    }

    public class LordToil_AssaultColony : LordToil_GiveDuty
    {
        /// <summary>
        /// Both flags are dropped in this stub. In the game they are copied onto the AssaultColony
        /// duty the toil hands out.
        /// </summary>
        public LordToil_AssaultColony(bool attackDownedIfStarving = false, bool canPickUpOpportunisticWeapons = false) : base("AssaultColony") { }
    }

    public enum LocomotionUrgency { None, Amble, Walk, Jog, Sprint }

    public class LordToil_ExitMap : LordToil_GiveDuty
    {
        /// <summary>
        /// The locomotion, canDig and interruptCurrentJob arguments are ignored in this stub. In
        /// the game they set the exit duty's speed and digging and can end pawns' current jobs.
        /// </summary>
        public LordToil_ExitMap(LocomotionUrgency locomotion = LocomotionUrgency.None, bool canDig = false, bool interruptCurrentJob = false) : base("ExitMapBest") { }
    }

    public class Transition
    {
        public List<LordToil> sources = new List<LordToil>();
        public LordToil target;
        public List<Trigger> triggers = new List<Trigger>();
        public List<TransitionAction> preActions = new List<TransitionAction>();
        private readonly bool canMoveToSameState, updateDutiesIfMovedToSameState;

        public Transition(LordToil firstSource, LordToil target, bool canMoveToSameState = false, bool updateDutiesIfMovedToSameState = true)
        {
            sources.Add(firstSource);
            this.target = target;
            this.canMoveToSameState = canMoveToSameState;
            this.updateDutiesIfMovedToSameState = updateDutiesIfMovedToSameState;
        }

        public void AddSources(IEnumerable<LordToil> toils) => sources.AddRange(toils);
        public void AddTrigger(Trigger trigger) => triggers.Add(trigger);
        public void AddPreAction(TransitionAction action) => preActions.Add(action);

        internal bool TryFire(Lord lord, TriggerSignal signal)
        {
            bool sameState = target == lord.CurLordToil;
            if (!sources.Contains(lord.CurLordToil) || (sameState && !canMoveToSameState)) return false;
            if (!triggers.Any(t => t.ActivateOn(lord, signal) && t.filters.All(f => f.AllowActivation(lord, signal)))) return false;
            foreach (TransitionAction action in preActions) action.DoAction(this);
            lord.GotoToil(target, !sameState || updateDutiesIfMovedToSameState);
            return true;
        }
    }

    public enum TriggerSignalType { Tick, PawnLost }

    public enum PawnLostCondition { IncappedOrKilled, ExitedMap, Vanished }

    public struct TriggerSignal
    {
        public TriggerSignalType type;
    }

    public abstract class Trigger
    {
        public List<TriggerFilter> filters = new List<TriggerFilter>();

        public abstract bool ActivateOn(Lord lord, TriggerSignal signal);

        public Trigger WithFilter(TriggerFilter filter)
        {
            filters.Add(filter);
            return this;
        }
    }

    public abstract class TriggerFilter
    {
        public abstract bool AllowActivation(Lord lord, TriggerSignal signal);
    }

    // Counts the ticks spent in the lord's current toil.
    public class Trigger_TicksPassed : Trigger
    {
        private readonly int duration;

        public Trigger_TicksPassed(int tickLimit) { duration = tickLimit; }

        public override bool ActivateOn(Lord lord, TriggerSignal signal) =>
            signal.type == TriggerSignalType.Tick && lord.ticksInToil >= duration;
    }

    public class Trigger_PawnLost : Trigger
    {
        public override bool ActivateOn(Lord lord, TriggerSignal signal) => signal.type == TriggerSignalType.PawnLost;
    }

    // Fires once no standing pawn of the lord is in a melee fight.
    public class Trigger_NoFightingSappers : Trigger
    {
        public override bool ActivateOn(Lord lord, TriggerSignal signal) =>
            signal.type == TriggerSignalType.Tick &&
            !lord.ownedPawns.Any(p => !p.Downed && p.CurJob?.def == JobDefOf.AttackMelee);
    }

    public abstract class TransitionAction
    {
        public abstract void DoAction(Transition trans);
    }

    public class TransitionAction_Message : TransitionAction
    {
        private readonly string message;

        public TransitionAction_Message(string message) { this.message = message; }

        public override void DoAction(Transition trans) => Messages.Message(message, null, MessageTypeDefOf.NegativeEvent);
    }
}
