/*
 * Draws floating labels over ore deposits while the game's resource visualization is active, with
 * one bar per mined material showing its highest top and its depth. Update reads the renderer's
 * private visibility and per-product chunk tables through reflection. RefreshClusters groups each
 * visible product's chunks into 4-connected clusters, samples the terrain layers under each
 * cluster, and keeps those with enough tiles. ShowVisibleLabels then builds mesh labels for them,
 * and LateUpdate turns each label to face the camera every frame. Height-change events mark chunks
 * dirty, and Update rescans only clusters touching those chunks after a 0.5 s debounce. Init must
 * run first: until it sets the renderer, Update returns at once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Mafi;
using Mafi.Base;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;
using Mafi.Core.Terrain.Resources;
using Mafi.Unity;
using Mafi.Unity.InputControl.ResVis;

namespace TweaksPP {
    /// <summary>
    /// Unity component that owns every label GameObject it creates. Static caches shared by all
    /// instances are reset by Init.
    /// </summary>
    public class ResourceDepthLabels : MonoBehaviour {
        private ResVisBarsRenderer _renderer;
        private TerrainManager _terrainManager;
        private TerrainResourcesProvider _resProvider;
        private AssetsDb _assetsDb;
        /// <summary>
        /// Products the terrain can yield. Used to filter both the renderer's product table and the
        /// layers met while sampling.
        /// </summary>
        private HybridSet<LooseProductProto> _allTerrainProducts;
        /// <summary>
        /// Reflected private fields of ResVisBarsRenderer. GetField gives null if no field of that
        /// name exists, and BuildShells returns no clusters when the chunk field is null.
        /// </summary>
        private FieldInfo _productsVisibilityField;
        private FieldInfo _chunksWithProductsField;
        /// <summary>
        /// Whether the renderer was active on the previous Update, so the first active frame after
        /// an inactive one can be detected.
        /// </summary>
        private bool _lastActive;

        /// <summary>
        /// Clusters from the last refresh. Each may hold a label in LabelGo, and RefreshClusters
        /// carries reused entries with their labels into the next list.
        /// </summary>
        private List<DepositCluster> _clusters = new List<DepositCluster>();
        /// <summary>
        /// False forces a full rebuild on the next active Update.
        /// </summary>
        private bool _cacheBuilt;
        /// <summary>
        /// Products whose visibility count was above zero at the last full rebuild. BuildShells and
        /// SampleCluster also filter by it, so it must be updated before RefreshClusters runs.
        /// </summary>
        private HashSet<ProductProto> _lastVisibleSet = new HashSet<ProductProto>();
        /// <summary>
        /// Starts true so the first Update that finds the feature disabled tears everything down
        /// once.
        /// </summary>
        private bool _lastEnabled = true;

        // Incremental invalidation: OnHeightChanged pushes dirty chunk
        // coords into _dirtyChunks and sets _hasDirty.
        // A 0.5s timer in Update() consumes them.
        private readonly HashSet<Chunk2i> _dirtyChunks = new HashSet<Chunk2i>();
        /// <summary>
        /// Guards _dirtyChunks between OnHeightChanged and ConsumeDirty.
        /// </summary>
        private readonly object _dirtyLock = new object();
        /// <summary>
        /// Volatile so Update can check it outside the lock as a cheap early exit.
        /// </summary>
        private volatile bool _hasDirty;
        private bool _eventsSubscribed;
        /// <summary>
        /// Counts seconds only while chunks are dirty, and is reset after each consume or full
        /// rebuild.
        /// </summary>
        private float _dirtyTimer;
        /// <summary>
        /// Terrain area bounds cached by RefreshClusters for SampleCluster. The end values are
        /// exclusive.
        /// </summary>
        private int _areaStartX, _areaStartY, _areaEndX, _areaEndY;

        /// <summary>
        /// Materials shared by all labels and created lazily by EnsureMaterials. DestroyLabel skips
        /// them and OnDestroy frees them.
        /// </summary>
        private Material _bgMaterial;
        private Material _frameMaterial;
        private Material _trackMaterial;
        private Material _zeroLineMaterial;
        private Material _tickMaterial;

        /// <summary>
        /// Tiles per chunk edge, used to turn a chunk into its tile range.
        /// </summary>
        private const int CHUNK_SIZE = 64;
        /// <summary>
        /// Every 4th tile along each axis is sampled, so a full chunk gives 16 × 16 = 256 samples.
        /// </summary>
        private const int SAMPLE_STEP = 4;
        /// <summary>
        /// Minimum number of sampled tiles, not all tiles, where the cluster's product must
        /// dominate before it gets a label.
        /// </summary>
        private const int MIN_CLUSTER_TILES = 20;
        private const float DIRTY_INTERVAL = 0.5f;

        /// <summary>
        /// Label layout sizes in local units before the user scale is applied in LateUpdate.
        /// </summary>
        private const float BAR_WIDTH = 1.4f;
        private const float BAR_HEIGHT = 6.0f;
        private const float BAR_PITCH = 4.1f;
        private const float FRAME_PAD_X = 2.3f;
        private const float FRAME_PAD_TOP = 2.0f;
        private const float FRAME_PAD_BOT = 3.0f;
        private const float ICON_SIZE = 1.8f;
        /// <summary>
        /// A product's summed layer thickness on a tile must reach this to count on that tile.
        /// </summary>
        private const float MIN_BAR_THICKNESS = 1.0f;
        /// <summary>
        /// Minimum sampled tiles for a non-primary product to get its own bar.
        /// </summary>
        private const int MIN_SECONDARY_TILES = 3;

        /// <summary>
        /// Clears the static caches before storing the new references, so colours and icons from an
        /// earlier session are not reused. Calling it again is allowed, because
        /// SubscribeTerrainEvents first removes any previous handler.
        /// </summary>
        public void Init(TerrainManager terrainManager, ResVisBarsRenderer renderer,
                         TerrainResourcesProvider resProvider, AssetsDb assetsDb) {
            Clear();
            _terrainManager = terrainManager;
            _renderer = renderer;
            _resProvider = resProvider;
            _assetsDb = assetsDb;

            // MinedProducts is copied into a List so HybridSet.From can build the lookup set.
            var minedArr = _terrainManager.MinedProducts;
            var minedList = new List<LooseProductProto>(minedArr.Length);
            for (int i = 0; i < minedArr.Length; i++) { minedList.Add(minedArr[i]); }
            _allTerrainProducts = HybridSet<LooseProductProto>.From(minedList);

            _productsVisibilityField = typeof(ResVisBarsRenderer).GetField(
                "m_productsVisibility", BindingFlags.NonPublic | BindingFlags.Instance);
            _chunksWithProductsField = typeof(ResVisBarsRenderer).GetField(
                "m_chunksWithProducts", BindingFlags.NonPublic | BindingFlags.Instance);

            SubscribeTerrainEvents();
        }

        /// <summary>
        /// Removes an earlier subscription before adding one, so repeated Init calls do not
        /// register the handler twice. Errors from the removal are ignored.
        /// </summary>
        private void SubscribeTerrainEvents() {
            if (_terrainManager == null) { return; }
            if (_eventsSubscribed) {
                try { _terrainManager.HeightChanged.RemoveNonSaveable(this, OnHeightChanged); } catch {}
            }
            _terrainManager.HeightChanged.AddNonSaveable(this, OnHeightChanged);
            // MinedProducts is immutable, no need to subscribe changes.
            _eventsSubscribed = true;
        }

        /// <summary>
        /// Records only the chunk coordinate, so many tile edits in one chunk collapse into one
        /// entry. The flag is set after the lock is released, and Update checks it before taking
        /// the lock in ConsumeDirty.
        /// </summary>
        private void OnHeightChanged(Tile2iAndIndex tile) {
            lock (_dirtyLock) {
                _dirtyChunks.Add(tile.ChunkCoord2i);
            }
            _hasDirty = true;
        }

        /// <summary>
        /// Per-frame state machine. A disabled setting tears down once; an inactive renderer hides
        /// labels once. While active it compares the visible product set with the last one and
        /// picks a full rebuild, an immediate show on activation, or a debounced incremental
        /// refresh.
        /// </summary>
        void Update() {
            if (_renderer == null) return;
            if (!TweaksPPManager.ResourceDepthLabelsEnabled) {
                // Destroying and resetting _cacheBuilt means that re-enabling goes through the
                // full rebuild path.
                if (_lastEnabled) { DestroyAllLabels(); _clusters.Clear(); _cacheBuilt = false; _lastVisibleSet.Clear(); _lastActive = false; _lastEnabled = false; }
                return;
            }
            _lastEnabled = true;
            // Labels are hidden rather than destroyed, so reactivation can show them again without
            // resampling.
            if (!_renderer.IsActive) { if (_lastActive) { HideAllLabels(); _lastActive = false; } return; }
            bool activated = !_lastActive;
            _lastActive = true;

            // Read visible products directly from game state every frame.
            var visDict = (Dict<ProductProto, int>)_productsVisibilityField.GetValue(_renderer);
            var currentVisible = new HashSet<ProductProto>();
            // A product counts as visible only when its count is above zero, so entries left at 0
            // do not force rebuilds.
            foreach (ProductProto p in visDict.Keys) { if (visDict[p] > 0) currentVisible.Add(p); }
            bool visChanged = !SetsEqual(currentVisible, _lastVisibleSet);

            // ── FULL REBUILD (cache empty / visibility changed) ──
            if (!_cacheBuilt || visChanged) {
                // The new visible set must be stored before RefreshClusters, because shell
                // building and sampling filter by it.
                _lastVisibleSet.Clear();
                foreach (var p in currentVisible) _lastVisibleSet.Add(p);
                // A full rebuild rescans every chunk, so pending dirty chunks are dropped and the
                // debounce restarts.
                lock (_dirtyLock) { _dirtyChunks.Clear(); _hasDirty = false; }
                _dirtyTimer = 0f;
                RefreshClusters(null);  // null = rebuild all
                _cacheBuilt = true;
                ShowVisibleLabels();
                return;
            }

            // ── ACTIVATION (labels exist but IsActive just transitioned) ──
            if (activated) {
                // On activation, pending edits are applied at once instead of waiting for the
                // debounce.
                if (_hasDirty) ConsumeDirty();
                ShowVisibleLabels();
                return;
            }

            // ── NORMAL UPDATE (incremental, 0.5s debounce) ──
            if (!_hasDirty) return;
            // The timer runs from the first frame that sees dirty data and is not restarted by
            // later events. For example, at 60 fps the rescan happens about 30 frames after the
            // first dirty frame, with every edit made in that window batched in.
            _dirtyTimer += Time.deltaTime;
            if (_dirtyTimer < DIRTY_INTERVAL) return;
            _dirtyTimer = 0f;
            ConsumeDirty();
            ShowVisibleLabels();
        }

        /// <summary>
        /// Atomically grab the dirty-chunk set and clear the flag, so
        /// events that fire concurrently are captured by the NEXT
        /// debounce window.
        /// </summary>
        private void ConsumeDirty() {
            // The set is copied and cleared under the lock, so RefreshClusters runs without
            // holding it and edits made during the scan land in a fresh set.
            HashSet<Chunk2i> chunksToScan;
            lock (_dirtyLock) {
                if (_dirtyChunks.Count == 0) {
                    _hasDirty = false;
                    return;
                }
                chunksToScan = new HashSet<Chunk2i>(_dirtyChunks);
                _dirtyChunks.Clear();
                _hasDirty = false;
            }
            RefreshClusters(chunksToScan);  // incremental
        }

        /// <summary>
        /// Billboards each label by copying the camera rotation and applies the user scale. It then
        /// sets the height: tile heights are doubled to match the ×2 world mapping of WorldCenter.
        /// Example: VisBarTopY 10, scale 1, height offset 3 gives 20 + 6 + 6 = 32; with TerrainMaxH
        /// 20 the floor is 42, so the label sits at 42.
        /// </summary>
        void LateUpdate() {
            if (_clusters.Count == 0) return;
            Camera cam = Camera.main;
            if (cam == null) return;

            // Apply BG alpha to shared material every frame (cheap, one assignment)
            if (_bgMaterial != null) {
                Color bc = _bgMaterial.color;
                if (Mathf.Abs(bc.a - TweaksPPManager.ResourceDepthLabelsBgAlpha) > 0.01f) {
                    _bgMaterial.color = new Color(bc.r, bc.g, bc.b, TweaksPPManager.ResourceDepthLabelsBgAlpha);
                }
            }

            float sc = TweaksPPManager.ResourceDepthLabelsScale;
            float hOff = TweaksPPManager.ResourceDepthLabelsHeight;
            for (int i = 0; i < _clusters.Count; i++) {
                var node = _clusters[i];
                var go = node.LabelGo;
                if (go == null) continue;
                go.transform.rotation = cam.transform.rotation;
                go.transform.localScale = new Vector3(sc, sc, sc);
                float y = node.VisBarTopY * 2f + BAR_HEIGHT * sc + hOff * 2f;
                float minY = node.TerrainMaxH * 2f + 2f;
                if (y < minY) y = minY;
                var pos = go.transform.position;
                go.transform.position = new Vector3(pos.x, y, pos.z);
            }
        }

        /// <summary>
        /// Equal when the counts match and every member of a is in b.
        /// </summary>
        private static bool SetsEqual(HashSet<ProductProto> a, HashSet<ProductProto> b) {
            if (a.Count != b.Count) return false;
            foreach (var x in a) if (!b.Contains(x)) return false;
            return true;
        }

        // ──────────────────────────────────────────────────────────────
        //  Cluster cache
        // ──────────────────────────────────────────────────────────────

        private void RefreshClusters(HashSet<Chunk2i> dirty) {
            if (_terrainManager == null) return;

            var freshNodes = BuildShells();

            // Pre-index existing clusters by key for O(1) lookup
            var existingByKey = new Dictionary<string, DepositCluster>(_clusters.Count);
            foreach (var c in _clusters) {
                if (!existingByKey.ContainsKey(c.Key)) existingByKey[c.Key] = c;
            }

            // Cache area bounds (avoid per-tile TerrainArea lookup)
            var area = _terrainManager.TerrainArea;
            // Area bounds are read once here so the per-tile sampling loops do not query
            // TerrainArea.
            _areaStartX = area.Origin.X; _areaStartY = area.Origin.Y;
            _areaEndX = _areaStartX + area.Size.X; _areaEndY = _areaStartY + area.Size.Y;

            // Build new cluster list
            var newClusters = new List<DepositCluster>(freshNodes.Count);
            var reused = new HashSet<DepositCluster>();

            foreach (var fresh in freshNodes) {
                DepositCluster existing;
                existingByKey.TryGetValue(fresh.Key, out existing);

                // The key only pins the product and one corner chunk, so the chunk sets must also
                // match before old data can be reused.
                bool shapeSame = existing != null && ChunkSetsEqual(fresh.Chunks, existing.Chunks);
                bool isDirty = dirty == null || ChunksIntersect(fresh.Chunks, dirty);

                // Perfect match outside a full rebuild: reuse existing data, skip sampling entirely
                if (existing != null && shapeSame && !isDirty) {
                    reused.Add(existing);
                    newClusters.Add(existing);
                    continue;
                }

                // New cluster or dirty cluster: sample from terrain
                if (SampleCluster(fresh)) {
                    newClusters.Add(fresh);
                }
            }

            // Destroy labels that were NOT reused (their cluster might have changed)
            for (int i = 0; i < _clusters.Count; i++) {
                if (!reused.Contains(_clusters[i])) DestroyLabel(_clusters[i]);
            }

            _clusters.Clear();
            _clusters.AddRange(newClusters);
        }

        /// <summary>
        /// For each visible mined product, splits its chunks into 4-connected components by
        /// breadth-first flood fill, one shell per component, with Primary, Chunks and Key set but
        /// no sampled data. The same chunk can appear in shells of different products. Returns an
        /// empty list when the reflected table is unavailable.
        /// </summary>
        private List<DepositCluster> BuildShells() {
            var nodes = new List<DepositCluster>();
            if (_chunksWithProductsField == null) return nodes;
            var chunksPerProduct = (Dict<ProductProto, Set<Chunk2i>>)_chunksWithProductsField.GetValue(_renderer);
            if (chunksPerProduct == null) return nodes;

            var allChunks = new HashSet<Chunk2i>();
            var visited = new HashSet<Chunk2i>();
            var queue = new Queue<Chunk2i>();

            foreach (var proto in chunksPerProduct.Keys) {
                var lp = proto as LooseProductProto;
                // Skips products that are not loose products, not visible at the last rebuild, or
                // not mined from terrain.
                if (lp == null || !_lastVisibleSet.Contains(proto) || !_allTerrainProducts.Contains(lp)) continue;
                Set<Chunk2i> chunks = chunksPerProduct[proto];
                if (chunks == null) continue;

                // The chunks are copied into a HashSet for constant-time Contains during the flood
                // fill. The buffers are reused across products.
                allChunks.Clear();
                foreach (var c in chunks) allChunks.Add(c);
                if (allChunks.Count == 0) continue;

                visited.Clear();
                foreach (var seed in allChunks) {
                    if (visited.Contains(seed)) continue;
                    var cluster = new HashSet<Chunk2i>();
                    queue.Clear();
                    // Chunks are marked visited when enqueued, not when dequeued, so none is
                    // queued twice.
                    queue.Enqueue(seed); visited.Add(seed);
                    while (queue.Count > 0) {
                        var cur = queue.Dequeue();
                        cluster.Add(cur);
                        TryEnqueue(cur.PlusXNeighbor, allChunks, visited, queue);
                        TryEnqueue(cur.MinusXNeighbor, allChunks, visited, queue);
                        TryEnqueue(cur.PlusYNeighbor, allChunks, visited, queue);
                        TryEnqueue(cur.MinusYNeighbor, allChunks, visited, queue);
                    }
                    nodes.Add(new DepositCluster {
                        Primary = lp, Chunks = cluster,
                        Key = MakeKey(lp, cluster)
                    });
                }
            }
            return nodes;
        }

        /// <summary>
        /// Queues a neighbour only if it belongs to the product's chunks and has not been visited.
        /// </summary>
        private static void TryEnqueue(Chunk2i nb, HashSet<Chunk2i> all,
                                        HashSet<Chunk2i> visited, Queue<Chunk2i> queue) {
            if (all.Contains(nb) && !visited.Contains(nb)) {
                visited.Add(nb); queue.Enqueue(nb);
            }
        }

        /// <summary>
        /// Builds the key from the product id and the smallest chunk, ordered by X then Y. Example:
        /// chunks (3,5), (2,7), (2,6) give "&lt;id&gt;|2_6". The key stays the same when a cluster
        /// grows away from that corner, which lets RefreshClusters pair old and new shells.
        /// </summary>
        private static string MakeKey(LooseProductProto lp, HashSet<Chunk2i> chunks) {
            int minX = int.MaxValue, minY = int.MaxValue;
            foreach (var c in chunks) {
                if (c.X < minX || (c.X == minX && c.Y < minY)) { minX = c.X; minY = c.Y; }
            }
            return lp.Id.Value + "|" + minX + "_" + minY;
        }

        /// <summary>
        /// Equal when the counts match and every chunk of a is in b.
        /// </summary>
        private static bool ChunkSetsEqual(HashSet<Chunk2i> a, HashSet<Chunk2i> b) {
            if (a.Count != b.Count) return false;
            foreach (var c in a) if (!b.Contains(c)) return false;
            return true;
        }

        /// <summary>
        /// Loops over the smaller set and probes the larger, returning on the first shared chunk.
        /// </summary>
        private static bool ChunksIntersect(HashSet<Chunk2i> chunks, HashSet<Chunk2i> dirty) {
            if (dirty.Count <= chunks.Count) {
                foreach (var c in dirty) if (chunks.Contains(c)) return true;
            } else {
                foreach (var c in chunks) if (dirty.Contains(c)) return true;
            }
            return false;
        }

        /// <summary>
        /// Sample a cached cluster shell from the terrain. Returns false
        /// if the shell has too few primary tiles or no bars to show.
        /// </summary>
        private bool SampleCluster(DepositCluster c) {
            if (_terrainManager == null) return false;
            var bedrock = _terrainManager.Bedrock;
            // Per product across counted tiles: the highest layer top, the lowest bottom among
            // near-surface occurrences, the smallest overburden, and the number of tiles.
            var secondaryInfo = new Dictionary<LooseProductProto, (int maxH, int maxD, float minThick, int tiles)>();

            // float.MinValue marks a value that no counted tile has set yet.
            float primSumX = 0f, primSumY = 0f, primBarTop = float.MinValue,
                  primVisBarTop = float.MinValue, primTerrainMaxH = float.MinValue;
            int primTiles = 0;

            foreach (var chunk in c.Chunks) {
                Tile2i o = chunk.Tile2i;
                // Chunks on the map edge are clipped so sampling stays inside the terrain area.
                int minX = Mathf.Max(o.X, _areaStartX);
                int minY = Mathf.Max(o.Y, _areaStartY);
                int maxX = Mathf.Min(o.X + CHUNK_SIZE, _areaEndX);
                int maxY = Mathf.Min(o.Y + CHUNK_SIZE, _areaEndY);

                // Sample terrain at fixed grid intervals.
                for (int sy = minY; sy < maxY; sy += SAMPLE_STEP) {
                    for (int sx = minX; sx < maxX; sx += SAMPLE_STEP) {
                        var tile = new Tile2i(sx, sy);
                        if (_terrainManager.IsOcean(tile)) continue;
                        var tileIdx = _terrainManager.GetTileIndex(tile);
                        int hCeil = _terrainManager.GetHeight(tileIdx).Value.ToIntCeiled();
                        // Thickness of the layers already passed on this tile. Layers are treated
                        // as running from the surface downward.
                        ThicknessTilesF occYf = ThicknessTilesF.Zero;
                        // Per product on this tile: summed thickness, top of its first layer,
                        // lowest bottom, and overburden above its first layer. It is only
                        // allocated once a mined product appears.
                        Dictionary<LooseProductProto, (float totalThick, int hMax, int dMax, float minThick)> tileThick = null;

                        foreach (var layer in _terrainManager.EnumerateLayers(tileIdx)) {
                            // Empty layers still add to the overburden so later depths stay
                            // correct.
                            if (layer.IsNone || layer.Thickness.IsNotPositive) {
                                occYf += layer.Thickness; continue;
                            }
                            TerrainMaterialProto mat = _terrainManager.ResolveSlimMaterial(layer.SlimId);
                            // Nothing at or below bedrock is counted.
                            if (mat == bedrock) break;
                            var lp = mat.MinedProduct;
                            // The first material seen for a product supplies its fallback tint.
                            if (lp != null && !s_productFallbackColor.ContainsKey(lp)) {
                                var materialColor = mat.Graphics.Color;
                                s_productFallbackColor[lp] = new Color(materialColor.R, materialColor.G, materialColor.B, 1f);
                            }
                            if (lp != null && _allTerrainProducts.Contains(lp)) {
                                // Example: surface ceiling 30 and overburden 4.6 give top 30 − 4 =
                                // 26. A layer 3.4 thick rounds to 3, so the bottom is 23.
                                int heightCeil = hCeil - occYf.Value.ToIntFloored();
                                int depthFloor = heightCeil - layer.Thickness.Value.ToIntRounded();
                                float thickF = occYf.Value.ToFloat();
                                float thicknessF = layer.Thickness.Value.ToFloat();
                                if (tileThick == null) tileThick = new Dictionary<LooseProductProto, (float, int, int, float)>();
                                // A later layer of the same product adds its thickness and can
                                // lower the bottom, but keeps the first layer's top and
                                // overburden.
                                if (tileThick.TryGetValue(lp, out var prev))
                                    tileThick[lp] = (prev.totalThick + thicknessF, prev.hMax, Mathf.Min(prev.dMax, depthFloor), prev.minThick);
                                else
                                    tileThick[lp] = (thicknessF, heightCeil, depthFloor, thickF);
                            }
                            occYf += layer.Thickness;
                        }
                        if (tileThick == null) continue;
                        // The strict > keeps the first-seen product on equal thickness. If no
                        // product qualifies, primProto stays null and the tile is skipped.
                        LooseProductProto primProto = null; float primThick = -1f;
                        foreach (var kv in tileThick) {
                            if (kv.Value.totalThick < MIN_BAR_THICKNESS) continue;
                            if (!_lastVisibleSet.Contains(kv.Key)) continue;
                            if (kv.Value.totalThick > primThick) { primThick = kv.Value.totalThick; primProto = kv.Key; }
                        }
                        if (primProto != c.Primary) continue;
                        primTiles++;
                        primSumX += sx; primSumY += sy;
                        float thisTileTopH = 0f, thisTileMaxH = float.MinValue;
                        foreach (var kv in tileThick) {
                            if (kv.Value.totalThick < MIN_BAR_THICKNESS) continue;
                            LooseProductProto lp2 = kv.Key;
                            int hM = kv.Value.hMax, dM = kv.Value.dMax;
                            float mt = kv.Value.minThick, tt = kv.Value.totalThick;
                            // Top plus floored overburden gives back roughly the tile's surface
                            // height (26 + 4 = 30 in the example above).
                            float th = hM + Mathf.FloorToInt(mt);
                            if (th > primTerrainMaxH) primTerrainMaxH = th;
                            if (th > thisTileMaxH) thisTileMaxH = th;
                            // Only visible products raise the bar top and stack height. Hidden
                            // products still get recorded in secondaryInfo.
                            if (_lastVisibleSet.Contains(lp2)) {
                                if (hM > primBarTop) primBarTop = hM;
                                thisTileTopH += tt;
                            }
                            if (!secondaryInfo.TryGetValue(lp2, out var ex))
                                ex = (int.MinValue, int.MaxValue, float.MaxValue, 0);
                            if (hM > ex.maxH) ex.maxH = hM;
                            if (mt < ex.minThick) ex.minThick = mt;
                            // Depth is taken only from tiles where the product starts within one
                            // thickness of the surface. If no such tile exists, maxD stays
                            // int.MaxValue and becomes 0 when bars are built.
                            if (mt <= MIN_BAR_THICKNESS && dM < ex.maxD) ex.maxD = dM;
                            ex.tiles++;
                            secondaryInfo[lp2] = ex;
                        }
                        if (thisTileMaxH > float.MinValue) {
                            // The visual top is the surface plus half the visible stack. Example:
                            // surface 30 with 8 thickness of visible products gives 34.
                            float visH = thisTileMaxH + thisTileTopH / 2f;
                            if (visH > primVisBarTop) primVisBarTop = visH;
                        }
                    }
                }
            }

            if (primTiles < MIN_CLUSTER_TILES) return false;
            if (secondaryInfo.Count == 0) return false;

            // Centroid of the counted tiles, doubled into world units. Y is left at 0 because
            // LateUpdate sets the height.
            c.WorldCenter = new Vector3(primSumX / primTiles * 2f, 0f, primSumY / primTiles * 2f);
            c.BarTopY = primBarTop;
            c.VisBarTopY = primVisBarTop > float.MinValue ? primVisBarTop : primBarTop;
            c.TerrainMaxH = primTerrainMaxH;

            // Build bar list
            bool hasPrimaryInfo = secondaryInfo.TryGetValue(c.Primary, out var primaryInfo);
            var barList = new List<MaterialBar>(secondaryInfo.Count);
            foreach (var kv in secondaryInfo) {
                var lp = kv.Key;
                var info = kv.Value;
                int maxH = info.maxH;
                // Depth is capped at 0: a bottom of 23 shows as 0, and −5 stays −5.
                int maxD = Mathf.Min(0, info.maxD);
                // The primary always gets a bar. Another product needs at least 3 tiles, at least
                // a tenth of the primary's tiles, and a top no more than 10 below the primary's.
                // Example: with 50 primary tiles, a secondary needs at least 5.
                if (lp == c.Primary || (info.tiles >= MIN_SECONDARY_TILES && info.tiles * 10 >= primTiles && (!hasPrimaryInfo || info.maxH >= primaryInfo.maxH - 10))) {
                    barList.Add(new MaterialBar { Proto = lp, MaxHeight = maxH, MaxDepth = maxD, Tint = ResolveTint(lp) });
                }
            }

            if (barList.Count == 0) return false;
            // The primary comes first, then bars by MaxHeight + MaxDepth in descending order. For
            // example, 40 + (−5) = 35 comes before 30 + 0 = 30.
            barList.Sort((a, b) => {
                if (a.Proto == c.Primary && b.Proto != c.Primary) return -1;
                if (b.Proto == c.Primary && a.Proto != c.Primary) return 1;
                return (b.MaxHeight + b.MaxDepth).CompareTo(a.MaxHeight + a.MaxDepth);
            });
            c.Bars = barList;
            return true;
        }

        /// <summary>
        /// Uses the product's visualization colour, scaled from 0–255. If its Rec. 601 luminance is
        /// below 0.18, every channel is multiplied to bring it up to 0.18, capped at 1. Example:
        /// grey 0.05 gets a boost of 3.6 and becomes 0.18. Otherwise it falls back to the cached
        /// material colour, then to a fixed red.
        /// </summary>
        private static Color ResolveTint(LooseProductProto lp) {
            var gfx = lp.Graphics;
            if (gfx != null && gfx.ResourcesVizColor.IsNotEmpty) {
                var vizColor = gfx.ResourcesVizColor;
                Color c = new Color(vizColor.R / 255f, vizColor.G / 255f, vizColor.B / 255f, 1f);
                float lum = c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;
                if (lum < 0.18f) {
                    float boost = 0.18f / Mathf.Max(lum, 0.01f);
                    c = new Color(Mathf.Min(c.r * boost, 1f), Mathf.Min(c.g * boost, 1f), Mathf.Min(c.b * boost, 1f), 1f);
                }
                return c;
            }
            Color fb;
            if (s_productFallbackColor.TryGetValue(lp, out fb)) return fb;
            return new Color(0.85f, 0.3f, 0.25f, 1f);
        }

        // ──────────────────────────────────────────────────────────────
        //  Label build / show / destroy
        // ──────────────────────────────────────────────────────────────

        private void ShowVisibleLabels() {
            EnsureMaterials();
            for (int i = 0; i < _clusters.Count; i++) {
                DepositCluster node = _clusters[i];
                if (node.Bars == null || node.Bars.Count == 0) continue;
                if (node.LabelGo == null) { BuildLabelForCluster(node); continue; }
                if (!node.LabelGo.activeSelf) node.LabelGo.SetActive(true);
            }
        }

        private void HideAllLabels() {
            for (int i = 0; i < _clusters.Count; i++) {
                GameObject go = _clusters[i].LabelGo;
                if (go != null && go.activeSelf) go.SetActive(false);
            }
        }

        /// <summary>
        /// Leaves _clusters in place. Callers clear the list themselves.
        /// </summary>
        private void DestroyAllLabels() {
            for (int i = 0; i < _clusters.Count; i++) { DestroyLabel(_clusters[i]); }
        }

        /// <summary>
        /// Lays the bars out on the frame. Example with 3 bars: frame width is 12.3 + 4.6 − 2.7 =
        /// 14.2. The frame is shifted down by 0.5 because the bottom padding is larger than the
        /// top. The root starts at WorldCenter, and LateUpdate then replaces its Y.
        /// </summary>
        private void BuildLabelForCluster(DepositCluster node) {
            int barCount = node.Bars.Count;
            float frameW = barCount * BAR_PITCH + FRAME_PAD_X * 2f - (BAR_PITCH - BAR_WIDTH);
            float frameH = BAR_HEIGHT + FRAME_PAD_TOP + FRAME_PAD_BOT;
            float frameYOff = -(FRAME_PAD_BOT - FRAME_PAD_TOP) / 2f;

            GameObject root = new GameObject("T++_NodeLabel");
            root.transform.position = node.WorldCenter;

            BuildFrame(root.transform, frameW, frameH, frameYOff);

            // Centres the bars with a +0.5 shift. With 3 bars they sit at −3.6, 0.5 and 4.6.
            float startX = -((barCount - 1) * BAR_PITCH) / 2f + 0.5f;
            for (int b = 0; b < barCount; b++) {
                MaterialBar bar = node.Bars[b];
                GameObject barGo = new GameObject("Bar_" + bar.Proto.Id.Value);
                barGo.transform.SetParent(root.transform, false);
                barGo.transform.localPosition = new Vector3(startX + b * BAR_PITCH, 0f, -0.05f);
                BuildBar(barGo.transform, bar);
            }
            node.LabelGo = root;
        }

        /// <summary>
        /// The border is a ring mesh scaled 0.25 larger than the background, so it shows as an
        /// outline. Its 0.04 edge is relative to the unit mesh, so the stroke grows with the frame:
        /// about 0.58 wide for a 14.2 frame.
        /// </summary>
        private void BuildFrame(Transform parent, float w, float h, float yOffset) {
            GameObject borderGo = new GameObject("border");
            borderGo.transform.SetParent(parent, false);
            borderGo.AddComponent<MeshFilter>().mesh = CreateFrameMesh(0.04f);
            var bmr = borderGo.AddComponent<MeshRenderer>();
            bmr.material = _frameMaterial;
            bmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            bmr.receiveShadows = false;
            borderGo.transform.localPosition = new Vector3(0f, yOffset, -0.04f);
            borderGo.transform.localScale = new Vector3(w + 0.25f, h + 0.25f, 1f);

            GameObject bgGo = new GameObject("bg");
            bgGo.transform.SetParent(parent, false);
            bgGo.AddComponent<MeshFilter>().mesh = CreateQuadMesh();
            var bgmr = bgGo.AddComponent<MeshRenderer>();
            bgmr.material = _bgMaterial;
            bgmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            bgmr.receiveShadows = false;
            bgGo.transform.localPosition = new Vector3(0f, yOffset, -0.03f);
            bgGo.transform.localScale = new Vector3(w, h, 1f);
        }

        /// <summary>
        /// Builds a dark track, a gradient fill inset slightly inside it, a white zero line at
        /// −2.5, the height number above, the depth number left of the zero line, and the product
        /// icon below. Each fill gets its own material, which DestroyLabel frees.
        /// </summary>
        private void BuildBar(Transform parent, MaterialBar bar) {
            float zeroY = -2.5f;

            GameObject trackGo = new GameObject("track");
            trackGo.transform.SetParent(parent, false);
            trackGo.AddComponent<MeshFilter>().mesh = CreateQuadMesh();
            var tmr = trackGo.AddComponent<MeshRenderer>();
            tmr.material = _trackMaterial;
            tmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tmr.receiveShadows = false;
            trackGo.transform.localPosition = new Vector3(0f, 0f, 0f);
            trackGo.transform.localScale = new Vector3(BAR_WIDTH, BAR_HEIGHT, 1f);

            GameObject fillGo = new GameObject("fill");
            fillGo.transform.SetParent(parent, false);
            fillGo.AddComponent<MeshFilter>().mesh = CreateQuadMesh();
            var fmr = fillGo.AddComponent<MeshRenderer>();
            fmr.material = CreateFillMaterial(bar.Tint);
            fmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            fmr.receiveShadows = false;
            fillGo.transform.localPosition = new Vector3(0f, 0f, -0.01f);
            fillGo.transform.localScale = new Vector3(BAR_WIDTH - 0.196f, BAR_HEIGHT - 0.18f, 1f);

            GameObject zeroGo = new GameObject("zero");
            zeroGo.transform.SetParent(parent, false);
            zeroGo.AddComponent<MeshFilter>().mesh = CreateQuadMesh();
            var zmr = zeroGo.AddComponent<MeshRenderer>();
            zmr.material = _zeroLineMaterial;
            zmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            zmr.receiveShadows = false;
            zeroGo.transform.localPosition = new Vector3(0f, zeroY, -0.02f);
            zeroGo.transform.localScale = new Vector3(BAR_WIDTH + 0.07f, 0.12f, 1f);

            BuildText(parent, bar.MaxHeight.ToString(), 0f, 3.7f,
                new Color(1f, 1f, 1f), TextAnchor.MiddleCenter);

            string depthStr = bar.MaxDepth.ToString();
            float textX = -0.868f;
            BuildText(parent, depthStr, textX, zeroY, new Color(0.95f, 0.95f, 0.95f), TextAnchor.MiddleRight);

            float iconY = zeroY - 1.8f;
            BuildIcon(parent, bar.Proto, iconY);
        }

        /// <summary>
        /// Reading .material gives this text its own material. It is set to queue 5005 with depth
        /// testing off, so the text draws over terrain and the other label parts. The large font
        /// size and small character size keep the glyphs sharp.
        /// </summary>
        private void BuildText(Transform parent, string text, float x, float y,
                               Color color, TextAnchor anchor) {
            GameObject go = new GameObject("txt");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(x, y, -0.1f);
            var tm = go.AddComponent<TextMesh>();
            tm.text = text;
            tm.fontSize = 80;
            tm.characterSize = 0.18f;
            tm.color = color;
            tm.anchor = anchor;
            tm.alignment = TextAlignment.Center;
            tm.fontStyle = FontStyle.Bold;
            Material mat = go.GetComponent<MeshRenderer>().material;
            mat.renderQueue = 5005;
            mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            mat.SetInt("_ZWrite", 0);
        }

        /// <summary>
        /// Skips the icon when no sprite or texture resolves. Each icon gets its own material,
        /// which DestroyLabel frees.
        /// </summary>
        private void BuildIcon(Transform parent, LooseProductProto proto, float yPos) {
            Sprite icon = ResolveIcon(proto);
            if (icon == null) return;
            Texture2D tex = icon.texture;
            if (tex == null) return;

            GameObject go = new GameObject("icon");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, yPos, -0.08f);
            go.transform.localScale = new Vector3(ICON_SIZE, ICON_SIZE, 1f);
            go.AddComponent<MeshFilter>().mesh = CreateIconQuadMesh(icon);
            var mr = go.AddComponent<MeshRenderer>();
            Material mat = new Material(Shader.Find("Sprites/Default"));
            mat.mainTexture = tex;
            mat.color = Color.white;
            mat.renderQueue = 5006;
            mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            mat.SetInt("_ZWrite", 0);
            mr.material = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        /// <summary>
        /// Maps the unit quad to the sprite's rectangle within its texture. For example, a rect
        /// spanning x 64–128 on a 256-wide texture gives u from 0.25 to 0.5.
        /// </summary>
        private static Mesh CreateIconQuadMesh(Sprite sprite) {
            Mesh m = new Mesh();
            m.vertices = new Vector3[] {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            };
            m.triangles = new int[] { 0, 2, 1, 0, 3, 2 };
            m.normals = new Vector3[] {
                -Vector3.forward, -Vector3.forward, -Vector3.forward, -Vector3.forward
            };
            Rect r = sprite.textureRect;
            Texture2D tex = sprite.texture;
            float pxMinU = r.xMin / tex.width, pxMaxU = r.xMax / tex.width;
            float pxMinV = r.yMin / tex.height, pxMaxV = r.yMax / tex.height;
            m.uv = new Vector2[] {
                new Vector2(pxMinU, pxMinV), new Vector2(pxMaxU, pxMinV),
                new Vector2(pxMaxU, pxMaxV), new Vector2(pxMinU, pxMaxV)
            };
            return m;
        }

        /// <summary>
        /// Caches sprites by icon path. A cached null is fetched again on the next call.
        /// </summary>
        private Sprite ResolveIcon(LooseProductProto proto) {
            if (_assetsDb == null) return null;
            string path = proto.Graphics?.IconPath;
            if (string.IsNullOrEmpty(path)) return null;
            Sprite cached;
            if (s_iconCache.TryGetValue(path, out cached) && cached != null) return cached;
            Sprite sprite = _assetsDb.GetSharedSprite(path);
            s_iconCache[path] = sprite;
            return sprite;
        }

        /// <summary>
        /// The top colour is 25% toward white and the bottom 35% toward black. The gradient texture
        /// is shared through the cache, but each call creates a new material.
        /// </summary>
        private Material CreateFillMaterial(Color tint) {
            Color lit = Color.Lerp(tint, Color.white, 0.25f);
            Color shd = Color.Lerp(tint, Color.black, 0.35f);
            Texture2D gradTex = CreateGradientTexture(lit, shd);
            Material mat = new Material(Shader.Find("Sprites/Default")) {
                mainTexture = gradTex, color = Color.white, renderQueue = 5002
            };
            mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            mat.SetInt("_ZWrite", 0);
            return mat;
        }

        /// <summary>
        /// Builds a 1×32 clamped texture from bottom colour at row 0 through the midpoint to top
        /// colour at row 31, and caches it by a key made from both colours' hashes.
        /// </summary>
        private static Texture2D CreateGradientTexture(Color topColor, Color botColor) {
            int cacheKey = topColor.GetHashCode() ^ botColor.GetHashCode() << 16;
            Texture2D cached;
            if (s_gradientCache.TryGetValue(cacheKey, out cached) && cached != null) return cached;
            int w = 1, h = 32;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            Color midColor = Color.Lerp(botColor, topColor, 0.5f);
            for (int y = 0; y < h; y++) {
                float t = (float)y / (float)(h - 1);
                Color c = (t < 0.5f)
                    ? Color.Lerp(botColor, midColor, t * 2f)
                    : Color.Lerp(midColor, topColor, (t - 0.5f) * 2f);
                tex.SetPixel(0, y, c);
            }
            tex.Apply();
            s_gradientCache[cacheKey] = tex;
            return tex;
        }

        /// <summary>
        /// Clears the reference before destroying anything. Frees per-label materials (fills, text,
        /// icons) but not the shared ones, then every child mesh, then the root. Cached gradient
        /// textures are left for Clear.
        /// </summary>
        private void DestroyLabel(DepositCluster c) {
            GameObject go = c.LabelGo;
            c.LabelGo = null;
            if (go == null) return;
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true)) {
                if (mr != null && mr.material != null
                    && mr.material != _bgMaterial
                    && mr.material != _frameMaterial
                    && mr.material != _trackMaterial
                    && mr.material != _zeroLineMaterial
                    && mr.material != _tickMaterial) {
                    Destroy(mr.material);
                }
            }
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true)) {
                if (mf != null && mf.sharedMesh != null) Destroy(mf.sharedMesh);
            }
            Destroy(go);
        }

        /// <summary>
        /// All shared materials are created together, so a non-null background material means all
        /// of them exist.
        /// </summary>
        private void EnsureMaterials() {
            if (_bgMaterial != null) return;
            _bgMaterial = MakeFlatMat(new Color(0.08f, 0.09f, 0.11f, 0.9f), 5000);
            _frameMaterial = MakeFlatMat(new Color(0.45f, 0.45f, 0.48f, 1f), 4999);
            _trackMaterial = MakeFlatMat(new Color(0.13f, 0.14f, 0.17f, 1f), 5001);
            _zeroLineMaterial = MakeFlatMat(new Color(0.95f, 0.95f, 0.95f, 1f), 5003);
            _tickMaterial = MakeFlatMat(new Color(0.75f, 0.75f, 0.78f, 1f), 5004);
        }

        /// <summary>
        /// With depth testing off and depth writes off, labels draw over terrain, and the queue
        /// value sets their order.
        /// </summary>
        private static Material MakeFlatMat(Color color, int queue) {
            Material m = new Material(Shader.Find("Sprites/Default")) { color = color, renderQueue = queue };
            m.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            m.SetInt("_ZWrite", 0);
            return m;
        }

        /// <summary>
        /// Unit quad centred on the origin, facing −Z, with UVs spanning 0–1.
        /// </summary>
        private static Mesh CreateQuadMesh() {
            Mesh m = new Mesh();
            m.vertices = new Vector3[] {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            };
            m.triangles = new int[] { 0, 2, 1, 0, 3, 2 };
            m.normals = new Vector3[] {
                -Vector3.forward, -Vector3.forward, -Vector3.forward, -Vector3.forward
            };
            m.uv = new Vector2[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            return m;
        }

        /// <summary>
        /// Square ring: an outer square at ±0.5 and an inner one at ±(0.5 − thickness), joined by
        /// eight triangles that form four edge strips.
        /// </summary>
        private static Mesh CreateFrameMesh(float thickness) {
            Mesh m = new Mesh();
            float o = 0.5f, i = o - thickness;
            m.vertices = new Vector3[] {
                new Vector3(-o, -o, 0f), new Vector3(o, -o, 0f),
                new Vector3(o, o, 0f), new Vector3(-o, o, 0f),
                new Vector3(-i, -i, 0f), new Vector3(i, -i, 0f),
                new Vector3(i, i, 0f), new Vector3(-i, i, 0f)
            };
            m.triangles = new int[] {
                0, 4, 1, 1, 4, 5,
                1, 5, 2, 2, 5, 6,
                2, 6, 3, 3, 6, 7,
                3, 7, 0, 0, 7, 4
            };
            m.normals = new Vector3[] {
                -Vector3.forward, -Vector3.forward, -Vector3.forward, -Vector3.forward,
                -Vector3.forward, -Vector3.forward, -Vector3.forward, -Vector3.forward
            };
            return m;
        }

        /// <summary>
        /// Static caches shared by every instance. Init resets them through Clear.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> s_gradientCache = new Dictionary<int, Texture2D>();
        private static readonly Dictionary<string, Sprite> s_iconCache = new Dictionary<string, Sprite>();
        private static readonly Dictionary<LooseProductProto, Color> s_productFallbackColor = new Dictionary<LooseProductProto, Color>();

        /// <summary>
        /// Destroys the cached gradient textures. Cached sprites and colours are only dropped from
        /// the dictionaries.
        /// </summary>
        private static void Clear() {
            foreach (var kv in s_gradientCache) {
                if (kv.Value != null) GameObject.Destroy(kv.Value);
            }
            s_gradientCache.Clear();
            s_iconCache.Clear();
            s_productFallbackColor.Clear();
        }

        /// <summary>
        /// Unsubscribes from height changes, destroys all labels, then frees the shared materials.
        /// </summary>
        void OnDestroy() {
            if (_eventsSubscribed && _terrainManager != null) {
                try { _terrainManager.HeightChanged.RemoveNonSaveable(this, OnHeightChanged); } catch {}
                _eventsSubscribed = false;
            }
            DestroyAllLabels();
            _clusters.Clear();
            if (_bgMaterial != null) Destroy(_bgMaterial);
            if (_frameMaterial != null) Destroy(_frameMaterial);
            if (_trackMaterial != null) Destroy(_trackMaterial);
            if (_zeroLineMaterial != null) Destroy(_zeroLineMaterial);
            if (_tickMaterial != null) Destroy(_tickMaterial);
        }

        /// <summary>
        /// One connected set of chunks for a single product. Heights and depths are in tile units,
        /// and WorldCenter is in world units. BarTopY is the highest top of the visible products,
        /// and LabelGo stays null until a label is built.
        /// </summary>
        private class DepositCluster {
            public LooseProductProto Primary;
            public HashSet<Chunk2i> Chunks;
            public string Key;
            public Vector3 WorldCenter;
            public float BarTopY;
            public float VisBarTopY;
            public float TerrainMaxH;
            public List<MaterialBar> Bars;
            public GameObject LabelGo;
        }

        /// <summary>
        /// One bar on a label: the product, its highest top, its depth capped at 0, and its tint.
        /// </summary>
        private struct MaterialBar {
            public LooseProductProto Proto;
            public int MaxHeight;
            public int MaxDepth;
            public Color Tint;
        }
    }
}
