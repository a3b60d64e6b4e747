// Stands in for the multiplayer library's networked spawning: a peer asks the host to spawn a
// spawnable (SpawnRequest), the host gives it an entity id and tells everyone (SpawnResponse),
// and every peer spawns it through the game's AssetSpawner, registers the entity with its
// extenders and, on the asking peer, calls the request's callback. Despawns go the same way.
// A player who joins later gets one catch-up SpawnResponse per spawned entity.
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Marrow.Serialization;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.RPC;
using UnityEngine;

namespace LabFusion.Data
{
    public sealed class SerializedTransform : INetSerializable
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public SerializedTransform() { }
        public SerializedTransform(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public int? GetSize() => 28;
        public void Serialize(INetSerializer s) { Wire.Vector(s, ref position); Wire.Rotation(s, ref rotation); }
    }
}

namespace LabFusion.Marrow.Serialization
{
    public sealed class SerializedSpawnData : INetSerializable
    {
        public string Barcode;
        public SerializedTransform SerializedTransform = new();
        public uint TrackerID;
        public EntitySource SpawnSource;
        public bool SpawnEffect;

        public int? GetSize() => null;
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Barcode);
            SerializedTransform ??= new SerializedTransform();
            SerializedTransform.Serialize(s);
            s.SerializeValue(ref TrackerID);
            byte source = (byte)SpawnSource; s.SerializeValue(ref source); SpawnSource = (EntitySource)source;
            s.SerializeValue(ref SpawnEffect);
        }
    }
}

namespace LabFusion.Network
{
    public sealed class SpawnResponseData : INetSerializable
    {
        public byte OwnerID;
        public ushort EntityID;
        public SerializedSpawnData SpawnData = new();

        public int? GetSize() => null;
        public void Serialize(INetSerializer s) { s.SerializeValue(ref OwnerID); s.SerializeValue(ref EntityID); SpawnData ??= new(); SpawnData.Serialize(s); }
    }

    public sealed class DespawnRequestData : INetSerializable
    {
        public NetworkEntityReference Entity;
        public bool DespawnEffect;
        public int? GetSize() => 3;
        public void Serialize(INetSerializer s) { s.SerializeValue(ref Entity.ID); s.SerializeValue(ref DespawnEffect); }
    }

    public sealed class DespawnResponseData : INetSerializable
    {
        public NetworkEntityReference Entity;
        public bool DespawnEffect;
        public int? GetSize() => 3;
        public void Serialize(INetSerializer s) { s.SerializeValue(ref Entity.ID); s.SerializeValue(ref DespawnEffect); }
    }

    /// <summary>Host: gives the requested spawn an entity id and tells every peer.</summary>
    public sealed class SpawnRequestMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.SpawnRequest;
        protected override ExpectedReceiver ExpectedReceiver => ExpectedReceiver.ServerOnly;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<SerializedSpawnData>();
            if (string.IsNullOrEmpty(data.Barcode) || !received.Sender.HasValue) return;
            var response = new SpawnResponseData { OwnerID = received.Sender.Value, EntityID = NetworkEntityManager.IDManager.Allocate(), SpawnData = data };
            LoopbackLobby.SendToAll(NativeMessageTag.SpawnResponse, NetWriter.Write(response));
        }
    }

    /// <summary>Every peer: spawns the object the host named and registers it as an entity.</summary>
    public sealed class SpawnResponseMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.SpawnResponse;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            var host = PlayerIDManager.GetHostID();
            if (!received.IsServerHandled && (host == null || received.Sender != host.SmallID)) return;
            var data = received.ReadData<SpawnResponseData>();
            if (NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(data.EntityID) != null) return;
            var spawnable = new Spawnable { crateRef = new SpawnableCrateReference(data.SpawnData.Barcode) };
            AssetSpawner.Register(spawnable);
            var transform = data.SpawnData.SerializedTransform ?? new SerializedTransform();
            // SpawnData.SpawnEffect travels with the message but is never read here, so no spawn
            // effect plays on any peer. The library's spawn response plays one when the flag is
            // set.
            AssetSpawner.Spawn(spawnable, transform.position, transform.rotation, null, null, false, null,
                (Il2CppSystem.Action<GameObject>)new Action<GameObject>(go => OnSpawnFinished(data, go ? go.GetComponent<Poolee>() : null)), null);
        }

        public static void OnSpawnFinished(SpawnResponseData data, Poolee poolee)
        {
            NetworkEntity entity = null;
            if (poolee)
            {
                entity = new NetworkEntity { Barcode = data.SpawnData.Barcode };
                NetworkEntityManager.AttachExtenders(entity, poolee);
                entity.SetOwner(PlayerIDManager.GetPlayerID(data.OwnerID));
                entity.Register(data.EntityID);
            }
            if (data.OwnerID == PlayerIDManager.LocalID?.SmallID && NetworkAssetSpawner.TakeCallback(data.SpawnData.TrackerID) is { } callback)
                callback(new NetworkAssetSpawner.SpawnCallbackInfo { Spawned = poolee ? poolee.gameObject : null, Entity = entity });
        }
    }

    /// <summary>Host: passes a despawn on to every peer.</summary>
    public sealed class DespawnRequestMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.DespawnRequest;
        protected override ExpectedReceiver ExpectedReceiver => ExpectedReceiver.ServerOnly;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<DespawnRequestData>();
            if (NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(data.Entity.ID) == null) return;
            LoopbackLobby.SendToAll(NativeMessageTag.DespawnResponse, NetWriter.Write(new DespawnResponseData { Entity = data.Entity, DespawnEffect = data.DespawnEffect }));
        }
    }

    public sealed class DespawnResponseMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.DespawnResponse;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            var host = PlayerIDManager.GetHostID();
            if (!received.IsServerHandled && (host == null || received.Sender != host.SmallID)) return;
            var entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(received.ReadData<DespawnResponseData>().Entity.ID);
            if (entity == null || entity.GetExtender<NetworkPlayer>() != null) return;
            var poolee = entity.GetExtender<PooleeExtender>()?.Component;
            // DespawnEffect is read with the entity id and then dropped, so the object goes back
            // to its pool with no effect. The library's despawn response plays a despawn effect
            // when the flag is set.
            entity.Unregister();
            if (poolee) poolee.Despawn();
        }
    }
}

