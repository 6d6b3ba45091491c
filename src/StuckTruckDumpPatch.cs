/*
 * Takes loaded trucks that have an active cannot-deliver notification, redirects them to a
 * shipyard, and empties their cargo into it. Apply hooks a postfix onto the shipyard's sim update,
 * and SetDependencies supplies the entity manager and factories. The postfix does no work until
 * those are set, then runs Scan once every THROTTLE_CALLS calls. Scan takes over newly stuck
 * trucks, passes already tracked ones to HandleInbound (which calls OffloadToShipyard on arrival),
 * and prunes trucks that vanished. All state is static, so every shipyard instance shares one
 * throttle counter and one tracking table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;

namespace TweaksPP {
    // "Stuck truck" auto-dump: Shipyard.SimUpdate runs every tick; a throttled postfix scans for loaded
    // trucks whose cannot-deliver notification is active, sends them to the shipyard and unloads them there.
    // Skipped entirely while a ParkingHQ exists.
    public static class StuckTruckDumpPatch {
        /// <summary>
        /// These stay null until SetDependencies runs, and the postfix exits before touching the
        /// throttle while any of the three is missing.
        /// </summary>
        private static IEntitiesManager s_entitiesManager;
        private static VehicleGoalsFactory s_goalsFactory;
        private static NavigateToJob.Factory s_navJobFactory;

        /// <summary>
        /// Rewritten on every scan, including scans that stop early; volatile so a read from
        /// another thread sees the latest write.
        /// </summary>
        public static volatile bool ParkingHqPresent;

        private sealed class InboundState {
            public int Scan;        // scan counter when the truck was sent to the shipyard
            public bool Started;    // we saw it navigating
            public Shipyard Target; // the shipyard it was sent to
        }

        /// <summary>
        /// Maps a truck id to its tracking state; while an id is present its truck goes to
        /// HandleInbound and is never taken over a second time.
        /// </summary>
        private static readonly Dictionary<int, InboundState> s_inbound = new Dictionary<int, InboundState>();
        private static int s_scanCounter;
        private static int s_throttle;

        private const int THROTTLE_CALLS = 20;     // postfix calls between two scans
        private const float ARRIVE_DIST_SQ = 2500f; // 50 tiles, squared - treated as arrived
        private const int GIVEUP_SCANS = 40;        // scans after which tracking is dropped

        public static void Apply(Harmony harmony) {
            // GetInterfaceMap returns Shipyard's implementing method even for an explicit
            // implementation, whose name carries the interface prefix, hence Contains rather than
            // equality; if nothing matches or reflection throws, nothing is patched.
            try {
                // Anchor on the IEntityWithSimUpdate interface implementation.
                MethodInfo simUpdateMethod = typeof(Shipyard).GetInterfaceMap(typeof(IEntityWithSimUpdate))
                    .TargetMethods.FirstOrDefault((MethodInfo m) => m.Name.Contains("SimUpdate"));
                if (simUpdateMethod != null) {
                    harmony.Patch(simUpdateMethod,
                        postfix: new HarmonyMethod(typeof(StuckTruckDumpPatch), nameof(SimUpdatePostfix)));
                }
            } catch (Exception) { /* best-effort */ }
        }

        public static void SetDependencies(IEntitiesManager entitiesManager, VehicleGoalsFactory goalsFactory,
            NavigateToJob.Factory navJobFactory) {
            s_entitiesManager = entitiesManager;
            s_goalsFactory = goalsFactory;
            s_navJobFactory = navJobFactory;
        }

        // Throttled: a global scan on every sim update would be a needless tax given the
        // candidate is an already stuck truck.

        public static void SimUpdatePostfix(Shipyard __instance) {
            if (s_entitiesManager == null || s_goalsFactory == null || s_navJobFactory == null) {
                return;
            }
            // Every Shipyard instance shares this counter, so with several shipyards the scan
            // fires on whichever call is the twentieth, and that instance becomes the destination.
            if (++s_throttle < THROTTLE_CALLS) {
                return;
            }
            s_throttle = 0;
            s_scanCounter++;
            try {
                Scan(__instance);
            } catch (Exception) { /* best-effort */ }
        }

        private static void Scan(Shipyard shipyard) {
            bool parkingHq = false;
            List<IStaticEntity> statics = s_entitiesManager.GetAllEntitiesOfType<IStaticEntity>().ToList();
            for (int i = 0; i < statics.Count; i++) {
                // A null entity or prototype makes the comparison false, so it is skipped rather
                // than throwing.
                if (statics[i]?.Prototype?.Id.Value == "ParkingHQ") { parkingHq = true; break; }
            }
            ParkingHqPresent = parkingHq;

            // A ParkingHQ exists or the feature is off: stop tracking and leave the trucks to the engine.
            if (parkingHq || !TweaksPPManager.StuckTruckDumpEnabled) {
                if (s_inbound.Count > 0) {
                    s_inbound.Clear();
                }
                return;
            }

            List<Truck> trucks = s_entitiesManager.GetAllEntitiesOfType<Truck>().ToList();
            HashSet<int> liveIds = new HashSet<int>();
            for (int i = 0; i < trucks.Count; i++) {
                Truck truck = trucks[i];
                if (truck == null) {
                    continue;
                }
                int id = truck.Id.Value;
                liveIds.Add(id);

                if (s_inbound.ContainsKey(id)) {
                    HandleInbound(truck, id);
                    continue;
                }

                // Guard: only a loaded truck with an active cannot-deliver notification is taken over.
                if (!IsStuckLoaded(truck)) {
                    continue;
                }
                try {
                    if (truck.HasJobs) {
                        // Existing jobs are cancelled first so the navigation job is not added on
                        // top of them.
                        truck.CancelAllJobsAndResetState();
                    }
                    StaticEntityVehicleGoal goal = s_goalsFactory.CreateGoal(shipyard, false);
                    s_navJobFactory.EnqueueJob(truck, goal, true, true, false, false);
                    // "I cannot unload here" would contradict the fresh job.
                    truck.DeactivateCannotDeliver();
                    // Recording the current scan starts the give-up clock; Started stays false
                    // until a later scan sees the truck navigating.
                    s_inbound[id] = new InboundState { Scan = s_scanCounter, Started = false, Target = shipyard };
                } catch (Exception) { /* best-effort */ }
            }

            // Prune tracked entries whose entity is gone entirely.
            if (s_inbound.Count > 0) {
                List<int> dead = null;
                // Ids are gathered first and removed afterwards, because removing from a
                // Dictionary while enumerating its keys throws InvalidOperationException; the list
                // is only allocated when an id is missing.
                foreach (int id in s_inbound.Keys) {
                    if (!liveIds.Contains(id)) {
                        (dead ?? (dead = new List<int>())).Add(id);
                    }
                }
                if (dead != null) {
                    for (int i = 0; i < dead.Count; i++) {
                        s_inbound.Remove(dead[i]);
                    }
                }
            }
        }

        // Success: no longer navigating AND (navigation was seen earlier OR close to the shipyard) ->
        // unload whatever is loaded into the shipyard.
        // Failure: navigation failed, or tracking runs out via GIVEUP_SCANS.
        private static void HandleInbound(Truck truck, int id) {
            try {
                // If this lookup or any later step throws, the outer catch drops the entry, so a
                // failing truck is never retried forever.
                InboundState state = s_inbound[id];
                Shipyard shipyard = state.Target;
                float cx = shipyard.CenterTile.X;
                float cy = shipyard.CenterTile.Y;

                bool navFailed = false;
                try { navFailed = truck.NavigationFailed; } catch (Exception) { }
                // Tracking ends without offloading and the truck keeps its cargo; a later scan
                // takes it over again only if IsStuckLoaded holds once more.
                if (navFailed) {
                    // navigation failed - stop tracking
                    s_inbound.Remove(id);
                    return;
                }

                bool navigating = false;
                try { navigating = truck.IsNavigating; } catch (Exception) { }
                // Started latches true, so a later scan that finds the truck idle treats it as
                // arrived wherever it stands.
                if (navigating) {
                    state.Started = true;
                }

                Tile2f pos = truck.Position2f;
                float dx = pos.X.ToFloat() - cx;
                float dy = pos.Y.ToFloat() - cy;
                // Example: a truck 30 tiles east and 40 tiles north of the center gives 900 + 1600
                // = 2500, which is inside the limit because the test is less-or-equal.
                bool near = dx * dx + dy * dy <= ARRIVE_DIST_SQ;

                // The near test covers a truck whose whole trip fell between two scans, so Started
                // was never set; requiring not navigating keeps a truck still under way from being
                // emptied.
                if (!navigating && (state.Started || near)) {
                    OffloadToShipyard(truck, shipyard);
                    try {
                        // drop any leftover jobs
                        if (truck.HasJobs) {
                            truck.CancelAllJobsAndResetState();
                        }
                    } catch (Exception) { }
                    s_inbound.Remove(id);
                    return;
                }

                // Example: an entry recorded at scan 10 is dropped at scan 51, the first where 51
                // - 10 > 40, roughly 820 postfix calls later.
                if (s_scanCounter - state.Scan > GIVEUP_SCANS) {
                    s_inbound.Remove(id);
                }
            } catch (Exception) {
                s_inbound.Remove(id);
            }
        }

        // Stores every storable cargo product in the shipyard, then clears the cargo and the notification.
        private static void OffloadToShipyard(Truck truck, Shipyard shipyard) {
            try {
                if (truck.Cargo.IsEmpty) {
                    // already empty - only clear the notification
                    try { truck.DeactivateCannotDeliver(); } catch (Exception) { }
                    return;
                }
                Lyst<ProductQuantity> products = new Lyst<ProductQuantity>();
                truck.Cargo.GetCargoProducts(products);
                for (int i = 0; i < products.Count; i++) {
                    try {
                        // Each product is stored in its own try, so a throw for one still lets the
                        // rest be tried.
                        if (!products[i].Product.IsStorable) {
                            continue;
                        }
                        shipyard.StoreProduct(products[i]);
                    } catch (Exception) { }
                }
                (truck.Cargo as VehicleCargo)?.ClearAllProductsDoNotReport();
                truck.DeactivateCannotDeliver(); // the cannot-deliver notification
            } catch (Exception) { /* best-effort */ }
        }

        /// <summary>
        /// Both conditions must hold; any exception while reading the truck counts as not stuck, so
        /// the truck is left alone.
        /// </summary>
        private static bool IsStuckLoaded(Truck truck) {
            try {
                if (truck.Cargo.IsEmpty) {
                    return false;
                }
                if (!truck.IsCannotDeliverNotificationActive) {
                    return false;
                }
                return true;
            } catch (Exception) {
                return false;
            }
        }
    }
}
