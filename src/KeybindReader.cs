/*
 * Registers this mod's hotkeys with a keybinding API found by reflection, then answers each frame
 * whether a bound key combination was pressed or is held. Refresh runs once, lazily from the first
 * query, claiming keybind ownership and, when that succeeds, adding a window toggle entry; it also
 * caches the GetCombo and GetComboSecondary methods. Queries fetch the user's primary combo,
 * falling back to the caller's default, and the secondary, falling back to "None". Each combo
 * string is parsed into key codes and checked against Unity's Input state. Without the API, only
 * the defaults work.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TweaksPP
{
    internal static class KeybindReader
    {
        private const string MOD_ID = "tweaks-plus-plus";
        private const string DISPLAY = "Tweaks++";
        private const string SEP = "~|~";

        /// <summary>
        /// Each row holds an id, a display name, a kind, a default combo, a fifth field passed
        /// through unchanged, and a description; Refresh sends only the name and description
        /// through ModTranslation before registering.
        /// </summary>
        private static readonly string[][] Descriptors = new string[][]
        {
            new string[6] { "Tweaks_HudDragModifier", "Move HUD elements", "Modifier", "LeftControl", "Left-drag", "Hold this modifier and drag a HUD element to reposition it." },
            new string[6] { "Tweaks_ToggleDesignationsVisual", "Toggle designation visuals", "Discrete", "LeftControl + LeftShift + D", "", "Show or hide the dig and forestry designation tiles. Does not change any designations." },
        };

        /// <summary>
        /// These stay null when the API type or method is absent, which makes ComboFor return the
        /// caller's default and SecondaryFor return "None".
        /// </summary>
        private static System.Reflection.MethodInfo s_getCombo;
        private static System.Reflection.MethodInfo s_getComboSecondary;
        private static bool s_initialized;
        private static bool s_isOverlordOwner;

        /// <summary>
        /// Reading this forces Refresh first, so the ownership claim has been made before the flag
        /// is returned.
        /// </summary>
        public static bool IsOverlordOwner
        {
            get
            {
                if (!s_initialized) Refresh();
                return s_isOverlordOwner;
            }
        }

        public static void Refresh()
        {
            // The flag is set before any work, so Refresh runs at most once, even when the lookup
            // below throws or finds nothing.
            if (s_initialized) return;
            s_initialized = true;

            s_isOverlordOwner = CyleRio.Overlord.OverlordHub.ClaimKeybindOwner(MOD_ID);

            // Any failure during lookup or registration is swallowed, keeping whatever methods
            // were cached before it.
            try
            {
                Type api = null;
                // Every loaded assembly is scanned for the API type by name, and the first match
                // wins.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    api = asm.GetType("KeybindFramework.KeybindFrameworkApi");
                    if (api != null) break;
                }
                if (api == null) return;

                s_getCombo = api.GetMethod("GetCombo", new Type[] { typeof(string), typeof(string) });
                s_getComboSecondary = api.GetMethod("GetComboSecondary", new Type[] { typeof(string), typeof(string) });
                var registerRaw = api.GetMethod("RegisterRaw", new Type[] { typeof(string), typeof(string), typeof(string[]) });
                // Without RegisterRaw nothing is registered, but the combo lookups cached above
                // can still be used.
                if (registerRaw == null) return;

                // Each entry is eight fields joined with SEP; the first row becomes
                // Tweaks_HudDragModifier~|~Move HUD
                // elements~|~Modifier~|~LeftControl~|~Left-drag~|~~|~~|~ followed by the
                // description, with name and description translated.
                var entries = new List<string>();
                for (int i = 0; i < Descriptors.Length; i++)
                {
                    var d = Descriptors[i];
                    entries.Add(string.Join(SEP, new string[] {
                        d[0],
                        ModTranslation.Get(d[1]),
                        d[2],
                        d[3],
                        d[4],
                        "",
                        "",
                        ModTranslation.Get(d[5]),
                    }));
                }
                // The window toggle entry is added only when ClaimKeybindOwner returned true for
                // this mod id.
                if (s_isOverlordOwner)
                {
                    entries.Add(string.Join(SEP, new string[] {
                        "Overlord_ToggleWindow",
                        ModTranslation.Get("Toggle the Overlord window"),
                        "Discrete",
                        "LeftAlt + W",
                        "",
                        "",
                        "",
                        ModTranslation.Get("Open or close the Bradelin++ Overlord window.")
                    }));
                }
                if (entries.Count == 0) return;

                registerRaw.Invoke(null, new object[] { MOD_ID, DISPLAY, entries.ToArray() });
            }
            catch { }
        }

        /// <summary>
        /// Returns the user's primary combo for id, or def when the API is missing, throws, or
        /// gives null or an empty string.
        /// </summary>
        private static string ComboFor(string id, string def)
        {
            try
            {
                if (s_getCombo != null)
                {
                    var combo = s_getCombo.Invoke(null, new object[] { MOD_ID, id }) as string;
                    if (!string.IsNullOrEmpty(combo)) return combo;
                }
            }
            catch { }
            return def;
        }

        /// <summary>
        /// Unity's KeyCode values from RightShift to AltGr form one run holding the shift, control,
        /// alt, command and Windows keys; any of them in a combo is treated as a modifier rather
        /// than the main key.
        /// </summary>
        private static bool IsModifier(KeyCode k)
        {
            return k >= KeyCode.RightShift && k <= KeyCode.AltGr;
        }

        /// <summary>
        /// A failing AltGr query counts as not held.
        /// </summary>
        private static bool AltGrDown()
        {
            try { return Input.GetKey(KeyCode.AltGr); } catch { return false; }
        }

        /// <summary>
        /// AltGr counts as right Alt only while LeftAlt is up.
        /// </summary>
        private static bool RightAltDown()
        {
            if (Input.GetKey(KeyCode.RightAlt)) return true;
            return AltGrDown() && !Input.GetKey(KeyCode.LeftAlt);
        }

        /// <summary>
        /// When LeftControl and right Alt are down together, the control check passes whatever was
        /// required, since AltGr can be reported as LeftControl plus RightAlt; otherwise
        /// LeftControl must be down exactly when required.
        /// </summary>
        private static bool LeftCtrlMatches(bool required)
        {
            bool leftCtrl = Input.GetKey(KeyCode.LeftControl);
            if (leftCtrl && RightAltDown()) return true;
            return required == leftCtrl;
        }

        /// <summary>
        /// AltGr and RightAlt are interchangeable here, as both resolve through RightAltDown.
        /// </summary>
        private static bool HeldKey(KeyCode k)
        {
            if (k == KeyCode.AltGr || k == KeyCode.RightAlt)
                return RightAltDown();
            return Input.GetKey(k);
        }

        /// <summary>
        /// The six side-specific modifiers must be held exactly as listed, so a combo without Shift
        /// fails while Shift is down. Other keys in the modifier range only need to be held. For
        /// LeftControl + LeftShift, holding both passes, but also holding RightShift fails.
        /// </summary>
        private static bool ModifiersExact(List<KeyCode> mods)
        {
            bool ctrl = false, rctrl = false, shift = false, rshift = false, alt = false, ralt = false;
            for (int i = 0; i < mods.Count; i++)
            {
                switch (mods[i])
                {
                    case KeyCode.AltGr: ralt = true; break;
                    case KeyCode.LeftControl: ctrl = true; break;
                    case KeyCode.RightControl: rctrl = true; break;
                    case KeyCode.LeftShift: shift = true; break;
                    case KeyCode.RightShift: rshift = true; break;
                    case KeyCode.LeftAlt: alt = true; break;
                    case KeyCode.RightAlt: ralt = true; break;
                    default: if (!HeldKey(mods[i])) return false; break;
                }
            }
            return LeftCtrlMatches(ctrl)
                && rctrl == Input.GetKey(KeyCode.RightControl)
                && shift == Input.GetKey(KeyCode.LeftShift)
                && rshift == Input.GetKey(KeyCode.RightShift)
                && alt == Input.GetKey(KeyCode.LeftAlt)
                && ralt == RightAltDown();
        }

        /// <summary>
        /// Returns "None" when no secondary exists or the lookup fails; ComboDown treats that as
        /// never pressed.
        /// </summary>
        private static string SecondaryFor(string id)
        {
            try
            {
                if (s_getComboSecondary != null)
                {
                    var v = s_getComboSecondary.Invoke(null, new object[] { MOD_ID, id }) as string;
                    if (!string.IsNullOrEmpty(v)) return v;
                }
            }
            catch { }
            return "None";
        }

        /// <summary>
        /// Fires only on the frame the main key goes down while the modifiers match exactly.
        /// LeftControl + LeftShift + D gives modifiers LeftControl and LeftShift with main key D.
        /// Unparsable parts are skipped, and the last non-modifier becomes the main key. A combo
        /// made only of modifiers has no main key and never fires.
        /// </summary>
        private static bool ComboDown(string combo)
        {
            if (string.IsNullOrWhiteSpace(combo) || combo.Trim() == "None") return false;
            KeyCode main = KeyCode.None;
            var mods = new List<KeyCode>();
            var parts = combo.Split('+');
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i].Trim();
                if (part.Length == 0 || part == "None") continue;
                KeyCode k;
                if (!Enum.TryParse(part, out k)) continue;
                if (IsModifier(k)) mods.Add(k);
                else main = k;
            }
            if (main == KeyCode.None) return false;
            if (!ModifiersExact(mods)) return false;
            return Input.GetKeyDown(main);
        }

        /// <summary>
        /// Unlike ComboDown, an empty or "None" combo counts as held, and a string with no parsable
        /// key does too. Every parsable key must simply be down, and other modifiers being down
        /// does not matter.
        /// </summary>
        private static bool ComboHeld(string combo)
        {
            if (string.IsNullOrWhiteSpace(combo)) return true;
            combo = combo.Trim();
            if (combo == "None") return true;
            var parts = combo.Split('+');
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i].Trim();
                if (part.Length == 0) continue;
                KeyCode k;
                if (!Enum.TryParse(part, out k)) continue;
                if (!HeldKey(k)) return false;
            }
            return true;
        }

        public static bool IsComboDown(string id, KeyCode defaultKey)
        {
            // Queries are suppressed in the frame stored under this key and the one after: with a
            // stored 100, frames 100 and 101 return false, and frame 102 is checked normally.
            var cap = AppDomain.CurrentDomain.GetData("CyleRio_KeybindCapturingFrame");
            if (cap is int capturingFrame && Time.frameCount - capturingFrame <= 1) return false;
            if (!s_initialized) Refresh();
            // The enum name of defaultKey is the fallback combo, and ComboDown parses it back into
            // the same key.
            if (ComboDown(ComboFor(id, defaultKey.ToString()))) return true;
            return ComboDown(SecondaryFor(id));
        }

        public static bool IsComboDown(string id, string defaultCombo)
        {
            var cap = AppDomain.CurrentDomain.GetData("CyleRio_KeybindCapturingFrame");
            if (cap is int capturingFrame && Time.frameCount - capturingFrame <= 1) return false;
            if (!s_initialized) Refresh();
            if (ComboDown(ComboFor(id, defaultCombo))) return true;
            return ComboDown(SecondaryFor(id));
        }

        public static bool HeldCombo(string id, string defaultCombo)
        {
            var cap = AppDomain.CurrentDomain.GetData("CyleRio_KeybindCapturingFrame");
            if (cap is int capturingFrame && Time.frameCount - capturingFrame <= 1) return false;
            if (!s_initialized) Refresh();
            if (ComboHeld(ComboFor(id, defaultCombo))) return true;
            var sec = SecondaryFor(id);
            // The secondary is tried only when it is set, because ComboHeld treats "None" as held
            // and would make every check true.
            return sec.Trim() != "None" && ComboHeld(sec);
        }
    }
}
