namespace DalvoRo.Modules.Combat;

/// <summary>
/// What WeaponClassifier makes of a weapon. Numbered because vehicle damage sends the number to
/// peers; Unknown is the default.
/// </summary>
internal enum GalriBexWeaponType
{
    Unknown = 0,
    Handgun = 1,
    SubmachineGun = 2,
    Rifle = 3,
    HeavyRifle = 4,
    MachineGun = 5,
    SniperRifle = 6,
    Shotgun = 7,
    GrenadeLauncher = 8,
    AntiTankLauncher = 9,
}

/// <summary>
/// The game's three ammunition groups.
/// </summary>
internal enum GalriBexAmmoClass
{
    Light,
    Medium,
    Heavy,
}
