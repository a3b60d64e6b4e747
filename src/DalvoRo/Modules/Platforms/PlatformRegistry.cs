/*
 * Finds, validates and runs scripted platforms on scene and pooled objects. Definitions come from
 * embedded Platforms.json arrays or from an object's own SBP_Data chunks, and are matched to
 * objects by spawn barcode or an SBP_Definition_ child. Update walks scene hierarchies a few
 * transforms per frame, offers each visited object to TryBind, and ticks bound instances at about
 * 30 Hz, retiring any that fail. Rejected objects stay in Failed until the ten-second rescan, a
 * respawn or a despawn clears them, and the Consumed tokens let loading and resupply spend each
 * round at most once. Init must run first to register definitions and hook level loading.
 */
using System.Collections.Concurrent;
using HarmonyLib;
using MelonLoader;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;
using UnityEngine.SceneManagement;
using BoneLib;
using GalriBex.Content;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Milsim;

namespace DalvoRo.Modules.Platforms
{
    internal static class PlatformRegistry
    {
        /// <summary>
        /// False while the preference entry is missing or off, the runtime is disabled, the local
        /// player is blocked, or a level is loading; Update, TryBind and NotifyPooleeSpawned check
        /// it before touching scene objects.
        /// </summary>
        internal static bool Active => _enabled != null && _enabled.Value && GalriBexRuntime.ModEnabled
            && !AccessControlModule.LocalBlocked && !_loading;
        /// <summary>
        /// Bound platforms; TryBind caps this at 32, and Update, Despawn and Clear dispose entries
        /// before removing them.
        /// </summary>
        private static readonly System.Collections.Generic.List<PlatformInstance> Instances = new(32);
        /// <summary>
        /// Definition id mapped to the parsed definition and its canonical hash, capped at 128
        /// entries by RegisterDefinition.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, (PlatformDefinition Value, string Hash)> Definitions = new(System.StringComparer.Ordinal);
        /// <summary>
        /// Normalized spawn barcode mapped to a definition id, compared case-insensitively; each
        /// barcode belongs to one definition only.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string,string> Barcodes = new(System.StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Generic.Queue<Transform> Scan = new(4096);
        /// <summary>
        /// Depth-first walk stack: each entry is a transform and the index of its next child, where
        /// -1 means the transform itself has not yet been offered to TryBind.
        /// </summary>
        private static readonly System.Collections.Generic.Stack<(Transform Value, int Child)> Walk = new(512);
        /// <summary>
        /// Instance ids of GameObjects rejected by TryBind; scans skip them until the set is
        /// cleared.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> Failed = new();
        /// <summary>
        /// Tokens of rounds already spent by a load or resupply, so one round cannot be used twice.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> Consumed = new();
        /// <summary>
        /// Objects registered as rounds without a Poolee, keyed by GameObject instance id, with the
        /// barcode Round reports for them.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int,(GameObject Root,string Barcode)> DebugRounds = new();
        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<bool> _enabled;
        /// <summary>
        /// _active records whether the last Update ran while Active, so the teardown branch runs
        /// only once on the transition.
        /// </summary>
        private static bool _active, _loading;
        /// <summary>
        /// _nextScan and _nextTick are deadlines on the unscaled clock; _errorAt ends the current
        /// one-second log window.
        /// </summary>
        private static float _nextScan, _nextTick, _errorAt;
        private static int _errorCount, _localId;
        internal static int RangeBudget;
        internal static int Count => Instances.Count;
        /// <summary>
        /// Creates the Enabled preference, registers each element of every embedded resource whose
        /// name ends in Platforms.json, then subscribes to level loading; Shutdown removes that
        /// subscription.
        /// </summary>
        internal static void Init()
        {
            PlatformComponents.Initialize();
            PlatformControls.Initialize();
            _prefs=MelonPreferences.CreateCategory("GalriBex_Platforms");
            _enabled=_prefs.CreateEntry("Enabled",true);
            var asm = typeof(PlatformRegistry).Assembly;
            foreach(string resource in asm.GetManifestResourceNames())
                if(resource.EndsWith("Platforms.json",System.StringComparison.Ordinal))using(var stream=asm.GetManifestResourceStream(resource))using(var reader=new System.IO.StreamReader(stream!))
                    using(var doc=System.Text.Json.JsonDocument.Parse(reader.ReadToEnd()))
                        foreach(var item in doc.RootElement.EnumerateArray())RegisterDefinition(item.GetRawText());
            Hooking.OnLevelLoading+=OnLevelLoading;
        }
        /// <summary>
        /// Every check runs before anything is added, so a definition that returns false leaves
        /// neither its id nor any of its barcodes registered.
        /// </summary>
        internal static bool RegisterDefinition(string json)
        {
            if(!PlatformDefinitions.TryParse(json,out var definition,out string error)){Error("embedded",error);return false;}
            if(Definitions.Count>=128){Error(definition.id,"DEFINITION_LIMIT: maximum 128 registered definitions");return false;}
            if(Definitions.ContainsKey(definition.id)){Error(definition.id,"DEFINITION_DUPLICATE: id already registered");return false;}
            foreach(string barcode in definition.barcodes)
                if(Barcodes.ContainsKey(VehicleDamageModule.NormalizeBarcode(barcode))){Error(definition.id,"BARCODE_DUPLICATE: barcode belongs to another definition");return false;}
            Definitions.Add(definition.id,(definition,Hash(json)));
            foreach(string barcode in definition.barcodes)Barcodes.Add(VehicleDamageModule.NormalizeBarcode(barcode),definition.id);
            return true;
        }
        internal static PlatformDefinition Definition(string id){return Definitions.TryGetValue(id,out var value)?value.Value:null;}
        /// <summary>
        /// Hashes the definition after a deserialize and reserialize round trip with the shared
        /// options, so texts that differ only in whitespace or property order give the same SHA-256
        /// hex string.
        /// </summary>
        internal static string Hash(string json)
        {var d=System.Text.Json.JsonSerializer.Deserialize<PlatformDefinition>(json,PlatformDefinitions.Json);return System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(d,PlatformDefinitions.Json))));}
        internal static void NotifyPooleeSpawned(Poolee poolee)
        {
            if(!poolee)return;
            // A reused pooled object keeps its instance ids, so a respawn forgets its old
            // consumed-round and rejection state before it is queued again.
            Consumed.Remove(poolee.GetInstanceID());Failed.Remove(poolee.gameObject.GetInstanceID());
            if(Active)Queue(poolee.transform);
        }
        internal static void Despawn(GameObject root)
        {
            if(!root)return;
            // Runs backwards so RemoveAt skips nothing; instances rooted anywhere under the
            // despawned object are disposed as well.
            for(int i=Instances.Count-1;i>=0;i--)
                if(Instances[i].Root==root||Instances[i].Root.transform.IsChildOf(root.transform)){Instances[i].Dispose();Instances.RemoveAt(i);}
            var poolee=root.GetComponent<Poolee>();
            if(poolee)Consumed.Remove(poolee.GetInstanceID());
            // Forgetting the rejection lets the object bind again when it is reused, and the
            // network side is told the root is gone.
            Failed.Remove(root.GetInstanceID());PlatformNetwork.Retire(root);
        }
        internal static PlatformInstance Find(string id)
        {foreach(var item in Instances)if(item.Id==id)return item;return null;}
        internal static void Queue(Transform root)
        {
            if(!root)return;
            // Past 4096 pending roots the root is dropped and only counted; the next full rescan
            // can still reach it.
            if(Scan.Count<4096)Scan.Enqueue(root);else PerformanceDiagnostics.Increment("platforms.discovery_budget",1);
        }
        internal static void SceneChanged(){_nextScan=0;}
        internal static void OnLevelLoaded(){_loading=false;_nextScan=0;}
        /// <summary>
        /// Binding stays off until OnLevelLoaded clears _loading, so nothing binds against a
        /// half-loaded level.
        /// </summary>
        private static void OnLevelLoading(LevelInfo a){_loading=true;Clear();PlatformNetwork.Reset();}
        internal static void ResetRound(){Clear();PlatformNetwork.ResetRound();_nextScan=0;}
        internal static void OnRuntimeSettingsChanged(){
            if(!Active){Clear();PlatformNetwork.Suspend();}
            _nextScan=0;
        }
        internal static void Update()
        {
            // On the frame Active turns false, bindings are cleared and the network suspended
            // once; later inactive frames only return.
            if(!Active){if(_active){Clear();PlatformNetwork.Suspend();}_active=false;return;}
            _active=true;
            PlatformNetwork.Update();
            float now=GalriBexClock.Unscaled;
            PerformanceDiagnostics.Gauge("platforms.active",Instances.Count);
            PerformanceDiagnostics.Gauge("platforms.discovery_pending",Scan.Count);
            // A full rescan waits until the previous walk has drained and clears Failed, so
            // rejected objects get another try every ten seconds.
            if(now>=_nextScan && Scan.Count==0 && Walk.Count==0)
            {
                _nextScan=now+10;Failed.Clear();
                for(int s=0;s<SceneManager.sceneCount;s++){var scene=SceneManager.GetSceneAt(s);if(scene.isLoaded)foreach(var root in scene.GetRootGameObjects())Queue(root.transform);}
            }
            // At most 64 stack steps per frame; a large hierarchy is spread over several frames
            // because Walk keeps its place.
            int budget=64;
            while((Scan.Count>0||Walk.Count>0)&&budget-->0)
            {
                // A new root starts only once the current tree is finished, so each root is walked
                // depth-first on its own.
                if(Walk.Count==0)Walk.Push((Scan.Dequeue(),-1));
                var(t,next)=Walk.Pop();
                // Destroyed or inactive transforms are skipped together with their whole subtree.
                if(!t||!t.gameObject.activeInHierarchy)continue;
                if(next<0){TryBind(t.gameObject);next=0;}
                if(next>=t.childCount)continue;
                // The parent goes back on the stack with its next index before the child does, so
                // once the child's subtree is done the walk resumes at the next sibling; SBP_Data
                // children hold definition chunks and are not walked.
                Walk.Push((t,next+1));var child=t.GetChild(next);if(child.name=="SBP_Data")continue;
                // When the stack is full, that child's subtree is skipped and counted.
                if(Walk.Count<512)Walk.Push((child,-1));else PerformanceDiagnostics.Increment("platforms.discovery_budget",1);
            }
            if(now>=_nextTick)
            {
                // Reset to 1024 at the start of every tick.
                RangeBudget=1024;
                // The step is the time since the previous tick, clamped between 1/30 and 0.05 s,
                // because _nextTick was set to that tick's time plus 1/30; for example, a tick at
                // 10.00 followed by one at 10.04 gives 0.04, and a stall until 10.50 gives 0.05.
                float loaded=System.Math.Min(.05f,System.Math.Max(1f/30,now-_nextTick+1f/30));
                _nextTick=now+1f/30f;
                // Runs backwards so removals keep indices valid; a Tick that returns false or
                // throws disposes and drops only that instance.
                for(int i=Instances.Count-1;i>=0;i--)
                    try{if(!Instances[i].Tick(loaded)){Instances[i].Dispose();Instances.RemoveAt(i);}}
                    catch(System.Exception e){Error(Instances[i].Definition.id,"TICK: component fault; binding retired: "+e.Message);Instances[i].Dispose();Instances.RemoveAt(i);}
            }
            // Projectiles advance every frame, with the frame delta capped at 0.1 s.
            PlatformProjectiles.Update(System.Math.Min(.1f,Time.unscaledDeltaTime));
        }
        /// <summary>
        /// Returns true when the root is already bound or binds now. It returns false without
        /// recording a rejection when the root carries no definition reference or the network bind
        /// declines, so later scans retry it. With explicitId the host owns the platform, and the
        /// platform lives while the root stays active.
        /// </summary>
        internal static bool TryBind(GameObject root,string explicitId=null)
        {
            if(!Active||!root||Failed.Contains(root.GetInstanceID()))return false;
            foreach(var item in Instances)if(item.Root==root)return true;
            Transform dataRoot=root.transform.Find("SBP_Data");PlatformDefinition definition;string hash="",error;
            if(dataRoot)
            {
                // Embedded data comes before barcodes: the SBP_Data chunks are joined and parsed,
                // and the hash of that JSON is kept.
                if(!ChunkedJson.TryRead(new UnityJsonChunks(dataRoot),out string json,out error)||
                   !PlatformDefinitions.TryParse(json,out definition,out error))return Reject(root,error);
                hash=Hash(json);
            }
            else
            {
                var poolee=root.GetComponent<Poolee>();string id=null;
                // Without embedded data, the Poolee's crate barcode is tried first, then a child
                // named SBP_Definition_ followed by the id, whose 15-character prefix is cut off.
                if(poolee)Barcodes.TryGetValue(VehicleDamageModule.NormalizeBarcode(poolee.SpawnableCrate?.Barcode?.ID),out id);
                if(id==null)for(int i=0;i<root.transform.childCount;i++){string name=root.transform.GetChild(i).name;if(name.StartsWith("SBP_Definition_",System.StringComparison.Ordinal)){id=name[15..];break;}}
                // Having no reference at all is not treated as an error and is not recorded.
                if(id==null)return false;
                if(!Definitions.TryGetValue(id,out var value))return Reject(root,"DEFINITION_MISSING: no registered definition for '"+id+"'");
                definition=value.Value;hash=value.Hash;
            }
            if(Instances.Count>=32)return Reject(root,"PLATFORM_LIMIT: maximum 32 bound instances");
            // Includes inactive transforms, so the 512 limit and the marker uniqueness check cover
            // the whole hierarchy.
            var transforms=root.GetComponentsInChildren<Transform>(true);
            if(transforms.Length>512)return Reject(root,"HIERARCHY_LIMIT: maximum 512 transforms per platform");
            var markers=new System.Collections.Generic.Dictionary<string,Transform>(System.StringComparer.Ordinal);
            // Every SBP_ name must occur once, so looking up a marker by name is unambiguous.
            foreach(var item in transforms)
                if(item.name.StartsWith("SBP_",System.StringComparison.Ordinal)&&!markers.TryAdd(item.name,item))return Reject(root,"MARKER_DUPLICATE: '"+item.name+"' must be unique");
            foreach(var component in definition.components)
            {
                if((error=PlatformComponents.Validate(component))!="")return Reject(root,error);
                if(!PlatformControls.Contains(component.control))return Reject(root,"CONTROL_FACTORY: unknown control '"+component.control+"'");
                // An empty marker means none; otherwise the name is looked up among the markers
                // first, then treated as a path below the root.
                var marker=component.marker.Length==0?null:markers.TryGetValue(component.marker,out var item)?item:root.transform.Find(component.marker);
                // Axis, weapon, loader, seat and sight components, and any with a resupply
                // barcode, must resolve a marker; any other component must resolve one only if it
                // names one.
                if((component.type=="axis"||component.type=="weapon"||component.type=="loader"||component.type=="seat"||
                    component.type=="sight"||component.resupplyBarcode.Length>0)&&!marker||
                    (component.type!="axis"&&component.type!="weapon"&&component.type!="loader"&&component.type!="seat"&&
                     component.type!="sight"&&component.resupplyBarcode.Length==0&&component.marker.Length>0)&&!marker)
                    return Reject(root,"MARKER_MISSING: component '"+component.id+"' requires '"+component.marker+"'");
                if(component.type=="sight"&&!marker.GetComponent<TextMesh>())return Reject(root,"SIGHT_TEXT: '"+component.marker+"' needs TextMesh");
                if(component.control.Length>0)
                {
                    // The native control marker uses the same name-then-path lookup and may be
                    // null; PlatformControls.Validate returns the error text for it.
                    var nativeMarker=markers.TryGetValue(component.controlMarker,out var nativeTransform)?nativeTransform:root.transform.Find(component.controlMarker);
                    error=PlatformControls.Validate(component.control,nativeMarker);
                    if(error.Length>0)return Reject(root,"CONTROL_NATIVE: '"+component.controlMarker+"' "+error);
                }
            }
            System.Func<ulong> owner;System.Func<bool> alive;string identity;
            if(explicitId!=null){identity=explicitId;owner=()=>PlatformNetwork.Host;alive=()=>root&&root.activeInHierarchy;}
            else if(!PlatformNetwork.Bind(root,out identity,out owner,out alive))return false;
            // Identities must be unique among bound instances, whether they come from the network
            // or from explicitId.
            if(Find(identity)!=null)return Reject(root,"IDENTITY_COLLISION: duplicate stable hierarchy/network identity '"+identity+"'");
            PlatformInstance instance=null;
            try
            {
                // Instances.Add comes last, so if Prepare throws, the partly built instance is
                // disposed and never listed.
                instance=new PlatformInstance(root,definition,identity,hash,markers,owner,alive);
                var renderer=root.GetComponentInChildren<Renderer>();PlatformProjectiles.Prepare(renderer?renderer.sharedMaterial:null);
                Instances.Add(instance);PerformanceDiagnostics.Increment("platforms.bound",1);
                MelonLogger.Msg("[Platforms] BOUND "+definition.id+" as "+identity);
                return true;
            }
            catch(System.Exception e){instance?.Dispose();return Reject(root,"BUILD: component construction rolled back: "+e.Message);}
        }
        /// <summary>
        /// Marks the root so scans skip it (at most 1024 marks), logs the error, and returns false
        /// so callers can return it directly.
        /// </summary>
        private static bool Reject(GameObject root,string error)
        {if(Failed.Count<1024)Failed.Add(root.GetInstanceID());Error(root.name,error);return false;}
        /// <summary>
        /// Every call is counted, but at most eight warnings are logged per one-second window; for
        /// example, 20 rejections within one second log 8.
        /// </summary>
        private static void Error(string root,string error)
        {
            PerformanceDiagnostics.Increment("platforms.rejected",1);
            float now=GalriBexClock.Unscaled;if(now>=_errorAt){_errorAt=now+1;_errorCount=0;}
            if(_errorCount++<8)MelonLogger.Warning("[Platforms] "+root+" | "+error);
        }
        /// <summary>
        /// Builds the scene path followed by /name:siblingIndex for each ancestor from the top
        /// down, for example /Tank:2, then hashes it. The same object in the same level layout
        /// therefore always gets the same id, while renaming or reordering an ancestor changes it.
        /// </summary>
        internal static string SceneIdentity(GameObject root)
        {
            var path=new System.Text.StringBuilder(root.scene.path);var stack=new System.Collections.Generic.Stack<Transform>();
            for(var t=root.transform;t;t=t.parent)stack.Push(t);
            while(stack.Count>0){var t=stack.Pop();path.Append('/').Append(t.name).Append(':').Append(t.GetSiblingIndex());}
            return "s:"+System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(path.ToString())));
        }
        /// <summary>
        /// Ids count up from l:1 and are not reset by Clear.
        /// </summary>
        internal static string LocalIdentity(){return "l:" + (++_localId);}
        internal static bool LocalHead(out Vector3 position)
        {var rig=Player.RigManager;position=default;if(!rig||!rig.physicsRig||!rig.physicsRig.m_head)return false;position=rig.physicsRig.m_head.position;return true;}
        /// <summary>
        /// Compares the squared distance with the squared radius; returns false when the marker is
        /// gone or the player's head position is unknown.
        /// </summary>
        internal static bool PlayerNear(ulong player,Transform marker,float radius)
        {return marker&&PlatformNetwork.Head(player,out var head)&&(head-marker.position).sqrMagnitude<=radius*radius;}
        internal static void DebugRound(GameObject root,string barcode){DebugRounds[root.GetInstanceID()]=(root,barcode);}
        internal static bool IsDebugRound(GameObject root){return root&&DebugRounds.ContainsKey(root.GetInstanceID());}
        internal static void ConsumeDebugRound(GameObject root)
        {
            if(!IsDebugRound(root))return;DebugRounds.Remove(root.GetInstanceID());
            // Destroys the parent when there is one, otherwise the round itself.
            UnityEngine.Object.Destroy(root.transform.parent?root.transform.parent.gameObject:root);
        }
        /// <summary>
        /// Resolves a collider to a round: the nearest Poolee above it, otherwise the first
        /// ancestor registered by DebugRound. The token is the instance id of that Poolee or debug
        /// root. Fails for rounds already consumed, once Consumed holds 1024 tokens, or while the
        /// round is held through an attached InteractableHost.
        /// </summary>
        private static bool Round(Collider collider,out GameObject root,out string barcode,out int token)
        {
            root=null;barcode="";token=0;if(!collider)return false;
            var poolee=collider.GetComponentInParent<Poolee>();
            if(poolee)
            {root=poolee.gameObject;barcode=VehicleDamageModule.NormalizeBarcode(poolee.SpawnableCrate?.Barcode?.ID);token=poolee.GetInstanceID();}
            else for(var t=collider.transform;t;t=t.parent)if(DebugRounds.TryGetValue(t.gameObject.GetInstanceID(),out var debugRound)){root=debugRound.Root;barcode=debugRound.Barcode;token=root.GetInstanceID();break;}
            if(!root||Consumed.Contains(token)||Consumed.Count>=1024)return false;
            var host=root.GetComponentInChildren<Il2CppSLZ.Marrow.InteractableHost>();return !host||!host.IsAttached;
        }
        internal static bool TryLoadPhysical(PlatformInstance p,Collider collider,Transform loader)
        {
            // The round's root must lie within the loader radius of the loader transform.
            if(!Round(collider,out var root,out var barcode,out int token)||p.Weapon==null||(root.transform.position-loader.position).sqrMagnitude>p.Loader.radius*p.Loader.radius)return false;
            for(int i=0;i<p.Weapon.ammo.Length;i++)
            {
                var ammo=p.Weapon.ammo[i];bool match=false;foreach(string item in ammo.barcodes)if(string.Equals(VehicleDamageModule.NormalizeBarcode(item),barcode,System.StringComparison.OrdinalIgnoreCase)){match=true;break;}
                if(match)
                {
                    int charge=ammo.charge;
                    for(int i2=0;i2<root.transform.childCount;i2++)
                    {
                        string name=root.transform.GetChild(i2).name;
                        // An SBP_Charge_ child followed by a number overrides the ammo's default
                        // charge, for example SBP_Charge_3 gives 3; a non-numeric suffix refuses
                        // the load, and with several such children the last one wins.
                        if(name.StartsWith("SBP_Charge_",System.StringComparison.Ordinal)&&!int.TryParse(name[11..],out charge))return false;
                    }
                    // Network consent and a successful Load come before the token is recorded, so
                    // a refused load leaves the round usable.
                    if(!PlatformNetwork.CanConsume(root,p))return false;
                    if(!p.Load(i,charge))return false;
                    Consumed.Add(token);PlatformNetwork.Consume(root);
                    return true;
                }
            }return false;
        }
        internal static bool TryResupply(PlatformInstance p,Collider collider)
        {
            if(!Round(collider,out var root,out var barcode,out int token)||
                !string.Equals(barcode,VehicleDamageModule.NormalizeBarcode(p.AmmoStore.resupplyBarcode),System.StringComparison.OrdinalIgnoreCase)||
                !PlatformNetwork.CanConsume(root,p))return false;
            // Stock is capped at capacity: with capacity 10, stock 8 and a resupply count of 5,
            // the result is 10.
            p.State.Stock=System.Math.Min(p.AmmoStore.capacity,p.State.Stock+p.AmmoStore.resupplyCount);
            Consumed.Add(token);PlatformNetwork.Consume(root);p.SendState(PlatformOp.Ammo);return true;
        }
        /// <summary>
        /// Only instances with authority send their state and projectile snapshots.
        /// </summary>
        internal static void SnapshotAll()
        {foreach(var item in Instances)if(item.IsAuthority){item.SendState(PlatformOp.Snapshot);PlatformProjectiles.Snapshot(item);}}
        /// <summary>
        /// Disposes every instance and empties all discovery, rejection and round state; _nextScan
        /// and the network side are left to the caller.
        /// </summary>
        internal static void Clear(){foreach(var item in Instances)item.Dispose();Instances.Clear();Scan.Clear();Walk.Clear();Failed.Clear();Consumed.Clear();DebugRounds.Clear();PlatformProjectiles.Clear();PlatformDebug.Clear();}
        internal static void Shutdown()
        {
            Hooking.OnLevelLoading-=OnLevelLoading;
            Clear();PlatformNetwork.Shutdown();
        }
    }
}
