// Stand-in for the host game (not the game's code): the mod interface the game calls (Mafi.Core.Mods).
using System;
using System.IO;
using Mafi.Collections;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Mods
{
    /// <summary>A mod's settings object.</summary>
    public partial interface IConfig { }

    /// <summary>What the game knows of a mod's folder.</summary>
    public partial class ModManifest
    {
        public string Id { get; }
        public string RootDirectoryPath { get; }
        public ModManifest(string id, string rootDirectoryPath) { Id = id; RootDirectoryPath = rootDirectoryPath; } // host-only
    }

    /// <summary>The mod's config.json in its folder.</summary>
    public partial class ModJsonConfig
    {
        public IMod Mod { get; }
        public string FilePath { get; }
        public ModJsonConfig(IMod mod)
        {
            Mod = mod;
            FilePath = Path.Combine(mod.Manifest.RootDirectoryPath, "config.json");
            try
            {
                if (!File.Exists(FilePath))
                    File.WriteAllText(FilePath, "{\n  \"name\": \"" + mod.Name + "\",\n  \"version\": " + mod.Version + "\n}\n");
            }
            catch (IOException e) { Log.Warning("Failed to write " + FilePath + ": " + e.Message); }
        }
    }

    /// <summary>Given to a mod to add its protos.</summary>
    public partial class ProtoRegistrator
    {
        public ProtosDb PrototypesDb { get; }
        public ProtoRegistrator(ProtosDb protosDb) { PrototypesDb = protosDb; } // host-only
    }

    /// <summary>Implemented by every mod; the game calls it in this order.</summary>
    public partial interface IMod
    {
        string Name { get; }
        int Version { get; }
        bool IsUiOnly { get; }
        Option<IConfig> ModConfig { get; }
        ModManifest Manifest { get; }
        ModJsonConfig JsonConfig { get; }
        void RegisterPrototypes(ProtoRegistrator registrator);
        void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded);
        void EarlyInit(DependencyResolver resolver);
        void Initialize(DependencyResolver resolver, bool gameWasLoaded);
        void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object?> savedValues);
    }
}
