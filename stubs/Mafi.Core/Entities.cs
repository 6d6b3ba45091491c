// Stand-in for the host game (not the game's code): entities, their protos and the entities manager
// (Mafi.Core.Entities, Mafi.Core.Entities.Static, Mafi.Core.Entities.Dynamic).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Core.Entities.Static;
using Mafi.Core.Input;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Entities
{
    public partial interface IEntity
    {
        EntityId Id { get; }
        bool IsDestroyed { get; }
    }

    /// <summary>An entity the simulation updates every step.</summary>
    public partial interface IEntityWithSimUpdate : IEntity
    {
        void SimUpdate();
    }

    /// <summary>Proto of anything that can be placed in the world.</summary>
    public abstract partial class EntityProto : Proto
    {
        protected EntityProto(ProtoId id, Str strings) : base(id, strings) { }
        protected EntityProto(string id) : base(id) { } // host-only
    }

    /// <summary>Base of every entity in the world.</summary>
    public abstract partial class Entity : IEntity
    {
        private static int s_lastId;
        public EntityId Id { get; }
        public EntityProto Prototype { get; }
        public bool IsDestroyed { get; private set; }

        protected Entity(EntityProto prototype) // host-only
        {
            Id = new EntityId(++s_lastId);
            Prototype = prototype;
        }

        public void Destroy() => IsDestroyed = true; // host-only
        public override string ToString() => GetType().Name + Id;
    }

    public partial interface IEntitiesManager
    {
        IEnumerable<T> GetAllEntitiesOfType<T>();
    }

    /// <summary>Holds every entity of the world.</summary>
    public partial class EntitiesManager : IEntitiesManager
    {
        private readonly List<IEntity> m_entities = new List<IEntity>();
        public event Action<IEntity>? EntityAdded;
        public event Action<IEntity>? EntityRemoved;
        public int EntitiesCount => m_entities.Count;

        public EntitiesManager() { }

        /// <summary>Entities get their SimUpdate on every simulation step.</summary>
        public EntitiesManager(Simulation.ISimLoopEvents simLoopEvents)
        {
            (simLoopEvents.Update as IEventNonSaveable)?.AddNonSaveable(this, SimUpdateAll);
        }

        public IEnumerable<T> GetAllEntitiesOfType<T>() => m_entities.OfType<T>().ToArray();

        public T Add<T>(T entity) where T : IEntity // host-only
        {
            if (!m_entities.Contains(entity))
            {
                m_entities.Add(entity);
                EntityAdded?.Invoke(entity);
            }
            return entity;
        }

        public bool Remove(IEntity entity) // host-only
        {
            if (!m_entities.Remove(entity)) return false;
            if (entity is Entity e) e.Destroy();
            EntityRemoved?.Invoke(entity);
            return true;
        }

        /// <summary>Runs one simulation step of every entity that has one.</summary>
        public void SimUpdateAll() // host-only
        {
            foreach (var e in m_entities.OfType<IEntityWithSimUpdate>().ToArray()) e.SimUpdate();
        }

        /// <summary>Calls the handlers for the entities already there and for every one added later.</summary>
        public void Track(Action<IEntity> onAdded, Action<IEntity> onRemoved)
        {
            foreach (var e in m_entities.ToArray()) onAdded(e);
            EntityAdded += onAdded;
            EntityRemoved += onRemoved;
        }
    }

    /// <summary>Mode of one logistics direction stored in an entity's config.</summary>
    public enum EntityLogisticsMode { Enabled, Disabled }

    /// <summary>Settings copied with an entity (copy/paste, blueprints).</summary>
    public partial class EntityConfigData
    {
        public EntityLogisticsMode? LogisticsInputMode { get; set; }
        public EntityLogisticsMode? LogisticsOutputMode { get; set; }
    }

    public partial interface IEntityWithSimpleLogisticsControl : IEntity
    {
        bool IsLogisticsInputDisabled { get; }
        bool IsLogisticsOutputDisabled { get; }
        void SetLogisticsInputDisabled(bool disabled);
        void SetLogisticsOutputDisabled(bool disabled);
    }

    /// <summary>Gives a newly built entity its default logistics modes.</summary>
    public partial class DefaultLogisticsModeManager
    {
        public bool DefaultInputDisabled { get; set; }
        public bool DefaultOutputDisabled { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDefault(IEntityWithSimpleLogisticsControl entity)
        {
            entity.SetLogisticsInputDisabled(DefaultInputDisabled);
            entity.SetLogisticsOutputDisabled(DefaultOutputDisabled);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDefaultIfNotSetInConfig(IEntityWithSimpleLogisticsControl entity, EntityConfigData configData)
        {
            entity.SetLogisticsInputDisabled(configData.LogisticsInputMode is EntityLogisticsMode i
                ? i == EntityLogisticsMode.Disabled : DefaultInputDisabled);
            entity.SetLogisticsOutputDisabled(configData.LogisticsOutputMode is EntityLogisticsMode o
                ? o == EntityLogisticsMode.Disabled : DefaultOutputDisabled);
        }
    }
}

namespace Mafi.Core.Entities.Static
{
    using Mafi.Core.Entities;

    public partial class StaticEntityProto : EntityProto
    {
        public StaticEntityProto(ProtoId id, Str strings) : base(id, strings) { }
        public StaticEntityProto(string id) : base(id) { } // host-only
    }

    public partial class LayoutEntityProto : StaticEntityProto
    {
        public LayoutEntityProto(ProtoId id, Str strings) : base(id, strings) { }
        public LayoutEntityProto(string id) : base(id) { } // host-only
    }

    /// <summary>Progress of a static entity's construction.</summary>
    public partial class ConstructionProgress
    {
        public bool IsPaused { get; set; }
        public Percent Progress { get; set; }
    }

    public partial interface IStaticEntity : IEntity
    {
        StaticEntityProto Prototype { get; }
        Tile2i CenterTile { get; }
        Option<ConstructionProgress> ConstructionProgress { get; }
    }

    public partial interface ILayoutEntity : IStaticEntity { }

    /// <summary>An entity that stands on the terrain.</summary>
    public abstract partial class StaticEntity : Entity, IStaticEntity
    {
        protected StaticEntity(StaticEntityProto prototype, Tile2i centerTile) : base(prototype) // host-only
        {
            CenterTile = centerTile;
        }

        public new StaticEntityProto Prototype => (StaticEntityProto)base.Prototype;
        public Tile2i CenterTile { get; }
        public Tile2f Position2f => new Tile2f(CenterTile.X, CenterTile.Y);
        public Option<ConstructionProgress> ConstructionProgress { get; set; }
    }

    /// <summary>A building laid out from its proto's layout.</summary>
    public abstract partial class LayoutEntity : StaticEntity, ILayoutEntity
    {
        protected LayoutEntity(LayoutEntityProto prototype, Tile2i centerTile) : base(prototype, centerTile) { } // host-only
        public new LayoutEntityProto Prototype => (LayoutEntityProto)base.Prototype;
    }

    /// <summary>Starts deconstruction of a static entity.</summary>
    public partial class StartDeconstructionOfStaticEntityCmd : IInputCommand
    {
        public readonly EntityId EntityId;
        public StartDeconstructionOfStaticEntityCmd(EntityId entityId) { EntityId = entityId; }
    }

    /// <summary>Removes the products of an entity being deconstructed right away.</summary>
    public partial class QuickRemoveFromEntityCmd : IInputCommand
    {
        public readonly EntityId EntityId;
        public QuickRemoveFromEntityCmd(EntityId entityId) { EntityId = entityId; }
    }

    public partial interface IProductBufferReadOnly
    {
        ProductProto? Product { get; }
        Quantity Quantity { get; }
        Quantity Capacity { get; }
    }

    public partial interface IProductBuffer : IProductBufferReadOnly
    {
        /// <summary>Stores up to the given quantity; returns what did not fit.</summary>
        Quantity StoreAsMuchAs(Quantity quantity);
        /// <summary>Removes up to the given quantity; returns what was removed.</summary>
        Quantity RemoveAsMuchAs(Quantity quantity);
    }

    public static partial class ProductBufferExtensions
    {
        public static bool IsEmpty(this IProductBufferReadOnly buffer) => buffer.Quantity.Value <= 0;
        public static bool IsFull(this IProductBufferReadOnly buffer) => buffer.Quantity >= buffer.Capacity;
        public static Quantity UsableCapacity(this IProductBufferReadOnly buffer) => buffer.Capacity - buffer.Quantity;

        /// <summary>Moves as much as fits (at most max) from source into buffer; returns what moved.</summary>
        public static Quantity StoreAsMuchAsFrom(this IProductBuffer buffer, IProductBuffer source, Quantity max)
        {
            int want = Math.Min(max.Value, Math.Min(source.Quantity.Value, buffer.UsableCapacity().Value));
            if (want <= 0) return Quantity.Zero;
            Quantity removed = source.RemoveAsMuchAs(new Quantity(want));
            Quantity rest = buffer.StoreAsMuchAs(removed);
            if (rest.Value > 0) source.StoreAsMuchAs(rest);
            return removed - rest;
        }
    }

    /// <summary>A buffer holding one product up to a capacity.</summary>
    public partial class ProductBuffer : IProductBuffer
    {
        public ProductProto? Product { get; }
        public Quantity Quantity { get; private set; }
        public Quantity Capacity { get; private set; }
        public bool IsDestroyed { get; private set; }

        public ProductBuffer(Quantity capacity, ProductProto? product)
        {
            Capacity = capacity;
            Product = product;
        }

        public Quantity StoreAsMuchAs(Quantity quantity)
        {
            int stored = Math.Max(0, Math.Min(quantity.Value, Capacity.Value - Quantity.Value));
            Quantity += new Quantity(stored);
            return quantity - new Quantity(stored);
        }

        public Quantity RemoveAsMuchAs(Quantity quantity)
        {
            int removed = Math.Max(0, Math.Min(quantity.Value, Quantity.Value));
            Quantity -= new Quantity(removed);
            return new Quantity(removed);
        }

        public void Clear() => Quantity = Quantity.Zero;
        public void SetCapacity(Quantity capacity) => Capacity = capacity;
        public void Destroy() => IsDestroyed = true;
        public override string ToString() => $"{Product?.Id.Value} {Quantity.Value}/{Capacity.Value}";
    }
}

namespace Mafi.Core.Entities.Dynamic
{
    using Mafi.Core.Entities;

    public partial class DrivingEntityProto : EntityProto
    {
        public DrivingEntityProto(ProtoId id, Str strings) : base(id, strings) { }
        public DrivingEntityProto(string id) : base(id) { } // host-only
    }

    /// <summary>An entity that drives around the map.</summary>
    public abstract partial class DrivingEntity : Entity
    {
        protected DrivingEntity(DrivingEntityProto prototype, Tile2f position) : base(prototype) // host-only
        {
            Position2f = position;
        }

        public new DrivingEntityProto Prototype => (DrivingEntityProto)base.Prototype;
        public Tile2f Position2f { get; set; }
        public Tile2i GroundPositionTile2i => Position2f.Tile2i;
    }
}
