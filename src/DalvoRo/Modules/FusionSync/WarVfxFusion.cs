/*
 * Defines the war VFX message and its handler. The handler caps the message at 1024 bytes, takes
 * any authoritative sender on the host but only the host on clients, then reads the record and
 * bounds its fields before forwarding it to WarVfxFusion.Receive. Failures only raise a
 * diagnostics counter.
 */
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using GalriBex.Milsim;
using DalvoRo.Modules.Diagnostics;

namespace DalvoRo.Modules.FusionSync;

public struct GalriBexWarVfxData : INetSerializable
{
    /// <summary>
    /// Must be 1, or the handler drops the message.
    /// </summary>
    public int Version;
    /// <summary>
    /// Values above 2 are dropped by the handler.
    /// </summary>
    public byte Operation;
    public string Epoch;
    public string Nonce;
    public string Level;
    public string Payload;
    public int? GetSize() => null;
    /// <summary>
    /// Serialize writes the fields in a fixed order, so both peers must keep that order.
    /// </summary>
    public void Serialize(INetSerializer serializer)
    {
        serializer.SerializeValue(ref Version);
        serializer.SerializeValue(ref Operation);
        serializer.SerializeValue(ref Epoch);
        serializer.SerializeValue(ref Nonce);
        serializer.SerializeValue(ref Level);
        serializer.SerializeValue(ref Payload);
    }
}

public sealed class GalriBexWarVfxHandler : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        try
        {
            if (received.Bytes == null || received.Bytes.Length > 1024) return;
            bool resolved = NetworkInfo.IsHost
                ? FusionMessageIdentity.TryResolveAuthoritativeSender(received, out _, out _)
                : FusionMessageIdentity.TryResolveAuthoritativeHost(received, out _, out _);
            if (!resolved) return;
            GalriBexWarVfxData data = received.ReadData<GalriBexWarVfxData>();
            // Payload is capped at 64 characters, much smaller than the wall payload.
            if (data.Version != 1 || data.Operation > 2 || (data.Epoch?.Length ?? 0) > 32 ||
                (data.Nonce?.Length ?? 0) > 32 || (data.Level?.Length ?? 0) > 256 || (data.Payload?.Length ?? 0) > 64) return;
            // The sender is taken from the received message after its identity has been resolved.
            WarVfxFusion.Receive(PlayerIDManager.GetPlayerID(received.Sender!.Value), data);
        }
        catch
        {
            // WarFX remains best effort. Never count malformed/unlinked traffic as an exceptional event.
            PerformanceDiagnostics.Increment("war_vfx.net_rejected", 1L);
        }
    }
}
