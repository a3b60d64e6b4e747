/*
 * Turns remote players' deaths into frozen corpse copies and retires the local player's weapons
 * after death. Remote deaths are detected two ways: medical-state transitions seen while polling
 * peers, and respawn-boundary messages carrying a death sequence. Each detection queues a pending
 * capture that is retried for a short window, and a Harmony prefix on rig recovery can also
 * capture the body just before the rig stands up. A capture bakes the rig's visible meshes into a
 * static GameObject, and these corpses are expired by lifetime, by a 12-corpse budget or by a host
 * clear token. Update drives everything: weapon tracking and capture retries run on every call,
 * while expiry, host clears and death polling run at most every 0.2 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DalvoRo.Modules.Corpses
{
    /// <summary>
    /// All state is held in static fields that persist across scenes until OnSceneReady or ClearAll
    /// resets them.
    /// </summary>
    internal static class CorpseModule
    {
        /// <summary>
        /// When more corpses exist than this, EnforceCorpseBudget destroys the oldest ones.
        /// </summary>
        private const int MaxCorpses  = 12;
        /// <summary>
        /// Caps how many weapons one collection pass can gather; AddWeaponCandidate logs each extra
        /// weapon and drops it.
        /// </summary>
        private const int MaxDeathWeapons = 8;
        /// <summary>
        /// Throttles both the slower half of Update and the local weapon sampling in
        /// TrackLocalWeaponDeath.
        /// </summary>
        private const float TrackingInterval = 0.2f;
        /// <summary>
        /// A pending capture is given up once this many seconds have passed since it was queued.
        /// </summary>
        private const float BoundaryCaptureRetrySeconds = 0.65f;
        /// <summary>
        /// Failed attempts are retried this often, which gives at most about 14 attempts inside the
        /// 0.65 s window, depending on frame timing.
        /// </summary>
        private const float BoundaryCaptureRetryInterval = 0.05f;
        /// <summary>
        /// The two snow indices form a cursor that survives between StampSnow calls, so one pass
        /// over all corpses can span many frames.
        /// </summary>
        private static int _snowCorpseIndex;
        private static int _snowPartIndex;
        /// <summary>
        /// Time before which StampSnow does nothing; it is set 0.25 s ahead after each full pass.
        /// </summary>
        private static float _snowNextCycle;
        /// <summary>
        /// Meshes holds only the meshes baked from skinned renderers, which this corpse owns and
        /// destroys. SnowBodyBounds holds world-space collider bounds taken at capture time.
        /// SnowRenderers is filled lazily, only for corpses that have no collider bounds.
        /// </summary>
        private sealed class Corpse
        {
            internal GameObject      Go;
            internal float           ExpireAt;
            internal Il2CppArrayBase<Renderer> SnowRenderers;
            internal readonly List<Mesh> Meshes = new List<Mesh>();
            internal readonly List<Bounds> SnowBodyBounds = new List<Bounds>();
        }
        /// <summary>
        /// Ordered oldest first, because corpses are appended on bake and the budget removes index
        /// 0.
        /// </summary>
        private static readonly List<Corpse> _corpses = new List<Corpse>();
        /// <summary>
        /// Last MedicalState seen for each peer, keyed by peer.Key, so that TrackRemoteDeaths
        /// reacts only to transitions.
        /// </summary>
        private static readonly Dictionary<string, string> _peerStates = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by CaptureKey, so each platform and small-id pair has at most one pending capture,
        /// and a newer queue call replaces an older one.
        /// </summary>
        private static readonly Dictionary<string, PendingCapture> _pendingCaptures = new Dictionary<string, PendingCapture>();
        /// <summary>
        /// Highest death sequence accepted per capture key; QueueRemoteRespawnBoundary ignores any
        /// boundary that is not strictly newer.
        /// </summary>
        private static readonly Dictionary<string, int> _lastBoundarySequence = new Dictionary<string, int>();
        /// <summary>
        /// Keys whose body has already been baked for the current death; these block a second bake
        /// until a new death clears them.
        /// </summary>
        private static readonly HashSet<string> _capturedThisDeath = new HashSet<string>();
        /// <summary>
        /// _seenPeers and _seenCaptureKeys are rebuilt on every TrackRemoteDeaths pass and used to
        /// prune entries for peers that are gone.
        /// </summary>
        private static readonly HashSet<string> _seenPeers = new HashSet<string>();
        private static readonly HashSet<string> _seenCaptureKeys = new HashSet<string>();
        /// <summary>
        /// Scratch key list shared by several methods; each clears it before use, and none of them
        /// calls another while the list is filled.
        /// </summary>
        private static readonly List<string> _peerKeyBuffer = new List<string>();
        /// <summary>
        /// Compared with MilsimModule.CorpseClearToken; any change means the host asked for all
        /// bodies to be cleared.
        /// </summary>
        private static int _lastClearToken;
        private static float _nextTrackingAt;
        /// <summary>
        /// A Sequence of 0 marks a fallback capture that has no boundary message behind it.
        /// ExpectedHead, when set, must lie within 3 units of the rig's current head before a bake
        /// is allowed.
        /// </summary>
        private sealed class PendingCapture
        {
            internal ulong PlatformId;
            internal byte SmallId;
            internal int Sequence;
            internal string Name;
            internal float NextAttemptAt;
            internal float Deadline;
            internal Vector3? ExpectedHead;
        }

        /// <summary>
        /// Remembers a weapon seen on the player and when it was seen; entries older than 3 seconds
        /// are ignored and pruned.
        /// </summary>
        private sealed class Association
        {
            internal GameObject Source;
            internal float SeenAt;
        }

        /// <summary>
        /// Per-key recent weapon sightings keyed by instance id; in this code only LocalWeaponKey
        /// is written.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<int, Association>> RecentWeapons =
            new Dictionary<string, Dictionary<int, Association>>();
        /// <summary>
        /// Weapons gathered when the local player died, waiting for FinalizeLocalDeathWeapons to
        /// retire them.
        /// </summary>
        private static readonly List<GameObject> LocalDeathSources = new List<GameObject>();
        /// <summary>
        /// Ensures the death weapons are collected only once per death; it is reset as soon as the
        /// local state is Alive again.
        /// </summary>
        private static bool _localDeathRecorded;
        private static float _nextLocalWeaponTrack;
        private const string LocalWeaponKey = "local-weapons";

        /// <summary>
        /// Time-sliced: each call takes at most 8 steps and stops once 0.1 ms has passed. A step
        /// either stamps one bounds into the snow or moves to the next corpse. For example, one
        /// corpse with 20 collider bounds stamps parts 0 to 7, then 8 to 15, then 16 to 19 across
        /// three calls. The advancing step at the end of the third call finishes the pass.
        /// </summary>
        internal static void StampSnow(float now)
        {
            if (now < _snowNextCycle) return;
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            int slices = 0;
            while (_snowCorpseIndex < _corpses.Count && slices++ < 8)
            {
                // Converts Stopwatch ticks to milliseconds; the 0.1 ms budget is checked before
                // each step, so even the first step can be skipped.
                if ((System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency > .1) break;
                Corpse corpse = _corpses[_snowCorpseIndex];
                // A destroyed or inactive corpse is skipped in one step and the part cursor
                // restarts for the next corpse.
                if (corpse.Go == null || !corpse.Go.activeInHierarchy) { _snowCorpseIndex++; _snowPartIndex = 0; continue; }
                // Collider bounds captured at bake time are preferred; renderer bounds are the
                // fallback for corpses baked without them.
                if (corpse.SnowBodyBounds.Count > 0)
                {
                    if (_snowPartIndex >= corpse.SnowBodyBounds.Count) { _snowCorpseIndex++; _snowPartIndex = 0; }
                    else VisualFX.SnowTrails.StampCorpseBounds(corpse.SnowBodyBounds[_snowPartIndex++], now);
                    continue;
                }
                // Only active renderers are fetched, once per corpse; the cached array is reused
                // on every later pass.
                corpse.SnowRenderers ??= corpse.Go.GetComponentsInChildren<Renderer>(false);
                if (_snowPartIndex >= corpse.SnowRenderers.Length) { _snowCorpseIndex++; _snowPartIndex = 0; }
                else
                {
                    Renderer r = corpse.SnowRenderers[_snowPartIndex++];
                    if (r && r.enabled) VisualFX.SnowTrails.StampCorpseBounds(r.bounds, now);
                }
            }
            // Also resets when corpses were removed mid-pass and the index now lies past the end
            // of the list.
            if (_snowCorpseIndex >= _corpses.Count) { _snowCorpseIndex = _snowPartIndex = 0; _snowNextCycle = now + .25f; }
        }
        /// <summary>
        /// Corpses are created only while the mod, the medical module and the dead-bodies rule are
        /// all on.
        /// </summary>
        private static bool Enabled =>
            GalriBexRuntime.ModEnabled &&
            Medical.MedicalModule.Enabled &&
            Milsim.MilsimRules.DeadBodiesEnabled;
        /// <summary>
        /// Remote corpses also need Fusion sync to be enabled and a network session to be active.
        /// </summary>
        private static bool CanSpawnRemoteCorpses =>
            Enabled &&
            FusionSync.FusionSyncModule.Enabled &&
            FusionSync.FusionSyncModule.NetworkActive;
        /// <summary>
        /// A lifetime of zero or less means corpses never expire.
        /// </summary>
        private static bool NeverExpire => Milsim.MilsimRules.DeadBodyLifetime <= 0f;
        /// <summary>
        /// Clamps the configured lifetime to between 5 and 3600 seconds; for example 2 becomes 5
        /// and 7200 becomes 3600.
        /// </summary>
        private static float Lifetime =>
            NeverExpire ? 0f : Mathf.Clamp(Milsim.MilsimRules.DeadBodyLifetime, 5f, 3600f);
        private static string LifetimeLabel =>
            NeverExpire ? "never" : $"{Lifetime:0}s";

        /// <summary>
        /// The current clear token is taken first, so a token that is already set does not wipe
        /// bodies on the first tracking pass. Hook failures are only logged, and the module still
        /// counts as initialized without the recovery capture.
        /// </summary>
        internal static void Init()
        {
            _lastClearToken = Milsim.MilsimModule.CorpseClearToken;
            try
            {
                Harmony harmony = new Harmony("GalriBex.CorpseRecoveryBoundary");
                HarmonyMethod prefix = new HarmonyMethod(typeof(CorpseModule), nameof(BeforeRigRecovery));
                foreach (string methodName in new[] { "UnRagdollRig", "TurnOnRig" })
                {
                    // Only parameterless overloads are patched; a method that cannot be found is
                    // skipped silently.
                    MethodInfo method = AccessTools.Method(typeof(PhysicsRig), methodName, Type.EmptyTypes);
                    if (method != null) harmony.Patch(method, prefix: prefix);
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[Corpse] Recovery boundary hooks unavailable: " + ex.Message);
            }
            MelonLogger.Msg("[Corpse] Module initialized");
        }

        /// <summary>
        /// Harmony prefix with no return value, so the patched recovery method always runs. It
        /// looks for the remote peer whose rig owns this physics rig and captures that body before
        /// it recovers. Exceptions are logged so that the game's own method is never interrupted.
        /// </summary>
        private static void BeforeRigRecovery(PhysicsRig __instance)
        {
            try
            {
                if (!__instance || !CanSpawnRemoteCorpses) return;
                foreach (FusionSync.FusionSyncPeer peer in FusionSync.FusionSyncModule.Peers)
                {
                    if (peer.IsLocal) continue;
                    if (!FusionSync.FusionSyncCompat.TryGetRemoteRig(peer.SmallId, out RigManager rig) ||
                        !rig || rig.physicsRig != __instance) continue;
                    CaptureRemoteBeforeRecovery(rig);
                    return;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[Corpse] Pre-recovery capture failed: " + ex.Message);
            }
        }

        internal static void CaptureRemoteBeforeRecovery(RigManager rig)
        {
            // The local player's rig is never captured here.
            if (!CanSpawnRemoteCorpses || !rig || rig == Player.RigManager) return;
            // Only a remote peer that is Dead or Respawning and whose resolved rig is this exact
            // rig qualifies.
            FusionSync.FusionSyncPeer peer = FusionSync.FusionSyncModule.Peers
                .FirstOrDefault(p => !p.IsLocal && (p.MedicalState == "Dead" || p.MedicalState == "Respawning") &&
                    FusionSync.FusionSyncCompat.TryGetRemoteRig(p.SmallId, out RigManager candidate) && candidate == rig);
            if (peer == null) return;
            string key = CaptureKey(peer.PlatformId, peer.SmallId);
            if (_capturedThisDeath.Contains(key)) return;
            // Begin is called with sequence 0, which is the same value the fallback path uses, and
            // a refusal stops the capture.
            if (!RespawnVisibilityModule.Begin(peer.PlatformId, peer.SmallId, 0)) return;
            if (!RespawnVisibilityModule.CanCapture(peer.PlatformId, peer.SmallId)) return;
            if (_pendingCaptures.TryGetValue(key, out PendingCapture pending) && pending.ExpectedHead.HasValue)
            {
                // A pending capture with an expected head position must still
                // match that position before baking.
                TryCompletePendingCapture(key, pending, peer);
                return;
            }
            if (!BakeRemote(peer)) return;
            _capturedThisDeath.Add(key);
            RespawnVisibilityModule.Hide(peer.PlatformId, peer.SmallId);
            // Records the current state so that the next tracking pass does not see a new
            // transition for it.
            _peerStates[peer.Key] = peer.MedicalState;
            _pendingCaptures.Remove(key);
            Diagnostics.DiagnosticsTelemetry.Event("corpse",
                "snapshot_before_native_recovery", "info", peer.DisplayName);
        }

        /// <summary>
        /// A new scene invalidates every corpse, pending capture, sequence and captured flag, so
        /// all of them are dropped together.
        /// </summary>
        internal static void OnSceneReady()
        {
            ClearAll();
            RespawnVisibilityModule.Reset();
            _peerStates.Clear();
            _pendingCaptures.Clear();
            _lastBoundarySequence.Clear();
            _capturedThisDeath.Clear();
            _nextTrackingAt = 0f;
        }

        /// <summary>
        /// Local weapon tracking and pending-capture retries run every frame, because capture
        /// windows are only 0.05 s apart; the rest is throttled to TrackingInterval.
        /// </summary>
        internal static void Update()
        {
            TrackLocalWeaponDeath();
            ProcessPendingCaptures();
            if (GalriBexClock.Now < _nextTrackingAt) return;
            _nextTrackingAt = GalriBexClock.Now + TrackingInterval;
            ExpireOld();
            HandleHostClear();
            TrackRemoteDeaths();
        }

        internal static void QueueRemoteRespawnBoundary(
            ulong platformId,
            byte smallId,
            int deathSequence,
            Vector3? expectedHead = null)
        {
            // Sequences of zero or less are ignored here; that value is reserved for the fallback
            // path.
            if (!RespawnVisibilityModule.Active || deathSequence <= 0) return;
            string key = CaptureKey(platformId, smallId);
            // For example, if the last accepted sequence is 4, a redelivered 4 or a late 3 is
            // ignored and a 5 is processed.
            if (_lastBoundarySequence.TryGetValue(key, out int lastSequence)
                && deathSequence <= lastSequence) return;
            bool takeoverDuringRecovery = RespawnVisibilityModule.HasHandoff(
                platformId,
                smallId,
                deathSequence);
            // Presence refreshes can redeliver or coalesce a death/respawn
            // boundary. Keep visibility recovery exact, but do not ask compat
            // to start a second invisibility transaction for the same sequence.
            if (!RespawnVisibilityModule.Begin(platformId, smallId, deathSequence)) return;
            // The sequence is stored only after Begin accepts the boundary, so a refused boundary
            // can still be accepted when it is delivered again.
            _lastBoundarySequence[key] = deathSequence;
            // A handoff keeps the captured flag, so a body already baked during recovery is not
            // baked twice for the same death.
            if (!takeoverDuringRecovery) _capturedThisDeath.Remove(key);
            if (_capturedThisDeath.Contains(key)) return;
            FusionSync.FusionSyncPeer peer = FindPeer(platformId, smallId);
            string name = peer?.DisplayName;
            // Replaces any earlier pending capture for this key; a peer without a usable name is
            // labelled from its small id, for example "Player 7".
            _pendingCaptures[key] = new PendingCapture
            {
                PlatformId = platformId,
                SmallId = smallId,
                Sequence = deathSequence,
                Name = string.IsNullOrWhiteSpace(name) ? $"Player {smallId}" : name,
                NextAttemptAt = GalriBexClock.Now,
                Deadline = GalriBexClock.Now + BoundaryCaptureRetrySeconds,
                ExpectedHead = expectedHead
            };
            // First attempt happens immediately; if it fails, ProcessPendingCaptures keeps
            // retrying until the deadline.
            TryCompletePendingCapture(key, _pendingCaptures[key], peer);
            Diagnostics.DiagnosticsTelemetry.Event("corpse",
                "snapshot_boundary_received", "info",
                $"{name ?? key} | sequence {deathSequence} | exact rig {smallId}");
        }

        /// <summary>
        /// Only logs; no corpse is ever made for the local player.
        /// </summary>
        internal static void LeaveLocalCorpse()
        {
            MelonLogger.Msg("[Corpse] Local corpse skipped; remote Fusion corpses only");
        }

        /// <summary>
        /// Also forgets all death-weapon tracking, and reports zero active corpses.
        /// </summary>
        internal static void ClearAll()
        {
            ClearDeathWeaponTracking();
            foreach (Corpse corpse in _corpses) DestroyCorpse(corpse);
            _corpses.Clear();
            Diagnostics.PerformanceDiagnostics.Gauge("corpse.active", 0);
        }

        /// <summary>
        /// Polls peers to detect death and respawn transitions, queues fallback captures, and
        /// prunes state for peers that are no longer listed or deployed. When respawn visibility is
        /// inactive, all capture state is dropped instead.
        /// </summary>
        private static void TrackRemoteDeaths()
        {
            if (!RespawnVisibilityModule.Active)
            {
                _peerStates.Clear();
                _pendingCaptures.Clear();
                _capturedThisDeath.Clear();
                _lastBoundarySequence.Clear();
                return;
            }
            IReadOnlyList<FusionSync.FusionSyncPeer> peers = FusionSync.FusionSyncModule.Peers;
            // Nothing to detect and nothing to prune, so the pass is skipped.
            if (peers.Count == 0 && _peerStates.Count == 0 && _lastBoundarySequence.Count == 0) return;
            _seenPeers.Clear();
            _seenCaptureKeys.Clear();
            for (int p = 0; p < peers.Count; ++p)
            {
                FusionSync.FusionSyncPeer peer = peers[p];
                if (peer == null || peer.IsLocal || string.IsNullOrEmpty(peer.Key)) continue;
                // An undeployed peer is not added to the seen sets, so later in this pass its
                // captured flag is also dropped.
                if (!Milsim.MilsimModule.IsPlayerDeployed(peer.PlatformId))
                {
                    _peerStates.Remove(peer.Key);
                    _pendingCaptures.Remove(CaptureKey(peer.PlatformId, peer.SmallId));
                    continue;
                }
                _seenPeers.Add(peer.Key);
                string captureKey = CaptureKey(peer.PlatformId, peer.SmallId);
                _seenCaptureKeys.Add(captureKey);
                string state = peer.MedicalState ?? "";
                string prev = _peerStates.TryGetValue(peer.Key, out string previous) ? previous : "";
                string key = CaptureKey(peer.PlatformId, peer.SmallId);
                // A handoff means another path already owns this death, so the earlier capture is
                // kept.
                if (state == "Dead" && prev != "Dead"
                    && !RespawnVisibilityModule.HasHandoff(peer.PlatformId, peer.SmallId))
                {
                    // A fresh death discards any earlier capture so that the
                    // coming respawn boundary can capture this body.
                    _capturedThisDeath.Remove(key);
                    _pendingCaptures.Remove(key);
                }
                // Reaching Respawning without a handoff means no boundary message arrived, so a
                // fallback capture with sequence 0 is queued if Begin accepts it.
                if (state == "Respawning" && prev != "Respawning")
                {
                    if (!RespawnVisibilityModule.HasHandoff(peer.PlatformId, peer.SmallId))
                    {
                        _capturedThisDeath.Remove(key);
                        if (RespawnVisibilityModule.Begin(peer.PlatformId, peer.SmallId, 0))
                            QueueFallbackCapture(key, peer);
                    }
                }
                else if (state == "Alive" && prev == "Respawning")
                {
                    _pendingCaptures.Remove(key);
                }
                _peerStates[peer.Key] = state;
            }
            // Removes states for peers not seen in this pass; keys are buffered first because a
            // dictionary cannot be changed while it is being enumerated.
            if (_peerStates.Count > 0)
            {
                _peerKeyBuffer.Clear();
                foreach (string k in _peerStates.Keys)
                {
                    if (!_seenPeers.Contains(k)) _peerKeyBuffer.Add(k);
                }
                for (int k = 0; k < _peerKeyBuffer.Count; ++k) _peerStates.Remove(_peerKeyBuffer[k]);
            }
            if (_pendingCaptures.Count > 0)
            {
                _peerKeyBuffer.Clear();
                foreach (string k in _pendingCaptures.Keys)
                {
                    if (!_seenCaptureKeys.Contains(k)) _peerKeyBuffer.Add(k);
                }
                for (int k = 0; k < _peerKeyBuffer.Count; ++k) _pendingCaptures.Remove(_peerKeyBuffer[k]);
            }
            // Captured flags are kept only for deployed, listed peers.
            _capturedThisDeath.RemoveWhere(key => !_seenCaptureKeys.Contains(key));
            _peerKeyBuffer.Clear();
            // A boundary sequence stays while any listed peer still has that key, even an
            // undeployed one, so a returning player's old boundaries are still filtered.
            foreach (string key in _lastBoundarySequence.Keys)
            {
                if (!_seenCaptureKeys.Contains(key) && FindPeerByCaptureKey(key) == null) _peerKeyBuffer.Add(key);
            }
            foreach (string key in _peerKeyBuffer) _lastBoundarySequence.Remove(key);
        }

        /// <summary>
        /// Fallback captures have no expected head position, and TryCompletePendingCapture requires
        /// the peer to still be Dead or Respawning for them.
        /// </summary>
        private static void QueueFallbackCapture(string key, FusionSync.FusionSyncPeer peer)
        {
            _pendingCaptures[key] = new PendingCapture
            {
                PlatformId = peer.PlatformId,
                SmallId = peer.SmallId,
                Sequence = 0,
                Name = peer.DisplayName,
                NextAttemptAt = GalriBexClock.Now,
                Deadline = GalriBexClock.Now + BoundaryCaptureRetrySeconds
            };
            // Logged as a warning because the capture relies on state polling rather than a
            // boundary message.
            Diagnostics.DiagnosticsTelemetry.Event("corpse",
                "snapshot_boundary_fallback", "warning",
                peer.DisplayName + " | reliable boundary not observed");
        }

        /// <summary>
        /// Due keys are collected first and then processed, because TryCompletePendingCapture
        /// removes entries from the dictionary.
        /// </summary>
        private static void ProcessPendingCaptures()
        {
            if (_pendingCaptures.Count == 0) return;
            float now = GalriBexClock.Now;
            _peerKeyBuffer.Clear();
            foreach (KeyValuePair<string, PendingCapture> entry in _pendingCaptures)
            {
                PendingCapture pending = entry.Value;
                if (pending == null || now >= pending.NextAttemptAt) _peerKeyBuffer.Add(entry.Key);
            }
            for (int p = 0; p < _peerKeyBuffer.Count; ++p)
            {
                string key = _peerKeyBuffer[p];
                if (!_pendingCaptures.TryGetValue(key, out PendingCapture pending) || pending == null) continue;
                FusionSync.FusionSyncPeer peer = FindPeer(pending.PlatformId, pending.SmallId);
                if (TryCompletePendingCapture(key, pending, peer)) continue;
                // Giving up still calls Hide for the player and logs that the exact rig was not
                // available in time.
                if (now >= pending.Deadline || !RespawnVisibilityModule.CanCapture(pending.PlatformId, pending.SmallId))
                {
                    _pendingCaptures.Remove(key);
                    RespawnVisibilityModule.Hide(pending.PlatformId, pending.SmallId);
                    Diagnostics.DiagnosticsTelemetry.Event("corpse",
                        "snapshot_boundary_missed", "warning",
                        $"{pending.Name} | sequence {pending.Sequence} | exact rig unavailable before teleport");
                }
                else pending.NextAttemptAt = now + BoundaryCaptureRetryInterval;
            }
        }

        /// <summary>
        /// The head check compares squared distance against 9, which is a 3-unit radius. A head 2.5
        /// units away gives 6.25 and passes, while one 4 units away gives 16 and waits for a retry.
        /// When Enabled is false, the head check and the bake are skipped, but the capture is still
        /// marked done and the player is hidden.
        /// </summary>
        private static bool TryCompletePendingCapture(string key, PendingCapture pending,
            FusionSync.FusionSyncPeer peer)
        {
            if (peer == null || !RespawnVisibilityModule.CanCapture(pending.PlatformId, pending.SmallId))
                return false;
            // A boundary with Sequence=0 came from the fallback path, so the
            // peer must still be dead or respawning before capture.
            if (pending.Sequence == 0
                && peer.MedicalState != "Dead" && peer.MedicalState != "Respawning")
                return false;
            if (pending.ExpectedHead.HasValue && Enabled)
            {
                if (!FusionSync.FusionSyncCompat.TryGetRemoteRig(
                        peer.SmallId, out RigManager candidate)
                    || candidate == null
                    || !candidate.physicsRig
                    || !candidate.physicsRig.m_head
                    || (((Rig)candidate.physicsRig).m_head.position
                        - pending.ExpectedHead.Value).sqrMagnitude > 9f) return false;
            }
            if (Enabled && !BakeRemote(peer)) return false;
            _capturedThisDeath.Add(key);
            RespawnVisibilityModule.Hide(peer.PlatformId, peer.SmallId);
            _pendingCaptures.Remove(key);
            Diagnostics.DiagnosticsTelemetry.Event("corpse",
                "snapshot_boundary_completed", "info",
                $"{pending.Name} | sequence {pending.Sequence} | bodies enabled={Enabled}");
            return true;
        }

        /// <summary>
        /// A platformId of 0 matches any platform, so the lookup then relies on the small id alone.
        /// Local peers are never returned.
        /// </summary>
        private static FusionSync.FusionSyncPeer FindPeer(ulong platformId, byte smallId)
        {
            IReadOnlyList<FusionSync.FusionSyncPeer> peers =
                FusionSync.FusionSyncModule.Peers;
            for (int p = 0; p < peers.Count; ++p)
            {
                FusionSync.FusionSyncPeer peer = peers[p];
                if (peer != null && !peer.IsLocal && peer.SmallId == smallId
                    && (platformId == 0 || peer.PlatformId == platformId)) return peer;
            }
            return null;
        }

        /// <summary>
        /// Unlike FindPeer, local peers can match here; the key is compared ordinally against each
        /// peer's built key.
        /// </summary>
        private static FusionSync.FusionSyncPeer FindPeerByCaptureKey(string key)
        {
            IReadOnlyList<FusionSync.FusionSyncPeer> peers =
                FusionSync.FusionSyncModule.Peers;
            for (int p = 0; p < peers.Count; ++p)
            {
                FusionSync.FusionSyncPeer peer = peers[p];
                if (peer != null && string.Equals(
                    CaptureKey(peer.PlatformId, peer.SmallId), key,
                    StringComparison.Ordinal)) return peer;
            }
            return null;
        }

        /// <summary>
        /// For example, platform 0 with small id 3 gives "platform:0:small:3".
        /// </summary>
        private static string CaptureKey(ulong platformId, byte smallId) =>
            $"platform:{platformId}:small:{smallId}";

        /// <summary>
        /// Resolves the live rig from the peer's small id; any exception during the bake is logged
        /// and reported as failure.
        /// </summary>
        private static bool BakeRemote(FusionSync.FusionSyncPeer peer)
        {
            if (!Enabled || peer == null) return false;
            try
            {
                if (!FusionSync.FusionSyncCompat.TryGetRemoteRig(peer.SmallId, out RigManager rig) || rig == null)
                    return false;
                MelonLogger.Msg($"[Corpse] exact remote match peer='{peer.DisplayName}' small={peer.SmallId} rig='{rig.gameObject.name}'");
                return BakeFromRig(rig, peer.DisplayName);
            }
            catch (Exception ex) { MelonLogger.Warning("[Corpse] Remote bake failed: " + ex.Message); return false; }
        }

        // Renderer-only bake (no gizmo, no ragdoll): mirror body meshes as one
        // frozen, static corpse.
        private static bool BakeFromRig(RigManager rig, string who)
        {
            // Copies the active renderers under the avatar root into a new root object, then
            // records collider bounds for snow. Skinned meshes are baked into new meshes that the
            // corpse owns, while static meshes reuse the source asset.
            if (!rig) return false;
            GameObject avatarRoot = GetAvatarRoot(rig);
            if (!avatarRoot) { MelonLogger.Warning($"[Corpse] capture '{who}' aborted: no avatar root"); return false; }
            MelonLogger.Msg($"[Corpse] CAPTURE who='{who}' at {avatarRoot.transform.position} (existing bodies {_corpses.Count})");
            // A never-expiring corpse gets an infinite expiry time, so the time comparison in
            // ExpireOld never triggers.
            Corpse corpse = new Corpse { Go = new GameObject("GalriBexCorpse_" + who), ExpireAt = NeverExpire ? float.PositiveInfinity : GalriBexClock.Now + Lifetime };
            int skinnedFrozenCount = 0;
            int staticMeshCount = 0;
            try
            {
                // Renderers under a Gun or WeaponSlot are skipped, so weapons are not frozen into
                // the body. BakeMesh captures the current pose into a mesh owned by this corpse.
                var skins = avatarRoot.GetComponentsInChildren<SkinnedMeshRenderer>(false);
                if (skins != null) foreach (SkinnedMeshRenderer smr in skins)
                {
                    if (!smr || !smr.enabled || !smr.gameObject.activeInHierarchy || !smr.sharedMesh) continue;
                    if (smr.GetComponentInParent<Gun>() || smr.GetComponentInParent<WeaponSlot>()) continue;
                    Mesh baked = new Mesh { name = $"GalriBexCorpseMesh_{who}_{skinnedFrozenCount}" };
                    smr.BakeMesh(baked);
                    GameObject child = new GameObject($"Skinned_{skinnedFrozenCount}");
                    child.transform.SetParent(corpse.Go.transform, false);
                    // Skinned copies keep unit scale, while static copies take the source's world
                    // scale.
                    MatchWorldTransform(child.transform, smr.transform, false);
                    MeshFilter filter = child.AddComponent<MeshFilter>(); filter.sharedMesh = baked;
                    MeshRenderer renderer = child.AddComponent<MeshRenderer>();
                    CopyRendererSettings(smr, renderer);
                    corpse.Meshes.Add(baked);
                    skinnedFrozenCount++;
                }
                // The source mesh is shared rather than copied, so it is not added to Meshes and
                // DestroyCorpse leaves the asset alone.
                var staticMeshRenderers = avatarRoot.GetComponentsInChildren<MeshRenderer>(false);
                if (staticMeshRenderers != null) foreach (MeshRenderer source in staticMeshRenderers)
                {
                    if (!source || !source.enabled || !source.gameObject.activeInHierarchy) continue;
                    if (source.GetComponentInParent<Gun>() || source.GetComponentInParent<WeaponSlot>()) continue;
                    MeshFilter sourceFilter = source.GetComponent<MeshFilter>();
                    if (!sourceFilter || !sourceFilter.sharedMesh) continue;
                    GameObject child = new GameObject($"Static_{staticMeshCount}");
                    child.transform.SetParent(corpse.Go.transform, false);
                    MatchWorldTransform(child.transform, source.transform, true);
                    MeshFilter filter = child.AddComponent<MeshFilter>();
                    filter.sharedMesh = sourceFilter.sharedMesh;
                    MeshRenderer renderer = child.AddComponent<MeshRenderer>();
                    CopyRendererSettings(source, renderer);
                    staticMeshCount++;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[Corpse] Static mesh bake failed: " + ex.Message);
                DestroyCorpse(corpse);
                return false;
            }
            // A rig with nothing drawable produces no corpse.
            if (skinnedFrozenCount + staticMeshCount == 0)
            {
                MelonLogger.Warning($"[Corpse] capture '{who}' aborted: no renderable meshes");
                DestroyCorpse(corpse);
                return false;
            }
            // Snow bounds are optional: any failure here is ignored and the corpse is kept without
            // them.
            try
            {
                if (VisualFX.SnowTrails.IsActive && rig.physicsRig)
                {
                    // Record the rig's solid physics colliders as the body's
                    // footprint in the snow.
                    foreach (Collider collider in rig.physicsRig.GetComponentsInChildren<Collider>(false))
                    {
                        if (collider && collider.enabled && !collider.isTrigger && collider.attachedRigidbody)
                            corpse.SnowBodyBounds.Add(collider.bounds);
                    }
                }
            }
            catch { }
            // Adding before enforcing the budget means a 13th corpse pushes out the oldest one.
            _corpses.Add(corpse);
            EnforceCorpseBudget();
            Diagnostics.PerformanceDiagnostics.Gauge("corpse.active", _corpses.Count);
            return true;
        }

        /// <summary>
        /// Gathers weapon roots from both hands, holster receivers, and any Gun or WeaponSlot in
        /// the rig, including inactive children. The shared seen set removes duplicates across all
        /// sources.
        /// </summary>
        private static void CollectAssociatedWeapons(RigManager rig, List<GameObject> candidates,
            HashSet<int> seen, string who)
        {
            PhysicsRig physics = rig.physicsRig;
            if (physics)
            {
                AddHandWeapon(physics.leftHand, candidates, seen, who);
                AddHandWeapon(physics.rightHand, candidates, seen, who);
            }
            var receivers = rig.GetComponentsInChildren<InventorySlotReceiver>(true);
            if (receivers != null) foreach (InventorySlotReceiver receiver in receivers)
            {
                if (receiver && receiver._slottedWeapon)
                    AddWeaponCandidate(receiver._slottedWeapon.gameObject, candidates, seen, who, "holster");
            }
            var guns = rig.GetComponentsInChildren<Gun>(true);
            if (guns != null) foreach (Gun gun in guns)
            {
                if (gun) AddWeaponCandidate(gun.gameObject, candidates, seen, who, "rig_hierarchy");
            }
            var slots = rig.GetComponentsInChildren<WeaponSlot>(true);
            if (slots != null) foreach (WeaponSlot slot in slots)
            {
                if (slot) AddWeaponCandidate(slot.gameObject, candidates, seen, who, "rig_hierarchy");
            }
        }

        private static void AddHandWeapon(Hand hand, List<GameObject> candidates,
            HashSet<int> seen, string who)
        {
            // Only a hand that reports an attached object, and has a non-null attached GameObject,
            // contributes a weapon.
            if (!hand || !hand.HasAttachedObject() || !hand.m_CurrentAttachedGO) return;
            AddWeaponCandidate(hand.m_CurrentAttachedGO, candidates, seen, who, "hand");
        }

        /// <summary>
        /// Objects that do not resolve to a classified weapon root are counted and skipped.
        /// Duplicates are checked before the limit, so an over-limit weapon is logged only once.
        /// </summary>
        private static void AddWeaponCandidate(GameObject evidence, List<GameObject> candidates,
            HashSet<int> seen, string who, string source)
        {
            if (!evidence) return;
            GameObject root = ResolveWeaponRoot(evidence, out bool classified);
            if (!root || !classified)
            {
                Diagnostics.PerformanceDiagnostics.Increment("corpse.weapon_skipped_not_weapon");
                return;
            }
            int id = root.GetInstanceID();
            if (!seen.Add(id)) return;
            if (candidates.Count >= MaxDeathWeapons)
            {
                Diagnostics.DiagnosticsTelemetry.Event("corpse", "corpse_weapon_skipped",
                    "warning", $"player={who} | weapon_name={root.name} | source_instance_id={id} | reason=weapon_limit");
                return;
            }
            candidates.Add(root);
        }

        /// <summary>
        /// Searches up, then down, for a Gun and for a WeaponSlot, preferring the Gun. Any Gun
        /// counts as classified, while a slot alone must not classify as Unknown. The root returned
        /// is the nearest Poolee, else the nearest InteractableHost, else the owning component's
        /// object.
        /// </summary>
        private static GameObject ResolveWeaponRoot(GameObject evidence, out bool positivelyClassified)
        {
            positivelyClassified = false;
            Gun gun = evidence.GetComponentInParent<Gun>() ?? evidence.GetComponentInChildren<Gun>(true);
            WeaponSlot slot = evidence.GetComponentInParent<WeaponSlot>() ?? evidence.GetComponentInChildren<WeaponSlot>(true);
            Component owner = gun ? gun : slot;
            if (!owner) return null;
            Combat.GalriBexWeaponType type = Combat.WeaponClassifier.Classify(owner);
            positivelyClassified = gun || type != Combat.GalriBexWeaponType.Unknown;
            if (!positivelyClassified) return null;
            Poolee poolee = owner.GetComponentInParent<Poolee>();
            if (poolee) return poolee.gameObject;
            InteractableHost host = owner.GetComponentInParent<InteractableHost>();
            return host ? host.gameObject : owner.gameObject;
        }

        /// <summary>
        /// World values can be written straight to the child's local scale because the corpse root
        /// is a fresh object with an identity transform.
        /// </summary>
        private static void MatchWorldTransform(Transform destination, Transform source, bool includeScale)
        {
            destination.position = source.position;
            destination.rotation = source.rotation;
            destination.localScale = includeScale ? source.lossyScale : Vector3.one;
        }

        /// <summary>
        /// The property block is copied as well, so per-renderer material overrides carry over to
        /// the copy.
        /// </summary>
        private static void CopyRendererSettings(Renderer source, MeshRenderer destination)
        {
            destination.sharedMaterials = source.sharedMaterials;
            destination.shadowCastingMode = source.shadowCastingMode;
            destination.receiveShadows = source.receiveShadows;
            destination.lightProbeUsage = source.lightProbeUsage;
            destination.reflectionProbeUsage = source.reflectionProbeUsage;
            destination.sortingLayerID = source.sortingLayerID;
            destination.sortingOrder = source.sortingOrder;
            MaterialPropertyBlock properties = new MaterialPropertyBlock();
            source.GetPropertyBlock(properties);
            destination.SetPropertyBlock(properties);
        }

        /// <summary>
        /// Prefers rig.avatar; otherwise falls back to the parent of the first active skinned
        /// renderer that has a root bone. Errors in either lookup are ignored, and null is returned
        /// if both fail.
        /// </summary>
        private static GameObject GetAvatarRoot(RigManager rig)
        {
            try
            {
                var avatar = rig.avatar;
                if (avatar && avatar.gameObject) return avatar.gameObject;
            }
            catch { }
            try
            {
                var skins = rig.GetComponentsInChildren<SkinnedMeshRenderer>(false);
                if (skins != null) foreach (var skin in skins)
                {
                    if (skin && skin.rootBone && skin.transform.parent)
                        return skin.transform.parent.gameObject;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Removes from the front of the list, so with 14 corpses the two oldest are destroyed.
        /// </summary>
        private static void EnforceCorpseBudget()
        {
            while (_corpses.Count > MaxCorpses)
            {
                DestroyCorpse(_corpses[0]);
                _corpses.RemoveAt(0);
            }
        }

        /// <summary>
        /// Iterates backwards so that RemoveAt does not skip entries. A corpse whose root was
        /// destroyed elsewhere is removed even when bodies never expire.
        /// </summary>
        private static void ExpireOld()
        {
            for (int i = _corpses.Count - 1; i >= 0; --i)
                if (!_corpses[i].Go || (!NeverExpire && GalriBexClock.Now >= _corpses[i].ExpireAt))
                {
                    DestroyCorpse(_corpses[i]);
                    _corpses.RemoveAt(i);
                }
            Diagnostics.PerformanceDiagnostics.Gauge("corpse.active", _corpses.Count);
        }

        /// <summary>
        /// Any change of the token clears once, whatever its value.
        /// </summary>
        private static void HandleHostClear()
        {
            int token = Milsim.MilsimModule.CorpseClearToken;
            if (token == _lastClearToken) return;
            _lastClearToken = token;
            ClearAll();
            Diagnostics.DiagnosticsTelemetry.Event("corpse", "cleared", "info", "Bodies cleared by host");
        }

        /// <summary>
        /// Destroys only the owned baked meshes, then the root, which takes its child objects with
        /// it.
        /// </summary>
        private static void DestroyCorpse(Corpse corpse)
        {
            if (corpse == null) return;
            foreach (Mesh mesh in corpse.Meshes)
                if (mesh) Object.Destroy(mesh);
            if (corpse.Go) Object.Destroy(corpse.Go);
        }

        /// <summary>
        /// Refreshes the time stamps of the weapons on the rig now and prunes entries that are
        /// older than 3 seconds or destroyed. The result is a rolling 3-second history of what the
        /// player held or holstered.
        /// </summary>
        private static void RememberWeaponAssociations(RigManager rig, string key, string who)
        {
            if (!rig) return;
            List<GameObject> current = new List<GameObject>();
            CollectAssociatedWeapons(rig, current, new HashSet<int>(), who);
            if (!RecentWeapons.TryGetValue(key, out Dictionary<int, Association> recent))
                RecentWeapons[key] = recent = new Dictionary<int, Association>();
            foreach (GameObject weapon in current)
                recent[weapon.GetInstanceID()] = new Association { Source = weapon, SeenAt = GalriBexClock.Now };
            // ToArray takes a copy, because entries cannot be removed while the dictionary is
            // being enumerated.
            foreach (int id in recent.Where(p => !p.Value.Source || GalriBexClock.Now - p.Value.SeenAt > 3)
                .Select(p => p.Key).ToArray()) recent.Remove(id);
        }

        /// <summary>
        /// Weapons seen in the last 3 seconds come first, then what is on the rig now; for the
        /// local key, the issued loadout weapons are also added. The shared seen set prevents
        /// duplicates across all three sources.
        /// </summary>
        private static void CollectDeathWeapons(RigManager rig, string key,
            List<GameObject> sources, HashSet<int> seen, string who)
        {
            if (RecentWeapons.TryGetValue(key, out Dictionary<int, Association> recent))
            {
                foreach (Association association in recent.Values)
                {
                    if (association.Source && GalriBexClock.Now - association.SeenAt <= 3f)
                        AddWeaponCandidate(association.Source, sources, seen, who, "recent_hand_or_holster");
                }
            }
            CollectAssociatedWeapons(rig, sources, seen, who);
            if (key == LocalWeaponKey)
                Milsim.MilsimLoadouts.CollectIssuedDeathWeapons(sources, seen);
        }

        /// <summary>
        /// While the player is alive, death state is reset and weapons are sampled every 0.2 s. On
        /// the first Dead or Respawning frame, the death weapons are collected once. The seen set
        /// is seeded from LocalDeathSources, so entries gathered by RememberLocalBeforeRagdoll are
        /// not added twice.
        /// </summary>
        private static void TrackLocalWeaponDeath()
        {
            if (!Milsim.MilsimModule.SessionActive || !Enabled) return;
            RigManager rig = Player.RigManager;
            if (!rig) return;
            Medical.MedicalState state = Medical.MedicalModule.LocalState;
            if (state == Medical.MedicalState.Alive)
            {
                _localDeathRecorded = false;
                LocalDeathSources.Clear();
                if (GalriBexClock.Now >= _nextLocalWeaponTrack)
                {
                    _nextLocalWeaponTrack = GalriBexClock.Now + TrackingInterval;
                    RememberWeaponAssociations(rig, LocalWeaponKey, "local");
                }
            }
            else if (state == Medical.MedicalState.Dead || state == Medical.MedicalState.Respawning)
            {
                if (!_localDeathRecorded)
                {
                    _localDeathRecorded = true;
                    CollectDeathWeapons(rig, LocalWeaponKey, LocalDeathSources,
                        new HashSet<int>(LocalDeathSources.Where(s => s).Select(s => s.GetInstanceID())), "local");
                }
            }
        }

        /// <summary>
        /// Drops sources that PrepareDeathWeaponForRetirement rejects, and skips any that are still
        /// held in a hand. Pooled weapons are despawned; all others are unregistered and destroyed.
        /// The loop runs over a copy because NotifyWeaponRetired removes entries from the live
        /// list.
        /// </summary>
        internal static void FinalizeLocalDeathWeapons()
        {
            if (!_localDeathRecorded) return;
            LocalDeathSources.RemoveAll(source => source
                && !Milsim.MilsimLoadouts.PrepareDeathWeaponForRetirement(source));
            foreach (GameObject source in LocalDeathSources.ToArray())
            {
                // Skips entries that were removed from the live list during this loop.
                if (!source || !LocalDeathSources.Contains(source)) continue;
                InteractableHost host = source.GetComponentInChildren<InteractableHost>(true);
                if (host && host.HandCount() > 0) continue;
                Milsim.LoadoutStaticWeaponVisuals.Remove(source, "death_retirement");
                // Pooled weapons go back to their pool; anything else is
                // forgotten and destroyed.
                Poolee poolee = source.GetComponent<Poolee>();
                if (poolee) poolee.Despawn();
                else { NotifyWeaponRetired(source); Object.Destroy(source); }
            }
            LocalDeathSources.Clear();
        }

        /// <summary>
        /// Refreshes the weapon history and collects death weapons only if none are gathered yet,
        /// so repeated calls add nothing. _localDeathRecorded is left unset, so
        /// TrackLocalWeaponDeath still runs its own collection, seeded with these sources.
        /// </summary>
        internal static void RememberLocalBeforeRagdoll()
        {
            if (!Milsim.MilsimModule.SessionActive || !Enabled || !Player.RigManager) return;
            RememberWeaponAssociations(Player.RigManager, LocalWeaponKey, "local");
            if (LocalDeathSources.Count == 0)
                CollectDeathWeapons(Player.RigManager, LocalWeaponKey, LocalDeathSources,
                    new HashSet<int>(LocalDeathSources.Where(s => s).Select(s => s.GetInstanceID())), "local");
        }

        /// <summary>
        /// Forgets the weapon everywhere it is tracked: by reference in the death list and by
        /// instance id in every history.
        /// </summary>
        internal static void NotifyWeaponRetired(GameObject source)
        {
            if (!source) return;
            int id = source.GetInstanceID();
            LocalDeathSources.RemoveAll(item => item == source);
            foreach (Dictionary<int, Association> recent in RecentWeapons.Values) recent.Remove(id);
        }

        /// <summary>
        /// Also resets the once-per-death flag, so the next death collects again.
        /// </summary>
        private static void ClearDeathWeaponTracking()
        {
            RecentWeapons.Clear();
            LocalDeathSources.Clear();
            _localDeathRecorded = false;
        }
    }
}
