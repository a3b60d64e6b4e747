/*
 * Builds a developer test mortar and test rounds from Unity primitives at runtime, keeping them in
 * static state that every method here shares. Spawn runs only on the Fusion host. It picks a
 * ground point ahead of the player, builds the mortar locally through Receive, then sends the same
 * message with PlatformNetwork.Debug. Snapshot resends the stored spawn messages. Fixtures holds
 * at most one mortar and Rounds at most 16 round roots. Remove and RemoveAll tear down mortars,
 * while Clear destroys everything locally and forgets the cached material.
 */
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;
using DalvoRo.Modules.Developer;
using Object = UnityEngine.Object;

namespace DalvoRo.Modules.Platforms;

/// <summary>Developer-only rebuild of the drop-in fixture.</summary>
internal static class PlatformDebug
{
    /// <summary>
    /// Maps a message id to the built root and the message that built it, so Snapshot can replay it
    /// and Remove can find it.
    /// </summary>
    private static readonly Dictionary<string, (GameObject, PlatformMessage)> Fixtures = new();
    /// <summary>
    /// Destroyed roots test false under Unity's object bool, so Round prunes them before checking
    /// the cap.
    /// </summary>
    private static readonly List<GameObject> Rounds = new(16);
    /// <summary>
    /// Set by Receive and then reused by Part, including for rounds built later, until Clear resets
    /// it.
    /// </summary>
    private static Material _material;

    internal static string Spawn()
    {
        if (!DeveloperSimulationModule.IsAvailable || !PlatformRegistry.Active || !PlatformNetwork.Ready) return "Platforms/developer access is unavailable";
        if (PlatformNetwork.Local != PlatformNetwork.Host) return "The Fusion host spawns debug platforms";
        if (Fixtures.Count >= 1) return "One debug mortar is already present";
        if (!PlatformRegistry.LocalHead(out var head)) return "Player rig is unavailable";
        var head_transform = Player.RigManager.physicsRig.m_head;
        // Flattens the look direction so that looking down does not pull the spawn point toward
        // the player's feet.
        var forward = head_transform.forward; forward.y = 0; forward.Normalize();
        // Without a ground hit, the base sits 1.4 m below head height; a head at y = 1.7 gives y =
        // 0.3.
        var position = head + forward * 2.0f; position.y -= 1.4f;
        // Casts straight down up to 4 m from the point 2 m ahead, on all layers and ignoring
        // triggers; a hit puts the base 3 cm above the surface.
        if (Physics.Raycast(head + forward * 2.0f, Vector3.down, out var hit, 4, ~0, QueryTriggerInteraction.Ignore))
            position.y = hit.point.y + 0.03f;
        // The id is "d:" plus a 32-hex-digit GUID, and the yaw is folded into -180..180, so 270
        // becomes -90.
        var message = new PlatformMessage { Op = PlatformOp.DebugSpawn, Id = "d:" + System.Guid.NewGuid().ToString("N"), X = position.x, Y = position.y, Z = position.z, Azimuth = head_transform.eulerAngles.y > 180 ? head_transform.eulerAngles.y - 360 : head_transform.eulerAngles.y };
        // Builds locally first, then sends the identical message so other peers build the same
        // fixture.
        Receive(message); PlatformNetwork.Debug(message);
        return "Debug mortar spawned; approach the gunner marker and use its wheels";
    }

