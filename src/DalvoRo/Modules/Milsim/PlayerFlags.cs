/*
 * Keeps the local player's flag code in a MelonLoader preference, together with a table of flag
 * codes keyed by platform id for the local and remote players. Codes are normalized and checked
 * against the catalog. An unknown local code is refused, while an unknown remote code is stored as
 * no flag. Revision is a counter incremented whenever the set of known flags may have changed.
 * Each Update adds the local entry once a platform id exists and drops remote entries not
 * refreshed within 300 seconds. The table is guarded by StateLock; Revision and the preference
 * fields are not.
 */
using System;
using System.Collections.Generic;
#pragma warning disable CS0618,CS8632

namespace DalvoRo.Modules.Milsim;

internal static class PlayerFlags {
    /// <summary>
    /// Measured in the units of GalriBexClock.Now; only non-local entries expire.
    /// </summary>
    private const float RemoteEntryLifetimeSeconds=300f;
    private static MelonLoader.MelonPreferences_Category _prefs;
    private static MelonLoader.MelonPreferences_Entry<string> _pFlagCode;
    internal static string LocalFlagCode { get; private set; } = "";
    internal static int Revision { get; private set; }

    internal static void Init() {
        _prefs=MelonLoader.MelonPreferences.CreateCategory("GalriBex_PlayerFlag");
        _pFlagCode=_prefs.CreateEntry("FlagCode","");
        // A stored code that is not in the catalog becomes empty. The corrected value is assigned
        // back to the preference but not explicitly saved here.
        string code=MilsimFlags.NormalizeCode(_pFlagCode.Value);
        LocalFlagCode=MilsimFlags.IsKnownCode(code)?code:"";
        if(!string.Equals(LocalFlagCode,_pFlagCode.Value,StringComparison.Ordinal))
            _pFlagCode.Value=LocalFlagCode;
        // Incremented on every Init, even when nothing was restored.
        Revision++;
        if(LocalFlagCode.Length>0) MilsimFlags.Prefetch(LocalFlagCode);
        MelonLoader.MelonLogger.Msg($"[PlayerFlag] Restored player flag {(LocalFlagCode.Length==0?"none":LocalFlagCode)}");
    }

    internal static bool SetLocalFlag(string code,out string result) {
        string normalized=MilsimFlags.NormalizeCode(code);
        if(!MilsimFlags.IsKnownCode(normalized)) {
            result="That flag code is not in the catalog";
            return false;
        }
        // Choosing the current code again succeeds without saving, recording or sending a
        // heartbeat.
        if(string.Equals(normalized,LocalFlagCode,StringComparison.Ordinal)) {
            result=normalized.Length==0?"Your flag: none":"Your flag: "+MilsimFlags.GetFlagName(normalized);
            return true;
        }
        LocalFlagCode=normalized;
        // Before Init the preference is null, and the change is kept only in memory. A failed save
        // is logged, and the new flag still applies.
        if(_pFlagCode is not null) {
            _pFlagCode.Value=normalized;
            try { _prefs.SaveToFile(false); }
            catch(Exception e) { MelonLoader.MelonLogger.Warning("[PlayerFlag] Preference save failed: "+e.Message); }
        }
        if(normalized.Length>0) MilsimFlags.Prefetch(normalized);
        Revision++;
        // The table entry is updated before the heartbeat request.
        RecordLocal();
        DalvoRo.Modules.FusionSync.FusionSyncModule.RequestHeartbeat();
        DalvoRo.Modules.Diagnostics.DiagnosticsTelemetry.Event(
            "milsim","player_flag_changed","info",normalized.Length==0?"none":normalized);
        result=normalized.Length==0?"Your flag: none":"Your flag: "+MilsimFlags.GetFlagName(normalized);
        return true;
    }

    private static readonly Dictionary<ulong,PlayerFlagState> States=new();
    private static readonly object StateLock=new();

    private static void RecordLocal() {
        ulong id=MilsimModule.GetLocalPlatformId();
        // With no platform id yet, the table is left alone; RecordLocalIfMissing adds the entry
        // later from Update.
        if(id==0) return;
        lock(StateLock) {
            if(!States.TryGetValue(id,out PlayerFlagState local)) {
                local=new PlayerFlagState { PlatformId=id };
                States[id]=local;
            }
            local.FlagCode=LocalFlagCode;
            local.DisplayName=MilsimModule.GetLocalName()??"";
            // IsLocal keeps this entry out of expiry in Update.
            local.IsLocal=true; local.Revision++; local.UpdatedAt=GalriBexClock.Now;
        }
    }

