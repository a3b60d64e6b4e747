namespace GalriBex.UI.Core.Statistics;

/// <summary>Why a statistics event was not counted. None means it was counted.</summary>
public enum StatisticsIgnoreReason
{
    None,
    ModDisabled,
    SessionInactive,
    Unassigned,
    SelfKill,
    DuplicateEvent,
    MissingEventId,
    MissingLocalPlatformId,
    MissingVictimId,
    NotAddressedToLocal,
    ProtocolMismatch,
    StalePeer,
    UnresolvedSender,
    ConfirmationVictimUnresolved
}
