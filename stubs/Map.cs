// A stand-in for the game host, not the game: the map grid, its cells, what stands on them,
// breadth-first paths and reachability, and the entry and exit cells.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;

        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }

        public static readonly IntVec3 Invalid = new IntVec3(-1000, -1000, -1000);
        public static readonly IntVec3[] Cardinals = { new IntVec3(1, 0, 0), new IntVec3(-1, 0, 0), new IntVec3(0, 0, 1), new IntVec3(0, 0, -1) };

        public int LengthHorizontalSquared => x * x + z * z;
        public float DistanceTo(IntVec3 other) => (float)Math.Sqrt((this - other).LengthHorizontalSquared);
        public int DistanceToSquared(IntVec3 other) => (this - other).LengthHorizontalSquared;

        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public bool Equals(IntVec3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is IntVec3 other && Equals(other);
        public override int GetHashCode() => (x * 397) ^ (z * 31) ^ y;
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public readonly struct LocalTargetInfo
    {
        public readonly Thing Thing;
        private readonly IntVec3 cell;

        private LocalTargetInfo(Thing thing, IntVec3 cell) { Thing = thing; this.cell = cell; }

        public IntVec3 Cell => Thing?.Position ?? cell;

        public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo(thing, IntVec3.Invalid);
        public static implicit operator LocalTargetInfo(IntVec3 cell) => new LocalTargetInfo(null, cell);
    }

    public class Map : IIncidentTarget
    {
        public int Tile;
        public readonly int width, height;
        public ListerThings listerThings = new ListerThings();
        public MapPawns mapPawns = new MapPawns();
        public Verse.AI.Group.LordManager lordManager = new Verse.AI.Group.LordManager();
        public PathFinder pathFinder;
        public List<MapComponent> components;
        internal readonly Building[,] edifices;

        // As the game does, every MapComponent class that is loaded gets one instance per map.
        public Map(int width, int height)
        {
            this.width = width;
            this.height = height;
            edifices = new Building[width, height];
            pathFinder = new PathFinder(this);
            components = GenTypes.AllTypes.Where(t => t.IsSubclassOf(typeof(MapComponent)) && !t.IsAbstract)
                .Select(t => (MapComponent)Activator.CreateInstance(t, this)).ToList();
            Find.Maps.Add(this);
        }

        public bool InBounds(IntVec3 c) => c.x >= 0 && c.z >= 0 && c.x < width && c.z < height;
        public bool OnEdge(IntVec3 c) => c.x == 0 || c.z == 0 || c.x == width - 1 || c.z == height - 1;

        public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();
    }

    public abstract class MapComponent : IExposable
    {
        public Map map;

        public MapComponent(Map map) { this.map = map; }

        public virtual void MapComponentTick() { }
        public virtual void ExposeData() { }
    }

    public class ListerThings
    {
        public List<Thing> AllThings = new List<Thing>();

        public List<Thing> ThingsOfDef(ThingDef def) => AllThings.Where(t => t.def == def).ToList();
    }

    public class MapPawns
    {
        public List<Pawn> AllPawnsSpawned = new List<Pawn>();
    }

    public enum Traversability { Standable, PassThroughOnly, Impassable }

    public static class GridsUtility
    {
        public static Building GetEdifice(this IntVec3 c, Map map) => map.InBounds(c) ? map.edifices[c.x, c.z] : null;
        public static Building_Door GetDoor(this IntVec3 c, Map map) => c.GetEdifice(map) as Building_Door;
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map)
        {
            newThing.SpawnSetup(map, loc);
            return newThing;
        }
    }

    public static class CellFinder
    {
        public static IntVec3 RandomClosewalkCellNear(IntVec3 root, Map map, int radius)
        {
            for (int i = 0; i < 100; i++)
            {
                IntVec3 c = root + new IntVec3(Rand.Range(-radius, radius + 1), 0, Rand.Range(-radius, radius + 1));
                if (map.InBounds(c) && c.GetEdifice(map) == null && c.DistanceTo(root) <= radius &&
                    map.pathFinder.FindPathNow(root, c, TraverseParms.For(null, Danger.Deadly, TraverseMode.NoPassClosedDoors)).Found)
                    return c;
            }
            return root;
        }
    }
}

namespace RimWorld
{
    using Verse;

