using System;
using System.Reflection;
using Mafi.Unity.UiToolkit.Library;

namespace TweaksPP
{
    /// <summary>Lets the player drag a window by its header, through the window's own MakeMovable
    /// (reached by reflection, as it is not public in every game version).</summary>
    public static class WindowHelper
    {
        private static MethodInfo s_makeMovable;

        public static void MakeDraggable(Window window)
        {
            try
            {
                if (s_makeMovable == null)
                {
                    s_makeMovable = typeof(Window).GetMethod("MakeMovable",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                }
                if (window != null && s_makeMovable != null) { s_makeMovable.Invoke(window, null); }
            }
            catch (Exception)
            {
            }
        }
    }
}