    internal static void Receive(PlatformMessage m)
    {
        // Ignores duplicate ids and any second fixture, so a replayed snapshot never builds twice.
        if (Fixtures.ContainsKey(m.Id) || Fixtures.Count >= 1) return;
        var definition = PlatformRegistry.Definition("reference_mortar"); if (definition == null) return;
        // The root stays inactive until entity.Validate has run at the end of assembly.
        var go = new GameObject("SB debug crew-served platform"); go.SetActive(false);
        PlatformNetwork.LocalProp(go);
        try
        {
            // Takes the first shared material on any scene renderer; if none is found, the
            // previous value stays.
            foreach (var renderer in Object.FindObjectsOfType<Renderer>()) if (renderer && renderer.sharedMaterial) { _material = renderer.sharedMaterial; break; }
            var entity = go.AddComponent<MarrowEntity>(); var root = Part(go.transform, "Baseplate", PrimitiveType.Cylinder, new Vector3(0, 0.04f, 0), new Vector3(0.6f, 0.04f, 0.6f));
            // The kinematic baseplate body is the anchor that both wheel hinges connect to.
            var rb = root.AddComponent<Rigidbody>(); rb.isKinematic = true; root.AddComponent<MarrowBody>().Validate(rb, entity);
            // The elevation axis is nested under traverse, so it follows traverse rotation; the
            // SBP_-named empties are the markers that binding relies on.
            var traverse = Child(go.transform, "SBP_Axis_Traverse", new Vector3(0, 0.2f, 0)); var elevation = Child(traverse, "SBP_Axis_Elevation", Vector3.zero);
            // A primitive cylinder is 2 units tall, so Y scale 0.5 gives a 1 m tube; rotated onto
            // local Z and centred at 0.5, it spans 0..1, and the muzzle at 1.08 sits just past the
            // mouth.
            var tube = Part(elevation, "Tube", PrimitiveType.Cylinder, new Vector3(0, 0, .5f), new Vector3(0.11f, 0.5f, 0.11f)); tube.transform.localRotation = Quaternion.Euler(90, 0, 0);
            Child(elevation, "SBP_Muzzle_0", new Vector3(0, 0, 1.08f)); Child(elevation, "SBP_Loader_0", new Vector3(0, 0, 1.08f));
            var left = Part(go.transform, "Bipod L", PrimitiveType.Cylinder, new Vector3(-.3f, .25f, .3f), new Vector3(.025f, .25f, .025f)); var right = Part(go.transform, "Bipod R", PrimitiveType.Cylinder, new Vector3(.3f, .25f, .3f), new Vector3(.025f, .25f, .025f)); left.transform.localRotation = Quaternion.Euler(0, 0, -20); right.transform.localRotation = Quaternion.Euler(0, 0, 20);
            Child(go.transform, "SBP_Seat_Gunner", new Vector3(-.45f, 1.3f, -.1f));
            var sight = Child(go.transform, "SBP_Sight_0", new Vector3(0, .9f, 0)).gameObject.AddComponent<TextMesh>(); sight.characterSize = 0.025f; sight.fontSize = 36; sight.text = "AZ / EL mils";
            Wheel(go.transform, "SBP_Wheel_Traverse", new Vector3(-.25f, .55f, .2f), rb, entity); Wheel(go.transform, "SBP_Wheel_Elevation", new Vector3(.25f, .55f, .2f), rb, entity);
            var data = Child(go.transform, "SBP_Data", Vector3.zero); data.gameObject.SetActive(false); var definition_text = System.Text.Json.JsonSerializer.Serialize(definition, PlatformDefinitions.Json);
            // Splits the JSON into 1024-character chunks named by zero-padded index; 2500
            // characters give "0000", "0001" and "0002", the last holding 452.
            for (var i = 0; i < definition_text.Length; i += 1024) Child(data, (i / 1024).ToString("D4"), Vector3.zero).gameObject.AddComponent<TextMesh>().text = definition_text.Substring(i, System.Math.Min(1024, definition_text.Length - i));
            // Position comes first, then Validate, then activation.
            go.transform.SetPositionAndRotation(new Vector3(m.X, m.Y, m.Z), Quaternion.Euler(0, m.Azimuth, 0)); entity.Validate(); go.SetActive(true); entity.PreventDisableOnCull(true);
            // Passes true so grips on inactive children are decorated too.
            foreach (var host in go.GetComponentsInChildren<InteractableHost>(true)) host.DecorateHostOnChildGrips(host.transform);
            // Throwing sends a failed bind into the catch, which despawns and destroys the partial
            // object so it is never recorded.
            if (!PlatformRegistry.TryBind(go, m.Id)) throw new System.InvalidOperationException("ordinary marker/data binding failed");
            Fixtures.Add(m.Id, (go, m));
        }
        catch (System.Exception exception) { PlatformRegistry.Despawn(go); Object.Destroy(go); MelonLogger.Warning("[Platforms] DEBUG_BUILD: " + exception.Message); }
    }
    /// <summary>
    /// Parents with worldPositionStays false, so local is relative to the parent.
    /// </summary>
    private static Transform Child(Transform parent, string name, Vector3 local)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent, false); child.transform.localPosition = local; return child.transform;
    }
    /// <summary>
    /// Keeps the primitive's built-in collider; NameToLayer returns -1 for an unknown layer, which
    /// leaves the default layer.
    /// </summary>
    private static GameObject Part(Transform parent, string name, PrimitiveType type, Vector3 local, Vector3 scale)
    {
        var go = GameObject.CreatePrimitive(type); go.name = name; go.transform.SetParent(parent, false);
        go.transform.localPosition = local; go.transform.localScale = scale;
        var dynamic_layer = LayerMask.NameToLayer("Dynamic"); if (dynamic_layer >= 0) go.layer = dynamic_layer;
        if (_material) go.GetComponent<Renderer>().sharedMaterial = _material;
        return go;
    }

    /// <summary>
    /// The disc is rotated to stand upright, and the hinge axis is its local up, which is the
    /// cylinder's own axle.
    /// </summary>
    private static void Wheel(Transform parent, string name, Vector3 position, Rigidbody anchor, MarrowEntity entity)
    {
        var wheel = Part(parent, name, PrimitiveType.Cylinder, position, new Vector3(0.16f, 0.025f, 0.16f)); wheel.transform.localRotation = Quaternion.Euler(90, 0, 0);
        // Light and gravity-free, with angular drag to damp free spinning.
        var rb = wheel.AddComponent<Rigidbody>(); rb.mass = .3f; rb.useGravity = false; rb.angularDrag = 2;
        var body = wheel.AddComponent<MarrowBody>(); body.Validate(rb, entity);
        var hinge = wheel.AddComponent<HingeJoint>(); hinge.connectedBody = anchor; hinge.axis = Vector3.up;
        Grip(wheel, entity, body);
    }

    private static void Grip(GameObject go, MarrowEntity entity, MarrowBody body)
    {
        var host = go.AddComponent<InteractableHost>();
        host.marrowEntity = entity; host._marrowBody = body;
        // The grip trigger sphere has a local radius of 1, so the parent's scale sets its actual
        // size.
        var targetTransform = Child(go.transform, "NativeGrip", Vector3.zero);
        var interactableLayer = LayerMask.NameToLayer("Interactable");
        if (interactableLayer >= 0) targetTransform.gameObject.layer = interactableLayer;
        var sphere = targetTransform.gameObject.AddComponent<SphereCollider>();
        sphere.radius = 1f; sphere.isTrigger = true;
        var targetGrip = targetTransform.gameObject.AddComponent<TargetGrip>();
        // Borrows the hand pose from the first scene gun that has one; if there is none, handPose
        // stays unset.
        foreach (var gun in Object.FindObjectsOfType<Gun>())
            if (gun.triggerGrip && gun.triggerGrip.handPose) { targetGrip.handPose = gun.triggerGrip.handPose; break; }
        targetGrip.targetTransform = targetTransform;
        targetGrip.gripColliders = new Il2CppReferenceArray<Collider>(new Collider[] { sphere });
        targetGrip.additionalGripColliders = new Il2CppReferenceArray<Collider>(0);
        targetGrip.gripOptions = InteractionOptions.InsertableDropOut;
        targetGrip.radius = .01f;
        // gripDistanceSqr 0.04 is the square of defaultGripDistance 0.2.
        targetGrip.defaultGripDistance = .2f; targetGrip.gripDistanceSqr = .04f; targetGrip.priority = 1f; targetGrip.rotationPriorityBuffer = 20f;
        targetGrip.targetFlipOnPrimaryAxis = true; targetGrip.minBreakForce = 50f; targetGrip.maxBreakForce = 100f; targetGrip.rotationLimit = 180f;
        // The linear curve maps -180..180 to -30..30.
        targetGrip.primaryMovementAxis = Vector3.forward; targetGrip.secondaryMovementAxis = Vector3.up; targetGrip.handleAmplifyCurve = AnimationCurve.Linear(-180f, -30f, 180f, 30f);
        // Host is typed as the interface, so the IL2CPP object is cast to IGrippable.
        targetGrip.Host = host.Cast<IGrippable>();
    }

    /// <summary>
    /// Spawns a grabbable round 0.5 m along the unflattened head direction; only the host may do
    /// this, and at most 16 rounds can be alive.
    /// </summary>
    internal static string Round()
    {
        if (!DeveloperSimulationModule.IsAvailable || !PlatformRegistry.Active || !PlatformRegistry.LocalHead(out var head)) return "Developer rig/access is unavailable";
        if (PlatformNetwork.Local != PlatformNetwork.Host) return "The Fusion host spawns debug rounds";
        // Walks backward so RemoveAt does not skip the next entry.
        for (var i = Rounds.Count - 1; i >= 0; i--) if (!Rounds[i]) Rounds.RemoveAt(i);
        if (Rounds.Count >= 16) return "Debug round limit (16) reached";
        var go = new GameObject("Debug 82mm round"); go.SetActive(false);
        PlatformNetwork.LocalProp(go);
        go.transform.position = head + Player.RigManager.physicsRig.m_head.forward * .5f;
        var entity = go.AddComponent<MarrowEntity>();
        // The capsule primitive is 2 × 1 units, so this shell is 0.24 m long and 0.07 m wide.
        var shell = Part(go.transform, "Shell", PrimitiveType.Capsule, Vector3.zero, new Vector3(.07f, .12f, .07f));
        var rb = shell.AddComponent<Rigidbody>(); rb.mass = 3; var body = shell.AddComponent<MarrowBody>(); body.Validate(rb, entity);
        Grip(shell, entity, body);
        Child(shell.transform, "SBP_Charge_0", Vector3.zero);
        entity.Validate(); go.SetActive(true); entity.PreventDisableOnCull(true); shell.GetComponent<InteractableHost>().DecorateHostOnChildGrips(shell.transform);
        // Registers the shell with its barcode string, while the list keeps the root for the cap
        // and for Clear.
        PlatformRegistry.DebugRound(shell, "galribex.debug.round82"); Rounds.Add(go);
        return "Round spawned; release it into the tube mouth";
    }
    internal static void Snapshot()
    {
        // Resends the spawn message of each fixture.
        foreach (var f in Fixtures.Values) PlatformNetwork.Debug(f.Item2);
    }
    internal static void Remove(string id)
    {
        // Unknown ids do nothing.
        if (!Fixtures.Remove(id, out var f)) return;
        PlatformRegistry.Despawn(f.Item1);
        if (f.Item1) Object.Destroy(f.Item1);
    }

    internal static string RemoveAll()
    {
        if (PlatformNetwork.Local != PlatformNetwork.Host) return "Only the host removes debug platforms";
        // Copies the keys because Remove changes the dictionary; each remove is sent before the
        // local teardown.
        foreach (var id in new List<string>(Fixtures.Keys)) { PlatformNetwork.Debug(new PlatformMessage { Op = PlatformOp.DebugRemove, Id = id }); Remove(id); }
        return "Debug platforms removed";
    }
    internal static void Clear()
    {
        // Destroys local objects only, with no Despawn call and no network message.
        foreach (var f in Fixtures.Values) if (f.Item1) Object.Destroy(f.Item1);
        Fixtures.Clear();
        foreach (var r in Rounds) if (r) Object.Destroy(r);
        Rounds.Clear(); _material = null;
    }
}
