/*
 * Holds back LabFusion inventory-insert and primary entity-grab messages whose target entities,
 * slots, rigs or grips are not yet present on this client, and replays them through the native
 * handlers once they are. Harmony prefixes on the insert and grab handlers probe readiness: ready
 * messages run at once, waiting ones are copied into a bounded queue with a twelve-second
 * lifetime, and invalid ones are suppressed. Update polls the queue every tenth of a second and
 * replays at most sixteen ready intents per pass, marking each replay so the prefixes let it
 * through. Other prefixes on drops, releases, despawns, entity registration, ownership changes,
 * player removal and rig destruction cancel queued intents that the newer event makes stale.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Marrow.Messages;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Scene;
using MelonLoader;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.Diagnostics;
using UnityEngine;

namespace DalvoRo.Modules.FusionSync;

internal static class FusionInventoryReadinessModule
{
    /// <summary>
    /// Upper bound on queued intents; Enqueue declines new work at this size rather than evicting
    /// older entries.
    /// </summary>
    internal const int MaxPending = 512;
    /// <summary>
    /// Seconds a deferred intent may wait; Enqueue stamps ExpiresAt as GalriBexClock.Now plus this
    /// value, and Update discards the intent afterwards.
    /// </summary>
    internal const float LifetimeSeconds = 12f;
    /// <summary>
    /// Replay budget per Update pass, so a burst of ready intents is spread over several polls.
    /// </summary>
    private const int MaxApplicationsPerUpdate = 16;
    private enum Intent { Insert, Grab }
    /// <summary>
    /// Probe result: Waiting keeps an intent queued, Ready lets it run, Invalid drops it because
    /// something it was bound to has changed.
    /// </summary>
    private enum Readiness { Waiting, Ready, Invalid }
    /// <summary>
    /// One deferred message plus the entities, owners, player and rig it was first seen with; later
    /// probes compare against these bindings to detect replacement.
    /// </summary>
    private sealed class Pending
    {
        internal Intent Kind;
        internal MessageHandler Handler;
        internal ReceivedMessage Packet;
        internal PlayerID Sender;
        internal ushort WeaponId;
        internal ushort SlotId;
        internal byte SlotIndex;
        internal Handedness Hand;
        internal float ExpiresAt;
        /// <summary>
        /// Null until Bind or RegisterPrefix first sees the entity; Container is the slot entity
        /// for inserts and the sender's player entity for grabs.
        /// </summary>
        internal NetworkEntity Weapon;
        internal NetworkEntity Container;
        internal PlayerID WeaponOwner;
        internal PlayerID ContainerOwner;
        internal NetworkPlayer Player;
        /// <summary>
        /// Instance ID of the first rig manager observed; zero means no rig has been pinned yet.
        /// </summary>
        internal int RigId;
        internal InventorySlotInsertData Insert;
        internal PlayerRepGrabData Grab;
    }
    private static readonly List<Pending> PendingWork = new();
    private static Harmony _harmony;
    private static bool _hooksReady;
    /// <summary>
    /// Reflected grab OnHandleMessage, which Update calls directly when replaying grabs.
    /// </summary>
    private static System.Reflection.MethodInfo _grabOnHandle;
    internal static int PendingCount => PendingWork.Count;
    /// <summary>
    /// Set only while Update replays an intent, so the insert and grab prefixes recognise that
    /// packet and pass it through.
    /// </summary>
    private static Pending _replaying;
    /// <summary>
    /// Snapshot of registry, local and host IDs and level barcode; CurrentContext compares them to
    /// detect a new lobby or scene.
    /// </summary>
    private static object _registry; private static PlayerID _local, _host; private static string _level; private static float _nextPoll;
    /// <summary>
    /// Any failure in Install, including a missing target method, removes every patch already
    /// applied, so the module runs either fully hooked or not at all.
    /// </summary>
    internal static void Init() { if (!FusionSyncCompat.IsAvailable) return; try { Install(); } catch (Exception ex) { _hooksReady = false; Reset("hooks_unavailable"); try { _harmony?.UnpatchSelf(); } catch { } _harmony = null; _grabOnHandle = null; DiagnosticLog.Warning("Fusion", "inventory_readiness.install", "FUSION_INVENTORY_REPAIR_UNAVAILABLE", "result=native_behavior_retained retry=none", ex); } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Install()
    {
        // Guards against installing a second time on the same Harmony instance.
        if (_harmony != null) return;
        _harmony = new("GalriBex.FusionSync.InventoryReadiness");
        Patch(typeof(InventorySlotInsertMessage), nameof(InventorySlotInsertMessage.OnHandleMessage), new[] { typeof(ReceivedMessage) }, nameof(InsertPrefix));
        Patch(typeof(InventorySlotDropMessage), nameof(InventorySlotDropMessage.OnHandleMessage), new[] { typeof(ReceivedMessage) }, nameof(DropPrefix));
        Patch(typeof(PlayerRepGrabMessage), nameof(PlayerRepGrabMessage.OnHandleMessage), new[] { typeof(ReceivedMessage) }, nameof(GrabPrefix));
        // Captured after patching; Update pairs it with CheckExpectedConditions instead of using
        // Handle for grabs.
        _grabOnHandle = AccessTools.DeclaredMethod(typeof(PlayerRepGrabMessage), nameof(PlayerRepGrabMessage.OnHandleMessage), new[] { typeof(ReceivedMessage) });
        Patch(typeof(PlayerRepReleaseMessage), nameof(PlayerRepReleaseMessage.OnHandleMessage), new[] { typeof(ReceivedMessage) }, nameof(ReleasePrefix));
        Patch(typeof(DespawnResponseMessage), nameof(DespawnResponseMessage.OnHandleMessage), new[] { typeof(ReceivedMessage) }, nameof(DespawnPrefix));
        Patch(typeof(NetworkEntity), nameof(NetworkEntity.Register), new[] { typeof(ushort) }, nameof(RegisterPrefix));
        Patch(typeof(NetworkEntity), nameof(NetworkEntity.Unregister), Type.EmptyTypes, nameof(UnregisterPrefix));
        Patch(typeof(NetworkEntity), nameof(NetworkEntity.SetOwner), new[] { typeof(PlayerID) }, nameof(OwnerPrefix));
        Patch(typeof(PlayerIDManager), nameof(PlayerIDManager.RemovePlayerID), new[] { typeof(PlayerID) }, nameof(PlayerRemovedPrefix));
        Patch(typeof(NetworkPlayer), nameof(NetworkPlayer.OnRigDestroyed), Type.EmptyTypes, nameof(RigDestroyedPrefix));
        // Both native slot exits route to the same prefix, which cancels pending inserts into the
        // emptied slot.
        Patch(typeof(InventorySlotReceiver), "DropWeapon", Type.EmptyTypes, nameof(NativeDropPrefix));
        Patch(typeof(InventorySlotReceiver), "OnHandGrab", new[] { typeof(Hand) }, nameof(NativeDropPrefix));
        _hooksReady = true; MelonLogger.Msg("[FusionInventory] Bounded native insert/grab readiness repair initialized");
    }
    /// <summary>
    /// Throws MissingMethodException when a target is absent; Init catches it and unpatches.
    /// </summary>
    private static void Patch(Type type, string name, Type[] args, string prefix) { var method = AccessTools.DeclaredMethod(type, name, args) ?? throw new MissingMethodException(type.FullName, name); _harmony.Patch(method, prefix: new(AccessTools.DeclaredMethod(typeof(FusionInventoryReadinessModule), prefix))); }

    internal static void Reset(string reason)
    {
        if (PendingWork.Count != 0) DalvoRo.Modules.Diagnostics.DiagnosticsTelemetry.Event("fusion", "inventory_readiness_reset", "info", $"{reason} | pending {PendingWork.Count}");
        // Clears the queue and the cached context; the next CurrentContext call records a fresh
        // snapshot.
        PendingWork.Clear(); _registry = null; _host = _local = null; _level = null; _nextPoll = 0;
    }
    private static bool CurrentContext()
    {
        // Every prefix that checks context and Update start here; leaving an active session or
        // entering a load discards all queued intents.
        if (!_hooksReady || !GalriBexRuntime.ModEnabled || AccessControlModule.LocalBlocked || !FusionSyncModule.NetworkActive || !NetworkInfo.HasServer || FusionSceneManager.IsLoading()) { Reset("inactive_or_loading"); return false; }
        var local = PlayerIDManager.LocalID; var host = PlayerIDManager.GetHostID();
        if (PlayerID.IsNullOrInvalid(local) || PlayerID.IsNullOrInvalid(host)) { Reset("identity_unavailable"); return false; }
        var registry = NetworkEntityManager.IDManager.RegisteredEntities; var level = FusionSceneManager.Barcode ?? "";
        // A different registry object, player identity or level means entity IDs may refer to new
        // objects, so queued intents are cleared before the new snapshot is stored.
        if (!ReferenceEquals(_registry, registry) || !ReferenceEquals(_local, local) || !ReferenceEquals(_host, host) || _level != level) { Reset("lobby_or_scene_generation"); _registry = registry; _local = local; _host = host; _level = level; }
        return true;
    }
    /// <summary>
    /// Resolves the packet's byte sender to a valid PlayerID, or null when absent or invalid.
    /// </summary>
    private static PlayerID Sender(ReceivedMessage packet) { if (packet.Sender is not byte sender) return null; var player = PlayerIDManager.GetPlayerID(sender); return PlayerID.IsNullOrInvalid(player) ? null : player; }
    /// <summary>
    /// Matches by handler and byte-array reference, which works because Enqueue stores the cloned
    /// array in the packet that is later replayed.
    /// </summary>
    private static bool IsReplay(MessageHandler handler, ReceivedMessage packet) => _replaying != null && ReferenceEquals(_replaying.Handler, handler) && _replaying.Packet.Bytes == packet.Bytes;

    /// <summary>
    /// Returning true runs the native handler, false suppresses it; decode faults and packets that
    /// are not exactly five bytes fall back to native behaviour.
    /// </summary>
    internal static bool InsertPrefix(InventorySlotInsertMessage __instance, ReceivedMessage __0)
    {
        if (IsReplay(__instance, __0) || !CurrentContext()) return true;
        try
        {
            if (__0.Bytes == null || __0.Bytes.Length != 5) return true;
            // Because && binds tighter than ||, this removes inserts for the same slot and index
            // plus any intent, insert or grab, for the same weapon ID.
            var data = __0.ReadData<InventorySlotInsertData>(); Cancel(p => p.Kind == Intent.Insert && p.SlotId == data.SlotEntityID && p.SlotIndex == data.SlotIndex || p.WeaponId == data.WeaponID, "new_insert");
            if (Sender(__0) is not { } sender) return true;
            var pending = new Pending { Kind = Intent.Insert, Handler = __instance, Packet = __0, Sender = sender, WeaponId = data.WeaponID, SlotId = data.SlotEntityID, SlotIndex = data.SlotIndex, Insert = data };
            // Ready runs natively now; Waiting is queued and suppressed; Invalid is suppressed
            // without queueing. The message also stays suppressed when Enqueue is at capacity.
            var result = Probe(pending); if (result == Readiness.Ready) return true; if (result == Readiness.Waiting) Enqueue(pending); return false;
        }
        catch (Exception ex) { Fault("insert_decode", ex); return true; }
    }
    internal static bool GrabPrefix(PlayerRepGrabMessage __instance, ReceivedMessage __0)
    {
        if (IsReplay(__instance, __0) || !CurrentContext()) return true;
        try
        {
            if (__0.Bytes == null || __0.Bytes.Length > 512) return true;
            // Only left or right hands are handled; any other value goes straight to native code.
            var data = __0.ReadData<PlayerRepGrabData>(); if (data.Handedness is not (Handedness.LEFT or Handedness.RIGHT)) return true;
            // A newer grab from the same sender and hand supersedes the queued one before any
            // further filtering.
            if (Sender(__0) is not { } sender) return true; Cancel(p => p.Kind == Intent.Grab && ReferenceEquals(p.Sender, sender) && p.Hand == data.Handedness, "new_grab");
            if (data.SerializedGrab is not SerializedEntityGrab entityGrab || data.Group != LabFusion.Grabbables.GrabGroup.PRIMARY) return true;
            // Grabbing the weapon replaces any pending plan to insert it into a slot.
            Cancel(p => p.Kind == Intent.Insert && p.WeaponId == entityGrab.id, "new_grab");
            // Ungrab payloads run natively after the cancellations above.
            if (!data.SerializedGrab.IsGrabbed) return true;
            var pending = new Pending { Kind = Intent.Grab, Handler = __instance, Packet = __0, Sender = sender, WeaponId = entityGrab.id, Hand = data.Handedness, Grab = data };
            var result = Probe(pending); if (result == Readiness.Ready) return true; if (result == Readiness.Waiting) Enqueue(pending); return false;
        }
        catch (Exception ex) { Fault("grab_decode", ex); return true; }
    }
    private static void Enqueue(Pending pending)
    {
        // At capacity the intent is logged and not kept; the caller has already decided to
        // suppress the native handler.
        if (PendingWork.Count >= MaxPending) { DalvoRo.Modules.Diagnostics.DiagnosticsTelemetry.Event("fusion", "inventory_readiness_capacity", "warning", pending.Kind.ToString()); return; }
        // Native reception may recycle packet storage; retain a bounded value snapshot for later replay.
        var packet = pending.Packet; packet.Bytes = (byte[])packet.Bytes.Clone(); pending.Packet = packet; pending.ExpiresAt = GalriBexClock.Now + LifetimeSeconds; PendingWork.Add(pending);
        DalvoRo.Modules.Diagnostics.DiagnosticsTelemetry.Event("fusion", "inventory_readiness_deferred", "info", $"{pending.Kind} | weapon {pending.WeaponId} | slot {pending.SlotId}:{pending.SlotIndex} | sender {pending.Sender.SmallID}");
    }
    /// <summary>
    /// Pins an entity on first sighting and checks it later: null before binding is Waiting, null
    /// after binding or a different object under the same ID is Invalid, and an owner change is
    /// Invalid when requireSameOwner. For example, weapon 40 bound to entity X and later found as
    /// entity Y returns Invalid.
    /// </summary>
    private static Readiness Bind(NetworkEntity current, ref NetworkEntity bound, ref PlayerID owner, bool requireSameOwner = true)
    {
        if (current == null) return bound == null ? Readiness.Waiting : Readiness.Invalid;
        if (bound != null && !ReferenceEquals(bound, current)) return Readiness.Invalid; // old entity was destroyed or ID reused
        if (!current.IsRegistered || current.IsDestroyed) return Readiness.Invalid;
        if (bound == null) { bound = current; owner = current.OwnerID; }
        return requireSameOwner && !ReferenceEquals(owner, current.OwnerID) ? Readiness.Invalid : Readiness.Ready;
    }
    private static Readiness Probe(Pending p)
    {
        // The sender must still resolve, by its small ID, to the very PlayerID object captured at
        // receipt; a different object under that ID fails this.
        if (PlayerID.IsNullOrInvalid(p.Sender) || !ReferenceEquals(PlayerIDManager.GetPlayerID(p.Sender.SmallID), p.Sender)) return Readiness.Invalid;
        var registry = NetworkEntityManager.IDManager.RegisteredEntities;
        if (p.Kind == Intent.Grab)
        {
            // A player that vanishes after being seen is Invalid; one not yet seen is Waiting.
            if (!NetworkPlayerManager.TryGetPlayer(p.Sender.SmallID, out var player)) return p.Player == null ? Readiness.Waiting : Readiness.Invalid;
            if (p.Player != null && !ReferenceEquals(p.Player, player)) return Readiness.Invalid;
            p.Player = player; var holder = Bind(player.NetworkEntity, ref p.Container, ref p.ContainerOwner);
            // Waiting from BindRig does not stop the probe; only a rig swap invalidates here, and
            // HasRig is checked again below.
            if (holder != Readiness.Ready) return holder; var rig = BindRig(p, player); if (rig == Readiness.Invalid) return rig;
            // Weapon ownership is not pinned for grabs, unlike inserts.
            var weaponState = Bind(registry.GetEntity(p.WeaponId), ref p.Weapon, ref p.WeaponOwner, false); if (weaponState != Readiness.Ready) return weaponState;
            if (!player.HasRig || player.Grabber == null) return Readiness.Waiting;
            var grips = p.Weapon.GetExtender<GripExtender>()?.Components; if (grips == null) return Readiness.Waiting;
            var grab = (SerializedEntityGrab)p.Grab.SerializedGrab;
            // A grip index past the weapon's grip array can never succeed, so the intent is
            // dropped; a null grip entry only waits.
            if (grab.index >= grips.Length) return Readiness.Invalid;
            return grips[grab.index] ? Readiness.Ready : Readiness.Waiting;
        }
        // Slot entity and weapon are probed independently, then combined so Invalid on either wins
        // over Waiting; for example, slot Waiting and weapon Invalid yields Invalid.
        var stateA = Bind(registry.GetEntity(p.SlotId), ref p.Container, ref p.ContainerOwner);
        // Slots on a player body also pin that player's rig, so a replaced rig invalidates the
        // insert.
        if (stateA == Readiness.Ready && p.Container.GetExtender<NetworkPlayer>() is { } networkPlayer && BindRig(p, networkPlayer) == Readiness.Invalid) return Readiness.Invalid;
        var stateB = Bind(registry.GetEntity(p.WeaponId), ref p.Weapon, ref p.WeaponOwner);
        if (stateA == Readiness.Invalid || stateB == Readiness.Invalid) return Readiness.Invalid;
        if (stateA != Readiness.Ready || stateB != Readiness.Ready) return Readiness.Waiting;
        // Past here both entities are bound; the remaining checks only wait for components and
        // activation, except the slot-index range.
        if (p.Container.GetExtender<IMarrowEntityExtender>() is not { } marrow || !marrow.MarrowEntity) return Readiness.Waiting;
        if (p.Container.GetExtender<NetworkPlayer>() is { HasRig: false }) return Readiness.Waiting;
        var slots = p.Container.GetExtender<InventorySlotReceiverExtender>()?.Components;
        var weapon = p.Weapon.GetExtender<WeaponSlotExtender>()?.Component;
        if (slots == null || weapon == null || weapon.interactableHost == null) return Readiness.Waiting;
        if (p.SlotIndex >= slots.Length) return Readiness.Invalid;
        var slot = slots[p.SlotIndex];
        // The slot must be active and enabled and the weapon active in the hierarchy; otherwise it
        // keeps waiting until expiry.
        return slot == null || !slot.isActiveAndEnabled || !weapon.gameObject.activeInHierarchy ? Readiness.Waiting : Readiness.Ready;
    }
    /// <summary>
    /// Pins the player and its rig manager's instance ID on first call; a different player or rig
    /// later returns Invalid, and a missing rig returns Waiting.
    /// </summary>
    private static Readiness BindRig(Pending pending, NetworkPlayer player)
    {
        if (pending.Player != null && !ReferenceEquals(pending.Player, player)) return Readiness.Invalid;
        pending.Player = player;
        var manager = player.RigRefs?.RigManager;
        if (pending.RigId != 0) { if (manager == null || manager.GetInstanceID() != pending.RigId) return Readiness.Invalid; }
        else if (manager != null) pending.RigId = manager.GetInstanceID();
        return !player.HasRig || manager == null ? Readiness.Waiting : Readiness.Ready;
    }

    internal static void Update()
    {
        // Polls at most every 0.1 s on GalriBexClock; the applied counter enforces
        // MaxApplicationsPerUpdate for this pass.
        if (!CurrentContext() || GalriBexClock.Now < _nextPoll) return; _nextPoll = GalriBexClock.Now + .1f; int applied = 0;
        // The index advances only when an entry stays, so RemoveAt never skips the next item.
        for (int i = 0; i < PendingWork.Count;)
        {
            var pending = PendingWork[i]; try
            {
                var readiness = Probe(pending);
                if (readiness == Readiness.Waiting && GalriBexClock.Now < pending.ExpiresAt) { i++; continue; }
                // Leave excess ready intents for the next frame.
                if (readiness == Readiness.Ready && GalriBexClock.Now < pending.ExpiresAt && applied >= MaxApplicationsPerUpdate) { i++; continue; }
                // From here the entry leaves the queue whether it is replayed or discarded.
                PendingWork.RemoveAt(i);
                // Invalid entries, and waiting or ready ones past ExpiresAt, are logged and
                // dropped without replay.
                if (readiness != Readiness.Ready || GalriBexClock.Now >= pending.ExpiresAt) { DalvoRo.Modules.Diagnostics.DiagnosticsTelemetry.Event("fusion", "inventory_readiness_discarded", "info", $"{pending.Kind} | weapon {pending.WeaponId} | {(readiness == Readiness.Invalid ? "invalid_lifetime" : "expired")}"); continue; }
                // Marks the replay so the patched prefixes pass this packet to native code instead
                // of deferring it again.
                _replaying = pending;
                // Grabs re-run CheckExpectedConditions and then call the reflected
                // OnHandleMessage; inserts go through Handle.
                if (pending.Kind == Intent.Grab) { pending.Handler.CheckExpectedConditions(pending.Packet); _grabOnHandle.Invoke(pending.Handler, new object[] { pending.Packet }); }
                else pending.Handler.Handle(pending.Packet);
                applied++; DalvoRo.Modules.Diagnostics.DiagnosticsTelemetry.Event("fusion", "inventory_readiness_applied", "info", $"{pending.Kind} | weapon {pending.WeaponId} | sender {pending.Sender.SmallID}");
            }
            catch (Exception ex) { PendingWork.Remove(pending); Fault("replay", ex); }
            finally { _replaying = null; }
        }
    }
    /// <summary>
    /// Removes every matching intent and logs the count only when something was removed.
    /// </summary>
    private static void Cancel(Predicate<Pending> predicate, string reason) { int removed = PendingWork.RemoveAll(predicate); if (removed != 0) DalvoRo.Modules.Diagnostics.DiagnosticsTelemetry.Event("fusion", "inventory_readiness_cancelled", "info", $"{reason} | pending {removed}"); }
    /// <summary>
    /// Matches the ID as weapon, as insert slot, or as any bound container, which covers a grab
    /// sender's player entity.
    /// </summary>
    private static void CancelEntity(ushort id, string reason) => Cancel(p => p.WeaponId == id || p.Kind == Intent.Insert && p.SlotId == id || p.Container != null && p.Container.ID == id, reason);
    /// <summary>
    /// Void prefixes never block the native handler; they only prune the queue.
    /// </summary>
    internal static void DropPrefix(ReceivedMessage __0)
    {
        if (!CurrentContext()) return; try { var data = __0.ReadData<InventorySlotDropData>(); Cancel(p => p.Kind == Intent.Insert && p.SlotId == data.SlotEntityID && p.SlotIndex == data.SlotIndex, "slot_drop"); }
        catch (Exception ex) { Fault("drop_decode", ex); }
    }
    internal static void ReleasePrefix(ReceivedMessage __0)
    {
        // A release from the same sender and hand cancels that hand's pending grab.
        if (!CurrentContext()) return; try { var data = __0.ReadData<PlayerRepReleaseData>(); var sender = Sender(__0); if (data.Handedness is Handedness.LEFT or Handedness.RIGHT && sender != null) Cancel(p => p.Kind == Intent.Grab && ReferenceEquals(p.Sender, sender) && p.Hand == data.Handedness, "hand_release"); }
        catch (Exception ex) { Fault("release_decode", ex); }
    }
    internal static void DespawnPrefix(ReceivedMessage __0)
    {
        if (!CurrentContext()) return; try { CancelEntity(__0.ReadData<DespawnResponseData>().Entity.ID, "despawn_packet"); } catch (Exception ex) { Fault("despawn_decode", ex); }
    }
    /// <summary>
    /// Before an entity takes an ID, intents bound to a different object under that ID are
    /// cancelled, and unbound intents waiting on the ID are bound to the new entity and its current
    /// owner.
    /// </summary>
    internal static void RegisterPrefix(NetworkEntity __instance, ushort __0)
    { if (!CurrentContext()) return; Cancel(p => p.WeaponId == __0 && p.Weapon != null && !ReferenceEquals(p.Weapon, __instance) || p.Kind == Intent.Insert && p.SlotId == __0 && p.Container != null && !ReferenceEquals(p.Container, __instance), "entity_replaced"); foreach (var pending in PendingWork) { if (pending.WeaponId == __0 && pending.Weapon == null) { pending.Weapon = __instance; pending.WeaponOwner = __instance.OwnerID; } if (pending.Kind == Intent.Insert && pending.SlotId == __0 && pending.Container == null) { pending.Container = __instance; pending.ContainerOwner = __instance.OwnerID; } } }
    /// <summary>
    /// Checks only _hooksReady rather than CurrentContext, so unregistration never resets the
    /// queue.
    /// </summary>
    internal static void UnregisterPrefix(NetworkEntity __instance) { if (_hooksReady && __instance != null) CancelEntity(__instance.ID, "entity_unregistered"); }
    /// <summary>
    /// Fires only for a real owner change on a registered, unlocked entity; inserts touching it and
    /// grabs whose sender entity it is are cancelled.
    /// </summary>
    internal static void OwnerPrefix(NetworkEntity __instance, PlayerID __0)
    { if (_hooksReady && __instance != null && __instance.IsRegistered && !__instance.IsOwnerLocked && !ReferenceEquals(__instance.OwnerID, __0)) Cancel(p => p.Kind == Intent.Insert && (p.WeaponId == __instance.ID || p.SlotId == __instance.ID) || p.Kind == Intent.Grab && ReferenceEquals(p.Container, __instance), "ownership_transfer"); }
    /// <summary>
    /// Drops every intent sent by a removed player, whatever its kind.
    /// </summary>
    internal static void PlayerRemovedPrefix(PlayerID __0)
    { if (__0 != null) Cancel(p => ReferenceEquals(p.Sender, __0), "sender_removed"); }
    /// <summary>
    /// Cancels intents bound to this player object and grabs sent by its player ID.
    /// </summary>
    internal static void RigDestroyedPrefix(NetworkPlayer __instance)
    { if (__instance != null) Cancel(p => ReferenceEquals(p.Player, __instance) || p.Kind == Intent.Grab && ReferenceEquals(p.Sender, __instance.PlayerID), "holder_rig_destroyed"); }

    // Native slot drops and draws also empty a slot; these hooks cancel stale insert intent.
    internal static void NativeDropPrefix(InventorySlotReceiver __instance)
    {
        // Maps the receiver back to its network entity and slot index through the extender cache;
        // receivers not in the cache are ignored.
        if (!_hooksReady || !__instance) return; try { if (!InventorySlotReceiverExtender.Cache.TryGet(__instance, out var entity)) return; var index = entity.GetExtender<InventorySlotReceiverExtender>()?.GetIndex(__instance); if (index is { } i) Cancel(p => p.Kind == Intent.Insert && p.SlotId == entity.ID && p.SlotIndex == i, "native_slot_drop_or_draw"); }
        catch (Exception ex) { Fault("native_drop", ex); }
    }
    /// <summary>
    /// Logs a failure with the current queue size; the affected intent is not retried.
    /// </summary>
    private static void Fault(string phase, Exception exception) => DalvoRo.Modules.Diagnostics.DiagnosticLog.Failure("Fusion", "inventory_readiness." + phase, "FUSION_INVENTORY_READINESS_FAULT", $"pending={PendingWork.Count} result=intent_not_applied retry=none", exception);
}
