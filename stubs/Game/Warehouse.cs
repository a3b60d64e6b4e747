// Stands in for the game's content warehouse: barcodes, pallets and crates, the warehouse that
// knows which crates are installed, and crate references (Il2CppSLZ.Marrow.Warehouse). The host
// installs crates through GameHost.GameWorld.
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode : Il2CppObjectBase
    {
        public string ID;
        public Barcode(string id) { ID = id ?? ""; }
        public override string ToString() => ID;
    }

    public class Pallet : ScriptableObject
    {
        public Barcode Barcode;
        public string Title = "";
    }

    public class Crate : ScriptableObject
    {
        public Barcode Barcode;
        public string Title = "";
        public Pallet Pallet;
    }

    /// <summary>A crate that spawns an object; Build makes a fresh copy of it.</summary>
    public class SpawnableCrate : Crate
    {
        internal Func<GameObject> Build;
    }

    public class AvatarCrate : Crate { }

    public class SpawnableCrateReference : Il2CppObjectBase
    {
        public Barcode Barcode;
        public SpawnableCrateReference(string barcode) { Barcode = new Barcode(barcode); }
        public SpawnableCrate Crate => CrateFilterer.HasCrate<SpawnableCrate>(Barcode);
    }

    /// <summary>The installed crates, by barcode.</summary>
    public class AssetWarehouse : Il2CppObjectBase
    {
        public static AssetWarehouse Instance { get; } = new AssetWarehouse();
        internal readonly Dictionary<string, Crate> Crates = new();

        public bool HasCrate(Barcode barcode) => barcode != null && Crates.ContainsKey(barcode.ID);

        internal void AddCrate(Crate crate) => Crates[crate.Barcode.ID] = crate;
    }

    public static class CrateFilterer
    {
        public static T HasCrate<T>(Barcode barcode) where T : Crate =>
            barcode != null && AssetWarehouse.Instance.Crates.TryGetValue(barcode.ID, out Crate crate) ? crate as T : null;
    }
}
