// Stand-in for the host game (not the game's code): vehicles, trucks, their jobs and buffers registry
// (Mafi.Core.Vehicles, .Jobs, .Trucks, .Trucks.JobProviders).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Input;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Localization;

namespace Mafi.Core.Vehicles
{
    /// <summary>A vehicle: drives, takes jobs, can be scrapped or recovered.</summary>
    public partial class Vehicle : DrivingEntity, IEntityWithSimUpdate
    {
        private readonly Lyst<VehicleJob> m_jobs = new Lyst<VehicleJob>();

        public Vehicle(DrivingEntityProto prototype, Tile2f position) : base(prototype, position) { } // host-only

        public Option<IEntity> AssignedTo { get; set; }
        public bool IsDrivingOnRoad { get; set; }
        public bool IsOnWayToDepotForScrap { get; private set; }
        public bool IsOnWayToDepotForReplacement { get; set; }
        public bool IsRecoveryRequested { get; private set; }
        public bool NavigationFailed { get; set; }
        public uint ZoneMask { get; set; } = uint.MaxValue;
        public VehiclePathFindingParams PathFindingParams { get; } = new VehiclePathFindingParams();

        public IReadOnlyList<VehicleJob> Jobs => m_jobs;
        public bool HasJobs => m_jobs.Count > 0;
        public bool IsNavigating => m_jobs.Count > 0 && m_jobs[0] is NavigateToJob;

        public void EnqueueJob(VehicleJob job) => m_jobs.Add(job);

        public void CancelAllJobsAndResetState()
        {
            m_jobs.Clear();
            NavigationFailed = false;
        }

        public bool TryRequestScrap()
        {
            if (IsOnWayToDepotForScrap || IsDestroyed) return false;
            IsOnWayToDepotForScrap = true;
            return true;
        }

        public void CancelScrap() => IsOnWayToDepotForScrap = false;

        public bool TryRequestRecovery()
        {
            if (IsRecoveryRequested || IsDestroyed) return false;
            IsRecoveryRequested = true;
            CancelAllJobsAndResetState();
            return true;
        }

        /// <summary>Drives the current job: a navigation job arrives at its goal in one step.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void IEntityWithSimUpdate.SimUpdate()
        {
            if (m_jobs.Count == 0 || NavigationFailed) return;
            if (m_jobs[0] is NavigateToJob nav)
            {
                // Trucks in the game drive along a found path over many updates, but here the
                // vehicle is placed on the goal entity's center tile at once. Jobs of any other
                // type are never finished by this update, so they stay at the head of the queue
                // and hold back every job queued after them.
                Position2f = nav.Goal.Target.CenterTile.ToTile2f();
                m_jobs.RemoveAt(0);
            }
        }
    }

    /// <summary>Path-finding settings of a vehicle.</summary>
    public partial class VehiclePathFindingParams
    {
        public PathFinding.PathabilityQueryMask PathabilityQueryMask { get; set; } = new PathFinding.PathabilityQueryMask(1);
        /// <summary>Path-finding nodes sit on tile corners; a vehicle's tile maps to the corner at its origin.</summary>
        public Tile2i ConvertToCornerTileSpace(Tile2i tile) => new Tile2i(tile.X, tile.Y);
    }

    /// <summary>Holds every vehicle and the depots they come from.</summary>
    public partial class VehiclesManager
    {
        private readonly Lyst<Vehicle> m_vehicles = new Lyst<Vehicle>();
        private readonly Lyst<VehicleDepotBase> m_depots = new Lyst<VehicleDepotBase>();

        public VehiclesManager(IEntitiesManager entitiesManager)
        {
            if (entitiesManager is EntitiesManager em)
            {
                em.Track(e =>
                {
                    if (e is Vehicle v) m_vehicles.Add(v);
                    else if (e is VehicleDepotBase d) m_depots.Add(d);
                }, e =>
                {
                    if (e is Vehicle v) m_vehicles.Remove(v);
                    else if (e is VehicleDepotBase d) m_depots.Remove(d);
                });
            }
        }

        public IEnumerable<Vehicle> AllVehicles => m_vehicles;
        public int VehiclesCount => m_vehicles.Count;

        public bool CanRecoverVehicle(Vehicle vehicle, ref LocStrFormatted reason)
        {
            if (vehicle.IsDestroyed) { reason = new LocStrFormatted("Vehicle no longer exists"); return false; }
            if (m_depots.Count == 0) { reason = new LocStrFormatted("No vehicle depot to recover to"); return false; }
            if (vehicle.IsRecoveryRequested) { reason = new LocStrFormatted("Recovery already requested"); return false; }
            return true;
        }
    }

