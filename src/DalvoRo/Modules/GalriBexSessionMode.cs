namespace DalvoRo.Modules;

/// <summary>
/// The session mode stored as an integer in the GalriBex_Runtime preferences; Multiplayer is the
/// default and the fallback for unknown stored values.
/// </summary>
internal enum GalriBexSessionMode
{
    Multiplayer = 0,
    Singleplayer = 1,
}
