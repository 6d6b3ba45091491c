using System;
using System.Reflection;
using UnityEngine;

namespace TweaksPP
{
    // Applies render-affecting toggles to the registered camera controller.
    internal static class TweaksPPRenderState
    {
        private const string FEATURE_CLIP = "Tweaks++ ground clip override";

        private static object _camCtrl;
        private static FieldInfo _skipClipField;

        // Camera controller whose m_skipTerrainClipCheckOverride field holds
        // the ground clip override.
        public static void RegisterCameraController(object camCtrl)
        {
            if (camCtrl == null) return;
            try
            {
                _camCtrl = camCtrl;
                _skipClipField = camCtrl.GetType().GetField(
                    "m_skipTerrainClipCheckOverride",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            }
            catch (Exception)
            {
            }
        }

        public static void Apply()
        {
            if (_camCtrl == null
                || _skipClipField == null)
            {
                return;
            }
            try
            {
                _skipClipField.SetValue(_camCtrl, TweaksPPManager.GroundClippingEnabled);
            }
            catch (Exception)
            {
            }
        }
    }
}
