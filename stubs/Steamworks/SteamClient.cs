// Stands in for the Steam client identity: the game's interop copy (Il2CppSteamworks.SteamClient,
// read by reflection) and the one the multiplayer library uses (Steamworks.SteamClient).
// No account is involved: the signed-in id is whatever the host sets in SteamSignIn.Id, or the
// number in the environment variable DALVORO_STEAM_ID; 0 means not signed in (IsValid false).

namespace Steamworks
{
    /// <summary>The local sign-in the host chooses. Both client types below read it.</summary>
    public static class SteamSignIn
    {
        private static ulong? _id;

        public static ulong Id
        {
            get => _id ??= ulong.TryParse(Environment.GetEnvironmentVariable("DALVORO_STEAM_ID"), out ulong v) ? v : 0UL;
            set => _id = value;
        }
    }

    public struct SteamId
    {
        public ulong Value;
        public SteamId(ulong value) { Value = value; }
        public override string ToString() => Value.ToString();
    }

    public static class SteamClient
    {
        public static bool IsValid => SteamSignIn.Id != 0UL;
        public static SteamId SteamId => new SteamId(SteamSignIn.Id);
    }
}

namespace Il2CppSteamworks
{
    public struct SteamId
    {
        public ulong Value { get; set; }
        public override string ToString() => Value.ToString();
    }

    public static class SteamClient
    {
        public static bool IsValid => Steamworks.SteamSignIn.Id != 0UL;
        public static SteamId SteamId => new SteamId { Value = Steamworks.SteamSignIn.Id };
    }
}
