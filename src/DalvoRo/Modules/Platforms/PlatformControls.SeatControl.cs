using BoneLib;
using UnityEngine;

namespace DalvoRo.Modules.Platforms
{
    internal static partial class PlatformControls
    {
        private sealed partial class SeatControl
        {
            /// <summary>
            /// Thumbsticks below this deflection read as centred.
            /// </summary>
            private const float DeadZone = 0.15f;

            /// <summary>
            /// While the local player sits in this native seat, the right thumbstick drives the
            /// axis as a deflection in [-1, 1]: sideways for traverse, forward and back for
            /// elevation. Anyone else, or an empty seat, reads 0.
            /// </summary>
            public float Sample()
            {
                var rig = Player.RigManager;
                if (!_seat || !rig || !rig.activeSeat || rig.activeSeat.Pointer != _seat.Pointer) return 0f;
                var controller = Player.RightController;
                if (!controller) return 0f;
                var stick = controller.GetThumbStickAxis();
                var value = _axis == "traverse" ? stick.x : stick.y;
                return Mathf.Abs(value) < DeadZone ? 0f : Mathf.Clamp(value, -1f, 1f);
            }
        }
    }
}
