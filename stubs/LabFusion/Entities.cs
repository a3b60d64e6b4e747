// Stands in for the multiplayer library's networked entities: NetworkEntity with its
// extenders (the game components an entity carries, each with a component-to-entity cache),
// the id registry, ownership, and NetworkPlayer: one entity per joined player (id = small id + 1),
// the local one on the local rig, a remote one on a rig the game stand-in builds, moved by the
// position messages the owner sends (PlayerRepTransform, every 0.1 s from LoopbackLobby.Pump).
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Data;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.Voice;
using UnityEngine;

namespace LabFusion.Entities
{
    public enum EntitySource : byte { Unknown, Player, Scene }

    public interface IEntityExtender
    {
        NetworkEntity NetworkEntity { get; }
        void Detach();
    }

    public interface IMarrowEntityExtender
    {
        MarrowEntity MarrowEntity { get; }
    }

    public struct NetworkEntityReference
    {
        public ushort ID;
        public NetworkEntityReference(ushort id) { ID = id; }
    }

    public sealed class NetworkEntity
    {
        private readonly List<IEntityExtender> _extenders = new();

        public ushort ID { get; private set; }
        public bool IsRegistered { get; private set; }
        public bool IsDestroyed { get; private set; }
        public PlayerID OwnerID { get; private set; }
        public bool HasOwner => OwnerID != null;
        public bool IsOwner => OwnerID != null && OwnerID.IsMe;
        public bool IsOwnerLocked { get; set; }
        /// <summary>The spawnable this entity was spawned from (null for players).</summary>
        internal string Barcode { get; set; }

        public T GetExtender<T>() where T : class
        {
            foreach (var extender in _extenders) if (extender is T match) return match;
            return null;
        }

        public void ConnectExtender(IEntityExtender extender) { if (extender != null) _extenders.Add(extender); }

        public void Register(ushort id)
        {
            ID = id;
            IsRegistered = true;
            NetworkEntityManager.IDManager.RegisteredEntities.Add(this);
        }

        public void Unregister()
        {
            if (!IsRegistered) return;
            NetworkEntityManager.IDManager.RegisteredEntities.Remove(this);
            IsRegistered = false;
            IsDestroyed = true;
            foreach (var extender in _extenders) extender.Detach();
            NetworkEntityManager.IDManager.InvokeUnregistered(this);
        }

        public void SetOwner(PlayerID ownerId) { OwnerID = ownerId; }
    }

    public sealed class EntityIDList
    {
        public Dictionary<ushort, NetworkEntity> IDEntityLookup { get; } = new();
        public NetworkEntity GetEntity(ushort id) => IDEntityLookup.TryGetValue(id, out var entity) ? entity : null;
        internal void Add(NetworkEntity entity) => IDEntityLookup[entity.ID] = entity;
        internal void Remove(NetworkEntity entity) { if (GetEntity(entity.ID) == entity) IDEntityLookup.Remove(entity.ID); }
    }

    public sealed class EntityIDManager
    {
        private ushort _next = 1000;
        public EntityIDList RegisteredEntities { get; internal set; } = new();
        public event Action<NetworkEntity> OnEntityUnregistered;
        internal void InvokeUnregistered(NetworkEntity entity) => OnEntityUnregistered?.Invoke(entity);

        /// <summary>Host: the next free id for a spawned entity (players use 1-256).</summary>
        internal ushort Allocate()
        {
            while (RegisteredEntities.GetEntity(_next) != null) _next = (ushort)(_next == ushort.MaxValue ? 1000 : _next + 1);
            return _next++;
        }
    }

    public static class NetworkEntityManager
    {
        public static EntityIDManager IDManager { get; } = new();

        public static void TakeOwnership(NetworkEntity entity)
        {
            if (entity == null || !entity.IsRegistered || PlayerIDManager.LocalID == null) return;
            entity.SetOwner(PlayerIDManager.LocalID);
            MessageRelay.RelayNative(new EntityOwnershipData { EntityId = entity.ID, Owner = PlayerIDManager.LocalID.SmallID },
                NativeMessageTag.EntityOwnership, NetworkInfo.IsHost ? CommonMessageRoutes.ReliableToClients : CommonMessageRoutes.ReliableToServer);
        }

        /// <summary>Ends the session's entities and starts a new registry.</summary>
        internal static void Reset()
        {
            foreach (var entity in IDManager.RegisteredEntities.IDEntityLookup.Values.ToList()) entity.Unregister();
            IDManager.RegisteredEntities = new EntityIDList();
        }

