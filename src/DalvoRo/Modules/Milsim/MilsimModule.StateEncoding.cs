using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelonLoader;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Bonelab;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Diagnostics;
using UnityEngine;
using Random = UnityEngine.Random;

namespace DalvoRo.Modules.Milsim;

internal static partial class MilsimModule
{
	/// <summary>
	/// Returns the cached string when nothing has bumped StateVersion since the last build;
	/// otherwise rebuilds every section and stores the result with the version it was built at.
	/// </summary>
	internal static string Encode()
	{
		if (_encodedStateCache != null && _encodedStateCacheVersion == StateVersion)
		{
			PerformanceDiagnostics.Increment("milsim.state_encode_cache_hits");
			return _encodedStateCache;
		}
		// Invariant culture keeps numbers such as 1.5 from being written as "1,5" on machines with
		// other locale settings.
		CultureInfo inv = CultureInfo.InvariantCulture;
		// Each roster record has eight fields in this order; booleans become "1"/"0" and enums
		// their integer values.
		string teams = string.Join("\u001e", _teams.Values.Select((MilsimRosterEntry t) => $"{t.PlatformId.ToString(inv)}{'\u001f'}{Sanitize(t.Name)}{'\u001f'}{(int)t.Team}{'\u001f'}{(t.IsSquadLeader ? "1" : "0")}{'\u001f'}{Sanitize(t.LoadoutName)}{'\u001f'}{(t.IsReady ? "1" : "0")}{'\u001f'}{t.DeployToken}{'\u001f'}{t.DeploySpawnId}"));
		string points = string.Join("\u001e", _points.Select((MilsimPoint p) => $"{p.Id.ToString(inv)}{'\u001f'}{Sanitize(p.Name)}{'\u001f'}{(int)p.Owner}{'\u001f'}{p.X.ToString(inv)}{'\u001f'}{p.Y.ToString(inv)}{'\u001f'}{p.Z.ToString(inv)}{'\u001f'}{Sanitize(p.LevelName)}{'\u001f'}{Sanitize(p.CapturedBy)}"));
		// Respawn records carry thirteen fields, including rally data; the spawn name comes from
		// GetSpawnName rather than a stored field.
		string respawns = string.Join("\u001e", _respawns.Select((MilsimRespawnPoint r) => $"{r.Id.ToString(inv)}{'\u001f'}{Sanitize(GetSpawnName(r))}{'\u001f'}{(int)r.Team}{'\u001f'}{r.X.ToString(inv)}{'\u001f'}{r.Y.ToString(inv)}{'\u001f'}{r.Z.ToString(inv)}{'\u001f'}{Sanitize(r.LevelName)}{'\u001f'}{r.Yaw.ToString(inv)}{'\u001f'}{(r.IsRally ? "1" : "0")}{'\u001f'}{r.RallySpawnsRemaining}{'\u001f'}{EncodeRallyReservations(r)}{'\u001f'}{(int)r.RallyState}{'\u001f'}{(r.EnemiesNearby ? "1" : "0")}"));
		string vehicleRequests = string.Join("\u001e", _vehicleRequests.Select((MilsimVehicleRequest request) => $"{request.Id.ToString(inv)}{'\u001f'}{request.RequesterPlatformId.ToString(inv)}{'\u001f'}{Sanitize(request.RequesterName)}{'\u001f'}{(int)request.Team}{'\u001f'}{Sanitize(request.VehicleBarcode)}{'\u001f'}{Sanitize(request.VehicleName)}"));
		// Sorting by team number makes the same set of locked teams always encode to the same
		// text, whatever the set's internal order.
		string lockedTeams = string.Join("\u001e", _lockedTeams.OrderBy((MilsimTeam team) => (int)team).Select((MilsimTeam team) => ((int)team).ToString(inv)));
		string joinRequests = string.Join("\u001e", _teamJoinRequests.Select((MilsimTeamJoinRequest request) => $"{request.Id.ToString(inv)}{'\u001f'}{request.RequesterPlatformId.ToString(inv)}{'\u001f'}{Sanitize(request.RequesterName)}{'\u001f'}{(int)request.Team}"));
		// Sorted for the same reason: identical late-joiner sets give identical strings.
		string lateJoiners = string.Join("\u001e", _hostLateJoiners.OrderBy((ulong id) => id).Select((ulong id) => id.ToString(inv)));
		// Vehicle counts are gathered into a reused buffer, and only when the cache misses, so
		// they are sampled only when a rebuild happens.
		VehicleDamageModule.CollectLiveVehicleCounts(_liveVehicleCountBuffer);
		string liveVehicleCounts = string.Join("\u001e", _liveVehicleCountBuffer.Select((KeyValuePair<string, int> pair) => $"{Sanitize(pair.Key)}{'\u001f'}{pair.Value.ToString(CultureInfo.InvariantCulture)}"));
		// Null notices are skipped, so a null entry never produces an empty record.
		string requestNotices = string.Join("\u001e", _requestNotices.Where((MilsimRequestNotice notice) => notice != null).Select((MilsimRequestNotice notice) => $"{notice.Id.ToString(CultureInfo.InvariantCulture)}{'\u001f'}{notice.PlatformId.ToString(CultureInfo.InvariantCulture)}{'\u001f'}{Sanitize(notice.Text)}{'\u001f'}{((int)notice.Kind).ToString(CultureInfo.InvariantCulture)}"));
		// Marker coordinates use the "R" round-trip format so a decoded position matches the
		// stored float exactly, unlike the other sections' default float text.
		string mapMarkers = string.Join("\u001e", _mapMarkers.Where((MilsimMapMarker marker) => marker != null).Select((MilsimMapMarker marker) => string.Join("\u001f", new string[9]
		{
			marker.Id.ToString(CultureInfo.InvariantCulture),
			marker.OwnerPlatformId.ToString(CultureInfo.InvariantCulture),
			Sanitize(marker.OwnerName),
			((int)marker.Team).ToString(CultureInfo.InvariantCulture),
			((int)marker.Kind).ToString(CultureInfo.InvariantCulture),
			marker.X.ToString("R", CultureInfo.InvariantCulture),
			marker.Y.ToString("R", CultureInfo.InvariantCulture),
			marker.Z.ToString("R", CultureInfo.InvariantCulture),
			Sanitize(marker.LevelName)
		})));
		// The rules section is read by position: PayloadVersion comes first, and the literal "0"
		// and 5 entries hold fixed slots. Inserting or removing any entry shifts every later
		// field, so the count and order must stay in step with whatever reads it. Team tokens are
		// indexed 1 to 4.
		string rulesSection = string.Join("\u001f", new string[54]
		{
			PayloadVersion.ToString(inv),
			SessionActive ? "1" : "0",
			MilsimRules.CaptureRadius.ToString(inv),
			MilsimRules.CaptureHoldSeconds.ToString(inv),
			MilsimRules.RespawnDelaySeconds.ToString(inv),
			"0",
			MedicalModule.HeadshotsInstantKill ? "1" : "0",
			MedicalModule.IncapacitatedSeconds.ToString(inv),
			MedicalModule.DeadSeconds.ToString(inv),
			MedicalModule.BleedoutScale.ToString(inv),
			WeaponNormalizerModule.Enabled ? "1" : "0",
			MedicalModule.AllowTreatAnyone ? "1" : "0",
			"0",
			MedicalModule.TreatmentRangeMeters.ToString(inv),
			MedicalModule.TreatmentMoveCancelMeters.ToString(inv),
			MilsimRules.RespawnTokensEnabled ? "1" : "0",
			MilsimRules.RespawnTokensPerTeam.ToString(inv),
			_teamTokens[1].ToString(inv),
			_teamTokens[2].ToString(inv),
			_teamTokens[3].ToString(inv),
			_teamTokens[4].ToString(inv),
			GameOverActive ? "1" : "0",
			((int)GameOverWinner).ToString(inv),
			((int)GameOverLoser).ToString(inv),
			MilsimRules.DeadBodiesEnabled ? "1" : "0",
			MilsimRules.DeadBodyLifetime.ToString(inv),
			_corpseClearToken.ToString(inv),
			MilsimRules.RespawnWaveSeconds.ToString(inv),
			MilsimRules.SpawnEnemyRadius.ToString(inv),
			"0",
			MilsimRules.SpawnProtectionSeconds.ToString(inv),
			MilsimRules.SpawnExclusionRadius.ToString(inv),
			MilsimRules.SpawnTrespassGraceSeconds.ToString(inv),
			MilsimRules.FriendlyFireEnabled ? "1" : "0",
			MilsimRules.TeamBalancingEnabled ? "1" : "0",
			MilsimRules.RequireGalriBexInstalled ? "1" : "0",
			MilsimRules.PlayersFrozen ? "1" : "0",
			MilsimRules.PregameDamageImmunity ? "1" : "0",
			RecoilDynamicsModule.Enabled ? "1" : "0",
			RecoilDynamicsModule.Strength.ToString(inv),
			5.ToString(inv),
			ArmsStaminaModule.Enabled ? "1" : "0",
			ArmsStaminaModule.Strength.ToString(inv),
			"0",
			MilsimRules.SquadRadioEnabled ? "1" : "0",
			SessionActive ? Sanitize(SessionMatchId) : "",
			MilsimRules.CodeModGateEnabled ? "1" : "0",
			MilsimRules.StaticWeaponVisualsEnabled ? "1" : "0",
			"0",
			MilsimRules.CaptureTicketReward.ToString(inv),
			MovementController.EncodeSettings(),
			MilsimRules.MaxTeamDifference.ToString(inv),
			MilsimRules.AbandonedWeaponMinutes.ToString(inv),
			MilsimRules.CaptureTicketsPerMinute.ToString(inv)
		});
		// Nineteen sections in a fixed order. The initial vehicle list is serialized as JSON,
		// whose default encoder writes control characters as escapes, so the raw separators cannot
		// appear inside it.
		_encodedStateCache = string.Join("\u001d", new string[19]
		{
			rulesSection,
			teams,
			points,
			respawns,
			MilsimLoadouts.EncodePresetsSection('\u001e', '\u001f'),
			MilsimLoadouts.EncodeAdminsSection('\u001f'),
			MilsimLoadouts.EncodeFactionsSection(),
			MilsimBoneMenuPolicy.EncodeSection('\u001f'),
			vehicleRequests,
			lockedTeams,
			joinRequests,
			lateJoiners,
			liveVehicleCounts,
			requestNotices,
			mapMarkers,
			MilsimLoadouts.EncodePackIdentitySection('\u001e', '\u001f'),
			MilsimHostAccessModule.EncodeCoHostSection('\u001e'),
			JsonSerializer.Serialize(_initialVehicles),
			Sanitize(InitialVehicleStatus)
		});
		// The version is stored only after the string is complete, so a rebuild that throws leaves
		// no half-built cache that looks valid.
		_encodedStateCacheVersion = StateVersion;
		PerformanceDiagnostics.Increment("milsim.state_encode_cache_misses");
		return _encodedStateCache;
	}

