/*
 * Builds the tactical map: it captures a map snapshot for match records, picks a top-down camera
 * frame, renders that camera into a render texture and places player and objective markers over
 * it. The frame comes first from the level NavMesh, which is computed once and cached. If that
 * fails, it comes from the configured points and spawns, with the local player as a last resort.
 * RefreshMapOverview drives each update: it ensures the camera exists, collects units, reframes or
 * reapplies the frame, renders, then rebuilds markers. All of these steps share static state such
 * as _mapCenter, _mapOrthoSize, _mapFrameValid and the pooled unit and marker lists. WorldToMap
 * and MapToWorld convert between world X/Z and marker space using the current centre and ortho
 * size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.Rendering;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DalvoRo.Modules.GalriBexUI
{
    internal static partial class DashboardView
    {
        /// <summary>
        /// Asks the atlas module for a package of the current level, passing the resolved level
        /// name in all three name slots. It converts the overview to PNG and copies the bounds,
        /// centre and ortho size into a new snapshot. It returns false, with snapshot left null,
        /// when there is no package, no bounds or image, or the PNG is empty. An exception is
        /// logged and also returns false.
        /// </summary>
        internal static bool TryCaptureMatchSnapshot(out MatchMapSnapshot snapshot)
        {
            snapshot = null;
            try
            {
                string levelName = ResolveMatchSnapshotLevelName();
                if (MapAtlasCaptureModule.TryCaptureCurrentLevelPackage(levelName, levelName, levelName, MilsimModule.CurrentLevelBarcode, "unknown", out MapAtlasPackage atlas))
                {
                    if (atlas?.BoundsWorld != null && atlas.OverviewImage != null)
                    {
                        byte[] atlasPng = MapAtlasCaptureModule.OverviewPng(atlas);
                        if (atlasPng != null && atlasPng.Length > 0)
                        {
                            // The centre is the midpoint of the bounds: MinX -100 and MaxX 300
                            // give centreX 100.
                            float centreX = (atlas.BoundsWorld.MinX + atlas.BoundsWorld.MaxX) * 0.5f;
                            float centreZ = (atlas.BoundsWorld.MinZ + atlas.BoundsWorld.MaxZ) * 0.5f;
                            // The default ortho size is half the larger span: an X span of 400 and
                            // a Z span of 200 give 200.
                            float orthoSize = Mathf.Max(atlas.BoundsWorld.MaxX - atlas.BoundsWorld.MinX, atlas.BoundsWorld.MaxZ - atlas.BoundsWorld.MinZ) * 0.5f;
                            // When a pixel scale is known, the size is derived from the image
                            // instead: a height of 1024 px at 2 px per unit gives 1024 / 2 * 0.5 =
                            // 256. The 0.001 guard avoids dividing by zero or a tiny scale.
                            if (atlas.CoordinateTransform?.Scale != null && atlas.CoordinateTransform.Scale.Y > 0.001f && atlas.OverviewImage.Height > 0)
                                orthoSize = atlas.OverviewImage.Height / atlas.CoordinateTransform.Scale.Y * 0.5f;
                            // PixelSize is the larger image side. OrthoSize is floored at 0.001,
                            // so the snapshot never carries zero or a negative size.
                            snapshot = new MatchMapSnapshot
                            {
                                Png = atlasPng,
                                PixelSize = Mathf.Max(atlas.OverviewImage.Width, atlas.OverviewImage.Height),
                                PixelWidth = atlas.OverviewImage.Width,
                                PixelHeight = atlas.OverviewImage.Height,
                                CentreX = centreX,
                                CentreZ = centreZ,
                                OrthoSize = Mathf.Max(orthoSize, 0.001f),
                                MinX = atlas.BoundsWorld.MinX,
                                MaxX = atlas.BoundsWorld.MaxX,
                                MinZ = atlas.BoundsWorld.MinZ,
                                MaxZ = atlas.BoundsWorld.MaxZ,
                                CaptureStatus = atlas.CaptureStatus,
                                MapFingerprint = atlas.MapFingerprint,
                                PackageJson = MapAtlasCaptureModule.LastLocalPackageJson,
                                LevelName = levelName
                            };
                            return true;
                        }
                    }
                }
                // The failure is logged once per level, not on every retry.
                if (!string.Equals(_lastAtlasFailureLevel, levelName, StringComparison.Ordinal))
                {
                    _lastAtlasFailureLevel = levelName;
                    MelonLogger.Warning("[MatchRecord] Map atlas capture failed on '" + levelName + "'; match will keep replay data without a valid map image. Retrying quietly.");
                }
                // The counter rises on every failed attempt, including those whose warning was
                // suppressed.
                PerformanceDiagnostics.Increment("match_record.atlas_capture_failed", 1);
                return false;
            }
            catch (Exception ex)
            {
                // The exception path neither updates _lastAtlasFailureLevel nor increments the
                // failure counter.
                MelonLogger.Warning("[MatchRecord] Map snapshot failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Tries the sources in a fixed order and returns the first playable name, trimmed: local
        /// peer level, current scene, any point's level, then any viewable respawn's level. If none
        /// qualifies, it returns the trimmed scene name even when it is unplayable, or "Unknown"
        /// when the scene is blank.
        /// </summary>
        private static string ResolveMatchSnapshotLevelName()
        {
            string localPeerLevel = FusionSyncModule.LocalPeer?.LevelName ?? "";
            if (IsPlayableSnapshotLevel(localPeerLevel))
                return localPeerLevel.Trim();

            string currentScene = MilsimModule.CurrentSceneName ?? "";
            if (IsPlayableSnapshotLevel(currentScene))
                return currentScene.Trim();

            foreach (MilsimPoint point in MilsimModule.Points)
            {
                if (point != null && IsPlayableSnapshotLevel(point.LevelName))
                    return point.LevelName.Trim();
            }

            // Only respawns the local player may view are considered, matching the spawns drawn on
            // the map.
            foreach (MilsimRespawnPoint respawn in MilsimModule.Respawns.Where(MilsimModule.CanViewTacticalSpawn))
            {
                if (respawn != null && IsPlayableSnapshotLevel(respawn.LevelName))
                    return respawn.LevelName.Trim();
            }

            return string.IsNullOrWhiteSpace(currentScene) ? "Unknown" : currentScene.Trim();
        }

        /// <summary>
        /// Rejects blank names, the placeholders "Unknown" and "Unknown level" in any case after
        /// trimming, and any name containing GameBootstrap. For example, "  unknown " returns
        /// false.
        /// </summary>
        private static bool IsPlayableSnapshotLevel(string level)
        {
            if (string.IsNullOrWhiteSpace(level))
                return false;
            string value = level.Trim();
            return !string.Equals(value, "Unknown", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(value, "Unknown level", StringComparison.OrdinalIgnoreCase)
                && value.IndexOf("GameBootstrap", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Computes the frame from the NavMesh at most once. Later calls return the cached fields
        /// and _playableFrameValid without triangulating again, so a failed attempt also stays
        /// failed while _playableFrameResolved is set.
        /// </summary>
        private static bool TryResolvePlayableMapFrame(out Vector3 centre, out float orthoSize)
        {
            if (_playableFrameResolved)
            {
                centre = _playableMapCenter;
                orthoSize = _playableMapOrthoSize;
                return _playableFrameValid;
            }

            // Set before the attempt, so a rejection or an exception also counts as resolved.
            _playableFrameResolved = true;
            centre = Vector3.zero;
            // Out values on a fresh failure: the origin with a 45 m half extent.
            orthoSize = 45f;

            try
            {
                NavMeshTriangulation mesh = NavMesh.CalculateTriangulation();
                Vector3[] vertices = mesh.vertices;
                if (vertices == null || vertices.Length < 3)
                    return false;

                bool valid = false;
                float minX = 0f;
                float maxX = 0f;
                float minZ = 0f;
                float maxZ = 0f;
                float maxY = 0f;
                // The first usable vertex seeds the bounds. maxY keeps the highest vertex, which
                // becomes the centre altitude that the camera is raised above.
                foreach (Vector3 vertex in vertices)
                {
                    if (!IsUsableMapPoint(vertex))
                        continue;
                    if (!valid)
                    {
                        minX = maxX = vertex.x;
                        minZ = maxZ = vertex.z;
                        maxY = vertex.y;
                        valid = true;
                        continue;
                    }
                    minX = Mathf.Min(minX, vertex.x);
                    maxX = Mathf.Max(maxX, vertex.x);
                    minZ = Mathf.Min(minZ, vertex.z);
                    maxZ = Mathf.Max(maxZ, vertex.z);
                    maxY = Mathf.Max(maxY, vertex.y);
                }
                if (!valid)
                    return false;

                float halfExtent = Mathf.Max(maxX - minX, maxZ - minZ) * 0.5f;
                // Rejects frames too small to be a level, under 8 m half extent (a 10 m wide mesh
                // gives 5), or larger than MapMaximumHalfExtent.
                if (halfExtent < 8f || halfExtent > MapMaximumHalfExtent)
                    return false;

                _playableMapCenter = new Vector3((minX + maxX) * 0.5f, maxY, (minZ + maxZ) * 0.5f);
                // Padding is applied as a factor plus a margin, then clamped to the range from 25
                // to MapMaximumHalfExtent.
                _playableMapOrthoSize = Mathf.Clamp(halfExtent * MapPlayableFramePadding + MapCameraPadding, 25f, MapMaximumHalfExtent);
                _playableFrameValid = true;
                centre = _playableMapCenter;
                orthoSize = _playableMapOrthoSize;
                MelonLogger.Msg($"[Map] Full playable frame resolved from {vertices.Length} NavMesh vertices: centre {centre.x:F1}/{centre.z:F1}, half extent {orthoSize:F1}m");
                return true;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[Map] Could not resolve the level NavMesh frame: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A point counts only if all coordinates are finite and X and Z lie within 4000 of the
        /// origin. Y needs only to be finite.
        /// </summary>
        private static bool IsUsableMapPoint(Vector3 point)
        {
            return !float.IsNaN(point.x)
                && !float.IsInfinity(point.x)
                && !float.IsNaN(point.y)
                && !float.IsInfinity(point.y)
                && !float.IsNaN(point.z)
                && !float.IsInfinity(point.z)
                && Mathf.Abs(point.x) <= 4000f
                && Mathf.Abs(point.z) <= 4000f;
        }

        /// <summary>
        /// Frames the bounds of every point and viewable spawn on the current level; blank level
        /// names count as current. When none match, one fallback position is added, so the bounds
        /// loop always has at least one element.
        /// </summary>
        private static void ResolveConfiguredMapFrame(string localLevel, out Vector3 centre, out float orthoSize)
        {
            // Only points and visible spawns frame the map; markers and players do not.
            MapPointBuffer.Clear();
            foreach (MilsimPoint point in MilsimModule.Points)
            {
                if (IsCurrentMapLevel(point.LevelName, localLevel))
                    MapPointBuffer.Add(point.Position);
            }
            foreach (MilsimRespawnPoint respawn in MilsimModule.Respawns.Where(MilsimModule.CanViewTacticalSpawn))
            {
                if (IsCurrentMapLevel(respawn.LevelName, localLevel))
                    MapPointBuffer.Add(new Vector3(respawn.X, respawn.Y, respawn.Z));
            }
            if (MapPointBuffer.Count == 0)
                MapPointBuffer.Add(ResolveMatchSnapshotFallbackPosition());

            // The buffer cannot be empty here because of the fallback just above.
            Vector3 first = MapPointBuffer[0];
            float minX = first.x, maxX = first.x, minZ = first.z, maxZ = first.z, maxY = first.y;
            foreach (Vector3 point in MapPointBuffer)
            {
                minX = Mathf.Min(minX, point.x);
                maxX = Mathf.Max(maxX, point.x);
                minZ = Mathf.Min(minZ, point.z);
                maxZ = Mathf.Max(maxZ, point.z);
                maxY = Mathf.Max(maxY, point.y);
            }

            centre = new Vector3((minX + maxX) * 0.5f, maxY, (minZ + maxZ) * 0.5f);
            float halfExtent = Mathf.Max(maxX - minX, maxZ - minZ) * 0.5f;
            // The half extent is raised to at least 45, padded by 1.2 and 8, then clamped to
            // 45..520. A half extent of 100 gives 128. A single point gives 0, which becomes 45
            // and then 62.
            orthoSize = Mathf.Clamp(Mathf.Max(halfExtent, 45f) * 1.2f + 8f, 45f, 520f);
        }

        /// <summary>
        /// Fallback order: synced local position, head position, the previous map centre if a frame
        /// exists, then the world origin.
        /// </summary>
        private static Vector3 ResolveMatchSnapshotFallbackPosition()
        {
            if (FusionSyncModule.TryGetLocalPosition(out Vector3 position))
                return position;
            if (GalriBexPlayer.TryGetHeadPosition(out Vector3 head))
                return head;
            if (_mapFrameValid)
                return _mapCenter;
            return Vector3.zero;
        }

        /// <summary>
        /// Temporarily makes the source the active render target and reads it into an RGB24
        /// texture, which drops alpha, then encodes PNG. The encoded bytes are copied into a new
        /// byte array of the same length. The finally block restores the previous target and
        /// destroys the temporary texture even on a null encode or an exception.
        /// </summary>
        private static byte[] ReadTextureAsPng(RenderTexture source)
        {
            RenderTexture previous = RenderTexture.active;
            Texture2D readable = null;
            try
            {
                RenderTexture.active = source;
                readable = new Texture2D(source.width, source.height, TextureFormat.RGB24, false);
                readable.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
                readable.Apply(false);
                var pngBytes = ImageConversion.EncodeToPNG(readable);
                if (pngBytes == null)
                    return null;

                byte[] result = new byte[pngBytes.Length];
                for (int index = 0; index < pngBytes.Length; index++)
                    result[index] = pngBytes[index];
                return result;
            }
            finally
            {
                RenderTexture.active = previous;
                if (readable != null)
                    UnityEngine.Object.Destroy(readable);
            }
        }

        /// <summary>
        /// Does nothing until both the map image and marker root exist. Otherwise it runs ensure
        /// camera, collect units, optional follow, reframe or reapply, render, then markers.
        /// </summary>
        private static void RefreshMapOverview(bool force)
        {
            if (_mapImage == null || _mapMarkerRoot == null)
                return;

            EnsureMapCamera();
            List<MapUnit> units = CollectMapUnits();

            bool followChanged = false;
            // In follow mode the centre moves to the local unit's X/Z, keeping its altitude. It
            // moves only when the gap exceeds 0.05 units, since sqrMagnitude is compared with
            // 0.0025.
            if (_mapFollowPlayer && _mapFrameValid)
            {
                for (int index = 0; index < units.Count; index++)
                {
                    MapUnit candidate = units[index];
                    if (candidate == null || !candidate.IsLocal)
                        continue;
                    Vector3 followTarget = new Vector3(candidate.Position.x, _mapCenter.y, candidate.Position.z);
                    followChanged = (followTarget - _mapCenter).sqrMagnitude > 0.0025f;
                    if (followChanged)
                        _mapCenter = followTarget;
                    break;
                }
            }

            // The pan flag is consumed here: read once, then cleared.
            bool panChanged = _mapPanDirty;
            _mapPanDirty = false;
            // A full reframe happens when forced, when no frame exists yet, or when the local
            // player has drifted out of the view.
            bool needsFrameReset = force || !_mapFrameValid || MapNeedsRecentering(units);
            bool atlasTransformDirty = force || !_mapSnapshotCaptured || needsFrameReset || panChanged || followChanged;
            // Without any dirty cause, the snapshot is re-rendered only once the scheduled time
            // has passed.
            bool refreshSnapshot = atlasTransformDirty || GalriBexClock.Now >= _nextMapRefreshAt;
            if (refreshSnapshot)
            {
                if (needsFrameReset)
                    ConfigureMapCamera(units);
                else
                    ApplyMapCameraFrame();
                RenderMapCameraWithoutFog();
                _mapSnapshotCaptured = true;
                // Next timed render: MapDragRefreshSeconds while dragging, 0.1 s while following,
                // otherwise never by timer (float.MaxValue), leaving only the dirty causes above.
                _nextMapRefreshAt = _mapGrabbing
                    ? GalriBexClock.Now + MapDragRefreshSeconds
                    : _mapFollowPlayer
                        ? GalriBexClock.Now + 0.10f
                        : float.MaxValue;
            }

            // Markers rebuild on every re-render, on a pan, when forced, or when their own
            // interval elapses.
            if (force || refreshSnapshot || panChanged || GalriBexClock.Now >= _nextMapMarkerRefreshAt)
            {
                _nextMapMarkerRefreshAt = GalriBexClock.Now + MapMarkerRefreshSeconds;
                RebuildMapMarkers(units);
            }
        }

        /// <summary>
        /// Lazily creates the render texture and a disabled orthographic camera that targets it.
        /// Because the camera is disabled, it draws only when RenderMapCameraWithoutFog renders it
        /// explicitly. The texture is recreated independently if it was lost while the camera still
        /// exists.
        /// </summary>
        private static void EnsureMapCamera()
        {
            if (_mapTexture == null)
            {
                _mapTexture = new RenderTexture(MapTextureSize, MapTextureSize, 16, RenderTextureFormat.ARGB32) { name = "GalriBex_MapSnapshot", hideFlags = HideFlags.DontUnloadUnusedAsset };
                _mapTexture.Create();
            }

            if (_mapCamera != null)
                return;

            _mapCameraObject = new GameObject("GalriBex_MapCamera") { hideFlags = HideFlags.DontUnloadUnusedAsset };
            _mapCamera = _mapCameraObject.AddComponent<Camera>();
            _mapCamera.enabled = false;
            _mapCamera.orthographic = true;
            _mapCamera.nearClipPlane = 0.30f;
            _mapCamera.farClipPlane = 500f;
            _mapCamera.clearFlags = CameraClearFlags.SolidColor;
            _mapCamera.backgroundColor = new Color(0.035f, 0.035f, 0.035f, 1f);
            _mapCamera.targetTexture = _mapTexture;
        }

        private static void RenderMapCameraWithoutFog()
        {
            if (_mapCamera == null)
                return;

            MapFogRendering.RenderWithoutFog(_mapCamera);
        }

        /// <summary>
        /// Refills the shared MapUnits list and returns that same instance, so the next call
        /// overwrites it. The local unit is added first, and only when its synced position is
        /// known. Respawning counts as dead.
        /// </summary>
        private static List<MapUnit> CollectMapUnits()
        {
            MapUnits.Clear();
            MilsimTeam localTeam = MilsimModule.GetLocalTeam();
            if (FusionSyncModule.TryGetLocalPosition(out Vector3 localPosition))
            {
                MapUnit local = AcquireMapUnit();
                local.Name = GetLocalPlayerName();
                local.PlatformId = MilsimModule.GetLocalPlatformId();
                local.Team = localTeam;
                local.Position = localPosition;
                local.IsLocal = true;
                local.IsIncapacitated = MedicalModule.LocalProfile.State == MedicalState.Incapacitated;
                local.IsDead = MedicalModule.LocalProfile.State == MedicalState.Dead || MedicalModule.LocalProfile.State == MedicalState.Respawning;
                local.IsSquadLeader = MilsimModule.IsSquadLeader(local.PlatformId);
                local.HeadingDegrees = GetLocalLookYaw();
            }

            // A teamless local player sees only themselves on the map.
            if (localTeam == MilsimTeam.None)
                return MapUnits;

            float now = GalriBexClock.Now;
            string localLevel = FusionSyncModule.LocalPeer?.LevelName ?? "";
            foreach (FusionSyncPeer peer in FusionSyncModule.Peers)
            {
                // Skips a peer that has no position, is not deployed, or has not been seen within
                // PeerTimeout.
                if (peer == null || !peer.HasPosition || !MilsimModule.IsPlayerDeployed(peer.PlatformId) || now - peer.LastSeenTime > FusionSyncModule.PeerTimeout)
                    continue;
                // The level filter applies only when both level names are non-blank. It then needs
                // an exact, case-sensitive match.
                if (!string.IsNullOrWhiteSpace(localLevel)
                    && !string.IsNullOrWhiteSpace(peer.LevelName)
                    && !string.Equals(peer.LevelName, localLevel, StringComparison.Ordinal))
                    continue;

                MilsimTeam team = MilsimModule.GetTeam(peer.PlatformId);
                if (!MilsimFactions.AreAllied(team, localTeam))
                    continue;
                MapUnit unit = AcquireMapUnit();
                unit.Name = peer.DisplayName;
                unit.PlatformId = peer.PlatformId;
                unit.Team = team;
                unit.Position = new Vector3(peer.PositionX, peer.PositionY, peer.PositionZ);
                unit.IsLocal = false;
                // Peer medical state arrives as text and is compared case-insensitively with each
                // state's display name.
                unit.IsIncapacitated = string.Equals(peer.MedicalState, MedicalState.Incapacitated.DisplayName(), StringComparison.OrdinalIgnoreCase);
                unit.IsDead = string.Equals(peer.MedicalState, MedicalState.Dead.DisplayName(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(peer.MedicalState, MedicalState.Respawning.DisplayName(), StringComparison.OrdinalIgnoreCase);
                unit.IsSquadLeader = MilsimModule.IsSquadLeader(unit.PlatformId);
                unit.HeadingDegrees = peer.HeadingDegrees;
            }

            return MapUnits;
        }

        /// <summary>
        /// The pool slot index equals the current list count, so the pool grows only when more
        /// units are needed than ever before. Reused units keep their old field values, which is
        /// why both callers assign every field.
        /// </summary>
        private static MapUnit AcquireMapUnit()
        {
            int index = MapUnits.Count;
            if (index >= MapUnitPool.Count)
                MapUnitPool.Add(new MapUnit());
            MapUnit unit = MapUnitPool[index];
            MapUnits.Add(unit);
            return unit;
        }

        /// <summary>
        /// Uses the scene name when the local peer's level is blank or "Unknown".
        /// </summary>
        private static void ConfigureMapCamera(List<MapUnit> units)
        {
            Vector3 previousCenter = _mapCenter;
            // Captured before the frame changes, so a manual pan position survives the reframe.
            bool preserveManualPan = _mapManualPan && _mapFrameValid;
            string localLevel = FusionSyncModule.LocalPeer?.LevelName ?? "";
            if (string.IsNullOrWhiteSpace(localLevel) || string.Equals(localLevel, "Unknown", StringComparison.OrdinalIgnoreCase))
                localLevel = MilsimModule.CurrentSceneName ?? "";
            // The NavMesh playable frame is preferred; the configured points are the fallback.
            if (TryResolvePlayableMapFrame(out Vector3 runtimeCentre, out float runtimeHalfExtent))
            {
                _mapCenter = runtimeCentre;
                // Zoom scales the resolved half extent. The NavMesh path clamps up to
                // MapMaximumHalfExtent, while the fallback below clamps up to 520.
                _mapOrthoSize = Mathf.Clamp(runtimeHalfExtent * _mapZoom, MapMinimumHalfExtent, MapMaximumHalfExtent);
            }
            else
            {
                ResolveConfiguredMapFrame(localLevel, out _mapCenter, out float fallbackHalfExtent);
                _mapOrthoSize = Mathf.Clamp(fallbackHalfExtent * _mapZoom, MapMinimumHalfExtent, 520f);
            }

            // A manual pan keeps its old X/Z with the new altitude. Otherwise follow mode takes
            // the player's X/Z, and failing that the frame centre stays.
            if (preserveManualPan)
            {
                _mapCenter = new Vector3(previousCenter.x, _mapCenter.y, previousCenter.z);
            }
            else if (_mapFollowPlayer && FusionSyncModule.TryGetLocalPosition(out Vector3 focus))
            {
                // Follow the player on X/Z while keeping the frame's altitude.
                _mapCenter = new Vector3(focus.x, _mapCenter.y, focus.z);
            }

            _mapFrameValid = true;
            ApplyMapCameraFrame();
        }

        /// <summary>
        /// Places the camera straight down over the centre at a height of max(MapCameraMinHeight,
        /// 2.2 × ortho size). The far plane sits 250 below the centre altitude. With an ortho size
        /// of 100 and a smaller minimum, the height is 220 and the far plane 470.
        /// </summary>
        private static void ApplyMapCameraFrame()
        {
            if (_mapCamera == null)
                return;

            float height = Mathf.Max(MapCameraMinHeight, _mapOrthoSize * 2.2f);
            _mapCamera.transform.position = new Vector3(_mapCenter.x, _mapCenter.y + height, _mapCenter.z);
            _mapCamera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            _mapCamera.orthographicSize = _mapOrthoSize;
            _mapCamera.farClipPlane = height + 250f;
        }

        /// <summary>
        /// Never recentres while the NavMesh frame is valid, during a manual pan, before a frame or
        /// snapshot exists, or without a local unit. Otherwise it recentres when the player's X or
        /// Z offset exceeds ortho × MapRecentreThreshold, floored at 12.
        /// </summary>
        private static bool MapNeedsRecentering(List<MapUnit> units)
        {
            if (_playableFrameValid)
                return false;
            if (_mapManualPan || !_mapFrameValid || !_mapSnapshotCaptured || units == null || units.Count == 0)
                return false;

            MapUnit local = null;
            foreach (MapUnit candidate in units)
            {
                if (candidate != null && candidate.IsLocal)
                {
                    local = candidate;
                    break;
                }
            }
            if (local == null)
                return false;

            float visibleHalfSpan = Mathf.Max(_mapOrthoSize * MapRecentreThreshold, 12f);
            float deltaX = Mathf.Abs(local.Position.x - _mapCenter.x);
            float deltaZ = Mathf.Abs(local.Position.z - _mapCenter.z);
            return deltaX > visibleHalfSpan || deltaZ > visibleHalfSpan;
        }

        /// <summary>
        /// A blank name on either side matches any level. Otherwise names must match exactly,
        /// case-sensitively.
        /// </summary>
        private static bool IsCurrentMapLevel(string levelName, string localLevel)
        {
            return string.IsNullOrWhiteSpace(levelName)
                || string.IsNullOrWhiteSpace(localLevel)
                || string.Equals(levelName, localLevel, StringComparison.Ordinal);
        }

        /// <summary>
        /// Resets the counters and occupied label rects and hides every pooled marker. It then
        /// recreates markers in draw order: objectives, visible team markers, viewable spawns,
        /// players. Last come the pool gauges.
        /// </summary>
        private static void RebuildMapMarkers(List<MapUnit> units)
        {
            _activeMapImageMarkers = 0;
            _activeMapTextMarkers = 0;
            MapOccupiedLabelRects.Clear();
            for (int index = 0; index < MapImageMarkerPool.Count; index++)
            {
                if (TryGetMapImageObject(MapImageMarkerPool[index], out GameObject image))
                    image.SetActive(false);
            }
            for (int index = 0; index < MapTextMarkerPool.Count; index++)
            {
                if (TryGetMapTextObject(MapTextMarkerPool[index], out GameObject text))
                    text.SetActive(false);
            }

            string localLevel = FusionSyncModule.LocalPeer?.LevelName ?? "";
            foreach (MilsimPoint point in MilsimModule.Points)
            {
                if (IsCurrentMapLevel(point.LevelName, localLevel))
                    CreateObjectiveMarker(point);
            }

            MilsimTeam localTeam = MilsimModule.GetLocalTeam();
            foreach (MilsimMapMarker marker in MilsimModule.MapMarkers)
            {
                if (marker != null && MilsimModule.CanSeeMapMarker(marker, localTeam) && IsCurrentMapLevel(marker.LevelName, localLevel))
                    CreateTeamMapMarker(marker);
            }

            MilsimModule.GetLocalTeam();
            foreach (MilsimRespawnPoint spawn in MilsimModule.Respawns.Where(MilsimModule.CanViewTacticalSpawn))
            {
                if (IsCurrentMapLevel(spawn.LevelName, localLevel))
                    CreateSpawnMarker(spawn);
            }

            // Drawn last so the players sit above every other marker.
            foreach (MapUnit unit in units)
                CreatePlayerMarker(unit);

            PerformanceDiagnostics.Gauge("map.marker_images_active", _activeMapImageMarkers);
            PerformanceDiagnostics.Gauge("map.marker_text_active", _activeMapTextMarkers);
            PerformanceDiagnostics.Gauge("map.marker_objects_pooled", MapImageMarkerPool.Count + MapTextMarkerPool.Count);
        }

        private static Vector2 WorldToMap(Vector3 world)
        {
            return WorldToMap(world, out _);
        }

        /// <summary>
        /// Scales world offsets so that one ortho size maps to 256 marker units, with the ortho
        /// size floored at 1. For example, an ortho size of 128 and a point 64 m east give x = 128.
        /// The result is clamped to ±(256 − MapEdgeInset), and the clamped flag is set when either
        /// axis moved by more than 0.1.
        /// </summary>
        private static Vector2 WorldToMap(Vector3 world, out bool clamped)
        {
            float marker = 256f;
            float textureScale = marker / Mathf.Max(_mapOrthoSize, 1f);
            float target = (world.x - _mapCenter.x) * textureScale;
            float forward = (world.z - _mapCenter.z) * textureScale;
            float x = Mathf.Clamp(target, -marker + MapEdgeInset, marker - MapEdgeInset);
            float y = Mathf.Clamp(forward, -marker + MapEdgeInset, marker - MapEdgeInset);
            clamped = Mathf.Abs(target - x) > 0.1f || Mathf.Abs(forward - y) > 0.1f;
            return new Vector2(x, y);
        }

        /// <summary>
        /// Inverse of WorldToMap without clamping: map x 128 at an ortho size of 128 gives 64 m
        /// east of the centre. The result takes the centre's altitude.
        /// </summary>
        private static Vector3 MapToWorld(Vector2 map)
        {
            float marker = 256f;
            float markerWorldSize = Mathf.Max(_mapOrthoSize, 1f) / Mathf.Max(marker, 1f);
            float targetOffset = map.x * markerWorldSize;
            float forwardOffset = map.y * markerWorldSize;

            return new Vector3(_mapCenter.x + targetOffset, _mapCenter.y, _mapCenter.z + forwardOffset);
        }

        /// <summary>
        /// Any kind not listed, including future ones, shows CAUTION.
        /// </summary>
        private static string MapMarkerKindLabel(MilsimMarkerKind kind)
        {
            switch (kind)
            {
                case MilsimMarkerKind.Enemy:
                    return "ENEMY";
                case MilsimMarkerKind.Attack:
                    return "ATTACK";
                case MilsimMarkerKind.Defend:
                    return "DEFEND";
                case MilsimMarkerKind.Rally:
                    return "RALLY";
                default:
                    return "CAUTION";
            }
        }

        /// <summary>
        /// Returns the first letter or digit of the trimmed name, case kept: "-alpha" gives "a". It
        /// returns "OBJ" for a blank name or one with no letters or digits.
        /// </summary>
        private static string ObjectiveCode(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "OBJ";
            string trimmed = name.Trim();
            for (int index = 0; index < trimmed.Length; index++)
            {
                if (char.IsLetterOrDigit(trimmed[index]))
                    return trimmed[index].ToString();
            }
            return "OBJ";
        }

        /// <summary>
        /// Element names are keyed by marker id. An off-view marker becomes an edge tick instead. A
        /// visible one is a dark 17 px square under a 13 px coloured inset, rotated 45° into a
        /// diamond for enemies, with a glyph on top. Enemy and unlisted kinds both show "!".
        /// </summary>
        private static void CreateTeamMapMarker(MilsimMapMarker marker)
        {
            Vector2 point = WorldToMap(marker.Position, out bool hasBeenClamped);
            Color color = MapOrderColour(marker.Kind);
            if (hasBeenClamped)
            {
                // Out of view: show a tick at the edge pointing toward it.
                CreateOffscreenTick("MapTeamEdge_" + marker.Id, point, color);
                return;
            }
            float diamond = marker.Kind == MilsimMarkerKind.Enemy ? 45f : 0f;
            CreateMapRect("MapTeamBody_" + marker.Id, point, new Vector2(17f, 17f), DashboardTheme.PanelDark, 0.92f, diamond);
            CreateMapRect("MapTeamInset_" + marker.Id, point, new Vector2(13f, 13f), color, 0.96f, diamond);
            string glyph = marker.Kind == MilsimMarkerKind.Enemy ? "!"
                : marker.Kind == MilsimMarkerKind.Attack ? "A"
                : marker.Kind == MilsimMarkerKind.Defend ? "D"
                : marker.Kind == MilsimMarkerKind.Rally ? "R"
                : "!";
            CreateMapText("MapTeamGlyph_" + marker.Id, point, new Vector2(16f, 13f), 7f, glyph, color);
        }
    }
}
