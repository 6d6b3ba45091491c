// Stand-in for the host game (not the game's code): the orbital camera model and the camera controller.
using System.Runtime.CompilerServices;
using Mafi;
using UnityEngine;

namespace Mafi.Unity.Camera
{
    public enum CameraMode { Default, Photo, Cinematic }

    /// <summary>An orbit around a pivot on the ground: pivot distance (zoom) and pivot height.</summary>
    public partial class OrbitalCameraModel
    {
        public static readonly HeightTilesF DEFAULT_MIN_GROUND_CLEARANCE = new HeightTilesF(2);

        private RelTile1f m_minPivotDistance = new RelTile1f(16);
        private RelTile1f m_maxPivotDistance = new RelTile1f(400);
        private RelTile1f m_pivotDistance = new RelTile1f(100);
        private HeightTilesF m_terrainHeightAtPivot = HeightTilesF.Zero;

        public CameraMode Mode { get; private set; }
        public RelTile1f PivotDistance => m_pivotDistance;
        public RelTile1f MinPivotDistance => m_minPivotDistance;
        public RelTile1f MaxPivotDistance => m_maxPivotDistance;
        public HeightTilesF PivotHeight { get; private set; }

        /// <summary>Edge panning: set by the host's keyboard and mouse state.</summary>
        public Vector2 PanInput { get; set; } // host-only
        public Vector2 PivotPosition { get; private set; }

        public void SetMode(CameraMode mode)
        {
            Mode = mode;
            setPivotDistance(m_pivotDistance);
        }

        /// <summary>Zooms by a number of tiles; the distance stays within the min/max limits.</summary>
        public void Zoom(float deltaTiles)
        {
            setPivotDistance(new RelTile1f(m_pivotDistance.Value.ToFloat() + deltaTiles));
        }

        public void SetTerrainHeightAtPivot(HeightTilesF height) => m_terrainHeightAtPivot = height; // host-only

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HeightTilesF GetMinGroundClearance() => DEFAULT_MIN_GROUND_CLEARANCE;

        /// <summary>One camera update: pan, then the pivot height follows the terrain.</summary>
        public void Update(float deltaTime) // host-only
        {
            processKeyboardAndEdgePan(deltaTime);
            PivotHeight = computePivotHeight();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private HeightTilesF computePivotHeight()
        {
            return new HeightTilesF(m_terrainHeightAtPivot.Value + GetMinGroundClearance().Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool processKeyboardAndEdgePan(float deltaTime)
        {
            if (PanInput == Vector2.zero) return false;
            PivotPosition = PivotPosition + PanInput * (deltaTime * m_pivotDistance.Value.ToFloat());
            return true;
        }

        private void setPivotDistance(RelTile1f distance)
        {
            if (distance < m_minPivotDistance) distance = m_minPivotDistance;
            if (distance > m_maxPivotDistance) distance = m_maxPivotDistance;
            m_pivotDistance = distance;
        }
    }

    /// <summary>Moves the engine camera from the model; keeps the camera above the terrain unless told not to.</summary>
    public partial class CameraController
    {
        private readonly OrbitalCameraModel m_model;
        private bool m_skipTerrainClipCheckOverride;

        public CameraController(OrbitalCameraModel model) { m_model = model; }

        public OrbitalCameraModel Model => m_model;
        public bool IsTerrainClipCheckSkipped => m_skipTerrainClipCheckOverride;

        /// <summary>The camera height after the terrain clip check (when not skipped).</summary>
        public float ClampCameraHeight(float cameraHeight, float terrainHeight)
        {
            if (m_skipTerrainClipCheckOverride) return cameraHeight;
            float min = terrainHeight + m_model.GetMinGroundClearance().ToFloat();
            return cameraHeight < min ? min : cameraHeight;
        }
    }
}
