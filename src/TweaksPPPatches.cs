/*
 * Registers Harmony patches on the game's camera, terrain designation, demolish, upgrade, sound,
 * forestry and polygon-editing code, so their built-in limits follow flags and multipliers read
 * from TweaksPPManager. ApplyAll is the single entry point: it patches the camera methods itself,
 * then calls one helper per feature. Each helper resolves its target type or member by name and
 * returns early when the lookup yields null, so one missing target disables only that feature. The
 * transpilers swap fixed limits for calls to static getters that read the flags on every call, so
 * toggling a setting takes effect without patching again. Shared static fields cache reflection
 * handles and pass state between hooks: the forestry prefix and postfix share s_savedArea, and
 * ApplyZoomValues does nothing until SetMode has run once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mafi;
using Mafi.Core;
using Mafi.Core.Input;
using Mafi.Unity;
using Mafi.Unity.Camera;
using UnityEngine;

namespace TweaksPP
{
    public static class TweaksPPPatches
    {
        /// <summary>
        /// Must be called once with the mod's Harmony instance before any of the patched game code
        /// runs. The three camera patches are null-checked one by one, and each later helper guards
        /// itself the same way, so a renamed member skips one feature without aborting the rest.
        /// </summary>
        public static void ApplyAll(Harmony harmony)
        {
            var cameraType = typeof(OrbitalCameraModel);

            // ── Ground clipping & free camera zoom ──
            var getMinGround = cameraType.GetMethod("GetMinGroundClearance", BindingFlags.Public | BindingFlags.Instance);
            if (getMinGround != null)
            {
                harmony.Patch(getMinGround,
                    postfix: new HarmonyMethod(typeof(TweaksPPPatches), nameof(GetMinGroundClearance_Postfix)));
            }

            // This postfix is the only place s_lastCameraModel and the pivot FieldInfos are
            // filled, so ApplyZoomValues depends on it.
            var setMode = cameraType.GetMethod("SetMode", BindingFlags.Public | BindingFlags.Instance);
            if (setMode != null)
            {
                harmony.Patch(setMode,
                    postfix: new HarmonyMethod(typeof(TweaksPPPatches), nameof(SetMode_Postfix)));
            }

            // NonPublic is included because the lowercase member may be private; a null result
            // simply leaves pivot height unpatched.
            var computePivotHeight = typeof(OrbitalCameraModel).GetMethod("computePivotHeight",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (computePivotHeight != null)
                harmony.Patch(computePivotHeight, postfix: new HarmonyMethod(
                    typeof(TweaksPPPatches), nameof(ComputePivotHeight_Postfix)));

            // The helpers do not depend on each other, so their order only decides the order in
            // which patches are registered. The polygon-area and tower-area helpers both hook
            // PolygonEditState, but on different methods.
            PatchDesignationHandlers(harmony);
            PatchCanonicalDesignationRange(harmony);
            PatchAreaRemovalHandler(harmony);
            PatchQuickRemoveOnDemolish(harmony);
            PatchExtendedSoundDistance(harmony);
            PatchUnlimitedForestry(harmony);
            PatchUnlimitedTowerArea(harmony);
            PatchUnlimitedPolygonArea(harmony);
            PatchUpgradeTool(harmony);
        }

        /// <summary>
        /// Hooks three methods of the designation controller: a prefix replaces end-tile clamping,
        /// and one shared transpiler rewrites the max-size field reads in both the designate and
        /// undesignate handlers.
        /// </summary>
        private static void PatchDesignationHandlers(Harmony harmony)
        {
            var tdcType = TweaksReflection.GetTypeOrWarn(
                "Mafi.Unity.Ui.Controllers.Designations.TerrainDesignationController, Mafi.Unity",
                "Tweaks++ designation max-area override");
            if (tdcType == null) return;

            var computeDesignationEnd = tdcType.GetMethod("computeDesignationEnd",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (computeDesignationEnd != null)
            {
                harmony.Patch(computeDesignationEnd,
                    prefix: new HarmonyMethod(typeof(TweaksPPPatches), nameof(ComputeDesignationEnd_Prefix)));
            }

            var handleDesignation = tdcType.GetMethod("handleDesignation",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (handleDesignation != null)
            {
                TranspileMaxAreaFields(harmony, handleDesignation);
            }

            var handleUndesignation = tdcType.GetMethod("handleUndesignation",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (handleUndesignation != null)
            {
                TranspileMaxAreaFields(harmony, handleUndesignation);
            }
        }

        private static void TranspileMaxAreaFields(Harmony harmony, MethodInfo targetMethod)
        {
            harmony.Patch(targetMethod,
                transpiler: new HarmonyMethod(typeof(TweaksPPPatches), nameof(DesignationHandler_Transpiler)));
        }

        /// <summary>
        /// Harmony passes only the instruction list, so the target fields are looked up again here.
        /// If the controller type cannot be found, both FieldInfos are null, no real field compares
        /// equal to null, and every instruction passes through unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> DesignationHandler_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var tdcType = Type.GetType("Mafi.Unity.Ui.Controllers.Designations.TerrainDesignationController, Mafi.Unity");
            var maxAddField = tdcType?.GetField("MAX_AREA_SIZE_ADD", BindingFlags.Static | BindingFlags.NonPublic);
            var maxRemoveField = tdcType?.GetField("MAX_AREA_SIZE_REMOVE", BindingFlags.Static | BindingFlags.NonPublic);
            var getMaxMethod = typeof(TweaksPPPatches).GetMethod(nameof(GetMaxDesignationSize), BindingFlags.Static | BindingFlags.Public);

            foreach (var instruction in instructions)
            {
                // Only a static field load of either limit field matches; any other instruction,
                // including a load of a different static field, is yielded as is.
                if (instruction.opcode == OpCodes.Ldsfld &&
                    instruction.operand is FieldInfo field &&
                    (field == maxAddField || field == maxRemoveField))
                {
                    // The getter takes no arguments and pushes one value, just as ldsfld did, so
                    // the instructions after it see the same stack.
                    yield return new CodeInstruction(OpCodes.Call, getMaxMethod);
                    continue;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Read on each call from the rewritten IL, so switching the flag changes the limit for the
        /// next designation drag: 191 while the flag is off, 9999 while it is on.
        /// </summary>
        public static Mafi.RelTile1i GetMaxDesignationSize()
        {
            if (!TweaksPPManager.UnlimitedDesignationsEnabled)
            {
                return new Mafi.RelTile1i(191);
            }
            return new Mafi.RelTile1i(9999);
        }

        /// <summary>
        /// Raises the "max contiguous designation" BFS cap in TerrainDesignationsManager from 192 to 99 999.
        /// </summary>
        private static void PatchCanonicalDesignationRange(Harmony harmony)
        {
            var managerType = TweaksReflection.GetTypeOrWarn(
                "Mafi.Core.Terrain.Designation.TerrainDesignationsManager, Mafi.Core",
                "Tweaks++ canonical designation range expand");
            if (managerType == null) return;

            // Public static lookup only; if the method is absent, the BFS cap stays at its
            // original value.
            var getCanonical = managerType.GetMethod("GetCanonicalDesignationRange",
                BindingFlags.Public | BindingFlags.Static);
            if (getCanonical != null)
            {
                harmony.Patch(getCanonical,
                    transpiler: new HarmonyMethod(typeof(TweaksPPPatches), nameof(CanonicalRange_Transpiler)));
            }
        }

        /// <summary>
        /// Every ldc.i4 with operand 192 in the method is replaced, not only the first. 192 lies
        /// outside the -128..127 range of the short ldc.i4.s form, so the long opcode is the only
        /// encoding to match.
        /// </summary>
        private static IEnumerable<CodeInstruction> CanonicalRange_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldc_I4 && instruction.operand is int val && val == 192)
                {
                    yield return new CodeInstruction(OpCodes.Call,
                        typeof(TweaksPPPatches).GetMethod(nameof(GetMaxCanonicalRange), BindingFlags.Static | BindingFlags.Public));
                    continue;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Returns the original 192 while the flag is off, so the patched method behaves as before
        /// until the setting is enabled.
        /// </summary>
        public static int GetMaxCanonicalRange()
        {
            if (!TweaksPPManager.UnlimitedDesignationsEnabled)
            {
                return 192;
            }
            return 99999;
        }

        // ── Area demolish: unlimited AreaRemovalHandler ──

        private static void PatchAreaRemovalHandler(Harmony harmony)
        {
            // Only TryHandleHover is rewritten; when the type is missing, the demolish area keeps
            // its original edge limit.
            var removeHandlerType = TweaksReflection.GetTypeOrWarn("Mafi.Unity.Ui.Controllers.Tools.AreaRemovalHandler, Mafi.Unity", "Tweaks++ unlimited demolish area");
            if (removeHandlerType == null) return;

            var tryHandleHover = removeHandlerType.GetMethod("TryHandleHover", BindingFlags.Public | BindingFlags.Instance);
            if (tryHandleHover != null)
            {
                harmony.Patch(tryHandleHover,
                    transpiler: new HarmonyMethod(typeof(TweaksPPPatches), nameof(AreaRemoval_Transpiler)));
            }
        }

        /// <summary>
        /// Same pattern as the designation transpiler, with a single field. If the type or field
        /// lookup fails, maxField is null and the method's IL passes through untouched.
        /// </summary>
        private static IEnumerable<CodeInstruction> AreaRemoval_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var removeHandlerType = Type.GetType("Mafi.Unity.Ui.Controllers.Tools.AreaRemovalHandler, Mafi.Unity");
            var maxField = removeHandlerType?.GetField("MAX_AREA_EDGE_SIZE", BindingFlags.Static | BindingFlags.NonPublic);
            var getMaxMethod = typeof(TweaksPPPatches).GetMethod(nameof(GetMaxDemolishSize), BindingFlags.Static | BindingFlags.Public);

            foreach (var instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldsfld &&
                    instruction.operand is FieldInfo field &&
                    field == maxField)
                {
                    yield return new CodeInstruction(OpCodes.Call, getMaxMethod);
                    continue;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// 512 while the flag is off and 99999 while it is on, read fresh on each hover call.
        /// </summary>
        public static Mafi.RelTile1i GetMaxDemolishSize()
        {
            if (!TweaksPPManager.UnlimitedDemolishEnabled)
            {
                return new Mafi.RelTile1i(512);
            }
            return new Mafi.RelTile1i(99999);
        }

        // ── Upgrade tool: unlimited UpgradeToolInputController drag area ──

        private static FieldInfo s_areaSelectionToolField;

        /// <summary>
        /// The whole setup is wrapped in a try/catch, so a reflection failure leaves the upgrade
        /// tool unpatched instead of breaking ApplyAll.
        /// </summary>
        private static void PatchUpgradeTool(Harmony harmony)
        {
            try
            {
                var upgradeToolType = TweaksReflection.GetTypeOrWarn("Mafi.Unity.Ui.Controllers.Tools.UpgradeToolInputController, Mafi.Unity", "Tweaks++ unlimited upgrade area");
                if (upgradeToolType == null) return;

                var activate = upgradeToolType.GetMethod("Activate", BindingFlags.Public | BindingFlags.Instance);
                if (activate != null)
                {
                    harmony.Patch(activate,
                        postfix: new HarmonyMethod(typeof(TweaksPPPatches), nameof(UpgradeTool_Activate_Postfix)));
                }

                // BaseType covers only the direct parent, and GetField with NonPublic finds
                // private fields declared on that exact type. A field declared higher up the
                // hierarchy leaves the cache null, and the postfix then returns at once.
                var baseType = upgradeToolType.BaseType;
                if (baseType != null)
                {
                    s_areaSelectionToolField = baseType.GetField("m_areaSelectionTool", BindingFlags.NonPublic | BindingFlags.Instance);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs after each Activate, so the edge limit is raised again every time the tool is
        /// opened. While the flag is off nothing is touched, and the tool keeps whatever limit
        /// Activate set.
        /// </summary>
        public static void UpgradeTool_Activate_Postfix(object __instance)
        {
            if (!TweaksPPManager.UnlimitedUpgradeEnabled) return;
            try
            {
                if (s_areaSelectionToolField == null) return;
                var tool = s_areaSelectionToolField.GetValue(__instance);
                if (tool == null) return;

                // Looked up on the tool's runtime type on each call. If there is no public
                // instance SetEdgeSizeLimit, the call is skipped, and any exception from Invoke is
                // swallowed by the catch below.
                var setLimit = tool.GetType().GetMethod("SetEdgeSizeLimit", BindingFlags.Public | BindingFlags.Instance);
                if (setLimit != null)
                {
                    setLimit.Invoke(tool, new object[] { new Mafi.RelTile1i(99999) });
                }
            }
            catch (Exception) { }
        }

        // ── TerrainDesignationController: prefix on computeDesignationEnd takes the end tile without clamping ──

        private static FieldInfo s_areaEndField;

        /// <summary>
        /// Returning false skips the original method, whose clamping therefore never runs while the
        /// flag is on. __result tells the caller whether the area end moved: false when the tile
        /// equals the stored end, true after storing a new one. With the flag off, true lets the
        /// original run.
        /// </summary>
        private static bool ComputeDesignationEnd_Prefix(object __instance, Tile2i endTile, ref bool __result)
        {
            if (!TweaksPPManager.UnlimitedDesignationsEnabled) return true;

            // Cache the private FieldInfo on first use
            if (s_areaEndField == null)
            {
                var type = Type.GetType("Mafi.Unity.Ui.Controllers.Designations.TerrainDesignationController, Mafi.Unity");
                s_areaEndField = type?.GetField("m_areaEnd",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // If the type or field lookup failed, the cache stays null and the lookup is retried
            // on the next call, while the original method handles this one.
            if (s_areaEndField == null) return true;

            // The boxed field value is unboxed to Tile2i before comparing, so equality is by tile
            // value, not by reference.
            if ((Tile2i)s_areaEndField.GetValue(__instance) == endTile)
            {
                __result = false;
                return false;
            }

            // Stores endTile exactly as given, without clamping, for example a drag to a tile
            // thousands of tiles from the start.
            s_areaEndField.SetValue(__instance, endTile);
            __result = true;
            return false;
        }

        // ── Quick-remove on drag for area-demolish ──

        private static FieldInfo s_inputSchedulerField;
        private static MethodInfo s_scheduleInputCmdMethod;

        /// <summary>
        /// The scheduler field is cached at patch time; the generic ScheduleInputCmd method is
        /// cached later, on first use, from the scheduler's runtime type.
        /// </summary>
        private static void PatchQuickRemoveOnDemolish(Harmony harmony)
        {
            var handlerType = TweaksReflection.GetTypeOrWarn("Mafi.Unity.Ui.Controllers.Tools.DeleteEntityInputController, Mafi.Unity", "Tweaks++ quick-remove on demolish drag");
            if (handlerType == null) return;

            s_inputSchedulerField = handlerType.GetField("m_inputScheduler",
                BindingFlags.Instance | BindingFlags.NonPublic);

            var schedMethod = handlerType.GetMethod("scheduleCommand",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (schedMethod != null)
            {
                harmony.Patch(schedMethod,
                    postfix: new HarmonyMethod(typeof(TweaksPPPatches), nameof(ScheduleCommand_Postfix)));
            }
        }

        /// <summary>
        /// Runs after every command the demolish controller schedules, but acts only on
        /// deconstruction commands. It then schedules a QuickRemoveFromEntityCmd for the same
        /// entity right after the original. Every failure path returns or is caught, so the
        /// original scheduling is never undone.
        /// </summary>
        public static void ScheduleCommand_Postfix(object __instance, IInputCommand cmd)
        {
            if (!TweaksPPManager.QuickRemoveDragEnabled) return;

            try
            {
                // The cmd class is matched by its type name, so use reflection on the input cmd type.
                if (cmd.GetType().Name != "StartDeconstructionOfStaticEntityCmd") return;

                var entityIdField = cmd.GetType().GetField(
                    "EntityId", BindingFlags.Public | BindingFlags.Instance);
                if (entityIdField == null) return;

                // Unboxes the field value; if the field is not an EntityId, the cast throws and
                // the catch ends the postfix.
                var entityId = (Mafi.Core.EntityId)entityIdField.GetValue(cmd);

                if (s_inputSchedulerField == null) return;
                var scheduler = s_inputSchedulerField.GetValue(__instance);
                if (scheduler == null) return;

                // Cache the generic method definition
                if (s_scheduleInputCmdMethod == null)
                {
                    // The first public instance generic method named ScheduleInputCmd is cached
                    // for good. Each call then closes it over the quick-remove command type with
                    // MakeGenericMethod.
                    foreach (var m in scheduler.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
                    {
                        if (m.Name == "ScheduleInputCmd" && m.IsGenericMethodDefinition)
                        {
                            s_scheduleInputCmdMethod = m;
                            break;
                        }
                    }
                }
                if (s_scheduleInputCmdMethod == null) return;

                var quickRemove = new Mafi.Core.Entities.Static.QuickRemoveFromEntityCmd(entityId);
                s_scheduleInputCmdMethod.MakeGenericMethod(typeof(Mafi.Core.Entities.Static.QuickRemoveFromEntityCmd)).Invoke(scheduler, new object[] { quickRemove });
            }
            catch (Exception) { }
        }

        // ── Shared camera control ──

        // Post-process computePivotHeight: shift raw result by -15 for extra ground clipping below terrain
        private static void ComputePivotHeight_Postfix(ref Mafi.HeightTilesF __result)
        {
            // With clipping enabled, an original pivot height of 20 becomes 5 and one of 3 becomes
            // -12. With clipping off, the result is left unchanged.
            if (TweaksPPManager.GroundClippingEnabled)
            {
                __result = new Mafi.HeightTilesF(__result.Value - (Mafi.Fix32)15);
            }
        }

        // Post-process GetMinGroundClearance() to reduce or floor clearance
        private static void GetMinGroundClearance_Postfix(ref Mafi.HeightTilesF __result)
        {
            // Ground clipping takes precedence: when both flags are on, the clearance is -500 and
            // the free-camera branch is never reached.
            if (TweaksPPManager.GroundClippingEnabled)
            {
                // Negative clearance: camera may go below terrain
                __result = new Mafi.HeightTilesF(-500);
                return;
            }

            // A clearance of zero lets the camera reach terrain level without going below it; with
            // both flags off, the original clearance stands.
            if (TweaksPPManager.FreeCameraEnabled)
            {
                __result = Mafi.HeightTilesF.Zero;
            }
        }

        /// <summary>
        /// The camera most recently passed to SetMode; ApplyZoomValues writes only to this one
        /// instance.
        /// </summary>
        private static OrbitalCameraModel s_lastCameraModel;
        private static FieldInfo s_minPivotField;
        private static FieldInfo s_maxPivotField;
        private static PropertyInfo s_soundDescProp;
        /// <summary>
        /// Set before the Desc lookup, so that lookup runs once, on the first sound instance's
        /// type, even when it fails or finds nothing.
        /// </summary>
        private static bool s_soundDescSearched;

        private static FieldInfo s_forestryAreaField;
        private static FieldInfo s_maxAreaEdgeSizeField;
        private static PropertyInfo s_towerProp;
        /// <summary>
        /// Holds the forestry area value captured by the prefix until the postfix writes it back;
        /// null means there is nothing to restore.
        /// </summary>
        private static object s_savedArea;

        /// <summary>
        /// The pivot FieldInfos are resolved once, on the first call. Zoom limits are then
        /// rewritten on every mode change.
        /// </summary>
        private static void SetMode_Postfix(OrbitalCameraModel __instance)
        {
            s_lastCameraModel = __instance;
            if (s_minPivotField == null)
            {
                var cameraType = typeof(OrbitalCameraModel);
                s_minPivotField = cameraType.GetField("m_minPivotDistance", BindingFlags.NonPublic | BindingFlags.Instance);
                s_maxPivotField = cameraType.GetField("m_maxPivotDistance", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            ApplyZoomValues();
        }

        /// <summary>
        /// Applies the pivot distance limits to the last seen camera model.
        /// </summary>
        public static void ApplyZoomValues()
        {
            // Public so it can be called again when settings change. It does nothing until a
            // SetMode call has supplied both the camera instance and the field handles.
            if (s_lastCameraModel == null || s_minPivotField == null) return;

            // Enabled gives a pivot distance of 1 to 10000; otherwise the fixed pair 16 to 400 is
            // written, whatever the camera held before.
            if (TweaksPPManager.UnlimitedZoomEnabled)
            {
                s_minPivotField.SetValue(s_lastCameraModel, new Mafi.RelTile1f(1));
                s_maxPivotField.SetValue(s_lastCameraModel, new Mafi.RelTile1f(10000));
            }
            else
            {
                s_minPivotField.SetValue(s_lastCameraModel, new Mafi.RelTile1f(16));
                s_maxPivotField.SetValue(s_lastCameraModel, new Mafi.RelTile1f(400));
            }
        }

        // ── Sound distance (per category) ──

        private static void PatchExtendedSoundDistance(Harmony harmony)
        {
            // Two separate hooks: MaxDistance is scaled up and ListenerDistance scaled down, using
            // the same per-category multiplier.
            var soundMbType = TweaksReflection.GetTypeOrWarn("Mafi.Unity.Audio.EntitySoundMb, Mafi.Unity", "Tweaks++ extended sound distance");
            if (soundMbType == null) return;

            // Patch ListenerDistance getter (via interface implementation)
            var friendType = TweaksReflection.GetTypeOrWarn("Mafi.Unity.Audio.IEntitySoundFriend, Mafi.Unity", "Tweaks++ extended sound distance");
            if (friendType != null)
            {
                try
                {
                    // The interface map pairs InterfaceMethods[i] with TargetMethods[i]. This
                    // finds the implementing method even when it is an explicit implementation
                    // whose own name is not get_ListenerDistance. GetInterfaceMap throws if the
                    // type does not implement the interface, and the catch absorbs that.
                    var map = soundMbType.GetInterfaceMap(friendType);
                    for (int i = 0; i < map.InterfaceMethods.Length; i++)
                    {
                        if (map.InterfaceMethods[i].Name == "get_ListenerDistance")
                        {
                            harmony.Patch(map.TargetMethods[i],
                                postfix: new HarmonyMethod(typeof(TweaksPPPatches), nameof(ListenerDistance_Postfix)));
                            break;
                        }
                    }
                }
                catch (Exception) { }
            }

            // Patch MaxDistance property getter (private, declared in EntitySoundMb)
            var maxDistGetter = soundMbType.GetMethod("get_MaxDistance",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            // Public and NonPublic are both given, so the getter is found whatever its visibility.
            if (maxDistGetter != null)
            {
                try
                {
                    harmony.Patch(maxDistGetter,
                        postfix: new HarmonyMethod(typeof(TweaksPPPatches), nameof(MaxDistance_Postfix)));
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Example: a max distance of 100 with a multiplier of 2.5 becomes 250; with 1.3 it becomes
        /// 130, since the cast truncates. A multiplier of 1.05 or less leaves the value as is, so
        /// this hook never shrinks a distance.
        /// </summary>
        private static void MaxDistance_Postfix(object __instance, ref int __result)
        {
            float mult = MultForCategory(GetSoundCategory(__instance));
            if (mult > 1.05f) __result = (int)(__result * mult);
        }

        /// <summary>
        /// Categories map to the three multiplier settings; Machine is also the fallback for
        /// anything unrecognised.
        /// </summary>
        internal enum SoundCategory
        {
            Machine,
            Vehicle,
            Train,
        }

        /// <summary>
        /// Machine and any other value fall through to the default branch and use the machine
        /// multiplier.
        /// </summary>
        internal static float MultForCategory(SoundCategory cat)
        {
            switch (cat)
            {
                case SoundCategory.Vehicle: return TweaksPPManager.VehicleSoundMultiplier;
                case SoundCategory.Train:   return TweaksPPManager.TrainSoundMultiplier;
                default:                    return TweaksPPManager.MachineSoundMultiplier;
            }
        }

        /// <summary>
        /// Tests run in a fixed order and the first match wins: non-MonoBehaviour objects are
        /// Machine; a desc containing /Trains/ is Train; a name containing CombustionEngine is
        /// Machine; a desc containing /Machines/ or /Buildings/ is Machine; a name holding a
        /// vehicle keyword is Vehicle; anything else is Machine. For example, "TruckEngine" with a
        /// null desc is Vehicle, but with a desc containing /Machines/ it is Machine.
        /// </summary>
        internal static SoundCategory GetSoundCategory(object instance)
        {
            var mb = instance as MonoBehaviour;
            if (mb == null) return SoundCategory.Machine;

            string name = mb.gameObject.name ?? "";

            // Trains are detected by their sound-desc path only — no GameObject-name check.
            if (!s_soundDescSearched)
            {
                // The property is taken from the first instance's type and then reused for every
                // later instance.
                s_soundDescSearched = true;
                try { s_soundDescProp = instance.GetType().GetProperty("Desc",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public); }
                catch (Exception) { }
            }

            string desc = null;
            if (s_soundDescProp != null)
            {
                try { desc = s_soundDescProp.GetValue(instance) as string; }
                catch (Exception) { }
            }

            // A Desc value that is not a string reads as null through the as cast, so only the
            // name-based checks apply.
            if (desc != null && desc.IndexOf("/Trains/", StringComparison.OrdinalIgnoreCase) >= 0)
                return SoundCategory.Train;

            // Combustion engine is a machine, not a vehicle — check before "Engine"
            if (name.IndexOf("CombustionEngine", StringComparison.OrdinalIgnoreCase) >= 0)
                return SoundCategory.Machine;

            // Machines — sound desc is the authority regardless of GameObject name.
            // Checked before name-based vehicle detection so Machines/ sounds aren't overridden.
            if (desc != null)
            {
                if (desc.IndexOf("/Machines/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    desc.IndexOf("/Buildings/", StringComparison.OrdinalIgnoreCase) >= 0)
                    return SoundCategory.Machine;
            }

            // All matches are case-insensitive substrings, so broad words such as Drive or Engine
            // also match longer names that contain them.
            bool isVehicle = name.IndexOf("Engine", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("Truck", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("Excavator", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("Vehicle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("Movement", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("Treads", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             name.IndexOf("Drive", StringComparison.OrdinalIgnoreCase) >= 0;

            if (isVehicle) return SoundCategory.Vehicle;

            return SoundCategory.Machine;
        }

        /// <summary>
        /// Divides by the same factor MaxDistance is multiplied by: with a multiplier of 2, a
        /// listener distance of 100 is reported as 50. It uses the same 1.05 threshold, so both
        /// hooks switch on together.
        /// </summary>
        private static void ListenerDistance_Postfix(object __instance, ref float __result)
        {
            float mult = MultForCategory(GetSoundCategory(__instance));
            if (mult > 1.05f) __result = __result / mult;
        }

        // ── Unlimited polygon / designation area ──

        private static void PatchUnlimitedPolygonArea(Harmony harmony)
        {
            // Only computeMaxBoundsFromBb is hooked here; the MaxEdgeSize raise for the same
            // editor is handled by PatchUnlimitedTowerArea.
            try
            {
                var polygonEditType = TweaksReflection.GetTypeOrWarn("Mafi.Unity.Ui.Controllers.PolygonEditState, Mafi.Unity", "Tweaks++ unlimited polygon area");
                if (polygonEditType == null) return;

                // Patch computeMaxBoundsFromBb directly
                var computeMax = polygonEditType.GetMethod("computeMaxBoundsFromBb", BindingFlags.NonPublic | BindingFlags.Instance);
                if (computeMax != null)
                {
                    harmony.Patch(computeMax,
                        postfix: new HarmonyMethod(typeof(TweaksPPPatches), nameof(ComputeMaxBoundsFromBb_Postfix)));
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Harmony binds these ref parameters by name to the original's allowedMin and allowedMax.
        /// With the flag on, they are widened to the full Fix32 range after the original has
        /// computed them.
        /// </summary>
        public static void ComputeMaxBoundsFromBb_Postfix(ref Mafi.Vector2f allowedMin, ref Mafi.Vector2f allowedMax)
        {
            if (!TweaksPPManager.UnlimitedDesignationsEnabled) return;
            allowedMin = new Mafi.Vector2f(Mafi.Fix32.MinValue, Mafi.Fix32.MinValue);
            allowedMax = new Mafi.Vector2f(Mafi.Fix32.MaxValue, Mafi.Fix32.MaxValue);
        }

        // ── Unlimited forestry selection ──

        private static void PatchUnlimitedForestry(Harmony harmony)
        {
            // The field handles are cached before the inspector hook is installed. If the
            // inspector type is missing, they stay cached but nothing ever reads them.
            try
            {
                var towerType = TweaksReflection.GetTypeOrWarn("Mafi.Core.Buildings.Forestry.ForestryTowerProto, Mafi.Core", "Tweaks++ unlimited forestry area");
                if (towerType == null) return;

                // The nested type lookup has no Instance or Static flag, but that is not needed
                // for nested types; a null result ends the setup.
                var forestryAreaType = towerType.GetNestedType("ForestryArea", BindingFlags.NonPublic | BindingFlags.Public);
                if (forestryAreaType == null) return;

                // Two spellings of the edge-size field are tried in turn; if neither exists, the
                // forestry feature stays off.
                s_maxAreaEdgeSizeField = forestryAreaType.GetField("MaxAreaEdgeSize", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (s_maxAreaEdgeSizeField == null)
                    s_maxAreaEdgeSizeField = forestryAreaType.GetField("maxAreaEdgeSize", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (s_maxAreaEdgeSizeField == null) return;

                s_forestryAreaField = towerType.GetField("Area", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                // Scan all fields for one whose type matches forestryAreaType
                if (s_forestryAreaField == null)
                {
                    // Fallback: the first instance field whose declared type is exactly
                    // ForestryArea is taken as the area field.
                    foreach (var f in towerType.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (f.FieldType == forestryAreaType)
                        {
                            s_forestryAreaField = f;
                            break;
                        }
                    }
                }
                if (s_forestryAreaField == null) return;

                // Both a prefix and a postfix are attached, so the widened limit is in place only
                // while activateAreaEditing runs.
                var inspectorType = TweaksReflection.GetTypeOrWarn("Mafi.Unity.Ui.Inspectors.ForestryTowerInspector, Mafi.Unity", "Tweaks++ unlimited forestry area (inspector hook)");
                if (inspectorType != null)
                {
                    s_towerProp = inspectorType.GetProperty("Entity", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    var activateMethod = inspectorType.GetMethod("activateAreaEditing", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    if (activateMethod != null)
                    {
                        harmony.Patch(activateMethod,
                            prefix: new HarmonyMethod(typeof(TweaksPPPatches), nameof(ForestryActivateArea_Prefix)),
                            postfix: new HarmonyMethod(typeof(TweaksPPPatches), nameof(ForestryActivateArea_Postfix)));
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Walks inspector → Entity → Prototype → area field, raises the area's edge limit to 9999
        /// on the prototype, and leaves the original value in s_savedArea for the postfix to put
        /// back.
        /// </summary>
        public static void ForestryActivateArea_Prefix(object __instance)
        {
            if (!TweaksPPManager.UnlimitedForestryEnabled) return;
            if (s_towerProp == null || s_forestryAreaField == null || s_maxAreaEdgeSizeField == null) return;

            try
            {
                var tower = s_towerProp.GetValue(__instance);
                if (tower == null) return;

                // Find the Prototype property — may be declared only on a base type.
                System.Reflection.PropertyInfo protoProp = null;
                // FlattenHierarchy with NonPublic also scans inherited members, and the first
                // property named Prototype is taken.
                foreach (var p in tower.GetType().GetProperties(
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy))
                {
                    if (p.Name == "Prototype") { protoProp = p; break; }
                }
                if (protoProp == null) return;

                var proto = protoProp.GetValue(tower);
                if (proto == null) return;

                // When the area is a struct, each GetValue returns its own boxed copy. s_savedArea
                // then keeps the unmodified value while area is the box that gets edited.
                var area = s_forestryAreaField.GetValue(proto);

                s_savedArea = s_forestryAreaField.GetValue(proto);

                // SetValue on a boxed struct changes only that box, so the next line must store it
                // back into the prototype for the change to take effect.
                s_maxAreaEdgeSizeField.SetValue(area, new Mafi.RelTile1i(9999));
                s_forestryAreaField.SetValue(proto, area);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs whatever the flag says, but does nothing unless the prefix left a saved value.
        /// </summary>
        public static void ForestryActivateArea_Postfix(object __instance)
        {
            if (s_savedArea == null) return;

            try
            {
                var tower = s_towerProp.GetValue(__instance);
                if (tower == null) return;

                System.Reflection.PropertyInfo protoProp = null;
                foreach (var p in tower.GetType().GetProperties(
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (p.Name == "Prototype") { protoProp = p; break; }
                }
                if (protoProp == null) return;

                var proto = protoProp.GetValue(tower);
                if (proto == null) return;

                // Restoring and clearing together mean a second activation starts from the
                // original area. The catch also clears the value, so a failed restore does not
                // leak into later calls.
                s_forestryAreaField.SetValue(proto, s_savedArea);
                s_savedArea = null;
            }
            catch (Exception) { s_savedArea = null; }
        }

        // ── Unlimited tower area (0.8.5+) ──
        //
        // Uses PolygonEditState.MaxEdgeSize, the 0.8.5 side-midpoint editor.
        // Setting it to a large Fix32 value after Initialize lets users drag individual edge
        // midpoints without the side length cap.

        private static object s_unlimitedFix32Boxed;
        /// <summary>
        /// The property's setter is resolved once at patch time; GetSetMethod(true) returns it even
        /// when it is non-public.
        /// </summary>
        private static MethodInfo s_maxEdgeSizeSetter;

        private static void PatchUnlimitedTowerArea(Harmony harmony)
        {
            try
            {
                var polygonEditType = TweaksReflection.GetTypeOrWarn("Mafi.Unity.Ui.Controllers.PolygonEditState, Mafi.Unity", "Tweaks++ unlimited tower area (0.8.5+ side-midpoint drag)");
                if (polygonEditType == null) return;

                var maxEdgeSizeProp = TweaksReflection.GetPropertyOrWarn(polygonEditType, "MaxEdgeSize", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, "Tweaks++ unlimited tower area (MaxEdgeSize property)");
                if (maxEdgeSizeProp == null) return;
                s_maxEdgeSizeSetter = maxEdgeSizeProp.GetSetMethod(true);
                if (s_maxEdgeSizeSetter == null) return;

                // Boxed once here, so every Initialize postfix passes the same object to Invoke
                // instead of boxing anew.
                s_unlimitedFix32Boxed = (Mafi.Fix32)9999;

                var initialize = TweaksReflection.GetMethodOrWarn(polygonEditType, "Initialize", BindingFlags.Instance | BindingFlags.Public, "Tweaks++ unlimited tower area (Initialize)", null);
                if (initialize == null) return;

                harmony.Patch(initialize,
                    postfix: new HarmonyMethod(typeof(TweaksPPPatches), nameof(PolygonEditStateInitialize_Postfix)));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Gated on the forestry flag, so one setting controls both the forestry area hooks and
        /// this edge-size raise. Invoke failures are swallowed, and the editor keeps the value
        /// Initialize gave it.
        /// </summary>
        public static void PolygonEditStateInitialize_Postfix(object __instance)
        {
            if (!TweaksPPManager.UnlimitedForestryEnabled) return;
            if (s_maxEdgeSizeSetter == null || s_unlimitedFix32Boxed == null) return;
            try { s_maxEdgeSizeSetter.Invoke(__instance, new object[] { s_unlimitedFix32Boxed }); }
            catch (Exception) { }
        }
    }
}
