using System.Collections.Generic;

namespace DalvoRo.Modules.CloudSync;

/// <summary>
/// The assets.json inside an asset pack, also kept in the installed.json receipt. Serialized
/// with AssetPackInstaller.Json (camelCase).
/// </summary>
internal sealed class AssetPackManifest
{
    public int Schema { get; set; }
    public string Version { get; set; } = "";
    public string MinimumModVersion { get; set; } = "";
    /// <summary>SHA-256 over the HandheldFlags records, as computed by AssetPackInstaller.</summary>
    public string HandheldDigest { get; set; } = "";
    public List<AssetPackFile> Files { get; set; } = new();
}

/// <summary>
/// One file of a pack: its path inside the archive ("userdata/x.bundle" or
/// "content/GalriBex.Name/..."), byte size and lowercase hex SHA-256.
/// </summary>
internal sealed class AssetPackFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// install-journal.json: written before any directory is swapped, so an interrupted install can
/// be rolled back (not committed) or finished (committed) by the next recovery.
/// </summary>
internal sealed class AssetInstallJournal
{
    /// <summary>2 records exact swaps with identities; a schema 1 journal has none.</summary>
    public int Schema { get; set; } = 2;
    public List<string> Groups { get; set; } = new();
    public string UserRoot { get; set; } = "";
    public string ContentRoot { get; set; } = "";
    /// <summary>".galribex-" plus 32 hex digits, naming this install's staged directories.</summary>
    public string Suffix { get; set; } = "";
    public List<AssetSwap> Swaps { get; set; } = new();
    public bool Committed { get; set; }
}

/// <summary>
/// One group's directory swap: the target under its root, and the identities of the directory it
/// replaced ("" when none existed) and of the staged one.
/// </summary>
internal sealed class AssetSwap
{
    public string Group { get; set; } = "";
    public string Target { get; set; } = "";
    public string OriginalId { get; set; } = "";
    public string StagedId { get; set; } = "";
}
