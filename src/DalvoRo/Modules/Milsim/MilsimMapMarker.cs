/*
 * Holds one map marker's owner, team, kind, level and coordinates. The coordinates are stored as
 * three floats and rebuilt into a Vector3 on each read.
 */
using UnityEngine;

namespace DalvoRo.Modules.Milsim;

internal sealed class MilsimMapMarker
{
    internal int Id;
    internal ulong OwnerPlatformId;
    internal string OwnerName;
    internal MilsimTeam Team;
    internal MilsimMarkerKind Kind;
    internal float X, Y, Z;
    internal string LevelName;
    internal float CreatedAt;

    internal Vector3 Position => new(X, Y, Z);
    /// <summary>
    /// Any kind not named here, including values outside the listed cases, falls through to
    /// CAUTION.
    /// </summary>
    internal string KindLabel => Kind switch
    {
        MilsimMarkerKind.Enemy => "ENEMY",
        MilsimMarkerKind.Attack => "ATTACK",
        MilsimMarkerKind.Defend => "DEFEND",
        MilsimMarkerKind.Rally => "RALLY",
        _ => "CAUTION"
    };
}
