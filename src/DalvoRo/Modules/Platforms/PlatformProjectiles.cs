/*
 * Simulates platform shells in a pool of 32 flight slots shared by all platforms, with at most 8
 * live per platform. Launch claims a free slot, skips event ids already seen, and rotates the
 * deterministic launch velocity by the platform's rotation. Update steps flights at a fixed 60 Hz
 * under a shared budget. Only the authority tests for hits and publishes Impact. Snapshot
 * rebroadcasts live flights so other peers can replay the missed steps.
 */
using System; using Il2CppSLZ.Marrow.Pool; using DalvoRo.Modules.Ballistics; using DalvoRo.Modules.Combat; using DalvoRo.Modules.Diagnostics; using UnityEngine;
namespace DalvoRo.Modules.Platforms;
internal static class PlatformProjectiles {
    /// <summary>
    /// Recent and Impacts are rings of the last 1024 launch and impact event ids, wrapped by
    /// modulo. Hits is a reused 16-entry sphere-cast buffer.
    /// </summary>
    static readonly Flight[] Flights=new Flight[32];static readonly ulong[] Recent=new ulong[1024],Impacts=new ulong[1024];static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit> Hits=new(16);static int _recent,_impact;
    /// <summary>
    /// A null Platform marks a free slot. Catchup counts steps to replay unrendered and without hit
    /// tests; Due is the accumulated real time.
    /// </summary>
    sealed class Flight{internal GameObject Visual;internal PlatformInstance Platform;internal PlatformMessage Launch;internal System.Numerics.Vector3 Position,Velocity;internal int Steps,Catchup;internal float Due;internal PlatformAmmo Ammo;}
    internal static bool HasCapacity{get{foreach(var f in Flights)if(f==null||f.Platform==null)return true;return false;}}
    internal static bool CanLaunch(PlatformInstance p) {int live=0;foreach(var f in Flights)if(f?.Platform==p)live++;return live<8&&HasCapacity;}
    /// <summary>
    /// Runs once until Clear. Colliders are removed so visuals do not interfere with physics or
    /// with the contact sphere casts.
    /// </summary>
    internal static void Prepare(Material material){if(Flights[0]!=null)return;for(int i=0;i<Flights.Length;i++){var g=GameObject.CreatePrimitive(PrimitiveType.Sphere);g.name="SB Platform projectile pool";g.SetActive(false);UnityEngine.Object.Destroy(g.GetComponent<Collider>());if(material)g.GetComponent<Renderer>().sharedMaterial=material;PlatformNetwork.LocalProp(g);Flights[i]=new Flight{Visual=g};}}
    /// <summary>
    /// Event 0 and repeated events are ignored, and the last free slot is taken. A flight joined
    /// mid-air (Steps &gt; 0) stays hidden until its catchup steps finish.
    /// </summary>
    internal static void Launch(PlatformInstance platform,PlatformMessage m){if(Array.IndexOf(Recent,m.Event)>=0||m.Event==0)return;Flight slot=null;int live=0;foreach(var f in Flights){if(f?.Platform==platform)live++;if(f!=null&&f.Platform==null)slot=f;}if(slot==null||live>=8){PerformanceDiagnostics.Increment("platforms.projectile_budget");return;}Recent[_recent++%Recent.Length]=m.Event;slot.Platform=platform;slot.Launch=m;slot.Ammo=platform.Weapon.ammo[m.Index];slot.Position=new(m.X,m.Y,m.Z);var local=DeterministicTrajectory.Launch(slot.Ammo.charges[m.Charge],m.Azimuth,m.Elevation,m.Seed,slot.Ammo.dispersion);var direction=new Quaternion(m.QX,m.QY,m.QZ,m.QW)*new Vector3(local.X,local.Y,local.Z);slot.Velocity=new(direction.x,direction.y,direction.z);slot.Steps=0;slot.Catchup=m.Steps;slot.Due=0;slot.Visual.transform.position=new Vector3(m.X,m.Y,m.Z);slot.Visual.transform.localScale=Vector3.one*slot.Ammo.diameter;slot.Visual.SetActive(m.Steps==0);PerformanceDiagnostics.Increment("platforms.fired");}
    /// <summary>
    /// Due is capped at 0.25 s, at most 15 real-time steps. Each flight gets 8 steps per call, out
    /// of 128 total. Example: dt 0.04 gives 2 steps and carries about 0.0067 s. Replay steps use no
    /// Due. 7200 steps, 120 s, retire a flight.
    /// </summary>
    internal static void Update(float dt){int work=128;foreach(var f in Flights){if(f?.Platform==null)continue;f.Due=Math.Min(.25f,f.Due+dt);int passes=8;while(work>0&&passes-->0&&(f.Catchup>0||f.Due>=1f/60f)){work--;bool replay=f.Catchup>0;if(replay)f.Catchup--;else f.Due-=1f/60f;var before=f.Position;DeterministicTrajectory.Step(ref f.Position,ref f.Velocity,f.Ammo.drag,9.81f);f.Steps++;if(!replay&&f.Platform.IsAuthority&&Contact(f,before,out var point)){var m=f.Platform.Message(PlatformOp.Impact);var l=f.Launch;m.Event=l.Event;m.Shot=l.Shot;m.Index=l.Index;m.Charge=l.Charge;m.Seed=l.Seed;m.X=point.x;m.Y=point.y;m.Z=point.z;var p=f.Platform;Impact(p,m);PlatformNetwork.Publish(p,m);break;}if(f.Steps>=7200){Retire(f);break;}}if(f.Platform!=null&&f.Visual){f.Visual.SetActive(f.Catchup==0);f.Visual.transform.position=new Vector3(f.Position.X,f.Position.Y,f.Position.Z);}}if(work==0)PerformanceDiagnostics.Increment("platforms.flight_step_budget");}
    /// <summary>
    /// Sweeps the shell's sphere along the last step, ignoring triggers and the platform's own
    /// hierarchy, and keeps the nearest hit. Zero movement returns false, and the used buffer
    /// entries are cleared afterward.
    /// </summary>
    static bool Contact(Flight f,System.Numerics.Vector3 previous,out Vector3 point){Vector3 start=new(previous.X,previous.Y,previous.Z),end=new(f.Position.X,f.Position.Y,f.Position.Z),delta=end-start;point=default;float distance=delta.magnitude;if(distance<.00001f)return false;int count=Physics.SphereCastNonAlloc(start,f.Ammo.diameter*.5f,delta/distance,Hits,distance,-1,QueryTriggerInteraction.Ignore);float nearest=float.MaxValue;for(int i=0;i<count;i++){var hit=Hits[i];if(!hit.collider||hit.collider.transform.IsChildOf(f.Platform.Root.transform)||hit.distance>=nearest)continue;nearest=hit.distance;point=hit.point;}for(int i=0;i<count;i++)Hits[i]=default;return nearest!=float.MaxValue;}
    /// <summary>
    /// The event must be nonzero, unseen, and match this platform's epoch, id and shot. The
    /// explosion uses that ammo's blast radius and power.
    /// </summary>
    internal static void Impact(PlatformInstance p,PlatformMessage m){if(p.Weapon==null||m.Index<0||m.Index>=p.Weapon.ammo.Length||m.Event==0||Array.IndexOf(Impacts,m.Event)>=0||m.Event!=DeterministicTrajectory.EventId(PlatformNetwork.Epoch+p.Id,m.Shot))return;Impacts[_impact++%Impacts.Length]=m.Event;foreach(var f in Flights){if(f!=null&&f.Platform==p&&f.Launch.Event==m.Event)Retire(f);}var a=p.Weapon.ammo[m.Index];ExplosionModule.ReportExplosion(new(m.X,m.Y,m.Z),a.blastRadius,a.power,p.Definition.displayName,null,GalriBexWeaponType.GrenadeLauncher,false,(int)m.Seed,false,a.ordnance,m.Event);PerformanceDiagnostics.Increment("platforms.impacts");}
    /// <summary>
    /// Sends the original launch parameters plus the current step count, which receivers replay as
    /// Catchup.
    /// </summary>
    internal static void Snapshot(PlatformInstance p){foreach(var f in Flights)if(f?.Platform==p){var l=f.Launch;var m=p.Message(PlatformOp.Flight);m.Shot=l.Shot;m.Index=l.Index;m.Charge=l.Charge;m.Event=l.Event;m.Seed=l.Seed;m.Azimuth=l.Azimuth;m.Elevation=l.Elevation;m.X=l.X;m.Y=l.Y;m.Z=l.Z;m.QX=l.QX;m.QY=l.QY;m.QZ=l.QZ;m.QW=l.QW;m.Steps=f.Steps;PlatformNetwork.Publish(p,m);}}
    /// <summary>
    /// Frees the slot but keeps its visual for reuse.
    /// </summary>
    static void Retire(Flight f){f.Platform=null;f.Launch=null;if(f.Visual)f.Visual.SetActive(false);}
    internal static void Remove(PlatformInstance p){foreach(var f in Flights)if(f?.Platform==p)Retire(f);}
    /// <summary>
    /// Destroys visuals and nulls every slot, so the next Prepare rebuilds the pool; both event
    /// rings restart.
    /// </summary>
    internal static void Clear(){for(int i=0;i<Flights.Length;i++){if(Flights[i]?.Visual)UnityEngine.Object.Destroy(Flights[i].Visual);Flights[i]=null;}Array.Clear(Recent,0,Recent.Length);Array.Clear(Impacts,0,Impacts.Length);_recent=_impact=0;}
}