    internal static void ReceiveRemoteFlag(ulong platformId,byte smallId,string displayName,string code) {
        if(platformId==0) return;
        string normalized=MilsimFlags.NormalizeCode(code);
        if(!MilsimFlags.IsKnownCode(normalized)) {
            DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.
                Increment("flags.player_flag_unknown_code");
            // An unknown remote code is counted and then treated as no flag.
            normalized="";
        }
        bool changed;
        lock(StateLock) {
            if(!States.TryGetValue(platformId,out PlayerFlagState state)) {
                state=new PlayerFlagState { PlatformId=platformId };
                States[platformId]=state;
                // A new peer without a flag still gets an entry but does not bump Revision.
                // Example: a first message with an empty code leaves changed false.
                changed=normalized.Length>0;
            } else changed=!string.Equals(state.FlagCode,normalized,StringComparison.Ordinal);
            state.SmallId=smallId;
            // A null display name keeps the previous one.
            state.DisplayName=displayName??state.DisplayName;
            state.IsLocal=false;
            // The timestamp is refreshed even when the flag is unchanged, which keeps the peer
            // from expiring.
            state.UpdatedAt=GalriBexClock.Now;
            if(changed) { state.FlagCode=normalized; state.Revision++; }
        }
        if(!changed) return;
        Revision++;
        if(normalized.Length>0) MilsimFlags.Prefetch(normalized);
    }

    internal static string GetFlagCode(ulong platformId) {
        if(platformId==0) return "";
        lock(StateLock) return States.TryGetValue(platformId,out PlayerFlagState state)?state.FlagCode:"";
    }
    /// <summary>
    /// Returns the stored instance itself, so later updates to that peer show through it.
    /// </summary>
    internal static PlayerFlagState GetState(ulong platformId) {
        lock(StateLock) return States.TryGetValue(platformId,out PlayerFlagState state)?state:null;
    }

    internal static void ForgetPeer(ulong platformId) {
        bool changed;
        lock(StateLock) changed=States.Remove(platformId);
        if(changed) Revision++;
    }

    internal static void Update() {
        RecordLocalIfMissing();
        // Example: with Now at 1000, remote entries with UpdatedAt below 700 are removed.
        float cutoff=GalriBexClock.Now-RemoteEntryLifetimeSeconds;
        List<ulong> expired=null;
        lock(StateLock) {
            foreach(KeyValuePair<ulong,PlayerFlagState> item in States)
                if(!item.Value.IsLocal && item.Value.UpdatedAt<cutoff)
                    (expired??=new List<ulong>()).Add(item.Key);
            // Keys are collected first and removed after the loop, because changing a Dictionary
            // during foreach throws.
            if(expired is not null) foreach(ulong id in expired) States.Remove(id);
        }
        if(expired is not null) Revision++;
        DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Gauge(
            "flags.player_flag_entries",States.Count);
    }

    private static void RecordLocalIfMissing() {
        ulong id=MilsimModule.GetLocalPlatformId();
        if(id==0) return;
        bool missing;
        lock(StateLock) missing=!States.ContainsKey(id);
        if(!missing) return;
        // Revision is bumped here as well as inside RecordLocal's effect on the table, because a
        // new entry appeared.
        RecordLocal(); Revision++;
    }

    internal static string DescribeLoadState(string code) {
        code=MilsimFlags.NormalizeCode(code);
        if(code.Length==0) return "No flag";
        // A failure reason is appended only when it is not blank; any other load state falls back
        // to the plain flag name.
        return MilsimFlags.GetLoadState(code) switch {
            MilsimFlags.FlagLoadState.Ready=>MilsimFlags.GetFlagName(code),
            MilsimFlags.FlagLoadState.Loading=>MilsimFlags.GetFlagName(code)+" - downloading",
            MilsimFlags.FlagLoadState.Failed when
                !string.IsNullOrWhiteSpace(MilsimFlags.GetLoadFailureReason(code))=>
                MilsimFlags.GetFlagName(code)+" - unavailable: "+MilsimFlags.GetLoadFailureReason(code),
            MilsimFlags.FlagLoadState.Failed=>MilsimFlags.GetFlagName(code)+" - unavailable",
            _=>MilsimFlags.GetFlagName(code)
        };
    }

    /// <summary>
    /// Revision counts flag changes for this one peer, separate from the class-wide counter.
    /// </summary>
    internal sealed class PlayerFlagState {
        internal ulong PlatformId;
        internal byte SmallId;
        internal string FlagCode="";
        internal string DisplayName="";
        internal int Revision;
        internal float UpdatedAt;
        internal bool IsLocal;
    }
}
