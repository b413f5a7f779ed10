// Does the game's part in one short session: loads the mod, makes a colony with a psychite
// storeroom, lets the withered raid unlock, fires and runs it, then shows the colonists' side.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RentaVio;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;

// Reads the defs and the mod's types from the Data and Mod folders, registers two factions, and
// builds a 30 by 30 map through two local helpers that spawn things and colonists. The global tick
// manager then advances one tick at a time. It runs first until the map's psychite tracker reports
// the unlock, then while the raid's lord is watched and each toil, job and raider fate is printed.
// The closing checks call a thought worker and Pawn.Kill directly, with no further ticks.
PlayDataLoader.LoadAll(typeof(HollowkinMod).Assembly,
    Path.Combine(AppContext.BaseDirectory, "Data"), Path.Combine(AppContext.BaseDirectory, "Mod"));
var wasters = new Faction(DefDatabase<FactionDef>.GetNamed("PirateWaster"));
var colony = new Faction(DefDatabase<FactionDef>.GetNamed("PlayerColony"));
Find.FactionManager.Add(wasters);
Find.FactionManager.Add(colony);

var map = new Map(30, 30);
Thing Spawn(string def, int x, int z, Faction faction = null)
{
    Thing thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(def));
    thing.Faction = faction;
    return GenSpawn.Spawn(thing, new IntVec3(x, 0, z), map);
}
Pawn Colonist(int x) => (Pawn)GenSpawn.Spawn(PawnGenerator.GeneratePawn(new PawnGenerationRequest(
    DefDatabase<PawnKindDef>.GetNamed("Colonist"), colony, PawnGenerationContext.PlayerStarter, map.Tile)), new IntVec3(x, 0, 5), map);

// Rings the square from 12 to 18 on both axes with 23 walls and a door at (15, 12), leaving a 5 by
// 5 room from 13 to 17 inside.
for (int x = 12; x <= 18; x++)
    for (int z = 12; z <= 18; z++)
        if (x == 12 || x == 18 || z == 12 || z == 18) Spawn(x == 15 && z == 12 ? "Door" : "Wall", x, z, colony);
// Three unowned stacks of 10 lie in the room's middle row at x 14, 15 and 16, which gives the 30
// printed below.
foreach (var (def, x) in new[] { ("PsychiteLeaves", 14), ("Yayo", 15), ("Flake", 16) }) Spawn(def, x, 15).stackCount = 10;
Pawn guard = Colonist(5);
Colonist(6);
Console.WriteLine("Colony of " + map.mapPawns.AllPawnsSpawned.Count + " with 30 psychite in a walled storeroom.");

var tracker = map.GetComponent<MapComponent_PsychiteTracker>();
while (!tracker.EventUnlocked) Find.TickManager.DoSingleTick();
// TicksGame / 60000 counts whole days, so an unlock at tick 130000 prints day 2.
Console.WriteLine("The withered raid unlocked on day " + Find.TickManager.TicksGame / 60000 + ".");

IncidentWorker raid = DefDatabase<IncidentDef>.GetNamed("Caltavel_WitheredRaid").Worker;
var parms = new IncidentParms { target = map, points = 500 };
// Both calls run left to right, so TryExecute is tried even when CanFireNow prints false.
Console.WriteLine("CanFireNow: " + raid.CanFireNow(parms) + ", TryExecute: " + raid.TryExecute(parms));
Lord lord = map.lordManager.lords.Single();
// A copy is taken because Notify_PawnLost removes pawns from ownedPawns, and this list must still
// name them.
List<Pawn> raiders = lord.ownedPawns.ToList();
Console.WriteLine(raiders.Count + " raiders arrived.");

LordToil toil = null;
var jobs = new Dictionary<Pawn, Job>();
for (int tick = 0; tick < 8000 && raiders.Any(p => p.Spawned); tick++)
{
    // The list is taken before the tick, so a raider who leaves or dies during that tick is still
    // visited and reported.
    var onMap = raiders.Where(p => p.Spawned).ToList();
    Find.TickManager.DoSingleTick();
    // toil starts as null, so the first tick always prints, and the assignment in the next test
    // records each new toil.
    if (lord.CurLordToil == toil) { }
    else if ((toil = lord.CurLordToil) is LordToil_WitheredSteal)
    {
        Console.WriteLine("Lord toil: " + toil.GetType().Name + "; " + guard.Name + " is drafted to strike " + raiders[0].Name + " twice.");
        guard.CurJob = JobMaker.MakeJob(JobDefOf.AttackMelee, raiders[0]);
        // With a cap of two, the job ends after the second hit, because ++meleeAttacks in Step
        // reaches 2.
        guard.CurJob.maxNumMeleeAttacks = 2;
    }
    else Console.WriteLine("Lord toil: " + toil.GetType().Name);
    foreach (Pawn p in onMap)
    {
        // Jobs are compared by reference, so a line prints only when a new Job object shows up.
        if (p.CurJob != null && jobs.GetValueOrDefault(p) != p.CurJob) Console.WriteLine(p.Name + ": " + p.CurJob);
        jobs[p] = p.CurJob;
        if (!p.Spawned && !p.Dead) Console.WriteLine(p.Name + " left the map with " + string.Join(", ", p.inventory.innerContainer.Select(t => t.stackCount + " " + t.Label)));
        if (p.Dead) Console.WriteLine(p.Name + " died.");
    }
}

Pawn vain = Colonist(3);
vain.genes.AddGene(DefDatabase<GeneDef>.GetNamed("Caltavel_HollowArrogance"), false);
var parka = (Apparel)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Apparel_Parka"));
vain.apparel.WornApparel.Add(parka);
ThoughtDef disgust = DefDatabase<ThoughtDef>.GetNamed("Caltavel_ApparelQualityDisgust");
foreach (QualityCategory quality in new[] { QualityCategory.Poor, QualityCategory.Awful })
{
    parka.quality = quality;
    ThoughtState state = disgust.Worker.CurrentState(vain);
    Console.WriteLine(vain.Name + " in a " + quality + " parka: " + disgust.stages[state.StageIndex].label);
}

Pawn hollowkin = Colonist(4);
XenotypeDef xenotype = DefDatabase<XenotypeDef>.GetNamed("Caltavel_Hollowkin");
hollowkin.genes.SetXenotypeDirect(xenotype);
foreach (GeneDef gene in xenotype.genes) hollowkin.genes.AddGene(gene, false);
HediffDef need = DefDatabase<HediffDef>.GetNamed("GeneticDrugNeed");
hollowkin.health.AddHediff(need).Severity = need.maxSeverity;
hollowkin.Kill(null);
// Dead picks the message: a pawn that survives Kill prints the xenotype name it carries
// afterwards.
Console.WriteLine(hollowkin.Name + (hollowkin.Dead ? " died." : " withered instead of dying and is now " + hollowkin.genes.xenotypeName + "."));
