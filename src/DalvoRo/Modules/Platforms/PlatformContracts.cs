namespace DalvoRo.Modules.Platforms
{
    /// <summary>
    /// The platform kind named in a definition's JSON (written as the name).
    /// </summary>
    internal enum PlatformKind
    {
        Vehicle,
        WeaponizedVehicle,
        Static,
        CrewServed,
    }

    /// <summary>
    /// Platform message operations. They travel as one byte in PlatformWire, so the numbers are
    /// fixed.
    /// </summary>
    internal enum PlatformOp : byte
    {
        Hello = 0,
        Welcome = 1,
        SeatClaim = 2,
        SeatRelease = 3,
        Aim = 4,
        Fire = 5,
        Load = 6,
        Ammo = 7,
        Damage = 8,
        Snapshot = 9,
        Impact = 10,
        Flight = 11,
        DebugSpawn = 12,
        DebugRemove = 13,
    }

    /// <summary>
    /// One built component of a bound platform, ticked at 30 Hz and disposed with the platform.
    /// </summary>
    internal interface IPlatformComponent
    {
        void Tick(float dt);
        void Dispose();
    }

    /// <summary>
    /// A native control read by a component: degrees turned since the last sample for a relative
    /// handwheel, otherwise a deflection in [-1, 1]; 0 when nobody operates it.
    /// </summary>
    internal interface IPlatformControl
    {
        float Sample();
        void Dispose();
    }
}
