/*
 * Tracks preload targets per shipyard entity and product. It switches each matching cargo buffer
 * between the game's Ignore input registration and a custom provider that asks for deliveries
 * until the target is met. Requests, releases and cancellations edit the targets, then call
 * `Reconcile` to re-register buffers in the shipyard's private vehicle buffer registry, then save
 * the file. Around a game save, `DetachForSave` puts every custom registration back to Ignore and
 * `ReattachAfterSave` reconciles again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Entities.Static;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Core.Vehicles;
using Mafi.Serialization;

namespace TweaksPP;

public static class ShipyardPreloadManager
{
    /// <summary>
    /// Maps entity id to a map of product id to target quantity. Both writers add only positive
    /// targets.
    /// </summary>
    private static readonly Dictionary<int, Dictionary<string, int>> s_targets
        = new Dictionary<int, Dictionary<string, int>>();
    /// <summary>
    /// Maps a live buffer back to its target entry. Entries remain after a target is removed, and
    /// lookups then miss in `s_targets` and fall back to Ignore, false or 0.
    /// </summary>
    private static readonly Dictionary<IProductBuffer, BufferKey> s_bufferKeys
        = new Dictionary<IProductBuffer, BufferKey>();
    /// <summary>
    /// Read only by `GetShipyardFor`.
    /// </summary>
    private static readonly Dictionary<IProductBuffer, Shipyard> s_promoted
        = new Dictionary<IProductBuffer, Shipyard>();
    /// <summary>
    /// Holds the buffers currently registered with `s_priorityProvider`. `Reconcile` compares
    /// against it so unchanged buffers are not re-registered.
    /// </summary>
    private static readonly HashSet<IProductBuffer> s_ourMode
        = new HashSet<IProductBuffer>();
    /// <summary>
    /// Reused by `Reconcile` to collect buffers while enumerating cargo and act on them afterwards.
    /// </summary>
    private static readonly List<IProductBuffer> s_reconcileScratch
        = new List<IProductBuffer>();
    /// <summary>
    /// One instance serves every buffer because it reads only the static maps.
    /// </summary>
    private static readonly PreloadImportPriorityProvider s_priorityProvider
        = new PreloadImportPriorityProvider();

    private struct BufferKey
    {
        public int EntityId;
        public string ProductId;
    }

    public sealed class PendingEntry
    {
        public ProductProto Product;
        public int Delivered;
        public int Target;
    }

    /// <summary>
    /// Serialization writes just the object through the game's blob writer. The data methods are
    /// empty because the provider has no instance fields.
    /// </summary>
    [ManuallyWrittenSerialization]
    public sealed class PreloadImportPriorityProvider : IInputBufferPriorityProvider
    {
        /// <summary>
        /// Built once in the static constructor and reused for every enqueued read or write.
        /// </summary>
        private static readonly Action<object, BlobWriter> s_serializeDataDelayedAction;
        private static readonly Action<object, BlobReader> s_deserializeDataDelayedAction;

        static PreloadImportPriorityProvider()
        {
            s_serializeDataDelayedAction = (obj, writer) => ((PreloadImportPriorityProvider)obj).SerializeData(writer);
            s_deserializeDataDelayedAction = (obj, reader) => ((PreloadImportPriorityProvider)obj).DeserializeData(reader);
        }

        /// <summary>
        /// Asks for the gap left after held and pending quantity are counted. For example, target
        /// 500, held 200 and pending 100 ask for 200, while pending 300 gives Ignore.
        /// </summary>
        public BufferStrategy GetInputPriority(IProductBuffer buffer, Quantity pendingQuantity)
        {
            if (buffer == null) return BufferStrategy.Ignore;
            if (!s_bufferKeys.TryGetValue(buffer, out BufferKey key)) return BufferStrategy.Ignore;
            if (!s_targets.TryGetValue(key.EntityId, out Dictionary<string, int> bag)) return BufferStrategy.Ignore;
            if (!bag.TryGetValue(key.ProductId, out int target)) return BufferStrategy.Ignore;
            int currentQty = buffer.Quantity.Value;
            int aggregateQty = currentQty + pendingQuantity.Value;
            int remaining = target - aggregateQty;
            if (remaining <= 0) return BufferStrategy.Ignore;
            return new BufferStrategy(8, new Quantity(remaining));
        }

        public static void Serialize(PreloadImportPriorityProvider value, BlobWriter writer)
        {
            if (!writer.TryStartClassSerialization(value)) return;
            writer.EnqueueDataSerialization(value, s_serializeDataDelayedAction);
        }

        public static PreloadImportPriorityProvider Deserialize(BlobReader reader)
        {
            if (reader.TryStartClassDeserialization(out PreloadImportPriorityProvider result))
                reader.EnqueueDataDeserialization(result, s_deserializeDataDelayedAction);
            return result;
        }

        private void SerializeData(BlobWriter writer) {}
        private void DeserializeData(BlobReader reader) {}
    }

    /// <summary>
    /// These reflection handles are looked up on first use and then cached.
    /// </summary>
    private static FieldInfo s_vehicleBuffersRegistryField;
    private static FieldInfo s_cargoDictField;
    private static FieldInfo s_worldEntityConstructBuffersField;
    private static MethodInfo s_getOrCreateCargoBufferForMethod;
    private static Shipyard s_primaryShipyard;

    public static Shipyard PrimaryShipyard => s_primaryShipyard;

    /// <summary>
    /// A different shipyard invalidates the buffer maps, which belong to the old one's buffers.
    /// Targets are kept because they are keyed by entity id.
    /// </summary>
    public static void CapturePrimaryShipyard(Shipyard shipyard)
    {
        if (s_primaryShipyard != shipyard)
        {
            s_bufferKeys.Clear();
            s_promoted.Clear();
            s_ourMode.Clear();
        }
        s_primaryShipyard = shipyard;
    }

    public static void ClearReservations()
    {
        s_targets.Clear();
        s_bufferKeys.Clear();
        s_promoted.Clear();
        s_ourMode.Clear();
    }

    public static void RestoreReservation(int entityId, string productId, int target)
    {
        if (string.IsNullOrEmpty(productId) || target <= 0) return;
        if (!s_targets.TryGetValue(entityId, out Dictionary<string, int> bag))
        {
            bag = new Dictionary<string, int>();
            s_targets[entityId] = bag;
        }
        bag[productId] = target;
    }

    /// <summary>
    /// Flattens the nested map into "entityId|productId" keys, the form `ShipyardPreloadData`
    /// parses.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, int>> EnumerateReservations()
    {
        foreach (var byEntity in s_targets)
        {
            foreach (var perProduct in byEntity.Value)
            {
                yield return new KeyValuePair<string, int>(byEntity.Key + "|" + perProduct.Key, perProduct.Value);
            }
        }
    }

    /// <summary>
    /// Re-registers every custom-mode buffer as Ignore and empties `s_ourMode`. The following
    /// `Reconcile` then sees every unmet target as needing the custom provider again.
    /// </summary>
    public static void DetachForSave()
    {
        Shipyard sy = s_primaryShipyard;
        if (sy == null || s_ourMode.Count == 0) return;
        try
        {
            IVehicleBuffersRegistry registry = GetRegistry(sy);
            if (registry == null) return;
            var ours = new List<IProductBuffer>(s_ourMode);
            for (int i = 0; i < ours.Count; i++)
            {
                IProductBuffer b = ours[i];
                try { registry.TryUnregisterInputBuffer(b, false); } catch { }
                registry.TryRegisterInputBuffer(sy, b, StaticPriorityProvider.Ignore, true, true, false, false);
            }
            s_ourMode.Clear();
        }
        catch { }
    }

    public static void ReattachAfterSave()
    {
        Reconcile(s_primaryShipyard);
    }

    /// <summary>
    /// Unlike `ClearReservations`, also forgets the scratch list and the primary shipyard.
    /// </summary>
    public static void Reset()
    {
        s_targets.Clear();
        s_bufferKeys.Clear();
        s_promoted.Clear();
        s_ourMode.Clear();
        s_reconcileScratch.Clear();
        s_primaryShipyard = null;
    }

    /// <summary>
    /// Raises the target to whichever is larger, the old target or what is already held, plus the
    /// added amount. Target 300 with 400 held and 100 added gives 500. Target 300 with 100 held and
    /// 100 added gives 400. Returns false when no cargo buffer is obtained.
    /// </summary>
    public static bool RequestDelivery(Shipyard shipyard, ProductProto product, int addQuantity)
    {
        if (shipyard == null || product == null || addQuantity <= 0) return false;
        try
        {
            IProductBuffer buf = GetOrCreateCargoBuffer(shipyard, product);
            if (buf == null) return false;

            int entityId = shipyard.Id.Value;
            string productId = product.Id.Value;
            if (!s_targets.TryGetValue(entityId, out Dictionary<string, int> bag))
            {
                bag = new Dictionary<string, int>();
                s_targets[entityId] = bag;
            }
            int currentTarget = bag.TryGetValue(productId, out int existing) ? existing : 0;
            int currentQty = buf.Quantity.Value;
            bag[productId] = Math.Max(currentTarget, currentQty) + addQuantity;

            s_bufferKeys[buf] = new BufferKey { EntityId = entityId, ProductId = productId };
            s_promoted[buf] = shipyard;
            Reconcile(shipyard);
            ShipyardPreloadData.Save();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Removing the target makes `NeedsMoreFor` false, so `Reconcile` moves a custom-mode buffer
    /// back to Ignore. An entity's map is dropped once empty.
    /// </summary>
    public static void Release(Shipyard shipyard, ProductProto product)
    {
        if (shipyard == null || product == null) return;
        try
        {
            if (!s_targets.TryGetValue(shipyard.Id.Value, out Dictionary<string, int> bag)) return;
            bag.Remove(product.Id.Value);
            if (bag.Count == 0) s_targets.Remove(shipyard.Id.Value);
            Reconcile(shipyard);
            ShipyardPreloadData.Save();
        }
        catch { }
    }

    /// <summary>
    /// Lowers the target to what is already held, for example from 500 to 180. Deliveries stop, but
    /// the reservation stays positive, so the export patch keeps those 180 from leaving. An empty
    /// hold removes the entry instead.
    /// </summary>
    public static void CancelOrder(Shipyard shipyard, ProductProto product)
    {
        if (shipyard == null || product == null) return;
        try
        {
            if (!s_targets.TryGetValue(shipyard.Id.Value, out Dictionary<string, int> bag)) return;
            string productId = product.Id.Value;
            if (!bag.ContainsKey(productId)) return;

            IProductBuffer buf = GetOrCreateCargoBuffer(shipyard, product);
            int currentQty = buf != null ? buf.Quantity.Value : 0;
            if (currentQty > 0)
            {
                bag[productId] = currentQty;
            }
            else
            {
                bag.Remove(productId);
                if (bag.Count == 0) s_targets.Remove(shipyard.Id.Value);
            }
            Reconcile(shipyard);
            ShipyardPreloadData.Save();
        }
        catch { }
    }

    public static bool HasReservation(Shipyard shipyard, ProductProto product)
    {
        if (shipyard == null || product == null) return false;
        try
        {
            return s_targets.TryGetValue(shipyard.Id.Value, out Dictionary<string, int> bag)
                && bag.ContainsKey(product.Id.Value);
        }
        catch { return false; }
    }

    /// <summary>
    /// For the current build only, fills each construction buffer that is not full with as much as
    /// fits from the matching cargo buffer.
    /// </summary>
    private static void TopUpActiveConstructionFromCargo(Shipyard shipyard)
    {
        if (shipyard.WorldEntityToConstruct.IsNone) return;
        try
        {
            if (s_worldEntityConstructBuffersField == null)
                s_worldEntityConstructBuffersField = typeof(Shipyard).GetField("m_worldEntityConstructBuffers", BindingFlags.Instance | BindingFlags.NonPublic);
            IEnumerable worldBuffers = s_worldEntityConstructBuffersField?.GetValue(shipyard) as IEnumerable;
            if (worldBuffers == null) return;

            foreach (object bufObj in worldBuffers)
            {
                if (!(bufObj is IProductBuffer worldBuf)) continue;
                if (worldBuf.Product == null) continue;
                if (worldBuf.IsFull()) continue;

                IProductBuffer cargoBuf = GetOrCreateCargoBuffer(shipyard, worldBuf.Product);
                if (cargoBuf == null || cargoBuf.IsEmpty()) continue;
                worldBuf.StoreAsMuchAsFrom(cargoBuf, cargoBuf.Quantity);
            }
        }
        catch { }
    }

    /// <summary>
    /// Tops up construction from cargo first, so held quantities are current before deciding
    /// registration. It then collects the reserved or custom-mode buffers and re-registers only
    /// those whose wanted mode differs from their current one.
    /// </summary>
    public static void Reconcile(Shipyard shipyard)
    {
        if (shipyard == null) return;
        TopUpActiveConstructionFromCargo(shipyard);
        try
        {
            IVehicleBuffersRegistry registry = GetRegistry(shipyard);
            if (registry == null) return;

            int entityId = shipyard.Id.Value;
            s_targets.TryGetValue(entityId, out Dictionary<string, int> bag);
            bool hasAnyReservation = bag != null && bag.Count > 0;

            // Nothing to add and nothing to undo.
            if (!hasAnyReservation && s_ourMode.Count == 0) return;
            IEnumerable enumerable = TryGetCargoBufferEnumerable(shipyard);
            if (enumerable == null) return;

            s_reconcileScratch.Clear();
            foreach (var item in enumerable)
            {
                if (!(item is IProductBuffer buf)) continue;
                if (buf.Product == null) continue;
                string pid = buf.Product.Id.Value;
                // `bag` is non-null here whenever `hasAnyReservation` is true.
                bool reservedHere = hasAnyReservation && bag.ContainsKey(pid);
                if (reservedHere)
                {
                    s_bufferKeys[buf] = new BufferKey { EntityId = entityId, ProductId = pid };
                    s_promoted[buf] = shipyard;
                }
                if (reservedHere || s_ourMode.Contains(buf))
                {
                    s_reconcileScratch.Add(buf);
                }
            }

            for (int i = 0; i < s_reconcileScratch.Count; i++)
            {
                IProductBuffer buf = s_reconcileScratch[i];
                bool wantOurMode = NeedsMoreFor(buf);
                bool inOurMode = s_ourMode.Contains(buf);
                if (wantOurMode == inOurMode) continue;
                // Unregistering first lets the buffer take its new provider. If registering with
                // the custom provider fails, the buffer stays out of `s_ourMode`.
                try { registry.TryUnregisterInputBuffer(buf, false); } catch { }
                if (wantOurMode)
                {
                    if (registry.TryRegisterInputBuffer(shipyard, buf, s_priorityProvider, false, false, false, false))
                        s_ourMode.Add(buf);
                }
                else
                {
                    registry.TryRegisterInputBuffer(shipyard, buf, StaticPriorityProvider.Ignore, true, true, false, false);
                    s_ourMode.Remove(buf);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Compares held quantity against the target without counting pending deliveries, unlike
    /// `GetInputPriority`. It is true only while the held amount is strictly below the target.
    /// </summary>
    private static bool NeedsMoreFor(IProductBuffer buffer)
    {
        try
        {
            if (!s_bufferKeys.TryGetValue(buffer, out BufferKey key)) return false;
            if (!s_targets.TryGetValue(key.EntityId, out Dictionary<string, int> bag)) return false;
            if (!bag.TryGetValue(key.ProductId, out int target)) return false;
            return buffer.Quantity.Value < target;
        }
        catch { return false; }
    }

    public static Shipyard GetShipyardFor(IProductBuffer buffer)
    {
        if (buffer == null) return null;
        try { return s_promoted.TryGetValue(buffer, out Shipyard sy) ? sy : null; }
        catch { return null; }
    }

    /// <summary>
    /// Returns the full target, not the remaining gap, or 0 when there is none. The export patch
    /// blocks output for any positive value.
    /// </summary>
    public static int GetReservedFor(IProductBuffer buffer)
    {
        if (buffer == null) return 0;
        try
        {
            if (!s_bufferKeys.TryGetValue(buffer, out BufferKey key)) return 0;
            if (!s_targets.TryGetValue(key.EntityId, out Dictionary<string, int> bag)) return 0;
            return bag.TryGetValue(key.ProductId, out int t) ? t : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Pairs each target with its cargo buffer's held quantity. Targets whose product has no buffer
    /// in the cargo collection are left out.
    /// </summary>
    public static List<PendingEntry> ReadPending(Shipyard shipyard)
    {
        var result = new List<PendingEntry>();
        if (shipyard == null) return result;
        try
        {
            int entityId = shipyard.Id.Value;
            if (!s_targets.TryGetValue(entityId, out Dictionary<string, int> bag)) return result;

            var currentByProduct = new Dictionary<string, IProductBuffer>();
            IEnumerable enumerable = TryGetCargoBufferEnumerable(shipyard);
            if (enumerable != null)
            {
                foreach (var item in enumerable)
                {
                    if (!(item is IProductBuffer buf)) continue;
                    if (buf.Product == null) continue;
                    currentByProduct[buf.Product.Id.Value] = buf;
                }
            }

            foreach (var kv in bag)
            {
                if (!currentByProduct.TryGetValue(kv.Key, out IProductBuffer buf)) continue;
                if (buf.Product == null) continue;
                result.Add(new PendingEntry { Product = buf.Product, Delivered = buf.Quantity.Value, Target = kv.Value });
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Lists only products with a positive held quantity.
    /// </summary>
    public static List<KeyValuePair<ProductProto, int>> ReadCargo(Shipyard shipyard)
    {
        var result = new List<KeyValuePair<ProductProto, int>>();
        if (shipyard == null) return result;
        try
        {
            IEnumerable enumerable = TryGetCargoBufferEnumerable(shipyard);
            if (enumerable == null) return result;
            foreach (var item in enumerable)
            {
                if (!(item is IProductBuffer buf)) continue;
                if (buf.Product == null) continue;
                int qty = buf.Quantity.Value;
                if (qty <= 0) continue;
                result.Add(new KeyValuePair<ProductProto, int>(buf.Product, qty));
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// All three reflection helpers return null on failure, and callers treat that as nothing to
    /// do.
    /// </summary>
    private static IVehicleBuffersRegistry GetRegistry(Shipyard shipyard)
    {
        try
        {
            if (s_vehicleBuffersRegistryField == null)
                s_vehicleBuffersRegistryField = typeof(Shipyard).GetField("m_vehicleBuffersRegistry", BindingFlags.Instance | BindingFlags.NonPublic);
            return s_vehicleBuffersRegistryField?.GetValue(shipyard) as IVehicleBuffersRegistry;
        }
        catch { return null; }
    }

    private static IProductBuffer GetOrCreateCargoBuffer(Shipyard shipyard, ProductProto product)
    {
        try
        {
            if (s_getOrCreateCargoBufferForMethod == null)
                s_getOrCreateCargoBufferForMethod = typeof(Shipyard).GetMethod("getOrCreateCargoBufferFor", BindingFlags.Instance | BindingFlags.NonPublic);
            if (s_getOrCreateCargoBufferForMethod == null) return null;
            return s_getOrCreateCargoBufferForMethod.Invoke(shipyard, new object[] { product }) as IProductBuffer;
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads the `Values` property of the `m_cargo` field, whatever collection type it is.
    /// </summary>
    private static IEnumerable TryGetCargoBufferEnumerable(Shipyard shipyard)
    {
        try
        {
            if (s_cargoDictField == null)
                s_cargoDictField = typeof(Shipyard).GetField("m_cargo", BindingFlags.Instance | BindingFlags.NonPublic);
            object cargoDictRaw = s_cargoDictField?.GetValue(shipyard);
            if (cargoDictRaw == null) return null;
            PropertyInfo valuesProp = cargoDictRaw.GetType().GetProperty("Values");
            return valuesProp?.GetValue(cargoDictRaw) as IEnumerable;
        }
        catch { return null; }
    }
}
