/*
 * Hooks the game's fog, sky and rain controllers with Harmony prefixes that rewrite the value
 * being set, based on the manager's fog, cloud and rain toggles. Apply installs the patches, and a
 * missing type or method skips only the patches that depend on it. RegisterWeatherController
 * caches a live weather controller and its reflected members. RefreshNow uses them to push the
 * current weather values through the patched setters again, so the toggles reach the present
 * weather state. Every prefix returns true, so the game's own method still runs, with the changed
 * argument.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Unity.Weather;
using UnityEngine;

namespace TweaksPP
{
    // Weather rendering toggles: fog, clouds and rain.
    internal static class TweaksPPWeather
    {
        private const string FEATURE_FOG    = "Tweaks++ fog disable / reduce";
        private const string FEATURE_CLOUDS = "Tweaks++ disable clouds";
        private const string FEATURE_RAIN   = "Tweaks++ disable rain";

        // Stored weather controller instance; reused to re-apply state on demand.
        private static object s_weatherCtrl;
        /// <summary>
        /// Handles cached by RegisterWeatherController; any may stay null when its name is not
        /// found, and every user checks before use.
        /// </summary>
        private static FieldInfo s_fogControllerField;
        private static FieldInfo s_skyboxControllerField;
        private static FieldInfo s_currentWeatherField;
        private static FieldInfo s_weatherManagerField;
        private static MethodInfo s_setFogIntensity;
        private static MethodInfo s_setFogColor;
        private static MethodInfo s_setCloudsEnabled;
        private static MethodInfo s_setRainIntensity;

        /// <summary>
        /// Installs up to five prefixes across three controller types. If an exception reaches the
        /// outer catch, it stops any patches not yet installed, while the earlier ones stay in
        /// place.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            try
            {
                // Intercept SetFogIntensity / SetFogDensity on FogController
                // and scale or zero the value passed in.
                Type fogCtrlType = TweaksReflection.GetTypeOrWarn(
                    "Mafi.Unity.Weather.FogController, Mafi.Unity", FEATURE_FOG);
                if (fogCtrlType != null)
                {
                    MethodInfo setFogIntensity = TweaksReflection.GetMethodOrWarn(
                        fogCtrlType,
                        "SetFogIntensity",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                        FEATURE_FOG,
                        new Type[] { typeof(float) });
                    if (setFogIntensity != null)
                    {
                        // Harmony binds prefix arguments by name, so each prefix parameter
                        // (percent, density, intensity, cloudIntensity, rainIntensity) must match
                        // the patched method's own parameter name; ref lets the prefix replace the
                        // value the original receives.
                        harmony.Patch(setFogIntensity,
                            prefix: new HarmonyMethod(typeof(TweaksPPWeather), nameof(SetFogIntensity_Prefix)));
                    }
                    MethodInfo setFogDensity = TweaksReflection.GetMethodOrWarn(
                        fogCtrlType,
                        "SetFogDensity",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                        FEATURE_FOG,
                        new Type[] { typeof(float) });
                    if (setFogDensity != null)
                    {
                        harmony.Patch(setFogDensity,
                            prefix: new HarmonyMethod(typeof(TweaksPPWeather), nameof(SetFogDensity_Prefix)));
                    }
                }

                // Clouds: intercept SkyboxController.SetCloudIntensity and
                // UpdateSkyColor.
                Type skyboxCtrlType = TweaksReflection.GetTypeOrWarn(
                    "Mafi.Unity.Weather.SkyboxController, Mafi.Unity", FEATURE_CLOUDS);
                if (skyboxCtrlType != null)
                {
                    MethodInfo setCloudIntensity = TweaksReflection.GetMethodOrWarn(
                        skyboxCtrlType,
                        "SetCloudIntensity",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                        FEATURE_CLOUDS,
                        new Type[] { typeof(float) });
                    if (setCloudIntensity != null)
                    {
                        harmony.Patch(setCloudIntensity,
                            prefix: new HarmonyMethod(typeof(TweaksPPWeather), nameof(SetCloudIntensity_Prefix)));
                    }
                    // The parameter-type array selects the UpdateSkyColor(Color, float) overload;
                    // only its float cloud intensity is rewritten.
                    MethodInfo updateSkyColor = TweaksReflection.GetMethodOrWarn(
                        skyboxCtrlType,
                        "UpdateSkyColor",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                        FEATURE_CLOUDS,
                        new Type[] { typeof(Color), typeof(float) });
                    if (updateSkyColor != null)
                    {
                        harmony.Patch(updateSkyColor,
                            prefix: new HarmonyMethod(typeof(TweaksPPWeather), nameof(UpdateSkyColor_Prefix)));
                    }
                }

                // Rain: prefix on WeatherController.setRainIntensity clears it to zero.
                Type weatherCtrlType = TweaksReflection.GetTypeOrWarn(
                    "Mafi.Unity.Weather.WeatherController, Mafi.Unity", FEATURE_RAIN);
                if (weatherCtrlType != null)
                {
                    MethodInfo setRainIntensity = TweaksReflection.GetMethodOrWarn(
                        weatherCtrlType,
                        "setRainIntensity",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                        FEATURE_RAIN,
                        new Type[] { typeof(float) });
                    if (setRainIntensity != null)
                    {
                        // Calls to setRainIntensity by reflection from RefreshNow also pass
                        // through this prefix.
                        harmony.Patch(setRainIntensity,
                            prefix: new HarmonyMethod(typeof(TweaksPPWeather), nameof(SetRainIntensity_Prefix)));
                    }
                }
            }
            catch (Exception)
            {
                // Weather toggles are optional; we don't want missing types to break the mod.
            }
        }

        // --- Instance reference capture + late-apply helpers -----------------

        public static void RegisterWeatherController(object weatherCtrl)
        {
            // A null controller is ignored and leaves any earlier registration in place; otherwise
            // the new controller replaces the old one before the lookups run.
            if (weatherCtrl == null) return;
            s_weatherCtrl = weatherCtrl;
            try
            {
                Type t = weatherCtrl.GetType();
                // These four fields are looked up as non-public only, while the method lookups
                // also accept public members.
                s_fogControllerField     = t.GetField("m_fogController",     BindingFlags.NonPublic | BindingFlags.Instance);
                s_skyboxControllerField  = t.GetField("m_skyboxController",  BindingFlags.NonPublic | BindingFlags.Instance);
                s_currentWeatherField    = t.GetField("m_currentWeather",    BindingFlags.NonPublic | BindingFlags.Instance);
                s_weatherManagerField    = t.GetField("m_weatherManager",    BindingFlags.NonPublic | BindingFlags.Instance);
                // setRainIntensity and SetCloudsEnabled are invoked on the weather controller
                // itself, unlike the fog methods cached below.
                s_setRainIntensity        = t.GetMethod("setRainIntensity",   BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(float) }, null);
                s_setCloudsEnabled        = t.GetMethod("SetCloudsEnabled",   BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(bool) }, null);

                // Cache inner-controller methods so the re-apply path can
                // invoke them without walking Type each time.
                object fogCtrl = s_fogControllerField?.GetValue(weatherCtrl);
                if (fogCtrl != null)
                {
                    // Fog methods come from the runtime type of the fog controller held at
                    // registration; if m_fogController is null then, they stay null and RefreshNow
                    // skips the fog steps.
                    s_setFogIntensity = fogCtrl.GetType().GetMethod("SetFogIntensity",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(float) }, null);
                    s_setFogColor     = fogCtrl.GetType().GetMethod("SetFogColor",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(Color) }, null);
                }
            }
            catch (Exception)
            {
            }
        }

        // Re-push the weather controller's current state through the
        // inner controllers using the cached refs. The prefixes apply the
        // toggle overrides at set-time.
        public static void RefreshNow()
        {
            // Does nothing until RegisterWeatherController has run with a non-null controller. Any
            // exception ends the refresh where it occurs, so a failure in a fog step also skips
            // clouds and rain.
            if (s_weatherCtrl == null) return;
            try
            {
                // Re-apply the current weather's fog values — the prefixes
                // will override the actual values.
                object currentWeather = s_currentWeatherField?.GetValue(s_weatherCtrl);
                if (currentWeather != null)
                {
                    // The current weather's Graphics object supplies FogIntensity and FogColor,
                    // and a missing field skips its step.
                    FieldInfo graphicsField = currentWeather.GetType().GetField("Graphics",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    object graphics = graphicsField?.GetValue(currentWeather);
                    if (graphics != null)
                    {
                        FieldInfo fogIntensityField = graphics.GetType().GetField("FogIntensity",
                            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                        FieldInfo fogColorField = graphics.GetType().GetField("FogColor",
                            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

                        object fogCtrl = s_fogControllerField?.GetValue(s_weatherCtrl);
                        if (fogCtrl != null && fogIntensityField != null && s_setFogIntensity != null)
                        {
                            // The unbox cast requires FogIntensity to be stored as a float. With
                            // only reduced fog on, a stored 0.6 is passed here and reaches the fog
                            // controller as 0.3 through the prefix.
                            float fogIntensity = (float)fogIntensityField.GetValue(graphics);
                            s_setFogIntensity.Invoke(fogCtrl, new object[] { fogIntensity });
                        }
                        if (fogCtrl != null && fogColorField != null && s_setFogColor != null)
                        {
                            object fogColor = fogColorField.GetValue(graphics);
                            // FogColor is not passed directly: its AsColor method converts it to a
                            // Unity Color, and without that method the color step is skipped.
                            MethodInfo asColor = fogColor.GetType().GetMethod("AsColor",
                                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                            if (asColor != null)
                            {
                                Color c = (Color)asColor.Invoke(fogColor, null);
                                s_setFogColor.Invoke(fogCtrl, new object[] { c });
                            }
                        }
                    }
                }

                // Clouds: enable or disable the clouds according to the toggle.
                s_setCloudsEnabled?.Invoke(s_weatherCtrl, new object[] { !TweaksPPManager.DisableCloudsEnabled });

                // Rain: push current or zero rain intensity.
                if (s_setRainIntensity != null)
                {
                    // With rain disabled, 0 is pushed directly. Otherwise the weather manager's
                    // current rain value is sent again, so rain comes back after the toggle is
                    // turned off; if that value cannot be read, nothing is pushed.
                    if (TweaksPPManager.DisableRainEnabled)
                    {
                        s_setRainIntensity.Invoke(s_weatherCtrl, new object[] { 0f });
                    }
                    else
                    {
                        float rain;
                        if (TryGetCurrentRainIntensity(out rain))
                        {
                            s_setRainIntensity.Invoke(s_weatherCtrl, new object[] { rain });
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore failures in late weather refresh.
            }
        }

        // --- Weather patch prefixes -------------------------------------------

        public static bool SetFogIntensity_Prefix(ref float percent)
        {
            // Disable takes precedence over reduce. Reduce halves the incoming value, so 0.8
            // becomes 0.4, and with neither toggle on the value passes unchanged.
            if (TweaksPPManager.DisableFogEnabled)
            {
                percent = 0f;
            }
            else if (TweaksPPManager.ReduceFogEnabled)
            {
                percent = percent * 0.5f;
            }
            return true;
        }

        /// <summary>
        /// Same rule as the fog intensity prefix, applied to SetFogDensity's density.
        /// </summary>
        public static bool SetFogDensity_Prefix(ref float density)
        {
            if (TweaksPPManager.DisableFogEnabled)
            {
                density = 0f;
            }
            else if (TweaksPPManager.ReduceFogEnabled)
            {
                density = density * 0.5f;
            }
            return true;
        }

        /// <summary>
        /// Zeroes the cloud intensity whenever clouds are disabled; clouds have no reduced mode.
        /// </summary>
        public static bool SetCloudIntensity_Prefix(ref float intensity)
        {
            if (TweaksPPManager.DisableCloudsEnabled)
            {
                intensity = 0f;
            }
            return true;
        }

        /// <summary>
        /// color is taken by value and never changed; only cloudIntensity is zeroed, and only when
        /// clouds are disabled.
        /// </summary>
        public static bool UpdateSkyColor_Prefix(Color color, ref float cloudIntensity)
        {
            if (TweaksPPManager.DisableCloudsEnabled)
            {
                cloudIntensity = 0f;
            }
            return true;
        }

        /// <summary>
        /// Rain has only an off toggle: the value is either zeroed or passed through unchanged.
        /// </summary>
        public static bool SetRainIntensity_Prefix(ref float rainIntensity)
        {
            if (TweaksPPManager.DisableRainEnabled)
            {
                rainIntensity = 0f;
            }
            return true;
        }

        /// <summary>
        /// Follows m_weatherManager, then its RainIntensity property, then that value's ToFloat
        /// method. Any missing link or any exception returns false with rain left at 0, and the
        /// caller then pushes nothing.
        /// </summary>
        private static bool TryGetCurrentRainIntensity(out float rain)
        {
            rain = 0f;
            try
            {
                object weatherManager = s_weatherManagerField?.GetValue(s_weatherCtrl);
                if (weatherManager == null) return false;
                PropertyInfo rainProp = weatherManager.GetType().GetProperty("RainIntensity",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (rainProp == null) return false;
                object rainPercent = rainProp.GetValue(weatherManager);
                if (rainPercent == null) return false;
                MethodInfo toFloat = rainPercent.GetType().GetMethod("ToFloat",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (toFloat == null) return false;
                // The cast requires ToFloat to return a float; otherwise the InvalidCastException
                // is caught and false is returned.
                rain = (float)toFloat.Invoke(rainPercent, null);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
