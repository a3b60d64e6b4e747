// Host hook of the game stand-in (not part of the game's own surface): the program that plays the
// game's part builds the local player rig and the UI rig, installs spawnable crates, builds guns
// and magazines, holds the game's own content (its crates and ammo groups), and advances the game's
// own per-frame work (projectiles in flight, vehicles, the menu cursor) through this class. Game
// actions themselves are the game types' own methods
// (Gun.Fire, Hand.AttachObject, InventorySlotReceiver.OnHandDrop, Poolee.Despawn, ...).
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace GameHost
{
    public static class GameWorld
    {
        public static RigManager LocalRig { get; private set; }

        /// <summary>The game's own ammo: the pouch's light, medium and heavy groups, and the launcher's rocket.</summary>
        static readonly CartridgeData Light = CreateCartridge("9x19mm", 380f, 1f), Medium = CreateCartridge("5.56x45mm", 900f, 1f),
            Heavy = CreateCartridge("7.62x51mm", 830f, 1.4f), Rocket = CreateCartridge("84mm rocket", 250f, 1f);
        static readonly AmmoGroup[] AmmoGroups = { Group("Light", Light), Group("Medium", Medium), Group("Heavy", Heavy) };

        /// <summary>The game's own content, installed before its first level: guns, a vehicle with a seat, an FPV drone and two avatars.</summary>
        static GameWorld()
        {
            InstallCrate("Game.Rifle", "Rifle", () => LoadedGun("Rifle", Medium, SlotType.SHOULDER, 30));
            InstallCrate("Game.Handgun", "Handgun", () => LoadedGun("Handgun", Light, SlotType.HIP, 15));
            InstallCrate("Game.Launcher", "Rocket Launcher", () => LoadedGun("Rocket Launcher", Rocket, SlotType.SHOULDER, 1));
            InstallCrate("Game.Truck", "Truck", () =>
            {
                GameObject truck = Body("Truck", new Vector3(2f, 2f, 4f));
                Child(truck.transform, "Seat", new Vector3(-0.5f, 0.5f, 0f)).gameObject.AddComponent<Seat>();
                return truck;
            });
            InstallCrate("Game.FpvDrone", "FPV Drone", () => Body("FPV Drone", new Vector3(0.4f, 0.1f, 0.4f)));
            foreach (string title in new[] { "Soldier", "Civilian" })
            {
                var avatar = ScriptableObject.CreateInstance<AvatarCrate>();
                avatar.name = avatar.Title = title;
                avatar.Barcode = new Barcode("Game.Avatars." + title);
                AssetWarehouse.Instance.AddCrate(avatar);
            }
        }

        static AmmoGroup Group(string name, CartridgeData cartridge)
        {
            var group = ScriptableObject.CreateInstance<AmmoGroup>();
            group.name = name;
            group.cartridges = new[] { cartridge };
            return group;
        }

        static GameObject LoadedGun(string name, CartridgeData cartridge, SlotType slot, int rounds)
        {
            Gun gun = BuildGun(name, cartridge, slot);
            InsertMagazine(gun, BuildMagazine(cartridge, rounds));
            gun.SlidePull();
            return gun.gameObject;
        }

        /// <summary>A breakable rigid body with a box collider of the size.</summary>
        static GameObject Body(string name, Vector3 size)
        {
            var root = new GameObject(name);
            root.AddComponent<Rigidbody>();
            root.AddComponent<BoxCollider>().size = size;
            root.AddComponent<ObjectDestructible>();
            return root;
        }

        /// <summary>Builds the local player's rig (with the view camera, and the UI rig with the game's UI font, and the ammo pouch with the game's ammo groups) with its feet at the position; the game does this in every level it loads.</summary>
        public static RigManager CreateLocalRig(Vector3 position)
        {
            LocalRig = CreateRig("[RigManager (Blank)]", position);
            LocalRig.health.isLocalPlayer = true;
            AmmoInventory.Instance = LocalRig.gameObject.AddComponent<AmmoInventory>();
            (AmmoInventory.Instance.lightAmmoGroup, AmmoInventory.Instance.mediumAmmoGroup, AmmoInventory.Instance.heavyAmmoGroup) = (AmmoGroups[0], AmmoGroups[1], AmmoGroups[2]);
            // The player's view camera, with its render-pipeline data, sits on the headset.
            LocalRig.openControllerRig.headset.gameObject.AddComponent<Camera>().gameObject.tag = "MainCamera";
            LocalRig.openControllerRig.headset.gameObject.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
            CreateUIRig();
            return LocalRig;
        }

        /// <summary>Builds a player rig: physics rig with head, chest, pelvis, feet, hands and body-part receivers; remap rig; controller rig; holsters; avatar.</summary>
        public static RigManager CreateRig(string name, Vector3 position)
        {
            var root = new GameObject(name);
            root.transform.position = position;
            var rig = root.AddComponent<RigManager>();
            rig.health = root.AddComponent<Player_Health>();
            var proxy = root.AddComponent<TriggerRefProxy>();
            proxy.triggerType = TriggerRefProxy.TriggerType.Player;
            proxy.root = root;

            var physics = Child(root.transform, "PhysicsRig", Vector3.zero).gameObject.AddComponent<PhysicsRig>();
            physics.manager = rig;
            physics.marrowEntity = physics.gameObject.AddComponent<MarrowEntity>();
            rig.physicsRig = physics;
            Transform body = physics.transform;
            physics.m_pelvis = Part(rig, body, "Pelvis", new Vector3(0f, 1f, 0f), 0.15f, PlayerDamageReceiver.BodyPart.STOMACH);
            physics.m_chest = Part(rig, body, "Chest", new Vector3(0f, 1.35f, 0f), 0.2f, PlayerDamageReceiver.BodyPart.CHEST);
            physics.m_head = Part(rig, body, "Head", new Vector3(0f, 1.7f, 0f), 0.12f, PlayerDamageReceiver.BodyPart.HEAD);
            physics.m_kneeLf = Part(rig, body, "KneeLf", new Vector3(-0.12f, 0.5f, 0f), 0.08f, PlayerDamageReceiver.BodyPart.LEFTLOWERLEG);
            physics.m_kneeRt = Part(rig, body, "KneeRt", new Vector3(0.12f, 0.5f, 0f), 0.08f, PlayerDamageReceiver.BodyPart.RIGHTLOWERLEG);
            physics.m_footLf = Child(body, "FootLf", new Vector3(-0.12f, 0.05f, 0f));
            physics.m_footRt = Child(body, "FootRt", new Vector3(0.12f, 0.05f, 0f));
            physics.feet = Child(body, "Feet", Vector3.zero).gameObject;
            physics.rbFeet = physics.feet.AddComponent<Rigidbody>();
            physics.rbKnee = physics.m_kneeLf.gameObject.AddComponent<Rigidbody>();
            physics.torso = physics.m_chest.gameObject.AddComponent<PhysTorso>();
            physics.torso.rbPelvis = physics.m_pelvis.gameObject.AddComponent<Rigidbody>();
            physics.torso.rbChest = physics.m_chest.gameObject.AddComponent<Rigidbody>();
            physics.torso.rbHead = physics.m_head.gameObject.AddComponent<Rigidbody>();
            physics.physG = physics.feet.AddComponent<PhysGrounder>();
            physics.leftHand = MakeHand(rig, physics, Handedness.LEFT, new Vector3(-0.3f, 1.2f, 0.3f));
            physics.rightHand = MakeHand(rig, physics, Handedness.RIGHT, new Vector3(0.3f, 1.2f, 0.3f));
            physics.m_handLf = physics.leftHand.transform;
            physics.m_handRt = physics.rightHand.transform;

            var remap = Child(root.transform, "RemapRig", Vector3.zero).gameObject.AddComponent<RemapRig>();
            remap.manager = rig;
            rig.remapHeptaRig = remap;
            rig.remapRigs = new[] { remap };

            var controllers = Child(root.transform, "ControllerRig", Vector3.zero).gameObject.AddComponent<OpenControllerRig>();
            controllers.headset = Child(controllers.transform, "Headset", new Vector3(0f, 1.7f, 0f));
            controllers.leftController = Child(controllers.transform, "LeftController", new Vector3(-0.3f, 1.2f, 0.3f)).gameObject.AddComponent<BaseController>();
            controllers.leftController.handedness = Handedness.LEFT;
            controllers.rightController = Child(controllers.transform, "RightController", new Vector3(0.3f, 1.2f, 0.3f)).gameObject.AddComponent<BaseController>();
            controllers.rightController.handedness = Handedness.RIGHT;
            rig.openControllerRig = controllers;

            Child(physics.m_pelvis, "SideRt", new Vector3(0.2f, 0f, 0f)).gameObject.AddComponent<InventorySlotReceiver>().slotType = SlotType.HIP | SlotType.BODY;
            Child(physics.m_chest, "BackRt", new Vector3(0.15f, 0.1f, -0.15f)).gameObject.AddComponent<InventorySlotReceiver>().slotType = SlotType.SHOULDER | SlotType.BODY;
            rig.avatar = Child(root.transform, "Avatar", Vector3.zero).gameObject.AddComponent<Il2CppSLZ.VRMK.Avatar>();
            Child(rig.avatar.transform, "Body", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = "Body" };
            return rig;
        }

        static Hand MakeHand(RigManager rig, PhysicsRig physics, Handedness side, Vector3 at)
        {
            string label = side == Handedness.LEFT ? "Hand (left)" : "Hand (right)";
            var part = side == Handedness.LEFT ? PlayerDamageReceiver.BodyPart.LEFTHAND : PlayerDamageReceiver.BodyPart.RIGHTHAND;
            Transform t = Part(rig, physics.transform, label, at, 0.06f, part);
            var hand = t.gameObject.AddComponent<Hand>();
            hand.handedness = side;
            hand.manager = rig;
            hand.palmPositionTransform = Child(t, "Palm", new Vector3(0f, 0f, 0.05f));
            hand.Animator = t.gameObject.AddComponent<HandPoseAnimator>();
            hand.physHand = t.gameObject.AddComponent<PhysHand>();
            hand.physHand.hand = hand;
            hand.physHand.physBody = physics;
            t.GetComponent<PlayerDamageReceiver>().hand = hand;
            return hand;
        }

        /// <summary>A body part: a sphere collider with the damage receiver for that part.</summary>
        static Transform Part(RigManager rig, Transform parent, string name, Vector3 at, float radius, PlayerDamageReceiver.BodyPart part)
        {
            Transform t = Child(parent, name, at);
            t.gameObject.AddComponent<SphereCollider>().radius = radius;
            var receiver = t.gameObject.AddComponent<PlayerDamageReceiver>();
            receiver.bodyPart = part;
            receiver.health = rig.health;
            return t;
        }

        static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go.transform;
        }

        /// <summary>The game's own UI font, loaded with its menus; it draws Latin text only.</summary>
        static Il2CppTMPro.TMP_FontAsset _uiFont;

        static GameObject CreateUIRig()
        {
            _uiFont ??= Il2CppTMPro.TMP_FontAsset.CreateFontAsset(new Font("Game UI"));
            var root = new GameObject("UIRig");
            var ui = root.AddComponent<UIRig>();
            UIRig.Instance = ui;
            ui.leftUIController = Child(root.transform, "LeftUIController", Vector3.zero).gameObject.AddComponent<UIControllerInput>();
            ui.rightUIController = Child(root.transform, "RightUIController", Vector3.zero).gameObject.AddComponent<UIControllerInput>();
            ui.leftUIController._cursorTarget = LocalRig.openControllerRig.leftController.transform;
            ui.rightUIController._cursorTarget = LocalRig.openControllerRig.rightController.transform;
            Transform feedback = Child(Child(root.transform, "DATAMANAGER", Vector3.zero), "CONTROL_FEEDBACK", Vector3.zero);
            feedback.gameObject.AddComponent<Feedback_Tactile>();
            feedback.gameObject.AddComponent<Feedback_Audio>();

            var menu = Child(root.transform, "PopUpMenu", Vector3.zero).gameObject.AddComponent<PopUpMenuView>();
            PopUpMenuView.instance = menu;
            ui.popUpMenu = menu;
            menu.radialPageView = Child(menu.transform, "RadialPage", Vector3.zero).gameObject.AddComponent<PageView>();
            menu.preferencesPanelView = Child(menu.transform, "PreferencesPanel", Vector3.zero).gameObject.AddComponent<PreferencesPanelView>();
            // The game's own home page item opens the preferences panel.
            menu.radialPageView.m_HomePage.items.Add(new PageItem("Preferences", PageItem.Directions.EAST, (Il2CppSystem.Action)(System.Action)menu.BypassToPreferences));
            var pages = new GameObject[3];
            // The panel's pages are UI rectangles of the panel's size.
            for (int i = 0; i < pages.Length; i++)
            {
                pages[i] = Child(menu.preferencesPanelView.transform, "Page" + i, Vector3.zero).gameObject;
                pages[i].AddComponent<RectTransform>().sizeDelta = new Vector2(560f, 720f);
            }
            menu.preferencesPanelView.pages = pages;
            menu.cursorStart = Child(menu.transform, "CursorStart", Vector3.zero).gameObject;
            menu.cursorMid = Child(menu.transform, "CursorMid", Vector3.zero).gameObject;
            menu.cursorEnd = Child(menu.transform, "CursorEnd", Vector3.zero).gameObject;
            return root;
        }

        /// <summary>Presses the radial menu item in the direction; false when there is none.</summary>
        public static bool PressRadialItem(PageItem.Directions direction)
        {
            PageItem item = UIRig.Instance?.popUpMenu?.radialPageView?.m_HomePage.items.Find(i => i != null && i.direction == direction);
            if (item == null) return false;
            item.callback?.Invoke();
            return true;
        }

        /// <summary>Installs a spawnable crate whose copies come from build.</summary>
        public static SpawnableCrate InstallCrate(string barcode, string title, Func<GameObject> build)
        {
            var crate = ScriptableObject.CreateInstance<SpawnableCrate>();
            crate.name = title;
            crate.Title = title;
            crate.Barcode = new Barcode(barcode);
            crate.Build = build;
            AssetWarehouse.Instance.AddCrate(crate);
            return crate;
        }

        /// <summary>A cartridge whose projectile flies at the velocity and deals the damage.</summary>
        public static CartridgeData CreateCartridge(string name, float velocity, float damage)
        {
            var projectile = ScriptableObject.CreateInstance<ProjectileData>();
            projectile.name = name + " projectile";
            projectile.startVelocity = velocity;
            projectile.damageMultiplier = damage;
            var cartridge = ScriptableObject.CreateInstance<CartridgeData>();
            cartridge.name = name;
            cartridge.Name = name;
            cartridge.projectile = projectile;
            return cartridge;
        }

        /// <summary>A spawned gun: its Poolee, host, body, trigger grip, fire point, slide, sound and a weapon slot of the kind.</summary>
        public static Gun BuildGun(string name, CartridgeData cartridge, SlotType slot)
        {
            var root = new GameObject(name);
            root.AddComponent<Poolee>().IsInPool = false;
            var host = root.AddComponent<InteractableHost>();
            host._marrowBody = root.AddComponent<MarrowBody>();
            host._marrowBody.Validate(root.AddComponent<Rigidbody>(), host.marrowEntity = root.AddComponent<MarrowEntity>());
            var gun = root.AddComponent<Gun>();
            gun.host = host;
            gun.defaultCartridge = cartridge;
            gun.gunSFX = root.AddComponent<GunSFX>();
            gun.gunSFX._gunshotMap = root.AddComponent<Il2CppSLZ.Marrow.Audio.ManagedAudioPlayer>();
            gun.gunSFX._gunshotMap._clip = AudioClip.Create(name + " shot", 4410, 1, 44100, false);
            // The report: a sharp crack that decays over the clip's tenth of a second.
            var report = new float[4410];
            for (int i = 0; i < report.Length; i++) report[i] = MathF.Sin(i * 0.37f) * MathF.Exp(-i / 600f);
            gun.gunSFX._gunshotMap._clip.SetData(report, 0);
            gun.firePointTransform = Child(root.transform, "firePoint", new Vector3(0f, 0.05f, 0.4f));
            Child(root.transform, "Slide", new Vector3(0f, 0.06f, 0f));
            gun.triggerGrip = Child(root.transform, "TriggerGrip", Vector3.zero).gameObject.AddComponent<TargetGrip>();
            host.DecorateHostOnChildGrips(root.transform);
            var weaponSlot = Child(root.transform, "WeaponSlot", Vector3.zero).gameObject.AddComponent<WeaponSlot>();
            weaponSlot.slotType = slot;
            weaponSlot.interactableHost = host;
            return gun;
        }

        /// <summary>A magazine holding the rounds of the cartridge.</summary>
        public static Magazine BuildMagazine(CartridgeData cartridge, int rounds)
        {
            var magazine = new GameObject("Magazine").AddComponent<Magazine>();
            magazine.magazineState.cartridgeData = cartridge;
            magazine.magazineState.maxRounds = Math.Max(rounds, magazine.magazineState.maxRounds);
            magazine.magazineState.SetCartridge(rounds);
            return magazine;
        }

        /// <summary>Seats the magazine in the gun's well and runs Magazine.OnInsert.</summary>
        public static void InsertMagazine(Gun gun, Magazine magazine)
        {
            if (gun.magazine) EjectMagazine(gun);
            magazine.transform.SetParent(gun.transform, false);
            gun.magazine = magazine;
            magazine.OnInsert();
        }

        /// <summary>Runs Magazine.OnEject and drops the magazine out of the gun.</summary>
        public static Magazine EjectMagazine(Gun gun)
        {
            Magazine magazine = gun.magazine;
            if (!magazine) return null;
            magazine.OnEject();
            gun.magazine = null;
            magazine.transform.SetParent(null, true);
            return magazine;
        }

        /// <summary>An explosion at the position; its OnEnable pushes and damages what is in the radius.</summary>
        public static SimpleExplosionForce Explode(Vector3 position, float radius, float power, float damage)
        {
            var go = new GameObject("Explosion");
            go.transform.position = position;
            var blast = go.AddComponent<SimpleExplosionForce>();
            blast.radius = radius;
            blast.power = power;
            blast.damage = damage;
            blast.OnEnable();
            return blast;
        }

        /// <summary>The game's own per-frame work: held objects follow their hands, projectiles fly, vehicles drive. The host calls it once a frame.</summary>
        public static void Step()
        {
            foreach (Hand hand in UnityEngine.Object.FindObjectsOfType<Hand>())
                if (hand && hand.HasAttachedObject()) hand.FollowPalm();
            foreach (Projectile projectile in UnityEngine.Object.FindObjectsOfType<Projectile>())
                if (projectile && !projectile.isFinished) projectile.Update();
            foreach (Atv atv in UnityEngine.Object.FindObjectsOfType<Atv>())
                if (atv && atv.isActiveAndEnabled) atv.Update();
            if (UIRig.Instance && UIRig.Instance.popUpMenu) UIRig.Instance.popUpMenu.Update();
        }
    }
}
