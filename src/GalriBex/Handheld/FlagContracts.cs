namespace GalriBex.Handheld;

using System;

/// <summary>Where a creator's handheld flag is in its life. A new slot starts Absent.</summary>
public enum FlagPhase {
    Absent,
    Spawning,
    /// <summary>The spawn was started but its result has not arrived.</summary>
    Checking,
    Present,
    Deleting,
    /// <summary>Shown locally while a request has had no answer for too long.</summary>
    Unknown
}

/// <summary>A spawned flag as the registry sees it. The Unity adapter supplies it.</summary>
public interface IFlagEntity {
    /// <summary>The network entity id, when the flag is networked.</summary>
    int? NetworkId { get; }
    uint NativeToken { get; }
    /// <summary>False when the flag's native components are missing.</summary>
    bool Usable { get; }
    bool Alive { get; }
    void Despawn();
}

/// <summary>The native side of the flag registry: refuses or spawns flags.</summary>
public interface IFlagSpawner {
    /// <summary>Returns why this creator may not have the flag now, or "" when it may.</summary>
    string Check(ulong creator, FlagDesign design);
    /// <summary>Starts the spawn; calls <paramref name="completed"/> with the entity, or null on failure.</summary>
    void Spawn(FlagState reservation, Action<IFlagEntity> completed);
}
