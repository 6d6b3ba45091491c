/*
 * Persists preload targets to a text file in the current config folder, one
 * "entityId|productId=target" line each. `ReloadForCurrentSave` empties the manager's state before
 * reading, so targets never mix between saves. `Save` rewrites the whole file from
 * `EnumerateReservations`.
 */
using System;
using System.IO;
using System.Text;

namespace TweaksPP;

public static class ShipyardPreloadData
{
    private const string FileName = "shipyard_preload.txt";

    public static void ReloadForCurrentSave()
    {
        ShipyardPreloadManager.ClearReservations();
        Load();
    }

    private static void Load()
    {
        try
        {
            string path = Path.Combine(TweaksPPManager.CurrentConfigDir, FileName);
            // With no file, the reservations stay empty because the caller has already cleared
            // them.
            if (!File.Exists(path)) return;
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // The last '=' separates the target and the first '|' separates the entity id, so
                // "12|Foo=250" gives entity 12, product "Foo" and target 250.
                int eq = line.LastIndexOf('=');
                // Malformed lines are skipped one by one rather than aborting the load: a missing
                // separator, non-numeric parts, a target of zero or less, or an empty product id.
                if (eq <= 0) continue;
                if (!int.TryParse(line.Substring(eq + 1), out int target)) continue;
                if (target <= 0) continue;
                string left = line.Substring(0, eq);
                int bar = left.IndexOf('|');
                if (bar <= 0) continue;
                if (!int.TryParse(left.Substring(0, bar), out int entityId)) continue;
                string productId = left.Substring(bar + 1);
                if (string.IsNullOrEmpty(productId)) continue;
                ShipyardPreloadManager.RestoreReservation(entityId, productId, target);
            }
        }
        catch (Exception)
        {
        }
    }

    public static void Save()
    {
        try
        {
            string folder = TweaksPPManager.CurrentConfigDir;
            // Creating the folder first lets the first save into a new config folder succeed.
            Directory.CreateDirectory(folder);
            var sb = new StringBuilder();
            foreach (var kv in ShipyardPreloadManager.EnumerateReservations())
            {
                // Each key already reads "entityId|productId", which is the format `Load` parses
                // back.
                sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
            }
            File.WriteAllText(Path.Combine(folder, FileName), sb.ToString());
        }
        catch (Exception)
        {
        }
    }

    public static void SaveNow()
    {
        Save();
    }
}
