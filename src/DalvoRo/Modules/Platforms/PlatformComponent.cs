/*
 * Implements the parts a platform is built from. Each component takes its owning PlatformInstance
 * and its data entry, and where needed registers that entry on the instance (Traverse or
 * Elevation, Weapon and Muzzle, Loader, AmmoStore, DamageLink); after that it is ticked with the
 * frame delta. Local input flows from IPlatformControl samples into Request or RequestAim calls.
 * Seat eviction, loading, resupply, auto-fire and damage sync run only where Platform.IsAuthority
 * holds. Several components throttle themselves with a _next timestamp on GalriBexClock.Unscaled,
 * and Dispose puts marker rotations or text back to the values captured at construction.
 */
using UnityEngine;

namespace DalvoRo.Modules.Platforms
{
    /// <summary>
    /// Shared base that keeps the owning instance and this component's data entry; Tick and Dispose
    /// do nothing unless overridden.
    /// </summary>
    abstract class PlatformComponent : IPlatformComponent
    {
        protected readonly PlatformInstance Platform;
        protected readonly PlatformComponentData Data;
        protected PlatformComponent(PlatformInstance platform, PlatformComponentData data) { Platform = platform; Data = data; }
        public virtual void Tick(float dt) { }
        public virtual void Dispose() { }
    }

    sealed class PlatformAxis : PlatformComponent
    {
        private readonly Transform _axis;
        private readonly Quaternion _rest;
        private readonly IPlatformControl _control;
        /// <summary>
        /// Angle currently drawn on the marker, eased toward the state value so the visible axis
        /// lags behind jumps in the synced angle.
        /// </summary>
        private float _shown;

        internal PlatformAxis(PlatformInstance p, PlatformComponentData d) : base(p, d)
        {
            // The rest rotation is captured so the axis angle is applied relative to it and can be
            // restored in Dispose; the control is null when the data names no control.
            _axis = p.Marker(d.marker); _rest = _axis.localRotation; _shown = d.initial; _control = PlatformControls.Build(p, d);
            // Any axis value other than "traverse" registers as elevation, and the initial angle
            // seeds the matching state field.
            if (d.axis == "traverse") { p.Traverse = d; p.State.Azimuth = d.initial; } else { p.Elevation = d; p.State.Elevation = d.initial; }
        }

        public override void Tick(float dt)
        {
            var delta = _control?.Sample() ?? 0f;
            // A handwheel yields a per-frame angle change, so it is scaled only by ratio, e.g. 10°
            // of wheel at ratio 0.1 aims 1°; other controls yield a rate, e.g. lever 0.5 × ratio 1
            // × speed 20 × dt 0.02 = 0.2 per frame.
            if (delta != 0f && Platform.CanUseLocal(Data.role)) Platform.RequestAim(Data.axis, delta * Data.ratio * (Data.control == "handwheel" ? 1f : Data.speed * dt));
            var target = Data.axis == "traverse" ? Platform.State.Azimuth : Platform.State.Elevation;
            // The drawn angle moves at most speed × dt per tick, e.g. 30 × 0.02 = 0.6 per frame,
            // whatever the size of the gap.
            _shown = Mathf.MoveTowards(_shown, target, Data.speed * dt);
            // Traverse turns about the local up axis; every other axis turns about local right,
            // and only "elevation" is negated.
            if (_axis)
                _axis.localRotation = _rest * Quaternion.AngleAxis(Data.axis == "elevation" ? -_shown : _shown, Data.axis == "traverse" ? Vector3.up : Vector3.right);
        }
        public override void Dispose() { _control?.Dispose(); if (_axis) _axis.localRotation = _rest; }
    }

    sealed class PlatformSeat : PlatformComponent
    {
        private readonly Transform _marker;
        private readonly int _role;
        /// <summary>
        /// Next unscaled time at which the proximity check runs again, set to half a second ahead
        /// after each check.
        /// </summary>
        private float _next;
        /// <summary>
        /// The role's position in crewRoles is also its index into State.Seats.
        /// </summary>
        internal PlatformSeat(PlatformInstance p, PlatformComponentData d) : base(p, d) { _marker = p.Marker(d.marker); _role = System.Array.IndexOf(p.Definition.crewRoles, d.role); }
        public override void Tick(float dt)
        {
            var now = GalriBexClock.Unscaled;
            if (now < _next) return; _next = now + .5f;
            // Squared distances are compared so no square root is needed; near is false when the
            // marker is gone or no local head is found.
            var near = _marker && PlatformRegistry.LocalHead(out var head) && (head - _marker.position).sqrMagnitude <= Data.radius * Data.radius;
            var local = PlatformNetwork.Local;
            // Seat entries hold player ids with 0 meaning empty; the local player only asks to
            // claim an empty seat it is allowed into, or to release its own seat after leaving the
            // radius.
            if (near && Platform.State.Seats[_role] == 0 && Platform.Allowed(local)) Platform.Request(PlatformOp.SeatClaim, _role);
            else if (!near && Platform.State.Seats[_role] == local) Platform.Request(PlatformOp.SeatRelease, _role);
            // The authority clears any occupied seat whose player is no longer within that role's
            // radius plus 0.5 m of slack; this sweep covers every role, so it runs once for each
            // seat component.
            if (Platform.IsAuthority)
                for (var i = 0; i < Platform.Definition.crewRoles.Length; i++)
                    if (Platform.State.Seats[i] != 0 && !PlatformRegistry.PlayerNear(Platform.State.Seats[i], Platform.RoleMarker(i), Platform.RoleRadius(i) + .5f)) { Platform.State.Seats[i] = 0; Platform.Changed(); }
        }
    }

