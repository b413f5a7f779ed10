// A stand-in for the game host, not the game: things, buildings, apparel and pawns with their
// genes, hediffs, skills, inventory and damage, pawn generation, thought and incident workers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse.AI;
using Verse.AI.Group;

namespace Verse
{
    public class Thing : IExposable, ILoadReferenceable
    {
        private static int nextID;
        public int thingIDNumber = nextID++;
        public ThingDef def;
        public int stackCount = 1;
        public int HitPoints;
        public Faction Faction;
        public IntVec3 Position;
        public List<ThingComp> comps = new List<ThingComp>();

        public Map Map { get; private set; }
        public bool Spawned => Map != null;
        public bool Destroyed { get; private set; }
        public virtual string Label => def.label;

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public virtual void SpawnSetup(Map map, IntVec3 loc)
        {
            Map = map;
            Position = loc;
            map.listerThings.AllThings.Add(this);
        }

        public virtual void DeSpawn()
        {
            Map.listerThings.AllThings.Remove(this);
            Map = null;
        }

        public void Destroy()
        {
            if (Spawned) DeSpawn();
            Destroyed = true;
        }

        public void TakeDamage(DamageInfo dinfo)
        {
            // Damage here only lowers hit points by the amount cast to an int, for pawns too, and
            // then every comp hears of it. In RimWorld, damage to a pawn becomes injuries on body
            // parts instead.
            HitPoints -= (int)dinfo.Amount;
            foreach (ThingComp comp in comps) comp.PostPostApplyDamage(dinfo, dinfo.Amount);
            if (HitPoints <= 0) Die(dinfo);
        }

        protected virtual void Die(DamageInfo dinfo) => Destroy();

        public virtual void Tick()
        {
            foreach (ThingComp comp in comps) comp.CompTick();
        }

        public virtual void ExposeData()
        {
            foreach (ThingComp comp in comps) comp.PostExposeData();
        }

        public string GetUniqueLoadID() => "Thing_" + thingIDNumber;
    }

    public class Building : Thing
    {
        public override void SpawnSetup(Map map, IntVec3 loc)
        {
            base.SpawnSetup(map, loc);
            map.edifices[loc.x, loc.z] = this;
        }

        public override void DeSpawn()
        {
            Map.edifices[Position.x, Position.z] = null;
            base.DeSpawn();
        }
    }

    public class CompProperties
    {
        public Type compClass;
    }

    public abstract class ThingComp
    {
        public Thing parent;
        public CompProperties props;

        public virtual void CompTick() { }
        public virtual void PostExposeData() { }
        public virtual void PostPostApplyDamage(DamageInfo dinfo, float totalDamageDealt) { }
    }

    public struct DamageInfo
    {
        public float Amount;
        public Thing Instigator;

        public DamageInfo(float amount, Thing instigator = null) { Amount = amount; Instigator = instigator; }
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.HitPoints = def.hitPoints;
            foreach (CompProperties props in def.comps)
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
                comp.parent = thing;
                comp.props = props;
                thing.comps.Add(comp);
            }
            return thing;
        }
    }

    public class ThingOwner : List<Thing>
    {
        public bool Contains(ThingDef def) => this.Any(t => t.def == def);
    }

    public class Pawn : Thing
    {
        public PawnKindDef kindDef;
        public string Name;
        public bool Downed;
        public Job CurJob;
        public Pawn_GeneTracker genes = new Pawn_GeneTracker();
        public Pawn_HealthTracker health = new Pawn_HealthTracker();
        public Pawn_SkillTracker skills = new Pawn_SkillTracker();
        public Pawn_ApparelTracker apparel = new Pawn_ApparelTracker();
        public Pawn_InventoryTracker inventory = new Pawn_InventoryTracker();
        public Pawn_CarryTracker carryTracker = new Pawn_CarryTracker();
        public Pawn_MindState mindState = new Pawn_MindState();

        public bool Dead { get; private set; }
        public override string Label => Name;
        public string LabelShortCap => Name;

        public Lord GetLord() => Map?.lordManager.lords.FirstOrDefault(l => l.ownedPawns.Contains(this));

        public override void SpawnSetup(Map map, IntVec3 loc)
        {
            base.SpawnSetup(map, loc);
            map.mapPawns.AllPawnsSpawned.Add(this);
        }

        public override void DeSpawn()
        {
            Map.mapPawns.AllPawnsSpawned.Remove(this);
            CurJob = null;
            base.DeSpawn();
        }

        // Marks the pawn dead, leaves what it carried where it fell and tells its lord.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill(DamageInfo? dinfo)
        {
            Dead = true;
            Lord lord = GetLord();
            if (Spawned)
            {
                Map map = Map;
                // Unlike the game, no corpse is spawned; the pawn simply leaves the map.
                DeSpawn();
                foreach (Thing thing in inventory.innerContainer) GenSpawn.Spawn(thing, Position, map);
                inventory.innerContainer.Clear();
            }
            lord?.Notify_PawnLost(this, PawnLostCondition.IncappedOrKilled);
        }

        public void ExitMap()
        {
            Lord lord = GetLord();
            DeSpawn();
            lord?.Notify_PawnLost(this, PawnLostCondition.ExitedMap);
        }

        protected override void Die(DamageInfo dinfo) => Kill(dinfo);

        public override void Tick()
        {
            base.Tick();
            if (Spawned && !Downed) JobRunner.Tick(this);
        }
    }

    public class Gene
    {
        public GeneDef def;
    }

    public class Pawn_GeneTracker
    {
        private XenotypeDef xenotype;
        public string xenotypeName;
        public List<Gene> Endogenes = new List<Gene>();
        public List<Gene> Xenogenes = new List<Gene>();

        public XenotypeDef Xenotype => xenotype;
        public void SetXenotypeDirect(XenotypeDef xenotype) => this.xenotype = xenotype;

        public Gene GetGene(GeneDef def) => Endogenes.Concat(Xenogenes).FirstOrDefault(g => g.def == def);
        /// <summary>
        /// Any gene present counts as active here, while the game's tracker also leaves out genes
        /// that are overridden or otherwise inactive.
        /// </summary>
        public bool HasActiveGene(GeneDef def) => def != null && GetGene(def) != null;

        public Gene AddGene(GeneDef def, bool xenogene)
        {
            Gene gene = new Gene { def = def };
            (xenogene ? Xenogenes : Endogenes).Add(gene);
            return gene;
        }

        public void RemoveGene(Gene gene)
        {
            Endogenes.Remove(gene);
            Xenogenes.Remove(gene);
        }
    }

    public class Hediff
    {
        public HediffDef def;
        public float Severity;
    }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();

        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
    }

    public class Pawn_HealthTracker
    {
        public HediffSet hediffSet = new HediffSet();

        public Hediff AddHediff(HediffDef def)
        {
            Hediff hediff = new Hediff { def = def };
            hediffSet.hediffs.Add(hediff);
            return hediff;
        }
    }

    public class Pawn_InventoryTracker
    {
        public ThingOwner innerContainer = new ThingOwner();
    }

    public class Pawn_CarryTracker
    {
        public Thing CarriedThing;
    }

    public class Pawn_MindState
    {
        public PawnDuty duty;
    }

    public enum DevelopmentalStage { Baby, Child, Adult }
}

