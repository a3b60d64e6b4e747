// The start: plays the mod loader's and the game's part. It sets up the loader's folders, creates
// the mod's Core, applies its Harmony patches the way the loader does, calls the loader callbacks
// in the loader's order, raises the menu library's level events (building the game stand-in's
// local player in each level), runs frames with the engine's Time advancing, prints the access
// lock panel's texts when it is shown, and reads game actions from a script.
//
//   dotnet run --project stubs/Host -- [--root DIR] [--frames N] [--script FILE|-] [--level TITLE]
//                                       [--service URL]   (the cloud service the mod talks to)
//
// Script lines (one game action each; '#' starts a comment):
//   frames N                    run N frames
//   wait SECONDS                run frames in real time (for two copies sharing a lobby)
//   level TITLE                 load a level (scene loaded/initialized, level loading/loaded)
//   move X Y Z                  move the local player's rig
//   gun [NAME]                  put a gun with a loaded magazine in the right hand
//   spawn BARCODE [hand]        the spawn gun spawns the game's crate a metre in front of the right hand
//                               ("hand": into the right hand); an avatar crate is put on instead
//   fire [N]                    fire the held gun N times (a frame between shots)
//   eject | insert              the held gun's magazine comes out / a loose magazine is seated in it
//   rack                        pull the held gun's slide
//   hit PART DAMAGE [TYPE]      an attack on a body part (HEAD, CHEST, LEFTLOWERLEG, ...)
//   explode X Y Z [RADIUS]      an explosion
//   floor [Y] [SIZE]            lay level ground (a flat box SIZE metres wide, 4000 if not given) with its top at height Y
//   box PATH X Y Z [SX SY SZ] [SHADER|particles|text TEXT]
//                               place a box named by the last part of PATH (a/b/c: under a/b, made as empty
//                               objects where missing) at X Y Z in its parent's frame, SX SY SZ metres in size
//                               (without a size, an empty object); SHADER (a name with '/') gives it a material
//                               of that shader, "particles" a particle system, "text" a text mesh with TEXT
//   grab NAME                   the right hand grips the object named NAME; "release" lets go
//   reach LEFT|RIGHT X Y Z      the hand moves to X right, Y up, Z forward of the headset (metres)
//   trigger LEFT|RIGHT AXIS     that hand's controller trigger is held at AXIS (0 lets go)
//   press LEFT|RIGHT KEYS [N]   that hand's face buttons are held for N frames (KEYS: A or X the lower,
//                               B or Y the upper, both as AB or XY)
//   walk X Y [N]                the left thumbstick is held at X right, Y forward for N frames: the rig walks
//   jump                        the rig jumps from the ground and lands
//   turn DEGREES FRAMES NAME    turn the jointed object NAME about its hinge axis over FRAMES frames
//   put TARGET NAME             carry the object NAME to the object TARGET and release it there
//   fall SPEED                  the player falls freely until SPEED m/s and lands
//   menu PAGE/.../ELEMENT       press a BoneMenu element; "menu" alone lists the tree
//   radial DIRECTION            press a radial quick-menu item (NORTH, NORTHEAST, ...)
//   button NAME                 press the engine button (dashboard, lock screen) named NAME
//   tap NAME                    point the right controller at the shown UI element named NAME (or the
//                               button whose label starts with NAME) and pull and let go its trigger
//   host PORT | join CODE       host or join a multiplayer lobby on this machine
//   quit
using BoneLib;
using BoneLib.BoneMenu;
using GameHost;
using HarmonyLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using LabFusion.Network;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host;

public static class Program
{
    const float FrameSeconds = 1f / 90f;
    static DalvoRo.Core _core;
    static int _sceneIndex;

