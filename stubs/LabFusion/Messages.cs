// Stands in for the multiplayer library's message layer: routes, received messages, native
// message handlers (one per tag, found by reflection in this assembly), module messages and
// their handlers, and MessageRelay, which hands the bytes to the loopback transport
// (LoopbackLobby.cs). A module message is the native tag Module whose bytes are the handler's
// 8-byte tag (big-endian, a stable hash of the handler's type name) and then its data.
using System.Buffers.Binary;
using System.Reflection;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;

namespace LabFusion.Network
{
    public enum NetworkChannel : byte { Reliable, Unreliable }

    public enum RelayType : byte { None, ToServer, ToClients, ToOtherClients, ToTarget, ToTargets }

    public enum NativeMessageTag : byte
    {
        ConnectionRequest, ConnectionResponse, PlayerJoined, Disconnect, PlayerSettings, PlayerMetadata, Module,
        SpawnRequest, SpawnResponse, DespawnRequest, DespawnResponse, EntityOwnership,
        PlayerRepTransform, PlayerRepDamage, PlayerRepGrab, PlayerRepRelease, PlayerRepTeleport, PlayerVoiceChat,
        InventorySlotInsert, InventorySlotDrop, NimbusGunNoClip,
    }

    public readonly struct MessageRoute
    {
        public RelayType Type { get; }
        public NetworkChannel Channel { get; }
        /// <summary>The receivers of a ToTarget or ToTargets route.</summary>
        public byte[] Targets { get; }

        public MessageRoute(RelayType type, NetworkChannel channel) { Type = type; Channel = channel; Targets = null; }
        public MessageRoute(byte target, NetworkChannel channel = NetworkChannel.Reliable) { Type = RelayType.ToTarget; Channel = channel; Targets = new[] { target }; }
        public MessageRoute(ArraySegment<byte> targets, NetworkChannel channel) { Type = RelayType.ToTargets; Channel = channel; Targets = targets.ToArray(); }
        internal MessageRoute(RelayType type, NetworkChannel channel, byte[] targets) { Type = type; Channel = channel; Targets = targets; }

        public override string ToString() => Type + "/" + Channel + (Targets == null ? "" : " [" + string.Join(",", Targets) + "]");
    }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToServer = new(RelayType.ToServer, NetworkChannel.Reliable);
        public static readonly MessageRoute ReliableToClients = new(RelayType.ToClients, NetworkChannel.Reliable);
        public static readonly MessageRoute ReliableToOtherClients = new(RelayType.ToOtherClients, NetworkChannel.Reliable);
        public static readonly MessageRoute UnreliableToClients = new(RelayType.ToClients, NetworkChannel.Unreliable);
        public static readonly MessageRoute UnreliableToOtherClients = new(RelayType.ToOtherClients, NetworkChannel.Unreliable);
    }

    /// <summary>A message as its handler sees it: who sent it, how it travelled, and its bytes.</summary>
    public struct ReceivedMessage
    {
        public NativeMessageTag Tag;
        /// <summary>The sender's small id; null before the sender has joined (a connection request).</summary>
        public byte? Sender;
        public ulong? PlatformID;
        public MessageRoute Route;
        public byte[] Bytes;
        /// <summary>True while the host handles a message that came to it (before any relay on).</summary>
        public bool IsServerHandled;
        /// <summary>Set once the host has relayed it on, so a handler that handles it again later does not relay it twice.</summary>
        internal bool Relayed;

        public T ReadData<T>() where T : INetSerializable, new() => NetReader.Read<T>(Bytes);
    }

    public enum ExpectedReceiver { Both, ServerOnly }

    public abstract class MessageHandler
    {
        protected virtual ExpectedReceiver ExpectedReceiver => ExpectedReceiver.Both;

        /// <summary>Throws when this peer is not the kind of peer the message is meant for.</summary>
        public virtual void CheckExpectedConditions(ReceivedMessage received)
        {
            if (ExpectedReceiver == ExpectedReceiver.ServerOnly && !NetworkInfo.IsHost)
                throw new InvalidOperationException(GetType().Name + " is handled by the server only");
        }

        public virtual void Handle(ReceivedMessage received)
        {
            CheckExpectedConditions(received);
            OnHandleMessage(received);
        }

        public abstract void OnHandleMessage(ReceivedMessage received);
    }

    public abstract class NativeMessageHandler : MessageHandler
    {
        public abstract NativeMessageTag Tag { get; }

        private static Dictionary<NativeMessageTag, NativeMessageHandler> _handlers;

        internal static NativeMessageHandler Get(NativeMessageTag tag)
        {
            _handlers ??= typeof(NativeMessageHandler).Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(NativeMessageHandler)) && !t.IsAbstract)
                .Select(t => (NativeMessageHandler)Activator.CreateInstance(t))
                .ToDictionary(h => h.Tag);
            return _handlers.TryGetValue(tag, out var handler) ? handler : null;
        }

        /// <summary>On the host, a message for other peers is relayed on first; the host handles it
        /// itself only when it is one of the receivers.</summary>
        public override void Handle(ReceivedMessage received)
        {
            if (received.IsServerHandled && !received.Relayed)
            {
                received.Relayed = true;
                if (!LoopbackLobby.RelayOn(this, received)) return;
            }
            CheckExpectedConditions(received);
            OnHandleMessage(received);
        }
    }

    public static class MessageRelay
    {
        public static void RelayNative<TData>(TData data, NativeMessageTag tag, MessageRoute route) where TData : INetSerializable
            => LoopbackLobby.Send(tag, route, NetWriter.Write(data));

        public static void RelayModule<THandler, TData>(TData data, MessageRoute route)
            where THandler : ModuleMessageHandler where TData : INetSerializable
        {
            long tag = ModuleMessageManager.GetHandlerTagByType(typeof(THandler))
                ?? throw new InvalidOperationException(typeof(THandler).Name + " is not registered");
            byte[] payload = NetWriter.Write(data);
            byte[] bytes = new byte[8 + payload.Length];
            BinaryPrimitives.WriteInt64BigEndian(bytes, tag);
            payload.CopyTo(bytes, 8);
            LoopbackLobby.Send(NativeMessageTag.Module, route, bytes);
        }
    }
}

