/*
 * Hides a remote player's rig, and the equipment it holds or has slotted, while that player is
 * being revived, then shows them again once the new avatar has arrived. State is kept per peer,
 * keyed by platform id and small id. Begin opens a handoff, Hide marks it hidden and suppresses
 * its renderers, and Complete records the revival destination. Update re-applies suppression and
 * can infer completion from presence data; it reveals the rig once the head is near the
 * destination, or when a timeout passes. CompletedSequences keeps the highest finished sequence
 * per peer, so older packets cannot reopen a handoff.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;

namespace DalvoRo.Modules.Corpses;

// Hides a remote teammate only while the corpse is being replaced by a new avatar.
// Ownership is tied to the exact authoritative revival sequence, so duplicate or
// stale packets cannot reshow equipment after a later death or revival.
internal static class RespawnVisibilityModule
{
    /// <summary>
    /// RevealDelay is how long after completion before reveal checks start. ReplicaTimeout is the
    /// limit both for a missing peer and for a rig that never settles.
    /// </summary>
    private const float RevealDelay = 0.15f, ReplicaTimeout = 3f;
    internal const float MaxHideSeconds = 30f;
    /// <summary>
    /// 2.25 is 1.5 squared, so the head must be within 1.5 units of the destination.
    /// </summary>
    private const float PositionToleranceSquared = 2.25f;
    private static readonly Dictionary<(ulong, byte), Handoff> Handoffs = new();
    /// <summary>
    /// Highest sequence per peer that completed or was force-released; Begin and Complete refuse
    /// anything at or below it.
    /// </summary>
    private static readonly Dictionary<(ulong, byte), int> CompletedSequences = new();
    /// <summary>
    /// Shared scratch list: Update fills it, and ForceRelease appends to it so the entries are
    /// released after Update's loop.
    /// </summary>
    private static readonly List<(ulong, byte)> Removed = new();
    private static float _nextPruneAt;
    internal static bool Active => GalriBexRuntime.ModEnabled && MedicalModule.Enabled && FusionSyncModule.Enabled && FusionSyncModule.NetworkActive;
    /// <summary>
    /// A Sequence of 0 marks an unsequenced handoff. SettledFrames holds a target frame number, not
    /// a count.
    /// </summary>
    private sealed class Handoff { internal ulong PlatformId; internal byte SmallId; internal int Sequence; internal long PresenceAtBoundary; internal float StartedAt, CompletedAt; internal bool Hidden, Completed; internal Vector3 Destination; internal int SettledFrames;
        /// <summary>
        /// Renderers and Seen are keyed by renderer instance id. Equipment holds pool-root instance
        /// ids. Removed is scratch for Suppress.
        /// </summary>
        internal readonly Dictionary<int, Renderer> Renderers = new(); internal readonly HashSet<int> Seen = new(), Equipment = new(); internal readonly List<int> Removed = new(); }

    private static (ulong, byte) Key(ulong platformId, byte smallId) => (platformId, smallId);
    internal static bool Begin(ulong platformId, byte smallId, int sequence)
    {
        if (!Active || platformId == 0 || smallId == 0) return false;
        var key = Key(platformId, smallId);
        // Keep identity for an in-flight revive, but never reopen a boundary
        // already finished. Older packets after the boundary remain stale.
        if (sequence > 0 && CompletedSequences.TryGetValue(key, out var completedSequence) && sequence <= completedSequence) return false;
        // Once any boundary is recorded for the peer, unsequenced Begin calls are refused.
        if (sequence == 0 && CompletedSequences.ContainsKey(key)) return false;
        if (Handoffs.TryGetValue(key, out var current))
        {
            if (sequence > 0 && current.Sequence > sequence) return false;
            // A sequenced handoff is replaced by a newer sequence: 4 followed by 6 releases and
            // reopens at 6. The key is removed first, so the recursive call creates a new handoff.
            if (sequence > current.Sequence && current.Sequence > 0)
            {
                Release(current);
                Handoffs.Remove(key);
                return Begin(platformId, smallId, sequence);
            }
            // An unsequenced handoff adopts the incoming sequence in place and keeps its hidden
            // state.
            if (sequence > 0) current.Sequence = sequence;
            return true;
        }
        var peer = FindPeer(platformId, smallId);
        Handoffs[key] = new Handoff { PlatformId = platformId, SmallId = smallId, Sequence = sequence,
            PresenceAtBoundary = peer?.PresenceSequence ?? 0, StartedAt = GalriBexClock.Now };
        return true;
    }
    internal static bool HasHandoff(ulong platformId, byte smallId) => Handoffs.ContainsKey(Key(platformId, smallId));
    internal static bool HasHandoff(ulong platformId, byte smallId, int sequence)
        => Handoffs.TryGetValue(Key(platformId, smallId), out var handoff) && (handoff.Sequence == 0 || handoff.Sequence == sequence);
    internal static bool CanCapture(ulong platformId, byte smallId) => Handoffs.TryGetValue(Key(platformId, smallId), out var handoff) && !handoff.Completed;

    internal static bool IsEquipmentHidden(GameObject source)
    {
        // Resolves to the pool root in the same way as AddEquipment, so the instance ids match.
        if (Handoffs.Count == 0 || !source) return false;
        var pool = source.GetComponentInParent<Poolee>();
        var instanceId = (pool ? pool.gameObject : source).GetInstanceID();
        foreach (var handoff in Handoffs.Values)
            if (handoff.Hidden && handoff.Equipment.Contains(instanceId)) return true;
        return false;
    }

    internal static void Hide(ulong platformId, byte smallId)
    {
        if (!Handoffs.TryGetValue(Key(platformId, smallId), out var handoff)) return;
        // Telemetry fires only on the first hide, but Suppress runs on every call.
        if (!handoff.Hidden) DiagnosticsTelemetry.Event("corpse", "respawn_avatar_hidden", "info",
            $"peer {platformId}:{smallId} | sequence {handoff.Sequence}");
        handoff.Hidden = true;
        Suppress(handoff);
    }

    internal static void Complete(ulong platformId, byte smallId, int sequence, Vector3 destination)
    {
        if (!Active || platformId == 0 || smallId == 0 || sequence <= 0 || !ValidPosition(destination)) return;
        var key = Key(platformId, smallId);
        if (CompletedSequences.TryGetValue(key, out var completedSequence) && sequence <= completedSequence) return;
        // Recorded even when no handoff exists, so a late Begin for this sequence or an older one
        // is refused.
        CompletedSequences[key] = sequence;
        if (!Handoffs.TryGetValue(key, out var handoff)) return;
        // A completion for a different sequence leaves the handoff untouched.
        if (handoff.Sequence > 0 && handoff.Sequence != sequence) return;
        handoff.Sequence = sequence;
        handoff.Completed = true; handoff.CompletedAt = GalriBexClock.Now;
        handoff.Destination = destination;
    }

    internal static void Update()
    {
        // When inactive, every handoff and every boundary is dropped.
        if (!Active) { Reset(); return; }
        Removed.Clear();
        foreach (var pair in Handoffs)
        {
            var handoff = pair.Value;
            var peer = FindPeer(handoff.PlatformId, handoff.SmallId);
            if (peer is null)
            {
                // Do not retain suppression for departed players.
                if (GalriBexClock.Now - handoff.StartedAt >= ReplicaTimeout) Removed.Add(pair.Key);
                continue;
            }
            // Fallback for outdated packets: never leave local visibility
            // suppressed indefinitely.
            if (GalriBexClock.Now - handoff.StartedAt >= MaxHideSeconds)
            {
                // ForceRelease only queues the key; the release happens after the loop.
                ForceRelease(pair.Key, handoff, "hide_cap");
                continue;
            }
            // Inferred completion: at least RespawnResetSeconds plus 0.75s have elapsed, a
            // presence packet newer than the boundary has arrived, and the peer is living with a
            // position.
            if (!handoff.Completed && GalriBexClock.Now - handoff.StartedAt >= MedicalModule.RespawnResetSeconds + 0.75f &&
                peer.PresenceSequence > handoff.PresenceAtBoundary && IsLiving(peer.MedicalState) && peer.HasPosition)
            {
                var destination = new Vector3(peer.PositionX, peer.PositionY, peer.PositionZ);
                if (ValidPosition(destination))
                {
                    handoff.Completed = true; handoff.CompletedAt = GalriBexClock.Now;
                    handoff.Destination = destination;
                }
            }
            // Suppression is re-applied on each pass so newly spawned renderers are also hidden.
            if (handoff.Hidden) Suppress(handoff);
            if (handoff.Completed && GalriBexClock.Now - handoff.CompletedAt >= RevealDelay)
            {
                // Never disclose a stale replica above a newly relocated player.
                var settled = FusionSyncCompat.TryGetRemoteRig(handoff.SmallId, out var rig) && rig && rig.physicsRig && rig.physicsRig.m_head &&
                    (rig.physicsRig.m_head.position - handoff.Destination).sqrMagnitude <= PositionToleranceSquared;
                if (settled)
                {
                    // Settled first at frame 100 stores 101; 101 > 101 fails, so removal waits for
                    // a later settled frame. Any unsettled frame resets the counter.
                    if (handoff.SettledFrames == 0) handoff.SettledFrames = Time.frameCount + 1;
                    if (Time.frameCount + 1 > handoff.SettledFrames) Removed.Add(pair.Key);
                }
                else handoff.SettledFrames = 0;
                // After ReplicaTimeout from completion the handoff is revealed anyway; the warning
                // is logged only when the rig never settled.
                if (GalriBexClock.Now - handoff.CompletedAt >= ReplicaTimeout) { if (!settled) DiagnosticsTelemetry.Event("corpse", "respawn_replica_reveal_timeout", "warning",
                        $"peer {handoff.PlatformId}:{handoff.SmallId} | sequence {handoff.Sequence}"); if (!Removed.Contains(pair.Key)) Removed.Add(pair.Key); }
            }
        }
        // Released after the loop, because the dictionary cannot change while it is being
        // enumerated.
        foreach (var key in Removed) { Release(Handoffs[key]); Handoffs.Remove(key); }

        // Pruning runs at most every 0.25s and reuses Removed, which has already been consumed
        // above.
        if (GalriBexClock.Now < _nextPruneAt) return;
        _nextPruneAt = GalriBexClock.Now + 0.25f;
        Removed.Clear();
        foreach (var key in CompletedSequences.Keys)
        {
            var present = false;
            foreach (var peer in FusionSyncModule.Peers)
                if (!peer.IsLocal && peer.PlatformId == key.Item1 && peer.SmallId == key.Item2) { present = true; break; }
            // A boundary is dropped only when its peer has left and no handoff for that peer
            // remains.
            if (!present && !Handoffs.ContainsKey(key)) Removed.Add(key);
        }
        foreach (var key in Removed) CompletedSequences.Remove(key);
    }

    internal static void Reset()
    {
        // Unlike ReleaseAll, this also forgets every boundary.
        foreach (var handoff in Handoffs.Values) Release(handoff);
        Handoffs.Clear(); CompletedSequences.Clear(); _nextPruneAt = 0;
    }

    // Explicit runtime disablement owns presence restoration. A quit/window close
    // has no successful disable lifecycle, so the next run must restore visibility.
    internal static void ReleaseAll(string reason)
    {
        if (Handoffs.Count == 0) return;
        // Boundaries are remembered before the handoffs are cleared, so stale packets stay ignored
        // afterwards.
        foreach (var pair in Handoffs) { Remember(pair.Key, pair.Value); Release(pair.Value); }
        DiagnosticsTelemetry.Event("corpse", "respawn_hide_force_released", "warning", $"{Handoffs.Count} handoff(s) | {reason}");
        Handoffs.Clear();
    }
    private static void ForceRelease((ulong, byte) key, Handoff handoff, string reason)
    {
        // Permit revived presence to create a newly sequenced replica after this
        // recovery; stale packets at or below this boundary remain ignored.
        Remember(key, handoff);
        DiagnosticsTelemetry.Event("corpse", "respawn_hide_force_released", "warning",
            $"peer {handoff.PlatformId}:{handoff.SmallId} | sequence {handoff.Sequence} | {reason} | completed {handoff.Completed} | {GalriBexClock.Now - handoff.StartedAt:0.0}s");
        if (!Removed.Contains(key)) Removed.Add(key);
    }
    private static void Remember((ulong PlatformId, byte SmallId) key, Handoff handoff)
    {
        // Unsequenced handoffs record 0, which blocks later unsequenced Begin calls but still
        // admits any positive sequence.
        var sequence = Math.Max(0, handoff.Sequence);
        if (!CompletedSequences.TryGetValue(key, out var current) || sequence > current) CompletedSequences[key] = sequence;
    }

    private static void Suppress(Handoff handoff)
    {
        // Without a rig, the current renderer set is left as it is.
        if (!FusionSyncCompat.TryGetRemoteRig(handoff.SmallId, out var rig) || !rig) return;
        // Seen is rebuilt on each pass; renderers no longer found under the rig or its equipment
        // are released below.
        handoff.Seen.Clear(); handoff.Equipment.Clear(); AddRenderers(handoff, rig.gameObject);
        AddEquipment(handoff, rig.physicsRig?.leftHand?.m_CurrentAttachedGO);
        AddEquipment(handoff, rig.physicsRig?.rightHand?.m_CurrentAttachedGO);
        foreach (var receiver in rig.GetComponentsInChildren<InventorySlotReceiver>(true))
            if (receiver && receiver._slottedWeapon) AddEquipment(handoff, receiver._slottedWeapon.gameObject);
        handoff.Removed.Clear();
        foreach (var pair in handoff.Renderers) if (!handoff.Seen.Contains(pair.Key))
        {
            OwnedRendererVisibility.Release(pair.Value, pair.Key, handoff);
            handoff.Removed.Add(pair.Key);
        }
        foreach (var key in handoff.Removed) handoff.Renderers.Remove(key);
    }

    // Hide native held items explicitly. Parenting further down can lose
    // renderers owned by Physics Body or Device child entities.
    private static void AddEquipment(Handoff handoff, GameObject source)
    {
        if (!source) return;
        var pool = source.GetComponentInParent<Poolee>();
        // Pooled items are tracked at their Poolee root, so all of their child renderers are
        // covered.
        var root = pool ? pool.gameObject : source;
        handoff.Equipment.Add(root.GetInstanceID());
        AddRenderers(handoff, root);
    }
    private static void AddRenderers(Handoff handoff, GameObject root)
    {
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true)) if (renderer)
        {
            var key = renderer.GetInstanceID(); handoff.Seen.Add(key); handoff.Renderers[key] = renderer;
            // The handoff is passed as the owner, which Release later uses to match.
            OwnedRendererVisibility.Acquire(renderer, handoff);
            OwnedRendererVisibility.Reassert(renderer, handoff);
        }
    }
    private static void Release(Handoff handoff)
    {
        // Does not remove the handoff from Handoffs; callers do that.
        foreach (var pair in handoff.Renderers) OwnedRendererVisibility.Release(pair.Value, pair.Key, handoff);
        DiagnosticsTelemetry.Event("corpse", "respawn_avatar_revealed", "info",
            $"peer {handoff.PlatformId}:{handoff.SmallId} | sequence {handoff.Sequence}");
    }
    private static FusionSyncPeer? FindPeer(ulong platformId, byte smallId)
    {
        // The local peer is never matched.
        foreach (var peer in FusionSyncModule.Peers) if (!peer.IsLocal && peer.PlatformId == platformId && peer.SmallId == smallId) return peer;
        return null;
    }
    /// <summary>
    /// Any other state string counts as not living.
    /// </summary>
    private static bool IsLiving(string state) => state is "Alive" or "Injured" or "Critical";
    /// <summary>
    /// Rejects NaN, infinity, and any axis beyond 4000 units.
    /// </summary>
    private static bool ValidPosition(Vector3 p) => float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z) && Math.Abs(p.x) <= 4000 && Math.Abs(p.y) <= 4000 && Math.Abs(p.z) <= 4000;
}
