// Stand-in for the menu library's Player: the local player's rig parts, read from the rig the game
// stand-in builds for the host (GameHost.GameWorld.LocalRig). All are null until that rig exists.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib;

public static class Player
{
    public static RigManager RigManager
    {
        get { var rig = GameHost.GameWorld.LocalRig; return rig != null ? rig : null; }
    }

    public static PhysicsRig PhysicsRig
    {
        get { var rig = RigManager; return rig != null && rig.physicsRig != null ? rig.physicsRig : null; }
    }

    public static Transform Head
    {
        get { var rig = RigManager; return rig != null && rig.openControllerRig != null && rig.openControllerRig.headset != null ? rig.openControllerRig.headset : null; }
    }

    public static BaseController LeftController => Controller(left: true);
    public static BaseController RightController => Controller(left: false);
    public static bool ControllersExist => LeftController != null && RightController != null;

    public static Hand LeftHand
    {
        get { var physics = PhysicsRig; return physics != null && physics.leftHand != null ? physics.leftHand : null; }
    }

    public static Hand RightHand
    {
        get { var physics = PhysicsRig; return physics != null && physics.rightHand != null ? physics.rightHand : null; }
    }

    public static Il2CppSLZ.VRMK.Avatar Avatar
    {
        get { var rig = RigManager; return rig != null && rig.avatar != null ? rig.avatar : null; }
    }

    private static BaseController Controller(bool left)
    {
        var rig = RigManager;
        var controllers = rig != null ? rig.ControllerRig : null;
        if (controllers == null) return null;
        var controller = left ? controllers.leftController : controllers.rightController;
        return controller != null ? controller : null;
    }
}
