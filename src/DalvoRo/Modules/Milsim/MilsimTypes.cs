namespace DalvoRo.Modules.Milsim;

/// <summary>
/// Kind of a client request to the host (ReceiveRequest). The numbers are sent over the network
/// and must match the op codes the senders use; renumbering one changes which handler a request
/// reaches.
/// </summary>
internal enum MilsimRequestKind
{
    JoinTeam = 1,
    SetSquadLeader = 3,
    SetLoadout = 4,
    UploadPreset = 5,
    LeaveTeam = 6,
    SetOwnLoadout = 7,
    Respawned = 8,
    RenamePreset = 9,
    SetLoadoutLimit = 10,
    DeployLateJoin = 11,
    SetReady = 12,
    RequestVehicleSpawn = 13,
    ApproveVehicleSpawn = 14,
    DenyVehicleSpawn = 15,
    SetTeamLock = 16,
    RequestTeamJoin = 17,
    ApproveTeamJoin = 18,
    DenyTeamJoin = 19,
    SetHostRule = 20,
    /// <summary>A co-host's rule change; handled as <see cref="SetHostRule"/>.</summary>
    GameRule = SetHostRule,
    PlaceMapMarker = 21,
    ClearMapMarkers = 22,
    SetPlayerTeam = 23,
    AddPoint = 24,
    SetPointOwner = 25,
    RemovePoint = 26,
    AddRespawn = 27,
    RemoveRespawn = 28,
    RenameRespawn = 29,
    MoveRespawn = 30,
    PlaceRally = 31,
    SetInitialVehicle = 32,
    RallySpawn = 33,
    Deploy = 34,
    RallyDamage = 35,
    DeployFinish = 36
}

/// <summary>Map-marker op codes, sent as the request kind.</summary>
internal enum MilsimNetOp : byte
{
    RequestMapMarker = (byte)MilsimRequestKind.PlaceMapMarker,
    RequestClearMapMarkers = (byte)MilsimRequestKind.ClearMapMarkers
}

/// <summary>Kind of a host notice; sent as a number in the state snapshot.</summary>
internal enum MilsimNoticeKind
{
    Status = 0,
    Info = 1,
    Success = 2,
    Warning = 3,
    Denied = 4,
    /// <summary>A refused request; shown as "REQUEST DENIED".</summary>
    Error = Denied
}

/// <summary>Kind of a team map marker; sent as a number in requests and the state snapshot.</summary>
internal enum MilsimMarkerKind
{
    Caution = 0,
    Enemy = 1,
    Attack = 2,
    Defend = 3,
    Rally = 4
}

/// <summary>
/// Rally damage state, stored as the hit count of its RallyDamageLedger (0 to 2) and sent as that
/// number.
/// </summary>
internal enum RallyDamageState
{
    Operational = 0,
    Active = Operational,
    Ready = Operational,
    Disabled = 1,
    Destroyed = 2
}

/// <summary>Permission of a player in the lobby; sent as a number in permission changes.</summary>
internal enum GalriBexPermissionLevel
{
    Guest = 0,
    Player = 1,
    CoHost = 2,
    Host = 3
}

/// <summary>A raw text value read from a rule field.</summary>
internal struct RawField
{
    internal string raw;
}
