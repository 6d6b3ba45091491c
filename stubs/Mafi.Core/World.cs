// Stand-in for the host game (not the game's code): the world map, its entities and the fleet
// (Mafi.Core.World, Mafi.Core.World.Entities).
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections;
using Mafi.Core.Economy;
using Mafi.Core.Entities;
using Mafi.Core.Input;
using Mafi.Core.Prototypes;
using Mafi.Core.World.Entities;
using Mafi.Localization;

namespace Mafi.Core.World
{
    public enum WorldMapLocationState { NotExplored, Scanned, Explored }

    /// <summary>A place on the world map, maybe with an entity.</summary>
    public partial class WorldMapLocation
    {
        public WorldMapLocation(string name) { Name = name; } // host-only
        public string Name { get; }
        public WorldMapLocationState State { get; set; }
        public Option<WorldMapEntity> Entity { get; set; }
    }

    public partial class WorldMap
    {
        private readonly Lyst<WorldMapLocation> m_locations = new Lyst<WorldMapLocation>();
        public IReadOnlyList<WorldMapLocation> Locations => m_locations;
        public WorldMapLocation AddLocation(WorldMapLocation location) { m_locations.Add(location); return location; } // host-only
    }

    /// <summary>Holds the world map and runs the commands on its entities.</summary>
    public partial class WorldMapManager
    {
        public WorldMap Map { get; } = new WorldMap();

        public WorldMapManager() { }

        public WorldMapManager(InputScheduler inputScheduler)
        {
            inputScheduler.RegisterProcessor<WorldMapEntityStartRepairCmd>(c => Invoke(c));
            inputScheduler.RegisterProcessor<WorldMapEntityCancelRepairCmd>(c => Invoke(c));
            inputScheduler.RegisterProcessor<WorldMapEntityUpgradeCmd>(c => Invoke(c));
        }

        public Option<WorldMapEntity> GetEntity(EntityId id)
        {
            foreach (var loc in Map.Locations)
                if (loc.Entity.HasValue && loc.Entity.Value.Id == id) return loc.Entity;
            return Option<WorldMapEntity>.None;
        }

        public bool Invoke(WorldMapEntityStartRepairCmd cmd) =>
            GetEntity(cmd.EntityId).ValueOrNull is WorldMapRepairableEntity e && e.StartRepair();

        public bool Invoke(WorldMapEntityCancelRepairCmd cmd) =>
            GetEntity(cmd.EntityId).ValueOrNull is WorldMapRepairableEntity e && e.CancelConstruction();

        public bool Invoke(WorldMapEntityUpgradeCmd cmd) =>
            GetEntity(cmd.EntityId).ValueOrNull is WorldMapRepairableEntity e && e.StartUpgrade();
    }

    /// <summary>The player's fleet while it travels or fights.</summary>
    public partial class TravelingFleet
    {
        public TravelingFleet(FleetEntity fleetEntity) { FleetEntity = fleetEntity; } // host-only
        public FleetEntity FleetEntity { get; }
        public BattleFleet? BattleFleet { get; set; }
    }

    public partial class TravelingFleetManager
    {
        public TravelingFleet? TravelingFleet { get; set; }
        public bool HasFleet => TravelingFleet != null;
    }
}

namespace Mafi.Core.World.Entities
{
    using Mafi.Core.World;

    public partial class WorldMapEntityProto : EntityProto
    {
        public WorldMapEntityProto(string id) : base(id) { } // host-only
    }

    public partial class WorldMapMineProto : WorldMapEntityProto
    {
        public readonly int MaxLevel;
        public WorldMapMineProto(string id, int maxLevel) : base(id) { MaxLevel = maxLevel; } // host-only
    }

    public partial class WorldMapVillageProto : WorldMapEntityProto
    {
        public readonly int MaxReputation;
        public WorldMapVillageProto(string id, int maxReputation) : base(id) { MaxReputation = maxReputation; } // host-only
    }

    /// <summary>Something on the world map.</summary>
    public abstract partial class WorldMapEntity : Entity
    {
        protected WorldMapEntity(WorldMapEntityProto prototype, LocStrFormatted title) : base(prototype) { DefaultTitle = title; } // host-only
        public new WorldMapEntityProto Prototype => (WorldMapEntityProto)base.Prototype;
        public LocStrFormatted DefaultTitle { get; }
    }

