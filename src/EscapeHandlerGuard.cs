using System;
using HarmonyLib;
using Mafi;

namespace TweaksPP
{
    /// <summary>Suppresses the "Clearing esc handlers out of order" error
    /// logged through Mafi.Log.Error(string); every other message is logged
    /// unchanged.</summary>
    internal static class EscapeHandlerGuard
    {
        public static void Apply(Harmony harmony)
        {
            try
            {
                var m = typeof(Mafi.Log).GetMethod("Error",
                    System.Reflection.BindingFlags.Public
                  | System.Reflection.BindingFlags.Static,
                    null, new System.Type[] { typeof(string) }, null);
                if (m != null)
                    harmony.Patch(m, prefix: new HarmonyMethod(typeof(EscapeHandlerGuard),
                        nameof(ErrorPrefix)));
            }
            catch (Exception) { }
        }

        // skip only the esc-handler ordering message; everything else
        // logs unchanged
        private static bool ErrorPrefix(string message) =>
            message == null
          || message.IndexOf("Clearing esc handlers out of order",
                StringComparison.Ordinal) < 0;
    }
}
