// Stand-in for the host game (not the game's code): transport connectors (Mafi.Core.Factory.*):
// sorters, zippers, mini-zippers, lifts, grates and stackers.
using System;
using System.Runtime.CompilerServices;
using Mafi.Core.Entities.Static;

namespace Mafi.Core.Factory.Sorters
{
    /// <summary>Sorts products from its input to its outputs; the delay depends on the chosen speed.</summary>
    public partial class Sorter : LayoutEntity
    {
        public static Duration MAX_DELAY = new Duration(20);
        public static Duration MEDIUM_DELAY = new Duration(10);
        public static Duration MIN_DELAY = new Duration(4);

        private Duration m_delay;

        public Sorter(LayoutEntityProto prototype, Tile2i centerTile, int speedLevel = 1) : base(prototype, centerTile) // host-only
        {
            SpeedLevel = speedLevel;
            recomputeBufferSizeAndDelay();
        }

        /// <summary>0 = slow (MAX_DELAY), 1 = medium, 2 = fast (MIN_DELAY).</summary>
        public int SpeedLevel { get; }
        public Duration Delay => m_delay;
        public Quantity MaxBufferSize { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void recomputeBufferSizeAndDelay()
        {
            m_delay = SpeedLevel <= 0 ? MAX_DELAY : SpeedLevel == 1 ? MEDIUM_DELAY : MIN_DELAY;
            MaxBufferSize = new Quantity(Math.Max(2, 40 / Math.Max(1, m_delay.Ticks)));
        }
    }
}

namespace Mafi.Core.Factory.Zippers
{
    /// <summary>Merges and splits product flows; the delay depends on the number of connected ports.</summary>
    public partial class Zipper : LayoutEntity
    {
        public static Duration MAX_DELAY = new Duration(12);
        public static Duration MEDIUM_DELAY = new Duration(8);
        public static Duration MIN_DELAY = new Duration(4);

        private Duration m_delay;

        public Zipper(LayoutEntityProto prototype, Tile2i centerTile, int connectedPorts = 2) : base(prototype, centerTile) // host-only
        {
            ConnectedPorts = connectedPorts;
            recomputeBufferSizeAndThresholds();
        }

        public int ConnectedPorts { get; }
        public Duration Delay => m_delay;
        public Quantity BufferSize { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void recomputeBufferSizeAndThresholds()
        {
            m_delay = ConnectedPorts <= 2 ? MIN_DELAY : ConnectedPorts <= 4 ? MEDIUM_DELAY : MAX_DELAY;
            BufferSize = new Quantity(Math.Max(1, ConnectedPorts));
        }
    }

    /// <summary>A one-tile zipper.</summary>
    public partial class MiniZipper : LayoutEntity
    {
        private Duration m_delay;

        public MiniZipper(LayoutEntityProto prototype, Tile2i centerTile, int connectedPorts = 2) : base(prototype, centerTile) // host-only
        {
            ConnectedPorts = connectedPorts;
            recomputeBufferSizeAndThresholds();
        }

        public int ConnectedPorts { get; }
        public Duration Delay => m_delay;
        public Quantity BufferSize { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void recomputeBufferSizeAndThresholds()
        {
            m_delay = new Duration(2 + 2 * Math.Max(1, ConnectedPorts));
            BufferSize = new Quantity(Math.Max(1, ConnectedPorts - 1));
        }
    }
}

namespace Mafi.Core.Factory.Lifts
{
    /// <summary>Moves products up or down; the delay grows with the height difference.</summary>
    public partial class Lift : LayoutEntity
    {
        private Duration m_delay;

        public Lift(LayoutEntityProto prototype, Tile2i centerTile, int heightDelta = 1) : base(prototype, centerTile) // host-only
        {
            HeightDelta = heightDelta;
            recomputeBufferSizeAndDelay();
        }

        public int HeightDelta { get; }
        public Duration Delay => m_delay;
        public Quantity BufferSize { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void recomputeBufferSizeAndDelay()
        {
            int h = Math.Max(1, Math.Abs(HeightDelta));
            m_delay = new Duration(4 * h);
            BufferSize = new Quantity(h + 1);
        }
    }
}

namespace Mafi.Core.Factory.Transports
{
    public partial class GrateProto : LayoutEntityProto
    {
        public Duration TransferDelay;
        public Duration MiningDuration;
        public GrateProto(string id, Duration transferDelay, Duration miningDuration) : base(id) // host-only
        {
            TransferDelay = transferDelay;
            MiningDuration = miningDuration;
        }
    }

    /// <summary>A stacker tower: dumps products from a conveyor onto the terrain.</summary>
    public partial class StackerTower : LayoutEntity
    {
        public StackerTower(LayoutEntityProto prototype, Tile2i centerTile) : base(prototype, centerTile) { } // host-only
    }
}