namespace RimWorld
{
    using Verse;

    public class Building_Door : Building
    {
        public bool PawnCanOpen(Pawn p) => p.Faction == Faction;
    }

    public enum QualityCategory { Awful, Poor, Normal, Good, Excellent, Masterwork, Legendary }

    public class Apparel : Thing
    {
        public QualityCategory? quality;
    }

    public static class QualityUtility
    {
        public static bool TryGetQuality(this Thing t, out QualityCategory qc)
        {
            // Quality is read from the Apparel field rather than from a quality comp as in the
            // game, so every other thing reports no quality and Normal.
            QualityCategory? quality = (t as Apparel)?.quality;
            qc = quality ?? QualityCategory.Normal;
            return quality.HasValue;
        }
    }

    public static class FireUtility
    {
        // The stand-in has no fire, so nothing burns.
        public static bool IsBurning(this Thing t) => false;
    }

    public class SkillRecord
    {
        public SkillDef def;
        public int Level;
    }

    public class Pawn_SkillTracker
    {
        public List<SkillRecord> skills = new List<SkillRecord>();
    }

    public class Pawn_ApparelTracker
    {
        public List<Apparel> WornApparel = new List<Apparel>();
    }

    public enum PawnGenerationContext { NonPlayer, PlayerStarter }

    public class PawnGenerationRequest
    {
        public PawnKindDef KindDef;
        public Faction Faction;
        public PawnGenerationContext Context;
        public int Tile;

        // Only the kind, faction, context and tile are read; the rest of the game's long list is taken and left.
        public PawnGenerationRequest(PawnKindDef kind, Faction faction, PawnGenerationContext context, int tile, params object[] rest)
        {
            KindDef = kind;
            Faction = faction;
            Context = context;
            Tile = tile;
        }
    }

    public static class PawnGenerator
    {
        public static Pawn GeneratePawn(PawnGenerationRequest request)
        {
            Pawn pawn = (Pawn)ThingMaker.MakeThing(request.KindDef.race);
            pawn.kindDef = request.KindDef;
            pawn.Faction = request.Faction;
            pawn.Name = request.KindDef.label + " " + pawn.thingIDNumber;
            // Every skill def gets a level drawn evenly from 0 to 20, because Range excludes its
            // maximum. The game's generator derives skills from the pawn's backstory and age
            // instead.
            foreach (SkillDef skill in DefDatabase<SkillDef>.AllDefsListForReading)
                pawn.skills.skills.Add(new SkillRecord { def = skill, Level = Rand.Range(0, 21) });
            return pawn;
        }
    }

    public struct ThoughtState
    {
        public bool Active;
        public int StageIndex;

        public static ThoughtState Inactive => default;
        public static ThoughtState ActiveAtStage(int stage) => new ThoughtState { Active = true, StageIndex = stage };
    }

    public abstract class ThoughtWorker
    {
        public ThoughtState CurrentState(Pawn p) => CurrentStateInternal(p);

        protected abstract ThoughtState CurrentStateInternal(Pawn p);
    }

    public interface IIncidentTarget { }

    public class IncidentParms
    {
        public IIncidentTarget target;
        public float points;
    }

    public class IncidentWorker
    {
        public bool CanFireNow(IncidentParms parms) => CanFireNowSub(parms);
        public bool TryExecute(IncidentParms parms) => TryExecuteWorker(parms);

        protected virtual bool CanFireNowSub(IncidentParms parms) => true;
        protected virtual bool TryExecuteWorker(IncidentParms parms) => false;
    }

    public class IncidentWorker_RaidEnemy : IncidentWorker { }
}
