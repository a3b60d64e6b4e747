/*
 * Synchronizes platforms over LabFusion. Harmony hooks record which Fusion-spawned entities are
 * platforms, keyed by creator and tracker IDs, and resend that identity to late joiners in
 * catch-up spawns. Update drives the rest each frame: it initializes lazily, resets when the
 * connection or host changes, has clients send Hello every 3 seconds, and drains queued messages.
 * Clients send requests (route 0) and state (route 1) to the host. The host checks membership,
 * epoch and sequence, then forwards requests to the platform's authority (route 2) or broadcasts
 * state to members (route 3).
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Marrow.Serialization;
using LabFusion.MonoBehaviours;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.RPC;
using LabFusion.SDK.Modules;
using LabFusion.Senders;
using MelonLoader;
using DalvoRo.Modules;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DalvoRo.Modules.Platforms;

internal static class PlatformFusion
{
    /// <summary>
    /// Key joins creator and tracker IDs, so creator 3 with tracker 17 gives "3:17".
    /// </summary>
    private sealed record Birth(NetworkEntity Entity, Poolee Pool, uint Tracker, byte Creator, string Key);
    private static readonly Dictionary<ushort, Birth> Births = new();
    /// <summary>
    /// Keys of births whose entity unregistered; Observe refuses them so a later spawn with the
    /// same pair is not adopted. Capped at 8192.
    /// </summary>
    private static readonly HashSet<string> Retired = new();
    /// <summary>
    /// Host-side map from platform ID to small ID and last Hello time; Member ignores entries older
    /// than 10 seconds.
    /// </summary>
    private static readonly Dictionary<ulong, (byte Small, float Seen)> Members = new();
    /// <summary>
    /// Per-sender start of the current one-second window and message count within it, used by
    /// Enqueue.
    /// </summary>
    private static readonly Dictionary<ulong, (float Started, int Count)> Rates = new();
    private static readonly Queue<(ulong Sender, byte Small, GalriBexPlatformData Payload)> Inbox = new(128);
    /// <summary>
    /// Requests and States are host ledgers for routes 0 and 1; Relays is the client ledger for
    /// routes 2 and 3.
    /// </summary>
    private static readonly RequestSequenceLedger Requests = new();
    private static readonly RequestSequenceLedger States = new();
    private static readonly RequestSequenceLedger Relays = new();
    /// <summary>
    /// Issues Hello nonces and later accepts only the Welcome that echoes one of them.
    /// </summary>
    private static readonly PlatformEpochGate ClientEpoch = new();
    /// <summary>
    /// _connected and _host hold last frame's values so Update can detect a change; _failed blocks
    /// further Initialize attempts until Shutdown.
    /// </summary>
    private static Harmony _harmony; private static bool _initialized, _connected, _failed; private static ulong _host;
    /// <summary>
    /// _sequence rises by one for every stamped outgoing message.
    /// </summary>
    private static string _epoch = ""; private static long _sequence;
    private static float _helloAt, _debugAt;

    internal static bool Connected => NetworkInfo.HasServer;
    /// <summary>
    /// Yields 0 when the local platform ID cannot be read.
    /// </summary>
    internal static ulong Local => FusionSyncCompat.TryGetLocalPlatformId(out var platformId) ? platformId : 0UL;
    internal static ulong Host => FusionPlatformIdReader.Get(PlayerIDManager.GetHostID());
    internal static string Epoch => _epoch;

    internal static void LocalProp(GameObject root)
    {
        if (root && !root.GetComponent<AntiHasher>()) root.AddComponent<AntiHasher>();
    }

    /// <summary>
    /// Completes at most once; on any exception it undoes its patches and sets _failed, leaving the
    /// module inert.
    /// </summary>
    private static void Initialize()
    {
        if (_initialized || _failed) return;
        try
        {
            if (ModuleMessageManager.GetHandlerByType(typeof(GalriBexPlatformHandler)) == null)
                ModuleMessageManager.RegisterHandler<GalriBexPlatformHandler>();
            _harmony = new Harmony("GalriBex.Platforms.NativeBirth");
            _harmony.Patch(AccessTools.Method(typeof(SpawnResponseMessage), "OnSpawnFinished"),
                postfix: new HarmonyMethod(typeof(PlatformFusion), nameof(Observe)));
            _harmony.Patch(AccessTools.Method(typeof(SpawnSender), nameof(SpawnSender.SendCatchupSpawn)),
                prefix: new HarmonyMethod(typeof(PlatformFusion), nameof(Preserve)));
            // Lets Births drop entities and retire their keys as Fusion unregisters them.
            NetworkEntityManager.IDManager.OnEntityUnregistered += Unregistered;
            _initialized = true;
        }
        catch (Exception e)
        {
            _harmony?.UnpatchSelf(); _harmony = null; _failed = true;
            MelonLogger.Warning($"[Platforms] NETWORK_INIT: native Fusion integration unavailable: {e.Message}");
        }
    }

    /// <summary>
    /// The entity must still be registered under its own ID and not destroyed, which rejects stale
    /// references after an ID is reused.
    /// </summary>
    private static bool Same(NetworkEntity entity)
        => entity != null && entity.IsRegistered && !entity.IsDestroyed
            && NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(entity.ID) == entity;

    /// <summary>
    /// Postfix after Fusion finishes a spawn: records the entity as a birth and queues its
    /// transform for the registry. It stops adopting at 4096 births or 8192 retired keys, and
    /// counts exceptions instead of throwing into Fusion.
    /// </summary>
    private static void Observe(SpawnResponseData data, Poolee poolee)
    {
        try
        {
            if (!poolee || Births.Count >= 4096 || Retired.Count >= 8192
                || !PooleeExtender.Cache.TryGet(poolee, out var entity) || !Same(entity)) return;
            // The same entity observed twice is ignored.
            if (Births.TryGetValue(entity.ID, out var prior) && prior.Entity == entity) return;
            var tracker = data.SpawnData.TrackerID;
            var creator = data.OwnerID;
            var key = $"{creator}:{tracker}";
            if (Retired.Contains(key)) return;
            Births[entity.ID] = new Birth(entity, poolee, tracker, creator, key);
            PlatformRegistry.Queue(poolee.transform);
        }
        catch { PerformanceDiagnostics.Increment("platforms.birth_failed"); }
    }

    /// <summary>
    /// Prefix on catch-up spawns. Only on the host, for a birth from the same owner whose platform
    /// is registered as "n:{id}:{key}", it sends its own spawn response carrying the original
    /// tracker ID and no spawn effect. It then returns false to skip Fusion's send; every other
    /// case, including exceptions, returns true.
    /// </summary>
    private static bool Preserve(byte ownerID, string barcode, ushort entityID,
        SerializedTransform serializedTransform, byte playerID, EntitySource source)
    {
        try
        {
            if (!NetworkInfo.IsHost || !Births.TryGetValue(entityID, out var birth)
                || !Same(birth.Entity) || birth.Creator != ownerID
                || PlatformRegistry.Find($"n:{entityID}:{birth.Key}") == null) return true;
            var data = new SpawnResponseData
            {
                OwnerID = ownerID, EntityID = entityID,
                SpawnData = new SerializedSpawnData
                {
                    Barcode = barcode, SerializedTransform = serializedTransform,
                    TrackerID = birth.Tracker, SpawnSource = source, SpawnEffect = false
                }
            };
            // Routed only to the joining player.
            MessageRelay.RelayNative(data, NativeMessageTag.SpawnResponse, new(playerID));
            return false;
        }
        catch { return true; }
    }

    /// <summary>
    /// Births is keyed by entity ID, so finding it by entity needs a linear scan.
    /// </summary>
    private static void Unregistered(NetworkEntity entity)
    {
        Birth found = null; ushort id = 0;
        foreach (var pair in Births)
            if (pair.Value.Entity == entity) { found = pair.Value; id = pair.Key; break; }
        if (found == null) return;
        Births.Remove(id);
        if (Retired.Count < 8192) Retired.Add(found.Key);
        if (found.Pool) PlatformRegistry.Despawn(found.Pool.gameObject);
    }

    /// <summary>
    /// Retires the poolee's entity by the same path as a Fusion unregistration.
    /// </summary>
    internal static void Retire(GameObject root)
    {
        if (!root) return;
        var pool = root.GetComponent<Poolee>();
        if (pool != null && PooleeExtender.Cache.TryGet(pool, out var entity)) Unregistered(entity);
    }

    /// <summary>
    /// Supplies the registry with an ID plus owner and liveness probes. A networked root needs a
    /// current birth and gets, for example, "n:42:3:17". Its owner is the entity owner's platform
    /// ID, Host when that reads 0, and 0 once the entity is gone. A root with no Poolee uses its
    /// scene identity and is owned by the host.
    /// </summary>
    internal static bool Bind(GameObject root, out string id, out Func<ulong> owner, out Func<bool> alive)
    {
        id = ""; owner = null; alive = null;
        var pool = root.GetComponent<Poolee>();
        if (pool)
        {
            if (!PooleeExtender.Cache.TryGet(pool, out var entity) || !Same(entity)
                || !Births.TryGetValue(entity.ID, out var birth) || birth.Entity != entity) return false;
            id = "n:" + entity.ID + ":" + birth.Key;
            owner = () => Same(entity)
                ? (FusionPlatformIdReader.Get(entity.OwnerID) is { } actor && actor != 0 ? actor : Host) : 0;
            // Also fails if the birth now points at a different poolee or the object is inactive.
            alive = () => Same(entity) && birth.Pool == pool && pool && pool.gameObject.activeInHierarchy;
            return true;
        }
        id = PlatformRegistry.SceneIdentity(root); owner = () => Host;
        alive = () => root && root.activeInHierarchy; return true;
    }

    /// <summary>
    /// Finds the physics head of the remote rig whose platform ID equals actor; returns false when
    /// none matches.
    /// </summary>
    internal static bool Head(ulong actor, out Vector3 head)
    {
        head = default;
        foreach (var id in PlayerIDManager.PlayerIDs)
            if (FusionPlatformIdReader.Get(id) == actor
                && FusionSyncCompat.TryGetRemoteRig(id.SmallID, out var rig)
                && rig && rig.physicsRig && rig.physicsRig.m_head) { head = rig.physicsRig.m_head.position; return true; }
        return false;
    }

    /// <summary>
    /// Budgets: 128 tracked senders, 384 messages per sender per second, 128 queued overall. A
    /// sender whose window began at 10.0 with count 384 is dropped at 10.5; at 11.0 the window
    /// becomes (11.0, 0).
    /// </summary>
    internal static void Enqueue(ulong sender, byte small, GalriBexPlatformData data)
    {
        var now = GalriBexClock.Unscaled;
        if (Rates.Count >= 128 && !Rates.ContainsKey(sender)) return;
        if (!Rates.TryGetValue(sender, out var state) || now - state.Started >= 1f) state = (now, 0);
        if (state.Count >= 384 || Inbox.Count >= 128)
            { PerformanceDiagnostics.Increment("platforms.net_budget"); return; }
        Rates[sender] = (state.Started, state.Count + 1);
        Inbox.Enqueue((sender, small, data));
    }

    internal static void Update()
    {
        Initialize();
        if (!_initialized) return;
        var connected = Connected; var host = connected ? Host : 0UL;
        // Any connection or host change wipes the registry and all state, births included.
        if (connected != _connected || host != _host) { PlatformRegistry.Clear(); Reset(true); _host = host; _connected = connected; }
        if (!connected || !FusionSyncModule.NetworkSendReady) return;
        var now = GalriBexClock.Unscaled;
        if (NetworkInfo.IsHost && _epoch.Length == 0) _epoch = Guid.NewGuid().ToString("N");
        if (!NetworkInfo.IsHost && now >= _helloAt)
        {
            _helloAt = now + 3f;
            Send(new PlatformMessage { Op = PlatformOp.Hello, Nonce = ClientEpoch.Issue() }, 0);
        }
        // At most 32 messages per frame; the rest wait for later frames.
        for (var n = 32; Inbox.Count > 0 && n-- > 0;)
        {
            var (sender, small, payload) = Inbox.Dequeue();
            if (!PlatformWire.TryDecode(payload.Payload, out var m))
                { PerformanceDiagnostics.Increment("platforms.net_rejected"); continue; }
            // Routes 0 and 1 are host-bound; 2 and 3 are relayed to clients.
            if (payload.Route < 2) ReceiveHost(sender, small, payload.Route, m);
            else ReceiveRelay(payload.Route, m);
        }
        if (NetworkInfo.IsHost && now >= _debugAt) { _debugAt = now + 3f; PlatformDebug.Snapshot(); }
    }

    /// <summary>
    /// The local player always counts as a member.
    /// </summary>
    private static bool Member(ulong actor)
        => actor == Local || (Members.TryGetValue(actor, out var m) && GalriBexClock.Unscaled - m.Seen < 10f);

    /// <summary>
    /// Collects keys first because entries cannot be removed while enumerating.
    /// </summary>
    private static void PruneMembers()
    {
        var stale = new List<ulong>();
        foreach (var pair in Members) if (!Member(pair.Key)) stale.Add(pair.Key);
        foreach (var key in stale) Members.Remove(key);
    }

    /// <summary>
    /// A route-0 Hello with a 32-character nonce adds or refreshes the sender and gets a route-3
    /// Welcome echoing the nonce. A new or lapsed member also triggers full snapshots. Other
    /// messages must come from a member, carry the current epoch, and pass that route's ledger.
    /// </summary>
    private static void ReceiveHost(ulong sender, byte small, byte route, PlatformMessage m)
    {
        if (!NetworkInfo.IsHost) return;
        if (route == 0 && m.Op == PlatformOp.Hello && m.Nonce.Length == 32)
        {
            if (Members.Count >= 64 && !Members.ContainsKey(sender)) PruneMembers();
            if (Members.Count >= 64 && !Members.ContainsKey(sender)) return;
            var welcome = !Member(sender);
            Members[sender] = (small, GalriBexClock.Unscaled);
            SendTo(new PlatformMessage { Op = PlatformOp.Welcome, Epoch = _epoch,
                Nonce = m.Nonce, Actor = Host }, 3, small);
            if (welcome) { PlatformRegistry.SnapshotAll(); PlatformDebug.Snapshot(); }
            return;
        }
        if (!Member(sender) || m.Epoch != _epoch
            || !(route == 0 ? Requests : States).Accept(_epoch, sender, m.Sequence)) return;
        // Replaces any claimed actor with the transport sender.
        m.Actor = sender;
        var p = PlatformRegistry.Find(m.Id);
        // The definition fingerprint must match so both ends describe the same platform.
        if (p == null || p.Fingerprint != m.Definition) return;
        if (route == 0)
        {
            // Requests are limited to seat claim/release, aim and fire. They are handled here when
            // the host is authority, otherwise forwarded on route 2 to a live authority; if the
            // authority is not a member they are dropped.
            if (m.Op != PlatformOp.SeatClaim && m.Op != PlatformOp.SeatRelease
                && m.Op != PlatformOp.Aim && m.Op != PlatformOp.Fire) return;
            if (p.Authority == Local) { p.ReceiveRequest(m); return; }
            if (Member(p.Authority) && Members.TryGetValue(p.Authority, out var owner))
                SendTo(m, 2, owner.Small);
        }
        else
        {
            // Only the authority may publish state. The host skips reapplying its own, then
            // broadcasts it to members.
            if (sender != p.Authority || !StateOp(m.Op)) return;
            if (sender != Local) p.ReceiveState(m);
            Broadcast(m);
        }
    }

    private static bool StateOp(PlatformOp op)
        => op == PlatformOp.Aim || op == PlatformOp.Fire || op == PlatformOp.Load
            || op == PlatformOp.Ammo || op == PlatformOp.Damage || op == PlatformOp.Snapshot
            || op == PlatformOp.Impact || op == PlatformOp.Flight;

    private static void ReceiveRelay(byte route, PlatformMessage m)
    {
        // Client side: a Welcome must match an issued nonce. A new epoch clears the registry and
        // ledgers before SceneChanged runs.
        if (m.Op == PlatformOp.Welcome && route == 3 && !NetworkInfo.IsHost
            && ClientEpoch.Accept(m.Nonce, m.Epoch))
        {
            if (_epoch != m.Epoch)
            {
                PlatformRegistry.Clear(); _epoch = m.Epoch;
                Requests.Reset(); States.Reset(); Relays.Reset();
                PlatformRegistry.SceneChanged();
            }
            return;
        }
        // Nothing is processed before an epoch is known. Sequences are checked per claimed actor.
        if (_epoch.Length == 0 || m.Epoch != _epoch
            || !Relays.Accept(_epoch, m.Actor, m.Sequence)) return;
        // Debug spawn and remove are honoured only from the host on route 3.
        if (m.Op == PlatformOp.DebugSpawn && route == 3 && m.Actor == Host)
        {
            PlatformDebug.Receive(m);
            return;
        }
        if (m.Op == PlatformOp.DebugRemove && route == 3 && m.Actor == Host)
        {
            PlatformDebug.Remove(m.Id);
            return;
        }
        var p = PlatformRegistry.Find(m.Id);
        if (p == null || p.Fingerprint != m.Definition) return;
        // Route 2 requests apply only on the authority, and route-3 state only on non-authorities.
        if (route == 2 && p.IsAuthority) p.ReceiveRequest(m);
        else if (route == 3 && StateOp(m.Op) && !p.IsAuthority) p.ReceiveState(m);
    }

    /// <summary>
    /// The host feeds its own request straight into ReceiveHost as Local with small ID 0.
    /// </summary>
    internal static void Request(PlatformMessage m)
    {
        Stamp(m);
        if (NetworkInfo.IsHost) ReceiveHost(Local, 0, 0, m); else Send(m, 0);
    }

    internal static void Publish(PlatformMessage m)
    {
        Stamp(m);
        if (NetworkInfo.IsHost) ReceiveHost(Local, 0, 1, m); else Send(m, 1);
    }

    /// <summary>
    /// Overwrites epoch, actor and sequence; before a Welcome the epoch is "" and the host rejects
    /// the message.
    /// </summary>
    private static void Stamp(PlatformMessage m)
    {
        m.Epoch = _epoch; m.Actor = Local; m.Sequence = ++_sequence;
    }

    private static void Send(PlatformMessage m, byte route)
        => MessageRelay.RelayModule<GalriBexPlatformHandler, GalriBexPlatformData>(new GalriBexPlatformData
         { Version = 1, Route = route, Payload = PlatformWire.Encode(m) }, CommonMessageRoutes.ReliableToServer);

    private static void SendTo(PlatformMessage m, byte route, byte small)
        => MessageRelay.RelayModule<GalriBexPlatformHandler, GalriBexPlatformData>(new GalriBexPlatformData
        { Version = 1, Route = route, Payload = PlatformWire.Encode(m) }, new MessageRoute(small));

    /// <summary>
    /// Sends only to members still seen within 10 seconds.
    /// </summary>
    private static void Broadcast(PlatformMessage m)
    { foreach (var member in Members) if (Member(member.Key)) SendTo(m, 3, member.Value.Small); }

    /// <summary>
    /// Host only; stamped like any message, so clients' relay ledger accepts it in order.
    /// </summary>
    internal static void Debug(PlatformMessage m)
    {
        if (!NetworkInfo.IsHost) return;
        Stamp(m); Broadcast(m);
    }

    /// <summary>
    /// The entity's owner, or Local when that reads 0, must be allowed by p. Even then, only the
    /// host or the entity's owner may consume.
    /// </summary>
    internal static bool CanConsume(GameObject root, PlatformInstance p)
    {
        var pool = root.GetComponent<Poolee>();
        if (pool && PooleeExtender.Cache.TryGet(pool, out var entity) && Same(entity)
            && p.Allowed(FusionPlatformIdReader.Get(entity.OwnerID) is { } actor && actor != 0 ? actor : Local))
            return NetworkInfo.IsHost || entity.IsOwner;
        return false;
    }

    /// <summary>
    /// Despawns through Fusion without an effect, and only while the entity is still current.
    /// </summary>
    internal static void Consume(GameObject root)
    {
        var pool = root.GetComponent<Poolee>();
        if (pool && PooleeExtender.Cache.TryGet(pool, out var entity) && Same(entity))
            NetworkAssetSpawner.Despawn(new NetworkAssetSpawner.DespawnRequestInfo
                { EntityID = entity.ID, DespawnEffect = false });
    }

    /// <summary>
    /// Births and Retired survive unless births is true.
    /// </summary>
    internal static void Reset(bool births)
    {
        _epoch = ""; ClientEpoch.Reset(); _helloAt = 0;
        Members.Clear(); Rates.Clear(); Inbox.Clear();
        Requests.Reset(); States.Reset(); Relays.Reset();
        if (births) { Births.Clear(); Retired.Clear(); }
    }

    /// <summary>
    /// Unhooks and unpatches, then clears both flags so a later Update can initialize again.
    /// </summary>
    internal static void Shutdown()
    {
        if (_initialized) NetworkEntityManager.IDManager.OnEntityUnregistered -= Unregistered;
        _harmony?.UnpatchSelf(); _harmony = null;
        _initialized = _failed = false; Reset(true);
    }
}
