/*
 * Keeps the input controls a platform component can be driven by, keyed by the name in the data's
 * control field. Build creates one from the named marker, and Validate checks that the marker
 * carries the native parts that control needs. JointControl turns a held hinge into a relative
 * angle change or a clamped absolute value, and SeatControl wraps a native Seat together with the
 * data's axis name.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using DalvoRo.Modules.Diagnostics;
using UnityEngine;

namespace DalvoRo.Modules.Platforms
{
    internal static partial class PlatformControls
    {
        /// <summary>
        /// Factories and Validators are filled together by Register, so both hold the same keys.
        /// </summary>
        private static readonly Dictionary<string, Func<PlatformInstance, PlatformComponentData, IPlatformControl>> Factories
            = new Dictionary<string, Func<PlatformInstance, PlatformComponentData, IPlatformControl>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Func<Transform, string>> Validators
            = new Dictionary<string, Func<Transform, string>>(StringComparer.Ordinal);

        internal static void Register(string key, Func<PlatformInstance, PlatformComponentData, IPlatformControl> factory, Func<Transform, string> validate = null)
        {
            if (string.IsNullOrEmpty(key) || factory == null || !Factories.TryAdd(key, factory)) throw new ArgumentException("Duplicate/invalid platform control: " + key);
            // A null validator is stored for keys that need no marker check.
            Validators.Add(key, validate);
        }
        /// <summary>
        /// An empty key counts as valid and means the component has no control.
        /// </summary>
        internal static bool Contains(string key) => key.Length == 0 || Factories.ContainsKey(key);
        /// <summary>
        /// A null marker is reported before the key is looked up; otherwise the validator's
        /// message, or an empty string, is returned.
        /// </summary>
        internal static string Validate(string key, Transform marker) => marker == null ? "missing control marker" : Validators[key]?.Invoke(marker) ?? "";

        /// <summary>
        /// No control yields null, which the components handle with their ?. calls.
        /// </summary>
        internal static IPlatformControl Build(PlatformInstance p, PlatformComponentData d) => d.control.Length == 0 ? null : Factories[d.control](p, d);

        internal static void Initialize()
        {
            if (Factories.ContainsKey("handwheel")) return;

            // Handwheel, lever and trigger share one check, because all three read a hinge that
            // must be grabbable.
            Func<Transform, string> jointVal = t => t.GetComponent<HingeJoint>() != null && t.GetComponent<InteractableHost>() != null ? "" : "needs HingeJoint + InteractableHost";
            // The handwheel reports relative angle changes; lever and trigger report an absolute
            // deflection.
            Register("handwheel", (p, d) => new JointControl(p, d, false), jointVal);
            Register("lever",     (p, d) => new JointControl(p, d, true),  jointVal);
            Register("trigger",   (p, d) => new JointControl(p, d, true),  jointVal);
            Register("seat",      (p, d) => new SeatControl(p, d),         t => t.GetComponent<Seat>() != null ? "" : "needs native Seat");
        }

        private sealed class JointControl : IPlatformControl
        {
            private readonly HingeJoint _joint;
            private readonly InteractableHost _grip;
            private readonly bool _absolute;
            private readonly float _travel;
            /// <summary>
            /// Hinge angle at the last sample, used both for deltas and as the fallback angle.
            /// </summary>
            private float _previous;
            private bool _attached;

            internal JointControl(PlatformInstance p, PlatformComponentData d, bool absolute)
            {
                var m = p.Marker(d.controlMarker);
                // Seeding from the current angle means the first sample has nothing stale to
                // compare against.
                _joint = m.GetComponent<HingeJoint>(); _grip = m.GetComponent<InteractableHost>(); _absolute = absolute; _travel = d.travel; _previous = _joint.angle;
            }
            public float Sample()
            {
                // If the joint has been destroyed, the last angle is reused.
                var angle = _joint ? _joint.angle : _previous;
                var attached = _joint && _grip && _grip.IsAttached;
                // A delta is reported only while the grip was held both at the last sample and
                // now, so movement while released does not jump in on grab; DeltaAngle wraps, e.g.
                // 350° to 10° gives 20.
                var delta = attached && _attached ? Mathf.DeltaAngle(_previous, angle) : 0f;
                _previous = angle; _attached = attached;
                // Absolute mode divides by travel and clamps, e.g. travel 30 and angle 15 give 0.5
                // while 45 gives 1; a released grip always returns 0.
                return attached ? (_absolute ? Mathf.Clamp(angle / _travel, -1f, 1f) : delta) : 0f;
            }            public void Dispose() { }
        }

        private sealed partial class SeatControl : IPlatformControl
        {
            private readonly Seat _seat;
            private readonly string _axis;
            /// <summary>
            /// The axis name from the data is kept beside the native Seat.
            /// </summary>
            internal SeatControl(PlatformInstance p, PlatformComponentData d) { _seat = p.Marker(d.controlMarker).GetComponent<Seat>(); _axis = d.axis; }            public void Dispose() { }
        }
    }
}
