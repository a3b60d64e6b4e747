/*
 * Tracks one flag per creator through the phases Absent, Spawning, Checking, Present and Deleting.
 * Spawn, Delete and Reconcile accept only the current epoch and a positive request number, and
 * apply only numbers newer than the last one seen. The spawner reports the spawned entity later
 * through a callback into Complete. Tick has to be called repeatedly: it drives the spawn
 * timeouts, the move to Checking and the repeated delete attempts. Every state change goes through
 * Publish, which stamps a revision and raises Changed with a copy.
 */
namespace GalriBex.Handheld;

using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>Deterministic flag-owner machine. The Unity adapter supplies native behavior; the core owns state and convergence.</summary>
public sealed class FlagRegistry {
    /// <summary>
    /// Slots stay here after going Absent until ForgetAbsent removes them.
    /// </summary>
    readonly Dictionary<ulong, Slot> _slots = new();
    readonly IFlagSpawner _spawner;
    readonly Func<double> _clock;
    /// <summary>
    /// One counter serves every creator, so a single creator's revisions rise but can skip numbers.
    /// </summary>
    long _revision;
    public event Action<FlagState> Changed;
    public readonly long Epoch;
    public readonly string Scene;
    public bool HasTrackedEntities {
        get { foreach (var slot in _slots.Values) if (slot.Entity != null) return true; return false; }
    }

    public FlagRegistry(long epoch, string scene, IFlagSpawner spawner, Func<double> clock) {
        Epoch = epoch; Scene = scene; _spawner = spawner; _clock = clock;
    }

    /// <summary>
    /// An unknown creator gets a blank state that is not stored.
    /// </summary>
    public FlagState Get(ulong creator) => _slots.TryGetValue(creator, out var slot) ? slot.State.Copy() : new FlagState { Creator = creator, Epoch = Epoch, Scene = Scene };
    public IEnumerable<FlagState> States { get { foreach (var slot in _slots.Values) yield return slot.State.Copy(); } }

    void Publish(Slot slot) {
        var state = slot.State;
        // The revision is written into the live state before the copy, so listeners and later Get
        // calls agree on it.
        state.Revision = ++_revision;
        Changed?.Invoke(slot.State.Copy());
    }

    public void Spawn(ulong creator, long request, long epoch, FlagDesign design, string denial = "") {
        // A zero creator, another epoch or a non-positive request is dropped without any event.
        if (creator == 0 || epoch != Epoch || request <= 0) return;
        var slot = GetSlot(creator);
        // A repeated or older request, e.g. 5 after 5 was accepted, re-sends the current state
        // without bumping the revision.
        if (request <= slot.State.Request) { Changed?.Invoke(slot.State.Copy()); return; }
        slot.State.Request = request;
        // A flag that is not Absent only records the newer request; no second spawn starts.
        if (slot.State.Phase != FlagPhase.Absent) { Publish(slot); return; }
        // A caller-supplied denial takes the place of the spawner's own check.
        var reason = denial.Length > 0 ? denial : _spawner.Check(creator, design);
        if (reason.Length > 0) { slot.State.Reason = reason; Publish(slot); return; }
        slot.State.Design = design.Copy();
        // A fresh instance id per attempt lets Complete tell callbacks for a superseded attempt
        // apart.
        slot.State.Instance = Guid.NewGuid().ToString("N");
        slot.State.Phase = FlagPhase.Spawning;
        slot.State.Reason = "";
        slot.State.EntityId = null;
        slot.Canceled = false; slot.DeleteAttempts = 0; slot.DeleteDeadline = 0;
        slot.Started = _clock();
        Publish(slot);
        // The id is captured before the call because the callback may run during Spawn itself or
        // later.
        var instance = slot.State.Instance;
        try { _spawner.Spawn(slot.State.Copy(), entity => Complete(slot, instance, entity)); }
        catch { if (slot.Entity == null && slot.State.Phase != FlagPhase.Absent) { slot.State.Phase = FlagPhase.Checking; slot.State.Reason = "Waiting for the spawn result"; Publish(slot); } }
    }

    /// <summary>
    /// Delete and Reconcile for an unknown creator create a slot here.
    /// </summary>
    Slot GetSlot(ulong creator) => _slots.TryGetValue(creator, out var found) ? found : _slots[creator] = new Slot { State = new FlagState { Epoch = Epoch, Scene = Scene, Creator = creator } };
    void Complete(Slot slot, string instance, IFlagEntity entity) {
        // A result for an older attempt is despawned and otherwise ignored.
        if (slot.State.Instance != instance) { entity?.Despawn(); return; }
        if (slot.State.Phase == FlagPhase.Absent) { entity?.Despawn(); return; }
        // The same entity reported twice is ignored. A different second entity is despawned, and
        // the first one is kept.
        if (ReferenceEquals(slot.Entity, entity) && entity != null) return;
        if (slot.Entity != null) { entity?.Despawn(); return; }
        // A null result with no entity held marks the spawn as failed.
        if (entity == null) { Absent(slot, "Flag could not be spawned"); return; }
        slot.Entity = entity;
        slot.State.EntityId = entity.NetworkId;
        slot.State.NativeToken = entity.NativeToken;
        // The check runs again once the entity exists. A denial now, a cancel during spawning or
        // an unusable entity sends the entity straight to deletion.
        var lateDenial = _spawner.Check(slot.State.Creator, slot.State.Design);
        if (slot.Canceled || lateDenial.Length > 0 || !entity.Usable) {
            slot.Canceled = true;
            slot.State.Phase = FlagPhase.Deleting;
            slot.State.Reason = !entity.Usable ? "Flag native components are unavailable" : lateDenial;
            TryDelete(slot);
        } else { slot.State.Phase = FlagPhase.Present; slot.State.Reason = ""; }
        Publish(slot);
    }

