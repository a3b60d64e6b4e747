/*
 * Runs one networked weapon platform. It builds its components from the definition and gates crew
 * actions by faction, seat and distance. Seat, aim, load and fire changes are applied only on the
 * instance whose owner is the local peer. Other peers collect aim deltas in RequestAim, and Tick
 * sends them at most every 0.1 s. The authority publishes state snapshots once a second, or on the
 * next Tick after Changed, and flight snapshots every 3 s. ReceiveState accepts only the current
 * owner's messages with a rising sequence.
 */
using Il2CppInterop.Runtime; using Il2CppInterop.Runtime.Runtime; using Il2CppSLZ.Marrow.Pool; using MelonLoader; using DalvoRo.Modules.Ballistics; using System; using System.Collections.Generic; using UnityEngine;
namespace DalvoRo.Modules.Platforms;
internal sealed class PlatformInstance : IDisposable {
    /// <summary>
    /// _rangeAmmo and _rangeCharge start at -1 so the first RefreshRange always builds a table.
    /// _lastStateSequence is the highest accepted state sequence.
    /// </summary>
    internal readonly GameObject Root; internal readonly PlatformDefinition Definition; internal readonly string Id,Fingerprint; internal readonly PlatformState State=new(); readonly IPlatformComponent[] _components; readonly Dictionary<string,Transform> _markers; readonly Func<ulong> _owner; readonly Func<bool> _alive; int _rangeAmmo=-1,_rangeCharge=-1; DeterministicRangeTable _rangeTable; float _nextFire,_snapshotAt,_aimAt,_desiredAz,_desiredEl,_acceptedAimAt,_flightAt; bool _aimPending,_disposed; internal PlatformComponentData Traverse,Elevation,Weapon,Loader,AmmoStore,DamageLink; internal Transform Muzzle; internal float LoadReady; internal float Range{get;private set;} long _lastStateSequence;
    /// <summary>
    /// Owner seen at the last Tick; a difference from _owner() marks an ownership transfer.
    /// </summary>
    ulong _observedAuthority;
    /// <summary>
    /// Authority needs a ready network and a nonzero owner equal to the local peer. Offline, both
    /// the owner and Local are 1.
    /// </summary>
    internal ulong Authority=>_owner(); internal bool IsAuthority=>PlatformNetwork.Ready&&Authority!=0&&Authority==PlatformNetwork.Local;
    /// <summary>
    /// Components are built in definition order. If any Build throws, Dispose releases the ones
    /// already built (unfilled entries are skipped by ?.) and the exception is rethrown.
    /// </summary>
    internal PlatformInstance(GameObject root,PlatformDefinition definition,string id,string fingerprint,Dictionary<string,Transform> markers,Func<ulong> owner,Func<bool> alive){Root=root;Definition=definition;Id=id;Fingerprint=fingerprint;_markers=markers;_owner=owner;_alive=alive;_components=new IPlatformComponent[definition.components.Length];try{for(int i=0;i<_components.Length;i++)_components[i]=PlatformComponents.Build(this,definition.components[i]);_observedAuthority=_owner();}catch{Dispose();throw;}}
    /// <summary>
    /// An empty name yields null. Otherwise the registered marker map is tried first, then a child
    /// path under the root.
    /// </summary>
    internal Transform Marker(string name)=>name.Length==0?null:_markers.TryGetValue(name,out var marker)?marker:Root.transform.Find(name);
    /// <summary>
    /// A role index maps to a role name through crewRoles; the first seat component with that role
    /// supplies the marker.
    /// </summary>
    internal Transform RoleMarker(int role){foreach(var c in Definition.components)if(c.type=="seat"&&c.role==Definition.crewRoles[role])return Marker(c.marker);return null;}
    internal float RoleRadius(int role){foreach(var c in Definition.components)if(c.type=="seat"&&c.role==Definition.crewRoles[role])return c.radius;return 0f;}
    /// <summary>
    /// Actor 0 is never allowed, and an empty faction list admits everyone. Otherwise the actor's
    /// team, as a string, must be listed; the local player offline uses the local team.
    /// </summary>
    internal bool Allowed(ulong actor)=>actor!=0&&(Definition.factions.Length==0||Array.IndexOf(Definition.factions,((actor==PlatformNetwork.Local&&!PlatformNetwork.Connected)?Milsim.MilsimModule.GetLocalTeam():Milsim.MilsimModule.GetTeam(actor)).ToString())>=0);
    /// <summary>
    /// Damage 3 or higher blocks all use. An empty role needs the actor within 3 m of the root. A
    /// named role needs the actor in that seat and within seat radius + 0.5 m of its marker; an
    /// unknown role gives false.
    /// </summary>
    internal bool CanUse(ulong actor,string role){if(!Allowed(actor)||State.Damage>=3)return false;int r=Array.IndexOf(Definition.crewRoles,role);return role.Length==0?PlatformRegistry.PlayerNear(actor,Root.transform,3f):r>=0&&State.Seats[r]==actor&&PlatformRegistry.PlayerNear(actor,RoleMarker(r),RoleRadius(r)+.5f);}
    internal bool CanUseLocal(string role)=>CanUse(PlatformNetwork.Local,role);
    /// <summary>
    /// Returns false once the platform is disposed, gone, inactive or not alive. On an owner
    /// change, pending aim is dropped and LoadReady becomes infinite so nothing fires until a new
    /// Load. The sequence resets so the new owner's messages pass, and a new authority snapshots at
    /// once.
    /// </summary>
    internal bool Tick(float dt){if(_disposed||!Root||!Root.activeInHierarchy||!_alive())return false;var current=_owner();if(current!=_observedAuthority){_observedAuthority=current;State.Transfer(AmmoStore?.capacity??0);_aimPending=false;LoadReady=float.PositiveInfinity;_lastStateSequence=0;if(IsAuthority)Changed();}foreach(var c in _components)c.Tick(dt);float now=(float)GalriBexClock.Unscaled;if(_aimPending&&now>=_aimAt){_aimAt=now+.1f;_aimPending=false;var m=Message(PlatformOp.Aim);m.Azimuth=_desiredAz;m.Elevation=_desiredEl;PlatformNetwork.Request(this,m);}if(IsAuthority&&now>=_snapshotAt){_snapshotAt=now+1f;SendState(PlatformOp.Snapshot);}if(IsAuthority&&now>=_flightAt){_flightAt=now+3f;PlatformProjectiles.Snapshot(this);}return true;}
    /// <summary>
    /// The first delta after a send starts from the current state; later ones add to the pending
    /// target. Example: azimuth 10 plus deltas +2 and +2 gives 14, clamped to the traverse limits.
    /// </summary>
    internal void RequestAim(string axis,float delta){if(!_aimPending){_desiredAz=State.Azimuth;_desiredEl=State.Elevation;}if(axis=="traverse"&&Traverse!=null)_desiredAz=Mathf.Clamp(_desiredAz+delta,Traverse.min,Traverse.max);else if(Elevation!=null)_desiredEl=Mathf.Clamp(_desiredEl+delta,Elevation.min,Elevation.max);_aimPending=true;}
    internal PlatformMessage Message(PlatformOp op)=>new(){Op=op,Id=Id,Definition=Fingerprint};
    internal void Request(PlatformOp op,int index=0){var m=Message(op);m.Index=index;PlatformNetwork.Request(this,m);}
    /// <summary>
    /// Only the authority handles requests. Claims also need the actor near the seat, and
    /// State.Seat reporting a change triggers a snapshot.
    /// </summary>
    internal void ReceiveRequest(PlatformMessage m){if(!IsAuthority||!Allowed(m.Actor))return;switch(m.Op){case PlatformOp.SeatClaim:case PlatformOp.SeatRelease:if(m.Index<0||m.Index>=Definition.crewRoles.Length)return;if(m.Op==PlatformOp.SeatClaim&&!PlatformRegistry.PlayerNear(m.Actor,RoleMarker(m.Index),RoleRadius(m.Index)))return;if(State.Seat(m.Actor,m.Index,m.Op==PlatformOp.SeatClaim,Definition.crewRoles.Length)){Changed();return;}break;
    case PlatformOp.Aim:
        float now=(float)GalriBexClock.Unscaled;
        // Accepts one aim every 0.095 s, just under the 0.1 s send interval in Tick, so evenly
        // spaced requests are not rejected by small timing jitter.
        if(now<_acceptedAimAt)return;
        _acceptedAimAt=now+.095f;
        // Each accepted request moves at most speed × 0.1, one send interval's worth; for example,
        // speed 20 allows 2 degrees per request. Damage at disableTraverseAt stops traverse.
        if(Traverse!=null&&CanUse(m.Actor,Traverse.role)&&(DamageLink==null||State.Damage<DamageLink.disableTraverseAt))State.Azimuth=Mathf.MoveTowards(State.Azimuth,Mathf.Clamp(m.Azimuth,Traverse.min,Traverse.max),Traverse.speed*.1f);
        if(Elevation!=null&&CanUse(m.Actor,Elevation.role)&&!State.Jammed)State.Elevation=Mathf.MoveTowards(State.Elevation,Mathf.Clamp(m.Elevation,Elevation.min,Elevation.max),Elevation.speed*.1f);
        SendState(PlatformOp.Aim);return;
    case PlatformOp.Fire:
        if(Weapon!=null&&CanUse(m.Actor,Weapon.role))Fire();break;}}
    /// <summary>
    /// A failed load that leaves the gun jammed still forces a snapshot. A successful load delays
    /// firing by Loader.delay through LoadReady.
    /// </summary>
    internal bool Load(int ammo,int charge){if(!IsAuthority||Weapon==null||Loader==null||ammo<0||ammo>=Weapon.ammo.Length||charge<0||charge>=Weapon.ammo[ammo].charges.Length)return false;if(!State.Load(ammo,charge,Loader.doubleLoad=="jam")){if(State.Jammed)Changed();return false;}LoadReady=(float)GalriBexClock.Unscaled+Loader.delay;SendState(PlatformOp.Load);return true;}
    /// <summary>
    /// Without a DamageLink, the jam threshold is 3. The round is consumed and Shot advanced before
    /// the misfire roll. The event id comes from epoch, id and shot, and the seed folds the 64-bit
    /// event into 32 bits. Its low 24 bits give a value in [0,1); for misfire 0.05, values below
    /// 838,861 misfire.
    /// </summary>
    internal void Fire(){float now=(float)GalriBexClock.Unscaled;if(!IsAuthority||Muzzle==null||State.Loaded<0||State.Jammed||State.Damage>=(DamageLink?.jamAt??3)||now<LoadReady||now<_nextFire||!PlatformProjectiles.CanLaunch(this))return;_nextFire=now+Weapon.interval;int drawn=State.Loaded;State.Loaded=-1;State.Shot++;var m=Message(PlatformOp.Fire);m.Index=drawn;m.Charge=State.Charge;m.Shot=State.Shot;m.Event=DeterministicTrajectory.EventId(PlatformNetwork.Epoch+Id,State.Shot);m.Seed=(uint)(m.Event^(m.Event>>32));m.Azimuth=State.Azimuth;m.Elevation=State.Elevation;var o=Muzzle.position;var r=Root.transform.rotation;m.X=o.x;m.Y=o.y;m.Z=o.z;m.QX=r.x;m.QY=r.y;m.QZ=r.z;m.QW=r.w;if(((float)(m.Seed&0xffffff)/16777216f)<Loader.misfire){Changed();return;}PlatformProjectiles.Launch(this,m);PlatformNetwork.Publish(this,m);var body=Root.GetComponent<Rigidbody>();if(body&&!body.isKinematic&&Weapon.recoil>0)body.AddForceAtPosition(-Muzzle.forward*Weapon.recoil,o,ForceMode.Impulse);Changed();}
    /// <summary>
    /// Zeroing the snapshot time makes the next authority Tick publish a Snapshot.
    /// </summary>
    internal void Changed()=>_snapshotAt=0;
    /// <summary>
    /// Copies exactly 8 seats, so both seat arrays must hold at least 8.
    /// </summary>
    internal void SendState(PlatformOp op){var m=Message(op);m.Azimuth=State.Azimuth;m.Elevation=State.Elevation;m.Stock=State.Stock;m.Damage=State.Damage;m.Loaded=State.Loaded;m.Charge=State.Charge;m.Jammed=State.Jammed;m.Shot=State.Shot;Array.Copy(State.Seats,m.Seats,8);PlatformNetwork.Publish(this,m);}
    /// <summary>
    /// Fire and Flight are checked against the recomputed event id, so launches from another epoch
    /// or platform are dropped. State messages are range-checked and angles clamped. A rejected
    /// message does not advance the sequence.
    /// </summary>
    internal void ReceiveState(PlatformMessage m){if(m.Sequence<=_lastStateSequence||m.Actor!=_owner())return;if(m.Op==PlatformOp.Fire||m.Op==PlatformOp.Flight){if(Weapon==null||m.Index<0||m.Index>=Weapon.ammo.Length||m.Charge<0||m.Charge>=Weapon.ammo[m.Index].charges.Length||m.Event!=DeterministicTrajectory.EventId(PlatformNetwork.Epoch+Id,m.Shot))return;PlatformProjectiles.Launch(this,m);State.Shot=Math.Max(State.Shot,m.Shot);}else if(m.Op==PlatformOp.Impact){PlatformProjectiles.Impact(this,m);}else{if(m.Stock>(AmmoStore?.capacity??0)||(m.Loaded>=0&&(Weapon==null||m.Loaded>=Weapon.ammo.Length||m.Charge<0||m.Charge>=Weapon.ammo[m.Loaded].charges.Length)))return;State.Azimuth=Traverse==null?0:Mathf.Clamp(m.Azimuth,Traverse.min,Traverse.max);State.Elevation=Elevation==null?0:Mathf.Clamp(m.Elevation,Elevation.min,Elevation.max);State.Stock=m.Stock;State.Damage=m.Damage;State.Loaded=m.Loaded;State.Charge=m.Charge;State.Jammed=m.Jammed;State.Shot=Math.Max(State.Shot,m.Shot);Array.Copy(m.Seats,State.Seats,8);}_lastStateSequence=m.Sequence;}
    /// <summary>
    /// With nothing loaded, ammo 0 is used and the charge is clamped to its charges. The table is
    /// rebuilt only when the pair changes and is filled gradually from the shared RangeBudget, 128
    /// at most per call. Elevation 44.6 reads entry 45, and Range is 0 until that entry is
    /// computed.
    /// </summary>
    internal void RefreshRange(){if(Weapon==null)return;int ammo=Math.Max(0,State.Loaded),charge=State.Loaded<0?Math.Min(State.Charge,Weapon.ammo[0].charges.Length-1):State.Charge;if(_rangeAmmo!=ammo||_rangeCharge!=charge){var a=Weapon.ammo[ammo];_rangeAmmo=ammo;_rangeCharge=charge;_rangeTable=new DeterministicRangeTable(a.charges[charge],a.drag);}if(PlatformRegistry.RangeBudget>0)PlatformRegistry.RangeBudget-=_rangeTable.Advance(Math.Min(128,PlatformRegistry.RangeBudget));int elevation=Mathf.Clamp(Mathf.RoundToInt(State.Elevation),0,90);Range=elevation<_rangeTable.Complete?_rangeTable.Values[elevation]:0;}
    /// <summary>
    /// Safe to call twice. Flights are removed first, then components are disposed in reverse build
    /// order; each failure is logged and the rest continue.
    /// </summary>
    public void Dispose(){if(_disposed)return;_disposed=true;PlatformProjectiles.Remove(this);for(int i=_components.Length-1;i>=0;i--)try{_components[i]?.Dispose();}catch(Exception e){MelonLogger.Warning($"[Platforms] {Definition.id} | CLEANUP: component '{Definition.components[i].id}': {e.Message}");}}
}
