/*
 * Tracks which owners are hiding each renderer, so several owners can suppress the same object and
 * the earlier value comes back only when the last one lets go. RendererSuppressionLedger keys
 * entries by an integer id. It remembers the flag value read at first acquisition and writes true
 * while an owner is registered. Release by the last owner, Retire, or reuse of an id for a
 * different object writes the remembered value back. OwnedRendererVisibility binds the ledger to
 * Renderer.forceRenderingOff and Unity instance ids.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DalvoRo.Modules.Milsim;

/// <summary>
/// The four delegates supply liveness, identity, read and write, so the bookkeeping itself never
/// touches engine types.
/// </summary>
internal sealed class RendererSuppressionLedger<T> where T:class {
    private sealed class Entry {
        internal T Target;
        internal bool Original;
        /// <summary>
        /// Owners are compared by reference, so two distinct owner objects that are Equals still
        /// count as separate holders.
        /// </summary>
        internal readonly HashSet<object> Owners=new(
            System.Collections.Generic.ReferenceEqualityComparer.Instance);
    }
    private readonly Func<T,bool> _alive;
    private readonly Func<T,bool> _read;
    private readonly Func<T,T,bool> _same;
    private readonly Action<T,bool> _write;
    private readonly Dictionary<int,Entry> _entries=new();

    internal RendererSuppressionLedger(Func<T,bool> alive,Func<T,T,bool> same,
                                       Func<T,bool> read,Action<T,bool> write) {
        _alive=alive; _same=same; _read=read; _write=write;
    }
    internal int Count => _entries.Count;

    internal void Acquire(int id,T target,object owner) {
        // A null owner or a dead target is ignored without error.
        if(owner==null||!_alive(target)) return;
        if(_entries.TryGetValue(id,out var entry)&&!Same(entry.Target,target)) {
            // IL2CPP reuses instance ids after destruction; never write a
            // remembered suppression state through an unrelated object.
            Restore(entry);
            _entries.Remove(id); entry=null;
        }
        if(entry==null) {
            // The original is read before the first write, so it holds the value that was there
            // before any owner suppressed the target.
            entry=new Entry { Target=target,Original=_read(target) };
            _entries.Add(id,entry);
        }
        // A repeated acquire by the same owner changes nothing and does not write again.
        if(entry.Owners.Contains(owner)) return;
        try { _write(target,true); }
        catch { if(entry.Owners.Count==0) _entries.Remove(id); throw; }
        entry.Owners.Add(owner);
    }
    /// <summary>
    /// Writes true again only when the caller is a registered owner of this same target; otherwise
    /// it does nothing.
    /// </summary>
    internal void Reassert(int id,T target,object owner) {
        if(_alive(target) && _entries.TryGetValue(id,out var e) && Same(e.Target,target) &&
           e.Owners.Contains(owner)) _write(target,true);
    }
    /// <summary>
    /// Only the release that removes the last owner restores the value; a non-owner, a mismatched
    /// target or a remaining owner returns early.
    /// </summary>
    internal void Release(int id,T target,object owner) {
        if(!_entries.TryGetValue(id,out var e)||!Same(e.Target,target)||
           !e.Owners.Remove(owner)||e.Owners.Count>0) return;
        _entries.Remove(id); Restore(e);
    }
    /// <summary>
    /// Drops the entry and restores the value whatever owners remain.
    /// </summary>
    internal void Retire(int id,T target) {
        if(!_entries.TryGetValue(id,out var e)||!Same(e.Target,target)) return;
        _entries.Remove(id); Restore(e);
    }

    private void Restore(Entry entry) {
        // The original is written back only while the flag still reads true; if it is already
        // false, it is left as found. Example: original false, currently true, so false is
        // written.
        if(_alive(entry.Target)&&_read(entry.Target)) _write(entry.Target,entry.Original);
    }
    private bool Same(T a,T b)=>ReferenceEquals(a,b)||_same(a,b);
}

internal static class OwnedRendererVisibility {
    private static readonly RendererSuppressionLedger<Renderer> Ledger=new(
        renderer=>renderer!=null,
        (a,b)=>a!=null&&b!=null&&a==b,
        renderer=>renderer.forceRenderingOff,
        (renderer,value)=>renderer.forceRenderingOff=value);

    internal static void Acquire(Renderer renderer,object owner) {
        // The implicit bool test on a Unity object is false for destroyed objects as well as null.
        if(renderer) Ledger.Acquire(renderer.GetInstanceID(),renderer,owner);
    }
    internal static void Reassert(Renderer renderer,object owner) {
        if(renderer) Ledger.Reassert(renderer.GetInstanceID(),renderer,owner);
    }
    /// <summary>
    /// The id is a parameter rather than read from the renderer, so a caller can release with an id
    /// it kept. Same still matches the stored object by reference.
    /// </summary>
    internal static void Release(Renderer renderer,int instanceId,object owner)=>
        Ledger.Release(instanceId,renderer,owner);
    internal static void RestorePooledObject(GameObject root) {
        if(!root) return;
        // The true argument includes inactive children; every renderer found is retired, whoever
        // owns it.
        foreach(Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            if(renderer) Ledger.Retire(renderer.GetInstanceID(),renderer);
    }
}
