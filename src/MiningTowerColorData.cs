/*
 * Keeps a map from tower id to colour index in memory and mirrors it to a text file of id=index
 * lines in the current config folder. ReloadForCurrentSave rebuilds the map from the file.
 * SetIndex changes one entry and rewrites the whole file at once. Readers get 0 or false for
 * towers with no entry. Only positive indices are kept, so zero or less means no colour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TweaksPP
{
    // Per-save mining tower color indices, keyed by tower id and stored in the
    // current config folder.
    public static class MiningTowerColorData
    {
        private const string FileName = "mining_tower_colors.txt";
        private static readonly Dictionary<int, int> s_colors = new Dictionary<int, int>();

        public static void ReloadForCurrentSave()
        {
            // Clearing first keeps entries from a previously loaded save out of the map, since
            // Load only adds or overwrites.
            s_colors.Clear();
            Load();
        }

        private static void Load()
        {
            // A read error stops loading silently, keeping the lines already read.
            try
            {
                string dir = TweaksPPManager.CurrentConfigDir;
                string path = Path.Combine(dir, FileName);
                if (!File.Exists(path)) return;
                // Lines are skipped when they have no '=', start with '=', have a non-integer
                // side, or have an index of zero or less. For "12=3", tower 12 gets index 3, and a
                // later line for the same id overwrites an earlier one.
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    int id, idx;
                    if (!int.TryParse(line.Substring(0, eq), out id)) continue;
                    if (!int.TryParse(line.Substring(eq + 1), out idx)) continue;
                    if (idx <= 0) continue;
                    s_colors[id] = idx;
                }
            }
            catch (Exception) { }
        }

        public static void Save()
        {
            try
            {
                string dir = TweaksPPManager.CurrentConfigDir;
                Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                foreach (var kv in s_colors)
                    sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
                // The file is fully rewritten from the map on every save, one newline-terminated
                // line per entry.
                File.WriteAllText(Path.Combine(dir, FileName), sb.ToString());
            }
            catch (Exception) { }
        }

        public static void SaveNow()
        {
            Save();
        }

        public static int GetIndex(int towerId)
        {
            int idx;
            return s_colors.TryGetValue(towerId, out idx) ? idx : 0;
        }

        public static bool TryGetIndex(int towerId, out int idx)
        {
            return s_colors.TryGetValue(towerId, out idx);
        }

        public static void SetIndex(int towerId, int idx)
        {
            // An index of zero or less removes the tower's entry, which matches GetIndex's default
            // of 0.
            if (idx <= 0) s_colors.Remove(towerId);
            else s_colors[towerId] = idx;
            Save();
        }
    }
}
