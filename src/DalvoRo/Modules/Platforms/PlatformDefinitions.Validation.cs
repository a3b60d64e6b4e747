/*
 * Checks platform definitions written as JSON against schema 1 and issues one-use challenge
 * tokens. TryParse works in three stages. It first walks the raw JSON tree to reject unknown or
 * repeated field names, then deserializes the text, then runs Validate over the typed object. Each
 * stage stops at the first problem and returns a message whose leading word names the category; an
 * empty string means success. PlatformEpochGate holds a single pending challenge that is used up
 * when it is accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace DalvoRo.Modules.Platforms;

/// <summary>Schema 1 validation for in-memory platform pack definitions.</summary>
internal static class PlatformDefinitions
{
    /// <summary>
    /// Enums are read from their names, and the depth limit matches the one set on the JsonDocument
    /// parse in TryParse.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() }, MaxDepth = 16 };
    internal static bool TryParse(string json, out PlatformDefinition definition, out string error)
    {
        // The error is set before the length guard so that an early return reports the size rule.
        definition = null; error = "JSON: expected 1..65536 characters";
        if (string.IsNullOrWhiteSpace(json) || json.Length > 65536) return false;
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
            // The name check has to run before deserialization, because the deserializer on its
            // own skips unknown members without reporting them.
            error = Fields(document.RootElement, typeof(PlatformDefinition), "$");
            if (error != "") return false;
            definition = JsonSerializer.Deserialize<PlatformDefinition>(json, Json);
            error = Validate(definition); return error == "";
        }
        catch (Exception error2) when (error2 is JsonException || error2 is NotSupportedException || error2 is InvalidOperationException) { error = "JSON: malformed or wrong field type: " + error2.Message; return false; }
    }
    /// <summary>
    /// Walks an object and looks up each name on the target type through reflection, with
    /// case-sensitive matching. It descends only into "components" and "ammo" arrays and builds
    /// paths such as "$.components[2].ammo[0]" for its messages.
    /// </summary>
    private static string Fields(JsonElement element, Type type, string path)
    {
        if (element.ValueKind != JsonValueKind.Object) return "JSON: " + path + " must be an object";
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
        {
            if (type.GetProperty(property.Name) == null || !seen.Add(property.Name)) return "FIELD: " + path + "." + property.Name + " unknown or duplicate field";
            if (property.Name is "components" or "ammo")
            {
                if (property.Value.ValueKind != JsonValueKind.Array) return "FIELD: " + path + "." + property.Name + " must be an array";
                int index = 0; Type itemType = property.Name == "components" ? typeof(PlatformComponentData) : typeof(PlatformAmmo);
                foreach (JsonElement item in property.Value.EnumerateArray()) { string nested = Fields(item, itemType, path + "." + property.Name + "[" + index++ + "]"); if (nested != "") return nested; }
            }
        }
        return "";
    }
    /// <summary>
    /// Returns the first rule broken, in the order checked, or "" when the definition passes.
    /// </summary>
    internal static string Validate(PlatformDefinition d)
    {
        if (d == null || d.schema != 1) return "SCHEMA: schema must be 1";
        if (!Key(d.id, 64, false) || !Text(d.displayName, 96, false)) return "IDENTITY: id (1..64 safe characters) and displayName (1..96) are required";
        if (!Enum.IsDefined(typeof(PlatformKind), d.kind)) return "KIND: expected Vehicle, WeaponizedVehicle, Static or CrewServed";
        if (!Strings(d.barcodes, 16, 256, false) || !Strings(d.factions, 8, 32, true) || !Strings(d.crewRoles, 8, 32, true)) return "LIST: barcodes/factions/crewRoles have null, duplicate, oversized or invalid entries";
        foreach (string faction in d.factions) if (faction != "Unassigned" && faction is not ("Team1" or "Team2" or "Team3" or "Team4")) return "FACTION: expected Unassigned or Team1..Team4 roster keys";
        if (d.components == null || d.components.Length is < 1 or > 16) return "COMPONENTS: expected 1..16 components";
        // ids keeps component ids unique. singles holds each type other than seat and axis, plus
        // "axis:traverse" and "axis:elevation". seats collects the roles that own a seat.
        HashSet<string> ids = new(), singles = new(), seats = new();
        bool traverse = false, elevation = false, loaded = false, loader = false, ammo = false;
        for (int i = 0; i < d.components.Length; i++)
        {
            PlatformComponentData c = d.components[i]; string at = "components[" + i + "]";
            if (c == null || !Key(c.id, 32, false) || !ids.Add(c.id) || !Key(c.type, 32, false)) return "COMPONENT_ID: " + at + " needs unique id and type (1..32 safe characters)";
            // Role must be non-null but may be empty. A non-empty role is matched against
            // crewRoles case-sensitively, even though crewRoles itself is deduplicated
            // case-insensitively.
            if (!Text(c.marker, 256, true) || !Text(c.controlMarker, 256, true) || c.role == null || (c.role.Length > 0 && Array.IndexOf(d.crewRoles, c.role) < 0)) return "BINDING: " + at + " marker/controlMarker invalid or role absent from crewRoles";
            // A second "sight" component is rejected here, while seat and axis components may
            // repeat.
            if (c.type is not "seat" and not "axis" && !singles.Add(c.type)) return "DUPLICATE: " + at + " type permits one component per platform";
            if (c.type == "seat") { if (c.role.Length == 0 || !seats.Add(c.role)) return "SEAT: " + at + " needs one unique declared role"; }
            // These range checks apply to every component whatever its type, so even a seat needs
            // valid axis, units, limits and weapon values.
            if (c.axis is not "traverse" and not "elevation" || c.units is not "degrees" and not "mils") return "AXIS: " + at + " axis must be traverse/elevation and units degrees/mils";
            // For example, min -10, max 45 and initial 0 pass, while min equal to max fails.
            if (!Number(c.min, -180, 180) || !Number(c.max, -180, 180) || c.min >= c.max || !Number(c.initial, c.min, c.max) || !Number(c.speed, .1f, 360)) return "LIMITS: " + at + " min < max within -180..180, initial within limits, speed 0.1..360 deg/s";
            if (!Key(c.control, 32, true) || !Number(c.ratio, -20, 20) || c.ratio == 0 || !Number(c.travel, 1, 180)) return "CONTROL: " + at + " invalid control key, ratio (-20..20 except zero) or travel (1..180)";
            if (!Number(c.interval, .05f, 60) || !Number(c.recoil, 0, 10000) || !Number(c.delay, .05f, 10) || !Number(c.radius, .02f, 2) || !Number(c.misfire, 0, 1) || c.doubleLoad is not "reject" and not "jam") return "WEAPON: " + at + " invalid interval/recoil/delay/radius/misfire/doubleLoad";
            // Stock can never exceed capacity, so a capacity of 0 forces a stock of 0.
            if (c.capacity is < 0 or > 1000 || c.stock is < 0 || c.stock > c.capacity || !Text(c.resupplyBarcode, 256, true) || c.resupplyCount is < 1 or > 1000 || c.disableTraverseAt is < 1 or > 3 || c.jamAt is < 1 or > 3) return "STATE: " + at + " invalid stock/capacity/resupply/damage threshold";
            // The "axis:" prefix cannot clash with a type in singles, because Key does not allow
            // ':' in types.
            if (c.type == "axis") { if (!singles.Add("axis:" + c.axis)) return "DUPLICATE: " + at + " axis already declared"; traverse |= c.axis == "traverse"; elevation |= c.axis == "elevation"; }
            if (c.type == "weapon")
            {
                loaded = true;
                if (c.ammo == null || c.ammo.Length is < 1 or > 8) return "AMMO: " + at + " expected 1..8 ammo profiles";
                // Profile ids are compared case-sensitively. Round barcodes are trimmed and
                // compared case-insensitively across all profiles of one weapon.
                HashSet<string> profiles = new HashSet<string>(); HashSet<string> barcodes = new(StringComparer.OrdinalIgnoreCase);
                foreach (PlatformAmmo profile in c.ammo)
                {
                    if (profile == null || !Key(profile.id, 32, false) || !profiles.Add(profile.id) || !Strings(profile.barcodes, 16, 256, false) || profile.barcodes.Length == 0 || !Text(profile.ordnance, 128, false)) return "AMMO_ID: " + at + " ammo needs unique id, 1..16 barcodes and ordnance (1..128)";
                    foreach (string round in profile.barcodes) if (!barcodes.Add(round.Trim())) return "AMMO_ID: " + at + " round barcode belongs to multiple profiles";
                    // charge is an index into charges. With charges [100, 200], an index of 1
                    // passes and 2 fails.
                    if (profile.charges == null || profile.charges.Length is < 1 or > 8 || profile.charge is < 0 || profile.charge >= profile.charges.Length) return "CHARGE: " + at + " expected 1..8 speeds and valid default index";
                    foreach (float speed in profile.charges) if (!Number(speed, 1, 1500)) return "CHARGE: " + at + " speed must be 1..1500 m/s";
                    if (!Number(profile.drag, 0, .1f) || !Number(profile.dispersion, 0, 5) || !Number(profile.blastRadius, .1f, 100) || !Number(profile.power, .01f, 100) || !Number(profile.diameter, .005f, .5f) || profile.fuze != "impact") return "PROFILE: " + at + " invalid drag/dispersion/blastRadius/power/diameter or unsupported fuze (impact only)";
                }
            }
            loader |= c.type == "loader"; ammo |= c.type == "ammo";
        }
        // This runs as a second pass because the dependency flags must be gathered from every
        // component first, whatever their order.
        foreach (PlatformComponentData c in d.components)
        {
            if (c.type is "loader" or "indirect" or "ammo") if (!loaded) return "DEPENDENCY: loader/indirect/ammo requires weapon";
            if (c.type is "sight" or "indirect") if (!traverse || !elevation) return "DEPENDENCY: sight/indirect requires traverse and elevation axes";
        }
        if (loaded && (!loader || !ammo)) return "DEPENDENCY: weapon requires loader and ammo components";
        // Components are known to be non-null here, since the first loop rejected nulls.
        foreach (PlatformComponentData c in d.components) if (c.role.Length > 0 && !seats.Contains(c.role)) return "DEPENDENCY: role " + c.role + " requires a seat component";
        return "";
    }
    internal static bool Number(float value, float min, float max) => !float.IsNaN(value) && !float.IsInfinity(value) && value >= min && value <= max;
    /// <summary>
    /// Allows null-free text up to max characters. Whitespace-only text is rejected unless empty
    /// values are permitted.
    /// </summary>
    private static bool Text(string s, int max, bool empty = false) => s != null && s.Length <= max && (empty || !string.IsNullOrWhiteSpace(s)) && s.IndexOf('\0') < 0;
    /// <summary>
    /// Only ASCII letters, digits, '_', '-' and '.' are allowed, because the IsLetterOrDigit test
    /// is limited to characters at 127 or below.
    /// </summary>
    private static bool Key(string s, int max, bool empty = false) { if (!Text(s, max, empty)) return false; foreach (char c in s) if (c > 127 || !(char.IsLetterOrDigit(c) || c is '_' or '-' or '.')) return false; return true; }
    /// <summary>
    /// Entries must be non-empty and unique after trimming, ignoring case, so "Team1" and "team1 "
    /// count as duplicates.
    /// </summary>
    private static bool Strings(string[] list, int max, int length, bool keys) { if (list == null || list.Length > max) return false; HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase); foreach (string s in list) if (!(keys ? Key(s, length) : Text(s, length)) || !seen.Add(s.Trim())) return false; return true; }
}

/// <summary>
/// Holds one pending challenge at a time. Issue returns the same value until Accept succeeds or
/// Reset clears it.
/// </summary>
internal sealed class PlatformEpochGate
{
    private string _challenge = "";
    internal string Issue() { if (_challenge.Length == 0) _challenge = Guid.NewGuid().ToString("N"); return _challenge; }
    /// <summary>
    /// The challenge from Issue is 32 hex characters long. Only the length of epoch is checked, and
    /// a successful call clears the challenge so it cannot be used twice.
    /// </summary>
    internal bool Accept(string challenge, string epoch) { if (_challenge.Length != 32 || challenge != _challenge || epoch == null || epoch.Length != 32) return false; _challenge = ""; return true; }
    internal void Reset() => _challenge = "";
}
