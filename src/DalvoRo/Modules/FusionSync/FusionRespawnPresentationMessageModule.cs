/*
 * Handles two things. The first is a respawn presentation module message, which is checked and
 * then routed either to the respawn visibility completion or to the corpse module's respawn
 * boundary queue. The second is completion tracking for network asset spawns, used by callers of
 * FusionSpawnCompletionModule.Spawn. Spawn records a Pending with the current session context. The
 * prefix on NetworkAssetSpawner.Spawn binds it to the tracker id held in _lastTrackedSpawnable,
 * and the postfix on OnSpawnFinished matches completions by that id. Complete then runs the
 * caller's callbacks for whichever path arrives first, once. Update drops timed-out or stale
 * entries, and Reset clears them all and bumps the epoch.
 */
using System;
using System.Collections.Generic;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.RPC;
using LabFusion.SDK.Modules;
using MelonLoader;
using DalvoRo.Modules.Corpses;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.PlayerLifecycle;
using UnityEngine;

namespace DalvoRo.Modules.FusionSync
{
    /// <summary>
    /// The payload is 21 bytes: two ints (8), one bool (1) and three floats (12), as GetSize
    /// reports.
    /// </summary>
    public struct GalriBexRespawnPresentationData : INetSerializable
    {
        public int Protocol;
        public int DeathSequence;
        public bool Completed;
        public float X;
        public float Y;
        public float Z;

