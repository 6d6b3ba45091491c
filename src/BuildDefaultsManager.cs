using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Mafi.Core;
using Mafi.Core.Buildings.Mine;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;

namespace TweaksPP
{
    /// Build-time defaults for newly placed unit, loose and fluid storages,
    /// warehouses and miners, stored in their own file (build_defaults.txt)
    /// under the Tweaks++ config dir.
    ///
    /// The settings are a static store read by the Harmony patches; they are
    /// written to disk whenever the player changes them and loaded back by
    /// Load.
    ///
    /// __Storages__: postfixes on DefaultLogisticsModeManager apply the
    /// enabled rule of the storage's kind (block import / block export) right
    /// after the game assigns its default.
    ///
    /// __Miners__: a postfix on the MineTower constructor replaces the tower's
    /// dumpable and notify product sets with the picked products, but only
    /// when the player has picked any.
    public static class BuildDefaultsManager
    {
        public const int UNIT = 0;
        public const int LOOSE = 1;
        public const int FLUID = 2;
        public const int WAREHOUSE = 3;

        public const int RULE_COUNT = 4;

        public class StorageRule
        {
            public bool Enabled;
            public bool BlockImport;
            public bool BlockExport;
        }

        private static readonly StorageRule[] s_rules = BuildRules();
        private static ProtosDb s_protosDb;

        /// Product ids new miners get as dumpable / notify products.
        /// An empty list leaves the game's own defaults untouched.
        /// Loaded from / rewritten to the build_defaults.txt file, like the
        /// storage rules.
        private static readonly List<string> s_dumpIds    = new List<string>();
        private static readonly List<string> s_notifyIds  = new List<string>();

        public static StorageRule Rule(int index)
        {
            if (index < 0 || index >= RULE_COUNT) return null;
            return s_rules[index];
        }

        public static void SetProtosDb(ProtosDb protosDb) { s_protosDb = protosDb; }

        /// All loose products that can be on terrain.
        public static List<ProductProto> DumpableOptions()
        {
            var list = new List<ProductProto>();
            if (s_protosDb == null) return list;
            foreach (var p in s_protosDb.All<Mafi.Core.Products.LooseProductProto>())
            {
                if (p.CanBeOnTerrain)
                    list.Add(p);
            }
            return list;
        }

        /// Resolve loose product ids to proto objects.
        public static List<ProductProto> Resolve(IEnumerable<string> ids)
        {
            var result = new List<ProductProto>();
            if (s_protosDb == null) return result;
            foreach (string id in ids)
            {
                foreach (var p in s_protosDb.All<Mafi.Core.Products.LooseProductProto>())
                {
                    if (p.Id.Value == id)
                    {
                        result.Add(p);
                        break;
                    }
                }
            }
            return result;
        }

        public static IReadOnlyList<string> DumpIds   => s_dumpIds;
        public static IReadOnlyList<string> NotifyIds => s_notifyIds;
        public static bool HasDumpOverride   => s_dumpIds.Count   > 0;
        public static bool HasNotifyOverride => s_notifyIds.Count > 0;

        public static void AddDumpProduct(ProductProto p)
        {
            if (p == null) return;
            string id = p.Id.Value;
            if (!s_dumpIds.Contains(id)) s_dumpIds.Add(id);
            Save();
        }

        public static void RemoveDumpProduct(ProductProto p)
        {
            if (p == null) return;
            s_dumpIds.Remove(p.Id.Value);
            Save();
        }

        public static void AddNotifyProduct(ProductProto p)
        {
            if (p == null) return;
            string id = p.Id.Value;
            if (!s_notifyIds.Contains(id)) s_notifyIds.Add(id);
            Save();
        }

        public static void RemoveNotifyProduct(ProductProto p)
        {
            if (p == null) return;
            s_notifyIds.Remove(p.Id.Value);
            Save();
        }

        /// Sets one storage rule and writes the file right away.
        public static void SetRule(int index, bool enabled,
                                   bool blockImport, bool blockExport)
        {
            StorageRule rule = Rule(index);
            if (rule == null) return;
            rule.Enabled = enabled;
            rule.BlockImport = blockImport;
            rule.BlockExport = blockExport;
            Save();
        }