    public static class RCellFinder
    {
        /// <summary>
        /// roadChance is ignored in this stub, and any edge cell without an edifice is accepted.
        /// The game also wants the cell standable and able to reach the colony.
        /// </summary>
        public static bool TryFindRandomPawnEntryCell(out IntVec3 result, Map map, float roadChance)
        {
            for (int i = 0; i < 100; i++)
            {
                result = Rand.Value < 0.5f
                    ? new IntVec3(Rand.Range(0, map.width), 0, Rand.Value < 0.5f ? 0 : map.height - 1)
                    : new IntVec3(Rand.Value < 0.5f ? 0 : map.width - 1, 0, Rand.Range(0, map.height));
                if (result.GetEdifice(map) == null) return true;
            }
            result = IntVec3.Invalid;
            return false;
        }

        // The nearest edge cell by path.
        public static bool TryFindBestExitSpot(Pawn pawn, out IntVec3 spot, TraverseMode mode = TraverseMode.ByPawn)
        {
            PawnPath path = pawn.Map.pathFinder.Search(pawn.Position, pawn.Map.OnEdge, TraverseParms.For(pawn, Danger.Deadly, mode));
            spot = path.Found ? path.NodesReversed[0] : IntVec3.Invalid;
            return path.Found;
        }
    }
}

namespace Verse.AI
{
    public enum PathEndMode { OnCell, Touch, ClosestTouch }

    public enum Danger { None, Some, Deadly }

    public enum TraverseMode { ByPawn, PassDoors, NoPassClosedDoors, PassAllDestroyableThings }

    public struct TraverseParms
    {
        public Pawn pawn;
        public TraverseMode mode;

        /// <summary>
        /// Only the pawn and the mode are kept in this stub. The danger limit and door or fence
        /// bashing are dropped, though the game passes them on to pathing.
        /// </summary>
        public static TraverseParms For(Pawn pawn, Danger maxDanger = Danger.Deadly, TraverseMode mode = TraverseMode.ByPawn,
            bool canBashDoors = false, bool alwaysUseAvoidGrid = false, bool canBashFences = false, bool fenceBlocked = false) =>
            new TraverseParms { pawn = pawn, mode = mode };
    }

    public class PawnPath
    {
        public bool Found => NodesReversed != null;
        public List<IntVec3> NodesReversed;

        // The stand-in keeps no pool of paths.
        public void ReleaseToPool() { }
    }

    public class PathFinder
    {
        private readonly Map map;

        public PathFinder(Map map) { this.map = map; }

        public PawnPath FindPathNow(IntVec3 start, LocalTargetInfo dest, TraverseParms parms, object tuning = null, PathEndMode peMode = PathEndMode.OnCell)
        {
            IntVec3 goal = dest.Cell;
            // Touch and ClosestTouch both accept the goal and any of its eight neighbours, with
            // none of the blocked-corner checks the game makes for touching diagonally.
            return Search(start, c => peMode == PathEndMode.OnCell ? c == goal
                : Math.Max(Math.Abs(c.x - goal.x), Math.Abs(c.z - goal.z)) <= 1, parms);
        }

        // Breadth-first over the four neighbours; the nodes run from the goal back to the start.
        public PawnPath Search(IntVec3 start, Func<IntVec3, bool> isGoal, TraverseParms parms)
        {
            var cameFrom = new Dictionary<IntVec3, IntVec3> { [start] = start };
            var open = new Queue<IntVec3>();
            open.Enqueue(start);
            while (open.Count > 0)
            {
                IntVec3 c = open.Dequeue();
                if (isGoal(c))
                {
                    var nodes = new List<IntVec3> { c };
                    while (c != start) nodes.Add(c = cameFrom[c]);
                    return new PawnPath { NodesReversed = nodes };
                }
                foreach (IntVec3 dir in IntVec3.Cardinals)
                {
                    IntVec3 next = c + dir;
                    if (map.InBounds(next) && !cameFrom.ContainsKey(next) && CanPass(next, parms))
                    {
                        cameFrom[next] = c;
                        open.Enqueue(next);
                    }
                }
            }
            return new PawnPath();
        }

        private bool CanPass(IntVec3 c, TraverseParms parms)
        {
            Building building = c.GetEdifice(map);
            if (building == null || parms.mode == TraverseMode.PassAllDestroyableThings) return true;
            if (building is Building_Door door)
                return parms.mode == TraverseMode.PassDoors || (parms.mode == TraverseMode.ByPawn && door.PawnCanOpen(parms.pawn));
            return building.def.passability != Traversability.Impassable;
        }
    }

    public static class ReachabilityUtility
    {
        public static bool CanReach(this Pawn pawn, LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger,
            bool canBashDoors = false, bool canBashFences = false, TraverseMode mode = TraverseMode.ByPawn) =>
            pawn.Spawned && (dest.Thing == null || dest.Thing.Map == pawn.Map) &&
            pawn.Map.pathFinder.FindPathNow(pawn.Position, dest, TraverseParms.For(pawn, maxDanger, mode), null, peMode).Found;
    }
}