        public int? GetSize() => 21;
        /// <summary>
        /// The field order is the wire order, so the sender and the receiver must serialize the
        /// fields in this same order.
        /// </summary>
        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Protocol);
            serializer.SerializeValue(ref DeathSequence);
            serializer.SerializeValue(ref Completed);
            serializer.SerializeValue(ref X);
            serializer.SerializeValue(ref Y);
            serializer.SerializeValue(ref Z);
        }
    }

    public sealed class GalriBexRespawnPresentationHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            try
            {
                // A bad or short payload throws here and is logged by the catch below, so no
                // partial message is acted on.
                var message = received.ReadData<GalriBexRespawnPresentationData>();
                // Only protocol 30 and a positive death sequence are accepted. The sender must
                // also resolve to a platform id and a small id, and those ids, not any in the
                // payload, are passed on below.
                if (message.Protocol != 30 ||
                    message.DeathSequence <= 0 ||
                    !FusionMessageIdentity.TryResolveAuthoritativeSender(received, out ulong platformId, out byte playerId))
                    return;
                Vector3 position = new Vector3(message.X, message.Y, message.Z);
                // A position that the teleport gateway finds implausible drops the whole message.
                if (!PlayerTeleportGateway.IsPlausible(position))
                    return;
                // Completed selects the end of the respawn; otherwise the message marks the
                // respawn boundary for the corpse module.
                if (message.Completed)
                    RespawnVisibilityModule.Complete(
                        platformId, playerId, message.DeathSequence, position);
                else
                    CorpseModule.QueueRemoteRespawnBoundary(
                        platformId, playerId, message.DeathSequence, position);
            }
            catch (System.Exception ex)
            {
                MelonLogger.Warning("[FusionSync] Failed to read respawn presentation: " + ex.Message);
            }
        }
    }

    // Arms Fusion's exact tracker-specific callback for each in-flight spawn. Fusion already performs
    // duplicate, unloading, despawn-race and gateway checks; we never request replacement spawns.
    internal static class FusionSpawnCompletionModule
    {
        /// <summary>
        /// The most bound requests at once. Past this, a request stays unbound and can complete
        /// only through its native callback.
        /// </summary>
        internal const int Capacity = 128;
        // Expired requests are only reported; a late exact tracker callback is still honoured,
        // and nothing is despawned.
        internal const float TrackerLifetime = 120.0f;
        private sealed class Pending
        {
            /// <summary>
            /// Local, Host, Registry and Level capture the session at Spawn for Current to compare.
            /// Bound records whether a tracker id was assigned, and Completed makes Complete act
            /// once.
            /// </summary>
            internal string Barcode, Level; internal LabFusion.Player.PlayerID Local, Host; internal object Registry;
            internal int Epoch; internal uint Tracker; internal bool Bound, Completed;
            internal float Deadline;
            internal Action<GameObject> Success; internal Action<string> Failure;
            internal Action<NetworkAssetSpawner.SpawnCallbackInfo> Callback;
        }
        /// <summary>
        /// Bound requests, keyed by the tracker id that FinishedPostfix looks up.
        /// </summary>
        private static readonly Dictionary<uint, Pending> Requests = new Dictionary<uint, Pending>();
        /// <summary>
        /// A reused scratch list that lets Update collect keys and then remove them without
        /// changing Requests during enumeration.
        /// </summary>
        private static readonly List<uint> Expired = new List<uint>();
        /// <summary>
        /// Set only for the length of Spawn's call into Fusion, so the prefix can tell which
        /// request belongs to the caller.
        /// </summary>
        [System.ThreadStatic] private static Pending _issuing;
        private static HarmonyLib.Harmony _harmony;
        private static int _epoch;
        private static float _nextPoll;

        internal static void Init()
        {
            if (!FusionSyncCompat.IsAvailable)
                return;
            try { Install(); }
            catch (System.Exception ex)
            {
                // Undoes any patch that was already applied; spawns then complete only through the
                // callback that Spawn sets.
                try { _harmony?.UnpatchSelf(); } catch { }
                _harmony = null;
                DiagnosticLog.Warning(
                    "Fusion", "spawn_tracker.install", "FUSION_SPAWN_TRACKER_UNAVAILABLE", "recovery=native_callback_only retry=none", ex);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Install()
        {
            if (_harmony != null)
                return;
            _harmony = new HarmonyLib.Harmony("GalriBex.FusionSync.SpawnCompletion");
            var spawn = HarmonyLib.AccessTools.DeclaredMethod(
                typeof(NetworkAssetSpawner), "Spawn",
                new[] { typeof(NetworkAssetSpawner.SpawnRequestInfo) }) ??
                throw new System.MissingMethodException("NetworkAssetSpawner.Spawn");
            // RequestPrefix receives this private field through Harmony's three-underscore
            // injection, so its presence and uint type are checked before patching.
            if (HarmonyLib.AccessTools.DeclaredField(typeof(NetworkAssetSpawner), "_lastTrackedSpawnable")?.FieldType !=
                typeof(uint))
                throw new System.MissingFieldException("NetworkAssetSpawner._lastTrackedSpawnable");
            var finished = HarmonyLib.AccessTools.DeclaredMethod(
                typeof(SpawnResponseMessage), "OnSpawnFinished",
                new[] { typeof(SpawnResponseData), typeof(Il2CppSLZ.Marrow.Pool.Poolee) }) ??
                throw new System.MissingMethodException("SpawnResponseMessage.OnSpawnFinished");
            // The prefix reads the field as it stands when Spawn is entered; that value becomes
            // the key matched later against TrackerID.
            _harmony.Patch(spawn, prefix: new HarmonyLib.HarmonyMethod(
                typeof(FusionSpawnCompletionModule), nameof(RequestPrefix)));
            _harmony.Patch(
                finished, postfix: new HarmonyLib.HarmonyMethod(typeof(FusionSpawnCompletionModule), nameof(FinishedPostfix)));
        }

        internal static void Reset(string reason)
        {
            // Bumping the epoch makes late completions from before a scene/session boundary inert.
            if (Requests.Count > 0)
                DiagnosticsTelemetry.Event("fusion", "spawn_completion_reset", "info", $"{reason} | pending {Requests.Count}");
            // Pending objects still referenced by native callbacks become inert because their
            // epoch no longer matches.
            Requests.Clear();
            Expired.Clear();
            _epoch++;
            _nextPoll = 0.0f;
        }

        /// <summary>
        /// A Pending is live only in the same epoch, with the mod on in multiplayer and not blocked
        /// locally, a network and server up, and no scene loading. The local id, host id, entity
        /// registry object and level barcode must also be the same ones captured at Spawn, so a new
        /// host or level makes it stale.
        /// </summary>
        private static bool Current(Pending p)
        {
            return p.Epoch == _epoch && GalriBexRuntime.ModEnabled && !GalriBexRuntime.IsSingleplayerMode &&
                   !DalvoRo.Modules.Admin.AccessControlModule.LocalBlocked &&
                   FusionSyncModule.NetworkActive && LabFusion.Network.NetworkInfo.HasServer &&
                   !LabFusion.Scene.FusionSceneManager.IsLoading() &&
                   ReferenceEquals(p.Local, LabFusion.Player.PlayerIDManager.LocalID) &&
                   ReferenceEquals(p.Host, LabFusion.Player.PlayerIDManager.GetHostID()) &&
                   ReferenceEquals(p.Registry, LabFusion.Entities.NetworkEntityManager.IDManager.RegisteredEntities) &&
                   p.Level == (LabFusion.Scene.FusionSceneManager.Barcode ?? "");
        }

        /// <summary>
        /// Throws InvalidOperationException when the local or host id is invalid or the context is
        /// not current. Any SpawnCallback already on the request is replaced.
        /// </summary>
        internal static void Spawn(
            NetworkAssetSpawner.SpawnRequestInfo request, string barcode,
            Action<GameObject> success, Action<string> failure)
        {
            var pending = new Pending
            {
                Barcode = barcode,
                Local = LabFusion.Player.PlayerIDManager.LocalID,
                Host = LabFusion.Player.PlayerIDManager.GetHostID(),
                Registry = LabFusion.Entities.NetworkEntityManager.IDManager.RegisteredEntities,
                Level = LabFusion.Scene.FusionSceneManager.Barcode ?? "",
                Epoch = _epoch, Deadline = GalriBexClock.Now + TrackerLifetime,
                Success = success, Failure = failure
            };
            if (LabFusion.Player.PlayerID.IsNullOrInvalid(pending.Local) ||
                LabFusion.Player.PlayerID.IsNullOrInvalid(pending.Host) || !Current(pending))
                throw new System.InvalidOperationException("Fusion spawn context is not ready");
            // The closure keeps the Pending alive after Update or Reset removes it from Requests,
            // which is why a late callback can still complete it.
            pending.Callback = result => Complete(pending, result.Spawned, "native_callback");
            request.SpawnCallback = pending.Callback;
            // The outer value is saved and restored in finally, so a nested Spawn on the same
            // thread leaves the caller's _issuing in place.
            var outer = _issuing;
            try
            {
                _issuing = pending;
                NetworkAssetSpawner.Spawn(request);
            }
            finally
            {
                _issuing = outer;
            }
        }

        // Observe only the exact request this caller is issuing (not a nested Fusion child
        // request), and only into one of 128 tracker-ID slots. Fusion owns duplicate logic.
        private static void RequestPrefix(NetworkAssetSpawner.SpawnRequestInfo __0, uint ____lastTrackedSpawnable)
        {
            var pending = _issuing;
            // Matching the callback by reference ignores child requests that Fusion issues with
            // other callbacks, and Bound stops a second binding.
            if (pending == null || pending.Bound || !ReferenceEquals(pending.Callback, __0.SpawnCallback) || !Current(pending))
                return;
            // When the table is full or the tracker id is already taken, nothing is bound and only
            // the native callback will complete the request.
            if (Requests.Count >= Capacity || Requests.ContainsKey(____lastTrackedSpawnable))
            {
                DiagnosticsTelemetry.Event("fusion", "spawn_tracker_capacity", "warning", pending.Barcode);
                return;
            }
            pending.Bound = true; pending.Tracker = ____lastTrackedSpawnable;
            Requests.Add(pending.Tracker, pending);
            PerformanceDiagnostics.Trace(
                "loadout", "spawn_tracker_bound", $"{pending.Barcode} | tracker {pending.Tracker}");
        }

        private static void FinishedPostfix(SpawnResponseData __0, Il2CppSLZ.Marrow.Pool.Poolee __1)
        {
            try
            {
                // A completion counts only if its tracker id is bound, the Pending is current, the
                // owner is the captured local player, the barcode matches by ordinal compare, and
                // the poolee is alive by Unity's null check.
                if (__0?.SpawnData == null || !Requests.TryGetValue(__0.SpawnData.TrackerID, out var pending) ||
                    !Current(pending) || __0.OwnerID != pending.Local.SmallID ||
                    !string.Equals(__0.SpawnData.Barcode, pending.Barcode, System.StringComparison.Ordinal) ||
                    !__1) return;
                Complete(pending, __1.gameObject, "exact_native_completion");
            }
            catch (System.Exception ex)
            {
                // Exceptions are logged rather than thrown back into Fusion's finish path.
                DiagnosticLog.Failure("Fusion", "spawn_tracker.observe", "FUSION_SPAWN_OBSERVATION_FAILED", "recovery=native_callback retry=none", ex);
            }
        }

        private static void Complete(Pending p, GameObject spawned, string path)
        {
            // The first of the native callback or the postfix wins; a later arrival returns here.
            if (p.Completed)
                return;
            p.Completed = true;
            // The entry is removed only if it still maps to this Pending, because after a timeout
            // the slot may be empty or taken.
            if (p.Bound && Requests.TryGetValue(p.Tracker, out var current) && ReferenceEquals(current, p)) Requests.Remove(p.Tracker);
            // A stale Pending is marked complete but neither consumer callback runs.
            if (!Current(p)) return;
            try
            {
                // Unity's null check counts a destroyed object as missing, which leads to the
                // failure path.
                if (spawned)
                {
                    PerformanceDiagnostics.Trace(
                        "loadout", "spawn_object_ready", $"{p.Barcode} | tracker {p.Tracker} | {path}");
                    p.Success?.Invoke(spawned);
                }
                else
                {
                    string message = $"{p.Barcode} | tracker {p.Tracker} | native callback returned no object";
                    DiagnosticsTelemetry.Event("fusion", "network_spawn_callback_failed", "warning", message);
                    DiagnosticLog.Warning("Fusion", "entity.spawn_complete", "FUSION_SPAWN_NO_OBJECT", "asset=" + p.Barcode + " tracker=" + p.Tracker + " path=" + path + " result=failed retry=none", null);
                    p.Failure?.Invoke(message);
                }
            }
            catch (System.Exception ex)
            {
                DiagnosticsTelemetry.Event("fusion", "spawn_completion_consumer_failed", "warning", p.Barcode + " | " + ex.Message);
                DiagnosticLog.Failure("Fusion", "entity.spawn_consumer", "FUSION_SPAWN_CONSUMER_FAILED", "asset=" + p.Barcode + " tracker=" + p.Tracker + " path=" + path + " result=consumer_incomplete retry=none", ex);
            }
        }

        internal static void Update()
        {
            // Polls at most every 0.25 seconds, and only while requests exist.
            if (Requests.Count == 0 || GalriBexClock.Now < _nextPoll) return;
            _nextPoll = GalriBexClock.Now + 0.25f;
            Expired.Clear();
            foreach (var kv in Requests)
            {
                var request = kv.Value;
                // For example, a request made at t=10 has a Deadline of 130 and is collected at
                // the first poll at or after 130.
                if (!Current(request) || GalriBexClock.Now >= request.Deadline) Expired.Add(kv.Key);
            }
            foreach (uint id in Expired)
            {
                var request = Requests[id];
                Requests.Remove(id);
                // Stale entries are dropped without a log; only current requests that reached
                // their deadline are reported.
                if (!Current(request))
                    continue;
                // A late exact callback is still identity/epoch checked.
                // Do NOT re-request here: a replacement would duplicate the original spawn.
                DiagnosticsTelemetry.Event(
                    "fusion", "spawn_native_completion_unobserved", "warning",
                    $"{request.Barcode} | tracker {id} | waited {TrackerLifetime}s; no replacement requested");
                DiagnosticLog.Warning(
                    "Fusion", "entity.spawn_wait", "FUSION_SPAWN_COMPLETION_TIMEOUT",
                    $"asset={request.Barcode} tracker={id} timeoutSeconds={TrackerLifetime} recovery=late_exact_callback retry=none", null);
            }
        }
    }
}