    sealed class PlatformWeapon : PlatformComponent
    {
        private readonly IPlatformControl _trigger;
        /// <summary>
        /// Trigger state from the previous tick, used to detect the moment of pulling.
        /// </summary>
        private bool _down;
        internal PlatformWeapon(PlatformInstance p, PlatformComponentData d) : base(p, d) { p.Weapon = d; p.Muzzle = p.Marker(d.marker); _trigger = PlatformControls.Build(p, d); }
        public override void Tick(float dt)
        {
            // A sample above 0.7 counts as pulled.
            var pulled = (_trigger?.Sample() ?? 0f) > .7f;
            // A fire request is sent only on the released-to-pulled edge, so holding the trigger
            // does not repeat it.
            if (pulled && !_down && Platform.CanUseLocal(Data.role)) Platform.Request(PlatformOp.Fire, 0);
            _down = pulled;
            // Auto-fire runs on the authority only, when the loader data enables it, Loaded is
            // non-negative and LoadReady has passed.
            if (Platform.IsAuthority && Platform.Loader != null && Platform.Loader.autoFire && Platform.State.Loaded >= 0 && GalriBexClock.Unscaled >= Platform.LoadReady) Platform.Fire();
        }
        public override void Dispose() => _trigger?.Dispose();
    }

    sealed class PlatformLoader : PlatformComponent
    {
        private readonly Transform _marker;
        private float _next;
        /// <summary>
        /// Fixed 16-slot buffer, so each scan sees at most 16 colliders.
        /// </summary>
        private readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> _hits = new(16);
        internal PlatformLoader(PlatformInstance p, PlatformComponentData d) : base(p, d) { p.Loader = d; _marker = p.Marker(d.marker); }
        public override void Tick(float dt)
        {
            var now = GalriBexClock.Unscaled;
            // Loading is scanned only on the authority, at most every 0.1 s.
            if (!Platform.IsAuthority || !_marker || now < _next) return; _next = now + .1f;
            var count = Physics.OverlapSphereNonAlloc(_marker.position, Data.radius, _hits, -1, QueryTriggerInteraction.Collide);
            // The scan stops at the first collider TryLoadPhysical accepts, so one scan loads at
            // most one item.
            for (var i = 0; i < count && !PlatformRegistry.TryLoadPhysical(Platform, _hits[i], _marker); i++) { }
            // Used slots are cleared so the buffer keeps no collider references between scans.
            for (var i = 0; i < count; i++) _hits[i] = null;
        }
    }

    sealed class PlatformAmmoStore : PlatformComponent
    {
        private readonly Transform _marker;
        private float _next;
        private readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> _hits = new(8);
        /// <summary>
        /// Stock starts from the configured value when the component is built.
        /// </summary>
        internal PlatformAmmoStore(PlatformInstance p, PlatformComponentData d) : base(p, d) { p.AmmoStore = d; p.State.Stock = d.stock; _marker = p.Marker(d.marker); }
        public override void Tick(float dt)
        {
            // Nothing is scanned without a resupply barcode or once stock reaches capacity;
            // otherwise the scan runs at most every 0.25 s.
            if (!Platform.IsAuthority || !_marker || Data.resupplyBarcode.Length == 0 || Platform.State.Stock >= Data.capacity || GalriBexClock.Unscaled < _next) return;
            _next = GalriBexClock.Unscaled + .25f;
            var count = Physics.OverlapSphereNonAlloc(_marker.position, Data.radius, _hits, -1, QueryTriggerInteraction.Collide);
            // Stops after the first successful resupply in a scan.
            for (var i = 0; i < count && !PlatformRegistry.TryResupply(Platform, _hits[i]); i++) { }
            for (var i = 0; i < count; i++) _hits[i] = null;
        }
    }

    sealed class PlatformDamageLink : PlatformComponent
    {
        internal PlatformDamageLink(PlatformInstance p, PlatformComponentData d) : base(p, d) => p.DamageLink = d;
        public override void Tick(float dt)
        {
            // The stage is copied only when it differs, so SendState and Changed fire once for
            // each stage change and not every tick.
            if (Platform.IsAuthority && Milsim.VehicleDamageModule.TryGetPlatformStage(Platform.Root, out var stage) && Platform.State.Damage != stage)
            { Platform.State.Damage = stage; Platform.SendState(PlatformOp.Damage); Platform.Changed(); }
        }
    }

    sealed class PlatformIndirect : PlatformComponent
    {
        internal PlatformIndirect(PlatformInstance p, PlatformComponentData d) : base(p, d) { }
        /// <summary>
        /// Range is refreshed on every tick, with no throttle.
        /// </summary>
        public override void Tick(float dt) => Platform.RefreshRange();
    }

    sealed class PlatformSight : PlatformComponent
    {
        private readonly TextMesh _text;
        private readonly string _rest;
        private float _next;
        /// <summary>
        /// The marker must carry a TextMesh; its starting text is kept for Dispose.
        /// </summary>
        internal PlatformSight(PlatformInstance p, PlatformComponentData d) : base(p, d) { _text = p.Marker(d.marker).GetComponent<TextMesh>(); _rest = _text.text; }
        public override void Tick(float dt)
        {
            if (!_text || GalriBexClock.Unscaled < _next) return; _next = GalriBexClock.Unscaled + .25f;
            // A full circle is 6400 mils, so the factor is about 17.78, e.g. 45° shows as 800; for
            // any other units the factor is 1 and the label is printed as given.
            var deg = Data.units == "mils" ? 6400f / 360f : 1f;
            _text.text = $"AZ {Platform.State.Azimuth * deg:0}  EL {Platform.State.Elevation * deg:0} {Data.units}\nRNG {Platform.Range:0}m  STOCK {Platform.State.Stock}";
        }
        public override void Dispose() { if (_text) _text.text = _rest; }
    }
}
