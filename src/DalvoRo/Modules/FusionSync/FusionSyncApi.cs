/*
 * Plain data carriers for multiplayer sync: a fixed identity snapshot, a lobby roster entry, a
 * mutable per-peer state record, and a helper that applies reliable medical details only when they
 * are newer. FusionSyncPeer collects presence, medical, position and access fields for one peer,
 * and ReliableMedicalDetails writes into it using a sequence number.
 */
using System;
using MelonLoader;

namespace DalvoRo.Modules.FusionSync
{
    /// <summary>
    /// Immutable identity record that pairs a username with its platform ID, its small in-session
    /// ID and whether that player is host.
    /// </summary>
    internal readonly struct FusionSyncIdentity
    {
        internal readonly string Username;
        internal readonly ulong PlatformId;
        internal readonly byte SmallId;
        internal readonly bool IsHost;

        internal FusionSyncIdentity(string username, ulong platformId, byte smallId, bool isHost)
        {
            Username = username;
            PlatformId = platformId;
            SmallId = smallId;
            IsHost = isHost;
        }
    }

    internal readonly struct FusionLobbyPlayer
    {
        internal readonly ulong PlatformId;
        internal readonly byte SmallId;
        internal readonly string Username;
        internal readonly object LiveIdentity;

        /// <summary>
        /// The live identity object is optional and stays null unless the caller supplies one.
        /// </summary>
        internal FusionLobbyPlayer(ulong platformId, byte smallId, string username, object liveIdentity = null)
        {
            PlatformId = platformId;
            SmallId = smallId;
            Username = username;
            LiveIdentity = liveIdentity;
        }
    }

    internal sealed class FusionSyncPeer
    {
        /// <summary>
        /// Falls back to a label built from the small ID when there is no usable name, so a null,
        /// empty or whitespace Username with SmallId 3 shows as "Player 3".
        /// </summary>
        internal string DisplayName => string.IsNullOrWhiteSpace(Username) ? $"Player {SmallId}" : Username;
        internal string Key;
        internal string Username;
        internal string ModVersion;
        internal string LevelName;
        internal string Status;
        internal ulong PlatformId;
        internal byte SmallId;
        internal bool IsHost;
        internal bool IsLocal;
        internal float LastSeenTime;
        internal float ReliableLastSeenTime;
        internal long PresenceSequence;
        internal long ReliableIdentitySequence;
        internal string MedicalState;
        /// <summary>
        /// Empty-string and empty-array defaults mean a newly created peer has no null values in
        /// these fields.
        /// </summary>
        internal string MedicalLifeId = "";
        internal float BloodLoss, TotalTrauma, MovementScalar, HandlingScalar;
        internal string MedicalSummary, RegionData;
        internal string PlayerFlagCode = "";
        internal string[] MissingAvatars = Array.Empty<string>();
        internal float PositionX, PositionY, PositionZ, HeadingDegrees;
        internal bool HasPosition, HasHeading;
        internal bool AccessAllowed;
        internal string AccessStatus;
        internal int SecurityPolicyVersion;
        internal string SecurityPolicyDigest, ProtectedExecutionState, SecurityBootstrapVersion;
    }

    internal static class ReliableMedicalDetails
    {
        /// <summary>
        /// The update applies only when the sequence increases. With a stored value of 5, an
        /// incoming 5 or 4 returns false and changes nothing, while 6 is stored and overwrites both
        /// strings. A null summary or region string is stored as "".
        /// </summary>
        internal static bool TryApply(FusionSyncPeer peer, long sequence, string? summary, string? regions)
        {
            if (sequence <= peer.ReliableIdentitySequence) return false;
            peer.ReliableIdentitySequence = sequence;
            peer.MedicalSummary = summary ?? "";
            peer.RegionData = regions ?? "";
            return true;
        }
    }
}
