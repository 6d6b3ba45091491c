// The start: plays the game's mod loader for Tweaks++ in the stand-in host (stubs/), and no more.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Mine;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Input;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Simulation;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using TweaksPP;
using UnityEngine;

/// <summary>The game's side of loading the mod: mod folder, lifecycle calls, then frames and sim steps.</summary>
public sealed class ModHost
{
    public const float FrameSeconds = 1f / 60f;

    public TweaksPPMod Mod { get; private set; } = null!;
    public ProtosDb Protos { get; } = new ProtosDb();
    public DependencyResolver Resolver { get; private set; } = null!;
    public string ModFolder { get; } = AppContext.BaseDirectory;
    public string SettingsFolder { get; }
    private int _frames;

    public ModHost()
    {
        // Settings land under ApplicationData: keep them out of the real user's folder.
        string? config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (string.IsNullOrEmpty(config))
        {
            config = Path.Combine(Path.GetTempPath(), "tweakspp-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        }
        Directory.CreateDirectory(config);
        SettingsFolder = config;
    }

    /// <summary>Loads the mod; <paramref name="earlierMods"/> plays mods that the game initializes before it.</summary>
    public void Load(string saveName, Action<DependencyResolver>? earlierMods = null)
    {
        var manifest = new ModManifest("TweaksPP", ModFolder);
        Mod = new TweaksPPMod(manifest);
        Mod.RegisterPrototypes(new ProtoRegistrator(Protos));

        Protos.Add(new ProductProto("Iron"));
        Protos.Add(new ProductProto("Copper"));
        Protos.Add(new StorageProto("StorageUnit", new Quantity(180), new Quantity(10)));
        Protos.Add(new MineTowerProto("MineTower",
            new MineTowerProto.MineArea(new RelTile2i(-20, -20), new RelTile2i(40, 40), new RelTile1i(60))));
        var builder = new DependencyResolverBuilder();
        builder.RegisterInstance(Protos);
        Mod.RegisterDependencies(builder, Protos, gameWasLoaded: true);
        Resolver = builder.BuildResolver();
        Resolver.Resolve<Mafi.Core.SaveGame.SaveManager>().SetGameName(saveName);

        Mod.EarlyInit(Resolver);
        earlierMods?.Invoke(Resolver);
        Mod.Initialize(Resolver, gameWasLoaded: true);
    }

    /// <summary>Runs frames at 60 fps and one sim step every sixth frame (10 steps a second).</summary>
    public void Run(float seconds)
    {
        var sim = Resolver.Resolve<SimLoopEvents>();
        var input = Resolver.Resolve<InputScheduler>();
        for (int i = 0; i < (int)Math.Round(seconds / FrameSeconds); i++)
        {
            HostLoop.RunFrame(FrameSeconds);
            if (++_frames % 6 == 0)
            {
                input.ProcessPendingCommands();
                sim.RunOneStep();
            }
        }
    }

    /// <summary>Whether the "O" button sits in the HUD's calendar controls.</summary>
    public bool ToolbarButtonInPlace()
    {
        var calendar = (UiComponent)typeof(HudController)
            .GetField("m_calendarControls", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(Resolver.Resolve<HudController>())!;
        return Find(calendar);
        static bool Find(UiComponent c) => c is ButtonIconGlow || c.AllChildren.Any(Find);
    }

    public static int Main()
    {
        var host = new ModHost();
        host.Load("Example save");
        host.Run(4f);
        Console.WriteLine($"Loaded {host.Mod.Name} version {host.Mod.Version} from {host.ModFolder}");
        Console.WriteLine($"Host methods patched by Harmony: {HarmonyLib.Harmony.GetAllPatchedMethods().Count()}");
        Console.WriteLine($"Settings folder: {host.SettingsFolder}");
        Console.WriteLine($"Toolbar button in place: {host.ToolbarButtonInPlace()}");
        return 0;
    }
}
