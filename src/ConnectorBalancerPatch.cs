/*
 * Attaches postfixes to the buffer recompute methods of Zipper, MiniZipper and Lift, each in its
 * own try block so that one failure does not stop the others. Apply stores each type's m_delay
 * field in a static field, and the matching postfix passes it to ScaleDelay, which rewrites the
 * delay after the game has computed it. The enabled flag is read on every recompute, so toggling
 * the setting only changes delays that are recomputed afterwards.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core.Factory.Lifts;
using Mafi.Core.Factory.Zippers;
using Mafi.Core.Game;

namespace TweaksPP
{
    /// Shortens the delay of zippers, mini-zippers and lifts by
    /// SPEED_FACTOR. Harmony postfixes on each entity's recompute method
    /// divide the freshly computed m_delay (never below one tick) while the
    /// throughput tweak is enabled.
    public static class ConnectorBalancerPatch
    {
        /// <summary>
        /// Worked value: a delay of 10 ticks becomes 10 / 1.45 = 6.90, which rounds to 7.
        /// </summary>
        public const float SPEED_FACTOR = 1.45f;

        /// <summary>
        /// These stay null when m_delay is not found, and ScaleDelay then leaves the delay alone.
        /// </summary>
        private static FieldInfo s_zipperDelayField;
        private static FieldInfo s_miniZipperDelayField;
        private static FieldInfo s_liftDelayField;

        public static void Apply(Harmony harmony)
        {
            // Public and non-public instance members are both searched.
            BindingFlags flags = BindingFlags.Instance
                               | BindingFlags.NonPublic
                               | BindingFlags.Public;

            // ---- Zipper --------------------------------------------------
            try
            {
                // The field is stored even when the method below is missing; in that case no
                // postfix ever reads it.
                s_zipperDelayField = typeof(Zipper).GetField("m_delay", flags);
                MethodInfo zipperRecompute =
                    typeof(Zipper).GetMethod("recomputeBufferSizeAndThresholds", flags);
                if (zipperRecompute != null)
                {
                    harmony.Patch(zipperRecompute,
                        postfix: new HarmonyMethod(typeof(ConnectorBalancerPatch),
                                                   nameof(ZipperRecomputePostfix)));
                }
            }
            catch (Exception) { }

            // ---- MiniZipper ----------------------------------------------
            try
            {
                s_miniZipperDelayField = typeof(MiniZipper).GetField("m_delay", flags);
                MethodInfo miniRecompute =
                    typeof(MiniZipper).GetMethod("recomputeBufferSizeAndThresholds", flags);
                if (miniRecompute != null)
                {
                    harmony.Patch(miniRecompute,
                        postfix: new HarmonyMethod(typeof(ConnectorBalancerPatch),
                                                   nameof(MiniZipperRecomputePostfix)));
                }
            }
            catch (Exception) { }

            // ---- Lift ----------------------------------------------------
            try
            {
                s_liftDelayField = typeof(Lift).GetField("m_delay", flags);
                MethodInfo liftRecompute =
                    typeof(Lift).GetMethod("recomputeBufferSizeAndDelay", flags);
                if (liftRecompute != null)
                {
                    harmony.Patch(liftRecompute,
                        postfix: new HarmonyMethod(typeof(ConnectorBalancerPatch),
                                                   nameof(LiftRecomputePostfix)));
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Harmony passes the entity whose recompute just ran as __instance.
        /// </summary>
        public static void ZipperRecomputePostfix(Zipper __instance)
        {
            ScaleDelay(__instance, s_zipperDelayField);
        }

        public static void MiniZipperRecomputePostfix(MiniZipper __instance)
        {
            ScaleDelay(__instance, s_miniZipperDelayField);
        }

        public static void LiftRecomputePostfix(Lift __instance)
        {
            ScaleDelay(__instance, s_liftDelayField);
        }

        private static void ScaleDelay(object instance, FieldInfo delayField)
        {
            // Delays computed while the setting is off keep the game's value until the next
            // recompute.
            if (!TweaksPPManager.DoubleStorageThroughputEnabled)
                return;
            if (delayField == null)
                return;

            try
            {
                // Unboxes to Duration; a field of any other type throws, and the catch drops the
                // change.
                Duration current = (Duration)delayField.GetValue(instance);
                // Math.Round rounds to even by default. For example, 2 ticks gives 1.38 and rounds
                // to 1, and 1 tick gives 0.69 and rounds to 1. Math.Max lifts any result of 0,
                // including a delay of 0, up to 1.
                int scaled = Math.Max(1,
                    (int)Math.Round(current.Ticks / SPEED_FACTOR));
                // Because this is a postfix, it overwrites the value the original method has just
                // written.
                delayField.SetValue(instance, new Duration(scaled));
            }
            catch (Exception) { }
        }
    }
}
