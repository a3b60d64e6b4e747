// Stands in for the multiplayer library's players: PlayerID and its shared metadata, the
// PlayerIDManager roster (filled by the loopback lobby as players join and leave), the local
// player's helpers (LocalPlayer, LocalHealth, LocalRagdoll, LocalAvatar, RigData), the player
// senders and their native messages (metadata, damage, teleport, voice).
// Host hooks: LocalPlayer.Username (default: DALVORO_USERNAME or "Player <id>");
// PlayerSender.SendPlayerDamage(target, attack, part) deals a hit to another player.
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using UnityEngine;

namespace LabFusion.SDK.Metadata
{
    using LabFusion.Player;

    /// <summary>Key/value pairs a player publishes to everyone; only the owner sets its own.</summary>
    public sealed class NetworkMetadata
    {
        private readonly Dictionary<string, string> _values = new();
        private readonly PlayerID _owner;
        internal NetworkMetadata(PlayerID owner) { _owner = owner; }

        public bool TryGetMetadata(string key, out string value) => _values.TryGetValue(key, out value);
        public bool TrySetMetadata(string key, string value) => Publish(key, value, false);
        public bool TryRemoveMetadata(string key) => Publish(key, null, true);

        private bool Publish(string key, string value, bool remove)
        {
            if (key == null || (!_owner.IsMe && NetworkInfo.HasServer)) return false;
            Apply(key, remove ? null : value ?? "");
            if (NetworkInfo.HasServer)
                MessageRelay.RelayNative(new PlayerMetadataData { SmallId = _owner.SmallID, Key = key, Value = value, Remove = remove },
                    NativeMessageTag.PlayerMetadata, NetworkInfo.IsHost ? CommonMessageRoutes.ReliableToClients : CommonMessageRoutes.ReliableToServer);
            return true;
        }

        internal void Apply(string key, string value) { if (value == null) _values.Remove(key); else _values[key] = value; }
        internal Dictionary<string, string> Snapshot() => new(_values);
    }

    public sealed class MetadataBool
    {
        private readonly NetworkMetadata _metadata;
        private readonly string _key;
        internal MetadataBool(NetworkMetadata metadata, string key) { _metadata = metadata; _key = key; }
        public bool GetValue() => _metadata.TryGetMetadata(_key, out string v) && v == "True";
    }
}

namespace LabFusion.Player
{
    using LabFusion.SDK.Metadata;

    public sealed class PlayerMetadata
    {
        private readonly PlayerID _owner;
        internal PlayerMetadata(PlayerID owner)
        {
            _owner = owner;
            Metadata = new NetworkMetadata(owner);
            Loading = new MetadataBool(Metadata, "Loading");
        }
        public bool IsValid => _owner.IsValid;
        public NetworkMetadata Metadata { get; }
        public MetadataBool Loading { get; }
    }

    public sealed class PlayerID
    {
        public PlayerID(byte smallId, ulong platformId, bool isHost, string username)
        {
            SmallID = smallId;
            PlatformID = platformId;
            IsHost = isHost;
            Metadata = new PlayerMetadata(this);
            if (username != null) Metadata.Metadata.Apply(MetadataHelper.UsernameKey, username);
        }

        public byte SmallID { get; }
        public ulong PlatformID { get; }
        public bool IsHost { get; }
        public bool IsMe => ReferenceEquals(this, PlayerIDManager.LocalID);
        public bool IsValid { get; internal set; } = true;
        public PlayerMetadata Metadata { get; }

        public static bool IsNullOrInvalid(PlayerID id) => id == null || !id.IsValid;
        public override string ToString() => "PlayerID " + SmallID + " (" + PlatformID + ")";
    }

    public static class PlayerIDManager
    {
        private static readonly SortedDictionary<byte, PlayerID> _players = new();

        public static PlayerID LocalID { get; private set; }
        public static int PlayerCount => _players.Count;
        public static IReadOnlyCollection<PlayerID> PlayerIDs => _players.Values.ToList();

