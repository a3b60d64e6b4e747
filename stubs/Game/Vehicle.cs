// Stands in for the game's vehicles: the ATV with its wheel drive and ground sensors, and seats
// (Il2CppSLZ.Marrow, Il2CppSLZ.Vehicle). Atv.Update runs the drive and then UpdateSkid.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Vehicle
{
    /// <summary>Drives the wheels from the throttle; a handbrake of 1 holds them.</summary>
    public class Atv_WheelColliders : MonoBehaviour
    {
        public bool Accelerating;
        public bool Deccelerating;
        public float HandBrake;
        public float maxTorque = 300f;
        public float topSpeed = 15f;
        public float topReverseSpeed = 5f;
        public float throttle;
    }
}

namespace Il2CppSLZ.Marrow
{
    /// <summary>Reports whether a wheel touches the ground, and where.</summary>
    public class CollisionStaySensor : MonoBehaviour
    {
        public bool isGrounded;
        public Collider _groundedCollider;
        public Vector3 pressurePoint;
    }

    public class Atv : MonoBehaviour
    {
        public Rigidbody mainBody;
        public CollisionStaySensor frontLfStaySensor;
        public CollisionStaySensor frontRtStaySensor;
        public CollisionStaySensor backLfStaySensor;
        public CollisionStaySensor backRtStaySensor;
        public GameObject skidPavement;
        public bool skidding;

        /// <summary>Pushes the body by its wheel drivers, then updates the skid marks.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (!mainBody) return;
            foreach (Il2CppSLZ.Vehicle.Atv_WheelColliders driver in GetComponentsInChildren<Il2CppSLZ.Vehicle.Atv_WheelColliders>(true))
            {
                if (!driver || driver.HandBrake >= 1f) continue;
                float cap = driver.throttle >= 0f ? driver.topSpeed : driver.topReverseSpeed;
                driver.Accelerating = driver.throttle > 0f;
                driver.Deccelerating = driver.throttle < 0f;
                if (mainBody.velocity.magnitude < cap) mainBody.AddForce(transform.forward * (driver.throttle * driver.maxTorque));
            }
            UpdateSkid();
        }

        /// <summary>Skids while a rear wheel is on the ground and the body slides sideways.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSkid()
        {
            bool grounded = (backLfStaySensor && backLfStaySensor.isGrounded) || (backRtStaySensor && backRtStaySensor.isGrounded);
            skidding = grounded && mainBody && Mathf.Abs(Vector3.Dot(mainBody.velocity, transform.right)) > 2f;
            if (skidPavement) skidPavement.SetActive(skidding);
        }
    }

    public class Seat : MonoBehaviour
    {
        public RigManager rigManager;
        public bool seated => rigManager;

        /// <summary>Seats the rig here.</summary>
        public void IngressRig(RigManager rig)
        {
            rigManager = rig;
            if (rig) rig.activeSeat = this;
        }

        /// <summary>Lets the seated rig out; immediate skips the exit move.</summary>
        public void EgressRig(bool immediate)
        {
            if (rigManager && rigManager.activeSeat == this)
            {
                rigManager.activeSeat = null;
                if (!immediate) rigManager.transform.position = transform.position + transform.right;
            }
            rigManager = null;
        }
    }
}