    /// <summary>Id of a logistics zone.</summary>
    public readonly partial struct LogisticsZoneId : IEquatable<LogisticsZoneId>
    {
        public readonly int Value;
        public LogisticsZoneId(int value) { Value = value; }
        public bool Equals(LogisticsZoneId o) => Value == o.Value;
        public override bool Equals(object? o) => o is LogisticsZoneId z && Equals(z);
        public override int GetHashCode() => Value;
    }

    /// <summary>Replaces vehicles of one proto by another, per task.</summary>
    public partial class VehiclesReplacer
    {
        public sealed class ReplacementTask
        {
            public uint Id;
            public ProtoId SourceProtoId, TargetProtoId;
            public int Limit;
        }

        private readonly Lyst<ReplacementTask> m_tasks = new Lyst<ReplacementTask>();
        private uint m_lastTaskId;
        public IReadOnlyList<ReplacementTask> Tasks => m_tasks;

        public VehiclesReplacer(InputScheduler inputScheduler)
        {
            inputScheduler.RegisterProcessor<AddVehicleReplacementTaskCmd>(c => AddTask(c));
            inputScheduler.RegisterProcessor<RemoveVehicleReplacementTaskCmd>(c => RemoveTask(c));
        }

        private uint AddTask(AddVehicleReplacementTaskCmd cmd)
        {
            var task = new ReplacementTask
            {
                Id = ++m_lastTaskId, SourceProtoId = cmd.SourceProtoId, TargetProtoId = cmd.TargetProtoId,
                Limit = cmd.Limit,
            };
            m_tasks.Add(task);
            return task.Id;
        }

        private bool RemoveTask(RemoveVehicleReplacementTaskCmd cmd) => m_tasks.RemoveAll(t => t.Id == cmd.TaskId) > 0;
    }

    public partial class AddVehicleReplacementTaskCmd : IInputCommand
    {
        public readonly ProtoId SourceProtoId;
        public readonly ProtoId TargetProtoId;
        public readonly LogisticsZoneId ZoneId;
        public readonly EntityId? DepotId;
        public readonly bool OnlyIdle;
        public readonly int? MaxPerStep;
        public readonly int Limit;

        public AddVehicleReplacementTaskCmd(ProtoId sourceProtoId, ProtoId targetProtoId, LogisticsZoneId zoneId,
            EntityId? depotId, bool onlyIdle, int? maxPerStep, int limit)
        {
            SourceProtoId = sourceProtoId; TargetProtoId = targetProtoId; ZoneId = zoneId;
            DepotId = depotId; OnlyIdle = onlyIdle; MaxPerStep = maxPerStep; Limit = limit;
        }
    }

    public partial class RemoveVehicleReplacementTaskCmd : IInputCommand
    {
        public readonly uint TaskId;
        public RemoveVehicleReplacementTaskCmd(uint taskId) { TaskId = taskId; }
    }

    /// <summary>How much a buffer wants to import or export, and how urgently.</summary>
    public readonly partial struct BufferStrategy : IEquatable<BufferStrategy>
    {
        public readonly int Priority;
        public readonly Quantity Quantity;
        public BufferStrategy(int priority, Quantity quantity) { Priority = priority; Quantity = quantity; }
        public static readonly BufferStrategy Ignore = new BufferStrategy(-1, Quantity.Zero);
        public bool IsIgnored => Priority < 0 || Quantity.Value <= 0;
        public bool Equals(BufferStrategy o) => Priority == o.Priority && Quantity == o.Quantity;
        public override bool Equals(object? o) => o is BufferStrategy b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(Priority, Quantity.Value);
        public override string ToString() => $"Priority {Priority}, {Quantity.Value}";
    }

    /// <summary>A vehicle asks an output buffer what it may take.</summary>
    public readonly partial struct OutputPriorityRequest
    {
        public readonly IProductBuffer Buffer;
        public readonly Quantity Quantity;
        public OutputPriorityRequest(IProductBuffer buffer, Quantity quantity) { Buffer = buffer; Quantity = quantity; }
    }

    public partial interface IInputBufferPriorityProvider
    {
        BufferStrategy GetInputPriority(IProductBuffer buffer, Quantity pendingQuantity);
    }

