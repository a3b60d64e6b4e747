// Stand-in for the rest of the engine surface the mod uses: Animator bones, Cloth, asset bundles,
// UnityEngine.AI (NavMesh), UnityEngine.XR (input devices, settings).
// Host hooks: Animator.SetBoneTransform (the game's avatar rig), AssetBundle.Register (assets a
// bundle file yields), NavMesh.SetTriangulation (the level's walkable mesh), InputDevices.Attach
// and InputDevice.SetButton (controllers and their buttons).
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
    }

    // A bone is the transform set for it, else the first descendant named after it.
    public class Animator : Behaviour
    {
        readonly Dictionary<HumanBodyBones, Transform> _bones = new();
        public void SetBoneTransform(HumanBodyBones bone, Transform t) => _bones[bone] = t;
        /// <summary>
        /// Always true in this stub, while Unity reports whether the Animator's avatar is humanoid.
        /// </summary>
        public bool isHuman => true;
        public Transform GetBoneTransform(HumanBodyBones bone) =>
            _bones.TryGetValue(bone, out var t) && t != null ? t : GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == bone.ToString());
    }

    public class TerrainData : Object
    {
        public Vector3 size { get; set; } = new(1000f, 600f, 1000f);
    }

    public class Terrain : Behaviour
    {
        public static Il2CppReferenceArray<Terrain> activeTerrains => FindObjectsOfType<Terrain>().Where(t => t.enabled).ToArray();
        public TerrainData terrainData { get; set; }
        public Material materialTemplate { get; set; }
    }

    public class ClothSphereColliderPair
    {
        public SphereCollider first, second;
    }

    public class Cloth : Component
    {
        public bool enabled { get; set; } = true;
        public Il2CppStructArray<Vector3> vertices { get; set; } = new(0);
        public Il2CppReferenceArray<ClothSphereColliderPair> sphereColliders { get; set; } = new(0);
        public int MotionClears { get; private set; }
        /// <summary>
        /// Only counts calls in this stub, while Unity's call keeps the pending transform movement
        /// from acting on the cloth simulation.
        /// </summary>
        public void ClearTransformMotion() => MotionClears++;
    }

    public class AssetBundle : Object
    {
        static readonly Dictionary<string, Object[]> Files = new();
        Object[] _assets = { };
        // Host hook: the assets the bundle file at this path holds.
        public static void Register(string path, params Object[] assets) => Files[Path.GetFullPath(path)] = assets;
        /// <summary>
        /// Finishes at once in this stub, while Unity loads the bundle over later frames.
        /// </summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new() { assetBundle = LoadFromFile(path) };
        public static AssetBundle LoadFromFile(string path) =>
            path != null && Files.TryGetValue(Path.GetFullPath(path), out var assets) ? new AssetBundle { name = Path.GetFileName(path), _assets = assets } : null;
        public AssetBundleRequest LoadAllAssetsAsync(Il2CppSystem.Type type) => new() { allAssets = _assets.Where(type.Managed.IsInstanceOfType).ToArray() };
        public void Unload(bool unloadAllLoadedObjects) { if (unloadAllLoadedObjects) foreach (var a in _assets) DestroyImmediate(a); Destroy(this); }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Il2CppReferenceArray<Object> allAssets { get; internal set; } = new(0);
        public Object asset => allAssets.Length > 0 ? allAssets[0] : null;
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshTriangulation
    {
        public Il2CppStructArray<Vector3> vertices;
        public Il2CppStructArray<int> indices;
    }

    public static class NavMesh
    {
        static Vector3[] _vertices = { };
        static int[] _indices = { };
        // Host hook: the level's walkable triangles.
        public static void SetTriangulation(Vector3[] vertices, int[] indices) { _vertices = vertices ?? new Vector3[0]; _indices = indices ?? new int[0]; }
        /// <summary>
        /// Hands back the arrays the host set, while Unity computes the triangles from the baked
        /// NavMesh.
        /// </summary>
        public static NavMeshTriangulation CalculateTriangulation() => new() { vertices = _vertices, indices = _indices };
    }
}

namespace UnityEngine.XR
{
    public enum XRNode { LeftEye, RightEye, CenterEye, Head, LeftHand, RightHand }

    public readonly struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string name) => this.name = name;
        public string name { get; }
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> primaryButton = new("PrimaryButton");
        public static readonly InputFeatureUsage<bool> secondaryButton = new("SecondaryButton");
        public static readonly InputFeatureUsage<bool> menuButton = new("MenuButton");
        public static readonly InputFeatureUsage<bool> primary2DAxisClick = new("Primary2DAxisClick");
    }

    public struct InputDevice
    {
        internal XRNode Node;
        public bool isValid => name != null && InputDevices.Attached.ContainsKey(Node);
        public string name { get; internal set; }
        public string manufacturer { get; internal set; }
        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value)
        {
            value = false;
            if (!isValid) return false;
            value = InputDevices.Buttons.Contains((Node, usage.name));
            return true;
        }
        // Host hook: presses or releases a button (CommonUsages name) on the device at a node.
        public static void SetButton(XRNode node, string usage, bool pressed)
        {
            if (pressed) InputDevices.Buttons.Add((node, usage)); else InputDevices.Buttons.Remove((node, usage));
        }
    }

    public static class InputDevices
    {
        internal static readonly Dictionary<XRNode, InputDevice> Attached = new();
        internal static readonly HashSet<(XRNode, string)> Buttons = new();
        // Host hook: a controller at a node.
        public static void Attach(XRNode node, string name, string manufacturer) => Attached[node] = new InputDevice { Node = node, name = name, manufacturer = manufacturer };
        public static InputDevice GetDeviceAtXRNode(XRNode node) => Attached.TryGetValue(node, out var d) ? d : default;
        public static void GetDevices(Il2CppSystem.Collections.Generic.List<InputDevice> devices)
        {
            devices.Clear();
            foreach (var d in Attached.Values) devices.Add(d);
        }
    }

    public static class XRSettings
    {
        /// <summary>
        /// Tied to whether any device is attached in this stub, while in Unity it reports whether
        /// XR is enabled, with or without controllers.
        /// </summary>
        public static bool enabled => InputDevices.Attached.Count > 0;
        /// <summary>
        /// A fixed name in this stub, while Unity returns the name of the loaded XR device.
        /// </summary>
        public static string loadedDeviceName => enabled ? "OpenXR Display" : "";
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    // Imported by two files beside Il2CppInterop.Runtime; holds nothing they call.
    public static class Il2CppObjectPool { }
}
