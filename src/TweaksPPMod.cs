/*
 * Mod entry point. RegisterPrototypes installs every Harmony patch once per process, guarded by a
 * static flag. RegisterDependencies registers TweaksPPManager, keeps the proto database for later
 * and rewrites each mine tower's area. Initialize resolves game services and hands them to the
 * manager and the patch classes, with each optional step wrapped so that one failure leaves the
 * others running. It also runs the steam/exhaust proto patch, which needs the database stored by
 * RegisterDependencies, so that call must come first. TweaksPPParticles captures particle
 * controllers from constructor postfixes and drives smoke emission and dust distances from the
 * manager's settings. Dispose unpatches by the same Harmony id and clears the flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Buildings.Mine;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Unity.Entities;
using Mafi.Unity.Mine;
using UnityEngine;

namespace TweaksPP;

/// <summary>
/// Tweaks++ mod entry point: applies all Harmony patches at prototype registration
/// and wires the runtime services the individual tweaks depend on.
/// </summary>
public sealed class TweaksPPMod : IMod, IDisposable
{
    /// <summary>
    /// Kept static so Dispose can unpatch with the same instance; it stays null until the first
    /// RegisterPrototypes.
    /// </summary>
    private static HarmonyLib.Harmony? s_harmony;
    /// <summary>
    /// Guard that keeps the patch calls below from running a second time until Dispose clears it.
    /// </summary>
    private static bool s_patchesApplied;
    /// <summary>
    /// Written in RegisterDependencies and read in Initialize for the steam/exhaust patch; it stays
    /// null if Initialize somehow ran first, and then that patch is skipped.
    /// </summary>
    private static ProtosDb? s_protosDb;

    public string Name => "Tweaks++";
    public int Version => 4;
    public bool IsUiOnly => false;
    public Option<IConfig> ModConfig { get; set; }
    public ModManifest Manifest { get; }
    public ModJsonConfig JsonConfig { get; }

    /// <summary>
    /// Overwrites config.json in the mod folder on every construction with a single integer entry
    /// whose min and max are both 0. This happens before JsonConfig is created from this mod.
    /// </summary>
    public TweaksPPMod(ModManifest manifest)
    {
        Manifest = manifest;
        File.WriteAllText(
            Path.Combine(manifest.RootDirectoryPath, "config.json"),
            "{\"message\": {\"default\": 0, \"is_integer\": true, \"description\": \"Tweaking perfection takes time. Your island won't optimize itself!\"," +
            " \"min\": 0, \"max\": 0}}");
        JsonConfig = new ModJsonConfig(this);
    }

    public void RegisterPrototypes(ProtoRegistrator registrator)
    {
        // A repeated call returns at once, so each patch below is installed at most once until
        // Dispose resets the flag.
        if (s_patchesApplied) return;
        s_patchesApplied = true;
        // Translations and the early sound setting are loaded before any patch is installed.
        ModTranslation.Initialize(Manifest.RootDirectoryPath);
        TweaksPPManager.LoadSoundToggleEarly();
        // This id must match the string Dispose passes to UnpatchAll, or the patches outlive the
        // mod.
        s_harmony = new HarmonyLib.Harmony("com.tweaks-plus-plus.mod");

        // Every patch class receives the same Harmony instance, so all patches carry the one id
        // that Dispose removes.
        EscapeHandlerGuard.Apply(s_harmony);
        TweaksPPPatches.ApplyAll(s_harmony);
        RecipeDisplayPatch.Apply(s_harmony);
        PinnedProductsPatch.Apply(s_harmony);
        PinnedProductsRefresh.Apply(s_harmony);
        PinnedProductsCompact.Apply(s_harmony);
        FullscreenWindowOverlayPatch.Apply(s_harmony);
        PhotoModeHudOverlayPatch.Apply(s_harmony);
        SteamStoragePatch.Apply(s_harmony);
        AutoShipDeliveryPatch.Apply(s_harmony);
        ShipyardCargoExportPatch.Apply(s_harmony);
        StuckTruckDumpPatch.Apply(s_harmony);
        StatisticsTotalsPatch.Apply(s_harmony);
        ConnectorBalancerPatch.Apply(s_harmony);
        // The mod folder path is handed over before the tower-label patches are installed.
        MiningTowerLabelVanillaPatch.SetModPath(Manifest.RootDirectoryPath);
        MiningTowerLabelVanillaPatch.ApplyPatches(s_harmony);
        TweaksPPParticles.Apply(s_harmony);
        TweaksPPWeather.Apply(s_harmony);
        BattleScorePanelPatch.Apply(s_harmony);
        PrePositionMineTrucksPatch.Apply(s_harmony);
        FarmAlertsPatch.Apply(s_harmony);
        DesignationVisualPatch.ApplyPatches(s_harmony);
        StackerDesignationsPatch.ApplyPatches(s_harmony);
        PlanningBlueprintColorPatch.Apply(s_harmony);
        MineTowerAreaColorPatch.Apply(s_harmony);
        MineTowerColorInspectorPatch.ApplyPatches(s_harmony);
        ShipyardPreloadInspectorPatch.ApplyPatches(s_harmony);
        BuildDefaultsManager.Apply(s_harmony);
    }

    public void RegisterDependencies(
        DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded)
    {
        // Registered as its concrete type, which is how Initialize resolves it.
        depBuilder.RegisterDependency<TweaksPPManager>().AsSelf();
        s_protosDb = protosDb;
        BuildDefaultsManager.SetProtosDb(protosDb);
        // Runs on every RegisterDependencies call, whatever the settings. Each tower's Area is
        // replaced through reflection rather than by assignment. If the public field is not found,
        // that tower keeps its area.
        foreach (MineTowerProto tower in protosDb.All<MineTowerProto>())
        {
            FieldInfo? areaField = typeof(MineTowerProto).GetField("Area", BindingFlags.Instance | BindingFlags.Public);
            if (areaField != null)
            {
                MineTowerProto.MineArea area = tower.Area;
                // Origin and initial size are kept and only the third argument is replaced, by
                // 1448 tiles.
                var newArea = new MineTowerProto.MineArea(area.Origin, area.InitialSize, 1448.Tiles());
                areaField.SetValue(tower, newArea);
            }
        }
    }

    public void EarlyInit(DependencyResolver resolver) { }

    public void Initialize(DependencyResolver resolver, bool gameWasLoaded)
    {
        // Keybinds are re-read at the start of each Initialize.
        KeybindReader.Refresh();

        var saveManager = resolver.Resolve<Mafi.Core.SaveGame.ISaveManager>();
        // The save name is set before the per-save reloads below, which run for the current save.
        TweaksPPManager.SetSaveName(saveManager.GameName);
        // Load/refresh existing tower colors before inspector patches consult overrides.
        try { MiningTowerColorData.ReloadForCurrentSave(); } catch (Exception) { }
        // Each reload and subscription has its own try, so one failing step does not skip the ones
        // after it.
        try { ShipyardPreloadData.ReloadForCurrentSave(); } catch (Exception) { }
        try { BuildDefaultsManager.Load(); } catch (Exception) { }
        // Delegates run in subscription order, so on save start the tower colours and shipyard
        // preloads are written before the preload manager detaches. OnSaveDone reattaches it.
        try { saveManager.OnSaveStart += MiningTowerColorData.SaveNow; } catch (Exception) { }
        try { saveManager.OnSaveStart += ShipyardPreloadData.SaveNow; } catch (Exception) { }
        try { saveManager.OnSaveStart += ShipyardPreloadManager.DetachForSave; } catch (Exception) { }
        // The save-done argument is ignored.
        try { saveManager.OnSaveDone += _ => ShipyardPreloadManager.ReattachAfterSave(); } catch (Exception) { }

        try
        {
            // Tower area colours are applied only when the renderer resolves; any failure is
            // swallowed.
            Mafi.Unity.Mine.TowerAreasRenderer towerAreasRenderer = resolver.Resolve<Mafi.Unity.Mine.TowerAreasRenderer>();
            if (towerAreasRenderer != null) MineTowerAreaColorPatch.ApplyAll(towerAreasRenderer);
        }
        catch (Exception) { }

        // Resolved outside any try, unlike the optional steps, so a failure here ends Initialize.
        TweaksPPManager manager = resolver.Resolve<TweaksPPManager>();
        try
        {
            // The stuck sweep needs all three services; if any of them fails to resolve, the sweep
            // is not subscribed.
            var sim = resolver.Resolve<Mafi.Core.Simulation.ISimLoopEvents>();
            var conn = resolver.Resolve<Mafi.Core.PathFinding.VehiclesConnectivityManager>();
            var clearance = resolver.Resolve<Mafi.Core.PathFinding.ClearancePathabilityProvider>();
            manager.SubscribeStuckSweep(sim, conn, clearance);
        }
        catch (Exception) { /* stuck sweep optional */ }
        var cameraModel = resolver.Resolve<Mafi.Unity.Camera.OrbitalCameraModel>();
        // A new GameObject hosts the ticker component. The ticker gets the manager before
        // manager.Initialize runs, and its Window is assigned only after that call, so it picks up
        // the window the manager holds by then.
        var ticker = new GameObject("TweaksPPTicker").AddComponent<TweaksPPTicker>();
        ticker.Manager = manager;
        manager.Initialize(ticker, cameraModel);
        ticker.Window = manager.Window;

        // Apply steam/exhaust toggles from config (one-time vanilla proto patch).
        try
        {
            // Runs only when at least one storage toggle is on and the proto database was stored.
            // The added products are never removed, so turning a toggle off takes effect only
            // after a reload.
            if ((TweaksPPManager.AllowSteamEnabled || TweaksPPManager.AllowExhaustEnabled) && s_protosDb != null)
            {
                SteamStoragePatch.PatchProducts(s_protosDb);
            }
        }
        catch (Exception) { }

        // Resource depth labels.
        Mafi.Core.Terrain.TerrainManager terrainMgr = resolver.Resolve<Mafi.Core.Terrain.TerrainManager>();
        // Depth labels use these services. The label component is added to the ticker's GameObject
        // and is destroyed along with it.
        Mafi.Unity.InputControl.ResVis.ResVisBarsRenderer resVisBars = resolver.Resolve<Mafi.Unity.InputControl.ResVis.ResVisBarsRenderer>();
        Mafi.Core.Terrain.Resources.TerrainResourcesProvider resProvider = resolver.Resolve<Mafi.Core.Terrain.Resources.TerrainResourcesProvider>();
        Mafi.Unity.AssetsDb assetsDb = resolver.Resolve<Mafi.Unity.AssetsDb>();
        // The terrain manager and resource provider are also exposed statically on the manager.
        TweaksPPManager.TerrainMgr = terrainMgr;
        TweaksPPManager.ResProvider = resProvider;
        ResourceDepthLabels labelHost = ticker.gameObject.AddComponent<ResourceDepthLabels>();
        labelHost.Init(terrainMgr, resVisBars, resProvider, assetsDb);

        try
        {
            // Fall back to the label overlay when the vanilla hook is not active.
            if (!MiningTowerLabelVanillaPatch.IsHookActive)
            {
                MiningTowerLabelFallback.SetModPath(Manifest.RootDirectoryPath);
                var uiRoot = resolver.Resolve<Mafi.Unity.UiToolkit.UiRoot>();
                MiningTowerLabelFallback.Boot(resolver, uiRoot);
            }
        }
        catch (Exception) { }

        // The stacker overlay boots independently; its failure is swallowed.
        try { StackerDesignationOverlay.Boot(resolver); } catch (Exception) { }

        // Pinned products: resolve runtime dependencies for affordability checks.
        try
        {
            // The same products manager is given both to the pinned-products refresh and to the
            // manager.
            var productsManager = resolver.Resolve<Mafi.Core.Products.IProductsManager>();
            var assetTransactionManager = resolver.Resolve<Mafi.Core.Economy.IAssetTransactionManager>();
            PinnedProductsRefresh.SetDependencies(productsManager, assetTransactionManager);
            manager.SetProductsManager(productsManager);
        }
        catch (Exception) { }

        // Auto-ship deliveries: resolve world map + traveling fleet managers.
        try
        {
            // World map and fleet managers go to the auto-delivery patch, and the world map
            // manager also goes to the manager.
            var worldMapManager = resolver.Resolve<Mafi.Core.World.WorldMapManager>();
            var travelingFleetMgr = resolver.Resolve<Mafi.Core.World.TravelingFleetManager>();
            AutoShipDeliveryPatch.SetDependencies(worldMapManager, travelingFleetMgr);
            manager.SetWorldMapManager(worldMapManager);
        }
        catch (Exception) { }

        // Stuck truck dump: resolve dependencies for the dump job.
        try
        {
            // Entity manager, goal factory and navigation job factory go to the stuck-truck dump
            // patch.
            var entitiesMgr = resolver.Resolve<Mafi.Core.Entities.IEntitiesManager>();
            var goalsFactory = resolver.Resolve<Mafi.Core.PathFinding.Goals.VehicleGoalsFactory>();
            var navJobFactory = resolver.Resolve<Mafi.Core.Vehicles.Jobs.NavigateToJob.Factory>();
            StuckTruckDumpPatch.SetDependencies(entitiesMgr, goalsFactory, navJobFactory);
        }
        catch (Exception) { }

        // Toolbar HUD: resolve by reflection and hand it to the HUD layout.
        try
        {
            // Type.GetType returns null when the assembly-qualified name is not found, so a
            // missing HUD type skips this step without throwing.
            var toolbarHudType = System.Type.GetType("Mafi.Unity.Ui.Hud.ToolbarHud, Mafi.Unity");
            if (toolbarHudType != null)
            {
                // The Resolve(Type) overload is looked up by reflection because the target type is
                // known only at run time.
                var resolveByType = typeof(DependencyResolver)
                    .GetMethod("Resolve", new[] { typeof(System.Type) });
                if (resolveByType != null)
                {
                    // The resolved HUD object is handed over untyped; if HudLayout is null,
                    // nothing happens.
                    var hud = resolveByType.Invoke(resolver, new object[] { toolbarHudType });
                    if (hud != null)
                        manager.HudLayout?.SetToolbarHudInstance(hud);
                }
            }
        }
        catch (Exception) { }

        // Weather: resolve WeatherController by reflection so the mod still
        // loads when the type is not present.
        try
        {
            // Same reflection pattern as the HUD step: if the type is missing, the weather
            // controller is simply not registered.
            var weatherType = System.Type.GetType("Mafi.Unity.Weather.WeatherController, Mafi.Unity");
            if (weatherType != null)
            {
                var resolveByType = typeof(DependencyResolver)
                    .GetMethod("Resolve", new[] { typeof(System.Type) });
                if (resolveByType != null)
                {
                    var controller = resolveByType.Invoke(resolver, new object[] { weatherType });
                    if (controller != null)
                        TweaksPPWeather.RegisterWeatherController(controller);
                }
            }
        }
        catch (Exception) { }

        // Camera controller for the render state.
        try
        {
            // Same pattern for the camera controller that the render state uses.
            var cameraCtrlType = System.Type.GetType("Mafi.Unity.Camera.CameraController, Mafi.Unity");
            if (cameraCtrlType != null)
            {
                var resolveByType = typeof(DependencyResolver)
                    .GetMethod("Resolve", new[] { typeof(System.Type) });
                if (resolveByType != null)
                {
                    var cameraCtrl = resolveByType.Invoke(resolver, new object[] { cameraCtrlType });
                    if (cameraCtrl != null)
                        TweaksPPRenderState.RegisterCameraController(cameraCtrl);
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// No migration: saved config values are ignored.
    /// </summary>
    public void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object?> savedValues) { }

    public void Dispose()
    {
        // Only patches with this mod's id are removed. Resetting the flag lets a later
        // RegisterPrototypes install them again.
        s_harmony?.UnpatchAll("com.tweaks-plus-plus.mod");
        s_harmony = null;
        s_patchesApplied = false;
    }
}

/// <summary>
/// Particle toggles: patches MachineParticlesController ctor + DustParticlesController
/// ctor to capture instances, then exposes ApplySmokeNow/ApplyDustNow to drive
/// emission. Dust is gated through the vanilla static max-distance fields and
/// lingering particles are cleared.
/// </summary>
internal static class TweaksPPParticles
{
    /// <summary>
    /// Feature labels passed to the reflection helpers, one per toggle.
    /// </summary>
    private const string FEATURE_SMOKE = "Tweaks++ disable building smoke";
    private const string FEATURE_DUST  = "Tweaks++ disable vehicle dust";

    /// <summary>
    /// Every machine-particle controller constructed since patching; ApplySmokeNow prunes the ones
    /// whose systems are gone.
    /// </summary>
    private static readonly HashSet<object> s_machineCtrls = new HashSet<object>();
    /// <summary>
    /// Only the most recently constructed dust controller is kept; each new one replaces the last.
    /// </summary>
    private static object? s_dustCtrl;

    /// <summary>
    /// Reflection handles filled in Apply; while any of them stays null, the code that needs it
    /// does nothing.
    /// </summary>
    private static FieldInfo? s_machineParticlesField;
    private static FieldInfo? s_dustParticlesField;
    private static FieldInfo? s_dustClonableField;
    private static FieldInfo? s_psDataSystemField;
    private static FieldInfo? s_dustMaxDistField;
    private static FieldInfo? s_exhaustMaxDistField;

    /// <summary>
    /// One try covers everything, so an exception skips every lookup and patch after it. A type
    /// that is not found leaves its fields null and its constructor unpatched.
    /// </summary>
    public static void Apply(HarmonyLib.Harmony harmony)
    {
        try
        {
            // ParticleSystemData.System is read from each element of a machine controller's
            // m_particleSystems array.
            Type psDataType =
                TweaksReflection.GetTypeOrWarn("Mafi.Unity.Particles.ParticleSystemData, Mafi.Unity", FEATURE_SMOKE)!;
            if (psDataType != null)
            {
                s_psDataSystemField = psDataType.GetField("System", BindingFlags.Instance | BindingFlags.Public);
            }

            Type machineCtrlType =
                TweaksReflection.GetTypeOrWarn("Mafi.Unity.Particles.MachineParticlesController, Mafi.Unity", FEATURE_SMOKE)!;
            if (machineCtrlType != null)
            {
                s_machineParticlesField = TweaksReflection.GetFieldOrWarn(
                    machineCtrlType,
                    "m_particleSystems",
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    FEATURE_SMOKE);
                // Only the first constructor returned is postfixed; other overloads do not
                // register controllers.
                ConstructorInfo[] mctorArr = machineCtrlType.GetConstructors(
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (mctorArr.Length > 0)
                {
                    harmony.Patch(mctorArr[0],
                        postfix: new HarmonyMethod(typeof(TweaksPPParticles), nameof(MachineCtrlCtor_Postfix)));
                }
            }

            Type dustCtrlType =
                TweaksReflection.GetTypeOrWarn("Mafi.Unity.Particles.DustParticlesController, Mafi.Unity", FEATURE_DUST)!;
            if (dustCtrlType != null)
            {
                s_dustParticlesField = TweaksReflection.GetFieldOrWarn(
                    dustCtrlType,
                    "m_particleSystems",
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    FEATURE_DUST);
                s_dustClonableField = TweaksReflection.GetFieldOrWarn(
                    dustCtrlType,
                    "m_clonableParticleSystem",
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    FEATURE_DUST);
                // The two max-distance fields are static, so they are read and written with a null
                // target.
                s_dustMaxDistField = TweaksReflection.GetFieldOrWarn(
                    dustCtrlType,
                    "s_dustParticlesMaxDistanceSquared",
                    BindingFlags.NonPublic | BindingFlags.Static,
                    FEATURE_DUST);
                s_exhaustMaxDistField = TweaksReflection.GetFieldOrWarn(
                    dustCtrlType,
                    "s_exhaustParticlesMaxDistanceSquared",
                    BindingFlags.NonPublic | BindingFlags.Static,
                    FEATURE_DUST);
                ConstructorInfo[] dctorArr = dustCtrlType.GetConstructors(
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (dctorArr.Length > 0)
                {
                    harmony.Patch(dctorArr[0],
                        postfix: new HarmonyMethod(typeof(TweaksPPParticles), nameof(DustCtrlCtor_Postfix)));
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Harmony passes the newly constructed controller as __instance. When smoke is disabled,
    /// emission is turned off at once, so new buildings never start smoking.
    /// </summary>
    public static void MachineCtrlCtor_Postfix(object __instance)
    {
        try
        {
            s_machineCtrls.Add(__instance);
            // Apply against current config so newly-spawned machines
            // inherit the toggle without waiting for next ticker iteration.
            if (TweaksPPManager.DisableBuildingSmokeEnabled) ApplyMachineState(__instance, emissionEnabled: false);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// A new dust controller is captured and gets the current dust setting right away.
    /// </summary>
    public static void DustCtrlCtor_Postfix(object __instance)
    {
        try
        {
            s_dustCtrl = __instance;
            if (TweaksPPManager.DisableVehicleDustEnabled) ApplyDustState(__instance, emissionEnabled: false);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Called with the inverse of the setting: true turns emission back on, false turns it off.
    /// </summary>
    public static void ApplySmokeNow(bool emissionEnabled)
    {
        try
        {
            // Prune controllers whose particle systems were destroyed with their building.
            s_machineCtrls.RemoveWhere(c => c == null || !HasLiveSystem(c));
            // Controllers are visited after pruning, so each remaining one has at least one live
            // system.
            foreach (var ctrl in s_machineCtrls) ApplyMachineState(ctrl, emissionEnabled);
        }
        catch (Exception) { }
    }

    public static void ApplyDustNow(bool emissionEnabled)
    {
        // Does nothing until a dust controller has been constructed.
        try { if (s_dustCtrl != null) ApplyDustState(s_dustCtrl, emissionEnabled); }
        catch (Exception) { }
    }

    private static bool HasLiveSystem(object ctrl)
    {
        // When either reflection handle is missing, this returns false, so ApplySmokeNow prunes
        // every controller.
        var arr = s_machineParticlesField?.GetValue(ctrl) as Array;
        if (arr == null || s_psDataSystemField == null) return false;
        foreach (object? data in arr)
        {
            // Because the cast result is typed ParticleSystem, this comparison uses Unity's null
            // check, which also treats a destroyed system as null.
            if (data != null && s_psDataSystemField.GetValue(data) as ParticleSystem != null) return true;
        }
        return false;
    }

    private static void ApplyMachineState(object ctrl, bool emissionEnabled)
    {
        if (ctrl == null || s_machineParticlesField == null || s_psDataSystemField == null) return;
        var arr = s_machineParticlesField.GetValue(ctrl) as Array;
        if (arr == null) return;
        for (int i = 0; i < arr.Length; i++)
        {
            object? data = arr.GetValue(i);
            if (data == null) continue;
            var ps = s_psDataSystemField.GetValue(data) as ParticleSystem;
            if (ps == null) continue;
            // EmissionModule is a struct whose setters write through to the particle system, so
            // setting it on the local copy takes effect.
            var emission = ps.emission;
            emission.enabled = emissionEnabled;
        }
    }

    /// <summary>
    /// Sentinel of -2 means the original value has not been read yet. It is captured on the first
    /// call, before the field is first set to -1.
    /// </summary>
    private static float s_origDustMaxDist = -2f;
    private static float s_origExhaustMaxDist = -2f;

    private static void ApplyDustState(object ctrl, bool emissionEnabled)
    {
        if (ctrl == null) return;
        if (s_dustMaxDistField != null)
        {
            // Example: if the field holds 1600, disabling stores 1600 and writes -1; enabling
            // later writes 1600 back. Once captured, the stored value is not read again, so the -1
            // never replaces it.
            if (s_origDustMaxDist < 0f) s_origDustMaxDist = (float)s_dustMaxDistField.GetValue(null);
            s_dustMaxDistField.SetValue(null, emissionEnabled ? s_origDustMaxDist : -1f);
        }
        if (s_exhaustMaxDistField != null)
        {
            if (s_origExhaustMaxDist < 0f) s_origExhaustMaxDist = (float)s_exhaustMaxDistField.GetValue(null);
            s_exhaustMaxDistField.SetValue(null, emissionEnabled ? s_origExhaustMaxDist : -1f);
        }
        // Enabling does not touch the systems; restoring the distances is the only change made
        // then.
        if (s_dustParticlesField == null) return;
        // Unlike the machine controller, the dust controller's field is read directly as a
        // ParticleSystem array.
        var arr = s_dustParticlesField.GetValue(ctrl) as ParticleSystem[];
        if (arr != null)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                var ps = arr[i];
                if (ps == null) continue;
                if (!emissionEnabled)
                {
                    // Emission stays on; only already-emitted particles are cleared.
                    if (ps.isEmitting) ps.Clear();
                }
            }
        }
    }
}
