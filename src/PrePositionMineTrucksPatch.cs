/*
 * A Harmony prefix rewrites the ref destination of a parking job before the game enqueues it, so
 * each call is an independent filter and choice. Per-game objects are found lazily through the
 * tower's private job provider and its context, then kept in static fields shared by all calls
 * until ResetCache. ResetCache is therefore needed between games, or the plant list from the
 * previous game stays in use. Plants are ranked by squared distance from the truck.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Buildings.Mine;
using Mafi.Core.Buildings.OreSorting;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Terrain.Designation;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Core.Vehicles.Trucks.JobProviders;

namespace TweaksPP
{
    // Prefix on ParkAndWaitJobFactory.TryEnqueueParkingJobIfNeeded. When a
    // loaded truck would park at a MineTower, the destination is moved to
    // the nearest reachable OreSortingPlant: first among the tower's
    // assigned input sorters, otherwise among all plants sharing the
    // truck's zone that allow it as output and can accept the truck.
    // If none qualifies, the MineTower stays the destination.
    // The plant list is read once from OreSortingPlantsManager's private
    // `m_sortingPlants` and cached until ResetCache().
    public static class PrePositionMineTrucksPatch
    {
        /// <summary>
        /// Null until TryCacheManagers has read the plant list successfully; while it is null, only
        /// the tower's assigned sorters are considered.
        /// </summary>
        private static Lyst<OreSortingPlant>? s_sortingPlants;
        /// <summary>
        /// When this is null, reachability checks are skipped and every plant counts as reachable.
        /// </summary>
        private static UnreachableTerrainDesignationsManager? s_unreachables;

        /// <summary>
        /// There is no try/catch here, so an exception thrown by Harmony reaches the caller. If the
        /// target method is missing, nothing is patched.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            MethodInfo? tryEnqueue = typeof(ParkAndWaitJobFactory).GetMethod(
                "TryEnqueueParkingJobIfNeeded",
                BindingFlags.Public | BindingFlags.Instance);
            if (tryEnqueue == null) { return; }

            harmony.Patch(
                tryEnqueue,
                prefix: new HarmonyMethod(
                    typeof(PrePositionMineTrucksPatch), nameof(Prefix)));
        }

        // Clears the cached per-game managers; call when a game is loaded.
        public static void ResetCache()
        {
            s_sortingPlants = null;
            s_unreachables = null;
        }

        // Records each reflection failure key once.
        private static readonly HashSet<string> s_warned = new HashSet<string>();
        private static void WarnOnce(string key, string detail)
        {
            s_warned.Add(key);
        }

        private static void TryCacheManagers(MineTower mineTower)
        {
            // A successful cache makes this return at once. A failed attempt leaves the list null,
            // so the lookup is tried again on the next qualifying truck.
            if (s_sortingPlants != null) { return; }
            object? jobProvider = typeof(MineTower).GetProperty(
                    "TrucksJobProvider",
                    BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(mineTower);
            if (jobProvider == null) { WarnOnce("MineTower.TrucksJobProvider", "property not found"); return; }

            var context = typeof(TruckJobProviderBase).GetField(
                    "Context",
                    BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(jobProvider) as TruckJobProviderContext;
            if (context == null) { WarnOnce("TruckJobProviderBase.Context", "field not found or null"); return; }
            // Stored before the manager checks, so reachability filtering still works if the plant
            // list cannot be read.
            s_unreachables = context.UnreachablesManager;

            OreSortingPlantsManager? sortingMgr = context.OreSortingPlantsManager;
            if (sortingMgr == null) { WarnOnce("TruckJobProviderContext.OreSortingPlantsManager", "manager is null"); return; }
            // A missing field, or a value of another type, leaves the list null.
            s_sortingPlants = typeof(OreSortingPlantsManager).GetField(
                    "m_sortingPlants",
                    BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(sortingMgr) as Lyst<OreSortingPlant>;
        }

        // True when the cargo holds at least two distinct products with a
        // positive quantity.
        private static bool CargoHasAtLeastTwoDistinctProducts(Truck truck)
        {
            // Several cargo entries of the same product count as one; the loop stops as soon as a
            // second product is seen.
            var products = new Lyst<ProductQuantity>();
            truck.Cargo.GetCargoProducts(products);
            var distinct = new HashSet<ProductProto>();
            foreach (ProductQuantity pq in products)
            {
                if (!pq.Quantity.IsPositive) { continue; }
                distinct.Add(pq.Product);
                if (distinct.Count >= 2) { return true; }
            }
            return false;
        }

        // Zone filter mirrors the plant/vehicle ZoneMask bit comparison.
        private static void Prefix(
            Vehicle vehicle,
            ref ILayoutEntity staticEntity)
        {
            // Each early return leaves staticEntity unchanged, so the game keeps its own
            // destination.
            if (!TweaksPPManager.PrePositionMineTrucks) { return; }
            var truck = vehicle as Truck;
            if (truck == null || truck.Cargo.IsEmpty) { return; }
            var mineTower = staticEntity as MineTower;
            if (mineTower == null) { return; }
            // With this option on, loads of a single product stay bound for the mine tower.
            if (TweaksPPManager.PrePositionMineTrucksSkipPureLoads
                && !CargoHasAtLeastTwoDistinctProducts(truck))
            {
                return;
            }

            TryCacheManagers(mineTower);

            // The tower's assigned sorters are checked only for reachability, not for zone, output
            // rules or acceptance. If any of them is reachable, the global scan does not run.
            OreSortingPlant? prioritized = null;
            Fix64 bestPrioritizedDist = Fix64.MaxValue;
            foreach (OreSortingPlant plant in mineTower.AssignedInputOreSorters)
            {
                if (s_unreachables != null
                    && s_unreachables.HasUnreachableEntity(truck, plant))
                {
                    continue;
                }
                Fix64 dist =
                    truck.Position2f.DistanceSqrTo(((StaticEntity)plant).Position2f);
                // The strict comparison keeps the earlier plant on a tie.
                if (dist < bestPrioritizedDist)
                {
                    bestPrioritizedDist = dist;
                    prioritized = plant;
                }
            }

            OreSortingPlant? best = null;
            Fix64 bestDist = Fix64.MaxValue;
            bool canAccept = false;
            int priority = 0;
            if (prioritized == null && s_sortingPlants != null)
            {
                foreach (OreSortingPlant plant in s_sortingPlants)
                {
                    // Zones match when the masks share any bit. For example, 0b0110 and 0b0011
                    // share a bit and pass, while 0b0100 and 0b0011 do not.
                    if ((plant.ZoneMask & truck.ZoneMask) == 0u) { continue; }
                    // A plant with no assigned outputs passes this check. A plant that has
                    // assigned outputs passes only if it allows non-assigned output.
                    if (!plant.AllowNonAssignedOutput
                        && plant.AssignedOutputs.IsNotEmpty())
                    {
                        continue;
                    }
                    if (s_unreachables != null
                        && s_unreachables.HasUnreachableEntity(truck, plant))
                    {
                        continue;
                    }
                    // The decision comes back through the ref canAccept; only plants that set it
                    // to true are measured.
                    plant.CanAcceptTruck(truck, ref canAccept, ref priority);
                    if (!canAccept) { continue; }
                    Fix64 dist =
                        truck.Position2f.DistanceSqrTo(((StaticEntity)plant).Position2f);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = plant;
                    }
                }
            }
            OreSortingPlant? chosen = prioritized ?? best;
            if (chosen != null)
            {
                // Because a prefix runs before the original method, replacing the ref argument
                // here makes the game enqueue the parking job toward the chosen plant.
                staticEntity = chosen;
            }
        }
    }
}