        private static StorageRule[] BuildRules()
        {
            var rules = new StorageRule[RULE_COUNT];
            for (int i = 0; i < RULE_COUNT; ++i)
                rules[i] = new StorageRule();
            return rules;
        }

        private static string SettingsFile
        {
            get { return Path.Combine(TweaksPPManager.CurrentConfigDir, "build_defaults.txt"); }
        }

        /// Write the current rules to the config folder.
        public static void Save()
        {
            try
            {
                string dir = TweaksPPManager.CurrentConfigDir;
                if (string.IsNullOrEmpty(dir)) return;
                Directory.CreateDirectory(dir);

                var lines = new List<string>();
                for (int i = 0; i < RULE_COUNT; ++i)
                {
                    var rule = s_rules[i];
                    lines.Add("rule" + i + "=" + (rule.Enabled      ? 1 : 0) + ","
                                            + (rule.BlockImport  ? 1 : 0) + ","
                                            + (rule.BlockExport  ? 1 : 0));
                }
                lines.Add("dump=" + string.Join(",", s_dumpIds.ToArray()));
                lines.Add("notify=" + string.Join(",", s_notifyIds.ToArray()));
                File.WriteAllLines(SettingsFile, lines.ToArray());
            }
            catch (Exception) { }
        }

        /// Read the rules from the config folder; missing values stay off.
        public static void Load()
        {
            try
            {
                for (int i = 0; i < RULE_COUNT; ++i)
                {
                    s_rules[i].Enabled = false;
                    s_rules[i].BlockImport = false;
                    s_rules[i].BlockExport = false;
                }
                s_dumpIds.Clear();
                s_notifyIds.Clear();

                string file = SettingsFile;
                if (!File.Exists(file)) return;
                foreach (string raw in File.ReadAllLines(file))
                {
                    string line = raw == null ? string.Empty : raw.Trim();
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key   = line.Substring(0, eq);
                    string value = line.Substring(eq + 1);
                    if (key == "dump" || key == "notify")
                    {
                        var target = key == "dump" ? s_dumpIds : s_notifyIds;
                        foreach (var rawId in value.Split(','))
                        {
                            string id = rawId.Trim();
                            if (id.Length > 0 && !target.Contains(id))
                                target.Add(id);
                        }
                        continue;
                    }
                    if (!key.StartsWith("rule")) continue;
                    int index;
                    if (!int.TryParse(key.Substring(4), out index)) continue;
                    if (index < 0 || index >= RULE_COUNT) continue;
                    string[] parts = value.Split(',');
                    if (parts.Length >= 1) s_rules[index].Enabled     = parts[0].Trim() == "1";
                    if (parts.Length >= 2) s_rules[index].BlockImport = parts[1].Trim() == "1";
                    if (parts.Length >= 3) s_rules[index].BlockExport = parts[2].Trim() == "1";
                }
            }
            catch (Exception) { }
        }

        /// Harmony postfixes on DefaultLogisticsModeManager.SetDefault and
        /// SetDefaultIfNotSetInConfig that apply the stored rule right after
        /// the game hands a storage its default, plus a postfix on the
        /// MineTower constructor.
        public static void Apply(Harmony harmony)
        {
            try
            {
                MethodInfo setDefault = typeof(DefaultLogisticsModeManager).GetMethod(
                    "SetDefault", BindingFlags.Public | BindingFlags.Instance);
                if (setDefault != null)
                    harmony.Patch(setDefault,
                        postfix: new HarmonyMethod(typeof(BuildDefaultsManager),
                                                   nameof(SetDefaultPostfix)));

                MethodInfo setDefaultInConfig = typeof(DefaultLogisticsModeManager)
                    .GetMethod("SetDefaultIfNotSetInConfig",
                               BindingFlags.Public | BindingFlags.Instance);
                if (setDefaultInConfig != null)
                    harmony.Patch(setDefaultInConfig,
                        postfix: new HarmonyMethod(typeof(BuildDefaultsManager),
                                                   nameof(SetDefaultInConfigPostfix)));

                // Miners: patch the widest MineTower constructor.
                ConstructorInfo ctor = FindMineTowerCtor();
                if (ctor != null)
                    harmony.Patch(ctor,
                        postfix: new HarmonyMethod(typeof(BuildDefaultsManager),
                                                   nameof(MineTowerCtorPostfix)));
            }
            catch (Exception) { }
        }

