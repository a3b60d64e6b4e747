namespace DalvoRo.Modules.FusionSync;

/// <summary>
/// A player's install check state. It travels as a byte in the admission roster, where any value
/// above 2 rejects the packet.
/// </summary>
internal enum InstallVerification : byte
{
    Unverified = 0,
    Verified = 1,
    Rejected = 2,
}
