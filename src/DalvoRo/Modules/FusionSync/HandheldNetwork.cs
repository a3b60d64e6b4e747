/*
 * Static facade for handheld networking that forwards to HandheldFusion only when
 * FusionSyncCompat.IsAvailable reports that Fusion can be used. When it cannot, each guarded
 * member returns a neutral value instead: false, 0, null or no action. Callers can therefore use
 * this class whether or not the Fusion module is present.
 */
using System.Runtime.CompilerServices;
using LabFusion.Utilities;
using UnityEngine;

namespace DalvoRo.Modules.FusionSync
{
    internal static class HandheldNetwork
    {
        // Fusion types are referenced only behind the compatibility gate. The NoInlining
        // barrier keeps them out of callers when the Fusion module is missing.
        internal static bool Connected
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => FusionSyncCompat.IsAvailable && HandheldFusion.Connected;
        }
        internal static ulong Host
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => FusionSyncCompat.IsAvailable ? HandheldFusion.Host : 0UL;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool Initialize() => FusionSyncCompat.IsAvailable && HandheldFusion.Initialize();
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Send(string payload, bool authoritative)
        {
            // Sending also requires FusionSyncModule.NetworkSendReady; if either check fails, the
            // payload is dropped and nothing reports it.
            if (FusionSyncCompat.IsAvailable && FusionSyncModule.NetworkSendReady)
                HandheldFusion.Send(payload, authoritative);
        }
        /// <summary>
        /// Unlike the other members, Spawn forwards to HandheldFusion without consulting
        /// FusionSyncCompat.IsAvailable.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Spawn(string instance, Vector3 position, Quaternion rotation,
            System.Action<GameObject, int?, System.Func<bool>, System.Action> callback)
            => HandheldFusion.Spawn(instance, position, rotation, callback);
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static GameObject Find(int id, uint token, out System.Func<bool> alive, out System.Action despawn)
        {
            // Both out delegates are set to null first, so they are defined even when Fusion is
            // unavailable and no lookup takes place.
            alive = null; despawn = null;
            return FusionSyncCompat.IsAvailable ? HandheldFusion.Find(id, token, out alive, out despawn) : null;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static uint Token(int id) => FusionSyncCompat.IsAvailable ? HandheldFusion.Token(id) : 0U;
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CleanupManaged() { if (FusionSyncCompat.IsAvailable) HandheldFusion.CleanupManaged(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ResetPermits() { if (FusionSyncCompat.IsAvailable) HandheldFusion.ResetPermits(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Shutdown() { if (FusionSyncCompat.IsAvailable) HandheldFusion.Shutdown(); }
    }
}