        public static bool HasPlayerID(byte smallId) => _players.ContainsKey(smallId);
        public static PlayerID GetPlayerID(byte smallId) => _players.TryGetValue(smallId, out var id) ? id : null;
        public static PlayerID GetHostID() => _players.Values.FirstOrDefault(p => p.IsHost);

        public static void InsertPlayerID(PlayerID playerId)
        {
            if (playerId == null) return;
            if (_players.TryGetValue(playerId.SmallID, out var old) && !ReferenceEquals(old, playerId)) RemovePlayerID(old);
            _players[playerId.SmallID] = playerId;
            NetworkPlayerManager.CreatePlayer(playerId);
        }

        public static void RemovePlayerID(PlayerID playerId)
        {
            if (playerId == null || !_players.TryGetValue(playerId.SmallID, out var held) || !ReferenceEquals(held, playerId)) return;
            _players.Remove(playerId.SmallID);
            NetworkPlayerManager.RemovePlayer(playerId);
            playerId.IsValid = false;
        }

        internal static void SetLocal(PlayerID playerId) => LocalID = playerId;

        internal static void Clear()
        {
            foreach (var id in _players.Values.ToList()) RemovePlayerID(id);
            LocalID = null;
        }
    }

    public static class MetadataHelper
    {
        internal const string UsernameKey = "Username";
        internal const string NicknameKey = "Nickname";

        public static bool TryGetDisplayName(PlayerID id, out string name)
        {
            name = null;
            var metadata = id?.Metadata?.Metadata;
            if (metadata == null) return false;
            if (metadata.TryGetMetadata(NicknameKey, out name) && !string.IsNullOrWhiteSpace(name)) return true;
            return metadata.TryGetMetadata(UsernameKey, out name) && !string.IsNullOrWhiteSpace(name);
        }
    }

    public static class LocalPlayer
    {
        private static string _username;
        public static string Username
        {
            get => _username ??= Environment.GetEnvironmentVariable("DALVORO_USERNAME") is { Length: > 0 } name ? name : "Player " + Steamworks.SteamSignIn.Id;
            set => _username = value;
        }

        /// <summary>Lets go of whatever the local rig's hands hold.</summary>
        public static void ReleaseGrips()
        {
            var rig = RigData.Refs?.RigManager;
            if (!rig || !rig.physicsRig) return;
            if (rig.physicsRig.leftHand) rig.physicsRig.leftHand.DetachObject();
            if (rig.physicsRig.rightHand) rig.physicsRig.rightHand.DetachObject();
        }
    }

    public static class LocalHealth
    {
        public static event Action<Attack, PlayerDamageReceiver.BodyPart, PlayerID> OnAttackedByPlayer;
        public static event Action OnRespawn;

        /// <summary>Whether players can die in this lobby; null leaves it to the lobby's setting.</summary>
        public static bool? MortalityOverride { get; set; }

        private static Player_Health _watched;
        private static int _respawns;
        private static bool _dead;

        public static void SetFullHealth() => RigData.Refs?.Health?.SetFullHealth();

        /// <summary>
        /// A hit another player dealt to the local player: goes to the local health for the body
        /// part it struck (not through the body part's receiver, which takes the game's own hits),
        /// then to the listeners, who learn the attacker.
        /// </summary>
        internal static void ReceiveAttack(Attack attack, PlayerDamageReceiver.BodyPart part, PlayerID attacker)
        {
            RigData.Refs?.Health?.OnReceivedDamage(attack, part);
            OnAttackedByPlayer?.Invoke(attack, part, attacker);
        }

        /// <summary>Raises OnRespawn when the local player's health comes back from a death.</summary>
        internal static void Watch()
        {
            var health = RigData.Refs?.Health;
            if (!health) { _watched = null; return; }
            if (!ReferenceEquals(health, _watched)) { _watched = health; _respawns = health.respawnCount; _dead = health.isDead; return; }
            bool respawned = health.respawnCount != _respawns || (_dead && !health.isDead);
            _respawns = health.respawnCount; _dead = health.isDead;
            if (respawned) OnRespawn?.Invoke();
        }
    }

    public static class LocalRagdoll
    {
        public static void ToggleRagdoll(bool ragdolled)
        {
            var physics = RigData.Refs?.RigManager?.physicsRig;
            if (!physics) return;
            if (ragdolled) physics.RagdollRig(); else physics.UnRagdollRig();
        }
    }

