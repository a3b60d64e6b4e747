/*
 * Limits network spawning and despawning of one spawnable barcode, the faction cloth crate, to
 * requests issued by the host, and tracks each such entity with a token so other code can find and
 * check it later. Initialize patches Fusion's spawner and message handlers with Harmony. Spawn
 * records a permit under the current tracker ID and sets _issuing, so the local guard lets the
 * request out; the host-side guard then consumes that permit. ObserveBirth stores each finished
 * flag spawn with its tracker token in Births. Catch-up spawns for late joiners are replaced by a
 * response that carries that token, and Find and Token look entities up by ID and token.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Milsim;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Marrow.Serialization;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.RPC;
using LabFusion.Senders;
using LabFusion.SDK.Modules;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace DalvoRo.Modules.FusionSync;

internal static class HandheldFusion
{
    private static bool _initialized;
    /// <summary>
    /// Private tracker field of NetworkAssetSpawner, read by Spawn just before each request and
    /// used as the permit key that GuardHostRequest matches against the TrackerID it receives.
    /// </summary>
    private static FieldInfo _tracker;
    /// <summary>
    /// Tracker ID to instance string, added by Spawn and removed either by GuardHostRequest or by
    /// the spawn callback.
    /// </summary>
    private static readonly Dictionary<uint, string> Permits = new();
    /// <summary>
    /// True only while Spawn is issuing its request on this thread, which is the only way
    /// GuardLocalRequest lets a flag spawn through.
    /// </summary>
    [ThreadStatic] private static bool _issuing;
    private static Harmony _harmony;
    internal static bool Connected => NetworkInfo.HasServer;
    internal static ulong Host => FusionPlatformIdReader.Get(PlayerIDManager.GetHostID());
    internal static bool Initialize()
    {
        // Once setup has succeeded, later calls do nothing and report success.
        if (_initialized) return true;
        _tracker = AccessTools.Field(typeof(NetworkAssetSpawner), "_lastTrackedSpawnable");
        // Returns false with nothing patched or registered; _initialized stays false, so a later
        // call tries again.
        if (_tracker == null || _tracker.FieldType != typeof(uint)) return false;
        // Skips registration when a handler already exists, so calling Initialize again does not
        // register it twice.
        if (ModuleMessageManager.GetHandlerByType(typeof(GalriBexHandheldHandler)) == null)
            ModuleMessageManager.RegisterHandler<GalriBexHandheldHandler>();
        var harmony = new Harmony("GalriBex.Handheld.NativeGuard"); _harmony = harmony;
        harmony.Patch(AccessTools.Method(typeof(NetworkAssetSpawner), "Spawn"),
            prefix: new HarmonyMethod(typeof(HandheldFusion), nameof(GuardLocalRequest)));
        harmony.Patch(AccessTools.Method(typeof(SpawnRequestMessage), "OnHandleMessage"),
            prefix: new HarmonyMethod(typeof(HandheldFusion), nameof(GuardHostRequest)));
        harmony.Patch(AccessTools.Method(typeof(DespawnRequestMessage), "OnHandleMessage"),
            prefix: new HarmonyMethod(typeof(HandheldFusion), nameof(GuardHostDespawn)));
        harmony.Patch(AccessTools.Method(typeof(SpawnResponseMessage), "OnSpawnFinished"),
            postfix: new HarmonyMethod(typeof(HandheldFusion), nameof(ObserveBirth)));
        harmony.Patch(AccessTools.Method(typeof(SpawnSender), "SendCatchupSpawn"),
            prefix: new HarmonyMethod(typeof(HandheldFusion), nameof(PreserveCatchupToken)));
        NetworkEntityManager.IDManager.OnEntityUnregistered += OnUnregistered;
        _initialized = true; return true;
    }
    /// <summary>
    /// A Harmony prefix that returns false skips the original Spawn. Every flag request is
    /// therefore blocked unless it comes from Spawn below, and other barcodes, including null
    /// spawnables, pass.
    /// </summary>
    private static bool GuardLocalRequest(NetworkAssetSpawner.SpawnRequestInfo __0) =>
        __0.Spawnable?.crateRef?.Barcode?.ID != "GalriBex.HandheldFlags.Spawnable.FactionCloth.v1" || _issuing;
    /// <summary>
    /// Lets a flag request through only if this machine is host, the sender resolves as the
    /// authoritative host, a permit exists for its tracker ID, and the instance is reserved.
    /// Because of short-circuit order, the permit is removed even when IsReserved then fails, so
    /// each tracker ID admits at most one attempt.
    /// </summary>
    private static bool GuardHostRequest(ReceivedMessage received)
    {
        try
        {
            var data = received.ReadData<SerializedSpawnData>();
            if (data.Barcode != "GalriBex.HandheldFlags.Spawnable.FactionCloth.v1") return true;
            bool permitted = NetworkInfo.IsHost && FusionMessageIdentity.TryResolveAuthoritativeHost(received, out _, out _) &&
                Permits.Remove(data.TrackerID, out var instance) && MilsimHandheldFlags.IsReserved(instance);
            if (!permitted) MilsimHandheldFlags.CountRejected();
            return permitted;
        }
        catch { return false; }
    }
    internal static void ResetPermits() => Permits.Clear();
    private static void OnUnregistered(NetworkEntity entity)
    {
        // Removes the entry only when it holds this same entity object, so a newer entity that
        // reused the ID keeps its entry.
        if (Births.TryGetValue(entity.ID, out var item) && item.Entity == entity) Births.Remove(entity.ID);
    }
    internal static void Shutdown()
    {
        if (_initialized)
            NetworkEntityManager.IDManager.OnEntityUnregistered -= OnUnregistered;
        _harmony?.UnpatchSelf(); _harmony = null;
        _initialized = false; Permits.Clear(); Births.Clear();
    }
    /// <summary>
    /// Entity ID to the entity and the tracker token it was born with.
    /// </summary>
    private static readonly Dictionary<int, (NetworkEntity Entity, uint Token)> Births = new();
    private static bool GuardHostDespawn(ReceivedMessage received)
    {
        try
        {
            var data = received.ReadData<DespawnRequestData>();
            var entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(data.Entity.ID);
            // An ID with no registered entity also reaches the barcode check as null and passes.
            // Only confirmed flag entities are restricted.
            if (entity?.GetExtender<PooleeExtender>()?.Component?.SpawnableCrate?.Barcode?.ID != "GalriBex.HandheldFlags.Spawnable.FactionCloth.v1") return true;
            bool authenticated = NetworkInfo.IsHost && FusionMessageIdentity.TryResolveAuthoritativeHost(received, out _, out _);
            if (!authenticated) MilsimHandheldFlags.CountRejected();
            return authenticated;
        }
        catch { return false; }
    }
    /// <summary>
    /// Postfix. It records a flag spawn only when a poolee exists and its cached entity is the live
    /// registration, and it overwrites any earlier entry with the same ID.
    /// </summary>
    private static void ObserveBirth(SpawnResponseData data, Poolee poolee)
    {
        if (data.SpawnData.Barcode != "GalriBex.HandheldFlags.Spawnable.FactionCloth.v1" || !poolee) return;
        if (PooleeExtender.Cache.TryGet(poolee, out var entity) && IsSame(entity))
            Births[entity.ID] = (entity, data.SpawnData.TrackerID);
    }
    /// <summary>
    /// For the flag barcode this prefix always returns false, so Fusion's own catch-up message is
    /// never sent. Only a host with a live Births entry sends a replacement, which carries the
    /// stored token instead of a fresh tracker ID.
    /// </summary>
    private static bool PreserveCatchupToken(byte ownerID, string barcode, ushort entityID, SerializedTransform serializedTransform, byte playerID, EntitySource source)
    {
        if (barcode != "GalriBex.HandheldFlags.Spawnable.FactionCloth.v1") return true;
        if (!NetworkInfo.IsHost || !Births.TryGetValue(entityID, out var birth) || !IsSame(birth.Entity)) return false;
        MessageRelay.RelayNative(new SpawnResponseData { OwnerID = ownerID, EntityID = entityID, SpawnData = new SerializedSpawnData
        { Barcode = barcode, SerializedTransform = serializedTransform, TrackerID = birth.Token, SpawnSource = source, SpawnEffect = false } },
            NativeMessageTag.SpawnResponse, new MessageRoute(playerID, NetworkChannel.Reliable));
        return false;
    }

    /// <summary>
    /// Returns 0 for IDs that are not tracked.
    /// </summary>
    internal static uint Token(int id) => Births.TryGetValue(id, out var birth) ? birth.Token : 0;

    internal static void CleanupManaged()
    {
        if (!NetworkInfo.IsHost) return;
        // Iterates over a copy, so Births can change through OnUnregistered during despawning
        // without breaking the loop.
        foreach (var birth in new List<(NetworkEntity Entity, uint Token)>(Births.Values))
            Despawn(birth.Entity);
    }
    internal static void Send(string payload, bool authoritative)
    {
        // Silently drops the payload when not connected or not initialized, or when a non-host
        // tries to send as authority. Authoritative payloads go host to clients; all others go to
        // the server.
        if (!Connected || !_initialized || (authoritative && !NetworkInfo.IsHost)) return;
        PerformanceDiagnostics.Increment("handheld.sent_payload_bytes", System.Text.Encoding.UTF8.GetByteCount(payload));
        var data = new GalriBexHandheldData { Protocol = 30, Authoritative = authoritative, Payload = payload };
        MessageRelay.RelayModule<GalriBexHandheldHandler, GalriBexHandheldData>(data,
            authoritative ? CommonMessageRoutes.ReliableToClients : CommonMessageRoutes.ReliableToServer);
    }
    internal static void Spawn(string instance, Vector3 position, Quaternion rotation, System.Action<GameObject, int?, System.Func<bool>, System.Action> callback)
    {
        // Throws rather than returning, so callers learn that nothing was spawned.
        if (!NetworkInfo.IsHost || !_initialized) throw new System.InvalidOperationException("Flag authority unavailable");
        // _issuing is cleared in finally even if the spawn call throws. The permit is removed in
        // the callback whether or not the host guard already consumed it.
        uint tracker = (uint)_tracker.GetValue(null); Permits[tracker] = instance; _issuing = true;
        try
        {
            var spawnable = new Spawnable { crateRef = new SpawnableCrateReference("GalriBex.HandheldFlags.Spawnable.FactionCloth.v1") };
            Il2CppSLZ.Marrow.Pool.AssetSpawner.Register(spawnable);
            NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo
            {
                Spawnable = spawnable, Position = position, Rotation = rotation, SpawnEffect = false,
                SpawnCallback = result => { Permits.Remove(tracker); var entity = result.Entity;
                    // The callback receives the object, the entity ID (or null), a liveness check
                    // and a despawn action, both bound to this exact entity.
                    callback(result.Spawned, entity?.ID,
                        () => IsSame(entity), () => Despawn(entity)); }
            });
        }
        finally { _issuing = false; }
    }
    /// <summary>
    /// True only when this object is still the registered entity for its ID, which rejects stale
    /// references after an ID is reused.
    /// </summary>
    private static bool IsSame(NetworkEntity entity) =>
        entity != null && entity.IsRegistered && !entity.IsDestroyed &&
        NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(entity.ID) == entity;
    private static void Despawn(NetworkEntity entity)
    {
        if (NetworkInfo.IsHost && IsSame(entity))
            NetworkAssetSpawner.Despawn(new NetworkAssetSpawner.DespawnRequestInfo { EntityID = entity.ID, DespawnEffect = false });
    }
    internal static GameObject Find(int id, uint token, out System.Func<bool> alive, out System.Action despawn)
    {
        alive = null; despawn = null;
        // IDs outside the ushort range, for example 70000, return null before the cast could wrap.
        if (id is < 0 or > ushort.MaxValue) return null;
        var entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity((ushort)id);
        // Requires that the live entity, its Births entry and the caller's token all agree. A
        // token from an earlier flag with the same ID fails here.
        if (!IsSame(entity) || !Births.TryGetValue(id, out var birth) || birth.Token != token || birth.Entity != entity)
            return null;
        var poolee = entity.GetExtender<PooleeExtender>()?.Component;
        if (!poolee || poolee.SpawnableCrate?.Barcode?.ID != "GalriBex.HandheldFlags.Spawnable.FactionCloth.v1") return null;
        alive = () => IsSame(entity); despawn = () => Despawn(entity);
        return poolee.gameObject;
    }
}