    public static int Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
        string root = options.GetValueOrDefault("root", Path.Combine(Directory.GetCurrentDirectory(), "host-run"));
        if (options.TryGetValue("service", out var service)) SetPreference(root, "GalriBex_CloudSync", "ServiceUrl", service);
        Start(root, options.GetValueOrDefault("level", "Test Range"));
        RunFrames(int.Parse(options.GetValueOrDefault("frames", "0")));
        PrintLockPanel();
        if (options.TryGetValue("script", out var script))
            using (var reader = script == "-" ? Console.In : new StreamReader(script))
                for (string line; (line = reader.ReadLine()) != null;)
                    if (!Run(line)) break;
        Quit();
        return 0;
    }

    /// <summary>Sets up the folders and the player, creates and starts the mod, loads the first level.</summary>
    public static DalvoRo.Core Start(string root, string level)
    {
        MelonEnvironment.SetRoot(root);
        Application.persistentDataPath = Path.Combine(Path.GetFullPath(root), "persistent");
        Menu.Initialize();
        _core = new DalvoRo.Core();
        _core.Register("GalriBex", typeof(DalvoRo.Core).Assembly.GetName().Version?.ToString());
        new Harmony("DalvoRo").PatchAll(typeof(DalvoRo.Core).Assembly);
        _core.OnInitializeMelon();
        Run("level " + level);
        return _core;
    }

    /// <summary>Writes one preference into the loader's preferences file, as a player editing it would.</summary>
    public static void SetPreference(string root, string category, string entry, string value)
    {
        string path = Path.Combine(root, "UserData", "MelonPreferences.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var prefs = File.Exists(path) ? System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path)).AsObject() : new System.Text.Json.Nodes.JsonObject();
        if (prefs[category] is not System.Text.Json.Nodes.JsonObject section) prefs[category] = section = new System.Text.Json.Nodes.JsonObject();
        section[entry] = value;
        File.WriteAllText(path, prefs.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    public static void LoadLevel(string title, string barcode)
    {
        var info = new LevelInfo(title, barcode);
        Hooking.RaiseLevelLoading(info);
        SceneManager.LoadScene(title);
        // Loading a scene destroys the last one's objects; the game spawns the player's rig into the new level.
        GameWorld.CreateLocalRig(Vector3.zero);
        _core.OnSceneWasLoaded(++_sceneIndex, title);
        _core.OnSceneWasInitialized(_sceneIndex, title);
        Hooking.RaiseLevelLoaded(info);
        Console.WriteLine($"[Host] level loaded: {title} ({barcode})");
    }

    public static void RunFrames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Time.AdvanceFrame(FrameSeconds);
            LoopbackLobby.Pump();
            GameWorld.Step();
            _core.OnFixedUpdate();
            _core.OnUpdate();
            _core.OnLateUpdate();
        }
    }

    /// <summary>Prints the texts of the mod's access lock panel while it is shown.</summary>
    public static void PrintLockPanel()
    {
        var panel = GameObject.Find("GalriBexBlacklistScreen");
        if (!panel || !panel.activeInHierarchy) { Console.WriteLine("[Host] lock panel: not shown"); return; }
        foreach (var text in panel.GetComponentsInChildren<Il2CppTMPro.TMP_Text>())
            Console.WriteLine("[Host] lock panel: " + text.text.Replace("\n", " | "));
    }

    public static void Quit()
    {
        _core.OnApplicationQuit();
        _core.OnDeinitializeMelon();
        MelonPreferences.Save();
        LoopbackLobby.Leave();
        Console.WriteLine("[Host] quit");
    }

    /// <summary>Runs one script line; false on quit.</summary>
    public static bool Run(string line)
    {
        var words = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        string Arg(int i, string fallback = null) => words.Length > i ? words[i] : fallback;
        float Num(int i, float fallback = 0f) => words.Length > i ? float.Parse(words[i], System.Globalization.CultureInfo.InvariantCulture) : fallback;
        RigManager rig = GameWorld.LocalRig;
        Gun HeldGun() => rig.physicsRig.rightHand.m_CurrentAttachedGO ? rig.physicsRig.rightHand.m_CurrentAttachedGO.GetComponentInParent<Gun>() : null;
        switch (words[0])
        {
            case "frames": RunFrames((int)Num(1, 1)); break;
            case "wait":
                for (var until = DateTime.UtcNow.AddSeconds(Num(1, 1f)); DateTime.UtcNow < until; Thread.Sleep((int)(FrameSeconds * 1000f))) RunFrames(1);
                break;
            case "level":
            {
                string title = words.Length > 1 ? string.Join(' ', words.Skip(1)) : "Test Range";
                LoadLevel(title, "Host." + title.Replace(" ", ""));
                break;
            }
            case "move":
                rig.transform.position = new Vector3(Num(1), Num(2), Num(3));
                Console.WriteLine($"[Host] player at {rig.transform.position}");
                break;
            case "gun":
            {
                var cartridge = GameWorld.CreateCartridge("5.56mm", 900f, 1f);
                Gun gun = GameWorld.BuildGun(Arg(1, "M4 Rifle"), cartridge, SlotType.SHOULDER);
                GameWorld.InsertMagazine(gun, GameWorld.BuildMagazine(cartridge, 30));
                gun.SlidePull();
                rig.physicsRig.rightHand.AttachObject(gun.triggerGrip.gameObject);
                Console.WriteLine($"[Host] holding {gun.name}");
                break;
            }
            case "spawn":
            {
                Transform head = rig.openControllerRig.headset;
                var barcode = new Il2CppSLZ.Marrow.Warehouse.Barcode(Arg(1, ""));
                if (Il2CppSLZ.Marrow.Warehouse.CrateFilterer.HasCrate<Il2CppSLZ.Marrow.Warehouse.AvatarCrate>(barcode) is { } avatar)
                {
                    rig.SwapAvatarCrate(avatar.Barcode.ID);
                    Console.WriteLine($"[Host] wearing {avatar.Title} ({rig.avatarID})");
                    break;
                }
                var spawnGun = new GameObject("Spawn Gun").AddComponent<SpawnGun>();
                spawnGun.transform.SetPositionAndRotation(rig.physicsRig.rightHand.transform.position, Quaternion.LookRotation(head.forward));
                spawnGun._selectedCrate = Il2CppSLZ.Marrow.Warehouse.CrateFilterer.HasCrate<Il2CppSLZ.Marrow.Warehouse.SpawnableCrate>(barcode);
                spawnGun.SpawnCrate();
                GameObject spawned = spawnGun.lastSpawned;
                UnityEngine.Object.Destroy(spawnGun.gameObject);
                if (!spawned) { Console.WriteLine($"[Host] spawn {Arg(1)}: not installed"); break; }
                Gun held = spawned.GetComponent<Gun>();
                if (Arg(2) == "hand") rig.physicsRig.rightHand.AttachObject(held ? held.triggerGrip.gameObject : spawned);
                Console.WriteLine($"[Host] spawned {spawned.name} ({Arg(1)}) " + (Arg(2) == "hand" ? "in the right hand" : $"at {spawned.transform.position}"));
                break;
            }
            case "fire":
            {
                Gun gun = HeldGun();
                if (!gun) { Console.WriteLine("[Host] no gun in hand"); break; }
                for (int i = 0; i < (int)Num(1, 1); i++) { gun.Fire(); RunFrames(1); }
                Console.WriteLine($"[Host] fired {gun.name}, {gun.magazine?.magazineState.AmmoCount} left");
                break;
            }
            case "eject":
            case "insert":
            case "rack":
            {
                Gun gun = HeldGun();
                if (!gun) { Console.WriteLine("[Host] no gun in hand"); break; }
                Magazine magazine = gun.magazine;
                if (words[0] == "eject") magazine = GameWorld.EjectMagazine(gun);
                else if (words[0] == "insert" && (magazine = UnityEngine.Object.FindObjectsOfType<Magazine>().Where(m => m && !m.transform.parent)
                    .OrderBy(m => (m.transform.position - gun.transform.position).sqrMagnitude).FirstOrDefault())) GameWorld.InsertMagazine(gun, magazine);
                else if (words[0] == "rack") gun.SlidePull();
                Console.WriteLine($"[Host] {words[0]} {gun.name}: magazine " + (magazine ? $"with {magazine.magazineState.AmmoCount} rounds " : "none ")
                    + (gun.magazine ? "in" : "out") + ", round " + (gun.chamberedCartridge ? "chambered" : "not chambered"));
                break;
            }
            case "hit":
            {
                var part = Enum.Parse<PlayerDamageReceiver.BodyPart>(Arg(1, "CHEST"), true);
                var receiver = rig.GetComponentsInChildren<PlayerDamageReceiver>().FirstOrDefault(r => r.bodyPart == part);
                var attack = new Attack { damage = Num(2, 1f), attackType = Enum.Parse<AttackType>(Arg(3, "Piercing"), true), origin = rig.transform.position + Vector3.forward * 10f, direction = Vector3.back };
                Console.WriteLine($"[Host] hit {part} for {attack.damage}" + (receiver ? "" : " (no receiver)"));
                receiver?.ReceiveAttack(attack);
                break;
            }
            case "explode":
                GameWorld.Explode(new Vector3(Num(1), Num(2), Num(3)), Num(4, 5f), 100f, 1f);
                Console.WriteLine("[Host] explosion");
                break;
            case "floor":
            {
                var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
                floor.name = "Floor";
                floor.transform.localScale = new Vector3(Num(2, 4000f), 1f, Num(2, 4000f));
                floor.transform.position = new Vector3(0f, Num(1) - 0.5f, 0f);
                Console.WriteLine($"[Host] floor at {Num(1)}, {Num(2, 4000f)} m wide");
                break;
            }
            case "box":
            {
                string[] path = Arg(1, "Box").Split('/');
                Transform parent = null;
                foreach (string name in path[..^1])
                {
                    Transform next = parent ? parent.Find(name) : UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => !t.parent && t.name == name);
                    if (!next) { next = new GameObject(name).transform; next.SetParent(parent, false); }
                    parent = next;
                }
                // The box is sized by its mesh and collider, not by its scale, so children under it keep theirs.
                bool sized = words.Length > 7 && float.TryParse(words[5], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _);
                var size = sized ? new Vector3(Num(5), Num(6), Num(7)) : Vector3.zero;
                GameObject box = sized ? GameObject.CreatePrimitive(PrimitiveType.Cube) : new GameObject();
                box.name = path[^1];
                box.transform.SetParent(parent, false);
                box.transform.localPosition = new Vector3(Num(2), Num(3), Num(4));
                if (sized) { box.GetComponent<MeshFilter>().sharedMesh.bounds = new Bounds(Vector3.zero, size); box.GetComponent<BoxCollider>().size = size; }
                string extra = Arg(sized ? 8 : 5, "");
                if (extra == "particles") box.AddComponent<ParticleSystem>();
                else if (extra == "text") box.AddComponent<TextMesh>().text = string.Join(' ', words.Skip(sized ? 9 : 6));
                else if (extra.Contains('/') && sized) box.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find(extra));
                Console.WriteLine($"[Host] box {Arg(1)} at {box.transform.position}" + (sized ? $", {size}" : "") + (extra.Length > 0 ? ", " + extra : ""));
                break;
            }
            case "grab":
            {
                var target = GameObject.Find(string.Join(' ', words.Skip(1)));
                if (target) rig.physicsRig.rightHand.AttachObject(target);
                Console.WriteLine($"[Host] grab {string.Join(' ', words.Skip(1))}: " + (target ? "held" : "not found"));
                break;
            }
            case "reach":
            {
                Transform head = rig.openControllerRig.headset;
                Hand hand = Arg(1) == "LEFT" ? rig.physicsRig.leftHand : rig.physicsRig.rightHand;
                hand.transform.position = head.position + head.right * Num(2) + head.up * Num(3) + head.forward * Num(4);
                Console.WriteLine($"[Host] {Arg(1)} hand at {hand.transform.position}");
                break;
            }
            case "trigger":
            {
                BaseController controller = Arg(1) == "LEFT" ? rig.openControllerRig.leftController : rig.openControllerRig.rightController;
                controller._primaryInteractionButtonAxis = Num(2);
                Console.WriteLine($"[Host] {Arg(1)} trigger at {Num(2)}");
                break;
            }
            case "press":
            {
                BaseController controller = Arg(1) == "LEFT" ? rig.openControllerRig.leftController : rig.openControllerRig.rightController;
                string keys = Arg(2, "A");
                controller._aButton = keys.IndexOfAny(['A', 'X']) >= 0;
                controller._bButton = keys.IndexOfAny(['B', 'Y']) >= 0;
                RunFrames((int)Num(3, 1));
                controller._aButton = controller._bButton = false;
                Console.WriteLine($"[Host] {Arg(1)} {keys} held for {(int)Num(3, 1)} frames");
                break;
            }
            case "walk":
            {
                // The game's locomotion walks the rig by the left thumbstick once a frame; the stick is let go at the end.
                BaseController stick = rig.openControllerRig.leftController;
                Vector3 from = rig.transform.position;
                int frames = (int)Num(3, 1);
                for (int i = 0; i <= frames; i++)
                {
                    stick._thumbstickAxis = i < frames ? new Vector2(Num(1), Num(2)) : Vector2.zero;
                    rig.remapHeptaRig.ApplyMovement(stick._thumbstickAxis, i < frames, FrameSeconds);
                    RunFrames(1);
                }
                Console.WriteLine($"[Host] walked {Vector3.Distance(from, rig.transform.position):0.00} m in {frames} frames");
                break;
            }
            case "jump":
                rig.remapHeptaRig.Jump();
                Console.WriteLine("[Host] jump: " + (rig.remapHeptaRig.jumping ? "jumped and landed" : "stayed on the ground"));
                rig.remapHeptaRig.jumping = false;
                break;
            case "release": rig.physicsRig.rightHand.DetachObject(); Console.WriteLine("[Host] released"); break;
            case "turn":
            {
                var target = GameObject.Find(string.Join(' ', words.Skip(3)));
                var hinge = target ? target.GetComponent<HingeJoint>() : null;
                if (!hinge) { Console.WriteLine("[Host] turn: no jointed object"); break; }
                int steps = Math.Max(1, (int)Num(2, 1));
                for (int i = 0; i < steps; i++)
                {
                    target.transform.localRotation *= Quaternion.AngleAxis(Num(1) / steps, hinge.axis);
                    RunFrames(1);
                }
                Console.WriteLine($"[Host] turned {target.name} by {Num(1)} degrees, hinge at {hinge.angle:0.#}");
                break;
            }
            case "put":
            {
                var target = GameObject.Find(Arg(1, ""));
                var item = GameObject.Find(string.Join(' ', words.Skip(2)));
                if (target && item)
                {
                    item.transform.position = target.transform.position;
                    var held = rig.physicsRig.rightHand.m_CurrentAttachedGO;
                    if (held && held.transform.IsChildOf(item.transform)) rig.physicsRig.rightHand.DetachObject();
                }
                Console.WriteLine($"[Host] put {string.Join(' ', words.Skip(2))} at {Arg(1)}: " + (target && item ? "placed" : "not found"));
                break;
            }
            case "fall":
            {
                // The feet leave the ground and the body falls freely until it reaches SPEED, then lands.
                float speed = Num(1, 10f);
                PhysicsRig body = rig.physicsRig;
                body.physG.isGrounded = false;
                for (float v = 0f; v < speed; RunFrames(1))
                {
                    v = Mathf.Min(speed, v + 9.81f * FrameSeconds);
                    body.wholeBodyVelocity = body.rbFeet.velocity = new Vector3(0f, -v, 0f);
                }
                body.physG.isGrounded = true;
                RunFrames(1);
                body.wholeBodyVelocity = body.rbFeet.velocity = Vector3.zero;
                RunFrames(1);
                Console.WriteLine($"[Host] landed at {speed} m/s");
                break;
            }
            case "menu":
                if (words.Length == 1) foreach (var entry in Menu.List()) Console.WriteLine(entry);
                else Console.WriteLine($"[Host] menu {string.Join(' ', words.Skip(1))}: " + (Menu.Press(string.Join(' ', words.Skip(1))) ? "pressed" : "not found"));
                break;
            case "radial":
                Console.WriteLine($"[Host] radial {Arg(1)}: " + (GameWorld.PressRadialItem(Enum.Parse<PageItem.Directions>(Arg(1, "NORTH"), true)) ? "pressed" : "no item"));
                break;
            case "button":
            {
                string name = string.Join(' ', words.Skip(1));
                var button = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(b => b && b.gameObject.activeInHierarchy && b.gameObject.name == name);
                button?.onClick.Invoke();
                Console.WriteLine($"[Host] button {name}: " + (button ? "pressed" : "not found"));
                break;
            }
            case "tap":
            {
                string name = string.Join(' ', words.Skip(1));
                RectTransform Shown() =>
                    UnityEngine.Object.FindObjectsOfType<RectTransform>().FirstOrDefault(r => r && r.gameObject.activeInHierarchy && r.gameObject.name == name)
                    ?? UnityEngine.Object.FindObjectsOfType<Button>().Where(b => b && b.gameObject.activeInHierarchy)
                        .FirstOrDefault(b => b.GetComponentsInChildren<Il2CppTMPro.TMP_Text>().Any(t => t.text.StartsWith(name)))?.GetComponent<RectTransform>();
                BaseController hand = rig.ControllerRig.rightController;
                bool Aim() { var at = Shown(); if (at) hand.transform.rotation = Quaternion.LookRotation(at.position - hand.transform.position); return at; }
                if (!Aim()) { Console.WriteLine($"[Host] tap {name}: not found"); break; }
                RunFrames(30);
                Aim();
                hand._primaryInteractionButton = hand._primaryInteractionButtonDown = true;
                RunFrames(1);
                hand._primaryInteractionButtonDown = false;
                RunFrames(5);
                hand._primaryInteractionButton = false;
                RunFrames(30);
                Console.WriteLine($"[Host] tap {name}: pointed and pulled");
                break;
            }
            case "host": LoopbackLobby.Host(int.Parse(Arg(1, "7777"))); Console.WriteLine($"[Host] hosting on {Arg(1, "7777")}"); break;
            case "join": LoopbackLobby.Join(Arg(1, "7777")); Console.WriteLine($"[Host] joined {Arg(1, "7777")}"); break;
            case "quit": return false;
            default: Console.WriteLine($"[Host] unknown action: {words[0]}"); break;
        }
        return true;
    }
}