    public static class LocalAvatar
    {
        public static string AvatarBarcode { get; private set; }

        /// <summary>Records the avatar chosen (avatars are not loaded here) and tells the others.</summary>
        public static void SwapAvatarCrate(string barcode)
        {
            AvatarBarcode = barcode;
            PlayerIDManager.LocalID?.Metadata.Metadata.TrySetMetadata("AvatarBarcode", barcode ?? "");
            Console.Out.WriteLine("[Fusion] Local avatar swapped to " + barcode);
        }
    }
}

namespace LabFusion.Senders
{
    using LabFusion.Player;

    public static class PlayerSender
    {
        /// <summary>Host only: moves another player's rig.</summary>
        public static void SendPlayerTeleport(byte target, Vector3 position)
        {
            if (!NetworkInfo.IsHost) throw new InvalidOperationException("Only the host can teleport players");
            MessageRelay.RelayNative(new PlayerRepTeleportData { Position = position }, NativeMessageTag.PlayerRepTeleport, new MessageRoute(target, NetworkChannel.Reliable));
        }

        public static void SendPlayerVoiceChat(byte[] voiceData)
        {
            if (voiceData == null || voiceData.Length == 0) return;
            MessageRelay.RelayNative(new PlayerVoiceChatData { Bytes = voiceData }, NativeMessageTag.PlayerVoiceChat, CommonMessageRoutes.UnreliableToOtherClients);
        }

        /// <summary>Deals a hit to another player (what a shot on their body does).</summary>
        public static void SendPlayerDamage(byte target, Attack attack, PlayerDamageReceiver.BodyPart part)
        {
            var data = new PlayerRepDamageData { Damage = attack.damage, AttackType = (int)attack.attackType, Origin = attack.origin, Direction = attack.direction, Part = (int)part };
            MessageRelay.RelayNative(data, NativeMessageTag.PlayerRepDamage, new MessageRoute(target, NetworkChannel.Reliable));
        }
    }
}

namespace LabFusion.Network
{
    using LabFusion.Player;

    internal static class Wire
    {
        internal static void Vector(INetSerializer s, ref Vector3 v) { s.SerializeValue(ref v.x); s.SerializeValue(ref v.y); s.SerializeValue(ref v.z); }
        internal static void Rotation(INetSerializer s, ref Quaternion q) { s.SerializeValue(ref q.x); s.SerializeValue(ref q.y); s.SerializeValue(ref q.z); s.SerializeValue(ref q.w); }
    }

    public sealed class PlayerMetadataData : INetSerializable
    {
        public byte SmallId; public string Key; public string Value; public bool Remove;
        public int? GetSize() => null;
        public void Serialize(INetSerializer s) { s.SerializeValue(ref SmallId); s.SerializeValue(ref Key); s.SerializeValue(ref Value); s.SerializeValue(ref Remove); }
    }