namespace LabFusion.RPC
{
    public static class NetworkAssetSpawner
    {
        public struct SpawnRequestInfo
        {
            public Spawnable Spawnable;
            public Vector3 Position;
            public Quaternion Rotation;
            public bool SpawnEffect;
            public Action<SpawnCallbackInfo> SpawnCallback;
        }

        public struct SpawnCallbackInfo
        {
            public GameObject Spawned;
            public NetworkEntity Entity;
        }

        public struct DespawnRequestInfo
        {
            public ushort EntityID;
            public bool DespawnEffect;
        }

        private static uint _lastTrackedSpawnable;
        private static readonly Dictionary<uint, Action<SpawnCallbackInfo>> _callbacks = new();

        /// <summary>Asks the host to spawn; the callback runs here once the spawn comes back.</summary>
        public static void Spawn(SpawnRequestInfo info)
        {
            string barcode = info.Spawnable?.crateRef?.Barcode?.ID;
            if (string.IsNullOrEmpty(barcode)) throw new ArgumentException("The spawnable has no barcode");
            uint tracker = _lastTrackedSpawnable++;
            if (info.SpawnCallback != null) _callbacks[tracker] = info.SpawnCallback;
            var data = new SerializedSpawnData { Barcode = barcode, SerializedTransform = new SerializedTransform(info.Position, info.Rotation), TrackerID = tracker, SpawnSource = EntitySource.Player, SpawnEffect = info.SpawnEffect };
            MessageRelay.RelayNative(data, NativeMessageTag.SpawnRequest, CommonMessageRoutes.ReliableToServer);
        }

        public static void Despawn(DespawnRequestInfo info)
            => MessageRelay.RelayNative(new DespawnRequestData { Entity = new NetworkEntityReference(info.EntityID), DespawnEffect = info.DespawnEffect },
                NativeMessageTag.DespawnRequest, CommonMessageRoutes.ReliableToServer);

        internal static Action<SpawnCallbackInfo> TakeCallback(uint tracker) => _callbacks.Remove(tracker, out var callback) ? callback : null;

        internal static void Reset() => _callbacks.Clear();
    }
}

namespace LabFusion.Senders
{
    public static class SpawnSender
    {
        /// <summary>Host: tells one player about an entity spawned before they joined.</summary>
        public static void SendCatchupSpawn(byte ownerID, string barcode, ushort entityID, SerializedTransform serializedTransform, byte playerID, EntitySource source)
        {
            var data = new SpawnResponseData
            {
                OwnerID = ownerID, EntityID = entityID,
                SpawnData = new SerializedSpawnData { Barcode = barcode, SerializedTransform = serializedTransform, TrackerID = 0, SpawnSource = source, SpawnEffect = false }
            };
            MessageRelay.RelayNative(data, NativeMessageTag.SpawnResponse, new MessageRoute(playerID, NetworkChannel.Reliable));
        }

        internal static void SendCatchupSpawns(byte playerID)
        {
            foreach (var entity in NetworkEntityManager.IDManager.RegisteredEntities.IDEntityLookup.Values.ToList())
            {
                var poolee = entity.GetExtender<PooleeExtender>()?.Component;
                if (!poolee || entity.Barcode == null) continue;
                SendCatchupSpawn(entity.OwnerID?.SmallID ?? 0, entity.Barcode, entity.ID,
                    new SerializedTransform(poolee.transform.position, poolee.transform.rotation), playerID, EntitySource.Player);
            }
        }
    }
}

namespace LabFusion.Utilities
{
    public static class PooleeUtilities
    {
        /// <summary>Host: despawns every networked spawned object.</summary>
        public static void DespawnAll()
        {
            if (!NetworkInfo.IsHost) return;
            foreach (var entity in NetworkEntityManager.IDManager.RegisteredEntities.IDEntityLookup.Values.ToList())
                if (entity.GetExtender<PooleeExtender>() != null)
                    LabFusion.RPC.NetworkAssetSpawner.Despawn(new LabFusion.RPC.NetworkAssetSpawner.DespawnRequestInfo { EntityID = entity.ID });
        }
    }
}