	private static IEnumerable<string> SplitRecords(string section)
	{
		if (string.IsNullOrEmpty(section))
		{
			yield break;
		}
		string[] array = section.Split('\u001e');
		foreach (string record in array)
		{
			if (!string.IsNullOrEmpty(record))
			{
				yield return record;
			}
		}
	}

	/// <summary>
	/// Anything that is not an integer, or not a defined MilsimTeam value, decodes as Unassigned
	/// instead of throwing or producing an out-of-range enum.
	/// </summary>
	private static MilsimTeam ParseTeam(string value)
	{
		if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var raw) || !Enum.IsDefined(typeof(MilsimTeam), raw))
		{
			return MilsimTeam.Unassigned;
		}
		return (MilsimTeam)raw;
	}

	private static string Sanitize(string value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return "";
		}
		return value.Replace('\u001d', ' ').Replace('\u001e', ' ').Replace('\u001f', ' ');
	}

	/// <summary>
	/// Counts only roster entries that are allowed to participate and have a team.
	/// </summary>
	private static int CountAssigned()
	{
		return _teams.Values.Count((MilsimRosterEntry t) => GalriBexInstallModule.CanParticipate(t.PlatformId) && t.Team != MilsimTeam.Unassigned);
	}

	/// <summary>
	/// Produces a readable one-line summary of a subset of the synced rules, with values rounded
	/// for display; it is not the wire format.
	/// </summary>
	private static string FormatSyncedRules()
	{
		return $"captureRadius {MilsimRules.CaptureRadius:0.##} | hold {MilsimRules.CaptureHoldSeconds:0.##}s | respawnDelay {MilsimRules.RespawnDelaySeconds:0.##}s | wave {MilsimRules.RespawnWaveSeconds:0.##}s | spawnEnemyRadius {MilsimRules.SpawnEnemyRadius:0.##}m | spawnProtection {MilsimRules.SpawnProtectionSeconds:0.##}s | spawnExclusion {MilsimRules.SpawnExclusionRadius:0.##}m | trespassGrace {MilsimRules.SpawnTrespassGraceSeconds:0.##}s | friendlyFire {MilsimRules.FriendlyFireEnabled} | teamBalancing {MilsimRules.TeamBalancingEnabled} | squadRadio {MilsimRules.SquadRadioEnabled} | codeModGate {MilsimRules.CodeModGateEnabled} | requireGalriBex {MilsimRules.RequireGalriBexInstalled} | headshots {MedicalModule.HeadshotsInstantKill} | incap {MedicalModule.IncapacitatedSeconds:0.#}s | dead {MedicalModule.DeadSeconds:0.#}s | bleedout {MedicalModule.BleedoutScale:0.##} | allowTreatAnyone {MedicalModule.AllowTreatAnyone} | treatmentRange {MedicalModule.TreatmentRangeMeters:0.##}m | moveCancel {MedicalModule.TreatmentMoveCancelMeters:0.##}m | weaponNorm {WeaponNormalizerModule.Enabled} | armsStamina {ArmsStaminaModule.Enabled} | armsStrength {ArmsStaminaModule.Strength:0.##}x";
	}

	/// <summary>
	/// A selection counts as pending only while a session is running and the selection was made for
	/// the current match id. A choice left over from an earlier match is ignored.
	/// </summary>
	internal static bool HasPendingDeployment
	{
		get
		{
			if (_hasNextDeployment && SessionActive)
			{
				return _nextMatchId == SessionMatchId;
			}
			return false;
		}
	}

	/// <summary>
	/// Returns the pending team if one exists, otherwise the team the player is on now.
	/// </summary>
	internal static MilsimTeam GetSelectedTeam()
	{
		if (!HasPendingDeployment)
		{
			return GetLocalTeam();
		}
		return _nextTeam;
	}

	internal static string GetSelectedLoadout()
	{
		if (!HasPendingDeployment)
		{
			return GetLocalLoadoutName();
		}
		return _nextLoadout;
	}

	/// <summary>
	/// Outside a session, or while a late join is pending, the change applies at once through
	/// JoinTeam or LeaveTeam. During a match it is only recorded for the next deployment. Team
	/// balance is enforced only for players who cannot manage.
	/// </summary>
	internal static bool SelectNextTeam(MilsimTeam team, out string result)
	{
		if (!SessionActive || LateJoinPending)
		{
			if (team != MilsimTeam.Unassigned)
			{
				return JoinTeam(team, out result);
			}
			return LeaveTeam(out result);
		}
		if (team != MilsimTeam.Unassigned && !CanJoinTeamSlot(GetLocalId(), team, enforceBalance: !CanManage, out result))
		{
			return false;
		}
		// Choosing the already selected team succeeds without touching state or StateVersion.
		if (team == GetSelectedTeam())
		{
			result = "Team already selected";
			return true;
		}
		_nextTeam = team;
		// Switching back to the current team keeps the current loadout. A different team starts
		// with an empty loadout, so one must be picked before deploying.
		_nextLoadout = ((team == GetLocalTeam()) ? GetLocalLoadoutName() : "");
		// Picking the team the player is already on clears the pending flag instead of recording a
		// no-op deployment.
		_hasNextDeployment = team != GetLocalTeam();
		_nextMatchId = SessionMatchId;
		// Incrementing StateVersion invalidates the cached encoding, so the new choice is included
		// in the next Encode.
		StateVersion++;
		result = "Team selected for next deployment";
		return true;
	}

	/// <summary>
	/// As with teams, outside a match the loadout is set directly. During a match it is validated
	/// against the selected team (pending or current) and stored for later.
	/// </summary>
	internal static bool SelectNextLoadout(string name, out string result)
	{
		if (!SessionActive || LateJoinPending)
		{
			return SetOwnLoadout(name, out result);
		}
		MilsimTeam team = GetSelectedTeam();
		if (team == MilsimTeam.Unassigned || !MilsimLoadouts.IsPresetAvailable(name, team))
		{
			result = "Choose a valid team and loadout";
			return false;
		}
		if (!CanUseLoadout(GetLocalId(), team, name, out result))
		{
			return false;
		}
		_nextTeam = team;
		_nextLoadout = name;
		_nextMatchId = SessionMatchId;
		// Pending only if the team differs or the name differs ignoring case. Reselecting
		// "Rifleman" as "rifleman" on the same team counts as the current loadout.
		_hasNextDeployment = team != GetLocalTeam() || !string.Equals(name, GetLocalLoadoutName(), StringComparison.OrdinalIgnoreCase);
		StateVersion++;
		result = (_hasNextDeployment ? "Loadout selected for next deployment" : "Current loadout selected");
		return true;
	}

	/// <summary>
	/// Checks run in order and the first failure's message is returned. Match state comes first,
	/// then medical state, team slot, loadout permission, item count, spawn, tickets, and finally
	/// whether a deployment is already underway.
	/// </summary>
	internal static bool GetSelectedDeploymentReadiness(out string result)
	{
		if (!SessionActive || GameOverActive)
		{
			result = "No active match";
			return false;
		}
		MedicalState state = MedicalModule.LocalProfile.State;
		if (state == MedicalState.Dead || state == MedicalState.Respawning || state == MedicalState.Incapacitated)
		{
			result = "Waiting for respawn or recovery";
			return false;
		}
		// With no pending choice, readiness is decided by the late-join path instead.
		if (!HasPendingDeployment)
		{
			return GetLateJoinDeploymentReadiness(out result);
		}
		if (!CanJoinTeamSlot(GetLocalId(), _nextTeam, enforceBalance: !CanManage, out result))
		{
			return false;
		}
		if (!CanUseLoadout(GetLocalId(), _nextTeam, _nextLoadout, out result))
		{
			return false;
		}
		if (MilsimLoadouts.GetPresetItemCount(_nextLoadout, _nextTeam) <= 0)
		{
			result = "Choose Loadout";
			return false;
		}
		if (ResolveLocalSpawn(forSelection: true) == null)
		{
			result = "Choose an available spawn";
			return false;
		}
		if (!CanAffordLateJoinTicket(_nextTeam, out result))
		{
			return false;
		}
		// A late-join deploy time of zero or more, or any nonzero finish token, means a deployment
		// is already in progress.
		if (_lateJoinDeployAt >= 0f || _finishToken > 0 || _placedFinishToken > 0)
		{
			result = "Deployment in progress";
			return false;
		}
		result = "Ready to redeploy";
		return true;
	}

	/// <summary>
	/// Commits the pending choice. With nothing pending it succeeds without doing anything, and a
	/// pending Unassigned means leaving the team. Team and loadout are checked again because preset
	/// availability or balance may have changed since the choice was made.
	/// </summary>
	private static bool ApplyNextDeployment(out string result)
	{
		result = "";
		if (!HasPendingDeployment)
		{
			return true;
		}
		if (_nextTeam == MilsimTeam.Unassigned)
		{
			if (!LeaveTeam(out result))
			{
				return false;
			}
			_hasNextDeployment = false;
			StateVersion++;
			return true;
		}
		if (!MilsimLoadouts.IsPresetAvailable(_nextLoadout, _nextTeam) || MilsimLoadouts.GetPresetItemCount(_nextLoadout, _nextTeam) <= 0)
		{
			result = "Selected loadout is unavailable; choose another loadout";
			return false;
		}
		if (!CanJoinTeamSlot(GetLocalId(), _nextTeam, enforceBalance: !CanManage, out result) || !CanUseLoadout(GetLocalId(), _nextTeam, _nextLoadout, out result))
		{
			return false;
		}
		MilsimTeam team = _nextTeam;
		string loadout = _nextLoadout;
		// The spawn selection is saved before joining and changing loadout, then written back
		// afterwards, so the spawn chosen beforehand is the one that remains.
		int selection = _selectedLocalSpawnId;
		// If the join succeeds but the loadout change fails, the method returns false with the
		// pending flag still set, so a later call can try again.
		if (team != GetLocalTeam() && !JoinTeam(team, out result))
		{
			return false;
		}
		if (!string.Equals(loadout, GetLocalLoadoutName(), StringComparison.OrdinalIgnoreCase) && !SetOwnLoadout(loadout, out result))
		{
			return false;
		}
		_hasNextDeployment = false;
		_selectedLocalSpawnId = selection;
		// Once committed, the player is no longer treated as a host late joiner or held in the
		// late-join state.
		_hostLateJoiners.Remove(GetLocalId());
		LateJoinPending = false;
		DeactivateLateJoinHold("next_deployment_committed");
		StateVersion++;
		return true;
	}

	/// <summary>
	/// Readiness is checked first, then the choice is committed, then deployment begins. A failure
	/// at any step stops the later ones.
	/// </summary>
	internal static bool DeploySelected(out string result)
	{
		if (!GetSelectedDeploymentReadiness(out result))
		{
			return false;
		}
		if (!ApplyNextDeployment(out result))
		{
			return false;
		}
		return BeginLateJoinDeployment(out result);
	}

	/// <summary>
	/// Called repeatedly. It drops a choice that belongs to an ended or different match, and
	/// applies a pending choice once the local player is dead or respawning, so the next spawn uses
	/// it. A failed apply is ignored here and is retried on a later call while the choice is still
	/// pending.
	/// </summary>
	private static void UpdateNextDeployment()
	{
		if (!SessionActive || _nextMatchId != SessionMatchId)
		{
			_hasNextDeployment = false;
		}
		else if (HasPendingDeployment && (MedicalModule.LocalProfile.State == MedicalState.Dead || MedicalModule.LocalProfile.State == MedicalState.Respawning))
		{
			ApplyNextDeployment(out var _);
		}
	}

	/// <summary>
	/// Deployed means: an active session, a participating nonzero id with a roster entry, a team, a
	/// loadout, not a host late joiner, ready when networking is active, and a loadout preset with
	/// at least one item.
	/// </summary>
	internal static bool IsPlayerDeployed(ulong platformId)
	{
		if (!SessionActive || !GalriBexInstallModule.CanParticipate(platformId) || platformId == 0L || !_teams.TryGetValue(platformId, out var entry))
		{
			return false;
		}
		if (entry.Team == MilsimTeam.Unassigned || (FusionSyncModule.NetworkActive && !entry.IsReady) || string.IsNullOrWhiteSpace(entry.LoadoutName) || _hostLateJoiners.Contains(platformId))
		{
			return false;
		}
		return MilsimLoadouts.GetPresetItemCount(entry.LoadoutName, entry.Team) > 0;
	}

	internal static bool IsLocalDeployed => IsPlayerDeployed(GetLocalId());

	/// <summary>
	/// During a session, a player is staged if the host lists them as a late joiner or if they are
	/// quarantined.
	/// </summary>
	internal static bool IsPlayerStaged(ulong platformId)
	{
		if (SessionActive && platformId != 0L)
		{
			if (!_hostLateJoiners.Contains(platformId))
			{
				return GalriBexInstallModule.IsQuarantined(platformId);
			}
			return true;
		}
		return false;
	}

	internal static bool IsLocalStaged => IsPlayerStaged(GetLocalId());

	/// <summary>
	/// True only for a staged local player who still has no team while the mod is enabled and the
	/// match is not over.
	/// </summary>
	internal static bool LocalTeamChoiceRequired
	{
		get
		{
			if (GalriBexRuntime.ModEnabled && SessionActive && !GameOverActive && IsLocalStaged)
			{
				return GetTeam(GetLocalId()) == MilsimTeam.Unassigned;
			}
			return false;
		}
	}

	/// <summary>
	/// A staged local player with the mod enabled is always frozen. Otherwise the PlayersFrozen
	/// rule applies, except to players who can manage, who are never frozen by it.
	/// </summary>
	internal static bool ShouldFreezeLocalPlayer
	{
		get
		{
			if (!GalriBexRuntime.ModEnabled || !IsLocalStaged)
			{
				if (!CanManage)
				{
					return PlayersFrozen;
				}
				return false;
			}
			return true;
		}
	}

	/// <summary>
	/// The result text is set even on success, so callers should read it only when this returns
	/// false.
	/// </summary>
	private static bool CheckPlayerAdmission(ulong platformId, out string result)
	{
		result = "GalriBex verification is pending";
		return GalriBexInstallModule.CanParticipate(platformId);
	}

	/// <summary>
	/// Acts only on the managing peer, only for a remote player who has just become unverified and
	/// cannot participate. It closes any open admission deployment as unused, revokes access,
	/// resets the roster entry, and removes the player's requests, markers and rally reservations.
	/// </summary>
	internal static void OnPlayerAdmissionChanged(ulong platformId, bool verified)
	{
		MilsimStagingModule.RefreshAdmissionVisibility();
		if (CanManage && platformId != 0L && platformId != GetLocalId() && !verified && !GalriBexInstallModule.CanParticipate(platformId))
		{
			if (Admissions.TryGetValue(platformId, out var admission))
			{
				FinishDeployment(platformId, admission.Token, used: false, confirmed: true);
			}
			MilsimHostAccessModule.RevokePlayerAdmission(platformId);
			MilsimTeam oldTeam = MilsimTeam.Unassigned;
			if (_teams.TryGetValue(platformId, out var team))
			{
				oldTeam = team.Team;
				team.Team = MilsimTeam.Unassigned;
				team.IsReady = (team.IsSquadLeader = false);
				team.LoadoutName = "";
				team.DeployToken = (team.DeploySpawnId = 0);
				team.HostAssignedAt = -1f;
			}
			_currentBuildPeerIds.Remove(platformId);
			_vehicleRequests.RemoveAll((MilsimVehicleRequest request) => request != null && request.RequesterPlatformId == platformId);
			_teamJoinRequests.RemoveAll((MilsimTeamJoinRequest request) => request != null && request.RequesterPlatformId == platformId);
			_mapMarkers.RemoveAll((MilsimMapMarker marker) => marker.OwnerPlatformId == platformId);
			foreach (MilsimRespawnPoint rally in _respawns.Where((MilsimRespawnPoint spawn) => spawn.IsRally))
			{
				rally.RallyReservations.Remove(platformId);
			}
			if (SessionActive)
			{
				// During a session the player is put back among the late joiners, which makes them
				// staged again.
				_hostLateJoiners.Add(platformId);
			}
			// The old team may have lost its squad leader, so a new one is chosen, excluding this
			// player.
			EnsureTeamHasLeader(oldTeam, null, platformId);
			MarkDirty();
		}
	}

	/// <summary>
	/// Co-hosts without manage rights forward the change instead of applying it. Values are rounded
	/// and clamped to 0 to 10000, so 12.6 becomes 13, -5 becomes 0 and 20000 becomes 10000.
	/// </summary>
	internal static bool SetCaptureTicketsPerMinute(float value, out string result)
	{
		if (!CanEditServerSetup)
		{
			result = "Host Access required";
			return false;
		}
		if (!CanManage && TryForwardCoHostRule("capture_tickets_per_minute", "Tickets per point per minute", value, out result))
		{
			return true;
		}
		if (!CanSetNumericRule(value, out result))
		{
			return false;
		}
		MilsimRules.CaptureTicketsPerMinute = Mathf.Clamp(Mathf.RoundToInt(value), 0, 10000);
		// Clearing the income tracker restarts accrual for every point at the new rate.
		_pointTicketIncome.Clear();
		MarkDirty();
		result = ((MilsimRules.CaptureTicketsPerMinute == 0) ? "Point ticket income OFF" : $"Each owned point: +{MilsimRules.CaptureTicketsPerMinute} tickets/min");
		return true;
	}

	/// <summary>
	/// Only the managing peer accrues income, and only for points in the current scene that are
	/// owned by an active faction during a live match with tokens enabled. In any other case the
	/// point's tracker is removed.
	/// </summary>
	private static void UpdatePointTicketIncome(MilsimPoint point, float now)
	{
		if (!CanManage || !SessionActive || GameOverActive || !MilsimRules.RespawnTokensEnabled || point.LevelName != _currentScene || !MilsimFactions.IsActive(point.Owner))
		{
			_pointTicketIncome.Remove(point.Id);
			return;
		}
		// Advance returns whole tickets earned since the point's last update at the current rate;
		// zero or less means nothing to add.
		int delta = _pointTicketIncome.Advance(point.Id, (int)point.Owner, now, MilsimRules.CaptureTicketsPerMinute);
		int side = MilsimFactions.GetSide(point.Owner);
		if (delta <= 0 || side == 0)
		{
			return;
		}
		int oldValue = GetTeamTokens(point.Owner);
		// The sum is done in long and capped at int.MaxValue. Every team on the owner's side is
		// then set to that same total. For example, an owner with 100 tickets and a delta of 3
		// sets all allied teams to 103.
		int value = (int)Math.Min(int.MaxValue, (long)oldValue + delta);
		foreach (MilsimTeam member in MilsimFactions.GetSideTeams(side))
		{
			_teamTokens[(int)member] = value;
		}
		// applied can be zero when the total is already at the cap, and in that case nothing is
		// recorded.
		int applied = value - oldValue;
		if (applied > 0)
		{
			MatchRecordModule.RecordTicketChange(point.Owner, applied, value, "point_income", point.Id);
			DiagnosticsTelemetry.Event("milsim", "point_ticket_income", "info", $"{point.Id} | {point.Owner} | +{applied} | {value}");
			MarkDirty();
		}
	}

	/// <summary>
	/// Ordinary spawns are always visible. Rallies are visible only to a player on a team allied
	/// with the rally's team.
	/// </summary>
	internal static bool CanViewTacticalSpawn(MilsimRespawnPoint spawn)
	{
		return !spawn.IsRally || (GetLocalTeam() != MilsimTeam.Unassigned && MilsimFactions.AreAllied(spawn.Team, GetLocalTeam()));
	}

	/// <summary>
	/// A hit counts only if the damage ledger accepts it for this shooter and shot. The rally state
	/// is read after TryHit, which can change it. An accepted hit clears all reservations, then
	/// either disables the rally for 60 seconds or destroys it, leaving a wreck.
	/// </summary>
	private static void ApplyRallyDamage(ulong shooter, int rallyId, int shot)
	{
		MilsimRespawnPoint rally = GetRespawn(rallyId);
		if (!SessionActive || GameOverActive || shot <= 0 || rally == null || !rally.IsRally || rally.LevelName != _currentScene || rally.RallyState == RallyDamageState.Destroyed || !rally.DamageLedger.TryHit(shooter, shot))
		{
			return;
		}
		rally.RallyReservations.Clear();
		if (rally.RallyState == RallyDamageState.Disabled)
		{
			rally.DisabledUntil = GalriBexClock.Now + 60f;
		}
		else
		{
			RemoveTeamRally(rally, retainWreck: true);
			NotifyRallyDestroyed(rally);
		}
		DiagnosticsTelemetry.Event("milsim", "rally_damage", "info", $"{rallyId} | {shooter} | shot {shot} | {rally.RallyState}");
		MarkDirty();
	}

	/// <summary>
	/// Only the managing peer processes explosions, and non-finite or non-positive input is
	/// ignored. The loop iterates over a copy of the respawn list because RemoveTeamRally can
	/// change that list during the loop.
	/// </summary>
	internal static void ReportRallyExplosion(Vector3 position, float radius, float power, Transform sourceRoot)
	{
		if (!GalriBexRuntime.ModEnabled || !SessionActive || GameOverActive || !CanManage || !float.IsFinite(position.x) || !float.IsFinite(position.y) || !float.IsFinite(position.z) || !float.IsFinite(radius) || !float.IsFinite(power) || radius <= 0f || power <= 0f)
		{
			return;
		}
		float targetRadius = RallyBlastPolicy.LethalRadius(radius);
		foreach (MilsimRespawnPoint rally in Respawns.ToArray())
		{
			if (rally.IsRally && !(rally.LevelName != _currentScene) && rally.RallyState != RallyDamageState.Destroyed)
			{
				// The test point sits 0.25 m above the rally origin, and squared distances avoid a
				// square root. For example, a lethal radius of 4 accepts centres within a squared
				// distance of 16, provided line of sight also holds.
				Vector3 center = new Vector3(rally.X, rally.Y, rally.Z) + Vector3.up * 0.25f;
				if (!((center - position).sqrMagnitude > targetRadius * targetRadius) && ExplosionModule.HasRallyBlastLineOfSight(position, center, sourceRoot, rally.Id))
				{
					RemoveTeamRally(rally, retainWreck: true);
					NotifyRallyDestroyed(rally);
					DiagnosticsTelemetry.Event("milsim", "rally_explosion_destroyed", "info", $"{rally.Id} | distance {Vector3.Distance(position, center):0.00} | core {targetRadius:0.00}");
				}
			}
		}
	}
}
