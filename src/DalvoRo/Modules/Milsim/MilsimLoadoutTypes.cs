namespace DalvoRo.Modules.Milsim;

/// <summary>Which holster an issued item is meant for (see LoadoutSlotPreference.Score).</summary>
internal enum LoadoutSlotIntent
{
    Unknown,
    LongGunShoulder,
    Sidearm,
    GrenadeLowerBack,
    SmallItem
}

/// <summary>Carried-load class, from lightest to heaviest.</summary>
internal enum EncumbranceTier
{
    Light,
    Fighting,
    Heavy,
    Overloaded
}

/// <summary>Vehicle protection class, from softest to heaviest.</summary>
internal enum VehicleArmorClass
{
    Light,
    LightArmor,
    MediumArmor,
    HeavyArmor
}

/// <summary>Source of vehicle hull damage.</summary>
internal enum VehicleDamageKind
{
    Explosion
}

/// <summary>Vehicle damage stage, in rising order; sent as 0 to 3.</summary>
internal enum VehicleDamageStage
{
    Operational = 0,
    Damaged = 1,
    HeavilyDamaged = 2,
    Destroyed = 3
}

/// <summary>Kind of a shared war effect event; sent as a byte and kept in the render id's low two bits.</summary>
internal enum WarVfxEventKind : byte
{
    Shot = 0,
    Impact = 1,
    Explosion = 2,
    Grenade = 3
}
