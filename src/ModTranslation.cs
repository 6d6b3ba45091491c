using System;
using System.Collections.Generic;
using System.IO;

namespace TweaksPP
{
    /// <summary>
    /// The mod's texts are written in English and looked up here. Initialize reads
    /// translation.txt from the mod's folder when the player put one there: one text a line,
    /// "English text" TAB "translated text", with \n for a line break; empty lines and lines
    /// starting with # are skipped. Without that file every text stays English.
    /// </summary>
    public static class ModTranslation
    {
        private static readonly Dictionary<string, string> s_texts = new Dictionary<string, string>();

        public static void Initialize(string modRootDir)
        {
            s_texts.Clear();
            try
            {
                string file = Path.Combine(modRootDir ?? "", "translation.txt");
                if (!File.Exists(file)) return;
                foreach (string line in File.ReadAllLines(file))
                {
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    int tab = line.IndexOf('\t');
                    if (tab <= 0 || tab == line.Length - 1) continue;
                    s_texts[line.Substring(0, tab).Replace("\\n", "\n")] = line.Substring(tab + 1).Replace("\\n", "\n");
                }
            }
            catch (Exception) { }
        }

        public static string Get(string text)
        {
            if (text == null) return "";
            return s_texts.TryGetValue(text, out string translated) ? translated : text;
        }

        /// <summary>Translates the format text, then fills in the arguments; a translation whose
        /// placeholders do not fit falls back to the English format.</summary>
        public static string GetFmt(string format, params object[] args)
        {
            try { return string.Format(Get(format), args); }
            catch (FormatException) { return string.Format(format ?? "", args); }
        }
    }
}
