/*
 * Replaces a holstered weapon's live renderers with a static copy parented to the holster
 * receiver. OnItemInsertedIntoHolster registers a display for each supported weapon, keyed by the
 * item's instance ID, with a first bake 0.1 s later and a 2 s deadline. Update runs repeatedly: it
 * drops displays whose item, receiver, host, slot or rig no longer line up, and it bakes pending
 * ones, retrying every 0.2 s. Bake copies meshes into new objects and acquires each source
 * renderer through OwnedRendererVisibility with the display as owner. DestroyDisplay releases
 * those renderers and destroys the copies and any baked meshes.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Diagnostics;

namespace DalvoRo.Modules.Milsim;

internal static class LoadoutStaticWeaponVisuals
{
	/// <summary>
	/// Root stays null until a bake succeeds. Meshes holds only the meshes created from skinned
	/// renderers. Sources pairs each copied renderer with the instance ID taken at bake time, which
	/// is later passed to Release.
	/// </summary>
	private sealed class Display
	{
		internal GameObject Item, Root; internal InventorySlotReceiver Receiver;
		internal InteractableHost Host; internal WeaponSlot Slot; internal RigManager Rig;
		internal float BakeAt, Deadline;
		internal readonly List<Mesh> Meshes = new(); internal readonly List<(Renderer Source, int Owner)> Sources = new();
	}
	private static readonly Dictionary<int, Display> Displays = new();
	/// <summary>
	/// Reused across Update calls, so keys can be gathered during enumeration and removed once the
	/// loop ends.
	/// </summary>
	private static readonly List<int> RemoveBuffer = new();
	private static bool _enabled;

	internal static void SetEnabled(bool enabled)
	{
		_enabled = enabled;
		if (!enabled)
		{
			if (Displays.Count > 0) PerformanceDiagnostics.Increment("static_weapon_visual.toggle_cleanup");
			ClearAll("toggle_off");
		}
	}

	internal static void OnItemInsertedIntoHolster(GameObject item, InventorySlotReceiver receiver,
		string barcode, LoadoutSlotIntent intent)
	{
		if (!MilsimRules.StaticWeaponVisualsEnabled || !item || !receiver) return;
		// Inserting a weapon turns the system on so that Update processes the new display.
		SetEnabled(true);
		var key = item.GetInstanceID();
		if (Displays.TryGetValue(key, out var existing))
		{
			// The same item in the same receiver is a no-op. A different receiver tears down the
			// old display first.
			if (existing.Item == item && existing.Receiver == receiver) return;
			Remove(item, "replaced");
		}
		var weaponType = WeaponClassifier.Classify(item.transform);
		if (weaponType == GalriBexWeaponType.Unknown)
			weaponType = WeaponClassifier.Classify(MilsimLoadouts.GetItemIdentity(barcode));
		// Any item with a Gun qualifies; a WeaponSlot without a Gun counts only for the two
		// launcher types.
		var supported = item.GetComponentInChildren<Gun>(true)
			|| (item.GetComponentInChildren<WeaponSlot>(true)
			&& (weaponType == GalriBexWeaponType.AntiTankLauncher
			|| weaponType == GalriBexWeaponType.GrenadeLauncher));
		if (!supported || weaponType == GalriBexWeaponType.Unknown)
		{
			PerformanceDiagnostics.Increment("static_weapon_visual.skipped");
			PerformanceDiagnostics.Trace("static_weapon_visual", "skipped", $"{item.name} | {intent} | no supported native weapon");
			return;
		}
		// Once 16 displays exist, further insertions are ignored and the live weapon stays as it
		// is.
		if (Displays.Count >= 16) return;
		Displays[key] = new Display { Item = item, Receiver = receiver,
			Host = item.GetComponentInChildren<InteractableHost>(true),
			Slot = item.GetComponentInChildren<WeaponSlot>(true),
			Rig = BoneLib.Player.RigManager,
			BakeAt = GalriBexClock.Now + 0.1f, Deadline = GalriBexClock.Now + 2.0f };
	}

	internal static void Update()
	{
		// Picks up changes to the rule setting even when no insertion has called SetEnabled.
		if (_enabled != MilsimRules.StaticWeaponVisualsEnabled) SetEnabled(MilsimRules.StaticWeaponVisualsEnabled);
		if (!_enabled || Displays.Count == 0) return;
		RemoveBuffer.Clear();
		foreach (var kv in Displays)
		{
			var d = kv.Value;
			try
			{
				// Any of these means the weapon no longer rests in this holster for this rig, for
				// example because it was grabbed or another weapon was slotted.
				if (!d.Item || !d.Item.activeInHierarchy || !d.Receiver
					|| !d.Host || !d.Rig || d.Rig != BoneLib.Player.RigManager
					|| !d.Receiver.isActiveAndEnabled || d.Host.HandCount() > 0
					|| !d.Slot || d.Receiver._slottedWeapon != d.Slot)
				{ RemoveBuffer.Add(kv.Key); continue; }
				// Example: an item inserted at t=5.0 first bakes at 5.1. Each failure reschedules
				// 0.2 s later, until a failure at or after 7.0 removes the display.
				if (!d.Root && GalriBexClock.Now >= d.BakeAt && !Bake(d))
				{
					if (GalriBexClock.Now >= d.Deadline) RemoveBuffer.Add(kv.Key);
					else d.BakeAt = GalriBexClock.Now + 0.2f;
				}
			}
			catch { RemoveBuffer.Add(kv.Key); }
		}
		foreach (var key in RemoveBuffer)
		{ DestroyDisplay(Displays[key], "unslotted_or_unavailable"); Displays.Remove(key); }
		PerformanceDiagnostics.Gauge("static_weapon_visual.active", Displays.Count);
	}

	private static bool Bake(Display d)
	{
		try
		{
			d.Root = new GameObject("GalriBex_StaticWeapon");
			// The root is posed in world space before parenting with worldPositionStays, so it
			// keeps that pose under the receiver.
			d.Root.transform.SetPositionAndRotation(d.Item.transform.position, d.Item.transform.rotation);
			d.Root.transform.SetParent(d.Receiver.transform, true);
			foreach (var source in d.Item.GetComponentsInChildren<Renderer>(true))
			{
				if (!source || !source.enabled || !source.gameObject.activeInHierarchy) continue;
				Mesh mesh = null; var bakedScale = false;
				var skinned = source.TryCast<SkinnedMeshRenderer>();
				if (skinned && skinned.sharedMesh)
				{
					mesh = new Mesh { name = "GalriBex_StaticWeaponBake" }; d.Meshes.Add(mesh);
					skinned.BakeMesh(mesh); bakedScale = true;
				}
				else if (source.TryCast<MeshRenderer>())
				{
					var filter = source.GetComponent<MeshFilter>(); if (filter) mesh = filter.sharedMesh;
				}
				if (!mesh) continue;
				var copy = new GameObject(source.name + "_display") { layer = source.gameObject.layer };
				copy.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
				copy.transform.localScale = bakedScale ? Vector3.one : source.transform.lossyScale;
				copy.transform.SetParent(d.Root.transform, true);
				var filter2 = copy.AddComponent<MeshFilter>(); filter2.sharedMesh = mesh;
				var renderer = copy.AddComponent<MeshRenderer>();
				renderer.sharedMaterials = source.sharedMaterials;
				renderer.shadowCastingMode = source.shadowCastingMode; renderer.receiveShadows = source.receiveShadows;
				renderer.lightProbeUsage = source.lightProbeUsage; renderer.reflectionProbeUsage = source.reflectionProbeUsage;
				renderer.sortingLayerID = source.sortingLayerID; renderer.sortingOrder = source.sortingOrder;
				// Copies per-renderer property overrides so the copy matches the source's look.
				var properties = new MaterialPropertyBlock(); source.GetPropertyBlock(properties); renderer.SetPropertyBlock(properties);
				d.Sources.Add((source, source.GetInstanceID()));
			}
			// When nothing was copied, the empty root is destroyed and Update retries until the
			// deadline.
			if (d.Sources.Count == 0)
			{
				DestroyDisplay(d, "no_meshes");
				return false;
			}
			foreach (var source in d.Sources) OwnedRendererVisibility.Acquire(source.Source, d);
			PerformanceDiagnostics.Increment("static_weapon_visual.baked");
			PerformanceDiagnostics.Trace("static_weapon_visual", "baked", $"{d.Item.name} | {d.Receiver.name} | meshes {d.Sources.Count}");
			return true;
		}
		catch (Exception e)
		{
			DestroyDisplay(d, "bake_failed");
			PerformanceDiagnostics.Trace("static_weapon_visual", "skipped", e.Message);
			return false;
		}
	}

	internal static void Remove(GameObject item, string reason)
	{
		if (!item || !Displays.TryGetValue(item.GetInstanceID(), out var display)) return;
		Displays.Remove(item.GetInstanceID());
		DestroyDisplay(display, reason);
	}

	internal static void ClearAll(string reason)
	{
		foreach (var display in Displays.Values) DestroyDisplay(display, reason);
		Displays.Clear(); PerformanceDiagnostics.Gauge("static_weapon_visual.active", 0);
	}

	private static void DestroyDisplay(Display d, string reason)
	{
		foreach (var source in d.Sources)
		{
			// Each release is isolated, so one failure does not stop the rest of the cleanup.
			try { OwnedRendererVisibility.Release(source.Source, source.Owner, d); }
			catch { }
		}
		d.Sources.Clear();
		if (d.Root)
		{
			// Deactivated first because Destroy only takes effect later, which hides the copy at
			// once.
			d.Root.SetActive(false);
			UnityEngine.Object.Destroy(d.Root);
		}
		// Clearing Root lets Bake run again for a display that stays registered after a failed
		// bake.
		d.Root = null;
		foreach (var mesh in d.Meshes) if (mesh) UnityEngine.Object.Destroy(mesh);
		d.Meshes.Clear();
		PerformanceDiagnostics.Increment("static_weapon_visual.destroyed");
		PerformanceDiagnostics.Trace("static_weapon_visual", "destroyed", reason);
	}
}