    public partial interface IOutputBufferPriorityProvider
    {
        BufferStrategy GetOutputPriority(OutputPriorityRequest request);
    }

    /// <summary>A provider with a fixed answer.</summary>
    public sealed partial class StaticPriorityProvider : IInputBufferPriorityProvider, IOutputBufferPriorityProvider
    {
        public static readonly StaticPriorityProvider Ignore = new StaticPriorityProvider(BufferStrategy.Ignore);
        public readonly BufferStrategy Strategy;
        public StaticPriorityProvider(BufferStrategy strategy) { Strategy = strategy; }
        public BufferStrategy GetInputPriority(IProductBuffer buffer, Quantity pendingQuantity) => Strategy;
        public BufferStrategy GetOutputPriority(OutputPriorityRequest request) => Strategy;
    }

    /// <summary>The buffers that vehicles deliver to or pick up from.</summary>
    public partial interface IVehicleBuffersRegistry
    {
        bool TryRegisterInputBuffer(IStaticEntity owner, IProductBuffer buffer, IInputBufferPriorityProvider priorityProvider,
            bool allowNonAssignedOutput, bool alwaysEnabled, bool isSink, bool ignoreZones);
        bool TryUnregisterInputBuffer(IProductBuffer buffer, bool keepReservations);
        bool TryRegisterOutputBuffer(IStaticEntity owner, IProductBuffer buffer, IOutputBufferPriorityProvider priorityProvider);
        bool TryUnregisterOutputBuffer(IProductBuffer buffer);
    }

    public partial class VehicleBuffersRegistry : IVehicleBuffersRegistry
    {
        public sealed class InputRegistration
        {
            public IStaticEntity Owner = null!;
            public IInputBufferPriorityProvider PriorityProvider = null!;
            public bool AllowNonAssignedOutput, AlwaysEnabled, IsSink, IgnoreZones;
        }

        private readonly Dictionary<IProductBuffer, InputRegistration> m_inputs = new Dictionary<IProductBuffer, InputRegistration>();
        private readonly Dictionary<IProductBuffer, (IStaticEntity Owner, IOutputBufferPriorityProvider Provider)> m_outputs =
            new Dictionary<IProductBuffer, (IStaticEntity, IOutputBufferPriorityProvider)>();

        public IReadOnlyDictionary<IProductBuffer, InputRegistration> InputBuffers => m_inputs;

        public bool TryRegisterInputBuffer(IStaticEntity owner, IProductBuffer buffer, IInputBufferPriorityProvider priorityProvider,
            bool allowNonAssignedOutput, bool alwaysEnabled, bool isSink, bool ignoreZones)
        {
            if (m_inputs.ContainsKey(buffer)) return false;
            m_inputs[buffer] = new InputRegistration
            {
                Owner = owner, PriorityProvider = priorityProvider, AllowNonAssignedOutput = allowNonAssignedOutput,
                AlwaysEnabled = alwaysEnabled, IsSink = isSink, IgnoreZones = ignoreZones,
            };
            return true;
        }

        public bool TryUnregisterInputBuffer(IProductBuffer buffer, bool keepReservations) => m_inputs.Remove(buffer);

        public bool TryRegisterOutputBuffer(IStaticEntity owner, IProductBuffer buffer, IOutputBufferPriorityProvider priorityProvider)
        {
            if (m_outputs.ContainsKey(buffer)) return false;
            m_outputs[buffer] = (owner, priorityProvider);
            return true;
        }

        public bool TryUnregisterOutputBuffer(IProductBuffer buffer) => m_outputs.Remove(buffer);

        /// <summary>What a vehicle may deliver into the buffer now.</summary>
        public BufferStrategy GetInputStrategy(IProductBuffer buffer, Quantity pendingQuantity) =>
            m_inputs.TryGetValue(buffer, out var r) ? r.PriorityProvider.GetInputPriority(buffer, pendingQuantity) : BufferStrategy.Ignore;

        /// <summary>What a vehicle may pick up from the buffer now.</summary>
        public BufferStrategy GetOutputStrategy(IProductBuffer buffer) =>
            m_outputs.TryGetValue(buffer, out var r) ? r.Provider.GetOutputPriority(new OutputPriorityRequest(buffer, buffer.Quantity)) : BufferStrategy.Ignore;
    }

