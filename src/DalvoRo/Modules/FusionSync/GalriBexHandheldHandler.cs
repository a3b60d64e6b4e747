using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Milsim;

namespace DalvoRo.Modules.FusionSync
{
    public struct GalriBexHandheldData : INetSerializable
    {
        public int Protocol;
        public bool Authoritative;
        public string Payload;

        /// <summary>
        /// Returns null, so no fixed message size is declared.
        /// </summary>
        public int? GetSize() => default;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Protocol);
            serializer.SerializeValue(ref Authoritative);
            serializer.SerializeValue(ref Payload);
        }
    }

    public sealed class GalriBexHandheldHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            try
            {
                // The raw message is capped at 8192 bytes before deserialising. After reading,
                // only protocol 30 with a non-null payload of at most 6000 characters is kept.
                if (received.Bytes == null || received.Bytes.Length > 8192) return;
                var data = received.ReadData<GalriBexHandheldData>();
                if (data.Protocol != 30 || data.Payload == null
                    || data.Payload.Length > 6000) return;
                ulong platformId;
                byte smallId;
                if (data.Authoritative)
                {
                    // Reliable SERVER_ONLY/SYNC receipt is itself the host proof. Do not
                    // consult the mutable host flag, which can legitimately be stale while
                    // a late retained delivery is dispatched. The named-label snapshot
                    // contains no proximity-sensitive objective data, so reliable arrival
                    // remains sufficient while nearby SERVER_CALLER grants stay host-only.
                    if (!FusionMessageIdentity.TryResolveAuthoritativeHost(received, out platformId, out smallId)) return;
                }
                else if (!NetworkInfo.IsHost
                    || !FusionMessageIdentity.TryResolveAuthoritativeSender(received, out platformId, out smallId))
                {
                    return;
                }
                PerformanceDiagnostics.Increment("handheld.received_bytes", received.Bytes.Length);
                MilsimHandheldFlags.Enqueue(platformId, data.Authoritative, data.Payload);
            }
            catch { MilsimHandheldFlags.CountRejected(); }
        }
    }
}
