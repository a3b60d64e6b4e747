/*
 * Replaces a pack file and its metadata file as one unit by first writing a journal beside the
 * pack that holds their previous contents, with null for an absent file. Commit resolves any
 * leftover journal, writes a new one, calls activate for the new contents, writes both files,
 * marks the journal committed and then deletes it. On failure it runs the runtime rollback and
 * restores only the files already written. The journal is kept when any recovery step fails, so a
 * later Recover can finish the rollback.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DalvoRo.Modules.Milsim;

/// <summary>
/// Writes a loadout pack and its metadata behind a recovery record, so an
/// interrupted or failed activation can be rolled back to the previous files.
/// </summary>
internal static class PackFileTransaction {
    private sealed class Journal {
        public int Version { get; set; }
        public bool Committed { get; set; }
        public string Pack { get; set; }
        public string Metadata { get; set; }
    }

    /// <summary>
    /// Null stands for a file that did not exist, which is distinct from an empty file.
    /// </summary>
    private static string Before(string path)=>File.Exists(path)?File.ReadAllText(path):null;

    private static void Restore(string path,string contents) {
        // Restoring null deletes the file, returning to the state where it was absent.
        if(contents==null) { if(File.Exists(path)) File.Delete(path); }
        else LoadoutPackReader.WriteAtomic(path,contents);
    }

    internal static void Recover(string pack,string metadata) {
        string journalPath=pack+".transaction";
        if(!File.Exists(journalPath)) return;
        string text=File.ReadAllText(journalPath);
        using(JsonDocument document=JsonDocument.Parse(text)) {
            JsonElement root=document.RootElement;
            // The three properties are checked before deserializing, because missing properties
            // would deserialize to false and null and read as an uncommitted journal whose files
            // were absent, which would delete both files.
            if(root.ValueKind!=JsonValueKind.Object||!root.TryGetProperty("Committed",out _)||
               !root.TryGetProperty("Pack",out _)||!root.TryGetProperty("Metadata",out _))
                throw new InvalidDataException("Pack recovery record is incomplete");
            Journal journal=JsonSerializer.Deserialize<Journal>(text);
            if(journal==null||journal.Version!=1)
                throw new InvalidDataException("Pack recovery record is invalid");
            // A committed journal means both files already hold the new contents. Only the journal
            // itself is stale, and a failed delete is retried on the next Recover.
            if(journal.Committed) {
                try { File.Delete(journalPath); }
                catch(IOException) { }
                return;
            }
            Restore(pack,journal.Pack);
            Restore(metadata,journal.Metadata);
            // The journal is deleted only after both restores succeed; if either throws, it stays
            // for another attempt.
            File.Delete(journalPath);
        }
    }

    internal static void Commit(string pack,string metadata,
                                Func<(string Pack,string Metadata)> activate,Action rollbackRuntime) {
        // A leftover journal is resolved first, so its saved contents are not overwritten by the
        // new one.
        Recover(pack,metadata);
        Journal journal=new Journal { Version=1,Pack=Before(pack),Metadata=Before(metadata) };
        string journalPath=pack+".transaction";
        LoadoutPackReader.WriteAtomic(journalPath,JsonSerializer.Serialize(journal));
        bool packWritten=false,metadataWritten=false;
        try {
            (string Pack,string Metadata) activated=activate();
            LoadoutPackReader.WriteAtomic(pack,activated.Pack);
            packWritten=true;
            LoadoutPackReader.WriteAtomic(metadata,activated.Metadata);
            metadataWritten=true;
            journal.Committed=true;
            LoadoutPackReader.WriteAtomic(journalPath,JsonSerializer.Serialize(journal));
        }
        catch(Exception failure) {
            Exception recoveryFailure=null;
            try { rollbackRuntime(); }
            catch(Exception e) { recoveryFailure=e; }
            try {
                if(packWritten) Restore(pack,journal.Pack);
                if(metadataWritten) Restore(metadata,journal.Metadata);
                // When the runtime rollback failed, the journal is kept even though the files were
                // restored.
                if(recoveryFailure==null) File.Delete(journalPath);
            }
            catch(Exception e) { recoveryFailure=e; }
            if(recoveryFailure!=null)
                throw new AggregateException("Pack activation failed; recovery record retained",
                    new[] { failure,recoveryFailure });
            // Rethrows the original activation failure with its stack intact.
            throw;
        }
        // A failed delete here is harmless, because Recover treats a committed journal as
        // finished.
        try { File.Delete(journalPath); }
        catch(IOException) { }
    }
}
