namespace DalvoRo.Modules.PlayerLifecycle
{
    /// <summary>
    /// Steps of the local player's knockdown, downed and death-to-respawn sequence; Idle when
    /// none runs.
    /// </summary>
    internal enum PlayerLifecyclePhase
    {
        Idle,
        Knockdown,
        Incapacitated,
        DeadHold,
        RespawnHold,
        CorpseSnapshotBarrier,
        HealthRecovery,
        RigRecovery,
        ManualRigRecovery,
        Placement,
        Failed,
    }

    /// <summary>
    /// Why a player is moved; PlayerTeleportGateway allows each reason only in its own phase.
    /// </summary>
    internal enum PlayerTeleportReason
    {
        RespawnPlacement,
        RagdollRecoveryAnchor,
        SpawnZoneEnforcement,
        ManualSpawn,
        SessionReturn,
    }
}