namespace LabFusion.SDK.Messages
{
    using LabFusion.Network;
    using LabFusion.SDK.Modules;

    /// <summary>Carries module messages to the module handler registered under their tag.</summary>
    public sealed class ModuleMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.Module;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            if (received.Bytes == null || received.Bytes.Length < 8) return;
            long tag = BinaryPrimitives.ReadInt64BigEndian(received.Bytes);
            ModuleMessageHandler handler = ModuleMessageManager.GetHandler(tag);
            if (handler == null) return;
            received.Bytes = received.Bytes[8..];
            handler.Receive(received);
        }
    }
}

namespace LabFusion.SDK.Modules
{
    using LabFusion.Network;

    public sealed class ModuleLogger
    {
        private readonly string _name;
        internal ModuleLogger(string name) { _name = name; }
        public void Log(string message, ConsoleColor color = ConsoleColor.White) => Console.Out.WriteLine("[" + _name + "] " + message);
    }

    public abstract class Module
    {
        public abstract string Name { get; }
        public abstract string Author { get; }
        public abstract Version Version { get; }
        public virtual ConsoleColor Color => ConsoleColor.White;
        public ModuleLogger LoggerInstance { get; private set; }

        protected virtual void OnModuleRegistered() { }

        internal void Register()
        {
            LoggerInstance = new ModuleLogger(Name);
            OnModuleRegistered();
        }
    }

    public static class ModuleManager
    {
        private static readonly List<Module> _modules = new();
        public static IReadOnlyList<Module> Modules => _modules;

        public static void RegisterModule<T>() where T : Module, new()
        {
            var module = new T();
            _modules.Add(module);
            module.Register();
            Console.Out.WriteLine("[Fusion] Registered module " + module.Name + " " + module.Version + " by " + module.Author);
        }
    }

    public abstract class ModuleMessageHandler
    {
        public long? Tag { get; internal set; }
        protected abstract void OnHandleMessage(ReceivedMessage received);
        internal void Receive(ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        private static readonly Dictionary<long, ModuleMessageHandler> _byTag = new();
        private static readonly Dictionary<Type, ModuleMessageHandler> _byType = new();

        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new()
        {
            if (_byType.ContainsKey(typeof(T))) throw new InvalidOperationException(typeof(T).Name + " is already registered");
            var handler = new T { Tag = StableTag(typeof(T)) };
            _byType[typeof(T)] = handler;
            _byTag[handler.Tag.Value] = handler;
        }

        public static ModuleMessageHandler GetHandlerByType(Type type) => _byType.TryGetValue(type, out var h) ? h : null;
        public static long? GetHandlerTagByType(Type type) => GetHandlerByType(type)?.Tag;
        internal static ModuleMessageHandler GetHandler(long tag) => _byTag.TryGetValue(tag, out var h) ? h : null;

        /// <summary>FNV-1a of the full type name: the same on every peer whatever the registration order.</summary>
        private static long StableTag(Type type)
        {
            ulong hash = 14695981039346656037UL;
            foreach (char c in type.FullName ?? type.Name) { hash ^= c; hash *= 1099511628211UL; }
            return (long)hash;
        }
    }
}
