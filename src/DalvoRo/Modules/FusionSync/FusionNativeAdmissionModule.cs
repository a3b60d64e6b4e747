/*
 * Screens native Fusion messages on a host that requires GalriBex, before Fusion acts on them.
 * Init installs Harmony hooks: a prefix on NativeMessageHandler.Handle decides per message whether
 * Fusion may process it, hooks on PlayerIDManager insert and remove report players to
 * GalriBexInstallFusion, and prefixes on the join and leave notices hide them during an active
 * session. A connection hook refuses joins when enforcement is on but the message prefix could not
 * be installed. Reported holds players already logged for a blocked packet, so each sender is
 * logged once until it is removed or a disconnect clears the set.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.Scene;
using LabFusion.Utilities;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Milsim;

namespace DalvoRo.Modules.FusionSync
{
    internal static class FusionNativeAdmissionModule
    {
        /// <summary>
        /// A non-null value marks the hooks as installed, so a second InstallHooks call returns
        /// before subscribing the events a second time.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// True only when all three patches in the first group were applied; AllowConnection reads
        /// it.
        /// </summary>
        internal static bool GateReady { get; private set; }
        internal static bool NotificationHooksReady { get; private set; }

        internal static void Init()
        {
            if (!FusionSyncCompat.IsAvailable)
                return;
            // The Fusion types are named only inside the non-inlined InstallHooks, so they are
            // resolved when it is compiled, and a load failure becomes an exception caught here.
            try { InstallHooks(); }
            catch (Exception ex)
            {
                MelonLogger.Warning("[GalriBex admission] Fusion admission API unavailable: " + ex.Message);
                DiagnosticsTelemetry.Event("fusion", "admission_gate_api_unavailable", "error", ex.Message);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void InstallHooks()
        {
            if (_harmony != null)
                return;
            _harmony = new Harmony("GalriBex.FusionSync.Admission");
            // Subscribed before any patching, so if patching fails this callback still runs and
            // refuses joins, because GateReady stays false.
            MultiplayerHooking.OnShouldAllowConnection += AllowConnection;
            MultiplayerHooking.OnDisconnected += ClearReports;
            try
            {
                // The patches are applied in order; if one throws, the ones after it are skipped
                // and GateReady stays false, while the ones already applied stay active.
                Patch(typeof(NativeMessageHandler), nameof(NativeMessageHandler.Handle), new[] { typeof(ReceivedMessage) }, nameof(NativeHandlePrefix));
                // A postfix, so the player is reported only after the id has been inserted.
                Patch(typeof(PlayerIDManager), nameof(PlayerIDManager.InsertPlayerID), new[] { typeof(PlayerID) }, nameof(PlayerInsertedPostfix), true);
                Patch(typeof(PlayerIDManager), nameof(PlayerIDManager.RemovePlayerID), new[] { typeof(PlayerID) }, nameof(PlayerRemovedPrefix));
                GateReady = true;
                MelonLogger.Msg("[GalriBex admission] Native ingress quarantine installed before Fusion relay");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[GalriBex admission] Ingress quarantine unavailable; required-mod joins denied: " + ex.Message);
                DiagnosticsTelemetry.Event("fusion", "admission_gate_patch_failed", "error", ex.Message);
            }
            // Its own try, so a failure here never affects GateReady.
            try
            {
                Patch(typeof(NetworkNotifications),
                    nameof(NetworkNotifications.SendPlayerJoinedNotification), new[] { typeof(string) }, nameof(RoutineNoticePrefix));
                Patch(typeof(NetworkNotifications),
                    nameof(NetworkNotifications.SendPlayerLeftNotification), new[] { typeof(string) }, nameof(RoutineNoticePrefix));
                NotificationHooksReady = true;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[GalriBex admission] Routine Fusion notification filter unavailable: " + ex.Message);
                DiagnosticsTelemetry.Event("fusion", "routine_notice_patch_failed", "warning", ex.Message);
            }
        }

        /// <summary>
        /// Matches the exact declared parameter list and throws MissingMethodException if there is
        /// none, which the caller's catch handles. The hook is found by name on this class, and the
        /// flag selects the postfix slot over the prefix slot.
        /// </summary>
        private static void Patch(Type type, string name, Type[] arguments, string hook, bool postfix = false)
        {
            MethodInfo target = AccessTools.DeclaredMethod(type, name, arguments) ?? throw new MissingMethodException(type.FullName, name);
            HarmonyMethod patch = new HarmonyMethod(AccessTools.DeclaredMethod(typeof(FusionNativeAdmissionModule), hook));
            if (postfix)
                _harmony.Patch(target, null, patch);
            else
                _harmony.Patch(target, patch);
        }

        /// <summary>
        /// True only on the hosting side of a running server with the mod on and the install rule
        /// set; clients never filter.
        /// </summary>
        internal static bool Enforcing => GalriBexRuntime.ModEnabled && MilsimRules.RequireGalriBexInstalled && NetworkInfo.HasServer && NetworkInfo.IsHost;

        /// <summary>
        /// Refuses a join only when enforcing and the gate is missing. For example, an enforcing
        /// host whose Handle patch failed returns false with this reason, and every other case
        /// returns true with an empty reason.
        /// </summary>
        internal static bool AllowConnection(PlayerID playerId, out string reason)
        {
            reason = "";
            if (!Enforcing || GateReady)
                return true;
            reason = "GalriBex admission protection is unavailable on this host. Ask the host to check the installed Fusion version.";
            return false;
        }

        internal static void PlayerInsertedPostfix(PlayerID __0)
        {
            if (__0 != null)
                GalriBexInstallFusion.ObserveConnection(__0);
        }

        /// <summary>
        /// Runs before removal and drops the player from Reported, so a player who rejoins can be
        /// logged once more.
        /// </summary>
        internal static void PlayerRemovedPrefix(PlayerID __0)
        {
            if (__0 == null)
                return;
            Reported.Remove(__0);
            GalriBexInstallFusion.RemoveConnection(__0);
        }

        private static void ClearReports() => Reported.Clear();

        internal static bool NativeHandlePrefix(NativeMessageHandler __instance, ReceivedMessage __0)
        {
            // Returning false from a Harmony prefix skips Fusion's Handle. Only server-handled
            // messages on an enforcing host are checked.
            if (!Enforcing || !__0.IsServerHandled)
                return true;
            bool allowed = AllowNativeMessage(__instance, __0, out PlayerID sender);
            if (!allowed && sender != null && Reported.Add(sender))
                DiagnosticsTelemetry.Event("fusion", "unverified_native_packet_blocked", "warning", $"live player {sender.SmallID} | first blocked native tag {__instance?.Tag}");
            return allowed;
        }

        // Extracted before Fusion's own dispatch. Validation here fails closed: malformed,
        // identityless, or forged non-connection packets are never handed to Fusion.
        internal static bool AllowNativeMessage(NativeMessageHandler handler, ReceivedMessage received, out PlayerID sender)
        {
            sender = null;
            // A null handler is rejected rather than passed through.
            if (handler == null)
                return false;
            // A connection request has no sender id yet, so it needs only a nonzero platform id,
            // no relay and the reliable channel.
            if (handler.Tag == NativeMessageTag.ConnectionRequest)
                return received.PlatformID.HasValue && received.PlatformID.Value != 0UL &&
                       received.Route.Type == RelayType.None && received.Route.Channel == NetworkChannel.Reliable;
            // Every other tag needs both a nonzero platform id and a sender small id.
            if (!received.PlatformID.HasValue || received.PlatformID.Value == 0UL || !received.Sender.HasValue)
                return false;
            sender = PlayerIDManager.GetPlayerID(received.Sender.Value);
            // Three checks tie the sender slot to the claimed platform id. For example, a packet
            // from slot 3 that claims platform id 42 fails when the first live player with id 42
            // is not the slot-3 object, or when slot 3's own id is not 42.
            if (PlayerID.IsNullOrInvalid(sender) ||
                !ReferenceEquals(sender, FusionPlayerLookup.ByPlatformId(received.PlatformID.Value)) ||
                FusionPlatformIdReader.Get(sender) != received.PlatformID.Value)
                return false;
            // Once the install module has admitted a player, every tag passes after the identity
            // check.
            if (GalriBexInstallModule.IsConnectionAdmitted(sender))
                return true;
            // Before admission, a settings message passes only if it is relayed to other clients
            // on the reliable channel with exactly 16 bytes.
            if (handler.Tag == NativeMessageTag.PlayerSettings)
                return received.Route.Type == RelayType.ToOtherClients &&
                       received.Route.Channel == NetworkChannel.Reliable && received.Bytes?.Length == 16;
            // A module message must be sent to the server on the reliable channel with 9 to 512
            // bytes. The lower bound also leaves room for the 8-byte read below.
            if (handler.Tag != NativeMessageTag.Module ||
                received.Route.Type != RelayType.ToServer || received.Route.Channel != NetworkChannel.Reliable ||
                received.Bytes == null || received.Bytes.Length is < 9 or > 512)
                return false;
            // Before admission, only the Hello module message may pass.
            var tag = ModuleMessageManager.GetHandlerTagByType(typeof(GalriBexHelloHandler));
            // The first 8 bytes, read big-endian, must equal the tag registered for
            // GalriBexHelloHandler; if that handler has no tag, the message is rejected.
            return tag.HasValue && BinaryPrimitives.ReadInt64BigEndian(received.Bytes) == tag.Value;
        }

        /// <summary>
        /// Returning false suppresses the notice, which happens only while the mod is enabled and a
        /// session is active.
        /// </summary>
        internal static bool RoutineNoticePrefix() => !GalriBexRuntime.ModEnabled || !MilsimModule.SessionActive;

        /// <summary>
        /// The comparer matches entries by reference, so two PlayerID objects that compare equal
        /// still count as separate entries.
        /// </summary>
        private static readonly HashSet<object> Reported = new HashSet<object>(ReferenceEqualityComparer.Instance);
    }

    // Cached compiled readers avoid recurring reflection on raw native packets.
    internal static class FusionPlatformIdReader
    {
        /// <summary>
        /// Returns 0 for null. Otherwise it uses one compiled reader per runtime type, built the
        /// first time that type is seen.
        /// </summary>
        internal static ulong Get(object player)
        {
            if (player == null)
                return 0UL;
            Type type = player.GetType();
            // The lookup goes first so the usual cached case skips GetOrAdd; the stored Factory
            // delegate avoids creating a new delegate on each miss.
            if (!Readers.TryGetValue(type, out var reader))
                reader = Readers.GetOrAdd(type, Factory);
            return reader(player);
        }

        /// <summary>
        /// Compiles a reader that casts the object to the type and reads its PlatformID. A public,
        /// non-indexed instance property is preferred, then a public instance field.
        /// </summary>
        private static Func<object, ulong> BuildReader(Type type)
        {
            var input = Expression.Parameter(typeof(object), "player");
            var cast = Expression.Convert(input, type);
            Expression platform = null;
            PropertyInfo property = type.GetProperty("PlatformID", BindingFlags.Public | BindingFlags.Instance);
            if (property?.GetMethod?.IsPublic == true && property.GetIndexParameters().Length == 0)
                platform = Expression.Property(cast, property);
            else if (type.GetField("PlatformID", BindingFlags.Public | BindingFlags.Instance) is FieldInfo field)
                platform = Expression.Field(cast, field);
            // A ulong? becomes ulong, with null read as 0, so the unwrap step below is skipped.
            if (platform?.Type == typeof(ulong?))
                platform = Expression.Coalesce(platform, Expression.Constant(0UL));
            // Any other wrapper type with a public, non-indexed ulong Value property is read
            // through that property.
            if (platform is { Type: var nullableType } && nullableType != typeof(ulong) &&
                nullableType.GetProperty("Value", BindingFlags.Public | BindingFlags.Instance) is { PropertyType: var valueType } nullableValue &&
                valueType == typeof(ulong) &&
                nullableValue.GetMethod?.IsPublic == true && nullableValue.GetIndexParameters().Length == 0)
                platform = Expression.Property(platform, nullableValue);
            // Any other shape gives a reader that always returns 0. Because the callers need a
            // nonzero match, such a player fails the identity check.
            return platform?.Type != typeof(ulong)
                ? static _ => 0UL
                : Expression.Lambda<Func<object, ulong>>(platform, input).Compile();
        }

        private static readonly ConcurrentDictionary<Type, Func<object, ulong>> Readers = new ConcurrentDictionary<Type, Func<object, ulong>>();
        private static readonly Func<Type, Func<object, ulong>> Factory = BuildReader;
    }

    // Returns the first live player whose platform id matches.
    internal static class FusionPlayerLookup
    {
        /// <summary>
        /// Returns null for 0. Otherwise it scans every byte small id in ascending order and
        /// returns the first valid player whose id matches.
        /// </summary>
        internal static PlayerID ByPlatformId(ulong platformId)
        {
            if (platformId == 0UL)
                return null;
            for (int i = 0; i <= 255; i++)
                if (PlayerIDManager.HasPlayerID((byte)i))
                {
                    PlayerID player = PlayerIDManager.GetPlayerID((byte)i);
                    if (!PlayerID.IsNullOrInvalid(player) && FusionPlatformIdReader.Get(player) == platformId)
                        return player;
                }
            return null;
        }
    }
}
