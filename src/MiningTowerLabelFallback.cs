using System;
using System.Collections.Generic;
using System.IO;
using Mafi;
using Mafi.Core.Buildings.Mine;
using Mafi.Core.Terrain;
using Mafi.Unity.UiToolkit;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace TweaksPP {
    /// <summary>
    /// Fallback path for Mining Tower Area Labels.
    ///
    /// Uses a pool of world-space textured quad GameObjects, one per mining tower, rebuilt every
    /// LateUpdate using the main camera's transform for billboarding.
    /// </summary>
    public class MiningTowerLabelFallback : MonoBehaviour {
        /// <summary>True when the fallback bootstrap succeeded and is ticking.</summary>
        public static bool IsActive { get; private set; }

        static MineTowersManager s_mineTowersMgr;
        static TerrainManager s_terrainMgr;

        static float s_aspect = 1.96f;

        /// <summary>Resolve deps and create the fallback GameObject.</summary>
        public static void Boot(DependencyResolver resolver, UiRoot uiRoot) {
            try {
                s_mineTowersMgr = resolver.Resolve<MineTowersManager>();
                s_terrainMgr    = resolver.Resolve<TerrainManager>();

                if (!LoadTexture()) {
                    return;
                }

                var go = new GameObject("TweaksPP.MTLFallback");
                go.AddComponent<MiningTowerLabelFallback>();
                DontDestroyOnLoad(go);
                IsActive = true;
            } catch (System.Exception) {
                // Swallow — fallback path is best-effort.
            }
        }

        /// <summary>
        /// Mod src dir, set via SetModPath (so we find mininglabel.png).
        /// </summary>
        static string s_modPath;

        public static void SetModPath(string path) {
            s_modPath = path;
        }

        /// <summary>
        /// Lazily load the label PNG off disk and build a shared material. Done on Boot so we don't
        /// hit the disk / do GPU uploads every frame once towers appear. Returns false if the PNG
        /// can't be found, in which case labels just won't show.
        /// </summary>
        static bool LoadTexture() {
            if (s_labelMat != null) {
                return true;
            }

            if (string.IsNullOrEmpty(s_modPath)) {
                return false;
            }

            try {
                string png = Path.Combine(s_modPath, "mininglabel.png");
                if (!File.Exists(png)) {
                    return false;
                }

                s_labelTex = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(s_labelTex, File.ReadAllBytes(png))) {
                    return false;
                }
                s_labelTex.wrapMode = TextureWrapMode.Clamp;
                DontDestroyOnLoad(s_labelTex);

                if (s_labelTex.height > 0) {
                    s_aspect = (float)s_labelTex.width / s_labelTex.height;
                }

                // Sprites/Default is Unity's unlit textured shader — suitable for
                // alpha-channeled UI icons in 3D.
                s_labelMat = new Material(Shader.Find("Sprites/Default"));
                s_labelMat.mainTexture = s_labelTex;
                s_labelMat.color = Color.white;
                // Render last + no depth test, so the label never gets occluded by the tower it
                // belongs to.
                s_labelMat.renderQueue = 5005;
                s_labelMat.SetInt("_ZTest", (int)CompareFunction.Always);
                s_labelMat.SetInt("_ZWrite", 0);
                DontDestroyOnLoad(s_labelMat);

                s_quadMesh = CreateQuadMesh();
                return true;
            } catch (Exception) {
                return false;
            }
        }

        // Reusable per-frame state.
        static readonly Dictionary<int, GameObject> s_labels = new Dictionary<int, GameObject>();
        static readonly HashSet<int> s_seenThisFrame = new HashSet<int>();
        static readonly List<int> s_toRemove = new List<int>();

        // Texture + material + mesh shared across all label GameObjects.
        static Texture2D s_labelTex;
        static Material s_labelMat;
        static Mesh s_quadMesh;

        // World height of the label quad.
        const float BASE_WORLD_HEIGHT = 5f;

        void LateUpdate() {
            try {
                if (!IsActive) {
                    return;
                }

                if (!TweaksPPManager.MiningTowerLabelsEnabled) {
                    HideAll();
                    return;
                }

                Camera camera = Camera.main;
                if (camera == null) {
                    return;
                }

                float scale = Mathf.Max(0.01f, TweaksPPManager.MiningTowerLabelsScale);
                float areaHeight = TweaksPPManager.MiningTowerLabelsAreaHeight;

                s_seenThisFrame.Clear();

                var towers = s_mineTowersMgr.Towers;
                int count = towers.Count;
                for (int t = 0; t < count; t++) {
                    MineTower tower = towers[t];
                    int entityId = tower.Id.Value;
                    s_seenThisFrame.Add(entityId);

                    // Anchor above the terrain at the bounding-box center of the tower's area.
                    Mafi.Tile2i center = tower.Area.BoundingBoxCenter;
                    HeightTilesF ground = s_terrainMgr.GetHeightOrJustAboveOceanSurface(center);
                    Vector3 anchor = new Vector3(
                        center.X * 2f,
                        ground.Value.ToFloat() * 2f + 4f + areaHeight * 0.1f,
                        center.Y * 2f);

                    GameObject label;
                    if (!s_labels.TryGetValue(entityId, out label) || label == null) {
                        label = CreateLabel();
                        s_labels[entityId] = label;
                    }

                    label.SetActive(true);
                    label.transform.position = anchor;
                    // Face the main camera plane.
                    label.transform.rotation = camera.transform.rotation;
                    label.transform.localScale = new Vector3(scale, scale, scale);
                }

                // Tear down labels for towers that are gone (deleted, deconstructed, etc.)
                s_toRemove.Clear();
                foreach (KeyValuePair<int, GameObject> pair in s_labels) {
                    if (!s_seenThisFrame.Contains(pair.Key)) {
                        s_toRemove.Add(pair.Key);
                    }
                }
                foreach (int id in s_toRemove) {
                    GameObject go;
                    if (s_labels.TryGetValue(id, out go) && go != null) {
                        Destroy(go);
                    }
                    s_labels.Remove(id);
                }
            } catch (Exception) {
                // Never throw from per-frame callback.
            }
        }

        /// <summary>Build one label hierarchy: parent holds rotation + scale, child holds the quad mesh.</summary>
        static GameObject CreateLabel() {
            var parent = new GameObject("TweaksPP.MTLabel");
            var child = new GameObject("img");
            child.transform.SetParent(parent.transform, false);

            // Scale child to the image's native aspect so the quad isn't squashed.
            child.transform.localScale = new Vector3(BASE_WORLD_HEIGHT * s_aspect, BASE_WORLD_HEIGHT, 1f);

            MeshFilter filter = child.AddComponent<MeshFilter>();
            filter.mesh = s_quadMesh;

            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.material = s_labelMat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            return parent;
        }

        /// <summary>
        /// 1×1 unit quad centered at origin, normal = -forward (the child GameObject applies aspect
        /// scale; the quad itself stays unit-size so we can scale freely without rebuilding the mesh).
        /// </summary>
        static Mesh CreateQuadMesh() {
            var mesh = new Mesh();
            mesh.vertices = new[] {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3( 0.5f, -0.5f, 0f),
                new Vector3( 0.5f,  0.5f, 0f),
                new Vector3(-0.5f,  0.5f, 0f),
            };
            // Two triangles.
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            mesh.normals = new[] {
                -Vector3.forward, -Vector3.forward, -Vector3.forward, -Vector3.forward,
            };
            mesh.uv = new[] {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(1f, 1f),
                new Vector2(0f, 1f),
            };
            return mesh;
        }

        static void HideAll() {
            foreach (GameObject go in s_labels.Values) {
                if (go != null) {
                    go.SetActive(false);
                }
            }
        }
    }
}