        /// The MineTower constructor with the most parameters, or null when
        /// there is none.
        private static ConstructorInfo FindMineTowerCtor()
        {
            ConstructorInfo best = null;
            foreach (var ctor in typeof(MineTower).GetConstructors(
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (best == null || ctor.GetParameters().Length > best.GetParameters().Length)
                    best = ctor;
            }
            return best;
        }

        public static void SetDefaultPostfix(object entity)
        {
            ApplyStorageDefault(entity as IEntityWithSimpleLogisticsControl,
                                importFree: true, exportFree: true);
        }

        public static void SetDefaultInConfigPostfix(object entity,
            EntityConfigData configData)
        {
            // Only touch a side the config doesn't already set.
            bool importFree = true;
            bool exportFree = true;
            try
            {
                importFree = configData.LogisticsInputMode == null;
                exportFree = configData.LogisticsOutputMode == null;
            }
            catch (Exception) { }

            ApplyStorageDefault(entity as IEntityWithSimpleLogisticsControl,
                                importFree, exportFree);
        }

        private static void ApplyStorageDefault(IEntityWithSimpleLogisticsControl storage,
                                                bool importFree, bool exportFree)
        {
            try
            {
                if (storage == null) return;
                int kind = Classify(storage);
                if (kind < 0) return;               // unit/fluid/loose/warehouse filter
                StorageRule rule = s_rules[kind];
                if (!rule.Enabled) return;
                if (importFree) storage.SetLogisticsInputDisabled(rule.BlockImport);
                if (exportFree) storage.SetLogisticsOutputDisabled(rule.BlockExport);
            }
            catch (Exception) { }
        }

        private static int Classify(IEntityWithSimpleLogisticsControl storage)
        {
            var baseStorage = storage as StorageBase;
            if (baseStorage == null) return -1;
            var proto = baseStorage.Prototype;
            if (proto == null) return -1;
            // Warehouses get their own rule, checked before the storage kinds.
            if (s_warehouseIds.Contains(proto.Id.Value)) return WAREHOUSE;
            if (proto is UnitStorageProto)   return UNIT;
            if (proto is LooseStorageProto)  return LOOSE;
            if (proto is FluidStorageProto)  return FLUID;
            return -1;
        }

        /// Prototype ids of the warehouses that use the WAREHOUSE rule.
        private static readonly HashSet<string> s_warehouseIds =
            new HashSet<string>
            {
                "WarehouseV2",
                "WarehouseFluidV1",
                "WarehouseLooseV1"
            };

        /// Harmony postfix that replaces a new tower's dumpable and notify
        /// product sets with the picked products.
        public static void MineTowerCtorPostfix(MineTower __instance)
        {
            try
            {
                if (__instance == null) return;
                // Nothing picked -> leave the game's defaults untouched.
                if (!HasDumpOverride && !HasNotifyOverride) return;
                if (HasDumpOverride)   OverrideSet(__instance, "m_dumpableProducts",
                                                   s_dumpIds);
                if (HasNotifyOverride) OverrideSet(__instance, "m_productsToNotifyIfCannotGetRidOf",
                                                   s_notifyIds);
            }
            catch (Exception) { }
        }

        private static void OverrideSet(MineTower tower, string fieldName,
                                        List<string> wantedIds)
        {
            FieldInfo field = AccessTools.Field(typeof(MineTower), fieldName);
            if (field == null) return;
            object set = field.GetValue(tower);
            if (set == null) return;

            Type setType = set.GetType();
            MethodInfo clear = setType.GetMethod("Clear", BindingFlags.Instance | BindingFlags.Public);
            MethodInfo add   = setType.GetMethod("Add", BindingFlags.Instance | BindingFlags.Public,
                                                 null, new Type[] { typeof(ProductProto) }, null);
            if (clear == null || add == null) return;

            List<ProductProto> products = Resolve(wantedIds);
            if (products.Count == 0) return;          // ids not in the db
            clear.Invoke(set, null);
            foreach (var p in products)
                add.Invoke(set, new object[] { p });
        }
    }
}
