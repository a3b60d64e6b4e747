/*
 * Manages the installed loadout packs and the presets of the active one: choosing, describing,
 * downloading, staging, applying and removing packs, plus the permission checks and per-team
 * preset queries built on them. Downloads go through SaveDownloadedPackWithMetadata, which either
 * commits straight to the live pack file or, for the active pack with changed content, stages it
 * at a pending path that ApplyWebsitePackUpdate later promotes. Both the download and update paths
 * hold PackStorageLock and write through PackFileTransaction, passing the pack path, the metadata
 * path and a callback that returns both texts. Static state (_activePack, _presets,
 * _syncedPresets, LibraryRevision) links the methods, and LibraryRevision is bumped after each
 * library change. While a non-managing client follows the host, the host-synced pack and presets
 * take precedence over local ones.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;

namespace DalvoRo.Modules.Milsim
{
    internal static partial class MilsimLoadouts
    {
        /// <summary>
        /// Counts faction entries under factionRegistry.pool, accepting either a bare pack or one
        /// wrapped in a "loadouts" object. A blank path, missing file, unparsable JSON or any
        /// missing or non-object level all give 0, so callers cannot tell an empty pool from an
        /// unreadable file. Example: {"loadouts":{"factionRegistry":{"pool":{"A":{},"B":{}}}}}
        /// gives 2.
        /// </summary>
        private static int CountFactionsInFile(string path)
        {
            try {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return 0;
                using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(path))) {
                JsonElement root = document.RootElement;
                // Unwrap the "loadouts" envelope if present; a root without it is treated as the
                // pack itself, the same rule ExtractLoadoutsJson applies.
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("loadouts", out JsonElement nested)
                    && nested.ValueKind == JsonValueKind.Object) {
                    root = nested;
                }
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("factionRegistry", out JsonElement registry)
                    || registry.ValueKind != JsonValueKind.Object
                    || !registry.TryGetProperty("pool", out JsonElement pool)
                    || pool.ValueKind != JsonValueKind.Object
                    ) return 0;
                // Each property of pool counts as one faction, whatever its value.
                return pool.EnumerateObject().Count();
                }
            } catch { return 0; }
        }

        /// <summary>
        /// Resolution order: the host-synced pack while following the host, then the placeholder if
        /// the local pack is flagged unavailable, then the library entry whose StorageKey matches
        /// _activePack ignoring case, and finally the placeholder again, so the result is never
        /// null.
        /// </summary>
        internal static PackChoice GetActivePackChoice()
        {
            if (IsFollowingHostPack && _syncedPack != null)
                return _syncedPack;
            if (_activePackUnavailable)
                return MissingLocalPackChoice();

            PackChoice choice = GetPackLibrary().FirstOrDefault(
                item => string.Equals(item.StorageKey, _activePack, StringComparison.OrdinalIgnoreCase));
            return choice ?? MissingLocalPackChoice();
        }

        /// <summary>
        /// Same lookup as GetActivePackChoice minus the host-synced step, so the player's own
        /// selection can be shown even while the host's pack is in use.
        /// </summary>
        internal static PackChoice GetLocalPackChoice()
        {
            PackChoice choice = _activePackUnavailable
                ? null
                : GetPackLibrary().FirstOrDefault(
                    item => string.Equals(item.StorageKey, _activePack, StringComparison.OrdinalIgnoreCase));
            return choice ?? MissingLocalPackChoice();
        }

        /// <summary>
        /// Placeholder for an active key with no installed library entry. System base keys get the
        /// system display name and key; any other key is described as a website pack, shown under
        /// the key itself, with PackId parsed from the key.
        /// </summary>
        private static PackChoice MissingLocalPackChoice()
        {
            return new PackChoice {
                SourceType = IsSystemBaseKey(_activePack) ? "System" : "Website",
                StorageKey = _activePack,
                DisplayName = IsSystemBaseKey(_activePack) ? SystemBaseDisplayName : _activePack,
                PackId = ParseWebsitePackId(_activePack),
                SyncState = "MISSING — RESTORE OR REDOWNLOAD",
                IsSystem = IsSystemBaseKey(_activePack),
                SystemKey = IsSystemBaseKey(_activePack) ? SystemBaseKey : ""
            };
        }

        /// <summary>
        /// Example result: "Name · 3 factions · 40 loadouts · &lt;SyncState&gt; · Revision 7 · by
        /// Owner". The revision part is dropped when InstalledRevision is 0 or less, and the owner
        /// part appears only while following the host with a non-blank owner.
        /// </summary>
        internal static string GetActivePackStatusLine()
        {
            PackChoice choice = GetActivePackChoice();
            string factions = $"{choice.FactionCount} factions · {choice.LoadoutCount} loadouts";
            string version = choice.InstalledRevision > 0
                ? $" · Revision {choice.InstalledRevision}"
                : "";
            string owner = IsFollowingHostPack && !string.IsNullOrWhiteSpace(choice.OwnerName)
                ? " · by " + choice.OwnerName
                : "";
            return $"{choice.DisplayName} · {factions} · {choice.SyncState}{version}{owner}";
        }
        /// <summary>
        /// Reads the flag from whatever GetActivePackChoice resolves, so while following the host
        /// it reflects the synced pack, not the local copy.
        /// </summary>
        internal static bool ActivePackHasPendingUpdate()
        {
            PackChoice choice = GetActivePackChoice();
            return choice.HasPendingUpdate;
        }

        /// <summary>
        /// Entry point for promoting a staged download; taking PackStorageLock keeps it from
        /// interleaving with SaveDownloadedPackWithMetadata writing the same pending, live or
        /// metadata files.
        /// </summary>
        internal static bool ApplyWebsitePackUpdate(string storageKey, out string result)
        {
            lock (PackStorageLock)
                return ApplyPackUpdateLocked(storageKey, out result);
        }

        private static bool ApplyPackUpdateLocked(string storageKey, out string result)
        {
            storageKey = ResolvePackStorageKey(storageKey);
            // Local pack keys are redirected to the system base storage key, so an update
            // requested for the local pack is applied to the base.
            if (IsLocalPackKey(storageKey))
                storageKey = SystemBaseStorageKey;

            // While the host's pack is being followed, the local active copy is left untouched and
            // the pending file stays in place for a later call.
            if (string.Equals(_activePack, storageKey, StringComparison.OrdinalIgnoreCase)
                && IsFollowingHostPack) {
                result = "The host controls the active match pack. Update your local copy after leaving the lobby.";
                return false;
            }
            string livePath = ResolvePackPath(storageKey);
            string livePendingPath = ResolvePackPendingPath(storageKey);
            // The pending file is what SaveDownloadedPackWithMetadata stages for an active pack
            // whose content changed; without it there is nothing to apply.
            if (string.IsNullOrWhiteSpace(livePendingPath) || !File.Exists(livePendingPath)) {
                result = "There's no pack update waiting.";
                return false;
            }

            try {
                string livePackMetadataPath = ResolvePackMetadataPath(storageKey);
                // Recover runs on the live pack and metadata paths before the metadata is loaded,
                // so the state read next comes after whatever it restores.
                PackFileTransaction.Recover(livePath, livePackMetadataPath);
                PackMetadataFile liveMetadata = LoadPackMetadata(storageKey) ?? new PackMetadataFile();
                // Resume check. NotificationsPending true with VerifiedSourceRevision caught up to
                // Revision means the files were already committed but notifying did not finish, so
                // the commit is skipped and only notification and cleanup run. Example: Revision
                // 5, Verified 5, pending true skips the commit; Verified 4 commits again.
                if (!liveMetadata.NotificationsPending
                    || liveMetadata.VerifiedSourceRevision < liveMetadata.Revision) {
                    string json = LoadoutPackReader.ReadValidated(livePendingPath);
                LoadoutFile pendingLoadouts = JsonSerializer.Deserialize<LoadoutFile>(json);
                if (pendingLoadouts?.Presets == null)
                    throw new InvalidDataException("Pack contains no loadout list");
                // For the active pack the presets are reloaded inside the commit callback, and the
                // live file receives the re-serialized current pack instead of the raw pending
                // text.
                bool wasActive = string.Equals(_activePack, storageKey, StringComparison.OrdinalIgnoreCase);
                // The runtime state is captured before the callback changes it and handed to
                // Commit as its rollback action.
                Action rollbackActivation = CapturePackRuntimeRollback();
                try {
                    PackFileTransaction.Commit(livePath, livePackMetadataPath, () => {
                        string liveJson = json;
                        if (wasActive) {
                            // The in-progress flag is raised only for the reload and is cleared in
                            // the finally block whether Commit succeeds or throws; _presets is
                            // cleared before EnsureLoaded, as SetActivePack also does.
                            _packActivationInProgress = true;
                            _presets = null;
                            EnsureLoaded(pendingLoadouts);
                            liveJson = SerializeCurrentPack();
                        }
                        // InstalledRevision never moves backward (installed 3, revision 5 gives
                        // 5), and VerifiedSourceRevision is set equal to it. NotificationsPending
                        // is set to wasActive, so an active pack is notified below, and if that
                        // step fails the flag is still set for the resume path above.
                        liveMetadata.InstalledRevision = Math.Max(
                            liveMetadata.InstalledRevision, liveMetadata.Revision);
                        liveMetadata.VerifiedSourceRevision = liveMetadata.InstalledRevision;
                        liveMetadata.NotificationsPending = wasActive;
                        liveMetadata.LastSyncedAtUtc = DateTime.UtcNow.ToString("o");
                        return (liveJson, JsonSerializer.Serialize(liveMetadata, JsonOptions));
                    }, rollbackActivation);
                } finally {
                    _packActivationInProgress = false;
                }
                }
                // Notifications fire first and the flag is cleared and saved afterwards; if saving
                // throws, the flag stays set and a later call notifies again instead of skipping.
                if (liveMetadata.NotificationsPending) {
                    MilsimModule.NotifyActivePackChanged(GetPackDisplayName(storageKey));
                    MilsimModule.NotifyLoadoutsChanged();
                    liveMetadata.NotificationsPending = false;
                    SavePackMetadata(storageKey, liveMetadata);
                }
                // The pending file is deleted only after everything above succeeded; any exception
                // leaves it so the update can be attempted again.
                File.Delete(livePendingPath);
                LibraryRevision++;
                result = "Updated " + GetPackDisplayName(storageKey);
                _lastResult = result;
                DiagnosticsTelemetry.Event("milsim", "pack_update_applied", "info", storageKey);
                return true;
            } catch (Exception ex) {
                // On failure the pending file and metadata stay as they were, and the message
                // carries the exception text.
                DiagnosticLog.Failure("Loadout", "pack.apply_update", "LOADOUT_PACK_UPDATE_FAILED",
                    "asset=" + storageKey + " result=rollback_or_publication_pending retry=automatic", ex);
                result = "Couldn't apply the pack update: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Every check runs before any state changes: an unresolved path, a missing file for a
        /// non-local key, a non-managing client in a networked session, or an unreadable or invalid
        /// pack all return false with the current pack kept. Local pack keys do not need their file
        /// to exist.
        /// </summary>
        internal static bool SetActivePack(string packName, out string result)
        {
            packName = ResolvePackStorageKey(packName);
            string newPath = ResolvePackPath(packName);
            if (newPath == null || (!IsLocalPackKey(packName) && !File.Exists(newPath))) {
                result = "Can't find the pack " + GetPackDisplayName(packName) + ".";
                return false;
            }
            if (FusionSyncModule.NetworkActive && !MilsimModule.CanManage) {
                result = "Only the host can change the pack. Ask them to switch it.";
                return false;
            }

            LoadoutFile loaded;
            try {
                // Pending storage recovery for this key runs before its file is read, so the read
                // sees the recovered file.
                RecoverPackStorage(packName);
                string json = LoadoutPackReader.ReadValidated(newPath);
                loaded = JsonSerializer.Deserialize<LoadoutFile>(json);
                if (loaded?.Presets == null)
                    throw new InvalidDataException("Pack contains no loadout list");
            } catch (Exception ex) {
                DiagnosticLog.Failure("Loadout", "pack.select", "LOADOUT_PACK_OPEN_FAILED",
                    "result=current_pack_retained retry=manual", ex);
                result = "Couldn't open the pack: " + ex.Message
                    + ". Your current pack is still selected.";
                return false;
            }

            // Session state and the previous key are captured before switching, for the result
            // message and telemetry.
            bool inSession = MilsimModule.SessionActive;
            string previous = _activePack;
            _activePack = packName;
            _filePath = newPath;
            // The choice is persisted only when the preference entry exists.
            if (_pActivePack != null) { _pActivePack.Value = packName; _prefs.SaveToFile(false); }
            // _presets is cleared so the freshly read loaded file replaces the old presets.
            _presets = null;
            EnsureLoaded(loaded);
            MilsimModule.NotifyLoadoutsChanged();
            LibraryRevision++;

            string detail = "";
            // Mid-session, NotifyActivePackChanged returns how many kit picks it cleared. Example:
            // 2 gives ", 2 kit pick(s) cleared - applies on next equip"; 0 gives ", applies on
            // next equip".
            if (inSession) {
                int refreshed = MilsimModule.NotifyActivePackChanged(GetPackDisplayName(packName));
                detail = refreshed > 0
                    ? $", {refreshed} kit pick(s) cleared - applies on next equip"
                    : ", applies on next equip";
            }
            result = $"Using Pack {GetPackDisplayName(packName)} ({_presets.Count} loadout(s)){detail}";
            _lastResult = result;
            DiagnosticsTelemetry.Event("milsim", "pack_selected", "info",
                $"{previous} -> {packName} | {_presets.Count} loadouts | mid-match {inSession}");
            return true;
        }

        /// <summary>
        /// Website downloads are keyed by pack id and slug; if that key is blank the sanitized
        /// display name is used. They are saved as non-system "Website" packs.
        /// </summary>
        internal static bool SaveDownloadedWebsitePack(
            long packId,
            string slug,
            string displayName,
            string ownerName,
            long revision,
            bool isOwned,
            bool isSubscribed,
            int factionCount,
            int loadoutCount,
            string updatedAtUtc,
            string json,
            out string result)
        {
            string storageKey = GetWebsiteStorageKey(packId, slug);
            if (string.IsNullOrWhiteSpace(storageKey))
                storageKey = SanitizePackName(displayName);

            return SaveDownloadedPackWithMetadata(
                storageKey, "Website", packId, slug, displayName, ownerName, revision,
                isOwned, isSubscribed, false, "", factionCount, loadoutCount, updatedAtUtc,
                json, out result);
        }

        /// <summary>
        /// When the download holds no loadouts but the installed base has some, the download is
        /// dropped and true returned with a note, so an empty response cannot replace a working
        /// base. Otherwise it is saved as the system pack, with a default owner if none is given.
        /// </summary>
        internal static bool SaveDownloadedSystemBasePack(
            long packId,
            string slug,
            string ownerName,
            long revision,
            int factionCount,
            int loadoutCount,
            string updatedAtUtc,
            string json,
            out string result)
        {
            if (CountLoadoutsInJson(json) == 0 && CountLoadoutsInFile(ResolvePackPath(SystemBaseStorageKey)) > 0) {
                result = "GalriBex Base download was empty; kept the installed Base";
                DiagnosticsTelemetry.Event("milsim", "system_base_pack_download_empty", "warn",
                    $"pack {packId} | revision {revision}");
                return true;
            }
            return SaveDownloadedPackWithMetadata(
                SystemBaseStorageKey, "System", packId, slug, SystemBaseDisplayName,
                string.IsNullOrWhiteSpace(ownerName) ? "GalriBex" : ownerName,
                revision, false, false, true, SystemBaseKey, factionCount, loadoutCount,
                updatedAtUtc, json, out result);
        }

        /// <summary>
        /// Core download writer, run entirely under PackStorageLock. Steps: resolve paths, extract
        /// and validate the loadouts JSON, reject stale revisions, decide whether content changed,
        /// merge metadata, then stage to the pending path for the active pack or commit the live
        /// file. Any exception returns false with nothing further written.
        /// </summary>
        private static bool SaveDownloadedPackWithMetadata(
            string storageKey,
            string sourceType,
            long packId,
            string slug,
            string displayName,
            string ownerName,
            long revision,
            bool isOwned,
            bool isSubscribed,
            bool isSystem,
            string systemKey,
            int factionCount,
            int loadoutCount,
            string updatedAtUtc,
            string json,
            out string result)
        {
            lock (PackStorageLock) {
            try {
                string livePath = ResolvePackPath(storageKey);
                string livePendingPath = ResolvePackPendingPath(storageKey);
                if (string.IsNullOrWhiteSpace(livePath) || string.IsNullOrWhiteSpace(livePendingPath)) {
                    result = "Can't reach pack storage.";
                    return false;
                }
                // Falls back to _directory when the live path has no directory part.
                Directory.CreateDirectory(Path.GetDirectoryName(livePath) ?? _directory);
                // Validation happens before any write; invalid JSON throws into the catch below.
                string loadoutsJson = ExtractLoadoutsJson(json);
                LoadoutPackReader.Validate(loadoutsJson);

                PackMetadataFile meta = LoadPackMetadata(storageKey);
                long installedRevision = meta?.InstalledRevision ?? 0;
                // Revision 0 marks an unversioned download and skips the stale check. Otherwise
                // the download is compared with the higher of the installed and known revisions,
                // and an older one returns true without writing. Example: installed 4, known 6:
                // download 5 is ignored, download 6 proceeds.
                if (revision > 0)
                {
                    long localKnownRevision = Math.Max(installedRevision, meta?.Revision ?? 0);
                    if (revision < localKnownRevision) {
                        result = "Ignored an older pack download; a newer revision is already available";
                        return true;
                    }
                }

                // contentChanged is true when there is no live file, when a system or website
                // revision is not yet verified, or, when both the download and the install have
                // revisions, when the download is newer; otherwise the live file text is compared
                // exactly. Example: installed 5, verified 5, download 5 with a live file is
                // unchanged, so only metadata is saved.
                bool isActive = string.Equals(_activePack, storageKey, StringComparison.OrdinalIgnoreCase);
                bool liveExists = File.Exists(livePath);
                bool revisionJustPulled = revision > 0 && installedRevision > 0 && revision > installedRevision;
                bool revisionUnverified = revision > 0
                    && (isSystem || sourceType == "Website")
                    && (meta?.VerifiedSourceRevision ?? 0) < revision;
                bool contentChanged = !liveExists
                    || revisionUnverified
                    || (revision > 0 && installedRevision > 0
                        ? revisionJustPulled
                        : !string.Equals(File.ReadAllText(livePath), loadoutsJson, StringComparison.Ordinal));
                // Existing metadata is updated in place; CleanText caps each text field, and
                // Revision never decreases.
                PackMetadataFile nextMetadata = meta ?? new PackMetadataFile();
                nextMetadata.SourceType = sourceType;
                nextMetadata.PackId = packId;
                nextMetadata.Slug = CleanText(slug, 64, "");
                nextMetadata.DisplayName = CleanText(displayName, 80, storageKey);
                nextMetadata.OwnerName = CleanText(ownerName, 40, "");
                nextMetadata.Revision = Math.Max(revision, nextMetadata.Revision);
                nextMetadata.IsOwned = isOwned;
                nextMetadata.IsSubscribed = isSubscribed;
                nextMetadata.IsSystem = isSystem;
                nextMetadata.SystemKey = CleanText(systemKey, 80, "");
                nextMetadata.FactionCount = factionCount;
                nextMetadata.LoadoutCount = loadoutCount;
                nextMetadata.UpdatedAtUtc = CleanText(updatedAtUtc, 40, "");
                nextMetadata.LastSyncedAtUtc = DateTime.UtcNow.ToString("o");

                // For the active pack, changed content goes to the pending path rather than live.
                // InstalledRevision and VerifiedSourceRevision are left behind the new Revision,
                // so ApplyPackUpdateLocked later sees the gap and commits. The rollback is empty
                // because no runtime state is touched here.
                if (isActive && contentChanged) {
                    PackFileTransaction.Commit(livePendingPath, ResolvePackMetadataPath(storageKey), () => {
                        return (loadoutsJson, JsonSerializer.Serialize(nextMetadata, JsonOptions));
                    }, () => { });
                    result = "Pack " + nextMetadata.DisplayName + " downloaded; automatic update queued";
                    DiagnosticsTelemetry.Event("milsim", "pack_update_available", "info",
                        $"{storageKey} | installed {installedRevision} | remote {revision}");
                    return true;
                }

                // Inactive or unchanged: record the higher revision as installed and verified, and
                // clear any pending notification.
                nextMetadata.InstalledRevision = Math.Max(revision, installedRevision);
                nextMetadata.VerifiedSourceRevision = nextMetadata.InstalledRevision;
                nextMetadata.NotificationsPending = false;
                // Changed content commits pack and metadata together through the transaction;
                // unchanged content only rewrites metadata.
                if (contentChanged) {
                    PackFileTransaction.Commit(livePath, ResolvePackMetadataPath(storageKey), () => {
                        return (loadoutsJson, JsonSerializer.Serialize(nextMetadata, JsonOptions));
                    }, () => { });
                } else {
                    SavePackMetadata(storageKey, nextMetadata);
                }
                // Any previously staged pending file is dropped, because the live copy now holds
                // this revision or newer.
                if (File.Exists(livePendingPath))
                    File.Delete(livePendingPath);
                result = contentChanged ? "Pack " + nextMetadata.DisplayName + " updated"
                    : "Pack " + nextMetadata.DisplayName + " already synced";
                DiagnosticsTelemetry.Event("milsim",
                    contentChanged ? "pack_downloaded" : "pack_download_unchanged",
                    "info", storageKey);
                return true;
            } catch (Exception ex) {
                DiagnosticLog.Failure("Loadout", "pack.save_download", "LOADOUT_PACK_SAVE_FAILED",
                    $"asset={storageKey} revision={revision} retry=manual", ex);
                result = "Couldn't save the pack: " + ex.Message;
                return false;
            }
            }
        }

        /// <summary>
        /// Manual download: sanitized name, "Downloaded" source and revision 0, so the stale check
        /// is skipped, revisionUnverified is false, and change is detected by a missing live file
        /// or text comparison.
        /// </summary>
        internal static bool SaveDownloadedPack(string packName, string json, out string result)
        {
            packName = SanitizePackName(packName);
            return SaveDownloadedPackWithMetadata(
                packName, "Downloaded", 0, "", packName, "", 0, false, false, false, "",
                0, 0, "", json, out result);
        }

        /// <summary>
        /// Returns the raw text of a "loadouts" object when present, otherwise the whole root;
        /// invalid JSON throws from Parse.
        /// </summary>
        private static string ExtractLoadoutsJson(string json)
        {
            using (JsonDocument document = JsonDocument.Parse(json)) {
                JsonElement root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("loadouts", out JsonElement representation)
                    && representation.ValueKind == JsonValueKind.Object)
                    return representation.GetRawText();
                return root.GetRawText();
            }
        }

        internal static bool RemoveDownloadedPack(string packName, out string result)
        {
            packName = ResolvePackStorageKey(packName);
            // Blank, local and system base keys are all refused with the same message.
            if (string.IsNullOrWhiteSpace(packName) || IsLocalPackKey(packName)) {
                result = "GalriBex Base cannot be removed";
                return false;
            }
            if (IsSystemBaseKey(packName)) {
                result = "GalriBex Base cannot be removed";
                return false;
            }
            // The host's active pack cannot be removed while following it.
            if (IsFollowingHostPack
                && string.Equals(_activePack, packName, StringComparison.OrdinalIgnoreCase)) {
                result = "The host controls the active pack; leave the lobby before removing its local copy";
                return false;
            }
            try {
                string livePath = ResolvePackPath(packName);
                if (livePath == null || !File.Exists(livePath)) {
                    result = "Pack " + packName + " isn't installed.";
                    return false;
                }

                string displayName = GetPackDisplayName(packName);
                // The active pack is switched to the system base before deletion, so _activePack
                // never points at a deleted file; if that switch fails, SetActivePack's message is
                // returned and nothing is deleted.
                if (string.Equals(_activePack, packName, StringComparison.OrdinalIgnoreCase)
                    && !SetActivePack(SystemBaseStorageKey, out result)) {
                    return false;
                }
                File.Delete(livePath);

                // Metadata and pending files are removed with the pack, each only when its path
                // resolves and the file exists.
                string liveMetadataPath = ResolvePackMetadataPath(packName);
                string livePendingPath = ResolvePackPendingPath(packName);
                if (!string.IsNullOrWhiteSpace(liveMetadataPath) && File.Exists(liveMetadataPath))
                    File.Delete(liveMetadataPath);
                if (!string.IsNullOrWhiteSpace(livePendingPath) && File.Exists(livePendingPath))
                    File.Delete(livePendingPath);

                MilsimModule.NotifyLoadoutsChanged();
                LibraryRevision++;
                result = "Pack " + displayName + " removed";
                _lastResult = result;
                DiagnosticsTelemetry.Event("milsim", "pack_uninstalled", "info", packName);
                return true;
            } catch (Exception ex) {
                DiagnosticLog.Failure("Loadout", "pack.uninstall", "LOADOUT_PACK_UNINSTALL_FAILED",
                    "asset=" + packName + " retry=manual", ex);
                result = "Couldn't uninstall the pack: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// During a networked session a client that cannot manage reads the presets synced from the
        /// host (_syncedPresets) once they have arrived; otherwise the local presets are used.
        /// </summary>
        private static List<LoadoutPreset> ActivePresets {
            get {
                if (!MilsimModule.CanManage
                    && FusionSyncModule.NetworkActive
                    && _syncedPresets != null) {
                    return _syncedPresets;
                }
                // Loading is done lazily on first access to the local presets.
                EnsureLoaded();
                return _presets;
            }
        }

        /// <summary>
        /// Local admin rights come from managing, being a squad leader, matching OwnerPlatformId,
        /// appearing in the host-synced admin ids (0 never matches), the owner account role, or a
        /// grant in the synced admin accounts. These are host-synced lists, unlike IsAdminId, which
        /// reads local ones.
        /// </summary>
        internal static bool IsLocalAdmin()
        {
            if (MilsimModule.CanManage || MilsimModule.IsLocalSquadLeader()) return true;
            ulong id = MilsimModule.GetLocalPlatformId();
            if (id == OwnerPlatformId || (id != 0 && _syncedAdmins.Contains(id))) return true;
            return AccessControlModule.LocalAccountRole == "owner"
                || AccountPermissionSubjects.HasAccountGrant(
                    _syncedAdminAccounts, AccessControlModule.LocalAccountId);
        }

        /// <summary>
        /// Checks any player against the local lists _admins and _adminAccounts, loading them
        /// first; id 0 passes only as the owner id or a squad leader.
        /// </summary>
        internal static bool IsAdminId(ulong platformId)
        {
            if (platformId == OwnerPlatformId || MilsimModule.IsSquadLeader(platformId)) return true;
            EnsureLoaded();
            return platformId != 0
                && (_admins.Contains(platformId) || IsAccountAdmin(platformId));
        }

        /// <summary>
        /// No one edits MilsimTeam.None. Managers and admins may edit any team; a squad leader may
        /// edit only their own.
        /// </summary>
        internal static bool CanLocalEditTeam(MilsimTeam team)
        {
            if (team == MilsimTeam.None) return false;
            if (MilsimModule.CanManage) return true;
            ulong localId = MilsimModule.GetLocalPlatformId();
            if (localId == OwnerPlatformId
                || (localId != 0 && _syncedAdmins.Contains(localId))
                || AccessControlModule.LocalAccountRole == "owner"
                || AccountPermissionSubjects.HasAccountGrant(
                    _syncedAdminAccounts, AccessControlModule.LocalAccountId)) return true;
            return team != MilsimTeam.None
                && MilsimModule.IsLocalSquadLeader()
                && MilsimModule.GetLocalTeam() == team;
        }

        /// <summary>
        /// Same rule as CanLocalEditTeam for another player, using the local admin lists.
        /// </summary>
        internal static bool CanAdminEditTeam(ulong platformId, MilsimTeam team)
        {
            EnsureLoaded();
            if (team == MilsimTeam.None) return false;
            if (platformId == OwnerPlatformId || (platformId != 0 && (_admins.Contains(platformId) || IsAccountAdmin(platformId)))) return true;
            return team != MilsimTeam.None && MilsimModule.IsSquadLeader(platformId)
                && MilsimModule.GetTeam(platformId) == team;
        }

        /// <summary>
        /// True for a verified account owner, or for a verified account whose id has a grant in
        /// _adminAccounts.
        /// </summary>
        private static bool IsAccountAdmin(ulong platformId)
        {
            return AccessControlModule.IsVerifiedAccountOwner(platformId)
                || (AccessControlModule.TryGetVerifiedAccount(
                        platformId, out string accountId)
                    && AccountPermissionSubjects.HasAccountGrant(
                        _adminAccounts, accountId));
        }

        /// <summary>
        /// Uses the player's selected preset if it exists for their team; otherwise falls back to
        /// the team default, which is the empty name when the team has no presets.
        /// </summary>
        internal static LoadoutPreset GetLocalPreset()
        {
            MilsimTeam team = MilsimModule.GetLocalTeam();
            string selected = MilsimModule.GetLocalLoadoutName();
            if (!string.IsNullOrWhiteSpace(selected)) {
                LoadoutPreset preferred = FindPreset(selected, team);
                if (preferred != null) return preferred;
            }

            string defaultName = GetDefaultPresetName(team);
            return FindPreset(defaultName, team);
        }

        internal static string GetStatusLine()
        {
            LoadoutPreset preset = GetLocalPreset();
            string content = preset == null || preset.Items.Count == 0
                ? "No loadout items defined yet"
                : $"Preset <b>{preset.Name}</b>: {preset.Items.Count} item(s)";
            // The source line shows whether presets come from the host, are still awaited from it,
            // or come from the local pack.
            string source = (!MilsimModule.CanManage && FusionSyncModule.NetworkActive)
                ? (_syncedPresets != null
                    ? "Presets: host Pack <b>" + ActivePackName + "</b>"
                    : "Presets: waiting for the host")
                : "Presets: local Pack <b>" + ActivePackName + "</b>";
            string suffix = MilsimModule.IsLocalSquadLeader() ? " | <b>SQUAD LEADER</b>" : "";
            return content + suffix + "\n" + source;
        }


        /// <summary>
        /// Names that are non-blank and belong to the team, deduplicated ignoring case, ordered by
        /// GetPresetSortKey then alphabetically.
        /// </summary>
        internal static IReadOnlyList<string> GetPresetNames(MilsimTeam team)
        {
            return ActivePresets
                .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name) && PresetBelongsTo(p, team))
                .Select(p => p.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(GetPresetSortKey)
                .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        internal static int GetPresetItemCount(string name, MilsimTeam team)
        {
            return FindPreset(name, team)?.Items?.Count ?? 0;
        }

        /// <summary>
        /// Duplicates are counted by normalized barcode; the first maxItems distinct items (at
        /// least 1) are listed with "xN" for repeats, then the count of remaining distinct items.
        /// Example: items A, A, B, C, D with maxItems 3 give "A x2, B, C +1".
        /// </summary>
        internal static string GetPresetItemPreview(string name, MilsimTeam team, int maxItems = 3)
        {
            LoadoutPreset preset = FindPreset(name, team);
            if (preset?.Items == null || preset.Items.Count == 0) return "empty";

            var names = new List<string>();
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in preset.Items) {
                string barcode = NormalizeBarcode(raw);
                if (string.IsNullOrWhiteSpace(barcode)) continue;
                counts.TryGetValue(barcode, out int count);
                counts[barcode] = count + 1;
            }

            foreach (string item in preset.Items.Select(NormalizeBarcode)
                .Where(b => !string.IsNullOrWhiteSpace(b)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string label = GetItemDisplayName(item);
                int count = counts.TryGetValue(item, out int value) ? value : 1;
                names.Add(count > 1 ? $"{label} x{count}" : label);
                if (names.Count >= Mathf.Max(1, maxItems)) break;
            }

            int remaining = counts.Count - names.Count;
            return remaining <= 0
                ? string.Join(", ", names)
                : $"{string.Join(", ", names)} +{remaining}";
        }

        internal static bool IsPresetAvailable(string name, MilsimTeam team)
        {
            return FindPreset(name, team) != null;
        }

        internal static string GetDefaultPresetName(MilsimTeam team)
        {
            // Prefers "Rifleman", then "Standard", else the alphabetically first name; returns ""
            // when the team has no presets.
            List<LoadoutPreset> teamPresets = ActivePresets.Where(p => PresetBelongsTo(p, team)).ToList();
            if (teamPresets.Count == 0) return "";

            LoadoutPreset fallback = teamPresets.FirstOrDefault(
                    p => string.Equals(p.Name, "Rifleman", StringComparison.OrdinalIgnoreCase))
                ?? teamPresets.FirstOrDefault(p => string.Equals(p.Name, "Standard", StringComparison.OrdinalIgnoreCase))
                ?? teamPresets.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).First();

            return fallback.Name;
        }

        internal static int GetPresetPlayerLimit(string name, MilsimTeam team)
        {
            // Clamped to 0–64; 0 is reported elsewhere in this file as unlimited.
            return Mathf.Clamp(FindPreset(name, team)?.PlayerLimit ?? 0, 0, 64);
        }

        internal static bool SetPresetPlayerLimit(string presetName, MilsimTeam team, int value, out string result)
        {
            // After the permission check, a non-managing client in a networked session only sends
            // the request to the host and returns true without changing anything locally;
            // otherwise the local preset is edited, saved and announced.
            if (!IsLocalAdmin() || !CanLocalEditTeam(team)) {
                result = "You can only change loadouts for your own team";
                return false;
            }

            presetName = CleanPresetName(presetName);
            value = Mathf.Clamp(value, 0, 64);
            if (!MilsimModule.CanManage && FusionSyncModule.NetworkActive) {
                MilsimModule.SendLoadoutLimit(presetName, team, value);
                result = value == 0
                    ? "Requested unlimited players for " + presetName
                    : $"Requested max {value} players for {presetName}";
                return true;
            }

            EnsureLoaded();
            // Edits _presets directly, not ActivePresets, because only the local pack is changed
            // here.
            LoadoutPreset preset = _presets.FirstOrDefault(p => PresetBelongsTo(p, team)
                && string.Equals(p.Name, presetName, StringComparison.OrdinalIgnoreCase));
            if (preset == null) {
                result = "Loadout " + presetName + " not found";
                return false;
            }

            preset.PlayerLimit = value;
            // If Save fails, its message in _lastResult is returned and no change notification is
            // sent.
            if (!Save()) {
                result = _lastResult;
                return false;
            }
            MilsimModule.NotifyLoadoutsChanged();
            result = preset.PlayerLimit == 0
                ? preset.Name + ": unlimited players"
                : $"{preset.Name}: max {preset.PlayerLimit} players";
            return true;
        }
    }
}
