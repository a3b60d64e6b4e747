// Stands in for the multiplayer library's native messages about held and stored items: a
// remote player's hand grabbing or releasing, a weapon put into or taken out of a body slot,
// and the flying gun's no-clip switch. Each handler applies the change to the entities named;
// the game's own calls (Hand.AttachObject, the slot's insert and drop) do the rest.
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;

namespace LabFusion.Grabbables
{
    public enum GrabGroup : byte { UNKNOWN, PRIMARY }
}

namespace LabFusion.Marrow
{
    /// <summary>Finds the entities and rep hands a message names.</summary>
    internal static class EntityLookup
    {
        internal static NetworkEntity Get(ushort id) => NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(id);

        internal static Hand RepHand(ReceivedMessage received, Handedness handedness)
        {
            if (!received.Sender.HasValue || !NetworkPlayerManager.TryGetPlayer(received.Sender.Value, out var player) || player.PlayerID.IsMe || !player.HasRig) return null;
            var physics = player.RigRefs.RigManager.physicsRig;
            return !physics ? null : handedness == Handedness.LEFT ? physics.leftHand : physics.rightHand;
        }
    }
}

namespace LabFusion.Network
{
    using LabFusion.Grabbables;
    using LabFusion.Marrow;

    /// <summary>What a hand holds: nothing here, or a grip of an entity (SerializedEntityGrab).</summary>
    public class SerializedGrab
    {
        public bool IsGrabbed;
        internal virtual byte Kind => 0;
        internal virtual void Serialize(INetSerializer s) => s.SerializeValue(ref IsGrabbed);
    }

    public sealed class SerializedEntityGrab : SerializedGrab
    {
        public ushort id;
        public ushort index;
        internal override byte Kind => 1;
        internal override void Serialize(INetSerializer s) { base.Serialize(s); s.SerializeValue(ref id); s.SerializeValue(ref index); }
    }

    public sealed class PlayerRepGrabData : INetSerializable
    {
        public Handedness Handedness;
        public GrabGroup Group;
        public SerializedGrab SerializedGrab;

        public int? GetSize() => null;
        public void Serialize(INetSerializer s)
        {
            byte hand = (byte)Handedness, group = (byte)Group, kind = SerializedGrab?.Kind ?? 0;
            s.SerializeValue(ref hand); s.SerializeValue(ref group); s.SerializeValue(ref kind);
            Handedness = (Handedness)hand; Group = (GrabGroup)group;
            if (s.IsReader) SerializedGrab = kind == 1 ? new SerializedEntityGrab() : new SerializedGrab();
            (SerializedGrab ??= new SerializedGrab()).Serialize(s);
        }
    }

    public sealed class PlayerRepGrabMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.PlayerRepGrab;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<PlayerRepGrabData>();
            var hand = EntityLookup.RepHand(received, data.Handedness);
            if (!hand) return;
            if (!data.SerializedGrab.IsGrabbed) { hand.DetachObject(); return; }
            if (data.SerializedGrab is SerializedEntityGrab grab && EntityLookup.Get(grab.id)?.GetExtender<GripExtender>() is { } grips && grab.index < grips.Components.Length)
                hand.AttachObject(grips.Components[grab.index].gameObject);
        }
    }

    public sealed class PlayerRepReleaseData : INetSerializable
    {
        public Handedness Handedness;
        public int? GetSize() => 1;
        public void Serialize(INetSerializer s) { byte hand = (byte)Handedness; s.SerializeValue(ref hand); Handedness = (Handedness)hand; }
    }

    public sealed class PlayerRepReleaseMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.PlayerRepRelease;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            var hand = EntityLookup.RepHand(received, received.ReadData<PlayerRepReleaseData>().Handedness);
            if (hand) hand.DetachObject();
        }
    }
}

namespace LabFusion.Marrow.Messages
{
    using LabFusion.Marrow;

    public sealed class InventorySlotInsertData : INetSerializable
    {
        public ushort SlotEntityID;
        public byte SlotIndex;
        public ushort WeaponID;
        public int? GetSize() => 5;
        public void Serialize(INetSerializer s) { s.SerializeValue(ref SlotEntityID); s.SerializeValue(ref SlotIndex); s.SerializeValue(ref WeaponID); }
    }

    /// <summary>A weapon goes into a slot on another entity (a body or a holster).</summary>
    public sealed class InventorySlotInsertMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.InventorySlotInsert;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<InventorySlotInsertData>();
            var slots = EntityLookup.Get(data.SlotEntityID)?.GetExtender<InventorySlotReceiverExtender>();
            var weapon = EntityLookup.Get(data.WeaponID)?.GetExtender<WeaponSlotExtender>()?.Component;
            if (slots == null || !weapon || data.SlotIndex >= slots.Components.Length) return;
            var slot = slots.Components[data.SlotIndex];
            var host = weapon.interactableHost ? weapon.interactableHost : weapon.GetComponentInParent<InteractableHost>();
            if (slot && host) slot.InsertInSlot(host);
        }
    }

    public sealed class InventorySlotDropData : INetSerializable
    {
        public ushort SlotEntityID;
        public byte SlotIndex;
        public int? GetSize() => 3;
        public void Serialize(INetSerializer s) { s.SerializeValue(ref SlotEntityID); s.SerializeValue(ref SlotIndex); }
    }

    public sealed class InventorySlotDropMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.InventorySlotDrop;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<InventorySlotDropData>();
            var slots = EntityLookup.Get(data.SlotEntityID)?.GetExtender<InventorySlotReceiverExtender>();
            if (slots != null && data.SlotIndex < slots.Components.Length && slots.Components[data.SlotIndex]) slots.Components[data.SlotIndex].DropWeapon();
        }
    }

    public sealed class NimbusGunNoClipData : INetSerializable
    {
        public ushort NimbusGunID;
        public bool NoClip;
        public int? GetSize() => 3;
        public void Serialize(INetSerializer s) { s.SerializeValue(ref NimbusGunID); s.SerializeValue(ref NoClip); }
    }

    public sealed class NimbusGunNoClipMessage : NativeMessageHandler
    {
        public override NativeMessageTag Tag => NativeMessageTag.NimbusGunNoClip;

        public override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<NimbusGunNoClipData>();
            var gun = EntityLookup.Get(data.NimbusGunID)?.GetExtender<FlyingGunExtender>()?.Component;
            if (!gun) return;
            if (data.NoClip) gun.EnableNoClip();
            else gun.DisableNoClip(gun.triggerGrip ? gun.triggerGrip.GetHand() : null);
        }
    }
}
