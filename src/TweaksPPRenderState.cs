/*
 * Writes the manager's ground clipping toggle into a camera controller's
 * m_skipTerrainClipCheckOverride field by reflection. RegisterCameraController caches the
 * controller and the field, and Apply does nothing until both are cached.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace TweaksPP
{
    // Applies render-affecting toggles to the registered camera controller.
    internal static class TweaksPPRenderState
    {
        private const string FEATURE_CLIP = "Tweaks++ ground clip override";

        private static object s_camCtrl;
        private static FieldInfo s_skipClipField;

        // Camera controller whose m_skipTerrainClipCheckOverride field holds
        // the ground clip override.
        public static void RegisterCameraController(object camCtrl)
        {
            if (camCtrl == null) return;
            try
            {
                s_camCtrl = camCtrl;
                // GetField returns null when the field is absent, which makes Apply a no-op,
                // though the controller is still kept.
                s_skipClipField = camCtrl.GetType().GetField(
                    "m_skipTerrainClipCheckOverride",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            }
            catch (Exception)
            {
            }
        }

        public static void Apply()
        {
            if (s_camCtrl == null
                || s_skipClipField == null)
            {
                return;
            }
            try
            {
                // Exceptions from SetValue are caught and ignored.
                s_skipClipField.SetValue(s_camCtrl, TweaksPPManager.GroundClippingEnabled);
            }
            catch (Exception)
            {
            }
        }
    }
}
