/*
 * Defines a versioned string message for the platform module and the handler that screens it. The
 * handler accepts only small version-1 messages with a route from 0 to 3. It resolves a host
 * identity that depends on the route before queuing the message for PlatformFusion.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
namespace DalvoRo.Modules.Platforms;

/// <summary>One small versioned string message with a route selector.</summary>
public struct GalriBexPlatformData : INetSerializable
{
    public int Version; public byte Route; public string Payload;
    public int? GetSize() => null;
    /// <summary>
    /// Both sides must serialize the fields in this same order.
    /// </summary>
    public void Serialize(INetSerializer serializer) { serializer.SerializeValue(ref Version); serializer.SerializeValue(ref Route); serializer.SerializeValue(ref Payload); }
}

public sealed class GalriBexPlatformHandler : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        try
        {
            // Messages longer than 3072 bytes are dropped silently.
            if (!PlatformRegistry.Active || received.Bytes == null || received.Bytes.Length > 3 * 1024) return;
            GalriBexPlatformData item = received.ReadData<GalriBexPlatformData>(); if (item.Version != 1 || item.Route > 3) return; ulong host; byte local;
            // Routes 2 and 3 must come from the authoritative host. Routes 0 and 1 are handled
            // only when this peer is the host and the sender can be resolved.
            if (item.Route >= 2) { if (!FusionMessageIdentity.TryResolveAuthoritativeHost(received, out host, out local)) return; }
            else if (!NetworkInfo.IsHost || !FusionMessageIdentity.TryResolveAuthoritativeSender(received, out host, out local)) return;
            PlatformFusion.Enqueue(host, local, item);
        }
        catch { PerformanceDiagnostics.Increment("platforms.net_rejected", 1L); }
    }
}