    /// <summary>A world map entity that has to be repaired before use and may be upgraded.</summary>
    public abstract partial class WorldMapRepairableEntity : WorldMapEntity
    {
        protected WorldMapRepairableEntity(WorldMapEntityProto prototype, LocStrFormatted title, AssetValue costToRepair) // host-only
            : base(prototype, title)
        {
            CostToRepair = costToRepair;
        }

        public AssetValue CostToRepair { get; }
        public bool IsRepaired { get; private set; }
        public bool IsUnderConstruction { get; private set; }
        public bool IsUpgrading { get; private set; }
        public virtual bool UpgradeExists => false;

        public bool StartRepair()
        {
            if (IsRepaired || IsUnderConstruction) return false;
            IsUnderConstruction = true;
            return true;
        }

        public bool StartUpgrade()
        {
            if (!IsRepaired || IsUnderConstruction || !UpgradeExists) return false;
            IsUnderConstruction = IsUpgrading = true;
            return true;
        }

        public bool CancelConstruction()
        {
            if (!IsUnderConstruction) return false;
            IsUnderConstruction = IsUpgrading = false;
            return true;
        }

        /// <summary>Completes the running repair or upgrade.</summary>
        public void FinishConstruction() // host-only
        {
            if (!IsUnderConstruction) return;
            if (IsUpgrading) OnUpgraded(); else IsRepaired = true;
            IsUnderConstruction = IsUpgrading = false;
        }

        protected virtual void OnUpgraded() { }
    }

    public partial class WorldMapMine : WorldMapRepairableEntity
    {
        public WorldMapMine(WorldMapMineProto prototype, LocStrFormatted title, AssetValue costToRepair, AssetValue priceToUpgrade) // host-only
            : base(prototype, title, costToRepair)
        {
            PriceToUpgrade = priceToUpgrade;
            Level = 1;
        }

        public new WorldMapMineProto Prototype => (WorldMapMineProto)base.Prototype;
        public int Level { get; private set; }
        public AssetValue PriceToUpgrade { get; }
        public override bool UpgradeExists => Level < Prototype.MaxLevel;
        protected override void OnUpgraded() => Level++;
    }

    public partial class WorldMapVillage : WorldMapRepairableEntity
    {
        public WorldMapVillage(WorldMapVillageProto prototype, LocStrFormatted title, AssetValue costToRepair, AssetValue priceToUpgrade) // host-only
            : base(prototype, title, costToRepair)
        {
            PriceToUpgrade = priceToUpgrade;
        }

        public new WorldMapVillageProto Prototype => (WorldMapVillageProto)base.Prototype;
        public int Reputation { get; private set; }
        public AssetValue PriceToUpgrade { get; }
        public override bool UpgradeExists => Reputation < Prototype.MaxReputation;
        protected override void OnUpgraded() => Reputation++;
    }

    public partial class WorldMapCargoShipWreck : WorldMapRepairableEntity
    {
        public WorldMapCargoShipWreck(WorldMapEntityProto prototype, LocStrFormatted title, AssetValue costToRepair) // host-only
            : base(prototype, title, costToRepair) { }
    }

    public partial class WorldMapEntityStartRepairCmd : IInputCommand
    {
        public readonly EntityId EntityId;
        public WorldMapEntityStartRepairCmd(EntityId entityId) { EntityId = entityId; }
    }

    public partial class WorldMapEntityCancelRepairCmd : IInputCommand
    {
        public readonly EntityId EntityId;
        public WorldMapEntityCancelRepairCmd(EntityId entityId) { EntityId = entityId; }
    }

    public partial class WorldMapEntityUpgradeCmd : IInputCommand
    {
        public readonly EntityId EntityId;
        public WorldMapEntityUpgradeCmd(EntityId entityId) { EntityId = entityId; }
    }

    /// <summary>The player's ships as a world map entity.</summary>
    public partial class FleetEntity
    {
        public int BattleScore { get; set; }
        public int GetBattleScore() => BattleScore;
    }

    /// <summary>A fleet in battle.</summary>
    public partial class BattleFleet
    {
        public int BattleScore { get; set; }
        public int GetBattleScore() => BattleScore;
    }
}