        /// <summary>Connects the extenders for the game components under a spawned object.</summary>
        internal static void AttachExtenders(NetworkEntity entity, Poolee poolee)
        {
            GameObject root = poolee.gameObject;
            PooleeExtender.Attach(entity, poolee);
            MarrowEntityExtender.Attach(entity, root.GetComponentInChildren<MarrowEntity>(true));
            MagazineExtender.Attach(entity, root.GetComponentInChildren<Magazine>(true));
            WeaponSlotExtender.Attach(entity, root.GetComponentInChildren<WeaponSlot>(true));
            FlyingGunExtender.Attach(entity, root.GetComponentInChildren<FlyingGun>(true));
            GunExtender.Attach(entity, root.GetComponentsInChildren<Gun>(true));
            GripExtender.Attach(entity, root.GetComponentsInChildren<Grip>(true));
            InventorySlotReceiverExtender.Attach(entity, root.GetComponentsInChildren<InventorySlotReceiver>(true));
        }
    }

    public sealed class EntityOwnershipData : INetSerializable
    {
        public ushort EntityId; public byte Owner;
        public int? GetSize() => 3;
        public void Serialize(INetSerializer s) { s.SerializeValue(ref EntityId); s.SerializeValue(ref Owner); }
    }

    public sealed class EntityOwnershipMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.EntityOwnership;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<EntityOwnershipData>();
            if (received.IsServerHandled && received.Sender != data.Owner) return;
            var entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(data.EntityId);
            var owner = PlayerIDManager.GetPlayerID(data.Owner);
            if (entity == null || owner == null || owner.IsMe) return;
            entity.SetOwner(owner);
            if (received.IsServerHandled) MessageRelay.RelayNative(data, NativeMessageTag.EntityOwnership, CommonMessageRoutes.ReliableToClients);
        }
    }

    /// <summary>A player's body on the network: its rig, voice and entity.</summary>
    public sealed class NetworkPlayer : IEntityExtender
    {
        private RigRefs _rep;

        internal NetworkPlayer(PlayerID playerId, NetworkEntity entity) { PlayerID = playerId; NetworkEntity = entity; }

        public PlayerID PlayerID { get; }
        public NetworkEntity NetworkEntity { get; }
        public RigRefs RigRefs => PlayerID.IsMe ? RigData.Refs : _rep;
        public bool HasRig => RigRefs != null && RigRefs.IsValid && !IsLoading();
        public PhysicsRig Grabber => HasRig ? RigRefs.RigManager.physicsRig : null;
        public RigVoiceSource VoiceSource { get; private set; }

        /// <summary>Builds the rig a remote player's messages move (the game stand-in's player rig).</summary>
        internal void CreateRep()
        {
            var rig = GameHost.GameWorld.CreateRig("[RigManager (Networked)] " + PlayerID.SmallID, Vector3.zero);
            _rep = new RigRefs(rig);
            VoiceSource = new RigVoiceSource(VoiceSourceManager.CreateVoiceSource(rig.physicsRig.m_head.gameObject, PlayerID.SmallID));
        }

        /// <summary>The rep rig goes away (the player left).</summary>
        public void OnRigDestroyed()
        {
            if (_rep?.RigManager) UnityEngine.Object.Destroy(_rep.RigManager.gameObject);
            _rep = null;
            VoiceSource = null;
        }

        private bool IsLoading()
        {
            bool IsPlayerLoading() => PlayerID.Metadata.Loading.GetValue();
            return IsPlayerLoading();
        }

        public void Detach() { }
    }

    public static class NetworkPlayerManager
    {
        private static readonly Dictionary<byte, NetworkPlayer> _players = new();

        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player) => _players.TryGetValue(smallId, out player);

        internal static void CreatePlayer(PlayerID id)
        {
            var entity = new NetworkEntity();
            var player = new NetworkPlayer(id, entity);
            entity.ConnectExtender(player);
            entity.SetOwner(id);
            entity.IsOwnerLocked = true;
            if (!id.IsMe) player.CreateRep();
            var rig = player.RigRefs?.RigManager;
            if (rig)
            {
                MarrowEntityExtender.Attach(entity, rig.physicsRig ? rig.physicsRig.marrowEntity : null);
                InventorySlotReceiverExtender.Attach(entity, rig.GetComponentsInChildren<InventorySlotReceiver>(true));
            }
            entity.Register((ushort)(id.SmallID + 1));
            _players[id.SmallID] = player;
        }

        internal static void RemovePlayer(PlayerID id)
        {
            if (!_players.Remove(id.SmallID, out var player)) return;
            player.OnRigDestroyed();
            player.NetworkEntity.Unregister();
        }

        /// <summary>Tells the others where the local rig stands.</summary>
        internal static void SendLocalTransform()
        {
            var rig = RigData.Refs?.RigManager;
            if (!rig || PlayerIDManager.LocalID == null) return;
            var data = new PlayerRepTransformData { Position = rig.transform.position, Rotation = rig.transform.rotation };
            MessageRelay.RelayNative(data, NativeMessageTag.PlayerRepTransform, NetworkInfo.IsHost ? CommonMessageRoutes.UnreliableToClients : CommonMessageRoutes.UnreliableToOtherClients);
        }

        /// <summary>Per frame: the voice of each remote player by distance, and the local respawn watch.</summary>
        internal static void UpdateReps()
        {
            LocalHealth.Watch();
            var local = RigData.Refs?.RigManager;
            foreach (var player in _players.Values)
            {
                if (player.PlayerID.IsMe || player.VoiceSource == null || !player.HasRig) continue;
                float distanceSqr = local ? (player.RigRefs.RigManager.transform.position - local.transform.position).sqrMagnitude : 0f;
                player.VoiceSource.UpdateVoiceSource(distanceSqr, 30f * 30f);
            }
        }
    }

    public sealed class PlayerRepTransformData : INetSerializable
    {
        public Vector3 Position; public Quaternion Rotation;
        public int? GetSize() => 28;
        public void Serialize(INetSerializer s) { Wire.Vector(s, ref Position); Wire.Rotation(s, ref Rotation); }
    }

    public sealed class PlayerRepTransformMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.PlayerRepTransform;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            if (!received.Sender.HasValue || !NetworkPlayerManager.TryGetPlayer(received.Sender.Value, out var player) || player.PlayerID.IsMe) return;
            var rig = player.RigRefs?.RigManager;
            if (!rig) return;
            var data = received.ReadData<PlayerRepTransformData>();
            rig.transform.SetPositionAndRotation(data.Position, data.Rotation);
        }
    }
}

