// Stand-in for the host game (not the game's code): vehicle path-finding graph and goals (Mafi.Core.PathFinding*).
using System;
using System.Collections.Generic;
using Mafi.Core.Entities.Static;

namespace Mafi.Core.PathFinding
{
    /// <summary>Which pathability classes a vehicle may drive on (one bit per class).</summary>
    public readonly partial struct PathabilityQueryMask : IEquatable<PathabilityQueryMask>
    {
        public readonly ulong Mask;
        public PathabilityQueryMask(ulong mask) { Mask = mask; }
        public bool Equals(PathabilityQueryMask o) => Mask == o.Mask;
        public override bool Equals(object? o) => o is PathabilityQueryMask m && Equals(m);
        public override int GetHashCode() => Mask.GetHashCode();
    }

    /// <summary>A node of the vehicle path-finding graph.</summary>
    public partial class VehiclePfNode
    {
        public Tile2i Origin { get; }
        public int PathabilityClassIndex { get; }
        public VehiclePfNode(Tile2i origin, int pathabilityClassIndex) { Origin = origin; PathabilityClassIndex = pathabilityClassIndex; } // host-only
        public override string ToString() => $"PfNode{Origin}#{PathabilityClassIndex}";
    }

    /// <summary>Finds the path-finding node at a tile for a pathability class.</summary>
    public partial class ClearancePathabilityProvider
    {
        private readonly Dictionary<(Tile2i, int), VehiclePfNode> m_nodes = new Dictionary<(Tile2i, int), VehiclePfNode>();

        /// <summary>Index of the lowest class the mask allows (0 for an empty mask).</summary>
        public int GetPathabilityClassIndex(PathabilityQueryMask mask)
        {
            if (mask.Mask == 0) return 0;
            int i = 0;
            while ((mask.Mask & (1UL << i)) == 0) i++;
            return i;
        }

        public Option<VehiclePfNode> GetPfNodeAt(Tile2i cornerTile, int pathabilityClassIndex)
            => m_nodes.TryGetValue((cornerTile, pathabilityClassIndex), out var n) ? Option.Some(n) : Option<VehiclePfNode>.None;

        public VehiclePfNode AddNode(Tile2i cornerTile, int pathabilityClassIndex) // host-only
        {
            var n = new VehiclePfNode(cornerTile, pathabilityClassIndex);
            m_nodes[(cornerTile, pathabilityClassIndex)] = n;
            return n;
        }
    }

    /// <summary>Knows which path-finding nodes can reach each other (same connected group).</summary>
    public partial class VehiclesConnectivityManager
    {
        private readonly Dictionary<VehiclePfNode, int> m_groups = new Dictionary<VehiclePfNode, int>();

        public void SetGroup(VehiclePfNode node, int group) => m_groups[node] = group; // host-only

        public bool AreDisconnected(VehiclePfNode start, VehiclePfNode goal)
        {
            m_groups.TryGetValue(start, out int a);
            m_groups.TryGetValue(goal, out int b);
            return a != b;
        }
    }
}

namespace Mafi.Core.PathFinding.Goals
{
    /// <summary>Drive to a static entity.</summary>
    public partial class StaticEntityVehicleGoal
    {
        public IStaticEntity Target { get; }
        public bool AllowAnyEntrance { get; }
        public StaticEntityVehicleGoal(IStaticEntity target, bool allowAnyEntrance) { Target = target; AllowAnyEntrance = allowAnyEntrance; }
    }

    public partial class VehicleGoalsFactory
    {
        public StaticEntityVehicleGoal CreateGoal(IStaticEntity target, bool allowAnyEntrance) => new StaticEntityVehicleGoal(target, allowAnyEntrance);
    }
}
