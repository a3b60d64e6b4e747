/*
 * Keeps a rolling map of snow prints around the local player and feeds it to shaders as two global
 * textures. Each frame, Tick finds contacts from player feet, knees and hands, from nearby physics
 * bodies, and from external calls for shots, blasts, wheels and corpses. It turns each contact
 * into a Stamp and queues it in a fixed pending array. When no job is running, the pending and
 * working arrays swap, and a background Task hands the queued stamps to SnowTrailBuffer.Process.
 * On a later frame, after that task completes, the tiles it reports are packed into half-float and
 * float bytes and uploaded. They go through a strip of small stage textures with CopyTexture when
 * the platform supports it, or through a whole CPU mirror when it does not.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.Corpses;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace DalvoRo.Modules.VisualFX;

// Four-channel print field (depth, rim, height, soot) plus a print time,
// kept in 32x32 tiles and uploaded into two global shader textures.
internal static class SnowTrails
{
    /// <summary>
    /// Rigs whose hands, knees and feet are sampled; rebuilt once a second by RefreshRigs and read
    /// round-robin through _rigCursor.
    /// </summary>
    private static readonly List<RigContacts> Rigs = new();
    /// <summary>
    /// Instance IDs of rigs accepted in the current RefreshRigs pass; anything in Rigs not listed
    /// here is dropped at the end of that pass.
    /// </summary>
    private static readonly HashSet<int> SeenRigs = new();
    /// <summary>
    /// Cache of IsGround answers keyed by collider instance ID, so the parent walk and material
    /// scan run once per collider per level; cleared by Reset.
    /// </summary>
    private static readonly Dictionary<int, bool> Ground = new();

    /// <summary>
    /// Per-bone tracking state. Last and LastSample hold the previous position and sample time used
    /// for the horizontal speed check. Rest is the clearance treated as resting on the ground.
    /// Planted records whether the bone was grounded on its last sample, so a print is queued only
    /// on the frame it lands.
    /// </summary>
    private sealed class Contact
    {
        internal Transform Bone;
        internal Vector3 Last;
        internal float LastSample;
        internal float Rest = 0.12f;
        internal bool Planted, Foot, Sampled;
    }
    /// <summary>
    /// One tracked rig and the physics rig it had when added; RefreshRigs discards the entry if
    /// either changes, so Contacts always point at bones of the current physics rig.
    /// </summary>
    private sealed class RigContacts
    {
        internal RigManager Rig;
        internal PhysicsRig Physics;
        /// <summary>
        /// Fixed order filled by AddRig: left and right foot, left and right knee, left and right
        /// hand; RefreshRigs compares slot 0 with the current left foot.
        /// </summary>
        internal readonly Contact[] Contacts = new Contact[6];
    }

    /// <summary>
    /// Non-trigger colliders with a rigidbody found near the head, capped at MaxBodies and checked
    /// up to 64 per frame.
    /// </summary>
    private static readonly List<Body> Bodies = new();
    /// <summary>
    /// Collider instance IDs of Bodies, used to stop the same collider being added twice; every
    /// removal from Bodies also removes its ID here.
    /// </summary>
    private static readonly HashSet<int> BodyIds = new();
    /// <summary>
    /// Reused result buffer for OverlapSphereNonAlloc; entries are nulled after reading so the
    /// array holds no references between refreshes.
    /// </summary>
    private static readonly Il2CppReferenceArray<Collider> Overlaps = new(4096);
    /// <summary>
    /// Reused raycast buffer for TryGround; a ray that fills all 32 slots is treated as a miss.
    /// </summary>
    private static readonly Il2CppStructArray<RaycastHit> Hits = new(32);

    /// <summary>
    /// A watched physics collider. A collider under a PhysicsRig keeps Capsule and Ball null and
    /// always takes the bounds-based path.
    /// </summary>
    private sealed class Body
    {
        internal Collider Collider;
        internal Rigidbody Rigidbody;
        internal PhysicsRig Rig;
        internal int Id;
        internal Vector3 LastPos;
        /// <summary>
        /// Starts 10 s in the past, and LastPos starts 1e6 m away, so the first check never counts
        /// as resting in place.
        /// </summary>
        internal float LastStamp = -10f;
        /// <summary>
        /// Result of the most recent ground test or shape stamp for this body.
        /// </summary>
        internal bool Touching;
        // Capsule and sphere colliders are printed from their own shape.
        internal CapsuleCollider Capsule;
        internal SphereCollider Ball;
    }

    /// <summary>
    /// Most tiles uploaded in one frame on the CopyTexture path; the stage textures are 96 tiles
    /// tall to match.
    /// </summary>
    private const int UploadsPerFrame = 96;
    /// <summary>
    /// Upper bound on Bodies; RefreshBodies stops adding once it is reached.
    /// </summary>
    private const int MaxBodies = 320;

    // Fixed stamp buffers, swapped between the game thread and the job.
    private static SnowTrailBuffer.Stamp[] _pending = new SnowTrailBuffer.Stamp[8192];
    /// <summary>
    /// Process reads from _working while Queue writes to _pending; Tick swaps them only while no
    /// job is running, so the two threads never share one array.
    /// </summary>
    private static SnowTrailBuffer.Stamp[] _working = new SnowTrailBuffer.Stamp[8192];
    /// <summary>
    /// Number of valid stamps in _pending; Queue stops adding when it reaches the array length of
    /// 8192.
    /// </summary>
    private static int _pendingCount;
    /// <summary>
    /// _failed is set after an exception and stops Update until the next Reset; _scanned and
    /// _winter hold the result of the one DetectWinter scan per level.
    /// </summary>
    private static bool _level, _winter, _failed, _scanned, _copyTexture;
    /// <summary>
    /// Time.time thresholds: a map scan half a second after level ready, a body refresh every 0.4
    /// s, a rig refresh every 1 s and a debug log every 1 s.
    /// </summary>
    private static float _nextScan, _nextBodies, _nextRigs, _nextLog;
    /// <summary>
    /// _stamps, _uploads and _tilesUp are per-second debug counters; the *Id fields are shader
    /// property IDs set in Init.
    /// </summary>
    private static int _stamps, _bodyCursor, _rigCursor, _texId, _timeId, _rectId, _paramsId, _clockId;
    private static int _oldRectId;
    private static double _uploadMs, _uploadMaxMs;
    private static int _uploads, _tilesUp;
    /// <summary>
    /// Null until Create runs; IsActive and the public stamp entry points use it as the "running"
    /// test.
    /// </summary>
    private static SnowTrailBuffer _buffer;
    private static Texture2D _tex, _time, _stage, _stageTime;
    private static byte[] _stageBytes, _stageTimeBytes;
    /// <summary>
    /// CPU copies of the full textures, 8 bytes per texel for RGBAHalf and 4 for RFloat. They are
    /// kept only when CopyTexture is unsupported and are otherwise freed after the first clear
    /// upload.
    /// </summary>
    private static byte[] _mirror, _mirrorTime;
    /// <summary>
    /// Pinned handles so the byte arrays can be passed by address to LoadRawTextureData;
    /// FreeTextures frees each one that is allocated.
    /// </summary>
    private static GCHandle _stagePin, _stageTimePin, _mirrorPin, _mirrorTimePin;
    /// <summary>
    /// The background Process call; Tick starts a new one only after the previous one has been
    /// collected.
    /// </summary>
    private static Task _job;

    private static MelonPreferences_Category _prefs;
    private static MelonPreferences_Entry<bool> _enabled, _debug, _objects, _shots, _blasts;
    private static MelonPreferences_Entry<int> _resolution;
    private static MelonPreferences_Entry<float> _size, _hold, _recover, _printDepth, _blastScale;

    /// <summary>
    /// True from Create until Reset; Status uses the same test to report "starting".
    /// </summary>
    internal static bool IsActive => _buffer != null;
    internal static bool Enabled
    {
        get => _enabled.Value;
        set { _enabled.Value = value; Save(); }
    }
    internal static bool ObjectPrints
    {
        get => _objects.Value;
        set { _objects.Value = value; Save(); }
    }
    internal static bool ShotHoles
    {
        get => _shots.Value;
        set { _shots.Value = value; Save(); }
    }
    internal static bool BlastCraters
    {
        get => _blasts.Value;
        set { _blasts.Value = value; Save(); }
    }
    /// <summary>
    /// Setter clamps to 0.5 to 2; StampBlast clamps again when reading, because the stored value
    /// may come from the preferences file.
    /// </summary>
    internal static float BlastScale
    {
        get => _blastScale.Value;
        set { _blastScale.Value = Mathf.Clamp(value, 0.5f, 2f); Save(); }
    }
    /// <summary>
    /// Setter clamps to 0 to 3600 seconds; Tick clamps again with a fallback of 0 before passing it
    /// to shaders and the job.
    /// </summary>
    internal static float RecoverSeconds
    {
        get => _recover.Value;
        set { _recover.Value = Mathf.Clamp(value, 0f, 3600f); Save(); }
    }
    internal static int Resolution
    {
        get => _resolution.Value;
        set { _resolution.Value = value; Save(); }
    }
    internal static bool DebugLog
    {
        get => _debug.Value;
        set { _debug.Value = value; Save(); }
    }
    /// <summary>
    /// Checks conditions in the order Tick meets them. The size figure counts 20 KB per 32x32 tile,
    /// which is 1024 texels at 20 bytes each, so 512 tiles report 10 MB.
    /// </summary>
    internal static string Status => !_enabled.Value ? "off" : !_level ? "waiting for a level" :
        !_scanned ? "checking the map" : !_winter ? "no snow on this map" : _buffer == null ? "starting" :
        $"active - {_buffer.TileCount} tiles of prints ({_buffer.TileCount * 20 / 1024} MB), {Bodies.Count} objects watched";

    /// <summary>
    /// Errors while writing the preferences file are ignored, so a failed save never breaks a
    /// setter.
    /// </summary>
    private static void Save() { try { _prefs?.SaveToFile(false); } catch { } }

    /// <summary>
    /// Must run before anything else here, because the properties and Tick read the preference
    /// entries and the shader IDs it creates.
    /// </summary>
    internal static void Init()
    {
        _prefs = MelonPreferences.CreateCategory("GalriBex_SnowTrails");
        _enabled = _prefs.CreateEntry("Enabled", true);
        _resolution = _prefs.CreateEntry("Resolution", 1024);
        _size = _prefs.CreateEntry("WindowSize", 25.6f);
        _hold = _prefs.CreateEntry("HoldSeconds", 8f);
        _recover = _prefs.CreateEntry("PrintRecoverSeconds", 0f);
        _printDepth = _prefs.CreateEntry("PrintDepth", 0.08f);
        _objects = _prefs.CreateEntry("ObjectPrints", true);
        _shots = _prefs.CreateEntry("ShotHoles", true);
        _blasts = _prefs.CreateEntry("BlastCraters", true);
        _blastScale = _prefs.CreateEntry("BlastCraterScale", 1f);
        _debug = _prefs.CreateEntry("DebugLog", false);
        _texId = Shader.PropertyToID("_NmlSnowTrail2");
        _timeId = Shader.PropertyToID("_NmlSnowTrail2Time");
        _rectId = Shader.PropertyToID("_NmlSnowTrail2Rect");
        _paramsId = Shader.PropertyToID("_NmlSnowTrail2Params");
        _clockId = Shader.PropertyToID("_NmlSnowTrail2Clock");
        _oldRectId = Shader.PropertyToID("_NmlSnowTrailRect");
        // Both rect vectors start at zero until a positioned buffer writes a real window; the
        // older rect name is only ever set to zero.
        Shader.SetGlobalVector(_rectId, Vector4.zero);
        Shader.SetGlobalVector(_oldRectId, Vector4.zero);
    }

    /// <summary>
    /// Clears _level first so Update does nothing while the level loads.
    /// </summary>
    internal static void OnLevelLoading(LevelInfo _) { _level = false; Reset(); }
    /// <summary>
    /// The map scan is delayed half a second so the new scene's objects exist before DetectWinter
    /// searches them.
    /// </summary>
    internal static void OnLevelReady() { Reset(); _level = true; _nextScan = Time.time + 0.5f; }
    internal static void Shutdown() { _level = false; Reset(); }

    /// <summary>
    /// Returns everything to the pre-level state: shader rects zeroed, textures and pins freed,
    /// tracking lists emptied, cursors and timers reset. It also clears _failed.
    /// </summary>
    private static void Reset()
    {
        Shader.SetGlobalVector(_rectId, Vector4.zero);
        Shader.SetGlobalVector(_oldRectId, Vector4.zero);
        // A job that is still running keeps reading the old stamp arrays,
        // so the next level gets fresh ones.
        if (_job != null && !_job.IsCompleted)
        {
            // Only swapped when a job is still running; a finished or absent job no longer holds
            // either array.
            _pending = new SnowTrailBuffer.Stamp[8192];
            _working = new SnowTrailBuffer.Stamp[8192];
        }
        // The running task is dropped without waiting; it finishes against the old buffer, which
        // is no longer referenced here.
        _job = null;
        // FreeTextures runs before _buffer is cleared; on the next Tick, Create builds fresh
        // textures for the current settings.
        FreeTextures(); _buffer = null; _pendingCount = 0;
        _failed = _scanned = _winter = false;
        Rigs.Clear(); Ground.Clear(); SeenRigs.Clear();
        Bodies.Clear(); BodyIds.Clear();
        SnowVehicleTracks.Reset();
        // Nulls every slot so the overlap buffer keeps no colliders from the previous level.
        for (int i = 0; i < Overlaps.Length; i++) Overlaps[i] = null;
        // Zero times make the first Tick after Reset refresh rigs and bodies at once.
        _rigCursor = _bodyCursor = 0; _nextBodies = _nextRigs = 0f;
    }

    /// <summary>
    /// Unbinds the global textures before destroying them, then frees whichever pins exist. It is
    /// safe to call when Create never ran or ran only the non-CopyTexture path.
    /// </summary>
    private static void FreeTextures()
    {
        Shader.SetGlobalTexture(_texId, null); Shader.SetGlobalTexture(_timeId, null);
        // Unity's bool conversion skips textures that are null or already destroyed.
        foreach (var t in new Texture2D[] { _tex, _time, _stage, _stageTime })
            if (t) UnityEngine.Object.Destroy(t);
        _stageTime = null; _stage = null; _time = null; _tex = null;
        if (_stagePin.IsAllocated) _stagePin.Free();
        if (_stageTimePin.IsAllocated) _stageTimePin.Free();
        if (_mirrorPin.IsAllocated) _mirrorPin.Free();
        if (_mirrorTimePin.IsAllocated) _mirrorTimePin.Free();
        _mirrorTime = null; _mirror = null; _stageTimeBytes = null; _stageBytes = null;
    }

    /// <summary>
    /// Runs every frame. An exception from Tick, including one rethrown from the finished job,
    /// disables prints until the next level load or Reset.
    /// </summary>
    internal static void Update()
    {
        if (!_level || _failed)
            return;
        try { Tick(); }
        catch (Exception exception)
        {
            // Reset clears _failed, so the flag is set after it to keep Tick from running again
            // this level.
            Reset(); _failed = true;
            MelonLogger.Warning($"[SnowTrails] Disabled for this level: {exception}");
        }
    }

    /// <summary>
    /// Control order each frame: enable checks, a one-time map scan, buffer rebuild when settings
    /// change, collection of a finished job and its uploads, shader constants, contact sampling,
    /// and finally a new job over the stamps queued so far.
    /// </summary>
    private static void Tick()
    {
        // Turning the feature off, or being blocked, tears down any buffer or scan result so
        // re-enabling starts from a fresh scan.
        if (!_enabled.Value || !GalriBexRuntime.ModEnabled || AccessControlModule.LocalBlocked)
        {
            // The check avoids calling Reset on every frame while the feature is off.
            if (_buffer != null || _scanned) Reset();
            return;
        }

        float now = Time.time;
        // DetectWinter searches every object in the scene, so it runs once per level; a map
        // without snow then returns here each frame at low cost.
        if (!_scanned)
        {
            if (now < _nextScan)
                return;
            _winter = DetectWinter();
            _scanned = true;
        }
        if (!_winter)
            return;

        // Nothing is sampled without a local head, because all distance limits and the job's
        // window centre are measured from it.
        var local = Player.RigManager;
        if (!local || !local.physicsRig || !local.physicsRig.m_head)
            return;
        var head = local.physicsRig.m_head.position;
        // Snaps the preference to 512, 1024 or 2048: 300 gives 512, 1500 gives 1024 and 4096 gives
        // 2048.
        int resolution = _resolution.Value <= 512 ? 512 : _resolution.Value >= 2048 ? 2048 : 1024;
        // A non-finite window size falls back to 25.6; finite values are clamped to 10 to 100.
        float size = Valid(_size.Value, 25.6f, 10f, 100f);
        // A change of resolution or window size rebuilds the buffer and textures. Reset clears the
        // scan flags, so they are restored to avoid a second scan of a map already known to have
        // snow.
        if (_buffer != null && (_buffer.Resolution != resolution || Math.Abs(_buffer.Size - size) > 0.001f))
        {
            Reset(); _winter = _scanned = true;
        }
        if (_buffer == null)
            Create(resolution, size);
        if (_job != null && _job.IsCompleted)
        {
            // GetResult rethrows any exception from Process into Update's handler. Uploads are
            // read only after completion, so the job is no longer touching the tile data.
            _job.GetAwaiter().GetResult(); _job = null; UploadTiles();
        }

        float recover = Valid(_recover.Value, 0f, 0f, 3600f);
        // The rect is written only once the buffer reports a position. It holds the window origin
        // in world units and 1/Size, for example 1/25.6 ≈ 0.039 per metre.
        if (_buffer.Positioned)
            Shader.SetGlobalVector(_rectId,
                new Vector4(_buffer.WindowX * _buffer.TileSize, _buffer.WindowZ * _buffer.TileSize,
                    1f / _buffer.Size, 1f));
        // Params carries fixed values 1 and 0.15, the buffer's texel value and the print depth
        // clamped to 0 to 0.5, with 0.08 when the setting is not finite.
        Shader.SetGlobalVector(_paramsId, new Vector4(1f, 0.15f, _buffer.Texel,
            Valid(_printDepth.Value, 0.08f, 0f, 0.5f)));
        // Shaders get the same Time.time and recover value that the job receives.
        Shader.SetGlobalVector(_clockId, new Vector4(now, recover, 0f, 0f));

        if (now >= _nextRigs)
        {
            RefreshRigs(local, head);
            _nextRigs = now + 1f;
        }
        // Contacts are sampled every frame, but each call covers at most six rigs.
        SampleContacts(head, now);

        // Object prints, including the vehicle tracks call, depend on the ObjectPrints preference;
        // rig contacts and the corpse call do not.
        if (_objects.Value)
        {
            if (now >= _nextBodies)
            {
                RefreshBodies(head); _nextBodies = now + 0.4f;
            }
            SampleBodies(head, now);
            SnowVehicleTracks.Sample(head, now);
        }
        CorpseModule.StampSnow(now);

        // While a job is running, stamps keep building up in _pending until it finishes, up to
        // 8192; Queue drops anything beyond that.
        if (_job == null)
        {
            // After the swap, _working holds this frame's stamps for the job and the emptied
            // former working array becomes the new pending array.
            var swap = _working; _working = _pending; _pending = swap;
            int count = _pendingCount; _pendingCount = 0;
            var work = _buffer; var stamps = _working;
            // Head position, time, hold and recover are copied into locals so the task captures
            // fixed values and not the changing static state.
            float cx = head.x, cz = head.z;
            float hold = Valid(_hold.Value, 8f, 0f, 120f);
            // Process runs on a thread-pool thread; the stamps array and count are passed so the
            // task never reads _pending or _pendingCount.
            _job = Task.Run(() => work.Process(cx, cz, now, hold, recover, stamps, count));
        }
        // The counters add up between logs, so each line reports roughly one second of stamps,
        // uploads and upload time.
        if (_debug.Value && now >= _nextLog)
        {
            MelonLogger.Msg($"[SnowTrails] stamps={_stamps} uploads={_uploads} tiles={_tilesUp} uploadMs={_uploadMs:F2} maxMs={_uploadMaxMs:F2} " +
                $"worldTiles={_buffer.TileCount} bodies={Bodies.Count} copyTexture={_copyTexture}");
            _stamps = _uploads = _tilesUp = 0; _uploadMs = _uploadMaxMs = 0; _nextLog = now + 1f;
        }
    }

    /// <summary>
    /// Builds the CPU buffer, then two linear-space textures that start cleared, then, when
    /// CopyTexture is available, the stage strip used by UploadTiles. Textures are bound globally
    /// last.
    /// </summary>
    private static void Create(int resolution, float size)
    {
        // The third argument is passed through unchanged to SnowTrailBuffer.
        _buffer = new SnowTrailBuffer(resolution, size, 3000);
        // Chooses the upload path for this buffer's lifetime; UploadTiles branches on this flag.
        _copyTexture = SystemInfo.copyTextureSupport != UnityEngine.Rendering.CopyTextureSupport.None;
        // The last constructor argument marks the texture as linear, so the half values reach
        // shaders without sRGB conversion.
        _tex = new Texture2D(resolution, resolution, TextureFormat.RGBAHalf, false, true)
            { name = "GalriBex Snow Trails" };
        _tex.filterMode = FilterMode.Bilinear; _tex.wrapMode = TextureWrapMode.Repeat;
        // R16G16B16A16F holds X depth, Y rim, Z height and W soot; the
        // print times live in a separate single-channel texture.
        _time = new Texture2D(resolution, resolution, TextureFormat.RFloat, false, true)
            { name = "GalriBex Snow Trail Times" };
        _time.filterMode = FilterMode.Bilinear; _time.wrapMode = TextureWrapMode.Repeat;

        // 8 bytes per texel for four half channels; at 1024 this is 8 MB, plus 4 MB for the time
        // mirror.
        _mirror = new byte[resolution * resolution * 8];
        _mirrorTime = new byte[resolution * resolution * 4];
        // Pinned so the address from AddrOfPinnedObject stays valid for the raw uploads.
        _mirrorPin = GCHandle.Alloc(_mirror, GCHandleType.Pinned);
        _mirrorTimePin = GCHandle.Alloc(_mirrorTime, GCHandleType.Pinned);
        // Uploading the zero-filled arrays clears both textures before any tile arrives.
        _tex.LoadRawTextureData(_mirrorPin.AddrOfPinnedObject(), _mirror.Length);
        _tex.Apply(false, false);
        _time.LoadRawTextureData(_mirrorTimePin.AddrOfPinnedObject(), _mirrorTime.Length);
        _time.Apply(false, false);

        if (_copyTexture)
        {
            // CopyTexture path: the mirror was only needed for the initial
            // clear upload. Drop it and its CPU memory.
            _mirrorPin.Free(); _mirrorTimePin.Free();
            // The pins are freed before the arrays are released, so FreeTextures finds them
            // unallocated later.
            _mirrorTime = null; _mirror = null;
            // Tile edge in texels; the buffer's tiles are 32x32.
            const int S = 32;
            // A column of 96 tile slots: upload i sits in rows i*32 to i*32+31, so one raw upload
            // fills every slot for the frame.
            _stage = new Texture2D(S, S * UploadsPerFrame, TextureFormat.RGBAHalf, false, true)
                { name = "GalriBex Snow Stage" };
            _stageTime = new Texture2D(S, S * UploadsPerFrame, TextureFormat.RFloat, false, true)
                { name = "GalriBex Snow Stage T" };
            // 32*32*96 texels at 8 bytes is 786,432 bytes; the time strip is half of that.
            _stageBytes = new byte[S * S * UploadsPerFrame * 8];
            _stageTimeBytes = new byte[S * S * UploadsPerFrame * 4];
            // Stage arrays stay pinned for the life of the buffer, because each upload passes
            // their address.
            _stagePin = GCHandle.Alloc(_stageBytes, GCHandleType.Pinned);
            _stageTimePin = GCHandle.Alloc(_stageTimeBytes, GCHandleType.Pinned);
        }
        // Bound after the initial clear, so shaders never sample uninitialised memory.
        Shader.SetGlobalTexture(_texId, _tex);
        Shader.SetGlobalTexture(_timeId, _time);
    }

    // To stage a tile: Unity raw-texture uploads cannot address one
    // arbitrary page of an atlas, but CopyTexture can from a strip of
    // 32x32 stage images.
    private static void UploadTiles()
    {
        // Called only after the job has completed, so the Uploads list and the tiles it names are
        // stable while they are read here.
        var uploads = _buffer.Uploads;
        if (uploads.Count == 0)
            return;
        // Stopwatch ticks are converted to milliseconds below for the debug counters.
        long start = System.Diagnostics.Stopwatch.GetTimestamp();
        const int S = 32;
        // The CopyTexture path takes at most 96 tiles, the stage capacity. The mirror path takes
        // all of them, because it uploads the whole texture anyway.
        int count = Math.Min(uploads.Count, _copyTexture ? UploadsPerFrame : uploads.Count);
        // Uploads beyond this frame's budget are queued again for later frames.
        for (int i = count; i < uploads.Count; i++)
            _buffer.Requeue(uploads[i]);
        // Texel data goes first into the stage strip with one raw upload per texture; CopyTexture
        // then moves each 32x32 band to its slot in the atlas.
        if (_copyTexture)
        {
            // Stage packing uses x0 0, y0 i*32 and a row width of 32, so upload i fills its own
            // band.
            for (int i = 0; i < count; i++)
                Pack(uploads[i].Tile, _stageBytes, _stageTimeBytes, 0, i * S, S);
            // Apply without mipmaps and without making the texture unreadable keeps the stage
            // reusable on the next frame.
            _stage.LoadRawTextureData(_stagePin.AddrOfPinnedObject(), _stageBytes.Length);
            _stage.Apply(false, false);
            _stageTime.LoadRawTextureData(_stageTimePin.AddrOfPinnedObject(), _stageTimeBytes.Length);
            _stageTime.Apply(false, false);
            // Slots are measured in tiles, so slot (3, 5) starts at texel (96, 160) of the atlas.
            for (int i = 0; i < count; i++)
            {
                var u = uploads[i];
                // Arguments are source element, mip, x, y, width and height, then destination
                // element, mip, x and y; the time texture follows the same layout.
                Graphics.CopyTexture(_stage, 0, 0, 0, i * S, S, S, _tex, 0, 0, u.SlotX * S, u.SlotZ * S);
                Graphics.CopyTexture(_stageTime, 0, 0, 0, i * S, S, S, _time, 0, 0, u.SlotX * S, u.SlotZ * S);
            }
        }
        else
        {
            // Without CopyTexture the tiles are packed into the full CPU
            // mirror, which is then uploaded whole.
            for (int i = 0; i < count; i++)
                Pack(uploads[i].Tile, _mirror, _mirrorTime, uploads[i].SlotX * S,
                    uploads[i].SlotZ * S, _buffer.Resolution);
            // The whole mirror is uploaded even if only one tile changed, which is why this path
            // has no per-frame budget.
            _tex.LoadRawTextureData(_mirrorPin.AddrOfPinnedObject(), _mirror.Length);
            _tex.Apply(false, false);
            _time.LoadRawTextureData(_mirrorTimePin.AddrOfPinnedObject(), _mirrorTime.Length);
            _time.Apply(false, false);
        }
        // Converts the tick difference to milliseconds; for example 20,000 ticks at a frequency of
        // 10,000,000 gives 2 ms.
        double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        _uploadMs += ms; _uploadMaxMs = Math.Max(_uploadMaxMs, ms); _uploads++; _tilesUp += count;
    }

    /// <summary>
    /// Writes one 32x32 tile into a row-major byte image of the given width, starting at texel (x0,
    /// y0). For example, texel (3, 2) of a tile packed at x0 32, y0 0 into a 1024-wide mirror lands
    /// at byte (2*1024 + 32 + 3) * 8 = 16,664.
    /// </summary>
    private static void Pack(SnowTrailBuffer.Tile tile, byte[] rgba, byte[] times,
        int x0, int y0, int width)
    {
        const int S = 32;
        for (int y = 0; y < S; y++)
        {
            // Index of the first destination texel in this tile row; the mirror row width is the
            // full resolution and the stage row width is 32.
            int row = (y0 + y) * width + x0;
            for (int x = 0; x < S; x++)
            {
                // src indexes the tile's own 32-wide arrays; dst and timeOffset are byte offsets
                // at 8 and 4 bytes per texel.
                int src = y * S + x, dst = (row + x) * 8, timeOffset = (row + x) * 4;
                // A null tile zeroes its slot, clearing any prints previously uploaded there.
                if (tile == null) { Array.Clear(rgba, dst, 8); Array.Clear(times, timeOffset, 4); }
                else
                {
                    WriteHalf(rgba, dst, tile.Depth[src]); WriteHalf(rgba, dst + 2, tile.Rim[src]);
                    WriteHalf(rgba, dst + 4, tile.Height[src]); WriteHalf(rgba, dst + 6, tile.Soot[src]);
                    // The float's raw bits are written low byte first, matching the layout
                    // expected by the RFloat raw upload.
                    uint bits = BitConverter.SingleToUInt32Bits(tile.T[src]);
                    times[timeOffset] = (byte)bits; times[timeOffset + 1] = (byte)(bits >> 8);
                    times[timeOffset + 2] = (byte)(bits >> 16); times[timeOffset + 3] = (byte)(bits >> 24);
                }
            }
        }
    }

    /// <summary>
    /// Converts to IEEE half and stores the two bytes low byte first, the order used for every
    /// channel that Pack writes into the RGBAHalf data.
    /// </summary>
    private static void WriteHalf(byte[] b, int o, float v)
    {
        ushort h = BitConverter.HalfToUInt16Bits((Half)v);
        b[o] = (byte)h; b[o + 1] = (byte)(h >> 8);
    }

    /// <summary>
    /// Non-finite values, such as NaN from a hand-edited preference, give the fallback; finite
    /// values are clamped to the range, so Valid(300, 8, 0, 120) returns 120.
    /// </summary>
    private static float Valid(float value, float fallback, float min, float max)
    {
        return float.IsFinite(value) ? Mathf.Clamp(value, min, max) : fallback;
    }

    // Prefer the scene's explicit snow objects; a snowy terrain-blend
    // material is the secondary indicator.
    private static bool DetectWinter()
    {
        // GameObject.Find sees only active objects; the transform scan below repeats the name
        // check including inactive ones.
        if (GameObject.Find("NML_Snowfall") || GameObject.Find("NML_SnowLayer")) return true;
        // The scan includes inactive renderers; the scene check skips objects that are not in a
        // loaded scene.
        foreach (var renderer in UnityEngine.Object.FindObjectsOfType<Renderer>(true))
        {
            if (!renderer || !renderer.gameObject.scene.IsValid())
                continue;
            foreach (var m in renderer.sharedMaterials)
                if (WinterMaterial(m)) return true;
        }
        // Terrains are checked through their material template, since they may have no Renderer
        // with that shader.
        foreach (var terrain in UnityEngine.Object.FindObjectsOfType<Terrain>(true))
            if (terrain && terrain.gameObject.scene.IsValid() && WinterMaterial(terrain.materialTemplate)) return true;
        foreach (var transform in UnityEngine.Object.FindObjectsOfType<Transform>(true))
        {
            if (!transform) continue;
            string name = transform.name;
            if ((name == "NML_Snowfall" || name == "NML_SnowLayer") &&
                transform.gameObject.scene.IsValid()) return true;
        }
        // Without any marker the level counts as snowless, and Tick stops early until the next
        // level.
        return false;
    }

    /// <summary>
    /// Counts a material as snowy only when it uses the terrain-blend shader and its _Snow value is
    /// above 0.3, so 0.3 itself does not qualify.
    /// </summary>
    private static bool WinterMaterial(Material m)
    {
        return m && m.shader && m.shader.name == "GalriBex/Terrain Blend" &&
            m.HasProperty("_Snow") && m.GetFloat("_Snow") > 0.3f;
    }

    // Keep a rig only while it still owns the same physics rig, and keep
    // remote rigs only while their head is within 30 m of the local head.
    private static void RefreshRigs(RigManager local, Vector3 head)
    {
        // The local rig's ID is recorded first so the pruning loop at the end keeps it.
        SeenRigs.Clear(); SeenRigs.Add(local.GetInstanceID());
        // Drops entries whose rig is destroyed, whose physics rig was replaced or whose left foot
        // bone changed, so AddRig can rebuild them with current bones.
        for (int i = Rigs.Count - 1; i >= 0; i--)
            if (!Rigs[i].Rig || !Rigs[i].Rig.physicsRig || Rigs[i].Physics != Rigs[i].Rig.physicsRig ||
                    Rigs[i].Contacts[0].Bone != Rigs[i].Physics.m_footLf)
                Rigs.RemoveAt(i);
        // AddRig skips rigs already listed, so surviving entries keep their contact state between
        // refreshes.
        AddRig(local);

        // Remote players are tracked only while their head is within 30 m of the local head,
        // because 900 is 30 squared.
        var peers = FusionSyncModule.Peers;
        for (int i = 0; i < peers.Count; i++)
        {
            // Peers without a resolvable rig or head are skipped and left out of SeenRigs, so any
            // old entry for them is removed below.
            if (!FusionSyncCompat.TryGetRemoteRig(peers[i].SmallId, out var rig) || !rig ||
                    !rig.physicsRig || !rig.physicsRig.m_head)
                continue;
            if ((rig.physicsRig.m_head.position - head).sqrMagnitude >= 900f)
                continue;
            SeenRigs.Add(rig.GetInstanceID()); AddRig(rig);
        }
        // Removes every rig not seen this pass, such as a peer who moved out of range or left.
        for (int i = Rigs.Count - 1; i >= 0; i--)
            if (!SeenRigs.Contains(Rigs[i].Rig.GetInstanceID())) Rigs.RemoveAt(i);
    }

    /// <summary>
    /// Matches by reference, so a rig is listed at most once. Feet start with a Rest of 0.12 m,
    /// knees 0.06 m and hands 0.045 m.
    /// </summary>
    private static void AddRig(RigManager rig)
    {
        for (int i = 0; i < Rigs.Count; i++) if (Rigs[i].Rig == rig) return;
        var physics = rig.physicsRig;
        var item = new RigContacts { Rig = rig, Physics = physics };
        item.Contacts[0] = new Contact { Bone = physics.m_footLf, Foot = true };
        item.Contacts[1] = new Contact { Bone = physics.m_footRt, Foot = true };
        item.Contacts[2] = new Contact { Bone = physics.m_kneeLf, Rest = 0.06f };
        item.Contacts[3] = new Contact { Bone = physics.m_kneeRt, Rest = 0.06f };
        item.Contacts[4] = new Contact { Bone = physics.m_handLf, Rest = 0.045f };
        item.Contacts[5] = new Contact { Bone = physics.m_handRt, Rest = 0.045f };
        Rigs.Add(item);
    }

    /// <summary>
    /// Round-robin over Rigs, at most six per frame, so with eight rigs each one is sampled every
    /// one or two frames and dt grows to match.
    /// </summary>
    private static void SampleContacts(Vector3 head, float now)
    {
        int count = Rigs.Count <= 6 ? Rigs.Count : 6;
        for (int r = 0; r < count; r++)
        {
            // The cursor wraps here instead of after the increment, because RefreshRigs can shrink
            // the list between frames.
            if (_rigCursor >= Rigs.Count) _rigCursor = 0;
            var item = Rigs[_rigCursor++];
            if (!item.Physics || !item.Rig || !item.Rig.gameObject.activeInHierarchy)
                continue;
            // Whole-body speed picks the print shape: above 2 m/s foot prints are longer, at 0.17
            // against 0.14, and have a weaker rim, 0.5 against 0.7.
            float linkSpeed = item.Physics.wholeBodyVelocity.magnitude;
            for (int c = 0; c < item.Contacts.Length; c++)
            {
                var contact = item.Contacts[c];
                if (!contact.Bone)
                    continue;
                Vector3 p = contact.Bone.position;
                // LastSample starts at 0, so a new contact gets a large dt and is not treated as
                // sampled on its first pass.
                float dt = now - contact.LastSample;
                if (dt <= 0f)
                    continue;
                // Only horizontal speed counts, so a foot lowered straight down can still print.
                float vx = (p.x - contact.Last.x) / dt, vz = (p.z - contact.Last.z) / dt;
                // A contact counts only if it was sampled within the last 0.25 s and is moving
                // slowly sideways: under about 0.89 m/s for feet (0.8 squared) or 0.6 m/s for
                // knees and hands.
                bool sampled = contact.Sampled && dt < 0.25f && vx * vx + vz * vz < (contact.Foot ? 0.8f : 0.36f);
                // A gap of 0.25 s or more clears Planted, so the next grounded sample counts as a
                // new landing.
                if (dt >= 0.25f) contact.Planted = false;
                // Position and time are updated before the distance check, so a far contact still
                // has fresh history when it comes back into range.
                contact.Last = p; contact.Sampled = true; contact.LastSample = now;
                // Contacts more than 30 m from the local head are not ray-tested.
                if ((p - head).sqrMagnitude > 900f)
                { contact.Planted = false; continue; }
                // Casts up to 0.4 m below the bone, ignoring hits on the rig's own colliders;
                // clearance is the bone height above the hit.
                bool hit = GroundBelow(p, 0.4f, item.Physics, out var ground, out float clearance);
                // Only feet adapt Rest. It drops at once to a lower clearance, never below 0.02 m,
                // and creeps back up by 0.01 m per second, up to 0.2 m.
                if (hit && sampled && contact.Foot)
                {
                    if (clearance < contact.Rest)
                        contact.Rest = Math.Max(0.02f, clearance);
                    else
                        contact.Rest = Math.Min(0.2f, contact.Rest + dt * 0.01f);
                }
                // Example: a foot with Rest 0.12 and clearance 0.14 is grounded, because 0.14 <
                // 0.155; at 0.16 it is not.
                bool grounded = hit && sampled &&
                    clearance < contact.Rest + (contact.Foot ? 0.035f : 0.03f);
                // A print is queued only on the frame a contact changes from not planted to
                // planted, so a foot standing still leaves one print.
                if (grounded && !contact.Planted)
                {
                    // The bone's forward gives the print direction; feet press 0.055 m wide, knees
                    // and hands 0.065 m square.
                    Queue(ground, contact.Bone.forward, contact.Foot ? 0.055f : 0.065f,
                        contact.Foot ? (linkSpeed > 2f ? 0.17f : 0.14f) : 0.065f,
                        0.95f, linkSpeed > 2f ? 0.5f : 0.7f, false, now, 0f);
                }
                // Tracks the grounded state for the next landing test.
                contact.Planted = grounded;
            }
        }
    }

    /// <summary>
    /// Adds new non-trigger colliders with a rigidbody found within 10 m of a point 1 m below the
    /// head, until 320 are watched. It never removes bodies; SampleBodies does that.
    /// </summary>
    private static void RefreshBodies(Vector3 head)
    {
        // The mask -5 has every bit set except bit 2, so Unity's Ignore Raycast layer is left out.
        int n = Physics.OverlapSphereNonAlloc(head - Vector3.up, 10f, Overlaps,
            -5, QueryTriggerInteraction.Ignore);
        // Once MaxBodies is reached the loop stops early, and the cleanup loop below may leave
        // some of the first n slots unread and still set.
        for (int i = 0; i < n && Bodies.Count < MaxBodies; i++)
        {
            // Each slot is cleared as it is read.
            var other = Overlaps[i]; Overlaps[i] = null;
            if (!other || other.isTrigger)
                continue;
            var body = other.attachedRigidbody;
            // Colliders already watched, or rejected by the vehicle tracks module, are skipped.
            if (!body || BodyIds.Contains(other.GetInstanceID()) ||
                    SnowVehicleTracks.RejectObject(other, body))
                continue;
            int id = other.GetInstanceID();
            if (!BodyIds.Add(id)) continue;
            // The parent PhysicsRig, if any, changes the depth and path used when stamping.
            var item = new Body { Collider = other, Rigidbody = body, Rig = body.GetComponentInParent<PhysicsRig>(),
                Id = id, LastPos = new Vector3(1e6f, 0f, 0f) };
            // Rig parts keep the bounds path; other capsule or sphere colliders use their exact
            // shape.
            if (!item.Rig)
            {
                item.Capsule = other.TryCast<CapsuleCollider>();
                if (!item.Capsule)
                    item.Ball = other.TryCast<SphereCollider>();
            }
            Bodies.Add(item);
        }
        // Clears stale entries left past n by an earlier, larger query, stopping at the first
        // null.
        for (int i = n; i < Overlaps.Length && Overlaps[i] != null; i++)
            Overlaps[i] = null;
    }

    /// <summary>
    /// Checks up to 64 watched bodies per frame in round-robin order. It removes dead ones and ones
    /// farther than 22 m, then stamps those that moved at least 3 cm or have not stamped for 1.5 s.
    /// </summary>
    private static void SampleBodies(Vector3 head, float now)
    {
        // The limit is fixed at the start; removals inside the loop can make the list shorter than
        // n, which the checks below handle.
        int n = Math.Min(Bodies.Count, 64);
        for (int i = 0; i < n; i++)
        {
            if (Bodies.Count == 0) return;
            // The cursor wraps before use, since removals can leave it at the end of the list.
            if (_bodyCursor >= Bodies.Count) _bodyCursor = 0;
            var item = Bodies[_bodyCursor];
            var collider = item.Collider; var body = item.Rigidbody;
            // Removal does not advance the cursor, so the next body moves into this slot.
            if (!collider || !body || !collider.enabled || !collider.gameObject.activeInHierarchy)
            { BodyIds.Remove(item.Id); Bodies.RemoveAt(_bodyCursor); continue; }
            // The cursor moves past a live body before any of the later skips, so skipped bodies
            // do not stall the rotation.
            _bodyCursor++;
            var bounds = collider.bounds;
            // 484 is 22 squared; a body beyond that is dropped and can be added again by a later
            // refresh.
            if ((bounds.center - head).sqrMagnitude > 484f)
            { BodyIds.Remove(item.Id); Bodies.Remove(item); continue; }
            // Kinematic bodies print only as part of a rig, and a running
            // rig on ball locomotion does not print here.
            var rig = item.Rig;
            if (body.isKinematic && !rig) continue;
            if (rig && !rig.shutdown && rig.ballLocoEnabled) continue;
            // Capsules and spheres are only rate-limited here; their stamp functions do their own
            // ground tests and report contact through Touching.
            if (item.Capsule || item.Ball)
            {
                // 0.0009 is 0.03 squared: a body that moved less than 3 cm and stamped within the
                // last 1.5 s is skipped.
                if ((bounds.center - item.LastPos).sqrMagnitude < 0.0009f && now - item.LastStamp < 1.5f)
                    continue;
                item.LastPos = bounds.center; item.LastStamp = now;
                item.Touching = item.Capsule ? StampCapsule(item.Capsule, body, now)
                    : StampBall(item.Ball, body, now);
                continue;
            }
            // Tests ground just under the centre of the bounds' lowest face, within 4 cm.
            var bottom = bounds.center; bottom.y = bounds.min.y;
            // Touching is refreshed before the movement check, so it follows contact even when no
            // new stamp is queued.
            item.Touching = TryGround(bottom, 0.04f, rig, body, out var ground);
            if (!item.Touching) continue;
            // Same 3 cm / 1.5 s limit as above, applied only after contact is confirmed.
            if ((bounds.center - item.LastPos).sqrMagnitude < 0.0009f && now - item.LastStamp < 1.5f)
                continue;
            item.LastPos = bounds.center; item.LastStamp = now;
            StampCollider(collider, body, rig, ground, now);
        }
    }

    /// <summary>
    /// Queues one rectangular print under a general collider. Box and mesh colliders measure their
    /// footprint along the body's flattened forward, and other types use the world bounds aligned
    /// to +Z; depth depends on rig membership, mass and speed.
    /// </summary>
    private static void StampCollider(Collider collider, Rigidbody body, PhysicsRig rig, Vector3 point,
            float now)
    {
        var bounds = collider.bounds;
        // A body whose forward is nearly vertical (horizontal length under 0.1) uses its up
        // vector, so an object lying on its side still gets a direction.
        var forward = body.transform.forward; forward.y = 0f;
        if (forward.sqrMagnitude < .01f) forward = body.transform.up;
        forward.y = 0f; forward.Normalize();
        float halfWidth, halfLength;
        // TryCast returns null when the collider is not of that type, so at most one of the two is
        // set.
        var box = collider.TryCast<BoxCollider>();
        var mesh = collider.TryCast<MeshCollider>();
        // Box and mesh colliders use their oriented local footprint.
        if (box || (mesh && mesh.sharedMesh))
        {
            // Starts at zero and grows to the largest projection of any corner of the local box.
            halfWidth = 0f; halfLength = 0f;
            // A mesh collider uses its mesh's local bounds, so the footprint is that box
            // transformed, not the mesh outline.
            var local = box ? new Bounds(box.center, box.size) : mesh.sharedMesh.bounds;
            var c = collider.transform.TransformPoint(local.center);
            point.x = c.x; point.z = c.z;
            // The three low bits of i choose the sign of each axis, giving all eight corners of
            // the local box.
            for (int i = 0; i < 8; i++)
            {
                var corner = collider.transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))) - c;
                // Width is the projection on the right vector (forward.z, -forward.x). Example: an
                // unrotated 1 by 2 m box with forward +Z has corner (0.5, 1) relative to its
                // centre, giving a half width of 0.5 and a half length of 1.
                halfWidth = Math.Max(halfWidth, Math.Abs(corner.x * forward.z - corner.z * forward.x));
                halfLength = Math.Max(halfLength, Math.Abs(corner.x * forward.x + corner.z * forward.z));
            }
        }
        else
        {
            // Other collider types use the world-aligned bounds, so the direction is fixed to +Z
            // to match extents x and z.
            forward = Vector3.forward;
            halfWidth = bounds.extents.x;
            halfLength = bounds.extents.z;
        }
        // Rig parts and heavy bodies press deepest; moving bodies press less.
        float depth = (rig ? 0.85f : body.mass >= 5f ? 0.85f : body.mass < 0.5f ? 0.45f : 0.6f);
        if (body.velocity.sqrMagnitude > 1f) depth *= 0.7f;
        // Half sizes are kept at 2.5 cm or more, so thin objects still leave a visible mark;
        // rectangle is true only for these bounds-shaped prints and corpses.
        Queue(point, forward, Math.Max(.025f, halfWidth), Math.Max(.025f, halfLength), depth,
            0.65f, true, now, now + 0.25f);
    }

    /// <summary>
    /// Same mass bands and speed factor as StampCollider, without the rig case; used for capsule
    /// and sphere prints.
    /// </summary>
    private static float PressDepth(Rigidbody body)
    {
        float depth = body.mass >= 5f ? 0.85f : body.mass < 0.5f ? 0.45f : 0.6f;
        return body.velocity.sqrMagnitude > 1f ? depth * 0.7f : depth;
    }

    /// <summary>
    /// Prints a capsule as a chain of ground contacts along its axis. It returns false without
    /// queueing anything when the shape is degenerate or neither the lower end nor the centre is
    /// within 0.25 m of ground.
    /// </summary>
    private static bool StampCapsule(CapsuleCollider capsule, Rigidbody body, float now)
    {
        var t = capsule.transform;
        int axis = capsule.direction;
        // Unity's direction values 0, 1 and 2 mean the X, Y and Z axes.
        var local = axis == 2 ? Vector3.forward : axis == 0 ? Vector3.right : Vector3.up;
        var scale = t.lossyScale;
        float sx = Math.Abs(scale.x), sy = Math.Abs(scale.y), sz = Math.Abs(scale.z);
        float rawRadius = capsule.radius;
        // The radius scales by the larger of the two perpendicular scale factors and the height by
        // the scale along the axis.
        float uniform = axis == 1 ? Math.Max(sx, sz) : axis == 0 ? Math.Max(sy, sz) : Math.Max(sx, sy);
        float radius = rawRadius * uniform;
        float rawHeight = capsule.height;
        float along = axis == 1 ? sy : axis == 0 ? sx : sz;
        float height = rawHeight * along;
        // Half the distance between the two end-sphere centres; a capsule shorter than its
        // diameter gets 0, so a and b both equal the centre.
        float split = Math.Max(0f, height * 0.5f - radius);
        var center = t.TransformPoint(capsule.center);
        var direction = t.TransformDirection(local);
        // Radii under 5 mm, non-finite centres and zero-length axes are refused before any
        // raycast.
        if (radius < 0.005f || !Finite(center) || direction.sqrMagnitude < 1e-6f) return false;
        direction.Normalize();
        var a = center - direction * split;
        var b = center + direction * split;
        // The lower end of the axis is used for the first reach test.
        var start = a.y < b.y ? a : b;
        // These two broad probes only gate the work; the actual print points come from the finer 4
        // cm tests in the loop.
        if (!TryGround(new Vector3(start.x, start.y - radius, start.z), 0.25f, null, body, out _) &&
            !TryGround(new Vector3(center.x, center.y - radius, center.z), 0.25f, null, body, out _))
            return false;
        // Sample along the capsule axis, join consecutive grounded samples
        // into segments and leave a disc for a lone grounded sample.
        float spacing = Math.Max(0.05f, radius * 1.6f);
        // Example: radius 0.1 and height 1.2 at unit scale give split 0.5 and spacing 0.16, so
        // steps = ceil(1.0 / 0.16) + 1 = 8. A very short axis uses a single sample at the centre.
        int steps = split < 0.01f ? 1 : Math.Clamp((int)MathF.Ceiling(2f * split / spacing) + 1, 2, 24);
        // Print half-width is 5% more than the radius, with a floor of 2.5 cm.
        float r = Math.Max(.025f, radius * 1.05f), depth = PressDepth(body);
        bool any = false, prev = false;
        int run = 0;
        Vector3 prevPoint = default;
        // The loop runs one step past the samples with ok false, so a lone grounded sample at the
        // end still gets its disc.
        for (int s = 0; s <= steps; s++)
        {
            bool ok = false; Vector3 point = default;
            // Samples are placed at the bottom of the capsule's cross-section, one radius below
            // the axis.
            if (s < steps)
            {
                // With two or more steps, Lerp spreads the samples evenly from a to b, including
                // both ends.
                var sample = steps == 1 ? center : Vector3.Lerp(a, b, (float)s / (steps - 1));
                ok = TryGround(new Vector3(sample.x, sample.y - radius, sample.z), 0.04f,
                    null, body, out point);
            }
            if (ok)
            {
                // Each pair of neighbouring grounded samples adds a print centred between them,
                // stretched along the horizontal segment with the radius added to each end.
                if (prev)
                {
                    var segment = point - prevPoint; segment.y = 0f;
                    float length = segment.magnitude;
                    // A segment with almost no horizontal length falls back to the capsule's axis
                    // direction.
                    Queue((prevPoint + point) * 0.5f, length > 0.001f ? segment / length : direction,
                        r, length * .5f + r, depth, 0.55f, false, now, now + 0.25f);
                }
                run++; prevPoint = point; any = true;
            }
            else
            {
                // A grounded run of exactly one sample gets a round print; longer runs are already
                // covered by their segments.
                if (prev && run == 1)
                    Queue(prevPoint, direction, r, r, depth, 0.55f, false, now, now + 0.25f);
                run = 0;
            }
            prev = ok;
        }
        return any;
    }

    /// <summary>
    /// Prints a sphere as one round dent under its lowest point, sized to 80% of the scaled radius.
    /// The largest absolute scale axis sets the radius, as Unity does for sphere colliders.
    /// </summary>
    private static bool StampBall(SphereCollider ball, Rigidbody body, float now)
    {
        var t = ball.transform; var scale = t.lossyScale;
        // Example: radius 0.5 with lossy scale (1, 2, 1) gives a world radius of 1 and a print
        // half-size of 0.8.
        float radius = ball.radius * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
        var center = t.TransformPoint(ball.center);
        if (radius < 0.005f || !Finite(center) ||
                !TryGround(new Vector3(center.x, center.y - radius, center.z), 0.04f,
                    null, body, out var point))
            return false;
        float horizontal = Math.Max(0.025f, radius * 0.8f);
        Queue(point, Vector3.forward, horizontal, horizontal, PressDepth(body), 0.55f, false, now,
            now + 0.25f);
        return true;
    }

    /// <summary>
    /// Public entry for corpse prints: one rectangle the size of the bounds footprint, tested
    /// within 8 cm below the bounds bottom, at the deepest 0.85 press.
    /// </summary>
    internal static void StampCorpseBounds(Bounds bounds, float now)
    {
        if (_buffer == null) return;
        var p = bounds.center; p.y = bounds.min.y;
        // No body or rig is passed to ignore, so any nearer dynamic collider under the corpse
        // causes TryGround to refuse.
        if (TryGround(p, 0.08f, null, null, out var point))
            Queue(point, Vector3.forward, Math.Max(0.025f, bounds.extents.x), Math.Max(0.025f, bounds.extents.z), 0.85f, 0.65f, true, now, now + 0.25f);
    }

    /// <summary>
    /// TryGround plus the vertical gap between the start point and the hit, used as contact
    /// clearance; the gap is 0 when nothing is hit.
    /// </summary>
    private static bool GroundBelow(Vector3 from, float reach, PhysicsRig selfRig, out Vector3 point,
        out float distance)
    {
        point = default; distance = 0f;
        if (!TryGround(from, reach, selfRig, null, out point)) return false;
        // Can be slightly negative, because TryGround starts its ray 2.5 cm above the point.
        distance = from.y - point.y;
        return true;
    }

    // Take the nearest hit below the point that is not the caller's own
    // body or rig, and accept it only if it is static ground.
    private static bool TryGround(Vector3 bottom, float tolerance, PhysicsRig selfRig, Rigidbody selfBody,
        out Vector3 point)
    {
        // Reset first so callers see a default point on every false return.
        point = default;

        // The ray starts 2.5 cm above the point and reaches tolerance below it, so ground just
        // above the point still counts; the layer mask leaves out Ignore Raycast.
        int n = Physics.RaycastNonAlloc(bottom + Vector3.up * 0.025f, Vector3.down, Hits,
            tolerance + 0.025f, -5, QueryTriggerInteraction.Ignore);
        // All 32 slots filled means the hit list may be incomplete, so the result is refused.
        if (n == Hits.Length)
        {
            // A full hit buffer may have missed the nearest surface.
            return false;
        }
        float nearest = float.MaxValue;
        Collider result = null;
        for (int i = 0; i < n; i++)
        {
            var h = Hits[i];
            var collider = h.collider; if (!collider) continue;
            var rb = collider.attachedRigidbody;
            // Colliders of the body being stamped are ignored so it does not count as its own
            // ground.
            if (selfBody && rb == selfBody) continue;
            // For rig contacts, any collider under the same PhysicsRig is ignored.
            if (selfRig && collider.GetComponentInParent<PhysicsRig>() == selfRig) continue;
            // Keeps the closest remaining hit; hit order from RaycastNonAlloc is not relied on.
            if (h.distance >= nearest) continue;
            nearest = h.distance; result = collider; point = h.point;
        }
        // The nearest non-self surface must be static ground. If it is another dynamic object, for
        // example a box under a ball, the test fails even when terrain lies below.
        return result && !result.attachedRigidbody && IsGround(result);
    }

    /// <summary>
    /// Decides whether a static collider is snow ground: a Terrain component, or any ancestor with
    /// a Chunk_ prefix, one of the listed names or a renderer using a terrain or trench shader.
    /// Results are cached per collider.
    /// </summary>
    private static bool IsGround(Collider collider)
    {
        int id = collider.GetInstanceID();
        // A cached false is returned too, so a collider is classified only once per level.
        if (Ground.TryGetValue(id, out bool known)) return known;
        // Only the collider's own object is checked for Terrain; the walk below covers names and
        // materials up the parent chain.
        known = collider.GetComponent<Terrain>() != null;
        // The loop stops once a match is found or the root is passed.
        for (var t = collider.transform; t && !known; t = t.parent)
        {
            string name = t.name;
            if (name.StartsWith("Chunk_", StringComparison.Ordinal)
                || name == "NML_Terrain" || name == "NML_Trenches")
            { known = true; break; }
            var renderer = t.GetComponent<Renderer>();
            if (!renderer) continue;
            foreach (var material in renderer.sharedMaterials)
                if (material && material.shader && (material.shader.name == "GalriBex/Terrain Blend" ||
                    material.shader.name == "GalriBex/Trench Soil")) { known = true; break; }
        }
        // The answer is stored whether true or false; Reset clears the cache.
        Ground[id] = known;
        return known;
    }

    /// <summary>
    /// Public check used outside this class: static colliders that IsGround accepts.
    /// </summary>
    internal static bool IsSnowGround(Collider collider)
    {
        return collider && !collider.attachedRigidbody && IsGround(collider);
    }

    /// <summary>
    /// Wheel ground test that ignores hits on the vehicle's own rigidbody; it applies the same
    /// nearest-static-ground rule as other prints.
    /// </summary>
    internal static bool WheelGround(Vector3 centre, float reach, Rigidbody owner, out Vector3 point)
    {
        return TryGround(centre, reach, null, owner, out point);
    }

    /// <summary>
    /// A fixed wheel print, 0.14 m half-width by 0.09 m half-length, held for 0.25 s past now.
    /// </summary>
    internal static void QueueWheel(Vector3 point, Vector3 forward, float now)
    {
        Queue(point, forward, 0.14f, 0.09f, 0.8f, 0.45f, false, now, now + 0.25f);
    }

    // One round leaves a small round depression with a little soot,
    // held for two minutes.
    internal static void StampShot(Vector3 point)
    {
        // Shots and blasts are ignored before a buffer exists, when turned off, or at non-finite
        // points.
        if (_buffer == null || !_shots.Value || !Finite(point)) return;
        // Starting 12 cm up and reaching 0.3 m below that start, the test finds ground from 12 cm
        // above the hit to 18 cm below it.
        if (!TryGround(point + Vector3.up * 0.12f, 0.3f, null, null, out var ground)) return;
        float now = Time.time;
        // A 16 cm round dent at full depth, rim 0.7 and soot 0.3, held for 120 s.
        Queue(ground, Vector3.forward, 0.08f, 0.08f, 1f, 0.7f, false, now, now + 120f, 0.3f);
    }

    // An explosion leaves a wide, slightly stretched crater with a full
    // rim and full soot, held for fifteen minutes.
    internal static void StampBlast(Vector3 point, float radius)
    {
        // The rules are the same as for shots, with a wider search below.
        if (_buffer == null || !_blasts.Value || !Finite(point)) return;
        // The test starts 1.5 m above the explosion and reaches 3.5 m below that, so it finds
        // ground up to 2 m below the blast point.
        if (!TryGround(point + Vector3.up * 1.5f, 3.5f, null, null, out var ground)) return;
        float now = Time.time;
        // Example: blast radius 5 at scale 1 gives 5 * 0.55 = 2.75 m; any result is held between
        // 1.2 and 4.5 m.
        float erosion = Mathf.Clamp(radius * 0.55f * Valid(_blastScale.Value, 1f, 0.5f, 2f), 1.2f, 4.5f);
        // The stretch lies between 0.85 and 1.15 and comes only from the position, so the same
        // point always gives the same crater shape.
        float stretch = 0.85f + 0.3f * Math.Abs(Mathf.Sin(point.x * 7.3f + point.z * 3.1f));
        // The direction also comes from the position; Queue normalises it, and a zero vector
        // becomes +Z.
        Vector3 forward = new(Mathf.Sin(point.z * 5.1f), 0f, Mathf.Cos(point.x * 4.7f));
        // Full depth, rim and soot, held 900 s past now.
        Queue(ground, forward, erosion, erosion * stretch, 1f, 1f, false, now, now + 900f, 1f);
    }

    /// <summary>
    /// True only when all three components are neither NaN nor infinite.
    /// </summary>
    private static bool Finite(Vector3 v)
    {
        return float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
    }

    /// <summary>
    /// The single path by which any print enters _pending. It drops stamps silently when the array
    /// is full, before a buffer exists, or more than 60 m from the local head.
    /// </summary>
    private static void Queue(Vector3 point, Vector3 forward, float width, float length,
        float depth, float rim, bool rectangle, float now, float holdUntil, float soot = 0f)
    {
        // The capacity test uses the current pending array, which Reset may have replaced with a
        // new one of the same size.
        if (_pendingCount == _pending.Length || _buffer == null)
            return;
        // Prints more than 60 m from the local head are dropped.
        var localRig = Player.RigManager;
        if (localRig && localRig.physicsRig && localRig.physicsRig.m_head &&
            (localRig.physicsRig.m_head.position - point).sqrMagnitude > 3600f)
            return;
        // Only the horizontal part of forward is kept. A vertical or zero vector, under 1 mm
        // horizontally, becomes (0, 1), the +Z direction.
        float sideways = MathF.Sqrt(forward.x * forward.x + forward.z * forward.z);
        // The ground point's Y is stored with the print, and every argument is copied into the
        // Stamp as given apart from the normalised direction.
        _pending[_pendingCount++] = new SnowTrailBuffer.Stamp
        {
            X = point.x, Z = point.z, Y = point.y,
            ForwardX = sideways > .001f ? forward.x / sideways : 0f,
            ForwardZ = sideways > .001f ? forward.z / sideways : 1f,
            HalfWidth = width, HalfLength = length,
            Depth = depth, Rim = rim, Rectangle = rectangle,
            Time = now, HoldUntil = holdUntil, Soot = soot
        };
        // Counts queued stamps for the once-per-second debug log; dropped stamps are not counted.
        _stamps++;
    }
}
