/*
 * Data model for platform definitions, read and written with System.Text.Json. Property names
 * match JSON keys directly, so missing keys keep their initializer defaults and arrays start empty
 * rather than null. A definition lists components, and each component carries the fields for every
 * component type, including its own ammo list. PlatformDebug serializes one such definition into
 * the debug mortar.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalvoRo.Modules.Platforms;

internal sealed class PlatformDefinition
{
    /// <summary>
    /// Defaults to schema version 1 when the key is absent.
    /// </summary>
    public int schema { get; set; } = 1;
    public string id { get; set; } = "";
    public string[] barcodes { get; set; } = System.Array.Empty<string>();
    public PlatformKind kind { get; set; } = PlatformKind.Static;
    public string displayName { get; set; } = "Platform";
    public string[] factions { get; set; } = System.Array.Empty<string>();
    public string[] crewRoles { get; set; } = System.Array.Empty<string>();
    public PlatformComponentData[] components { get; set; } = System.Array.Empty<PlatformComponentData>();
}

/// <summary>Polymorphic public data model.  Type-specific fields are optional.</summary>
internal sealed class PlatformComponentData
{
    public string id { get; set; } = "";
    public string type { get; set; } = "";
    public string marker { get; set; } = "";
    public string role { get; set; } = "";
    public string axis { get; set; } = "traverse";
    /// <summary>
    /// Together with max, the default range is a full turn, -180..180, in degrees per the units
    /// default.
    /// </summary>
    public float min { get; set; } = -180;
    public float max { get; set; } = 180;
    public float speed { get; set; } = 30;
    public float initial { get; set; }
    public string units { get; set; } = "degrees";
    public string control { get; set; } = "";
    public string controlMarker { get; set; } = "";
    public float ratio { get; set; } = 1;
    public float travel { get; set; } = 45;
    public float interval { get; set; } = 1;
    public float delay { get; set; } = .25f;
    public float radius { get; set; } = .12f;
    public bool autoFire { get; set; } = true;
    public string doubleLoad { get; set; } = "reject";
    /// <summary>
    /// Capacity and stock both default to 16, and resupplyCount defaults to 4.
    /// </summary>
    public int capacity { get; set; } = 16;
    public int stock { get; set; } = 16;
    public string resupplyBarcode { get; set; } = "";
    public int resupplyCount { get; set; } = 4;
    /// <summary>
    /// The thresholds default to 1 and 2.
    /// </summary>
    public int disableTraverseAt { get; set; } = 1;
    public int jamAt { get; set; } = 2;
    public PlatformAmmo[] ammo { get; set; } = System.Array.Empty<PlatformAmmo>();
    public float recoil { get; set; }
    public float misfire { get; set; }
    /// <summary>
    /// A default JsonElement has ValueKind Undefined, so an unset options value is left out when
    /// writing.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public JsonElement options { get; set; }
}

/// <summary>
/// Ammo settings for one component; when barcodes and charges are not given, they default to no
/// barcodes and a single charge of 50.
/// </summary>
internal sealed class PlatformAmmo
{
    public string id { get; set; } = "";
    public string[] barcodes { get; set; } = System.Array.Empty<string>();
    public string ordnance { get; set; } = "platform explosive";
    public int charge { get; set; }
    public float[] charges { get; set; } = new[] { 50f };
    public float drag { get; set; } = .001f;
    public float dispersion { get; set; } = .1f;
    public float blastRadius { get; set; } = 5;
    public float power { get; set; } = 1;
    public float diameter { get; set; } = .05f;
    public string fuze { get; set; } = "impact";
}