namespace LabFusion.Marrow.Extenders
{
    using LabFusion.Entities;

    /// <summary>Which networked entity a game component belongs to.</summary>
    public sealed class EntityComponentCache<TComponent> where TComponent : class
    {
        private readonly Dictionary<TComponent, NetworkEntity> _map = new(ReferenceEqualityComparer.Instance);
        public bool TryGet(TComponent component, out NetworkEntity entity)
        {
            entity = null;
            return (object)component != null && _map.TryGetValue(component, out entity);
        }
        internal void Add(TComponent component, NetworkEntity entity) => _map[component] = entity;
        internal void Remove(TComponent component) { if ((object)component != null) _map.Remove(component); }
    }

    public abstract class EntityComponentExtender<TExtender, TComponent> : IEntityExtender
        where TExtender : EntityComponentExtender<TExtender, TComponent>, new() where TComponent : class
    {
        public static readonly EntityComponentCache<TComponent> Cache = new();
        public NetworkEntity NetworkEntity { get; private set; }
        public TComponent Component { get; private set; }

        internal static void Attach(NetworkEntity entity, TComponent component)
        {
            if (component is UnityEngine.Object o ? !o : component == null) return;
            var extender = new TExtender { NetworkEntity = entity, Component = component };
            Cache.Add(component, entity);
            entity.ConnectExtender(extender);
        }

        public void Detach() => Cache.Remove(Component);
    }

    public abstract class EntityComponentArrayExtender<TExtender, TComponent> : IEntityExtender
        where TExtender : EntityComponentArrayExtender<TExtender, TComponent>, new() where TComponent : class
    {
        public static readonly EntityComponentCache<TComponent> Cache = new();
        public NetworkEntity NetworkEntity { get; private set; }
        public TComponent[] Components { get; private set; }

        internal static void Attach(NetworkEntity entity, IEnumerable<TComponent> components)
        {
            var array = components?.ToArray() ?? Array.Empty<TComponent>();
            if (array.Length == 0) return;
            var extender = new TExtender { NetworkEntity = entity, Components = array };
            foreach (var c in array) Cache.Add(c, entity);
            entity.ConnectExtender(extender);
        }

        public ushort? GetIndex(TComponent component)
        {
            int index = Array.IndexOf(Components, component);
            return index < 0 ? null : (ushort)index;
        }

        public TComponent GetComponent(ushort index) => Components[index];

        public void Detach() { foreach (var c in Components) Cache.Remove(c); }
    }

    public sealed class PooleeExtender : EntityComponentExtender<PooleeExtender, Poolee> { }
    public sealed class MagazineExtender : EntityComponentExtender<MagazineExtender, Magazine> { }
    public sealed class WeaponSlotExtender : EntityComponentExtender<WeaponSlotExtender, WeaponSlot> { }
    public sealed class FlyingGunExtender : EntityComponentExtender<FlyingGunExtender, FlyingGun> { }
    public sealed class MarrowEntityExtender : EntityComponentExtender<MarrowEntityExtender, MarrowEntity>, IMarrowEntityExtender
    {
        public MarrowEntity MarrowEntity => Component;
    }
    public sealed class GunExtender : EntityComponentArrayExtender<GunExtender, Gun> { }
    public sealed class GripExtender : EntityComponentArrayExtender<GripExtender, Grip> { }
    public sealed class InventorySlotReceiverExtender : EntityComponentArrayExtender<InventorySlotReceiverExtender, InventorySlotReceiver> { }
}

namespace LabFusion.MonoBehaviours
{
    /// <summary>Marks a local prop that is not matched up with other peers' copies.</summary>
    public sealed class AntiHasher : MonoBehaviour { }
}