    /// <summary>A player's metadata change; the host applies a client's own change and passes it on.</summary>
    public sealed class PlayerMetadataMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.PlayerMetadata;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<PlayerMetadataData>();
            if (received.IsServerHandled)
            {
                if (received.Sender != data.SmallId || received.Sender == PlayerIDManager.LocalID?.SmallID) return;
                PlayerIDManager.GetPlayerID(data.SmallId)?.Metadata.Metadata.Apply(data.Key, data.Remove ? null : data.Value ?? "");
                MessageRelay.RelayNative(data, NativeMessageTag.PlayerMetadata, CommonMessageRoutes.ReliableToClients);
                return;
            }
            if (data.SmallId == PlayerIDManager.LocalID?.SmallID) return;
            PlayerIDManager.GetPlayerID(data.SmallId)?.Metadata.Metadata.Apply(data.Key, data.Remove ? null : data.Value ?? "");
        }
    }

    public sealed class PlayerRepDamageData : INetSerializable
    {
        public float Damage; public int AttackType; public Vector3 Origin; public Vector3 Direction; public int Part;
        public int? GetSize() => 36;
        public void Serialize(INetSerializer s) { s.SerializeValue(ref Damage); s.SerializeValue(ref AttackType); Wire.Vector(s, ref Origin); Wire.Vector(s, ref Direction); s.SerializeValue(ref Part); }
    }

    /// <summary>The local player was hit by the sender.</summary>
    public sealed class PlayerRepDamageMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.PlayerRepDamage;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<PlayerRepDamageData>();
            var attacker = received.Sender.HasValue ? PlayerIDManager.GetPlayerID(received.Sender.Value) : null;
            if (PlayerID.IsNullOrInvalid(attacker) || attacker.IsMe) return;
            var attack = new Attack { damage = data.Damage, attackType = (AttackType)data.AttackType, origin = data.Origin, direction = data.Direction };
            LocalHealth.ReceiveAttack(attack, (PlayerDamageReceiver.BodyPart)data.Part, attacker);
        }
    }

    public sealed class PlayerRepTeleportData : INetSerializable
    {
        public Vector3 Position;
        public int? GetSize() => 12;
        public void Serialize(INetSerializer s) => Wire.Vector(s, ref Position);
    }

    public sealed class PlayerRepTeleportMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.PlayerRepTeleport;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            var host = PlayerIDManager.GetHostID();
            if (host == null || received.Sender != host.SmallID) return;
            var rig = RigData.Refs?.RigManager;
            if (rig) LabFusion.Extensions.RigManagerExtensions.TeleportToPosition(rig, received.ReadData<PlayerRepTeleportData>().Position, true);
        }
    }

    public sealed class PlayerVoiceChatData : INetSerializable
    {
        public byte[] Bytes;
        public int? GetSize() => null;
        public void Serialize(INetSerializer s) => s.SerializeValue(ref Bytes);
    }

    /// <summary>Voice from another player: decoded into their rig's voice source.</summary>
    public sealed class PlayerVoiceChatMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.PlayerVoiceChat;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            if (!received.Sender.HasValue || received.Sender == PlayerIDManager.LocalID?.SmallID || LabFusion.Voice.VoiceInfo.IsDeafened) return;
            if (!NetworkPlayerManager.TryGetPlayer(received.Sender.Value, out var player) || player.VoiceSource?.VoiceSource == null) return;
            var source = player.VoiceSource.VoiceSource;
            foreach (short sample in LabFusion.Voice.VoiceConverter.Decode(received.ReadData<PlayerVoiceChatData>().Bytes))
                source.StreamFilter.Enqueue(sample / 32768f);
            source.ReceivingInput = true;
        }
    }
}

namespace LabFusion.Data
{
    public sealed class RigRefs
    {
        internal RigRefs(RigManager rigManager) { RigManager = rigManager; }
        public RigManager RigManager { get; }
        public Player_Health Health => RigManager ? RigManager.health : null;
        public bool IsValid => RigManager;
    }

    /// <summary>The local player's rig.</summary>
    public static class RigData
    {
        private static RigRefs _refs;
        public static bool HasPlayer => GameHost.GameWorld.LocalRig;
        public static RigRefs Refs
        {
            get
            {
                var rig = GameHost.GameWorld.LocalRig;
                if (!rig) return null;
                if (!ReferenceEquals(_refs?.RigManager, rig)) _refs = new RigRefs(rig);
                return _refs;
            }
        }
    }
}

namespace LabFusion.Representation
{
    using LabFusion.Data;

    public static class PlayerRepUtilities
    {
        public static bool TryGetReferences(byte smallId, out RigRefs refs)
        {
            refs = null;
            if (!NetworkPlayerManager.TryGetPlayer(smallId, out var player) || !player.HasRig) return false;
            refs = player.RigRefs;
            return true;
        }
    }
}

namespace LabFusion.Extensions
{
    public static class RigManagerExtensions
    {
        public static void TeleportToPosition(this RigManager rigManager, Vector3 position, bool zeroVelocity = true)
        {
            rigManager.transform.position = position;
            if (zeroVelocity && rigManager.physicsRig) rigManager.physicsRig.wholeBodyVelocity = Vector3.zero;
        }
    }
}
