/*
 * Draws an in-world debug overlay for combat, medical and network events using Unity line
 * renderers and TextMeshPro labels. Event hooks such as OnProjectileFired, OnExplosionReported and
 * OnShrapnelWound add "retained" lines that expire on their own, and they add pinned labels and
 * feed rows. Each frame, Update moves live projectile trails forward and fades retained lines,
 * then rebuilds every camera-relative "ambient" layer from a pool that is reused through a cursor.
 * Access needs an administrative role, or admin status plus an allowlisted platform ID. Init must
 * run before any setter, because the setters write the MelonPreferences entries that Init creates.
 * Freezing stops capture and shifts VisualTime so lifetimes pause.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppSLZ.Marrow;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime;
using Il2CppTMPro;
using BoneLib;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.GalriBexUI;

namespace DalvoRo.Modules.Developer
{
    /// <summary>
    /// All state is static and shared by every caller. Retained visuals live in Lines and carry an
    /// expiry time. Ambient visuals live in AmbientLines and Labels, and they are claimed again by
    /// cursor from index zero on every frame.
    /// </summary>
    internal static class DeveloperSimulationModule
    {
        private const ulong PrimaryDeveloperPlatformId = 76561198827148087UL;
        /// <summary>
        /// IsDeveloperAccount checks membership in this set only after AdminControlModule.IsAdmin
        /// holds, so a listed ID alone does not grant access.
        /// </summary>
        private static readonly HashSet<ulong> DeveloperPlatformIds = new() { PrimaryDeveloperPlatformId };
        /// <summary>
        /// When this many trails exist, OnProjectileFired releases the trail with the earliest
        /// StartedAt to make room for the new one.
        /// </summary>
        private const int MaxProjectileTrails = 96;
        /// <summary>
        /// Hard cap on retained line objects. Once it is reached and no slot is free, AcquireLine
        /// returns null and that draw is skipped. A cross costs three slots and a retained sphere
        /// with two rings costs seven.
        /// </summary>
        private const int MaxVisualLines = 256;
        /// <summary>
        /// Once a trail holds this many points, AppendTrailPoint shifts points down from index 1,
        /// so the origin at index 0 stays while the oldest intermediate point is dropped.
        /// </summary>
        private const int MaxTrailPoints = 64;
        private const int RingSegments = 48;
        /// <summary>
        /// A new trail point is kept only if it is at least 8 cm from the previous one. The test
        /// compares squared lengths against 0.0064.
        /// </summary>
        private const float TrailSampleDistance = 0.08f;
        /// <summary>
        /// Events farther than 90 m from the camera are ignored. IsNearViewer compares the squared
        /// distance against 8100. The same value also serves as the maximum radius of a muzzle
        /// acoustic pulse.
        /// </summary>
        private const float MaxVisualizationDistance = 90f;
        /// <summary>
        /// Must equal the number of flags counted in CountEnabledLayers, which is 14, because
        /// telemetry prints the two as "n/total".
        /// </summary>
        internal const int TotalLayerCount = 14;
        private const int MaxAmbientLines = 320;
        private const int MaxLabels = 64;
        private const int MaxPinnedLabels = 32;
        /// <summary>
        /// The final label scale is 0.006 × size × clamp(distance, 1.2, 60). For example, a size
        /// 0.6 label seen from 10 m gets a scale of 0.036.
        /// </summary>
        private const float LabelWorldScale = 0.006f;
        private const int FrameHistory = 90;
        /// <summary>
        /// Frame times are stored divided by this ceiling and clamped to 0–1. A 12.5 ms frame is
        /// stored as 0.5, and anything at 25 ms or more is stored as 1.
        /// </summary>
        private const float FrameGraphCeilingMs = 25f;
        private const float SpeedOfSound = 343f;
        /// <summary>
        /// Drawn acoustic rings expand at 343 × 0.14 ≈ 48 m/s rather than the real speed of sound,
        /// so the front stays visible long enough to follow.
        /// </summary>
        private const float AcousticDrawScale = 0.14f;
        private const int MaxAcousticPulses = 8;
        private const int MaxEventFeedRows = 8;
        /// <summary>
        /// TryRefreshBones reuses BoneCache for this long before it queries the animator again.
        /// </summary>
        private const float BoneRefreshSeconds = 0.75f;

        /// <summary>
        /// The category and its entries are created once in Init. Every Set* method writes its
        /// entry and saves the file, so all of them need Init to have run first.
        /// </summary>
        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<bool> _pMode;
        private static MelonPreferences_Entry<bool> _pProjectiles;
        private static MelonPreferences_Entry<bool> _pShrapnel;
        private static MelonPreferences_Entry<bool> _pBlastVolumes;
        private static MelonPreferences_Entry<bool> _pCoverDamage;
        private static MelonPreferences_Entry<bool> _pLabels;
        private static MelonPreferences_Entry<bool> _pHoloGrid;
        private static MelonPreferences_Entry<bool> _pRigSkeleton;
        private static MelonPreferences_Entry<bool> _pMotion;
        private static MelonPreferences_Entry<bool> _pVitals;
        private static MelonPreferences_Entry<bool> _pTelemetry;
        private static MelonPreferences_Entry<bool> _pNetwork;
        private static MelonPreferences_Entry<bool> _pEventFeed;
        private static MelonPreferences_Entry<bool> _pAcoustics;
        private static MelonPreferences_Entry<bool> _pTrajectory;
        private static MelonPreferences_Entry<int> _pPalette;
        /// <summary>
        /// Retained line pool. Entries stay in the list when released, with InUse set to false and
        /// the object hidden, so AcquireLine can hand them out again.
        /// </summary>
        private static readonly List<VisualLine> Lines = new(MaxVisualLines);
        /// <summary>
        /// Keyed by the projectile's Unity instance ID. If the same instance fires again,
        /// OnProjectileFired replaces its existing trail.
        /// </summary>
        private static readonly Dictionary<int, ProjectileTrail> Projectiles = new();
        /// <summary>
        /// Keys are collected here during enumeration and removed afterwards, because the
        /// dictionary cannot change while it is being iterated.
        /// </summary>
        private static readonly List<int> ProjectileRemove = new(MaxProjectileTrails);
        private static GameObject _root;
        private static Material _lineMaterial;
        /// <summary>
        /// Goes up on every state change a UI might show. Readers compare EventVersion with a
        /// stored value to notice updates.
        /// </summary>
        private static int _eventVersion;
        private static string _lastEvent = "Waiting for a live simulation event";
        private static string _lastBlast = "No blast evaluated";
        private static string _lastWound = "No shrapnel wound";
        /// <summary>
        /// _pausedAt holds the clock reading when freezing began. _pausedSeconds adds up every
        /// completed freeze, and VisualTime subtracts it.
        /// </summary>
        private static float _pausedAt;
        private static float _pausedSeconds;
        /// <summary>
        /// Cycles 6 → 15 → 30 seconds. It is read through the two hold properties when a visual is
        /// created, so changing it affects only new visuals.
        /// </summary>
        internal static int RetentionSeconds { get; private set; } = 6;
        private static float ProjectileHoldSeconds => RetentionSeconds;
        private static float EventHoldSeconds => RetentionSeconds;

        internal static bool ProjectilePathsEnabled { get; private set; } = true;
        internal static bool ShrapnelPathsEnabled { get; private set; } = true;
        internal static bool BlastVolumesEnabled { get; private set; } = true;
        internal static bool CoverDamageEnabled { get; private set; } = true;
        internal static bool LabelsEnabled { get; private set; } = true;
        internal static bool HoloGridEnabled { get; private set; } = true;
        internal static bool RigSkeletonEnabled { get; private set; } = true;
        internal static bool MotionEnabled { get; private set; } = true;
        internal static bool VitalsEnabled { get; private set; } = true;
        internal static bool TelemetryEnabled { get; private set; } = true;
        internal static bool NetworkEnabled { get; private set; } = true;
        internal static bool EventFeedEnabled { get; private set; } = true;
        internal static bool AcousticsEnabled { get; private set; } = true;
        internal static bool TrajectoryEnabled { get; private set; } = true;

        private static readonly List<VisualLine> AmbientLines = new(MaxAmbientLines);
        private static readonly List<VisualLabel> Labels = new(MaxLabels);
        private static readonly List<PinnedLabel> Pinned = new(MaxPinnedLabels);
        /// <summary>
        /// One Il2Cpp array per point count. Push reuses the array for a given count instead of
        /// allocating a new one on every call.
        /// </summary>
        private static readonly Dictionary<int, Il2CppStructArray<Vector3>> PointBuffers = new();
        /// <summary>
        /// A shared staging buffer. Drawing helpers fill it from index 0 and then call Push, which
        /// copies the first count entries. Push clamps count to 192.
        /// </summary>
        private static readonly Vector3[] Scratch = new Vector3[192];
        /// <summary>
        /// Number of ambient lines claimed so far in the current frame. EndAmbientFrame hides every
        /// pooled entry at or beyond this index.
        /// </summary>
        private static int _ambientCursor;
        private static int _labelCursor;
        /// <summary>
        /// Counts NextAmbient requests refused at the cap during this frame. It is reported once in
        /// EndAmbientFrame.
        /// </summary>
        private static int _ambientDropped;

        /// <summary>
        /// Ring buffers of normalized samples. _frameHead points at the newest sample, so
        /// (_frameHead + 1) % FrameHistory is the oldest.
        /// </summary>
        private static readonly float[] FrameSamples = new float[FrameHistory];
        private static readonly float[] SpeedSamples = new float[FrameHistory];
        private static readonly List<AcousticPulse> Pulses = new(MaxAcousticPulses);
        private static readonly List<FeedRow> Feed = new(MaxEventFeedRows);
        private static readonly List<Vector3> MotionTrail = new(64);
        private static int _frameHead;
        /// <summary>
        /// A smoothed horizontal camera heading in degrees. The panels are placed from it so they
        /// do not shake with small head movements.
        /// </summary>
        private static float _hudYaw;
        private static bool _hudYawPrimed;
        private static Vector3 _lastHeadPosition;
        /// <summary>
        /// False until a first head position has been stored. DrawMotion reports zero velocity on
        /// that frame instead of measuring from a stale position.
        /// </summary>
        private static bool _lastHeadValid;
        private static float _smoothedSpeed;
        private static float _ecgPhase;
        private static float _nextMotionSampleAt;
        private static float _nextBoneRefreshAt;
        private static bool _bonesResolved;

        /// <summary>
        /// Consecutive entries form one link (start, end), which gives 16 links. Index 0 is Hips,
        /// and DrawRigSkeleton depends on that to place the hip box.
        /// </summary>
        private static readonly HumanBodyBones[] BonePairs =
        {
            HumanBodyBones.Hips, HumanBodyBones.Spine,
            HumanBodyBones.Spine, HumanBodyBones.Chest,
            HumanBodyBones.Chest, HumanBodyBones.Neck,
            HumanBodyBones.Neck, HumanBodyBones.Head,
            HumanBodyBones.Chest, HumanBodyBones.LeftUpperArm,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm,
            HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
            HumanBodyBones.Chest, HumanBodyBones.RightUpperArm,
            HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm,
            HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
            HumanBodyBones.Hips, HumanBodyBones.LeftUpperLeg,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg,
            HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot,
            HumanBodyBones.Hips, HumanBodyBones.RightUpperLeg,
            HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg,
            HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot,
        };
        /// <summary>
        /// Holds the same index as BonePairs, so BoneCache[i] is the transform for BonePairs[i].
        /// Bones that appear twice are looked up twice.
        /// </summary>
        private static readonly Transform[] BoneCache = new Transform[BonePairs.Length];

        internal static DeveloperPaletteId PaletteId { get; private set; } = DeveloperPaletteId.Spectrum;
        internal static DeveloperPalette Palette => DeveloperPalettes.Get(PaletteId);
        internal static string PaletteName => Palette.Name;
        internal static int AmbientLineCount => _ambientCursor;
        internal static int LabelCount => _labelCursor;

        internal static bool Frozen { get; private set; }

        /// <summary>
        /// Returns clock time minus the total time spent paused. While frozen it stays at the
        /// moment the freeze began, so expiry checks and fades stop. Example: frozen at 100 for 5
        /// s, then resumed at 105, gives _pausedSeconds = 5, so VisualTime goes on from 100.
        /// </summary>
        private static float VisualTime =>
            (Frozen ? _pausedAt : GalriBexClock.Now) - _pausedSeconds;

        /// <summary>
        /// Event hooks record new visuals only while this holds. A frozen scene keeps what it shows
        /// but takes nothing new.
        /// </summary>
        private static bool Capturing => Active && !Frozen;

        internal static string GetDetailLine() => _lastBlast + "\n" + _lastWound;

        internal static void CycleRetention()
        {
            if (!IsAvailable) return;
            // Any value other than 6 or 15, including 30, goes back to 6.
            RetentionSeconds = RetentionSeconds == 6 ? 15 : RetentionSeconds == 15 ? 30 : 6;
            _eventVersion++;
        }

        internal static void SetFrozen(bool value)
        {
            // Ignores calls while the mode is inactive and calls that would not change the state,
            // so _pausedAt is not overwritten by a repeated freeze.
            if (!Active || Frozen == value) return;
            if (value)
            {
                _pausedAt = GalriBexClock.Now;
                // Live trails are cut off at the freeze. They are marked finished without
                // ReportImpact and given a normal hold, so after unfreezing they fade instead of
                // staying open forever.
                foreach (ProjectileTrail trail in Projectiles.Values)
                {
                    trail.Finished = true;
                    trail.Projectile = null;
                    // Frozen is still false here, so VisualTime is the live clock minus past
                    // pauses, and the hold counts from this moment.
                    if (trail.Line != null) trail.Line.ExpiresAt = VisualTime + ProjectileHoldSeconds;
                }
            }
            else
            {
                // Adds the length of the freeze that just ended, so VisualTime continues from
                // where it stopped.
                _pausedSeconds += GalriBexClock.Now - _pausedAt;
            }

            Frozen = value;
            _eventVersion++;
        }

        internal static bool ModeEnabled { get; private set; }
        /// <summary>
        /// A constant false, so only the account checks in IsDeveloperAccount can make IsAvailable
        /// true.
        /// </summary>
        internal static bool IsDeveloperBuild => false;

        /// <summary>
        /// Either an administrative role from access control, or admin status together with a local
        /// platform ID in DeveloperPlatformIds.
        /// </summary>
        internal static bool IsDeveloperAccount =>
            AccountPermissionSubjects.IsAdministrativeRole(AccessControlModule.LocalAccountRole) ||
            (AdminControlModule.IsAdmin && DeveloperPlatformIds.Contains(AdminControlModule.LocalPlatformId));

        internal static string GetAccessLabel()
        {
            if (IsDeveloperBuild) return "DEV BUILD";
            if (!IsDeveloperAccount) return "RESTRICTED";
            return "DEV ACCOUNT";
        }

        internal static bool IsAvailable => IsDeveloperBuild || IsDeveloperAccount;

        /// <summary>
        /// Every condition must hold. If any one fails, Update clears the retained and ambient
        /// visuals on its next call.
        /// </summary>
        internal static bool Active => IsAvailable && ModeEnabled && GalriBexRuntime.ModEnabled && !GalriBexRuntime.CinematicMode;
        internal static int EventVersion => _eventVersion;

        /// <summary>
        /// The checks run from the most basic to the most specific, so the first blocking reason is
        /// what the line reports. Only the live branch counts in-use lines from the pool.
        /// </summary>
        internal static string GetStatusLine()
        {
            if (!IsAvailable) return "Developer access is not available on this client";
            if (!GalriBexRuntime.ModEnabled) return "PAUSED  •  MOD DISABLED";
            if (GalriBexRuntime.CinematicMode) return "PAUSED  •  CINEMATIC MODE HIDES WORLD DIAGNOSTICS";
            if (!ModeEnabled) return "OFF  •  NO WORLD VISUALS ACTIVE";
            int activeLines = 0;
            for (int i = 0; i < Lines.Count; i++) if (Lines[i].InUse) activeLines++;
            return $"{(Frozen ? "FROZEN" : "LIVE")}  •  {Projectiles.Count}/{MaxProjectileTrails} PATHS  •  {activeLines}/{MaxVisualLines} LINES  •  {_ambientCursor}/{MaxAmbientLines} AMBIENT  •  {_labelCursor}/{MaxLabels} LABELS  •  {PaletteName}  •  HOLD {RetentionSeconds}s\n{_lastEvent}";
        }

        /// <summary>
        /// Lists up to the three newest feed rows, newest first, each stamped with its age in
        /// VisualTime. With an empty feed it falls back to _lastEvent.
        /// </summary>
        internal static string GetLastEventLine()
        {
            if (!IsAvailable) return "Developer access is not available on this client";
            if (Feed.Count == 0) return _lastEvent;
            float now = VisualTime;
            System.Text.StringBuilder text = new();
            int rows = Feed.Count < 3 ? Feed.Count : 3;
            for (int i = 0; i < rows; i++)
            {
                if (i > 0) text.Append('\n');
                FeedRow row = Feed[Feed.Count - 1 - i];
                text.Append($"T+{now - row.At:0.0}s   {row.Text}");
            }
            return text.ToString();
        }

        internal static string GetTelemetryLine()
        {
            if (!IsAvailable) return "Developer access is not available on this client";
            float ms = GalriBexClock.UnscaledDelta * 1000f;
            // The FPS figure is skipped for frame times of 0.01 ms or less so the division cannot
            // blow up. Example: 16.7 ms prints as 60 FPS.
            string frame = $"FRAME {ms:0.0} ms  •  {(ms > 0.01f ? 1000f / ms : 0f):0} FPS";
            string layers = $"{CountEnabledLayers()}/{TotalLayerCount} LAYERS ON  •  PALETTE {PaletteName}";
            string counts = $"{_ambientCursor} AMBIENT  •  {_labelCursor} LABELS  •  {Pulses.Count} FRONTS  •  {Feed.Count} FEED ROWS";
            string network = FusionState();
            return frame + "\n" + layers + "\n" + counts + "\n" + network;
        }

        internal static int CountEnabledLayers()
        {
            int count = 0;
            if (ProjectilePathsEnabled) count++;
            if (ShrapnelPathsEnabled) count++;
            if (BlastVolumesEnabled) count++;
            if (CoverDamageEnabled) count++;
            if (TrajectoryEnabled) count++;
            if (AcousticsEnabled) count++;
            if (LabelsEnabled) count++;
            if (HoloGridEnabled) count++;
            if (RigSkeletonEnabled) count++;
            if (MotionEnabled) count++;
            if (VitalsEnabled) count++;
            if (TelemetryEnabled) count++;
            if (NetworkEnabled) count++;
            if (EventFeedEnabled) count++;
            return count;
        }

        /// <summary>
        /// Each entry is created with its default, and any value already stored replaces it. The
        /// stored palette integer is checked in RestorePalette before it is used.
        /// </summary>
        internal static void Init()
        {
            _prefs = MelonPreferences.CreateCategory("GalriBex_DeveloperSimulation");
            _pMode = _prefs.CreateEntry("ModeEnabled", false);
            _pProjectiles = _prefs.CreateEntry("ProjectilePaths", true);
            _pShrapnel = _prefs.CreateEntry("ShrapnelPaths", true);
            _pBlastVolumes = _prefs.CreateEntry("BlastVolumes", true);
            _pCoverDamage = _prefs.CreateEntry("CoverAndDamageRays", true);
            _pLabels = _prefs.CreateEntry("WorldLabels", true);
            _pHoloGrid = _prefs.CreateEntry("HoloGrid", true);
            _pRigSkeleton = _prefs.CreateEntry("RigSkeleton", true);
            _pMotion = _prefs.CreateEntry("MotionVectors", true);
            _pVitals = _prefs.CreateEntry("VitalsMonitor", true);
            _pTelemetry = _prefs.CreateEntry("TelemetryGraphs", true);
            _pNetwork = _prefs.CreateEntry("NetworkOverlay", true);
            _pEventFeed = _prefs.CreateEntry("EventFeed", true);
            _pAcoustics = _prefs.CreateEntry("AcousticFronts", true);
            _pTrajectory = _prefs.CreateEntry("TrajectoryAnalytics", true);
            _pPalette = _prefs.CreateEntry("Palette", 0);
            ModeEnabled = _pMode.Value;
            ProjectilePathsEnabled = _pProjectiles.Value;
            ShrapnelPathsEnabled = _pShrapnel.Value;
            BlastVolumesEnabled = _pBlastVolumes.Value;
            CoverDamageEnabled = _pCoverDamage.Value;
            LabelsEnabled = _pLabels.Value;
            HoloGridEnabled = _pHoloGrid.Value;
            RigSkeletonEnabled = _pRigSkeleton.Value;
            MotionEnabled = _pMotion.Value;
            VitalsEnabled = _pVitals.Value;
            TelemetryEnabled = _pTelemetry.Value;
            NetworkEnabled = _pNetwork.Value;
            EventFeedEnabled = _pEventFeed.Value;
            AcousticsEnabled = _pAcoustics.Value;
            TrajectoryEnabled = _pTrajectory.Value;
            RestorePalette(_pPalette.Value);
            MelonLogger.Msg($"[DeveloperSimulation] Initialized | access {(IsAvailable ? "available" : "restricted")}");
        }

        /// <summary>
        /// Drops every pooled reference and nulls _root without destroying anything. The next draw
        /// call builds a new root through EnsureRoot. The material in _lineMaterial is kept and
        /// reused.
        /// </summary>
        internal static void OnSceneReady()
        {
            Frozen = false;
            _pausedSeconds = 0f;
            _lastBlast = "No blast evaluated";
            _lastWound = "No shrapnel wound";
            _root = null;
            Lines.Clear();
            Projectiles.Clear();
            ProjectileRemove.Clear();
            AmbientLines.Clear();
            Labels.Clear();
            Pinned.Clear();
            PointBuffers.Clear();
            _ambientCursor = 0;
            _labelCursor = 0;
            // Also resets the motion, yaw and bone caches, so the first frame in the new scene
            // does not measure velocity or heading against the previous scene.
            ResetAmbientState();
            _lastEvent = "Waiting for a live simulation event";
            _eventVersion++;
        }

        internal static void OnRuntimeSettingsChanged()
        {
            // Clears right away when a runtime setting turns the mode inactive, instead of waiting
            // for the next Update.
            if (!Active) ClearVisuals(false);
        }

        /// <summary>
        /// Retained line objects are children of _root, so destroying _root also removes them. The
        /// pooled ambient lines and labels are destroyed explicitly first.
        /// </summary>
        internal static void Shutdown()
        {
            ClearVisuals(false);
            DestroyDrawPools();
            if (_root) UnityEngine.Object.Destroy(_root);
            if (_lineMaterial) UnityEngine.Object.Destroy(_lineMaterial);
            _root = null;
            _lineMaterial = null;
            Lines.Clear();
        }

        internal static void SetModeEnabled(bool value)
        {
            // The requested value is ANDed with IsAvailable, so a restricted client cannot turn
            // the mode on or save it as on.
            ModeEnabled = value && IsAvailable;
            _pMode.Value = ModeEnabled;
            SavePrefs();
            if (!ModeEnabled) ClearVisuals(false);
            _lastEvent = ModeEnabled ? "Visualization armed — fire a weapon or trigger an explosion" : "Visualization stopped";
            _eventVersion++;
        }

        internal static void SetProjectilePathsEnabled(bool value)
        {
            ProjectilePathsEnabled = value;
            _pProjectiles.Value = value;
            SavePrefs();
            // Only projectile trails are released. Other retained lines stay until they expire.
            if (!value) ClearProjectileTrails();
            _eventVersion++;
        }

        internal static void SetShrapnelPathsEnabled(bool value)
        {
            ShrapnelPathsEnabled = value;
            _pShrapnel.Value = value;
            SavePrefs();
            // Turning off shrapnel, blast volumes or cover rays clears every retained visual and
            // the feed, not only that layer, because retained lines do not record which layer made
            // them.
            if (!value) ClearVisuals(false);
            _eventVersion++;
        }

        internal static void SetBlastVolumesEnabled(bool value)
        {
            BlastVolumesEnabled = value;
            _pBlastVolumes.Value = value;
            SavePrefs();
            if (!value) ClearVisuals(false);
            _eventVersion++;
        }

        internal static void SetCoverDamageEnabled(bool value)
        {
            CoverDamageEnabled = value;
            _pCoverDamage.Value = value;
            SavePrefs();
            if (!value) ClearVisuals(false);
            _eventVersion++;
        }

        internal static void SetLabelsEnabled(bool value)
        {
            // Ambient layers need no cleanup here. Once disabled they claim no pool entries next
            // frame, and EndAmbientFrame hides whatever they held before.
            LabelsEnabled = value;
            _pLabels.Value = value;
            SavePrefs();
            _eventVersion++;
        }

        internal static void SetHoloGridEnabled(bool value)
        {
            HoloGridEnabled = value;
            _pHoloGrid.Value = value;
            SavePrefs();
            _eventVersion++;
        }

        internal static void SetRigSkeletonEnabled(bool value)
        {
            RigSkeletonEnabled = value;
            _pRigSkeleton.Value = value;
            SavePrefs();
            _eventVersion++;
        }

        internal static void SetMotionEnabled(bool value)
        {
            MotionEnabled = value;
            _pMotion.Value = value;
            SavePrefs();
            // The stored footprints are dropped, so turning the layer back on starts a fresh
            // trail.
            if (!value) MotionTrail.Clear();
            _eventVersion++;
        }

        internal static void SetVitalsEnabled(bool value)
        {
            VitalsEnabled = value;
            _pVitals.Value = value;
            SavePrefs();
            _eventVersion++;
        }

        internal static void SetTelemetryEnabled(bool value)
        {
            TelemetryEnabled = value;
            _pTelemetry.Value = value;
            SavePrefs();
            _eventVersion++;
        }

        internal static void SetNetworkEnabled(bool value)
        {
            NetworkEnabled = value;
            _pNetwork.Value = value;
            SavePrefs();
            _eventVersion++;
        }

        internal static void SetEventFeedEnabled(bool value)
        {
            EventFeedEnabled = value;
            _pEventFeed.Value = value;
            SavePrefs();
            _eventVersion++;
        }

        internal static void SetAcousticsEnabled(bool value)
        {
            AcousticsEnabled = value;
            _pAcoustics.Value = value;
            SavePrefs();
            if (!value) Pulses.Clear();
            _eventVersion++;
        }

        internal static void SetTrajectoryEnabled(bool value)
        {
            TrajectoryEnabled = value;
            _pTrajectory.Value = value;
            SavePrefs();
            _eventVersion++;
        }

        internal static void ClearVisuals()
        {
            ClearVisuals(true);
        }

        /// <summary>
        /// Also lifts any freeze and resets the pause total. A report adds a feed message and
        /// resets the blast and wound summaries, and the silent form leaves those strings alone.
        /// </summary>
        private static void ClearVisuals(bool report)
        {
            Frozen = false;
            _pausedSeconds = 0f;
            ClearProjectileTrails();
            // ReleaseLine skips entries that are already free, so walking the whole pool only
            // affects lines still in use.
            for (int i = 0; i < Lines.Count; i++) ReleaseLine(Lines[i]);
            ClearAmbient();
            Pulses.Clear();
            Feed.Clear();
            MotionTrail.Clear();
            if (report)
            {
                _lastEvent = "Visualization cleared";
                _lastBlast = "No blast evaluated";
                _lastWound = "No shrapnel wound";
                _eventVersion++;
            }
        }

        private static void ClearProjectileTrails()
        {
            foreach (ProjectileTrail trail in Projectiles.Values) ReleaseLine(trail.Line);
            Projectiles.Clear();
            ProjectileRemove.Clear();
        }

        private static void SavePrefs() => _prefs.SaveToFile(false);

        /// <summary>
        /// Records a new trail starting at the muzzle. The line is given infinite expiry, which
        /// keeps UpdateLineFades from fading it until UpdateProjectileTrails marks it finished.
        /// </summary>
        internal static void OnProjectileFired(Projectile projectile)
        {
            if (!Capturing || !ProjectilePathsEnabled || !projectile) return;
            try
            {
                Vector3 origin = projectile.transform.position;
                if (!IsNearViewer(origin)) return;
                int key = projectile.GetInstanceID();
                // The same projectile instance firing again is treated as a new shot, so its old
                // trail is released first.
                if (Projectiles.TryGetValue(key, out ProjectileTrail old))
                {
                    ReleaseLine(old.Line);
                    Projectiles.Remove(key);
                }
                if (Projectiles.Count >= MaxProjectileTrails) ReleaseOldestProjectile();
                VisualLine visual = AcquireLine(new Color(0.25f, 0.88f, 1f, 0.96f), 0.018f, float.PositiveInfinity);
                if (visual == null) return;
                ProjectileTrail trail = new() { Projectile = projectile, Line = visual, Count = 1, StartedAt = VisualTime,
                    Origin = origin, Last = origin, LastSampleAt = VisualTime, Apex = origin, ApexHeight = origin.y, NextRangeTick = 1 };
                trail.Points[0] = origin;
                if (!IsLineAlive(visual)) return;
                visual.Renderer.loop = false;
                // With one position nothing shows yet. AppendTrailPoint fills in the line once a
                // second point at least 8 cm away is recorded.
                visual.Renderer.positionCount = 1;
                visual.Renderer.SetPosition(0, origin);
                Projectiles[key] = trail;
                _lastEvent = "Projectile trajectory captured";
                PushFeed("SHOT  projectile trajectory captured", Palette.Trace);
                _eventVersion++;
            }
            catch { }
        }

        /// <summary>
        /// Draws a horizontal ring for each casualty band, scaled by casualtyScale. Color runs from
        /// the top of the palette ramp at the first band to the bottom at the last, and width goes
        /// from 0.032 down to 0.018. With three bands that gives (1, 0.032), (0.5, 0.025) and (0,
        /// 0.018).
        /// </summary>
        internal static void OnExplosionReported(Vector3 origin, float reportedRadius, float power, float casualtyScale, string sourceName)
        {
            if (!Capturing || !IsNearViewer(origin)) return;

            DeveloperPalette palette = Palette;
            if (BlastVolumesEnabled)
            {
                ExplosionModule.CasualtyBand[] bands = ExplosionModule.CasualtyBands;
                float outer = 0f;
                for (int i = 0; i < bands.Length; i++)
                {
                    float radius = bands[i].Distance * casualtyScale;
                    outer = Mathf.Max(outer, radius);
                    DrawBlastBand(origin, radius,
                        DeveloperPalettes.Ramp(in palette, 1f - (float)i / Mathf.Max(1, bands.Length - 1)),
                        Mathf.Lerp(0.032f, 0.018f, i / (float)Mathf.Max(1, bands.Length - 1)),
                        $"{bands[i].Name.ToUpperInvariant()}  {radius:0.0} m  {bands[i].Wounds} FRAG");
                }
                // The two vertical rings use the largest band radius, so the overall volume of the
                // blast can be read from the side.
                DrawRing(origin, outer, Vector3.right, Vector3.up, palette.Grid, 0.016f, EventHoldSeconds);
                DrawRing(origin, outer, Vector3.forward, Vector3.up, palette.Grid, 0.016f, EventHoldSeconds);
                if (reportedRadius > 0.1f)
                {
                    // The radius reported by the engine is drawn separately as a wireframe sphere,
                    // clamped to 0.25–60 m, but its label shows the unclamped value.
                    float reported = Mathf.Clamp(reportedRadius, 0.25f, 60f);
                    DrawRetainedSphere(origin, reported, palette.Impact, 0.012f, EventHoldSeconds);
                    PinLabel(origin + Vector3.up * (reported + 0.35f), $"ENGINE RADIUS {reportedRadius:0.0} m", palette.Impact, 0.7f, EventHoldSeconds);
                }
            }
            if (AcousticsEnabled)
                PushAcousticPulse(origin, Mathf.Clamp(18f * casualtyScale + reportedRadius * 2f, 12f, 120f), palette.Warm, "BLAST FRONT");
            _lastEvent = $"{ShortSource(sourceName)}  •  radius {reportedRadius:0.0} m  •  power {power:0}";
            PushFeed($"EXPLOSION  {ShortSource(sourceName)}  radius {reportedRadius:0.0} m  power {power:0}", palette.Hot);
            PinLabel(origin + Vector3.up * 0.6f, $"{ShortSource(sourceName)}\nPOWER {power:0}   SCALE {casualtyScale:0.00}", palette.Text, 0.85f, EventHoldSeconds);
            _eventVersion++;
        }

        /// <summary>
        /// An exposed line, where clear is true, is drawn thinner in the warm color. A blocked line
        /// is drawn thicker in the cool color. Its midpoint label stays for 60% of the normal hold.
        /// </summary>
        internal static void OnCoverProbe(Vector3 origin, Vector3 target, bool clear)
        {
            if (!Capturing || !CoverDamageEnabled || !IsNearViewer(origin)) return;
            DeveloperPalette palette = Palette;
            Color color = clear ? palette.Warm : palette.Cool;
            DrawLine(origin, target, color, clear ? 0.015f : 0.022f, EventHoldSeconds);
            PinLabel(Vector3.Lerp(origin, target, 0.5f), clear ? "EXPOSED" : "BLOCKED", color, 0.52f, EventHoldSeconds * 0.6f);
        }

        internal static void OnPlayerBlastEvaluated(Vector3 origin, Vector3 playerHead, string band, float distance, float exposure, int wounds, float intensity)
        {
            if (!Capturing || !CoverDamageEnabled || !IsNearViewer(origin)) return;
            DeveloperPalette palette = Palette;
            // Hot means wounds were dealt, cool means exposure was at most 1%, and warm covers
            // anything in between.
            Color color = wounds > 0 ? palette.Hot : exposure <= 0.01f ? palette.Cool : palette.Warm;
            // Arrow width follows intensity from 0.018 to 0.044, and Mathf.Lerp clamps intensity
            // to 0–1. The cross at the head grows from 0.09 to 0.17 across the same range.
            DrawRetainedArrow(origin, playerHead, color, Mathf.Lerp(0.018f, 0.044f, intensity), EventHoldSeconds);
            DrawCross(playerHead, color, 0.09f + intensity * 0.08f, EventHoldSeconds);
            _lastEvent = $"BLAST {band.ToUpperInvariant()}  •  {distance:0.0} m  •  exposure {exposure * 100f:0}%  •  {wounds} wounds";
            _lastBlast = _lastEvent;
            PushFeed(_lastEvent, color);
            PinLabel(Vector3.Lerp(origin, playerHead, 0.62f), $"{band.ToUpperInvariant()}\n{distance:0.0} m   EXPOSURE {exposure * 100f:0}%   {wounds} WOUNDS", color, 0.78f, EventHoldSeconds);
            _eventVersion++;
        }

        /// <summary>
        /// Draws a bent path from the blast origin to an estimated point on the body. The bend sits
        /// 62% of the way along and is pushed 5 cm sideways, and the side flips for regions that
        /// carry the Chest flag so nearby paths separate.
        /// </summary>
        internal static void OnShrapnelWound(Vector3 origin, Vector3 playerHead, MedicalBodyRegion region, float trauma)
        {
            if (!Capturing || !ShrapnelPathsEnabled || !IsNearViewer(origin)) return;
            _lastWound = $"SHRAPNEL {region}  •  trauma {trauma:0.0}";
            PushFeed(_lastWound, Palette.Hot);
            PinLabel(ResolveRegionTarget(playerHead, region) + Vector3.up * 0.12f, $"{region.ToString().ToUpperInvariant()}  TRAUMA {trauma:0.0}", Palette.Impact, 0.66f, EventHoldSeconds);
            _eventVersion++;
            Vector3 target = ResolveRegionTarget(playerHead, region);
            Vector3 along = target - origin;
            Vector3 side = Vector3.Cross(along.normalized, Vector3.up);
            // A nearly vertical path makes the cross product with up almost zero, so world right
            // is used to bend it instead.
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            float offsetDirection = (region & MedicalBodyRegion.Chest) == 0 ? 1f : -1f;
            Vector3 bend = Vector3.Lerp(origin, target, 0.62f) + side.normalized * (0.05f * offsetDirection);
            // Width is 0.014 + trauma × 0.00045, limited to 0.014–0.045. For example, trauma 40
            // gives 0.032, and trauma of about 69 or more reaches the cap.
            DrawThreePointLine(origin, bend, target, Palette.Hot, Mathf.Clamp(0.014f + trauma * 0.00045f, 0.014f, 0.045f), EventHoldSeconds);
            DrawCross(target, Palette.Impact, 0.07f, EventHoldSeconds);
        }

        /// <summary>
        /// The acoustic pulse is added before the trajectory check, so muzzle reports still appear
        /// when trajectory analytics are off.
        /// </summary>
        internal static void OnWeaponFired(Component source)
        {
            if (!Capturing || !source) return;
            try
            {
                Vector3 origin = source.transform.position;
                if (!IsNearViewer(origin)) return;
                DeveloperPalette palette = Palette;
                if (AcousticsEnabled)
                    PushAcousticPulse(origin, MaxVisualizationDistance, palette.Trace, "MUZZLE REPORT");
                if (!TrajectoryEnabled) return;
                Vector3 forward = source.transform.forward;
                Vector3 right = source.transform.right;
                Vector3 up = source.transform.up;
                DrawLine(origin, origin + forward * 0.55f, palette.Impact, 0.010f, 1.4f);
                DrawLine(origin, origin + forward * 0.55f + right * 0.06f, palette.Impact, 0.006f, 1.4f);
                DrawLine(origin, origin + forward * 0.55f - right * 0.06f, palette.Impact, 0.006f, 1.4f);
                DrawLine(origin, origin + forward * 0.55f + up * 0.06f, palette.Impact, 0.006f, 1.4f);
                DrawLine(origin, origin + forward * 0.55f - up * 0.06f, palette.Impact, 0.006f, 1.4f);
            }
            catch { }
        }

        /// <summary>
        /// The inactive branch clears only when something is still visible, so staying inactive
        /// does not repeat the work each frame. While frozen, trails and fades stop, but ambient
        /// layers are still rebuilt because they follow the camera.
        /// </summary>
        internal static void Update()
        {
            if (!Active)
            {
                if (Projectiles.Count > 0 || HasActiveLines() || _ambientCursor > 0) ClearVisuals(false);
                return;
            }
            if (!Frozen)
            {
                UpdateProjectileTrails();
                UpdateLineFades();
            }
            UpdateAmbientLayers();
            DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Gauge("developer_simulation.projectiles", Projectiles.Count);
            DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Gauge("developer_simulation.lines", CountActiveLines());
        }

        /// <summary>
        /// A trail finishes when its projectile is destroyed, inactive or reports isFinished. It
        /// then gets a hold period and an impact report, and it is removed once that hold runs out
        /// on a later frame.
        /// </summary>
        private static void UpdateProjectileTrails()
        {
            if (Projectiles.Count == 0) return;
            float now = VisualTime;
            ProjectileRemove.Clear();
            foreach (KeyValuePair<int, ProjectileTrail> pair in Projectiles)
            {
                ProjectileTrail trail = pair.Value;
                if (!trail.Finished)
                {
                    if (trail.Projectile && trail.Projectile.gameObject.activeInHierarchy && !trail.Projectile.isFinished)
                    {
                        Vector3 position = trail.Projectile.transform.position;
                        MeasureTrail(trail, position, now);
                        AppendTrailPoint(trail, position);
                    }
                    else
                    {
                        trail.Finished = true;
                        trail.Line.ExpiresAt = now + ProjectileHoldSeconds;
                        // ReportImpact runs exactly once per trail, because the trail is marked
                        // finished just before it.
                        ReportImpact(trail);
                    }
                }
                if (trail.Finished && now >= trail.Line.ExpiresAt)
                {
                    ReleaseLine(trail.Line);
                    ProjectileRemove.Add(pair.Key);
                }
            }
            for (int i = 0; i < ProjectileRemove.Count; i++) Projectiles.Remove(ProjectileRemove[i]);
        }

        /// <summary>
        /// Speed comes from the distance moved since the last sample divided by the VisualTime
        /// elapsed. For example, 12 m over 0.02 s gives 600 m/s. Tiny strides and intervals are
        /// skipped so frozen or stalled frames do not produce zero or huge speeds.
        /// </summary>
        private static void MeasureTrail(ProjectileTrail trail, Vector3 position, float now)
        {
            if (!TrajectoryEnabled) return;
            float stride = Vector3.Distance(position, trail.Last);
            float elapsed = now - trail.LastSampleAt;
            if (stride > 0.0001f && elapsed > 0.0001f)
            {
                trail.LastSpeed = stride / elapsed;
                trail.PeakSpeed = Mathf.Max(trail.PeakSpeed, trail.LastSpeed);
                trail.TravelledMetres += stride;
            }
            trail.Last = position;
            trail.LastSampleAt = now;
            if (position.y > trail.ApexHeight)
            {
                trail.ApexHeight = position.y;
                trail.Apex = position;
            }

            // Puts a range tick every 10 m travelled, for ticks 1 through 29, so 10–290 m. If a
            // frame covers more than one step, the loop draws all the missed ticks at the current
            // position. Tick color moves down the ramp as speed approaches 600 m/s.
            while (trail.TravelledMetres >= trail.NextRangeTick * 10f && trail.NextRangeTick < 30)
            {
                float marked = trail.NextRangeTick * 10f;
                Vector3 lateral = Vector3.Cross((position - trail.Origin).normalized, Vector3.up);
                if (lateral.sqrMagnitude < 0.01f) lateral = Vector3.right;
                lateral = lateral.normalized * 0.16f;
                Vector3 a = position - lateral;
                Vector3 b = position + lateral;
                DeveloperPalette palette = Palette;
                DrawLine(a, b, DeveloperPalettes.Ramp(in palette, 1f - Mathf.Clamp01(trail.LastSpeed / 600f)), 0.012f, ProjectileHoldSeconds);
                PinLabel(position + Vector3.up * 0.18f, $"{marked:0} m", Palette.Text, 0.52f, ProjectileHoldSeconds);
                trail.NextRangeTick++;
            }
        }

        /// <summary>
        /// The impact point is the last stored trail point. Drop is the apex height minus the
        /// impact height, shown in centimetres.
        /// </summary>
        private static void ReportImpact(ProjectileTrail trail)
        {
            Vector3 impact = trail.Points[Mathf.Max(0, trail.Count - 1)];
            DeveloperPalette palette = Palette;
            DrawCross(impact, palette.Impact, 0.055f, ProjectileHoldSeconds);
            if (!TrajectoryEnabled) return;
            float drop = trail.ApexHeight - impact.y;
            DrawRetainedSphere(impact, 0.1f, palette.Impact, 0.006f, ProjectileHoldSeconds, 1);
            if (trail.ApexHeight > trail.Origin.y + 0.02f) DrawCross(trail.Apex, palette.Warm, 0.05f, ProjectileHoldSeconds);
            // Travel direction comes from the last two stored points, with world forward used when
            // only one point exists.
            Vector3 travel = trail.Count > 1 ? (impact - trail.Points[Mathf.Max(0, trail.Count - 2)]).normalized : Vector3.forward;
            // Casts back 0.35 m along the path and forward for 0.9 m on all layers, ignoring
            // triggers, to find the struck surface. The label shows the angle between the reversed
            // travel and the surface normal, so a head-on hit reads 0°.
            if (travel.sqrMagnitude > 0.001f && Physics.Raycast(impact - travel * 0.35f, travel, out RaycastHit surface, 0.9f, ~0, QueryTriggerInteraction.Ignore))
            {
                DrawRetainedArrow(surface.point, surface.point + surface.normal * 0.45f, palette.Cool, 0.010f, ProjectileHoldSeconds);
                Vector3 deflected = Vector3.Reflect(travel, surface.normal);
                DrawLine(surface.point, surface.point + deflected * 0.7f, palette.Warm, 0.008f, ProjectileHoldSeconds);
                PinLabel(surface.point + surface.normal * 0.52f, $"NORMAL {Vector3.Angle(-travel, surface.normal):0}°", palette.Text, 0.52f, ProjectileHoldSeconds);
            }
            PinLabel(impact + Vector3.up * 0.24f,
                $"IMPACT\n{trail.TravelledMetres:0.0} m   PEAK {trail.PeakSpeed:0} m/s   DROP {drop * 100f:0} cm",
                palette.Impact, 0.72f, ProjectileHoldSeconds);
            PushFeed($"IMPACT  {trail.TravelledMetres:0.0} m  peak {trail.PeakSpeed:0} m/s  drop {drop * 100f:0} cm", palette.Impact);
        }

        /// <summary>
        /// Points closer than TrailSampleDistance to the previous one are skipped. The renderer
        /// gets the entire point list again on each accepted sample through Scratch and Push.
        /// </summary>
        private static void AppendTrailPoint(ProjectileTrail trail, Vector3 position)
        {
            if (trail.Count > 0 && (position - trail.Points[trail.Count - 1]).sqrMagnitude < TrailSampleDistance * TrailSampleDistance) return;
            if (trail.Count < MaxTrailPoints)
            {
                trail.Points[trail.Count++] = position;
            }
            else
            {
                // With the buffer full, index 0 keeps the muzzle origin while indices 1 to 62
                // shift down, so the newest point takes the last slot.
                for (int i = 1; i < MaxTrailPoints - 1; i++) trail.Points[i] = trail.Points[i + 1];
                trail.Points[MaxTrailPoints - 1] = position;
            }
            if (!IsLineAlive(trail.Line)) return;
            // The trail is recolored only after a measured speed above 1 m/s, which needs
            // MeasureTrail and therefore trajectory analytics.
            if (TrajectoryEnabled && trail.PeakSpeed > 1f)
            {
                DeveloperPalette palette = Palette;
                trail.Line.Color = DeveloperPalettes.Ramp(in palette, Mathf.Clamp01(trail.LastSpeed / 600f));
                ApplyLineColor(trail.Line, 1f);
            }
            LineRenderer renderer = trail.Line.Renderer;
            for (int i = 0; i < trail.Count; i++) Scratch[i] = trail.Points[i];
            Push(renderer, trail.Count);
        }

        /// <summary>
        /// A linear scan for the smallest StartedAt. On ties the first one enumerated wins. An
        /// empty dictionary leaves oldest at infinity and releases nothing.
        /// </summary>
        private static void ReleaseOldestProjectile()
        {
            int oldestKey = 0;
            float oldest = float.PositiveInfinity;
            foreach (KeyValuePair<int, ProjectileTrail> pair in Projectiles)
            {
                if (pair.Value.StartedAt < oldest)
                {
                    oldest = pair.Value.StartedAt;
                    oldestKey = pair.Key;
                }
            }
            if (oldest < float.PositiveInfinity && Projectiles.TryGetValue(oldestKey, out ProjectileTrail trail))
            {
                ReleaseLine(trail.Line);
                Projectiles.Remove(oldestKey);
                DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Increment("developer_simulation.projectile_cap_reused");
            }
        }

        private static void DrawBlastBand(Vector3 origin, float radius, Color color, float width, string label)
        {
            DrawRing(origin, radius, Vector3.right, Vector3.forward, color, width, EventHoldSeconds);
            // The label sits at the ring's +X edge, 12 cm above the ground plane of the ring.
            if (radius > 0.05f) PinLabel(origin + Vector3.right * radius + Vector3.up * 0.12f, $"{label} {radius:0.0} m", color, 0.58f, EventHoldSeconds);
        }

        /// <summary>
        /// Places 48 points evenly around a closed loop in the plane spanned by axisA and axisB.
        /// Radii of 0.05 m or less are skipped so no pool slot is spent on a dot.
        /// </summary>
        private static void DrawRing(Vector3 center, float radius, Vector3 axisA, Vector3 axisB, Color color, float width, float lifetime)
        {
            if (radius <= 0.05f) return;
            VisualLine visual = AcquireLine(color, width, VisualTime + lifetime);
            if (visual == null) return;
            LineRenderer renderer = visual.Renderer;
            renderer.loop = true;
            renderer.positionCount = RingSegments;
            for (int i = 0; i < RingSegments; i++)
            {
                float angle = i * Mathf.PI * 2f / RingSegments;
                renderer.SetPosition(i, center + axisA * (Mathf.Cos(angle) * radius) + axisB * (Mathf.Sin(angle) * radius));
            }
        }

        private static void DrawLine(Vector3 start, Vector3 end, Color color, float width, float lifetime)
        {
            VisualLine visual = AcquireLine(color, width, VisualTime + lifetime);
            if (visual == null) return;
            visual.Renderer.loop = false;
            visual.Renderer.positionCount = 2;
            visual.Renderer.SetPosition(0, start);
            visual.Renderer.SetPosition(1, end);
        }

        private static void DrawThreePointLine(Vector3 start, Vector3 middle, Vector3 end, Color color, float width, float lifetime)
        {
            VisualLine visual = AcquireLine(color, width, VisualTime + lifetime);
            if (visual == null) return;
            visual.Renderer.loop = false;
            visual.Renderer.positionCount = 3;
            visual.Renderer.SetPosition(0, start);
            visual.Renderer.SetPosition(1, middle);
            visual.Renderer.SetPosition(2, end);
        }

        /// <summary>
        /// Three axis-aligned segments, each 2 × radius long. Every one takes its own slot from the
        /// retained pool.
        /// </summary>
        private static void DrawCross(Vector3 center, Color color, float radius, float lifetime)
        {
            DrawLine(center - Vector3.right * radius, center + Vector3.right * radius, color, 0.018f, lifetime);
            DrawLine(center - Vector3.up * radius, center + Vector3.up * radius, color, 0.018f, lifetime);
            DrawLine(center - Vector3.forward * radius, center + Vector3.forward * radius, color, 0.018f, lifetime);
        }

        /// <summary>
        /// Scans the pool from the end and removes entries whose Unity objects were destroyed.
        /// Because the scan runs downward, the last free entry it records has the lowest index. A
        /// new object is made only when nothing is free and the pool is under MaxVisualLines.
        /// </summary>
        private static VisualLine AcquireLine(Color color, float width, float expiresAt)
        {
            EnsureRoot();
            if (!_root) return null;
            VisualLine visual = null;
            for (int i = Lines.Count - 1; i >= 0; i--)
            {
                if (!IsLineAlive(Lines[i])) { Lines.RemoveAt(i); DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Increment("developer_simulation.line_slot_destroyed"); continue; }
                if (!Lines[i].InUse) visual = Lines[i];
            }
            if (visual == null)
            {
                if (Lines.Count >= MaxVisualLines)
                {
                    DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Increment("developer_simulation.line_cap_dropped");
                    return null;
                }
                visual = CreateVisualLine(Lines.Count, "Line");
                if (!IsLineAlive(visual)) return null;
                Lines.Add(visual);
            }
            visual.InUse = true;
            visual.BornAt = VisualTime;
            visual.ExpiresAt = expiresAt;
            visual.Color = color;
            visual.Width = width;
            // Resets all renderer state, because a reused slot may still carry positions, loop
            // mode or width from an earlier visual.
            visual.Root.SetActive(true);
            visual.Renderer.loop = false;
            visual.Renderer.positionCount = 0;
            visual.Renderer.startWidth = width;
            visual.Renderer.endWidth = width;
            ApplyLineColor(visual, 1f);
            return visual;
        }

        /// <summary>
        /// Parents the line under _root, so callers must call EnsureRoot first. View alignment
        /// makes the line face the camera, and world-space positions let callers pass world
        /// coordinates directly.
        /// </summary>
        private static VisualLine CreateVisualLine(int index, string kind)
        {
            GameObject root = new($"GalriBex_Developer{kind}_{index}");
            root.transform.SetParent(_root.transform, false);
            LineRenderer renderer = root.AddComponent<LineRenderer>();
            renderer.useWorldSpace = true;
            renderer.alignment = LineAlignment.View;
            renderer.textureMode = LineTextureMode.Stretch;
            renderer.numCapVertices = 2;
            renderer.numCornerVertices = 2;
            renderer.receiveShadows = false;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.sharedMaterial = GetLineMaterial();
            return new VisualLine { Root = root, Renderer = renderer };
        }

        /// <summary>
        /// Checks the C# wrapper and both Unity objects. Unity's overloaded bool conversion treats
        /// destroyed objects as false.
        /// </summary>
        private static bool IsLineAlive(VisualLine visual) => visual != null && visual.Root && visual.Renderer;

        /// <summary>
        /// Lines with infinite expiry, which are live trails, are skipped. Others fade linearly
        /// over their last 1.25 s, so 0.5 s left gives alpha 0.4, and they are released once
        /// expired.
        /// </summary>
        private static void UpdateLineFades()
        {
            float now = VisualTime;
            for (int i = Lines.Count - 1; i >= 0; i--)
            {
                VisualLine visual = Lines[i];
                if (!IsLineAlive(visual)) { Lines.RemoveAt(i); DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Increment("developer_simulation.line_slot_destroyed"); continue; }
                if (!visual.InUse || float.IsPositiveInfinity(visual.ExpiresAt)) continue;
                if (now >= visual.ExpiresAt) { ReleaseLine(visual); continue; }
                float alpha = Mathf.Clamp01((visual.ExpiresAt - now) / 1.25f);
                ApplyLineColor(visual, alpha);
            }
        }

        /// <summary>
        /// The end color carries 58% of the start alpha, so each line fades along its length on top
        /// of the overall alpha passed in.
        /// </summary>
        private static void ApplyLineColor(VisualLine visual, float alpha)
        {
            if (!IsLineAlive(visual)) return;
            Color c = visual.Color;
            c.a *= alpha;
            Color fade = c;
            fade.a *= 0.58f;
            visual.Renderer.startColor = c;
            visual.Renderer.endColor = fade;
        }

        /// <summary>
        /// The entry stays in the pool, deactivated with no points, so AcquireLine can hand it out
        /// again.
        /// </summary>
        private static void ReleaseLine(VisualLine visual)
        {
            if (visual == null || !visual.InUse) return;
            visual.InUse = false;
            visual.ExpiresAt = 0f;
            if (visual.Renderer) { visual.Renderer.positionCount = 0; visual.Renderer.loop = false; }
            if (visual.Root) visual.Root.SetActive(false);
        }

        private static void EnsureRoot()
        {
            if (_root) return;
            _root = new GameObject("GalriBex_DeveloperSimulationVisuals");
        }

        /// <summary>
        /// Tries the shaders in order and keeps the first one found. Base and main color are set to
        /// white so the LineRenderer's start and end colors alone set the tint. The hide flag keeps
        /// the material from being unloaded during unused-asset cleanup.
        /// </summary>
        private static Material GetLineMaterial()
        {
            if (_lineMaterial) return _lineMaterial;
            _lineMaterial = new Material(
                Shader.Find("Sprites/Default") ??
                Shader.Find("Universal Render Pipeline/Particles/Unlit") ??
                Shader.Find("Universal Render Pipeline/Unlit") ??
                Shader.Find("Legacy Shaders/Particles/Alpha Blended"));
            _lineMaterial.hideFlags = HideFlags.DontUnloadUnusedAsset;
            if (_lineMaterial.HasProperty("_BaseColor")) _lineMaterial.SetColor("_BaseColor", Color.white);
            if (_lineMaterial.HasProperty("_Color")) _lineMaterial.SetColor("_Color", Color.white);
            return _lineMaterial;
        }

        /// <summary>
        /// Returns true when there is no main camera, so events are recorded rather than dropped
        /// while no camera exists.
        /// </summary>
        private static bool IsNearViewer(Vector3 position)
        {
            Camera camera = GalriBexPlayer.MainCamera;
            return !camera || (position - camera.transform.position).sqrMagnitude <= MaxVisualizationDistance * MaxVisualizationDistance;
        }

        /// <summary>
        /// Estimates body points as fixed offsets below the head, for example chest at 0.42 m and
        /// legs at 1.08 m. Left and right use the camera's right vector, so the sides match the
        /// viewer's view, not the body's own facing. Unlisted regions fall back to the chest
        /// offset.
        /// </summary>
        private static Vector3 ResolveRegionTarget(Vector3 head, MedicalBodyRegion region)
        {
            Vector3 side = GalriBexPlayer.MainCamera ? GalriBexPlayer.MainCamera.transform.right : Vector3.right;
            switch (region)
            {
                case MedicalBodyRegion.Head: return head - Vector3.up * 0.08f;
                case MedicalBodyRegion.Chest: return head - Vector3.up * 0.42f;
                case MedicalBodyRegion.Abdomen: return head - Vector3.up * 0.70f;
                case MedicalBodyRegion.LeftArm: return head - Vector3.up * 0.48f - side * 0.30f;
                case MedicalBodyRegion.RightArm: return head - Vector3.up * 0.48f + side * 0.30f;
                case MedicalBodyRegion.LeftLeg: return head - Vector3.up * 1.08f - side * 0.16f;
                case MedicalBodyRegion.RightLeg: return head - Vector3.up * 1.08f + side * 0.16f;
                default: return head - Vector3.up * 0.42f;
            }
        }

        private static int CountActiveLines()
        {
            int count = 0;
            for (int i = 0; i < Lines.Count; i++) if (Lines[i].InUse) count++;
            return count;
        }

        private static bool HasActiveLines()
        {
            for (int i = 0; i < Lines.Count; i++) if (Lines[i].InUse) return true;
            return false;
        }

        /// <summary>
        /// Blank or null input becomes "EXPLOSION". Anything else is trimmed, upper-cased and cut
        /// to 30 characters.
        /// </summary>
        private static string ShortSource(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "EXPLOSION";
            value = value.Trim().ToUpperInvariant();
            return value.Length > 30 ? value.Substring(0, 30) : value;
        }

        internal static void CyclePalette()
        {
            if (!IsAvailable) return;
            PaletteId = DeveloperPalettes.Next(PaletteId);
            _pPalette.Value = (int)PaletteId;
            SavePrefs();
            _eventVersion++;
        }

        private static void RestorePalette(int stored)
        {
            // A stored integer that is not a defined palette ID falls back to 0.
            PaletteId = (DeveloperPaletteId)(Enum.IsDefined(typeof(DeveloperPaletteId), stored) ? stored : 0);
        }

        /// <summary>
        /// Starts a new ambient frame. Each layer then claims lines and labels from index 0 upward.
        /// </summary>
        private static void BeginAmbientFrame()
        {
            _ambientCursor = 0;
            _labelCursor = 0;
            _ambientDropped = 0;
        }

        /// <summary>
        /// Hides every pooled line and label that this frame did not claim, which includes
        /// everything from a layer that was just disabled. Destroyed entries found past the cursor
        /// are removed.
        /// </summary>
        private static void EndAmbientFrame()
        {
            for (int i = AmbientLines.Count - 1; i >= _ambientCursor; i--)
            {
                VisualLine visual = AmbientLines[i];
                if (!IsLineAlive(visual)) { AmbientLines.RemoveAt(i); continue; }
                if (!visual.InUse) continue;
                visual.InUse = false;
                visual.Renderer.positionCount = 0;
                visual.Root.SetActive(false);
            }
            for (int i = Labels.Count - 1; i >= _labelCursor; i--)
            {
                VisualLabel label = Labels[i];
                if (label == null || !label.Root) { Labels.RemoveAt(i); continue; }
                if (!label.InUse) continue;
                label.InUse = false;
                label.Root.SetActive(false);
            }
            if (_ambientDropped > 0)
                DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Increment("developer_simulation.ambient_cap_dropped", _ambientDropped);
        }

        /// <summary>
        /// Unlike EndAmbientFrame, this hides every entry and also discards pinned labels.
        /// </summary>
        private static void ClearAmbient()
        {
            for (int i = AmbientLines.Count - 1; i >= 0; i--)
            {
                VisualLine visual = AmbientLines[i];
                if (!IsLineAlive(visual)) { AmbientLines.RemoveAt(i); continue; }
                visual.InUse = false;
                visual.Renderer.positionCount = 0;
                visual.Root.SetActive(false);
            }
            for (int i = Labels.Count - 1; i >= 0; i--)
            {
                VisualLabel label = Labels[i];
                if (label == null || !label.Root) { Labels.RemoveAt(i); continue; }
                label.InUse = false;
                label.Root.SetActive(false);
            }
            Pinned.Clear();
            _ambientCursor = 0;
            _labelCursor = 0;
        }

        /// <summary>
        /// Hands out the next pooled ambient line, creating one only when the cursor reaches the
        /// end of the list and the 320 cap has not been hit. Refusals are counted for the
        /// end-of-frame diagnostic. The caller must set positions afterwards through Push.
        /// </summary>
        private static LineRenderer NextAmbient(Color color, float width)
        {
            EnsureRoot();
            if (!_root) return null;
            // Destroyed entries at the cursor are removed first so the cursor lands on a usable
            // entry.
            while (_ambientCursor < AmbientLines.Count && !IsLineAlive(AmbientLines[_ambientCursor]))
                AmbientLines.RemoveAt(_ambientCursor);
            VisualLine visual;
            if (_ambientCursor < AmbientLines.Count)
            {
                visual = AmbientLines[_ambientCursor];
            }
            else
            {
                if (AmbientLines.Count >= MaxAmbientLines)
                {
                    _ambientDropped++;
                    return null;
                }
                visual = CreateVisualLine(AmbientLines.Count, "Ambient");
                if (!IsLineAlive(visual)) return null;
                AmbientLines.Add(visual);
            }
            _ambientCursor++;
            visual.InUse = true;
            visual.Color = color;
            visual.Width = width;
            visual.Root.SetActive(true);
            LineRenderer renderer = visual.Renderer;
            renderer.loop = false;
            renderer.startWidth = width;
            renderer.endWidth = width;
            Color fade = color;
            fade.a *= 0.72f;
            renderer.startColor = color;
            renderer.endColor = fade;
            return renderer;
        }

        /// <summary>
        /// Needs Scratch filled first. Fewer than two points clears the renderer instead of showing
        /// a single point. The Il2Cpp array has exactly count entries, because SetPositions is
        /// given the whole array.
        /// </summary>
        private static void Push(LineRenderer renderer, int count, bool loop = false)
        {
            if (renderer == null) return;
            if (count < 2)
            {
                renderer.positionCount = 0;
                return;
            }
            if (count > Scratch.Length) count = Scratch.Length;
            if (!PointBuffers.TryGetValue(count, out Il2CppStructArray<Vector3> buffer) || buffer is null)
            {
                buffer = new Il2CppStructArray<Vector3>(count);
                PointBuffers[count] = buffer;
            }
            for (int i = 0; i < count; i++) buffer[i] = Scratch[i];
            renderer.loop = loop;
            renderer.positionCount = count;
            renderer.SetPositions(buffer);
        }

        private static void AmbientSegment(Vector3 a, Vector3 b, Color color, float width)
        {
            LineRenderer renderer = NextAmbient(color, width);
            if (renderer == null) return;
            Scratch[0] = a;
            Scratch[1] = b;
            Push(renderer, 2);
        }

        private static void AmbientPolyline(int count, Color color, float width, bool loop = false)
        {
            LineRenderer renderer = NextAmbient(color, width);
            if (renderer == null) return;
            Push(renderer, count, loop);
        }

        /// <summary>
        /// The segment count is limited to 6–64, which keeps the written points inside Scratch. The
        /// loop flag closes the ring back to its first point.
        /// </summary>
        private static void AmbientRing(Vector3 center, float radius, Vector3 axisA, Vector3 axisB, Color color, float width, int segments = 32)
        {
            if (radius <= 0.01f) return;
            segments = Mathf.Clamp(segments, 6, 64);
            for (int i = 0; i < segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                Scratch[i] = center + axisA * (Mathf.Cos(angle) * radius) + axisB * (Mathf.Sin(angle) * radius);
            }
            AmbientPolyline(segments, color, width, true);
        }

        /// <summary>
        /// Drawn as one five-point polyline: tail to tip, one barb, back to tip, then the other
        /// barb. The head is 22% of the length, limited to 0.04–0.35 m, so a 1.2 m arrow has a
        /// 0.264 m head.
        /// </summary>
        private static void AmbientArrow(Vector3 from, Vector3 to, Color color, float width)
        {
            Vector3 delta = to - from;
            float length = delta.magnitude;
            if (length < 0.02f) return;
            Vector3 direction = delta / length;
            Vector3 side = Vector3.Cross(direction, Vector3.up);
            // For an arrow pointing straight up or down, the cross product with up vanishes, so
            // the barbs are spread along a side taken from world forward instead.
            if (side.sqrMagnitude < 0.0001f) side = Vector3.Cross(direction, Vector3.forward);
            side = side.normalized;
            float head = Mathf.Clamp(length * 0.22f, 0.04f, 0.35f);
            Scratch[0] = from;
            Scratch[1] = to;
            Scratch[2] = to - direction * head + side * (head * 0.5f);
            Scratch[3] = to;
            Scratch[4] = to - direction * head - side * (head * 0.5f);
            AmbientPolyline(5, color, width);
        }

        /// <summary>
        /// Extents are half-sizes along the rotated axes. The 16-point path walks the bottom
        /// square, then climbs and goes back along vertical edges to cover all 12 edges with a
        /// single pool line, passing over some edges twice.
        /// </summary>
        private static void AmbientBox(Vector3 center, Vector3 extents, Quaternion rotation, Color color, float width)
        {
            Vector3 x = rotation * new Vector3(extents.x, 0f, 0f);
            Vector3 y = rotation * new Vector3(0f, extents.y, 0f);
            Vector3 z = rotation * new Vector3(0f, 0f, extents.z);
            Vector3 b0 = center - x - y - z;
            Vector3 b1 = center + x - y - z;
            Vector3 b2 = center + x - y + z;
            Vector3 b3 = center - x - y + z;
            Vector3 t0 = center - x + y - z;
            Vector3 t1 = center + x + y - z;
            Vector3 t2 = center + x + y + z;
            Vector3 t3 = center - x + y + z;
            Scratch[0] = b0;
            Scratch[1] = b1;
            Scratch[2] = b2;
            Scratch[3] = b3;
            Scratch[4] = b0;
            Scratch[5] = t0;
            Scratch[6] = t1;
            Scratch[7] = b1;
            Scratch[8] = t1;
            Scratch[9] = t2;
            Scratch[10] = b2;
            Scratch[11] = t2;
            Scratch[12] = t3;
            Scratch[13] = b3;
            Scratch[14] = t3;
            Scratch[15] = t0;
            AmbientPolyline(16, color, width);
        }

        /// <summary>
        /// Reads count values from the ring buffer starting at head, so passing the oldest index
        /// puts the newest sample on the right. X spreads evenly across the right vector and Y is
        /// the clamped value along up.
        /// </summary>
        private static void AmbientGraph(Vector3 origin, Vector3 right, Vector3 up, float[] values, int count, int head, Color color, float width)
        {
            if (values == null || values.Length == 0 || count < 2) return;
            count = Mathf.Min(count, Mathf.Min(values.Length, Scratch.Length));
            for (int i = 0; i < count; i++)
            {
                float value = Mathf.Clamp01(values[(head + i) % values.Length]);
                Scratch[i] = origin + right * ((float)i / (count - 1)) + up * value;
            }
            AmbientPolyline(count, color, width);
        }

        /// <summary>
        /// origin is the bottom-left corner. The right and up vectors already hold the panel's
        /// width and height.
        /// </summary>
        private static void AmbientPanelFrame(Vector3 origin, Vector3 right, Vector3 up, Color color, float width)
        {
            Scratch[0] = origin;
            Scratch[1] = origin + right;
            Scratch[2] = origin + right + up;
            Scratch[3] = origin + up;
            AmbientPolyline(4, color, width, true);
        }

        /// <summary>
        /// The bottom line has the full weight and the top line is at 60% width, both with length
        /// fill × right. A fill of 0.001 or less draws nothing.
        /// </summary>
        private static void AmbientBar(Vector3 origin, Vector3 right, Vector3 up, float fill, Color color, float width)
        {
            fill = Mathf.Clamp01(fill);
            if (fill <= 0.001f) return;
            AmbientSegment(origin, origin + right * fill, color, width);
            AmbientSegment(origin + up, origin + right * fill + up, color, width * 0.6f);
        }

        /// <summary>
        /// Pinned labels are stored data, redrawn every frame by DrawPinnedLabels. At 32 the oldest
        /// is dropped. With labels turned off nothing is recorded, so turning them back on does not
        /// show older events.
        /// </summary>
        private static void PinLabel(Vector3 position, string text, Color color, float size, float lifetime)
        {
            if (!LabelsEnabled || string.IsNullOrEmpty(text)) return;
            if (Pinned.Count >= MaxPinnedLabels) Pinned.RemoveAt(0);
            Pinned.Add(new PinnedLabel { Position = position, Text = text, Color = color, Size = size, ExpiresAt = VisualTime + lifetime });
        }

        /// <summary>
        /// Walks backwards so expired entries can be removed in place. Each label fades over its
        /// final 1.1 s. It runs last in the frame, so when other layers have used up MaxLabels,
        /// pinned labels are the ones left out.
        /// </summary>
        private static void DrawPinnedLabels(Camera camera)
        {
            float now = VisualTime;
            for (int i = Pinned.Count - 1; i >= 0; i--)
            {
                PinnedLabel pinned = Pinned[i];
                if (now >= pinned.ExpiresAt) { Pinned.RemoveAt(i); continue; }
                Color color = pinned.Color;
                color.a *= Mathf.Clamp01((pinned.ExpiresAt - now) / 1.1f);
                AmbientLabel(pinned.Position, pinned.Text, color, pinned.Size, camera);
            }
        }

        /// <summary>
        /// Claims the next pooled label or creates one under the 64 cap, and does nothing once the
        /// cap is hit. It faces the camera's forward direction and scales with distance, limited to
        /// 1.2–60 m and defaulting to 4 m without a camera, so its on-screen size stays about the
        /// same.
        /// </summary>
        private static void AmbientLabel(Vector3 position, string text, Color color, float size, Camera camera)
        {
            if (!LabelsEnabled || string.IsNullOrEmpty(text)) return;
            EnsureRoot();
            if (!_root) return;
            while (_labelCursor < Labels.Count && (Labels[_labelCursor] == null || !Labels[_labelCursor].Root))
                Labels.RemoveAt(_labelCursor);
            VisualLabel label;
            if (_labelCursor < Labels.Count)
            {
                label = Labels[_labelCursor];
            }
            else
            {
                if (Labels.Count >= MaxLabels) return;
                label = CreateLabel(Labels.Count);
                if (label == null) return;
                Labels.Add(label);
            }
            _labelCursor++;
            label.InUse = true;
            label.Root.SetActive(true);
            label.Root.transform.position = position;
            if (camera) label.Root.transform.rotation = Quaternion.LookRotation(camera.transform.forward, camera.transform.up);
            float distance = camera ? Vector3.Distance(camera.transform.position, position) : 4f;
            label.Root.transform.localScale = Vector3.one * (LabelWorldScale * size * Mathf.Clamp(distance, 1.2f, 60f));
            label.Text.text = text;
            label.Text.color = color;
        }

        /// <summary>
        /// Returns null when creation throws, after tracing the message, so AmbientLabel skips that
        /// label for the frame. A missing dashboard font leaves the TextMeshPro default in place.
        /// </summary>
        private static VisualLabel CreateLabel(int index)
        {
            try
            {
                GameObject root = new($"GalriBex_DeveloperLabel_{index}");
                root.transform.SetParent(_root.transform, false);
                TextMeshPro text = root.AddComponent<TextMeshPro>();
                TMP_FontAsset font = DashboardTheme.GetFont();
                if (font != null) text.font = font;
                text.fontSize = 11f;
                text.alignment = TextAlignmentOptions.Center;
                text.enableWordWrapping = false;
                text.richText = true;
                text.raycastTarget = false;
                text.color = Palette.Text;
                text.outlineColor = new Color(0f, 0f, 0f, 0.95f);
                text.outlineWidth = 0.26f;
                text.rectTransform.sizeDelta = new Vector2(26f, 12f);
                Renderer renderer = root.GetComponent<Renderer>();
                if (renderer)
                {
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
                return new VisualLabel { Root = root, Text = text };
            }
            catch (Exception ex)
            {
                DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Trace("developer_simulation", "label_failed", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Three orthogonal great circles, plus pairs of horizontal latitude rings at heights
        /// i/(rings+1) of the radius, each with radius r × √(1 − h²). With two rings, h = 1/3 gives
        /// 0.943r and h = 2/3 gives 0.745r, for seven pool slots in total.
        /// </summary>
        private static void DrawRetainedSphere(Vector3 center, float radius, Color color, float width, float lifetime, int rings = 2)
        {
            if (radius <= 0.05f) return;
            DrawRing(center, radius, Vector3.right, Vector3.forward, color, width, lifetime);
            DrawRing(center, radius, Vector3.right, Vector3.up, color, width * 0.85f, lifetime);
            DrawRing(center, radius, Vector3.forward, Vector3.up, color, width * 0.85f, lifetime);
            for (int i = 1; i <= rings; i++)
            {
                float height = (float)i / (rings + 1);
                float ringRadius = radius * Mathf.Sqrt(Mathf.Max(0f, 1f - height * height));
                Color faded = color;
                faded.a *= 0.6f;
                DrawRing(center + Vector3.up * (radius * height), ringRadius, Vector3.right, Vector3.forward, faded, width * 0.7f, lifetime);
                DrawRing(center - Vector3.up * (radius * height), ringRadius, Vector3.right, Vector3.forward, faded, width * 0.7f, lifetime);
            }
        }

        /// <summary>
        /// Same geometry as AmbientArrow, but with a 24% head limited to 0.05–0.4 m, and drawn into
        /// a retained pool slot with its own expiry. A null slot from a full pool fails
        /// IsLineAlive.
        /// </summary>
        private static void DrawRetainedArrow(Vector3 from, Vector3 to, Color color, float width, float lifetime)
        {
            Vector3 delta = to - from;
            float length = delta.magnitude;
            if (length < 0.02f) return;
            Vector3 direction = delta / length;
            Vector3 side = Vector3.Cross(direction, Vector3.up);
            if (side.sqrMagnitude < 0.0001f) side = Vector3.Cross(direction, Vector3.forward);
            side = side.normalized;
            float head = Mathf.Clamp(length * 0.24f, 0.05f, 0.4f);
            VisualLine visual = AcquireLine(color, width, VisualTime + lifetime);
            if (!IsLineAlive(visual)) return;
            Scratch[0] = from;
            Scratch[1] = to;
            Scratch[2] = to - direction * head + side * (head * 0.5f);
            Scratch[3] = to;
            Scratch[4] = to - direction * head - side * (head * 0.5f);
            Push(visual.Renderer, 5);
        }

        /// <summary>
        /// Only the ambient lines and labels are destroyed here. The retained Lines go away when
        /// Shutdown destroys _root.
        /// </summary>
        private static void DestroyDrawPools()
        {
            for (int i = 0; i < AmbientLines.Count; i++)
                if (AmbientLines[i] != null && AmbientLines[i].Root) UnityEngine.Object.Destroy(AmbientLines[i].Root);
            for (int i = 0; i < Labels.Count; i++)
                if (Labels[i] != null && Labels[i].Root) UnityEngine.Object.Destroy(Labels[i].Root);
            AmbientLines.Clear();
            Labels.Clear();
            Pinned.Clear();
            PointBuffers.Clear();
            _ambientCursor = 0;
            _labelCursor = 0;
        }

        /// <summary>
        /// Runs even while frozen. Without a camera every ambient visual is hidden. Layer order
        /// decides who gets pool slots first when a cap is hit, and the finally block makes sure
        /// unclaimed entries are hidden even if a layer throws.
        /// </summary>
        private static void UpdateAmbientLayers()
        {
            Camera camera = GalriBexPlayer.MainCamera;
            if (!camera)
            {
                ClearAmbient();
                return;
            }
            // Sampled before drawing so the telemetry graph includes this frame. The speed sample
            // uses the smoothed speed from the previous DrawMotion, which only changes while the
            // motion layer is on.
            SampleFrameHistory();
            DeveloperPalette palette = Palette;
            Vector3 head = camera.transform.position;
            UpdateHudYaw(camera);
            BeginAmbientFrame();
            try
            {
                if (HoloGridEnabled) DrawHoloGrid(camera, head, in palette);
                if (RigSkeletonEnabled) DrawRigSkeleton(camera, in palette);
                if (MotionEnabled) DrawMotion(camera, head, in palette);
                if (AcousticsEnabled) DrawAcoustics(camera, in palette);
                if (VitalsEnabled) DrawVitals(camera, in palette);
                if (TelemetryEnabled) DrawTelemetry(camera, in palette);
                if (NetworkEnabled) DrawNetwork(camera, head, in palette);
                if (EventFeedEnabled) DrawEventFeed(camera, in palette);
                DrawPinnedLabels(camera);
            }
            catch (Exception ex)
            {
                DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Trace("developer_simulation", "ambient_failed", ex.Message);
            }
            finally
            {
                EndAmbientFrame();
            }
            DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Gauge("developer_simulation.ambient_lines", _ambientCursor);
            DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Gauge("developer_simulation.labels", _labelCursor);
        }

        /// <summary>
        /// Moves the head forward, then writes into it. A 40 ms frame is stored as 1, and speed is
        /// normalized to 8 m/s.
        /// </summary>
        private static void SampleFrameHistory()
        {
            float ms = GalriBexClock.UnscaledDelta * 1000f;
            _frameHead = (_frameHead + 1) % FrameHistory;
            FrameSamples[_frameHead] = Mathf.Clamp01(ms / FrameGraphCeilingMs);
            SpeedSamples[_frameHead] = Mathf.Clamp01(_smoothedSpeed / 8f);
        }

        /// <summary>
        /// Uses the camera's forward flattened onto the ground, and skips the frame when looking
        /// almost straight up or down. The first value is taken as is, and later ones move toward
        /// the target at a rate of 3.2 per second. At 90 FPS that is about 3.5% per frame, and
        /// LerpAngle handles the ±180° wrap.
        /// </summary>
        private static void UpdateHudYaw(Camera camera)
        {
            Vector3 forward = camera.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f) return;
            float yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            if (!_hudYawPrimed)
            {
                _hudYaw = yaw;
                _hudYawPrimed = true;
                return;
            }
            _hudYaw = Mathf.LerpAngle(_hudYaw, yaw, 1f - Mathf.Exp(-3.2f * GalriBexClock.UnscaledDelta));
        }

        /// <summary>
        /// Places a panel distance metres along the smoothed yaw plus yawOffset, raised height
        /// metres above the camera. right and up hold width and tall, and origin is the bottom-left
        /// corner, so origin + right × 0.5 + up × 1.2 lies just above the top centre.
        /// </summary>
        private static void PanelBasis(Camera camera, float yawOffset, float height, float distance, float width, float tall, out Vector3 origin, out Vector3 right, out Vector3 up)
        {
            Quaternion rotation = Quaternion.Euler(0f, _hudYaw + yawOffset, 0f);
            Vector3 forward = rotation * Vector3.forward;
            Vector3 side = rotation * Vector3.right;
            Vector3 center = camera.transform.position + forward * distance + Vector3.up * height;
            right = side * width;
            up = Vector3.up * tall;
            origin = center - right * 0.5f - up * 0.5f;
        }

        /// <summary>
        /// A 13 × 13 line grid with 2 m cells around the player. It snaps to the nearest cell
        /// corner so lines stay fixed in the world, and it sits at head height minus the estimated
        /// eye height. Line alpha falls from 1 at the centre line to 0.18 at the 12 m edge.
        /// </summary>
        private static void DrawHoloGrid(Camera camera, Vector3 head, in DeveloperPalette palette)
        {
            float cell = 2f;
            int half = 6;
            Vector3 floor = new(Mathf.Round(head.x / cell) * cell, head.y - EstimateEyeHeight(), Mathf.Round(head.z / cell) * cell);
            Color grid = palette.Grid;
            float extent = half * cell;
            for (int i = -half; i <= half; i++)
            {
                float offset = i * cell;
                Color color = grid;
                color.a *= Mathf.Lerp(1f, 0.18f, (float)Mathf.Abs(i) / half);
                AmbientSegment(floor + new Vector3(offset, 0.01f, -extent), floor + new Vector3(offset, 0.01f, extent), color, 0.01f);
                AmbientSegment(floor + new Vector3(-extent, 0.01f, offset), floor + new Vector3(extent, 0.01f, offset), color, 0.01f);
            }
            Vector3 ringCenter = floor + Vector3.up * 0.012f;
            AmbientRing(ringCenter, extent, Vector3.right, Vector3.forward, palette.Trace, 0.012f, RingSegments);
            AmbientRing(ringCenter, extent * 0.5f, Vector3.right, Vector3.forward, grid, 0.008f, 40);
            AmbientLabel(ringCenter + Vector3.right * extent + Vector3.up * 0.18f, $"{extent:0} m", palette.Text, 0.6f, camera);
            AmbientLabel(ringCenter + Vector3.right * (extent * 0.5f) + Vector3.up * 0.18f, $"{extent * 0.5f:0} m", palette.Text, 0.55f, camera);
            Vector3 axes = floor + Vector3.up * 0.02f;
            // World axis arrows are colored red for X, green for Y and blue for Z. The "N" label
            // marks the +Z edge of the grid.
            AmbientArrow(axes, axes + Vector3.right * 1.2f, new Color(1f, 0.3f, 0.3f, 0.85f), 0.012f);
            AmbientArrow(axes, axes + Vector3.up * 1.2f, new Color(0.36f, 1f, 0.42f, 0.85f), 0.012f);
            AmbientArrow(axes, axes + Vector3.forward * 1.2f, new Color(0.36f, 0.62f, 1f, 0.85f), 0.012f);
            AmbientLabel(floor + Vector3.forward * extent + Vector3.up * 0.25f, "N", palette.Text, 0.8f, camera);
            AmbientLabel(axes + Vector3.up * 1.45f, $"WORLD  {floor.x:0}, {floor.z:0}   GRID {cell:0}m", palette.Text, 0.7f, camera);
        }

        /// <summary>
        /// Measures camera height above the rig's feet. Results outside 0.4–2.6 m, a missing rig or
        /// any exception fall back to 1.62 m.
        /// </summary>
        private static float EstimateEyeHeight()
        {
            try
            {
                PhysicsRig rig = BoneLib.Player.PhysicsRig;
                if (rig && rig.feet)
                {
                    Camera camera = GalriBexPlayer.MainCamera;
                    if (camera)
                    {
                        float height = camera.transform.position.y - rig.feet.transform.position.y;
                        if (height > 0.4f && height < 2.6f) return height;
                    }
                }
            }
            catch { }
            return 1.62f;
        }

        /// <summary>
        /// Draws one segment for each bone pair whose transforms both exist, with a small ring at
        /// each link's start. A yaw-only box around the hips ignores body tilt.
        /// </summary>
        private static void DrawRigSkeleton(Camera camera, in DeveloperPalette palette)
        {
            if (!TryRefreshBones()) return;
            for (int i = 0; i < BonePairs.Length; i += 2)
            {
                Transform start = BoneCache[i];
                Transform end = BoneCache[i + 1];
                if (!start || !end) continue;
                Vector3 a = start.position;
                Vector3 b = end.position;
                AmbientSegment(a, b, palette.Rig, 0.008f);
                AmbientRing(a, 0.024f, Vector3.right, Vector3.forward, palette.Trace, 0.006f, 8);
            }
            Transform hips = BoneCache[0];
            if (hips)
            {
                AmbientBox(hips.position + Vector3.up * 0.18f, new Vector3(0.24f, 0.62f, 0.16f), Quaternion.Euler(0f, hips.eulerAngles.y, 0f), palette.Grid, 0.006f);
                AmbientLabel(hips.position + Vector3.up * 1.15f, $"RIG  {BonePairs.Length / 2} LINKS", palette.Text, 0.62f, camera);
            }
        }

        /// <summary>
        /// Reuses the cached transforms for 0.75 s after a success. After a failure _bonesResolved
        /// stays false, so the next call tries again instead of waiting for the interval.
        /// </summary>
        private static bool TryRefreshBones()
        {
            if (_bonesResolved && GalriBexClock.Now < _nextBoneRefreshAt) return true;
            _nextBoneRefreshAt = GalriBexClock.Now + BoneRefreshSeconds;
            _bonesResolved = false;
            try
            {
                Il2CppSLZ.VRMK.Avatar avatar = BoneLib.Player.Avatar;
                if (!avatar) return false;
                Animator animator = avatar.animator;
                if (!animator || !animator.isHuman) return false;
                for (int i = 0; i < BonePairs.Length; i++) BoneCache[i] = animator.GetBoneTransform(BonePairs[i]);
                _bonesResolved = true;
                return true;
            }
            catch (Exception ex)
            {
                DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Trace("developer_simulation", "rig_scan_failed", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Velocity is the head displacement divided by the unscaled frame delta. Readings above 30
        /// m/s, such as a teleport, are replaced by the smoothed value before smoothing at a rate
        /// of 6 per second. The arrow's direction still comes from the raw velocity.
        /// </summary>
        private static void DrawMotion(Camera camera, Vector3 head, in DeveloperPalette palette)
        {
            float delta = Mathf.Max(0.0001f, GalriBexClock.UnscaledDelta);
            Vector3 velocity = Vector3.zero;
            if (_lastHeadValid) velocity = (head - _lastHeadPosition) / delta;
            _lastHeadPosition = head;
            _lastHeadValid = true;
            float speed = velocity.magnitude;
            if (speed > 30f) speed = _smoothedSpeed;
            _smoothedSpeed = Mathf.Lerp(_smoothedSpeed, speed, 1f - Mathf.Exp(-6f * delta));
            Vector3 flat = new(velocity.x, 0f, velocity.z);
            Vector3 feet = head - Vector3.up * (EstimateEyeHeight() - 0.06f);
            // The arrow appears only when horizontal speed is above 0.25 m/s. Its length covers
            // 0.45 s of smoothed travel, limited to 0.3–4 m, and its color ramps up to a full ramp
            // at 6 m/s.
            if (flat.magnitude > 0.25f)
            {
                Vector3 tip = feet + flat.normalized * Mathf.Clamp(_smoothedSpeed * 0.45f, 0.3f, 4f);
                AmbientArrow(feet, tip, DeveloperPalettes.Ramp(in palette, _smoothedSpeed / 6f), 0.016f);
            }
            // Footprints are taken at most every 0.12 s, only after moving more than 0.2 m, which
            // is 0.04 squared. Only the newest 60 are kept.
            if (GalriBexClock.Now >= _nextMotionSampleAt)
            {
                _nextMotionSampleAt = GalriBexClock.Now + 0.12f;
                if (MotionTrail.Count == 0 || (MotionTrail[MotionTrail.Count - 1] - feet).sqrMagnitude > 0.04f)
                {
                    MotionTrail.Add(feet);
                    if (MotionTrail.Count > 60) MotionTrail.RemoveAt(0);
                }
            }
            if (MotionTrail.Count >= 2)
            {
                int count = Mathf.Min(MotionTrail.Count, Scratch.Length);
                int first = MotionTrail.Count - count;
                for (int i = 0; i < count; i++) Scratch[i] = MotionTrail[first + i];
                Color trail = palette.Trace;
                trail.a *= 0.55f;
                AmbientPolyline(count, trail, 0.01f);
            }
            AmbientRing(feet, 0.34f, Vector3.right, Vector3.forward, palette.Cool, 0.01f, 24);
            AmbientLabel(feet + Vector3.up * 0.3f, $"{_smoothedSpeed:0.00} m/s   {MotionTrail.Count} SAMPLES", palette.Text, 0.62f, camera);
        }

        /// <summary>
        /// At eight pulses the oldest is dropped. Radii are limited to 4–140 m.
        /// </summary>
        private static void PushAcousticPulse(Vector3 origin, float maxRadius, Color color, string label)
        {
            if (Pulses.Count >= MaxAcousticPulses) Pulses.RemoveAt(0);
            Pulses.Add(new AcousticPulse { Origin = origin, StartedAt = VisualTime, MaxRadius = Mathf.Clamp(maxRadius, 4f, 140f), Color = color, Label = label });
        }

        /// <summary>
        /// Radius grows at about 48 m/s, so a 90 m muzzle pulse lasts about 1.87 s before removal.
        /// Alpha is (1 − r/max)², and the label gives the real-speed delay, so 34.3 m reads 100 ms.
        /// </summary>
        private static void DrawAcoustics(Camera camera, in DeveloperPalette palette)
        {
            float now = VisualTime;
            for (int i = Pulses.Count - 1; i >= 0; i--)
            {
                AcousticPulse pulse = Pulses[i];
                float radius = (now - pulse.StartedAt) * SpeedOfSound * AcousticDrawScale;
                if (radius > pulse.MaxRadius) { Pulses.RemoveAt(i); continue; }
                float remaining = 1f - radius / pulse.MaxRadius;
                Color color = pulse.Color;
                color.a *= remaining * remaining;
                AmbientRing(pulse.Origin, radius, Vector3.right, Vector3.forward, color, 0.018f, 40);
                AmbientRing(pulse.Origin, radius * 0.72f, Vector3.right, Vector3.up, color, 0.01f, 28);
                AmbientRing(pulse.Origin, radius * 0.72f, Vector3.forward, Vector3.up, color, 0.01f, 28);
                if (string.IsNullOrEmpty(pulse.Label)) continue;
                float distance = Vector3.Distance(pulse.Origin, camera.transform.position);
                AmbientLabel(pulse.Origin + Vector3.up * (0.4f + radius * 0.04f),
                    $"{pulse.Label}  {distance:0.0} m  •  {distance / SpeedOfSound * 1000f:0} ms DELAY  •  RING AT {AcousticDrawScale:0.00}x",
                    color, 0.62f, camera);
            }
        }

        /// <summary>
        /// Needs the medical module and a local profile. The ECG phase advances bpm/60 cycles per
        /// second and wraps to 0–1. The 96 samples span two cycles across the panel, and the trace
        /// is scaled by the amplitude the vitals model returns.
        /// </summary>
        private static void DrawVitals(Camera camera, in DeveloperPalette palette)
        {
            if (!MedicalModule.Enabled) return;
            MedicalProfile profile = MedicalModule.LocalProfile;
            if (profile == null) return;
            float bpm = MedicalVitals.GetBpm(profile.State, profile.BloodLoss, profile.TotalTrauma, profile.HasActiveBleeding);
            float amplitude = MedicalVitals.TraceAmplitude(bpm, profile.State);
            _ecgPhase = Mathf.Repeat(_ecgPhase + GalriBexClock.UnscaledDelta * (bpm / 60f), 1f);
            PanelBasis(camera, 54f, 0.3f, 2.05f, 1.1f, 0.42f, out Vector3 origin, out Vector3 right, out Vector3 up);
            AmbientPanelFrame(origin, right, up, palette.Grid, 0.006f);
            Color trace = MedicalVitals.BpmColor(bpm);
            Vector3 baseline = origin + up * 0.34f;
            AmbientSegment(baseline, baseline + right, palette.Grid, 0.004f);
            const int samples = 96;
            for (int i = 0; i < samples; i++)
            {
                float t = i / 95f;
                float value = MedicalVitals.Waveform(_ecgPhase + t * 2f) * amplitude;
                Scratch[i] = baseline + right * t + up * (value * 0.52f);
            }
            AmbientPolyline(samples, trace, 0.008f);
            AmbientLabel(origin + right * 0.5f + up * 1.22f, "VITALS  " + MedicalVitals.FormatBpm(bpm) + "  •  " + profile.State.ToString().ToUpperInvariant(), palette.Text, 0.72f, camera);
            AmbientLabel(origin + right * 0.5f - up * 0.22f, $"BLOOD {profile.BloodLoss:0} %   TRAUMA {profile.TotalTrauma:0}   BLEEDS {profile.ActiveBleedingWoundCount}", palette.Text, 0.6f, camera);
            DrawBodyMap(camera, profile, in palette);
        }

        /// <summary>
        /// A stick figure in a panel below the vitals panel. Each limb segment is colored by its
        /// region's trauma through RegionColor.
        /// </summary>
        private static void DrawBodyMap(Camera camera, MedicalProfile profile, in DeveloperPalette palette)
        {
            PanelBasis(camera, 54f, -0.34f, 2.05f, 0.46f, 0.72f, out Vector3 origin, out Vector3 right, out Vector3 up);
            AmbientPanelFrame(origin, right, up, palette.Grid, 0.005f);
            Vector3 spine = origin + right * 0.5f;
            Vector3 crown = spine + up * 0.9f;
            Vector3 neck = spine + up * 0.78f;
            Vector3 shoulders = spine + up * 0.6f;
            Vector3 hips = spine + up * 0.34f;
            DrawRegion(profile, MedicalBodyRegion.Head, neck, crown, in palette, 0.016f);
            DrawRegion(profile, MedicalBodyRegion.Chest, shoulders, neck, in palette, 0.018f);
            DrawRegion(profile, MedicalBodyRegion.Abdomen, hips, shoulders, in palette, 0.016f);
            DrawRegion(profile, MedicalBodyRegion.LeftArm, shoulders, shoulders - right * 0.34f + up * -0.2f, in palette, 0.012f);
            DrawRegion(profile, MedicalBodyRegion.RightArm, shoulders, shoulders + right * 0.34f + up * -0.2f, in palette, 0.012f);
            DrawRegion(profile, MedicalBodyRegion.LeftLeg, hips, hips - right * 0.16f - up * 0.32f, in palette, 0.014f);
            DrawRegion(profile, MedicalBodyRegion.RightLeg, hips, hips + right * 0.16f - up * 0.32f, in palette, 0.014f);
            AmbientRing(crown, 0.035f, right.normalized, up.normalized, RegionColor(profile, MedicalBodyRegion.Head, in palette), 0.008f, 16);
            AmbientLabel(origin + right * 0.5f + up * 1.08f, "BODY MAP", palette.Text, 0.62f, camera);
        }

        private static void DrawRegion(MedicalProfile profile, MedicalBodyRegion region, Vector3 from, Vector3 to, in DeveloperPalette palette, float width)
        {
            AmbientSegment(from, to, RegionColor(profile, region, in palette), width);
        }

        /// <summary>
        /// Any trauma above 0.01 moves onto the ramp, reaching its top at 60. For example, trauma
        /// 30 maps to 0.5.
        /// </summary>
        private static Color RegionColor(MedicalProfile profile, MedicalBodyRegion region, in DeveloperPalette palette)
        {
            float trauma = profile.GetTrauma(region);
            if (trauma <= 0.01f) return palette.Cool;
            return DeveloperPalettes.Ramp(in palette, Mathf.Clamp01(trauma / 60f));
        }

        private static void DrawTelemetry(Camera camera, in DeveloperPalette palette)
        {
            PanelBasis(camera, -54f, 0.3f, 2.05f, 1.1f, 0.42f, out Vector3 origin, out Vector3 right, out Vector3 up);
            AmbientPanelFrame(origin, right, up, palette.Grid, 0.006f);
            // The budget line sits at 0.556 of the 25 ms ceiling, about 13.9 ms. The frame graph
            // turns hot when any sample in the 90-frame history goes above it.
            float budget = 0.556f;
            Vector3 budgetLine = origin + up * budget;
            AmbientSegment(budgetLine, budgetLine + right, palette.Warm, 0.005f);
            float peak = 0f;
            for (int i = 0; i < FrameHistory; i++) peak = Mathf.Max(peak, FrameSamples[i]);
            Color frameColor = peak > budget ? palette.Hot : palette.Trace;
            AmbientGraph(origin, right, up, FrameSamples, FrameHistory, (_frameHead + 1) % FrameHistory, frameColor, 0.008f);
            Color speedColor = palette.Cool;
            speedColor.a *= 0.5f;
            AmbientGraph(origin, right, up * 0.45f, SpeedSamples, FrameHistory, (_frameHead + 1) % FrameHistory, speedColor, 0.005f);
            float ms = GalriBexClock.UnscaledDelta * 1000f;
            Vector3 title = origin + right * 0.5f + up * 1.22f;
            AmbientLabel(title, $"FRAME  {ms:0.0} ms  •  {(ms > 0.01f ? 1000f / ms : 0f):0} FPS  •  PEAK {peak * FrameGraphCeilingMs:0.0} ms", palette.Text, 0.72f, camera);
            DrawModuleCosts(camera, in palette);
        }

        /// <summary>
        /// Shows up to eight entries from the front of the list. Bars are scaled to the slowest
        /// shown, with a floor of 0.01 ms so the division stays finite, and colored by average cost
        /// divided by 0.8 ms.
        /// </summary>
        private static void DrawModuleCosts(Camera camera, in DeveloperPalette palette)
        {
            IReadOnlyList<DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.ModuleCost> costs = DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.LastModuleCosts;
            PanelBasis(camera, -54f, -0.34f, 2.05f, 1.1f, 0.72f, out Vector3 origin, out Vector3 right, out Vector3 up);
            AmbientPanelFrame(origin, right, up, palette.Grid, 0.005f);
            AmbientLabel(origin + right * 0.5f + up * 1.08f, $"MODULE COST  •  {costs.Count} SAMPLED", palette.Text, 0.62f, camera);
            if (costs.Count == 0)
            {
                AmbientLabel(origin + right * 0.5f + up * 0.5f, "WAITING FOR THE NEXT TELEMETRY FLUSH", palette.Text, 0.58f, camera);
                return;
            }
            int rows = Mathf.Min(8, costs.Count);
            double slowest = 0.01;
            for (int i = 0; i < rows; i++) slowest = Math.Max(slowest, costs[i].AverageMs);
            for (int i = 0; i < rows; i++)
            {
                DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.ModuleCost cost = costs[i];
                // Row heights 1 − (i + 0.6)/rows spread the rows down the panel. The first row
                // sits near the top.
                float height = 1f - (i + 0.6f) / rows;
                Vector3 row = origin + up * height;
                float fill = (float)(cost.AverageMs / slowest);
                AmbientBar(row, right * 0.96f, up * 0.02f, fill, DeveloperPalettes.Ramp(in palette, (float)(cost.AverageMs / 0.8)), 0.01f);
                AmbientLabel(row + right * 0.5f + up * 0.045f, $"{cost.Module}   {cost.AverageMs:0.00} ms   peak {cost.MaxMs:0.00}", palette.Text, 0.52f, camera);
            }
        }

        /// <summary>
        /// Panel rows show up to six peers. Freshness is cool under 1.5 s, warm under 6 s and hot
        /// beyond that, and the bar empties at 8 s. Peers with a position inside 90 m also get a
        /// box, a ring, a tether line from the viewer's head and an optional heading arrow.
        /// </summary>
        private static void DrawNetwork(Camera camera, Vector3 head, in DeveloperPalette palette)
        {
            IReadOnlyList<FusionSyncPeer> peers = FusionSyncModule.Peers;
            PanelBasis(camera, 0f, 1.05f, 3f, 1.4f, 0.34f, out Vector3 origin, out Vector3 right, out Vector3 up);
            AmbientPanelFrame(origin, right, up, palette.Grid, 0.005f);
            Vector3 title = origin + right * 0.5f + up * 1.3f;
            string heading = !FusionSyncModule.NetworkActive
                ? "NETWORK  •  OFFLINE"
                : $"NETWORK  •  {peers.Count} PEERS  •  {(MilsimModule.SessionActive ? "MATCH LIVE" : "LOBBY")}";
            AmbientLabel(title, heading, palette.Text, 0.7f, camera);
            if (peers.Count == 0)
            {
                AmbientLabel(origin + right * 0.5f + up * 0.5f, "NO REMOTE PEERS ON THIS CLIENT", palette.Text, 0.58f, camera);
                return;
            }
            float now = GalriBexClock.Now;
            int rows = Mathf.Min(6, peers.Count);
            for (int i = 0; i < rows; i++)
            {
                FusionSyncPeer peer = peers[i];
                if (peer == null) continue;
                float age = Mathf.Max(0f, now - peer.LastSeenTime);
                Color color = age < 1.5f ? palette.Cool : age < 6f ? palette.Warm : palette.Hot;
                float height = 1f - (i + 0.6f) / rows;
                Vector3 row = origin + up * height;
                AmbientBar(row, right * 0.96f, up * 0.02f, Mathf.Clamp01(1f - age / 8f), color, 0.008f);
                Vector3 labelAt = row + right * 0.5f + up * 0.05f;
                AmbientLabel(labelAt, $"{peer.DisplayName}   {peer.MedicalState ?? "?"}   blood {peer.BloodLoss:0}   last {age:0.0}s", palette.Text, 0.52f, camera);
                if (!peer.HasPosition) continue;
                Vector3 position = new(peer.PositionX, peer.PositionY, peer.PositionZ);
                if (!IsNearViewer(position)) continue;
                AmbientBox(position + Vector3.up * 0.9f, new Vector3(0.28f, 0.9f, 0.22f), Quaternion.identity, color, 0.008f);
                AmbientRing(position, 0.45f, Vector3.right, Vector3.forward, color, 0.01f, 20);
                Color tether = color;
                tether.a *= 0.45f;
                AmbientSegment(head, position + Vector3.up * 1.6f, tether, 0.006f);
                if (peer.HasHeading)
                {
                    Vector3 facing = Quaternion.Euler(0f, peer.HeadingDegrees, 0f) * Vector3.forward;
                    AmbientArrow(position + Vector3.up * 0.05f, position + Vector3.up * 0.05f + facing * 1.1f, color, 0.01f);
                }
                Vector3 nameAt = position + Vector3.up * 2.05f;
                AmbientLabel(nameAt, $"{peer.DisplayName}  {Vector3.Distance(head, position):0.0} m", color, 0.66f, camera);
            }
        }

        /// <summary>
        /// Blank text is ignored. Rows are stamped with VisualTime, and the oldest are dropped
        /// beyond eight.
        /// </summary>
        private static void PushFeed(string text, Color color)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            Feed.Add(new FeedRow(text, VisualTime, color));
            while (Feed.Count > MaxEventFeedRows) Feed.RemoveAt(0);
        }

        /// <summary>
        /// Newest row at the top. Alpha falls linearly with rank toward 0.35, and slots are spaced
        /// for MaxEventFeedRows so rows stay put as the feed fills.
        /// </summary>
        private static void DrawEventFeed(Camera camera, in DeveloperPalette palette)
        {
            PanelBasis(camera, 0f, -0.95f, 3f, 1.6f, 0.6f, out Vector3 origin, out Vector3 right, out Vector3 up);
            AmbientPanelFrame(origin, right, up, palette.Grid, 0.005f);
            AmbientLabel(origin + right * 0.5f + up * 1.14f, $"SIMULATION FEED  •  {Feed.Count}/{MaxEventFeedRows}", palette.Text, 0.66f, camera);
            if (Feed.Count == 0)
            {
                AmbientLabel(origin + right * 0.5f + up * 0.5f, "NOTHING HAS FIRED YET", palette.Text, 0.56f, camera);
                return;
            }
            float now = VisualTime;
            for (int i = 0; i < Feed.Count; i++)
            {
                FeedRow row = Feed[Feed.Count - 1 - i];
                float height = 1f - (i + 0.6f) / MaxEventFeedRows;
                Color color = row.Color;
                color.a *= Mathf.Lerp(1f, 0.35f, i / (float)MaxEventFeedRows);
                AmbientLabel(origin + right * 0.5f + up * height, $"T+{now - row.At:0.0}s   {row.Text}", color, 0.56f, camera);
            }
        }

        private static string FusionState()
        {
            if (!FusionSyncModule.NetworkActive) return "NETWORK OFFLINE  •  NO PEERS";
            int peers = FusionSyncModule.Peers.Count;
            return $"NETWORK LIVE  •  {peers} PEERS  •  {(MilsimModule.SessionActive ? "MATCH LIVE" : "LOBBY")}";
        }

        /// <summary>
        /// Clearing the primed flags makes DrawMotion and UpdateHudYaw take their next reading as a
        /// fresh start instead of a jump from the old scene.
        /// </summary>
        private static void ResetAmbientState()
        {
            Pulses.Clear();
            Feed.Clear();
            MotionTrail.Clear();
            _lastHeadValid = false;
            _smoothedSpeed = 0f;
            _hudYawPrimed = false;
            _bonesResolved = false;
            _nextBoneRefreshAt = 0f;
            _nextMotionSampleAt = 0f;
            Array.Clear(FrameSamples, 0, FrameSamples.Length);
            Array.Clear(SpeedSamples, 0, SpeedSamples.Length);
            for (int i = 0; i < BoneCache.Length; i++) BoneCache[i] = null;
        }

        /// <summary>
        /// One pooled line, shared by the retained and ambient pools. Color and Width keep the base
        /// values so fades can be applied again without losing the original alpha.
        /// </summary>
        private sealed class VisualLine
        {
            internal GameObject Root;
            internal LineRenderer Renderer;
            internal float BornAt;
            internal float ExpiresAt;
            internal Color Color;
            internal float Width;
            internal bool InUse;
        }

        /// <summary>
        /// Per-shot tracking. Points[0] is the muzzle origin and Count is the number of valid
        /// points, at most 64. Last and LastSampleAt drive the speed sample, and NextRangeTick is
        /// the next 10 m marker to draw.
        /// </summary>
        private sealed class ProjectileTrail
        {
            internal Projectile Projectile;
            internal VisualLine Line;
            internal int Count;
            internal bool Finished;
            internal float StartedAt;
            internal Vector3 Origin;
            internal Vector3 Last;
            internal float LastSampleAt;
            internal float TravelledMetres;
            internal float PeakSpeed;
            internal float LastSpeed;
            internal float ApexHeight;
            internal Vector3 Apex;
            internal int NextRangeTick;
            internal readonly Vector3[] Points = new Vector3[MaxTrailPoints];
        }

        private sealed class VisualLabel
        {
            internal GameObject Root;
            internal TextMeshPro Text;
            internal bool InUse;
        }

        /// <summary>
        /// A label request with an expiry in VisualTime. It owns no Unity object and borrows a
        /// pooled label each frame it is drawn.
        /// </summary>
        private sealed class PinnedLabel
        {
            internal Vector3 Position;
            internal string Text;
            internal Color Color;
            internal float Size;
            internal float ExpiresAt;
        }

        /// <summary>
        /// An expanding front. Its radius comes from the VisualTime elapsed since StartedAt, and it
        /// is removed once it passes MaxRadius.
        /// </summary>
        private sealed class AcousticPulse
        {
            internal Vector3 Origin;
            internal float StartedAt;
            internal float MaxRadius;
            internal Color Color;
            internal string Label;
        }

        /// <summary>
        /// An immutable feed entry. At is VisualTime when pushed, used for the "T+" age.
        /// </summary>
        private readonly struct FeedRow
        {
            internal readonly string Text;
            internal readonly float At;
            internal readonly Color Color;

            internal FeedRow(string text, float at, Color color)
            {
                Text = text;
                At = at;
                Color = color;
            }
        }
    }
}
