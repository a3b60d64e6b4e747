/*
 * Holds the latest FlagState received for each creator within one epoch. Apply rejects malformed
 * snapshots, snapshots from another epoch and snapshots that are not newer before storing a copy.
 * FlagDesign and FlagState are plain data, and their Copy methods make deep copies.
 */
namespace GalriBex.Handheld;
using System.Collections.Generic;
/// <summary>Stores network-provided flag snapshots, with exact epoch and revision rejection before any behavior uses them.</summary>
public sealed class FlagReplica {
    readonly Dictionary<ulong, FlagState> _states = new();
    public long Epoch { get; private set; }
    /// <summary>
    /// Apply accepts only the epoch set here, so changing the epoch starts from empty.
    /// </summary>
    public void Reset(long epoch) { Epoch = epoch; _states.Clear(); }
    public bool Apply(FlagState state) {
        // EntityId must lie in 0..65535 when present.
        if (state == null || state.Epoch != Epoch || state.Creator == 0 || state.Revision <= 0 ||
            !System.Enum.IsDefined(typeof(FlagPhase), state.Phase) ||
            (state.EntityId != null && (state.EntityId < 0 || state.EntityId > ushort.MaxValue))) return false;
        // The revision must rise strictly, e.g. with 7 stored, 7 is rejected and 8 is accepted.
        if (_states.TryGetValue(state.Creator, out var current) && current.Revision >= state.Revision) return false;
        _states[state.Creator] = state.Copy(); return true;
    }
    /// <summary>
    /// Get returns a copy or null. States yields the stored objects themselves.
    /// </summary>
    public FlagState Get(ulong creator) => _states.TryGetValue(creator, out var state) ? state.Copy() : null;
    public IEnumerable<FlagState> States => _states.Values;
}
public sealed class FlagDesign {
    public string Faction = "", Code = "", Color = "FFFFFF", Tag = ""; public float Scale = 1f;
    /// <summary>
    /// Scales from 0.5 to 2 inclusive pass; NaN and infinities fail.
    /// </summary>
    public static bool ValidScale(float scale) => !float.IsNaN(scale) && !float.IsInfinity(scale) && scale >= .5f && scale <= 2f;
    public FlagDesign Copy() => new() { Faction=Faction, Code=Code, Color=Color, Tag=Tag, Scale=Scale };
}
public sealed class FlagState {
    public long Epoch, Revision, Request;
    public ulong Creator; public FlagPhase Phase; public int? EntityId; public uint NativeToken;
    public string Instance = "", Scene = "", Reason = "";
    public FlagDesign Design = new();
    /// <summary>
    /// Design is copied too, so a copy shares no mutable object with its source.
    /// </summary>
    public FlagState Copy() => new() { Epoch=Epoch, Revision=Revision, Request=Request, Creator=Creator, Instance=Instance, Scene=Scene, Reason=Reason, Phase=Phase, EntityId=EntityId, NativeToken=NativeToken, Design=Design.Copy() };
}
