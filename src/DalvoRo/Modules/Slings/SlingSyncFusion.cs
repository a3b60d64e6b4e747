/*
 * Shares the local player's sling state as one metadata string and rebuilds other players' rows
 * from theirs. Guns are identified as LabFusion entity ID plus GunExtender index, and rows are
 * separated by ';' with ':'-separated fields. The ownership helpers limit carrying and taking guns
 * to entities that are unowned or owned locally.
 */
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Player;
using LabFusion.SDK.Metadata;
using Il2CppSLZ.Marrow;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DalvoRo.Modules.Slings;

/// <summary>
/// LabFusion bridge for Slings. Rope state is replicated through player
/// metadata; no custom network packets are sent.
/// </summary>
internal static class SlingSyncFusion
{
    internal const string Key = "GalriBex.Slings";
    /// <summary>
    /// The value last written successfully. It is compared with the stored metadata to skip
    /// redundant writes.
    /// </summary>
    private static string _published;

    internal static bool TryKey(Gun gun, out string key)
    {
        key = null;
        if (!gun || !GunExtender.Cache.TryGet(gun, out var entity) || entity == null || !entity.IsRegistered)
            return false;

        var index = entity.GetExtender<GunExtender>()?.GetIndex(gun);
        if (!index.HasValue)
            return false;

        // For example, entity 12 with gun index 0 gives "12:0".
        key = entity.ID + ":" + index.Value;
        return true;
    }

    internal static void Publish(string value)
    {
        var metadata = PlayerIDManager.LocalID?.Metadata?.Metadata;
        if (metadata == null)
        {
            // With no local player metadata, the cache is cleared so the next available session
            // writes afresh.
            _published = null;
            return;
        }

        metadata.TryGetMetadata(Key, out string existing);
        // A null or empty value removes the key if one exists.
        if (string.IsNullOrEmpty(value))
        {
            if (!string.IsNullOrEmpty(existing))
                metadata.TryRemoveMetadata(Key);
            _published = value;
            return;
        }
        // The write is skipped only when both the stored metadata and the cache already hold the
        // value.
        if (existing == value && _published == value)
            return;

        // The cache is updated only on a successful set, so a failed set is retried on the next
        // call.
        if (metadata.TrySetMetadata(Key, value))
            _published = value;
    }

    internal static void Forget()
    {
        // Clears the cache so the next Publish writes even if the metadata already matches.
        _published = null;
    }

    private static NetworkEntity Entity(Gun gun)
    {
        if (!gun || !GunExtender.Cache.TryGet(gun, out var entity) || entity == null ||
            !entity.IsRegistered || entity.IsDestroyed)
            return null;
        return entity;
    }

    internal static bool CarryAllowed(Gun gun)
    {
        var entity = Entity(gun);
        // Allowed when the gun is not networked, is owned locally, or has no owner and is not
        // owner-locked.
        return entity == null || entity.IsOwner || (!entity.HasOwner && !entity.IsOwnerLocked);
    }

    internal static void TakeOwnership(Gun gun)
    {
        var entity = Entity(gun);
        if (entity == null || entity.IsOwner || entity.HasOwner || entity.IsOwnerLocked)
            return;
        NetworkEntityManager.TakeOwnership(entity);
    }

    /// <summary>
    /// Reads at most four rows per remote player. For example, "12:0:3:2" gives entity 12, gun
    /// index 0, colour 3 and length 2; a missing colour defaults to 0 and a missing length to 1.
    /// Rows whose IDs fail to parse as ushort, or whose entity or gun cannot be resolved, are
    /// skipped.
    /// </summary>
    internal static void Collect(List<GunSlingModule.Remote> into)
    {
        into.Clear();
        foreach (var id in PlayerIDManager.PlayerIDs)
        {
            if (id == null || id.IsMe || !id.IsValid)
                continue;

            var metadata = id.Metadata?.Metadata;
            if (metadata == null || !metadata.TryGetMetadata(Key, out string value) ||
                string.IsNullOrEmpty(value))
                continue;

            var rows = value.Split(';');
            for (int j = 0; j < rows.Length && j < 4; j++)
            {
                var fields = rows[j].Split(':');
                if (fields.Length < 2 || !ushort.TryParse(fields[0], out ushort entityId) ||
                    !ushort.TryParse(fields[1], out ushort gunIndex))
                    continue;
                int colour = fields.Length > 2 && int.TryParse(fields[2], out var parsedColour)
                    ? parsedColour
                    : 0;
                int length = fields.Length > 3 && int.TryParse(fields[3], out var parsedLength)
                    ? parsedLength
                    : 1;

                var entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(entityId);
                if (entity == null || entity.IsDestroyed)
                    continue;
                Gun gun = null;
                // A lookup that throws is treated the same as a missing gun.
                try { gun = entity.GetExtender<GunExtender>()?.GetComponent(gunIndex); } catch { }
                if (!gun)
                    continue;

                into.Add(new GunSlingModule.Remote { Gun = gun, Owner = id.SmallID, Colour = colour, Length = length });
            }
        }
    }
}
