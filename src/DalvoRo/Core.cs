/*
 * Drives a MelonLoader mod by starting its feature modules in a fixed order, then forwarding every
 * frame, fixed step, late update, scene event, BoneLib level event and shutdown to them. Every
 * call except module initialization and cleanup goes through RunModule or RunStep, which skip work
 * a gate reports unavailable and turn an exception into a logged failure so the remaining modules
 * still run. RunModule, RunStep and the runtime-settings gate share the FailedModules set, and the
 * first later success removes a name and logs a recovery. Runtime settings are pushed to modules
 * whenever GalriBexRuntime.StateVersion moves past the last version that every callback applied.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using MelonLoader;
using DalvoRo.Modules.BulletFX;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.Ballistics;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.CloudSync;
using DalvoRo.Modules.Corpses;
using DalvoRo.Modules;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Developer;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Localization;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.Platforms;
using DalvoRo.Modules.PlayerLifecycle;
using DalvoRo.Modules.Slings;
using DalvoRo.Modules.SoundFramework;
using DalvoRo.Modules.GalriBexUI;
using DalvoRo.Modules.Rendering;
using DalvoRo.Modules.VisualFX;

namespace DalvoRo
{
    /// <summary>
    /// Holds only static state, so everything below is shared by all module callbacks. Frame and
    /// scene handlers depend on _initializationComplete, which is set only when InitializeModules
    /// reaches its end.
    /// </summary>
    public class Core : MelonMod
    {
        /// <summary>
        /// Last StateVersion for which every settings callback succeeded. It starts at -1, so the
        /// startup call differs from any StateVersion other than -1, and a forced apply puts it
        /// back to -1 until a full success.
        /// </summary>
        private static int _appliedRuntimeVersion = -1;
        /// <summary>
        /// Decides availability for the module names passed to InitOptional. When an optional
        /// initializer throws, this callback logs that the feature is unavailable while startup
        /// carries on.
        /// </summary>
        private static readonly ModuleInitializationGate Initialization = new(
            (name, error) => DiagnosticLog.Failure(
                name,
                "initialize",
                "OPTIONAL_MODULE_INITIALIZATION_FAILED",
                "result=feature_unavailable other_modules=continue recovery=restart_after_fix",
                error
            ));
        /// <summary>
        /// Maps an update name such as "memory" to the InitOptional module that owns it. Ordinal
        /// comparison makes the lookup case-sensitive. If two modules claim the same update name,
        /// the indexer keeps the last one registered.
        /// </summary>
        private static readonly Dictionary<string, string> OptionalUpdateOwners = new(StringComparer.Ordinal);
        /// <summary>
        /// Names whose most recent run threw. ReportModuleFailure adds a name, and the next
        /// successful RunModule or RunStep under that exact name removes it and logs a recovery.
        /// Steps that share a name, such as the several "MilsimModule" steps, therefore share one
        /// entry.
        /// </summary>
        private static readonly HashSet<string> FailedModules = new(StringComparer.Ordinal);
        /// <summary>
        /// Identity of the previous playable level, built in OnBoneLibLevelLoaded. An empty string
        /// means no level has loaded yet, so the first load is never treated as a change or a
        /// rebuild.
        /// </summary>
        private static string _lastPlayableLevelIdentity = "";
        /// <summary>
        /// Runs each settings callback under a "runtime_settings." prefixed name. A callback
        /// failure goes through ReportModuleFailure under that prefix, and a later recovery removes
        /// the same prefixed entry from FailedModules.
        /// </summary>
        private static readonly RuntimeSettingsRetryGate RuntimeSettings = new(
            (name, error) => ReportModuleFailure("runtime_settings." + name, error),
            name =>
            {
                // This must match the prefix used by the failure callback above, or the entry
                // would remain in FailedModules after recovery.
                var moduleName = "runtime_settings." + name;
                FailedModules.Remove(moduleName);
                DiagnosticLog.Recovered(name, "runtime_settings",
                    "RUNTIME_SETTINGS_RECOVERED",
                    "action=failed_callback_completed other_successful_callbacks=not_repeated");
            });

        /// <summary>
        /// Records the owners of the update names before calling the initializer, so the mapping
        /// exists whether or not initialization succeeds. A failed module then turns off its
        /// updates through UpdateAvailable and does not fall back to the raw update name.
        /// </summary>
        private static void InitOptional(string name, Action initialize, params string[] updates)
        {
            foreach (var update in updates)
                OptionalUpdateOwners[update] = name;
            Initialization.Optional(name, initialize);
        }

        /// <summary>
        /// Resolves an update name to its owning module, or else to itself, and asks the gate.
        /// Example: "bounds_diagnostics_fixed" resolves to "OutOfBoundsDiagnostics", while
        /// "medical" has no owner entry and is checked as "medical".
        /// </summary>
        private static bool UpdateAvailable(string name)
        {
            return Initialization.Available(OptionalUpdateOwners.TryGetValue(name, out var owner) ? owner : name);
        }

        /// <summary>
        /// Frame timing is gated on the optional PerformanceDiagnostics module, so a failed
        /// profiler initialization only removes timing.
        /// </summary>
        private static void BeginPerformanceFrame()
        {
            if (Initialization.Available("PerformanceDiagnostics"))
                PerformanceDiagnostics.BeginFrame();
        }

        private static void EndPerformanceFrame()
        {
            if (Initialization.Available("PerformanceDiagnostics"))
                PerformanceDiagnostics.EndFrame();
        }

        /// <summary>
        /// MelonLoader entry point. A failure in an unguarded initializer is logged here and then
        /// rethrown.
        /// </summary>
        public override void OnInitializeMelon()
        {
            try
            {
                InitializeModules();
                DiagnosticLog.Info(
                    "Core",
                    "initialize",
                    "MOD_INITIALIZATION_COMPLETED",
                    "result=modules_initialized access=independently_gated");
            }
            catch (Exception error)
            {
                DiagnosticLog.Failure(
                    "Core",
                    "initialize",
                    "MOD_INITIALIZATION_FAILED",
                    "result=initialization_aborted",
                    error);
                // Rethrowing leaves _initializationComplete false, so the update handlers and
                // RunStep do nothing from then on. RunCleanup does not check that flag, so
                // shutdown cleanup still runs.
                throw;
            }
        }

        /// <summary>
        /// The order of these calls is the startup order. Calls made through InitOptional isolate
        /// their own failures. Every other Init call here is unguarded, and an exception from one
        /// stops the remaining initialization.
        /// </summary>
        private void InitializeModules()
        {
            ConsoleBranding.Print(LoggerInstance);
            LoggerInstance.Msg("GalriBex Modding Hub loaded!");

            // Modules.GalriBexClock — resync the clock before the subsystems start.
            GalriBexClock.Resync();

            // Modules.Localization
            LocalizationModule.Init();
            // These core services start before any optional module, and none of them is wrapped in
            // InitOptional.
            GalriBexRuntime.Init();
            RuntimeCompatibilityGuard.Init();
            DiagnosticsTelemetry.Init();
            DiagnosticLog.Init();
            RuntimeFaultWorkarounds.Init();

            // Optional diagnostics/support services. A single failed initializer
            // leaves its own feature unavailable and cannot stop gameplay modules.
            InitOptional("ContentFaultDiagnostics", ContentFaultDiagnostics.Init, "content_fault_diagnostics");
            InitOptional("OutOfBoundsDiagnostics", OutOfBoundsDiagnostics.Init, "bounds_diagnostics", "bounds_diagnostics_fixed");
            InitOptional("PerformanceDiagnostics", PerformanceDiagnostics.Init);
            InitOptional("MemoryReclaimModule", MemoryReclaimModule.Init, "memory");
            InitOptional("MatchRecordModule", MatchRecordModule.Init, "match_record");
            InitOptional("ModAutoUpdateModule", ModAutoUpdateModule.Init, "autoupdate");
            InitOptional("GalriBexAssetModule", GalriBexAssetModule.Init, "galribex_assets");
            // Access control is mandatory and starts between the optional diagnostics. Its
            // LocalBlocked flag later cuts off most frame and scene work.
            AccessControlModule.Init();
            InitOptional("GameplayStatisticsModule", GameplayStatisticsModule.Init, "statistics");
            InitOptional("DeveloperSimulationModule", DeveloperSimulationModule.Init, "developer_simulation");

            // Modules.BulletFX
            BulletFXModule.Init();

            // Modules.VisualFX
            InitOptional("VisualFXModule", VisualFXModule.Init, "visual_fx");
            // Registered with no update names, so its availability matters only to the steps and
            // settings that use the name "WorldBloodModule".
            InitOptional("WorldBloodModule", WorldBloodModule.Init);
            GrabDotVisibilityModule.Init();

            // Modules.Ballistics
            BallisticsModule.Init();

            // Modules.Combat
            WeaponNormalizerModule.Init();
            WeaponRealismModule.Init();
            InitOptional("GrassDisturbance", GrassDisturbance.Init, "grass_disturbance");
            InitOptional("WarTerrainCloth", WarTerrainCloth.Init, "war_cloth");
            InitOptional("WarTerrainVfx", WarTerrainVfx.Init, "war_vfx");
            InitOptional("WarTerrainTrees", WarTerrainTrees.Init, "war_trees");
            InitOptional("WarTerrainWalls", WarTerrainWalls.Init, "war_walls");
            InitOptional("SnowTrails", SnowTrails.Init, "snow_trails");
            WeaponJammingModule.Init();
            WeaponHandlingDynamicsModule.Init();
            MagazineHandlingModule.Init();
            RecoilDynamicsModule.Init();
            ArmsStaminaModule.Init();
            // No update names are registered. Its only use in this class is the shutdown cleanup.
            InitOptional("MapFogRendering", MapFogRendering.Init);
            InitOptional("ScopeRenderIsolationModule", ScopeRenderIsolationModule.Init, "scope_rendering");
            ExplosionModule.Init();

            // Modules.SoundFramework
            InitOptional("GunshotAcousticsModule", GunshotAcousticsModule.Init, "gunshot_acoustics");
            InitOptional("GrenadeAudioFixModule", GrenadeAudioFixModule.Init, "grenade_audio");
            InitOptional("WeaponFoleyAudioModule", WeaponFoleyAudioModule.Init, "weapon_foley_audio");
            InitOptional("AmbienceModule", AmbienceModule.Init, "ambience_audio");

            // Modules.FusionSync
            FusionSyncModule.Init();
            FusionNativeAdmissionModule.Init();
            FusionInventoryReadinessModule.Init();
            FusionSpawnCompletionModule.Init();
            InitOptional("WarVfxNetwork", WarVfxNetwork.Init, "war_vfx_network");

            // Owns "wall_network", which OnUpdate runs ahead of the performance frame together
            // with the terrain updates.
            InitOptional("WallNetwork", WallNetwork.Init, "wall_network");

            // Modules.Diagnostics
            InitOptional("WeaponVisibilityDiagnostics", WeaponVisibilityDiagnostics.Init, "weapon_visibility_diagnostics");

            // Modules.FusionSync
            SquadRadioModule.Init();
            FusionVoicePrivacyModule.Init();
            InitOptional("MagazineVisibilityModule", MagazineVisibilityModule.Init, "magazine_visibility");

            // Modules.Medical
            MedicalModule.Init();
            PlayerLifecycleModule.Init();

            // Modules.Slings
            GunSlingModule.Init();

            FallDamageModule.Init();

            // Modules.Milsim
            MilsimModule.Init();
            MilsimHandheldFlags.Init();

            PlayerFlags.Init();
            VehicleDamageModule.Init();
            PlatformRegistry.Init();
            DroneHitboxModule.Init();
            LoadoutWeightModule.Init();
            MovementBoundary.Init();
            MovementController.Init();
            PlayerFreezeModule.Init();
            GalriBexCloudSyncModule.Init();

            // Modules.Corpses
            CorpseModule.Init();

            // Modules.Admin
            AdminControlModule.Init();
            GalriBexUIModule.Init();
            // Runs before _initializationComplete is set, so every available module receives the
            // current settings before its first frame. ApplyRuntimeSetting does not check the
            // flag.
            ApplyRuntimeSettingsIfNeeded();

            // The level-loaded and level-loading handlers go through RunStep, which does nothing
            // until initialization has completed.
            Hooking.OnLevelLoaded += OnBoneLibLevelLoaded;
            Hooking.OnLevelLoading += MilsimHandheldFlags.OnLevelLoading;
            Hooking.OnLevelLoading += GunSlingModule.OnLevelLoading;
            Hooking.OnLevelLoading += OnFusionInventoryLevelLoading;
            // These two hooks are added only if their optional modules initialized. The
            // unconditional removal at shutdown is harmless when a hook was never added.
            if (Initialization.Available("GrassDisturbance"))
                Hooking.OnLevelLoading += GrassDisturbance.OnLevelLoading;
            if (Initialization.Available("SnowTrails"))
                Hooking.OnLevelLoading += SnowTrails.OnLevelLoading;
            // Set last, which opens every update and scene handler at once. Any exception thrown
            // earlier leaves it false for the rest of the session.
            _initializationComplete = true;
        }

        private static bool _initializationComplete;

        /// <summary>
        /// Runs once per frame in three tiers. Services and access checks always run. When the
        /// local player is blocked, the frame ends early after access work. When the mod is
        /// disabled, gameplay modules are skipped. Every early return calls EndPerformanceFrame to
        /// close the frame that BeginPerformanceFrame opened.
        /// </summary>
        public override void OnUpdate()
        {
            if (!_initializationComplete)
                return;

            // The shared clock advances before any module reads it this frame.
            GalriBexClock.Tick();
            DiagnosticLog.Update();
            // Terrain decoration runs before the shared performance frame.
            RunModule("grass_disturbance", GrassDisturbance.Update);
            RunModule("war_cloth", WarTerrainCloth.Update);
            RunModule("war_vfx", WarTerrainVfx.Update);
            RunModule("war_trees", WarTerrainTrees.Update);
            RunModule("war_walls", WarTerrainWalls.Update);
            RunModule("wall_network", WallNetwork.Update);
            RunModule("snow_trails", SnowTrails.Update);

            // The performance frame covers the module updates below.
            BeginPerformanceFrame();
            // From here to the blocked check, modules run even for a blocked player. This covers
            // platform, install, access, cloud access-list and blacklist-screen work.
            RunModule("platforms", PlatformRegistry.Update);
            RunModule("install_handshake", GalriBexInstallModule.Update);
            RunModule("access", AccessControlModule.Update);
            RunModule("fusion_inventory_readiness", FusionInventoryReadinessModule.Update);
            RunModule("fusion_spawn_completion", FusionSpawnCompletionModule.Update);
            RunModule("war_vfx_network", WarVfxNetwork.Update);
            RunModule("weapon_visibility_diagnostics", WeaponVisibilityDiagnostics.Update);
            RunModule("autoupdate", ModAutoUpdateModule.Update);
            RunModule("galribex_assets", GalriBexAssetModule.Update);
            RunModule("handheld_flags", MilsimHandheldFlags.Update);
            RunModule("access_list", GalriBexCloudSyncModule.PumpAccessList);
            RunModule("memory", MemoryReclaimModule.Update);
            RunModule("access_screen", BlacklistScreen.Update);
            // Only the teardown flag from ConsumeBlockTeardown decides whether settings are
            // forced. Otherwise they apply only when StateVersion changed, so disabled-state
            // callbacks can still reach modules while blocked.
            if (AccessControlModule.LocalBlocked) {
                RunModule("blacklist_screen",
                    () => ApplyRuntimeSettingsIfNeeded(AccessControlModule.ConsumeBlockTeardown()));
                EndPerformanceFrame();
                return;
            }
            // UI, bounds diagnostics and settings still run when the mod is disabled. A toggle
            // made from the UI then changes StateVersion and is applied on this same path.
            RunModule("ui", GalriBexUIModule.Update);
            RunModule("bounds_diagnostics", OutOfBoundsDiagnostics.Update);
            // Without force this returns at once when the version is unchanged. After a failed
            // callback the stored version stays behind, so this line retries every frame until all
            // callbacks succeed.
            RunModule("runtime_settings", () => ApplyRuntimeSettingsIfNeeded());
            // Gameplay modules below run only while the mod is enabled. A disabled mod still
            // receives its teardown callbacks through ApplyRuntimeSettingsIfNeeded.
            if (!GalriBexRuntime.ModEnabled) {
                EndPerformanceFrame();
                return;
            }
            RunModule("bullet_fx", BulletFXModule.Update);
            RunModule("visual_fx", VisualFXModule.Update);
            RunModule("grab_dots", GrabDotVisibilityModule.Update);
            RunModule("ballistics", BallisticsModule.Update);
            RunModule("weapon_normalizer", WeaponNormalizerModule.Update);
            RunModule("weapon_realism", WeaponRealismModule.Update);
            RunModule("weapon_jamming", WeaponJammingModule.Update);
            RunModule("magazine_handling", MagazineHandlingModule.Update);
            RunModule("recoil", RecoilDynamicsModule.Update);
            RunModule("arms_stamina", ArmsStaminaModule.Update);
            RunModule("scope_rendering", ScopeRenderIsolationModule.Update);
            RunModule("explosions", ExplosionModule.Update);
            RunModule("developer_simulation", DeveloperSimulationModule.Update);
            RunModule("gunshot_acoustics", GunshotAcousticsModule.Update);
            RunModule("audio_registry", SceneAudioSourceRegistry.Update);
            RunModule("grenade_audio", GrenadeAudioFixModule.Update);
            RunModule("weapon_foley_audio", WeaponFoleyAudioModule.Update);
            RunModule("ambience_audio", AmbienceModule.Update);
            // Fusion work is multiplayer-only.
            if (GalriBexRuntime.IsMultiplayerMode)
            {
                // Runs only in multiplayer. Their gates are still checked, so a failed optional
                // module such as MagazineVisibilityModule stays off in this case as well.
                RunModule("fusion", FusionSyncModule.Update);
                RunModule("squad_radio", SquadRadioModule.Update);
                RunModule("magazine_visibility", MagazineVisibilityModule.Update);
            }
            RunModule("admin", AdminControlModule.Update);
            RunModule("medical", MedicalModule.Update);
            RunModule("player_lifecycle", PlayerLifecycleModule.Update);
            RunModule("gun_slings", GunSlingModule.Update);
            RunModule("milsim", MilsimModule.Update);
            RunModule("milsim_staging", MilsimStagingModule.Update);
            RunModule("vehicle_damage", VehicleDamageModule.Update);
            RunModule("localization_text", LocalizationText.Update);
            RunModule("drone_hitbox", DroneHitboxModule.Update);
            RunModule("statistics", GameplayStatisticsModule.Update);
            RunModule("match_record", MatchRecordModule.Update);
            RunModule("weight", LoadoutWeightModule.Update);
            RunModule("weapon_stance", WeaponStance.Update);
            RunModule("locomotion_diagnostics", MovementController.UpdateDiagnostics);
            RunModule("player_freeze", PlayerFreezeModule.Update);
            RunModule("fall_damage", FallDamageModule.Update);
            RunModule("cloud", GalriBexCloudSyncModule.Update);
            RunModule("corpses", CorpseModule.Update);
            // Before telemetry, which is the final update consumer in the frame.
            RunModule("respawn_visibility", RespawnVisibilityModule.Update);
            // Telemetry runs last among the timed modules, after respawn visibility, so it sees
            // this frame's finished state.
            RunModule("telemetry", DiagnosticsTelemetry.Update);
            EndPerformanceFrame();
        }

        /// <summary>
        /// Every timed module call comes through here. It skips unavailable names, times the call
        /// when profiling is available, isolates exceptions, and clears the failure mark on the
        /// next success. An update that keeps throwing is logged on each frame it throws.
        /// </summary>
        private static void RunModule(string name, Action update)
        {
            if (!UpdateAvailable(name))
                return;
            var performanceEnabled = Initialization.Available("PerformanceDiagnostics");
            // Zero is only a placeholder start time. It is never passed to EndModule, because the
            // same flag guards both calls.
            var started = performanceEnabled ? PerformanceDiagnostics.BeginModule() : 0L;
            try
            {
                update();
                // A Remove that returns true means the previous run under this name failed, so
                // exactly one recovery log follows a run of failures.
                if (FailedModules.Remove(name))
                    DiagnosticLog.Recovered(name, "update",
                        "MODULE_UPDATE_RECOVERED",
                        "action=normal_updates_resumed");
            }
            catch (Exception error)
            {
                ReportModuleFailure(name, error);
            }
            finally
            {
                // The flag captured before the call decides whether timing ends, so a module that
                // throws is still timed.
                if (performanceEnabled)
                    PerformanceDiagnostics.EndModule(name, started);
            }
        }

        /// <summary>
        /// Shared by updates, steps, cleanups and settings callbacks. The counter key and the
        /// FailedModules entry use the caller's name, while the log phase is always "update".
        /// </summary>
        private static void ReportModuleFailure(string name, Exception error)
        {
            if (Initialization.Available("PerformanceDiagnostics"))
                PerformanceDiagnostics.Increment("core.module_failed." + name, 1);
            // Adding a name already present changes nothing, so repeated failures leave one entry
            // for the next success to clear.
            FailedModules.Add(name);
            DiagnosticLog.Failure(name, "update",
                "MODULE_UPDATE_FAILED",
                "action=failed_step_isolated retry=next_scheduled_step other_modules=continue", error);
        }

        /// <summary>
        /// Uses the same three gates as the gameplay part of OnUpdate. The names carry a "_late"
        /// suffix, so their failures are tracked apart from the frame update versions.
        /// </summary>
        public override void OnLateUpdate()
        {
            if (!_initializationComplete || AccessControlModule.LocalBlocked || !GalriBexRuntime.ModEnabled)
                return;
            RunModule("bullet_fx_late", BulletFXModule.LateUpdate);
            // This is the same RespawnVisibilityModule.Update that OnUpdate runs, called a second
            // time later in the frame under its own failure name.
            RunModule("respawn_visibility_late", RespawnVisibilityModule.Update);
            RunModule("gun_slings_late", GunSlingModule.LateUpdate);
        }

        /// <summary>
        /// Physics-step work, with the same gates as OnLateUpdate. "bounds_diagnostics_fixed"
        /// resolves through OptionalUpdateOwners to OutOfBoundsDiagnostics.
        /// </summary>
        public override void OnFixedUpdate()
        {
            if (!_initializationComplete || AccessControlModule.LocalBlocked || !GalriBexRuntime.ModEnabled)
                return;
            RunModule("player_lifecycle_fixed", PlayerLifecycleModule.FixedUpdate);
            RunModule("gun_slings_fixed", GunSlingModule.FixedUpdate);
            RunModule("locomotion_fixed", MovementController.FixedUpdate);
            RunModule("bounds_diagnostics_fixed", OutOfBoundsDiagnostics.FixedUpdate);
            RunModule("recoil_fixed", RecoilDynamicsModule.FixedUpdate);
        }

        /// <summary>
        /// Scene load notifies terrain and platform modules. Unload and initialization call the
        /// same SceneChanged methods under different step names, so each event's failures are
        /// logged separately.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            RunStep(nameof(WarTerrainVfx) + ".SceneLoaded", WarTerrainVfx.SceneChanged);
            RunStep(nameof(WarTerrainTrees) + ".SceneLoaded", WarTerrainTrees.SceneChanged);
            RunStep(nameof(WarTerrainWalls) + ".SceneLoaded", WarTerrainWalls.SceneChanged);
            RunStep("Platforms.SceneLoaded", PlatformRegistry.SceneChanged);
        }

        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            RunStep(nameof(WarTerrainVfx) + ".SceneUnloaded", WarTerrainVfx.SceneChanged);
            RunStep(nameof(WarTerrainTrees) + ".SceneUnloaded", WarTerrainTrees.SceneChanged);
            RunStep(nameof(WarTerrainWalls) + ".SceneUnloaded", WarTerrainWalls.SceneChanged);
            RunStep("Platforms.SceneUnloaded", PlatformRegistry.SceneChanged);
        }

        /// <summary>
        /// Per-scene reset and ready sequence. Access and blacklist steps run before the
        /// LocalBlocked check, and a blocked player gets none of the gameplay scene setup or the
        /// forced settings pass at the end.
        /// </summary>
        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            // The clock resyncs before any module's scene-ready logic reads it.
            GalriBexClock.Resync();
            RunStep("FusionInventoryReadiness.SceneReady",
                () => FusionInventoryReadinessModule.Reset("scene_ready"));
            RunStep("FusionSpawnCompletion.SceneReady",
                () => FusionSpawnCompletionModule.Reset("scene_ready"));
            RunStep(nameof(WarVfxNetwork) + ".SceneReady",
                () => WarVfxNetwork.Reset("scene_ready"));
            RunStep(nameof(WeaponVisibilityDiagnostics) + ".SceneReady",
                () => WeaponVisibilityDiagnostics.Reset("scene_ready"));
            RunStep(nameof(WarTerrainVfx) + ".ContentInitialized", WarTerrainVfx.SceneChanged);
            RunStep(nameof(WarTerrainTrees) + ".ContentInitialized", WarTerrainTrees.SceneChanged);
            RunStep(nameof(WarTerrainWalls) + ".ContentInitialized", WarTerrainWalls.SceneChanged);
            RunStep("Platforms.ContentInitialized", PlatformRegistry.SceneChanged);

            // Diagnostics get the scene name before the access check, so they record scenes for
            // blocked players as well.
            RunStep(nameof(DiagnosticsTelemetry),
                () => DiagnosticsTelemetry.OnSceneReady(sceneName));
            RunStep(nameof(OutOfBoundsDiagnostics), OutOfBoundsDiagnostics.OnSceneReady);
            RunStep(nameof(PerformanceDiagnostics),
                () => PerformanceDiagnostics.OnSceneReady(sceneName));
            RunStep(nameof(AccessControlModule), AccessControlModule.OnSceneReady);
            RunStep(nameof(BlacklistScreen), BlacklistScreen.OnSceneReady);
            // Returning here also skips the forced settings pass at the end of this method.
            if (AccessControlModule.LocalBlocked)
                return;
            RunStep(nameof(BulletFXModule), BulletFXModule.OnSceneReady);
            RunStep(nameof(VisualFXModule), VisualFXModule.OnSceneReady);
            RunStep(nameof(WorldBloodModule), WorldBloodModule.OnSceneReady);
            RunStep(nameof(GrabDotVisibilityModule), GrabDotVisibilityModule.OnSceneReady);
            RunStep(nameof(BallisticsModule), BallisticsModule.OnSceneReady);
            RunStep(nameof(WeaponNormalizerModule),
                () => WeaponNormalizerModule.OnSceneReady(sceneName));
            RunStep(nameof(WeaponRealismModule), WeaponRealismModule.OnSceneReady);
            RunStep(nameof(WeaponJammingModule), WeaponJammingModule.OnSceneReady);
            RunStep(nameof(RecoilDynamicsModule), RecoilDynamicsModule.OnSceneReady);
            RunStep(nameof(ArmsStaminaModule), ArmsStaminaModule.OnSceneReady);
            RunStep(nameof(ScopeRenderIsolationModule), ScopeRenderIsolationModule.OnSceneReady);
            RunStep(nameof(ExplosionModule), ExplosionModule.OnSceneReady);
            RunStep(nameof(DeveloperSimulationModule), DeveloperSimulationModule.OnSceneReady);
            RunStep(nameof(BlastCover), BlastCover.Reset);
            RunStep(nameof(GunshotAcousticsModule), GunshotAcousticsModule.OnSceneReady);
            RunStep(nameof(SceneAudioSourceRegistry), SceneAudioSourceRegistry.OnSceneReady);
            RunStep(nameof(GrenadeAudioFixModule), GrenadeAudioFixModule.OnSceneReady);
            RunStep(nameof(WeaponFoleyAudioModule), WeaponFoleyAudioModule.OnSceneReady);
            RunStep(nameof(AmbienceModule), AmbienceModule.OnSceneReady);
            // Multiplayer-only scene setup. The readiness and spawn resets above run regardless of
            // mode.
            if (GalriBexRuntime.IsMultiplayerMode)
            {
                RunStep(nameof(FusionSyncModule), () => FusionSyncModule.OnSceneReady(sceneName));
                RunStep(nameof(SquadRadioModule), SquadRadioModule.OnSceneReady);
                RunStep(nameof(ContentFaultDiagnostics), ContentFaultDiagnostics.OnSceneReady);
                RunStep(nameof(FusionVoicePrivacyModule), FusionVoicePrivacyModule.OnSceneReady);
                RunStep(nameof(MagazineVisibilityModule), MagazineVisibilityModule.OnSceneReady);
            }
            RunStep(nameof(MagazineHandlingModule), MagazineHandlingModule.OnSceneReady);
            RunStep(nameof(MedicalModule), () => MedicalModule.OnSceneReady(sceneName));
            RunStep(nameof(PlayerLifecycleModule), () => PlayerLifecycleModule.OnSceneReady(sceneName));
            RunStep(nameof(MilsimModule), () => MilsimModule.OnSceneReady(sceneName));
            RunStep(nameof(MilsimStagingModule), () => MilsimStagingModule.Reset("scene_ready"));
            RunStep(nameof(MatchRecordModule), () => MatchRecordModule.OnSceneReady(sceneName));
            RunStep(nameof(VehicleDamageModule), VehicleDamageModule.OnSceneReady);
            RunStep(nameof(DroneHitboxModule), DroneHitboxModule.OnSceneReady);
            RunStep(nameof(GameplayStatisticsModule), GameplayStatisticsModule.OnSceneReady);
            RunStep(nameof(LoadoutWeightModule), LoadoutWeightModule.OnSceneReady);
            RunStep(nameof(MovementController), MovementController.OnSceneReady);
            RunStep(nameof(PlayerFreezeModule), PlayerFreezeModule.OnSceneReady);
            RunStep(nameof(FallDamageModule), FallDamageModule.OnSceneReady);
            RunStep(nameof(CorpseModule), CorpseModule.OnSceneReady);
            // The forced settings pass follows last, so every module has finished its scene-ready
            // work before settings are reapplied.
            RunStep(nameof(GalriBexUIModule), GalriBexUIModule.OnSceneReady);
            // Reapply the runtime settings for the new scene.
            RunStep("RuntimeSettings", () => ApplyRuntimeSettingsIfNeeded(true));
        }

        /// <summary>
        /// Gate for event-driven work. It does nothing before initialization completes, then asks
        /// Initialization.Available with the step's own name, which for most steps is a class name
        /// or a dotted step name and not an update name.
        /// </summary>
        private static void RunStep(string name, Action step)
        {
            if (!_initializationComplete || !Initialization.Available(name))
                return;
            try
            {
                step();
                // The recovery is logged as "update" even though this is a scene or lifecycle
                // step, because both share FailedModules and the log format.
                if (FailedModules.Remove(name))
                    DiagnosticLog.Recovered(name, "update",
                        "MODULE_STEP_RECOVERED",
                        "action=scene_or_lifecycle_step_completed");
            }
            catch (Exception error)
            {
                ReportModuleFailure(name, error);
            }
        }

        /// <summary>
        /// Runs while the application is quitting and before OnDeinitializeMelon. The match is
        /// ended first, then pending uploads are flushed, both through RunStep.
        /// </summary>
        public override void OnApplicationQuit()
        {
            RunStep(nameof(MatchRecordModule),
                () => MatchRecordModule.OnMatchEnded("quit"));
            // Flush pending uploads before the process exits.
            RunStep(nameof(GalriBexCloudSyncModule),
                GalriBexCloudSyncModule.FlushPendingUploadsForQuit);
        }

        // OnDeinitializeMelon — clean up on app quit (game close, not level unload).
        public override void OnDeinitializeMelon()
        {
            // Shutdown path. RunCleanup ignores both gates, so every cleanup runs even for modules
            // that failed to initialize, and each failure is contained so the remaining cleanups
            // still execute.
            RunCleanup(nameof(WallNetwork), WallNetwork.Shutdown);
            RunCleanup(nameof(MilsimModule), () => MilsimModule.StopSessionForLifecycle("game_quit", "quit"));
            RunCleanup(nameof(MilsimHandheldFlags), MilsimHandheldFlags.Shutdown);
            // The hooks are removed before the terrain modules shut down, so a level event
            // arriving mid-shutdown does not reach a module that is partly torn down.
            Hooking.OnLevelLoaded -= OnBoneLibLevelLoaded;
            Hooking.OnLevelLoading -= MilsimHandheldFlags.OnLevelLoading;
            Hooking.OnLevelLoading -= GunSlingModule.OnLevelLoading;
            Hooking.OnLevelLoading -= OnFusionInventoryLevelLoading;
            // Removing a delegate that was never added leaves the event unchanged, so this needs
            // no availability check.
            Hooking.OnLevelLoading -= GrassDisturbance.OnLevelLoading;
            Hooking.OnLevelLoading -= SnowTrails.OnLevelLoading;
            RunCleanup(nameof(GrassDisturbance), GrassDisturbance.Shutdown);
            RunCleanup(nameof(WarTerrainCloth), WarTerrainCloth.Shutdown);
            RunCleanup(nameof(WarTerrainVfx), WarTerrainVfx.Shutdown);
            RunCleanup(nameof(WarTerrainTrees), WarTerrainTrees.Shutdown);
            RunCleanup(nameof(WarTerrainWalls), WarTerrainWalls.Shutdown);
            RunCleanup(nameof(PlatformRegistry), PlatformRegistry.Shutdown);
            RunCleanup(nameof(SnowTrails), SnowTrails.Shutdown);
            // Reset here uses the "game_quit" reason, while scene and runtime paths pass
            // "scene_ready" or "mod_disabled".
            RunCleanup(nameof(MilsimStagingModule), () => MilsimStagingModule.Reset("game_quit"));
            RunCleanup(nameof(RespawnVisibilityModule), RespawnVisibilityModule.Reset);
            RunCleanup(nameof(FusionInventoryReadinessModule), () => FusionInventoryReadinessModule.Reset("shutdown"));
            RunCleanup(nameof(FusionSpawnCompletionModule), () => FusionSpawnCompletionModule.Reset("shutdown"));
            RunCleanup(nameof(WarVfxNetwork), () => WarVfxNetwork.Reset("shutdown"));
            RunCleanup(nameof(WeaponVisibilityDiagnostics), () => WeaponVisibilityDiagnostics.Reset("shutdown"));
            RunCleanup(nameof(GalriBexUIModule), GalriBexUIModule.Shutdown);
            RunCleanup(nameof(MapFogRendering) + ".Shutdown", MapFogRendering.Shutdown);
            RunCleanup(nameof(CorpseModule), CorpseModule.ClearAll);
            RunCleanup(nameof(MilsimSpawnCrates), MilsimSpawnCrates.Clear);
            RunCleanup(nameof(GunSlingModule), GunSlingModule.Shutdown);
            RunCleanup(nameof(PlayerLifecycleModule), PlayerLifecycleModule.Shutdown);
            RunCleanup(nameof(GunshotAcousticsModule), GunshotAcousticsModule.Shutdown);
            RunCleanup(nameof(GalriBexCloudSyncModule), GalriBexCloudSyncModule.Shutdown);
            RunCleanup(nameof(GameplayStatisticsModule), GameplayStatisticsModule.Shutdown);
            // Profiling shuts down before several later cleanups. ReportModuleFailure still checks
            // the initialization gate, not shutdown state, before incrementing counters.
            RunCleanup(nameof(PerformanceDiagnostics), PerformanceDiagnostics.Shutdown);
            RunCleanup(nameof(OutOfBoundsDiagnostics), OutOfBoundsDiagnostics.Shutdown);
            RunCleanup(nameof(GrabDotVisibilityModule), GrabDotVisibilityModule.Shutdown);
            RunCleanup(nameof(DeveloperSimulationModule), DeveloperSimulationModule.Shutdown);
            // The logging services shut down last, so failures from the earlier cleanups are
            // reported through ReportModuleFailure before DiagnosticLog.Shutdown runs.
            RunCleanup(nameof(DiagnosticLog), DiagnosticLog.Shutdown);
            RunCleanup(nameof(DiagnosticsTelemetry), DiagnosticsTelemetry.Shutdown);
        }

        /// <summary>
        /// Unlike RunStep, this ignores _initializationComplete and the initialization gate, and it
        /// never logs recovery.
        /// </summary>
        private static void RunCleanup(string name, Action cleanup)
        {
            try
            {
                cleanup();
            }
            catch (Exception error)
            {
                // Reporting can itself throw during shutdown, for example once logging is torn
                // down, and that exception is discarded so the next cleanup still runs.
                try { ReportModuleFailure(name, error); } catch { }
            }
        }

        /// <summary>
        /// BoneLib level-loading handler. The LevelInfo is unused, and each network and readiness
        /// module resets with the "level_loading" reason, the same set that scene initialization
        /// resets with "scene_ready".
        /// </summary>
        private static void OnFusionInventoryLevelLoading(LevelInfo _)
        {
            RunStep(nameof(FusionInventoryReadinessModule) + ".LevelLoading",
                () => FusionInventoryReadinessModule.Reset("level_loading"));
            RunStep(nameof(FusionSpawnCompletionModule) + ".LevelLoading",
                () => FusionSpawnCompletionModule.Reset("level_loading"));
            RunStep(nameof(WarVfxNetwork) + ".LevelLoading",
                () => WarVfxNetwork.Reset("level_loading"));
            RunStep(nameof(WeaponVisibilityDiagnostics) + ".LevelLoading",
                () => WeaponVisibilityDiagnostics.Reset("level_loading"));
        }

        /// <summary>
        /// BoneLib level-loaded handler. It refreshes level-bound modules, builds a level identity,
        /// compares it with the previous one, and then takes one of three paths: first load, a
        /// change to a different level, or a rebuild of the same level.
        /// </summary>
        private static void OnBoneLibLevelLoaded(LevelInfo info)
        {
            RunStep(nameof(WarTerrainCloth), WarTerrainCloth.OnLevelLoaded);
            RunStep(nameof(WarTerrainVfx), WarTerrainVfx.OnLevelLoaded);
            RunStep(nameof(WarTerrainTrees), WarTerrainTrees.OnLevelLoaded);
            RunStep(nameof(WarTerrainWalls), WarTerrainWalls.OnLevelLoaded);
            RunStep("Platforms", PlatformRegistry.OnLevelLoaded);
            RunStep(nameof(GrassDisturbance) + ".LevelReady", GrassDisturbance.OnLevelReady);
            RunStep(nameof(SnowTrails) + ".LevelReady", SnowTrails.OnLevelReady);
            RunStep(nameof(MovementController) + ".LevelReady", MovementController.OnSceneReady);
            RunStep(nameof(LoadoutWeightModule) + ".LevelReady", LoadoutWeightModule.OnSceneReady);

            // A blank or missing title becomes "Unknown level", and a blank barcode becomes empty.
            // Both are trimmed, so stray whitespace does not create a new identity.
            var title = string.IsNullOrWhiteSpace(info.title) ? "Unknown level" : info.title.Trim();
            var barcode = string.IsNullOrWhiteSpace(info.barcode) ? "" : info.barcode.Trim();
            // Example: title "Range" with barcode "A.B" gives "Range [A.B]". A blank barcode gives
            // just "Range".
            var identity = barcode.Length == 0 ? title : title + " [" + barcode + "]";
            var previousIdentity = _lastPlayableLevelIdentity;
            // False on the first load because previousIdentity is empty. The comparison is
            // ordinal, so identities that differ only in letter case count as different levels.
            var sameIdentity = previousIdentity.Length > 0
                && string.Equals(previousIdentity, identity, StringComparison.Ordinal);
            // Stored before any identity-dependent step runs, so a failure in those steps does not
            // hold back the comparison on the next load.
            _lastPlayableLevelIdentity = identity;

            RunStep(nameof(GunSlingModule) + ".LevelReady", GunSlingModule.OnLevelReady);
            // Prefers the barcode as the level key and falls back to the title when the barcode is
            // blank.
            RunStep(nameof(MilsimHandheldFlags) + ".LevelReady",
                () => MilsimHandheldFlags.OnLevelReady(barcode.Length > 0 ? barcode : title));
            RunStep(nameof(MedicalQuickMenu) + ".LevelReady", MedicalQuickMenu.OnSceneReady);
            // A change to a different level stops the previous session; the same
            // level loading again is treated as a rebuild further below.
            if (!sameIdentity && previousIdentity.Length > 0)
                RunStep(nameof(MilsimModule),
                    () => MilsimModule.StopSessionForLifecycle("level_changed", "level_changed"));
            RunStep(nameof(GrabDotVisibilityModule), GrabDotVisibilityModule.OnLevelReady);
            // Runs after any level-change stop, so the old session is closed before the new level
            // is reported to MilsimModule.
            RunStep(nameof(MilsimModule),
                () => MilsimModule.OnPlayableLevelReady(title, barcode));
            // Unlike the scene-initialized path, this call is not inside the IsMultiplayerMode
            // check, and it passes the level title, not the scene name.
            RunStep(nameof(FusionSyncModule), () => FusionSyncModule.OnSceneReady(title));
            RunStep(nameof(DiagnosticsTelemetry) + ".LevelReady",
                () => DiagnosticsTelemetry.OnPlayableLevelReady(identity));
            RunStep(nameof(PerformanceDiagnostics) + ".LevelReady",
                () => PerformanceDiagnostics.OnPlayableLevelReady(identity));
            RunStep(nameof(MatchRecordModule) + ".LevelReady",
                () => MatchRecordModule.OnPlayableLevelReady(title));
            // Uses forceCapture false on every level load, including a rebuild of the same level.
            RunStep("CloudSync.LevelReady",
                () => GalriBexCloudSyncModule.OnPlayableLevelReady(info, forceCapture: false));
            // Only a reload of the same identity continues. The first load and a change of level
            // stop here.
            if (!sameIdentity)
                return;
            // Example: reloading "Range [A.B]" produces the reason "BONELAB rebuilt the current
            // level (Range [A.B])".
            var rebuildReason = "BONELAB rebuilt the current level (" + identity + ")";
            RunStep(nameof(PlayerLifecycleModule), () => PlayerLifecycleModule.OnLevelRebuilt(rebuildReason));
            RunStep(nameof(MedicalModule), () => MedicalModule.OnLevelRebuilt(rebuildReason));
            RunStep(nameof(MilsimModule), () => MilsimModule.OnLevelRebuilt(rebuildReason));
        }

        /// <summary>
        /// Settings callbacks are skipped when their name is unavailable, and otherwise run through
        /// RuntimeSettings under that name. The ".Disable" suffixed names are gated and tracked
        /// separately from the module's main callback.
        /// </summary>
        private static void ApplyRuntimeSetting(string name, Action apply)
        {
            if (Initialization.Available(name))
                RuntimeSettings.Run(name, apply);
        }

        /// <summary>
        /// Settings are applied only when GalriBexRuntime.StateVersion differs from the last fully
        /// applied version, unless forced. This runs at startup, every frame through
        /// "runtime_settings", on the blocked path with the teardown flag, and with force on every
        /// scene initialization.
        /// </summary>
        private static void ApplyRuntimeSettingsIfNeeded(bool force = false)
        {
            // Worked case: applied 5 with StateVersion 5 returns here. StateVersion 6 proceeds,
            // and if it becomes 7 during the callbacks, the stored version becomes 6, so the next
            // frame applies 7.
            if (!force && _appliedRuntimeVersion == GalriBexRuntime.StateVersion)
                return;
            // Capture once so every consumer applies the same generation.
            var targetVersion = GalriBexRuntime.StateVersion;
            // Clearing the stored version makes a failed forced pass retry on later frames even
            // though StateVersion did not change.
            if (force)
                _appliedRuntimeVersion = -1;
            // Begin starts a new pass for this version, and AllSucceeded at the end reports on the
            // callbacks run since then.
            RuntimeSettings.Begin(targetVersion, force, GalriBexClock.Now);

            ApplyRuntimeSetting(nameof(BulletFXModule), BulletFXModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(VisualFXModule), VisualFXModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(GrabDotVisibilityModule), GrabDotVisibilityModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(BallisticsModule), BallisticsModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(WeaponNormalizerModule), WeaponNormalizerModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(WeaponRealismModule), WeaponRealismModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(RecoilDynamicsModule), RecoilDynamicsModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(ArmsStaminaModule), ArmsStaminaModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(ExplosionModule), ExplosionModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(DeveloperSimulationModule), DeveloperSimulationModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(GunshotAcousticsModule), GunshotAcousticsModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(FusionSyncModule), FusionSyncModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(MilsimHostAccessModule), MilsimHostAccessModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(SquadRadioModule), SquadRadioModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(FusionVoicePrivacyModule), FusionVoicePrivacyModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(MedicalModule), MedicalModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(PlayerLifecycleModule), PlayerLifecycleModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(MilsimModule), MilsimModule.OnRuntimeSettingsChanged);
            // Teardown callbacks run only when the mod is disabled. A disabled mod stops updating
            // these modules in OnUpdate, so they reset here instead.
            if (!GalriBexRuntime.ModEnabled) {
                ApplyRuntimeSetting(nameof(MilsimStagingModule) + ".Disable",
                    () => MilsimStagingModule.Reset("mod_disabled"));
                ApplyRuntimeSetting(nameof(RespawnVisibilityModule) + ".Disable", RespawnVisibilityModule.Reset);
                ApplyRuntimeSetting(nameof(FusionInventoryReadinessModule) + ".Disable",
                    () => FusionInventoryReadinessModule.Reset("runtime_disabled"));
                ApplyRuntimeSetting(nameof(FusionSpawnCompletionModule) + ".Disable",
                    () => FusionSpawnCompletionModule.Reset("runtime_disabled"));
                ApplyRuntimeSetting(nameof(WarVfxNetwork) + ".Disable",
                    () => WarVfxNetwork.Reset("runtime_disabled"));
            }
            ApplyRuntimeSetting(nameof(VehicleDamageModule), VehicleDamageModule.OnRuntimeSettingsChanged);
            // Gated under this literal dotted name, not a nameof value, so availability and
            // failure tracking use "Modules.Platforms.PlatformRegistry".
            ApplyRuntimeSetting("Modules.Platforms.PlatformRegistry",
                () => PlatformRegistry.OnRuntimeSettingsChanged());
            ApplyRuntimeSetting(nameof(DroneHitboxModule), DroneHitboxModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(LoadoutWeightModule), LoadoutWeightModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(MovementController), MovementController.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(PlayerFreezeModule), PlayerFreezeModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(FallDamageModule), FallDamageModule.OnRuntimeSettingsChanged);
            ApplyRuntimeSetting(nameof(DashboardView), DashboardView.OnRuntimeSettingsChanged);
            // A second disabled-only group. It stops gun slings, the active milsim session,
            // corpses and beacons after the remaining settings callbacks have run.
            if (!GalriBexRuntime.ModEnabled) {
                ApplyRuntimeSetting(nameof(GunSlingModule) + ".Disable",
                    GunSlingModule.OnRuntimeDisabled);
                ApplyRuntimeSetting(nameof(MilsimModule) + ".Disable",
                    () => MilsimModule.StopSessionForLifecycle("mod_disabled", "mod_disabled"));
                ApplyRuntimeSetting(nameof(CorpseModule) + ".Disable", CorpseModule.ClearAll);
                ApplyRuntimeSetting(nameof(MilsimBeacons) + ".Disable", MilsimBeacons.Reset);
            }
            // The stored version advances only after a fully successful pass. Any failed callback
            // leaves it unchanged, so the per-frame call in OnUpdate repeats the pass.
            if (RuntimeSettings.AllSucceeded)
                _appliedRuntimeVersion = targetVersion;
        }
    }
}
