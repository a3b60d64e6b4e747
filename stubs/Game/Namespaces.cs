// Stands in for game namespaces and types that the mod names without using them: namespaces it
// imports without taking a type from them (each holds one internal, empty type so that the import
// resolves) and types that only a using alias names.
namespace Il2CppSLZ.Marrow.Zones { internal static class NamespaceAnchor { } }
namespace Il2CppSLZ.Marrow.Utilities { internal static class NamespaceAnchor { } }
namespace Il2CppSLZ.Marrow.SaveData { internal static class NamespaceAnchor { } }
namespace Il2CppSLZ.Marrow.Forklift { internal static class NamespaceAnchor { } }
namespace Il2CppSLZ.Marrow.Equipment { internal static class NamespaceAnchor { } }
namespace Il2CppSLZ.Marrow.Behaviours { internal static class NamespaceAnchor { } }
namespace Il2CppSLZ.Data { internal static class NamespaceAnchor { } }
namespace Il2CppMarrow.Combat { internal static class NamespaceAnchor { } }
namespace Il2CppI2.Loc { internal static class NamespaceAnchor { } }
namespace Il2Cpp { internal static class NamespaceAnchor { } }

namespace Il2CppSLZ.Marrow
{
    public class MagazineLoader : UnityEngine.MonoBehaviour { }
    public class HandDof { }
}
