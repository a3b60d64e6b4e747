/*
 * Routes platform traffic through the Fusion layer when it is available and connected, or through
 * a local loopback otherwise. Offline, Local and Host are both 1, requests go straight to
 * ReceiveRequest, and Publish does nothing, so the local instance is both client and authority.
 * Epoch scopes shot event ids. Members that reference PlatformFusion are NoInlining, keeping those
 * references in their own methods behind the IsAvailable checks.
 */
using System; using Il2CppSLZ.Marrow.Pool; using DalvoRo.Modules.FusionSync; using UnityEngine;
namespace DalvoRo.Modules.Platforms;
internal static class PlatformNetwork {
    /// <summary>
    /// The "N" format gives 32 hex characters, the same length Ready requires of a connected epoch.
    /// </summary>
    static string _offlineEpoch=Guid.NewGuid().ToString("N");
    internal static bool Connected{[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]get=>FusionSyncCompat.IsAvailable&&PlatformFusion.Connected;}
    internal static ulong Local{[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]get=>Connected?PlatformFusion.Local:1UL;}
    internal static ulong Host{[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]get=>Connected?PlatformFusion.Host:1UL;}
    internal static string Epoch{[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]get=>Connected?PlatformFusion.Epoch:_offlineEpoch;}
    /// <summary>
    /// Always ready offline. When connected, sending must be ready and the epoch must be a full 32
    /// characters.
    /// </summary>
    internal static bool Ready=>!Connected||(FusionSyncModule.NetworkSendReady&&Epoch.Length==32);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void Update(){if(FusionSyncCompat.IsAvailable)PlatformFusion.Update();}
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool Bind(GameObject root,out string id,out Func<ulong> owner,out Func<bool> alive){if(Connected)return PlatformFusion.Bind(root,out id,out owner,out alive);id=root.GetComponent<Poolee>()?PlatformRegistry.LocalIdentity():PlatformRegistry.SceneIdentity(root);owner=()=>1UL;alive=()=>root&&root.activeInHierarchy;return true;}
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool Head(ulong actor,out Vector3 head){if(actor==Local)return PlatformRegistry.LocalHead(out head);head=default;return Connected&&PlatformFusion.Head(actor,out head);}
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void Request(PlatformInstance p,PlatformMessage m){if(!Ready)return;if(Connected)PlatformFusion.Request(m);else{m.Actor=Local;p.ReceiveRequest(m);}}
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void Publish(PlatformInstance p,PlatformMessage m){if(Connected&&Ready)PlatformFusion.Publish(m);}
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void LocalProp(GameObject root){if(FusionSyncCompat.IsAvailable)PlatformFusion.LocalProp(root);}
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void Retire(GameObject root){if(FusionSyncCompat.IsAvailable)PlatformFusion.Retire(root);}
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool CanConsume(GameObject root,PlatformInstance platform){return (!Connected||(Local==Host&&PlatformRegistry.IsDebugRound(root)))||PlatformFusion.CanConsume(root,platform);}
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void Consume(GameObject root) {
        if (PlatformRegistry.IsDebugRound(root)) PlatformRegistry.ConsumeDebugRound(root);
        else if (Connected) PlatformFusion.Consume(root);
        else { var pool = root.GetComponent<Poolee>(); if (pool) pool.Despawn(); else UnityEngine.Object.Destroy(root); }
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void Reset(){_offlineEpoch=Guid.NewGuid().ToString("N");if(FusionSyncCompat.IsAvailable)PlatformFusion.Reset(true);}
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void ResetRound(){_offlineEpoch=Guid.NewGuid().ToString("N");if(FusionSyncCompat.IsAvailable)PlatformFusion.Reset(false);}

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void Suspend(){ if(FusionSyncCompat.IsAvailable) PlatformFusion.Reset(false); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void Shutdown(){if (FusionSyncCompat.IsAvailable) PlatformFusion.Shutdown();}
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void Debug(PlatformMessage m){if(Connected&&Ready)PlatformFusion.Debug(m);}
}