    /// <summary>Products carried by a vehicle.</summary>
    public partial class VehicleCargo
    {
        private readonly Lyst<ProductQuantity> m_products = new Lyst<ProductQuantity>();
        public bool IsEmpty => m_products.All(p => p.Quantity.Value <= 0);
        public Quantity TotalQuantity => new Quantity(m_products.Sum(p => p.Quantity.Value));

        public void GetCargoProducts(Lyst<ProductQuantity> into) => into.AddRange(m_products.Where(p => p.Quantity.Value > 0));

        public void Add(ProductQuantity pq) // host-only
        {
            int i = m_products.FindIndex(p => p.Product == pq.Product);
            if (i < 0) m_products.Add(pq);
            else m_products[i] = new ProductQuantity(pq.Product, m_products[i].Quantity + pq.Quantity);
        }

        public void ClearAllProductsDoNotReport() => m_products.Clear();
    }
}

namespace Mafi.Core.Vehicles.Jobs
{
    using Mafi.Core.PathFinding.Goals;
    using Mafi.Core.Vehicles;

    /// <summary>One job in a vehicle's queue.</summary>
    public abstract partial class VehicleJob
    {
        public Vehicle Vehicle { get; }
        protected VehicleJob(Vehicle vehicle) { Vehicle = vehicle; }
    }

    /// <summary>Drives a vehicle to a goal.</summary>
    public partial class NavigateToJob : VehicleJob
    {
        public StaticEntityVehicleGoal Goal { get; }
        private NavigateToJob(Vehicle vehicle, StaticEntityVehicleGoal goal) : base(vehicle) { Goal = goal; }

        public partial class Factory
        {
            public NavigateToJob EnqueueJob(Vehicle vehicle, StaticEntityVehicleGoal goal, bool allowSimplePathOnly,
                bool navigateClosebyIsSufficient, bool failIfTooFar, bool retryOnFail)
            {
                var job = new NavigateToJob(vehicle, goal);
                vehicle.EnqueueJob(job);
                return job;
            }
        }
    }

    /// <summary>Parks a vehicle next to an entity and waits there.</summary>
    public partial class ParkAndWaitJob : VehicleJob
    {
        public ILayoutEntity ParkingEntity { get; }
        public ParkAndWaitJob(Vehicle vehicle, ILayoutEntity parkingEntity) : base(vehicle) { ParkingEntity = parkingEntity; }
    }

    public partial class ParkAndWaitJobFactory
    {
        /// <summary>Queues a park-and-wait job at the entity unless the vehicle already has work.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryEnqueueParkingJobIfNeeded(Vehicle vehicle, ILayoutEntity staticEntity)
        {
            if (vehicle.HasJobs) return false;
            vehicle.EnqueueJob(new ParkAndWaitJob(vehicle, staticEntity));
            return true;
        }
    }
}

namespace Mafi.Core.Vehicles.Trucks
{
    using Mafi.Core.Vehicles;

    /// <summary>A truck: a vehicle with cargo.</summary>
    public partial class Truck : Vehicle
    {
        public Truck(DrivingEntityProto prototype, Tile2f position) : base(prototype, position) { } // host-only

        public VehicleCargo Cargo { get; } = new VehicleCargo();
        public bool IsCannotDeliverNotificationActive { get; private set; }
        public void ActivateCannotDeliver() => IsCannotDeliverNotificationActive = true; // host-only
        public void DeactivateCannotDeliver() => IsCannotDeliverNotificationActive = false;
    }
}

namespace Mafi.Core.Vehicles.Trucks.JobProviders
{
    using Mafi.Core.Buildings.OreSorting;
    using Mafi.Core.Terrain.Designation;

    /// <summary>Managers shared by truck job providers.</summary>
    public partial class TruckJobProviderContext
    {
        public readonly UnreachableTerrainDesignationsManager UnreachablesManager;
        public readonly OreSortingPlantsManager? OreSortingPlantsManager;

        public TruckJobProviderContext(UnreachableTerrainDesignationsManager unreachablesManager, OreSortingPlantsManager? oreSortingPlantsManager)
        {
            UnreachablesManager = unreachablesManager;
            OreSortingPlantsManager = oreSortingPlantsManager;
        }
    }

    /// <summary>Base of the objects that give trucks their jobs.</summary>
    public abstract partial class TruckJobProviderBase
    {
        protected readonly TruckJobProviderContext Context;
        protected TruckJobProviderBase(TruckJobProviderContext context) { Context = context; }
    }
}