    /// <summary>
    /// Delete resets the retry counters, so each new request restarts the backoff and the 30-second
    /// deadline.
    /// </summary>
    public void Delete(ulong creator, long request, long epoch) {
        if (creator == 0 || epoch != Epoch || request <= 0) return;
        var slot = GetSlot(creator);
        if (request <= slot.State.Request) { Changed?.Invoke(slot.State.Copy()); return; }
        slot.State.Request = request;
        slot.DeleteAttempts = 0; slot.DeleteDeadline = 0;
        Cancel(slot);
    }

    public void CancelCreator(ulong creator) { if (_slots.TryGetValue(creator, out var slot)) Cancel(slot); }

    /// <summary>
    /// Reconcile only raises the request floor and republishes; it never spawns or deletes.
    /// </summary>
    public void Reconcile(ulong creator, long request, long epoch) {
        if (creator == 0 || epoch != Epoch || request <= 0) return;
        var slot = GetSlot(creator);
        slot.State.Request = Math.Max(slot.State.Request, request);
        Publish(slot);
    }

    public void CancelAll() { foreach (var slot in _slots.Values) Cancel(slot); }
    void Cancel(Slot slot) {
        // An Absent slot is only republished.
        if (slot.State.Phase != FlagPhase.Absent) { slot.Canceled = true; slot.State.Phase = FlagPhase.Deleting; TryDelete(slot); }
        Publish(slot);
    }

    void TryDelete(Slot slot) {
        // With no entity yet, nothing is despawned. A canceled spawn is handled when Complete sees
        // Canceled.
        if (slot.Entity == null || _clock() < slot.NextDelete) return;
        // The deadline is set on the first attempt that passes the entity and retry-time guard. It
        // is cleared again only by Delete or a new spawn.
        if (slot.DeleteDeadline <= 0) slot.DeleteDeadline = _clock() + 30;
        if (_clock() >= slot.DeleteDeadline || slot.DeleteAttempts >= 30) {
            try { slot.Entity.Despawn(); } catch { }
            slot.Entity = null;
            Absent(slot, "Flag removal timed out; native handle released");
            return;
        }
        // The delay doubles from 0.5 s and is capped at 5 s: attempts 0, 1 and 2 wait 0.5, 1 and 2
        // s, and later attempts wait 4, then 5 s.
        slot.NextDelete = _clock() + Math.Min(5, 0.5 * Math.Pow(2, Math.Min(slot.DeleteAttempts, 4)));
        slot.DeleteAttempts++;
        // A failed despawn keeps the entity for a later retry. Success is seen only when Tick
        // finds the entity no longer Alive.
        try { slot.Entity.Despawn(); } catch { slot.State.Reason = "Checking flag removal"; }
    }

    /// <summary>
    /// Absent drops the entity reference without despawning it; callers that hold a live entity
    /// despawn it first.
    /// </summary>
    void Absent(Slot slot, string reason = "") {
        slot.Entity = null;
        slot.State.EntityId = null;
        slot.State.Phase = FlagPhase.Absent;
        slot.State.Reason = reason;
        Publish(slot);
    }

    public void Tick() {
        foreach (var slot in _slots.Values) {
            if (slot.State.Phase == FlagPhase.Absent) continue;
            // A dead entity, including one removed by a successful despawn, ends the flag.
            if (slot.Entity != null && !slot.Entity.Alive) { Absent(slot); continue; }
            // Started is set only by Spawn, so this measures 30 s from the last spawn attempt.
            // Late Complete calls then find Absent and despawn their entity.
            if (slot.Entity == null && _clock() - slot.Started >= 30) {
                slot.Canceled = true;
                Absent(slot, "Spawn timed out; late results will be retired");
                continue;
            }
            if (slot.Canceled) { TryDelete(slot); continue; }
            if ((slot.State.Phase == FlagPhase.Spawning || slot.State.Phase == FlagPhase.Checking) && slot.Entity == null && _clock() - slot.Started >= 30) {
                slot.Canceled = true;
                Absent(slot, "Spawn timed out; late results will be retired");
                continue;
            }
            // After 10 s without a result, e.g. started at 100, Spawning turns into Checking at
            // 110 and is published once.
            if (slot.State.Phase == FlagPhase.Spawning && _clock() - slot.Started >= 10) {
                slot.State.Phase = FlagPhase.Checking;
                slot.State.Reason = "Waiting for the spawn result";
                Publish(slot);
            }
        }
    }

    /// <summary>
    /// Removing the slot also loses its last request number, so any positive request is accepted
    /// again afterwards.
    /// </summary>
    public void ForgetAbsent(ulong creator) { if (_slots.TryGetValue(creator, out var slot) && slot.State.Phase == FlagPhase.Absent) _slots.Remove(creator); }

    /// <summary>
    /// NextDelete is the earliest time of the next despawn attempt. A DeleteDeadline of zero means
    /// no deadline has been set yet.
    /// </summary>
    sealed class Slot {
        public FlagState State;
        public IFlagEntity Entity;
        public double Started, NextDelete, DeleteDeadline;
        public int DeleteAttempts;
        public bool Canceled;
    }
}
