/*
 * Turns each BONELAB explosion into player-side blast effects. A Harmony prefix on
 * SimpleExplosionForce.OnEnable builds an identity string from the explosion object and its audio
 * names, then classifies the ordnance. It passes the result to ReportExplosion, which notifies
 * terrain, vehicle and visual modules and then runs Evaluate for the local player. Evaluate scales
 * fixed distance bands by a yield factor derived from radius and power. It measures cover with
 * raycasts to three body points, then applies fragment wounds, deafening, screen feedback and
 * knockdown. Unclassified detonations can be queued for a short window, which Update polls against
 * a periodically rebuilt list of anti-tank audio sources. Init must run before SavePrefs, because
 * it creates the preference entries that SavePrefs writes back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using DalvoRo.Modules.BulletFX;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Developer;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.PlayerLifecycle;
using DalvoRo.Modules.VisualFX;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DalvoRo.Modules.Combat
{
    /// <summary>
    /// Blast fragmentation and ground shockwaves. BONELAB detonations enter
    /// through a pre-damage SimpleExplosionForce.OnEnable hook; the Harmony prefix
    /// never suppresses the native explosion or rewrites its radius or power.
    /// </summary>
    internal static class ExplosionModule
    {
        /// <summary>
        /// Runtime toggles. Init loads them from preferences and SavePrefs writes them back; each
        /// effect checks its toggle at the moment of the blast.
        /// </summary>
        internal static bool Enabled = true;
        internal static bool ShrapnelEnabled = true;
        internal static bool RagdollEnabled = true;
        internal static bool DeafenEnabled = true;
        internal static bool CoverProtects = true;
        internal static bool SparksEnabled = true;
        internal static bool DetonationFlashEnabled = true;
        internal static bool GrenadeGroundFireEnabled = true;
        /// <summary>
        /// Multiplies the casualty scale and so every band distance; Init clamps the stored value
        /// to 0.25–3.
        /// </summary>
        internal static float RangeScale = 1f;
        /// <summary>
        /// Multiplies the trauma of each fragment wound; Init clamps it to 0.25–3.
        /// </summary>
        internal static float LethalityScale = 1f;

        /// <summary>
        /// Unscaled outer edge of each band in meters, nearest first; Band4 times the casualty
        /// scale is also the range beyond which Evaluate ignores the player.
        /// </summary>
        private const float Band0 = 1f, Band1 = 2f, Band2 = 4f, Band3 = 8f, Band4 = 15f;

        /// <summary>
        /// Effects of one distance band; the array index matches Band0..Band4 and BandDistance.
        /// </summary>
        private readonly struct BlastBand
        {
            internal readonly string Name;
            internal readonly int Wounds;
            internal readonly float TraumaMin, TraumaMax;
            internal readonly float RagdollSeconds;
            internal readonly float Deafen, DeafenSeconds;
            internal readonly bool LimbsOnly;
            internal BlastBand(string name, int wounds, float traumaMin, float traumaMax, float ragdollSeconds, float deafen, float deafenSeconds, bool limbsOnly)
            {
                Name = name; Wounds = wounds; TraumaMin = traumaMin; TraumaMax = traumaMax;
                RagdollSeconds = ragdollSeconds; Deafen = deafen; DeafenSeconds = deafenSeconds; LimbsOnly = limbsOnly;
            }
        }

        /// <summary>
        /// Public view of a band's name, unscaled outer distance and base wound count.
        /// </summary>
        internal readonly struct CasualtyBand
        {
            internal readonly string Name;
            internal readonly float Distance;
            internal readonly int Wounds;
            internal CasualtyBand(string name, float distance, int wounds) { Name = name; Distance = distance; Wounds = wounds; }
        }

        /// <summary>
        /// Ordered from nearest to farthest. The last two bands draw wounds from the limb table and
        /// never knock the player down, and concussion deals no wounds, only deafening and
        /// disorientation.
        /// </summary>
        private static readonly BlastBand[] Bands = new BlastBand[]
        {
            new BlastBand("lethal",     6, 45f, 95f,  6.0f, 1.0f, 12.0f, false),
            new BlastBand("severe",     4, 30f, 70f,  4.0f, 0.92f,   9.0f, false),
            new BlastBand("casualty",   3, 18f, 45f,  2.2f, 0.75f, 6.5f, false),
            new BlastBand("wounding",   1, 8f,  24f,  0.0f, 0.50f, 4.0f, true),
            new BlastBand("concussion", 0, 0f, 0f,    0.0f, 0.28f, 2.5f, true)
        };

        /// <summary>
        /// Built from Bands, so it must stay declared after Bands: static fields initialize in text
        /// order, and moving it above would read a null array.
        /// </summary>
        internal static readonly CasualtyBand[] CasualtyBands = new CasualtyBand[]
        {
            new CasualtyBand(Bands[0].Name, Band0, Bands[0].Wounds), new CasualtyBand(Bands[1].Name, Band1, Bands[1].Wounds),
            new CasualtyBand(Bands[2].Name, Band2, Bands[2].Wounds), new CasualtyBand(Bands[3].Name, Band3, Bands[3].Wounds),
            new CasualtyBand(Bands[4].Name, Band4, Bands[4].Wounds)
        };

        // Weighted fragment hit table.
        private static readonly MedicalBodyRegion[] FragmentTable = {
            MedicalBodyRegion.Head,
            MedicalBodyRegion.Chest, MedicalBodyRegion.Chest,
            MedicalBodyRegion.Abdomen, MedicalBodyRegion.Abdomen, MedicalBodyRegion.Abdomen,
            MedicalBodyRegion.LeftArm, MedicalBodyRegion.LeftArm, MedicalBodyRegion.RightArm, MedicalBodyRegion.RightArm,
            MedicalBodyRegion.LeftLeg, MedicalBodyRegion.LeftLeg, MedicalBodyRegion.LeftLeg,
            MedicalBodyRegion.RightLeg, MedicalBodyRegion.RightLeg, MedicalBodyRegion.RightLeg
        };
        /// <summary>
        /// Only limbs, with each leg twice as likely as each arm: 2 of 6 entries per leg, 1 of 6
        /// per arm.
        /// </summary>
        private static readonly MedicalBodyRegion[] LimbFragmentTable = {
            MedicalBodyRegion.LeftArm, MedicalBodyRegion.RightArm,
            MedicalBodyRegion.LeftLeg, MedicalBodyRegion.LeftLeg, MedicalBodyRegion.RightLeg, MedicalBodyRegion.RightLeg
        };
        /// <summary>
        /// Reference blast: power 300 maps to a 6 m power radius, and an effective radius of 6 m
        /// gives a yield scale of exactly 1.
        /// </summary>
        private const float ReferenceRadius = 6f;
        private const float ReferencePower = 300f;
        /// <summary>
        /// Bounds on the yield scale, so band distances shrink to at most 0.6x and grow to at most
        /// 2.5x before RangeScale.
        /// </summary>
        private const float MinYieldScale = 0.6f;
        private const float MaxYieldScale = 2.5f;
        /// <summary>
        /// Two reports within 0.2 s and 2 m of each other count as one detonation.
        /// </summary>
        private const float DedupeSeconds = 0.2f;
        private const float DedupeMeters = 2f;
        /// <summary>
        /// Reports beyond this many in one frame are dropped before any effect is applied.
        /// </summary>
        private const int MaxExplosionsPerFrame = 4;
        /// <summary>
        /// Upper bound on a blast knockdown; ApplyRagdoll clamps to 0.4–8 s.
        /// </summary>
        private const float SelfRagdollMaxSeconds = 8f;
        /// <summary>
        /// An unclassified blast stays queued for 0.45 s, looking for a playing anti-tank sound
        /// within 250 m, checked every 0.035 s.
        /// </summary>
        private const float LateAntiTankCueWindow = 0.45f;
        private const float LateAntiTankCueRadius = 250f;
        private const float LateAntiTankCheckInterval = 0.035f;
        /// <summary>
        /// How long the cached list of anti-tank audio sources is reused before the scene is
        /// scanned again.
        /// </summary>
        private const float AntiTankCueSourceRefreshInterval = 2f;
        /// <summary>
        /// Queue cap; the oldest entry is dropped to make room.
        /// </summary>
        private const int MaxPendingLateAntiTank = 8;
        /// <summary>
        /// All layers; ~0 sets every bit of the mask.
        /// </summary>
        internal const int EnvironmentCollisionMask = ~0;
        /// <summary>
        /// Game time of the next anti-tank audio scan; setting it to 0 forces a scan on the next
        /// lookup.
        /// </summary>
        private static float _nextAntiTankCueSourceRefreshAt;
        /// <summary>
        /// Inclusive radius and power ranges for an unnamed, unclassified blast to count as a
        /// grenade, provided there was also recent ground contact.
        /// </summary>
        private const float GrenadeSignatureMinRadius = 5f;
        private const float GrenadeSignatureMaxRadius = 12f;
        private const float GrenadeSignatureMinPower = 150f;
        private const float GrenadeSignatureMaxPower = 600f;
        // How long the last measured blast stays available to TryGetGuardBlast.
        private const float NativeGuardWindow = 0.35f;
        // Ray offsets at the blast and body ends so neither endpoint counts
        // as its own obstruction.
        private const float BlastSkin = 0.35f;
        /// <summary>
        /// Blast-end and body-end offsets are swapped when a ray is cast in the reverse direction.
        /// </summary>
        private const float BodySkin = 0.05f;
        // Sample drops below the head; exposure is the fraction of clear samples.
        private static readonly float[] BodySampleDrops = { 0f, 0.45f, 0.95f };

        /// <summary>
        /// Created by Init; SavePrefs assumes these are non-null.
        /// </summary>
        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<bool> _pEnabled, _pShrapnel, _pRagdoll, _pDeafen, _pCover, _pSparks,
            _pDetonationFlash, _pGrenadeGroundFire;
        private static MelonPreferences_Entry<float> _pRangeScale, _pLethality;

        /// <summary>
        /// A reported detonation kept only for the dedupe window.
        /// </summary>
        private readonly struct PendingExplosion
        {
            internal readonly Vector3 Position;
            internal readonly float At;
            internal PendingExplosion(Vector3 position, float at) { Position = position; At = at; }
        }

        /// <summary>
        /// A class rather than a struct, so NextCheckAt can be updated in place while the entry
        /// sits in the list.
        /// </summary>
        private sealed class PendingLateAntiTankExplosion
        {
            internal Vector3 Position;
            internal float Radius;
            internal float Power;
            internal float ExpiresAt;
            internal float NextCheckAt;
        }

        /// <summary>
        /// Pruned by IsDuplicate as entries age past DedupeSeconds.
        /// </summary>
        private static readonly List<PendingExplosion> RecentExplosions = new List<PendingExplosion>(8);
        private static readonly List<PendingLateAntiTankExplosion> PendingLateAntiTank = new List<PendingLateAntiTankExplosion>(8);
        /// <summary>
        /// Cached audio sources whose name plus clip name classify as anti-tank; destroyed entries
        /// are removed lazily during lookups.
        /// </summary>
        private static readonly List<AudioSource> AntiTankCueSources = new List<AudioSource>(8);
        private static Harmony _harmony;
        /// <summary>
        /// Set on the first attempt, so a failed patch is never retried.
        /// </summary>
        private static bool _hookAttempted;
        private static bool _hookRegistered;
        /// <summary>
        /// Counts accepted reports in the frame recorded in _frameStamp.
        /// </summary>
        private static int _explosionsThisFrame;

        /// <summary>
        /// -1 never equals a real frame, so the first report always resets the counter.
        /// </summary>
        private static int _frameStamp = -1;
        /// <summary>
        /// Far in the past, so TryGetGuardBlast reports nothing before the first evaluated blast.
        /// </summary>
        private static float _lastBlastAt = -999f;
        private static float _lastBlastExposure = 1f;
        private static bool _lastBlastExposureMeasured;
        private static Vector3 _lastBlastOrigin;
        /// <summary>
        /// Shown through GetStatusLine and overwritten by each evaluated blast or by a failed hook.
        /// </summary>
        private static string _lastEventLine = "No explosion registered yet";
        private static float _nextLateAntiTankCheckAt;

        /// <summary>
        /// Creates each entry with the current field value as its default, reads the stored values
        /// back into the fields, then patches the detonation hook once.
        /// </summary>
        internal static void Init()
        {
            _prefs = MelonPreferences.CreateCategory("GalriBex_Explosions");
            _pEnabled = _prefs.CreateEntry("Enabled", Enabled);
            _pShrapnel = _prefs.CreateEntry("ShrapnelEnabled", ShrapnelEnabled);
            _pRagdoll = _prefs.CreateEntry("RagdollEnabled", RagdollEnabled);
            _pDeafen = _prefs.CreateEntry("DeafenEnabled", DeafenEnabled);
            _pCover = _prefs.CreateEntry("CoverProtects", CoverProtects);
            _pSparks = _prefs.CreateEntry("SparksEnabled", SparksEnabled);
            _pDetonationFlash = _prefs.CreateEntry("DetonationFlashEnabled", DetonationFlashEnabled);
            _pGrenadeGroundFire = _prefs.CreateEntry("GrenadeGroundFireEnabled", GrenadeGroundFireEnabled);
            _pRangeScale = _prefs.CreateEntry("RangeScale", RangeScale);
            _pLethality = _prefs.CreateEntry("LethalityScale", LethalityScale);
            Enabled = _pEnabled.Value; ShrapnelEnabled = _pShrapnel.Value; RagdollEnabled = _pRagdoll.Value;
            DeafenEnabled = _pDeafen.Value; CoverProtects = _pCover.Value; SparksEnabled = _pSparks.Value; DetonationFlashEnabled = _pDetonationFlash.Value; GrenadeGroundFireEnabled = _pGrenadeGroundFire.Value;
            // Keeps hand-edited preference files from producing zero, negative or extreme scales.
            RangeScale = Mathf.Clamp(_pRangeScale.Value, 0.25f, 3f);
            LethalityScale = Mathf.Clamp(_pLethality.Value, 0.25f, 3f);
            TryRegisterHook();
            MelonLogger.Msg("[Explosions] Fragmentation and blast module initialized");
        }

        /// <summary>
        /// Pushes the current fields into the entries created by Init, saves them, and refreshes
        /// the visual effect settings.
        /// </summary>
        internal static void SavePrefs()
        {
            _pEnabled.Value = Enabled; _pShrapnel.Value = ShrapnelEnabled; _pRagdoll.Value = RagdollEnabled;
            _pDeafen.Value = DeafenEnabled; _pCover.Value = CoverProtects; _pSparks.Value = SparksEnabled; _pDetonationFlash.Value = DetonationFlashEnabled; _pGrenadeGroundFire.Value = GrenadeGroundFireEnabled;
            _pRangeScale.Value = RangeScale; _pLethality.Value = LethalityScale;
            _prefs.SaveToFile(false);
            ExplosionVisualEffects.ApplySettings();
        }

        /// <summary>
        /// Drops state from the previous scene: pending entries and cached AudioSource references
        /// point at objects that may no longer exist.
        /// </summary>
        internal static void OnSceneReady()
        {
            RecentExplosions.Clear();
            PendingLateAntiTank.Clear();
            AntiTankCueSources.Clear();
            _explosionsThisFrame = 0;
            _frameStamp = -1;
            // Zero makes the next late check and the next audio scan run right away.
            _nextLateAntiTankCheckAt = 0f;
            _nextAntiTankCueSourceRefreshAt = 0f;
            ExplosionVisualEffects.ClearAll();
        }

        /// <summary>
        /// When the mod or module is switched off, pending late checks are discarded so that stale
        /// entries are not resolved after re-enabling.
        /// </summary>
        internal static void OnRuntimeSettingsChanged()
        {
            ExplosionVisualEffects.ApplySettings();
            if (!GalriBexRuntime.ModEnabled || !Enabled) PendingLateAntiTank.Clear();
        }

        internal static bool HookRegistered => _hookRegistered;

        internal static string GetStatusLine() => _lastEventLine;

        /// <summary>
        /// Expected once per frame; the late anti-tank poll throttles itself on game time.
        /// </summary>
        internal static void Update()
        {
            ExplosionVisualEffects.Update();
            UpdateLateAntiTankClassification();
        }

        /// <summary>
        /// Patches only a parameterless instance OnEnable, public or not. Any failure leaves
        /// _hookRegistered false and writes a status line, and no blast effects arrive through the
        /// hook.
        /// </summary>
        private static void TryRegisterHook()
        {
            if (_hookAttempted) return;
            _hookAttempted = true;
            try
            {
                var original = typeof(SimpleExplosionForce).GetMethod("OnEnable",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                var prefix = typeof(ExplosionModule).GetMethod(nameof(SimpleExplosionForceOnEnable),
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (original == null || prefix == null)
                    throw new MissingMethodException("SimpleExplosionForce.OnEnable patch target was not found");
                _harmony = new Harmony("GalriBex.Combat.Explosions");
                // A prefix only; it runs before the game's OnEnable and returns nothing, so the
                // native method always runs afterwards.
                _harmony.Patch(original, prefix: new HarmonyMethod(prefix));
                _hookRegistered = true;
                MelonLogger.Msg("[Explosions] Registered pre-damage SimpleExplosionForce detonation hook");
            }
            catch (Exception ex)
            {
                _hookRegistered = false;
                _lastEventLine = "Explosion hook unavailable - blast effects are inactive";
                MelonLogger.Warning("[Explosions] Detonation hook unavailable: " + ex.Message);
                DiagnosticsTelemetry.Event("combat", "explosion_hook_failed", "warning", ex.Message);
            }
        }

        /// <summary>
        /// Harmony supplies the enabled component as __instance. Everything is wrapped in try/catch
        /// so that an error here is only counted and traced and never escapes into the game's
        /// OnEnable.
        /// </summary>
        private static void SimpleExplosionForceOnEnable(SimpleExplosionForce __instance)
        {
            if (__instance == null) return;
            try
            {
                string ordnance = BuildExplosionIdentity(__instance);
                GalriBexWeaponType weaponType = WeaponClassifier.Classify(ordnance);
                // An unclassified, very small and extremely weighted detonation
                // core is treated as an anti-tank launcher hit.
                if (weaponType == GalriBexWeaponType.Unknown &&
                    Mathf.Abs(__instance.power) >= 1000f && __instance.radius <= 10f)
                {
                    weaponType = GalriBexWeaponType.AntiTankLauncher;
                }
                bool grenadeExplosion = IsGrenadeExplosion(ordnance, weaponType, __instance.radius, __instance.power, __instance.transform.position);
                // The audio registry is consulted only when neither the name nor the power
                // signature classified the blast.
                if (weaponType == GalriBexWeaponType.Unknown &&
                    TryResolveNearbyAntiTankAudio(__instance.transform.position, out string nearbyAntiTankCue))
                {
                    weaponType = GalriBexWeaponType.AntiTankLauncher;
                    PerformanceDiagnostics.Increment("explosions.nearby_at_audio_classified");
                    MelonLogger.Msg("[Explosions] Nearby anti-tank cue '" + nearbyAntiTankCue + "' found in detonation prefix");
                }
                string label = weaponType == GalriBexWeaponType.AntiTankLauncher ? "Anti-tank explosion" : "Explosion";
                // Effects are rooted on the pooled ordnance object when there is one, so they
                // follow that object's orientation rather than the explosion child's.
                var pooled = __instance.GetComponentInParent<Poolee>();
                Transform visualRoot = pooled ? pooled.transform : __instance.transform;
                // Recomputed after the audio lookup, so a blast reclassified as anti-tank is never
                // flagged as a grenade.
                grenadeExplosion = IsGrenadeExplosion(ordnance, weaponType, __instance.radius, __instance.power, __instance.transform.position);
                int visualSeed = BuildVisualSeed(__instance.transform.position, visualRoot, ordnance, __instance.radius, __instance.power);
                // Marked eligible for late classification; ReportExplosion queues it only if the
                // weapon type is still Unknown.
                ReportExplosion(__instance.transform.position, __instance.radius, __instance.power, label, visualRoot, weaponType, grenadeExplosion, visualSeed, lateAntiTankEligible: true, ordnanceIdentity: ordnance, sourceEventId: 0UL);
            }
            catch (Exception ex)
            {
                PerformanceDiagnostics.Increment("explosions.report_failures");
                PerformanceDiagnostics.Trace("explosions", "report_failed", ex.Message);
            }
        }
        /// <summary>Root object, pooled mesh children, and materialized SFX names.</summary>
        private static string BuildExplosionIdentity(SimpleExplosionForce explosion)
        {
            // Starts from the classifier's identity of the explosion transform, then appends audio
            // source and clip names under the pooled root, or else under the parent. Inactive
            // children are included, at most 32 sources are read, and any error returns whatever
            // was built so far.
            var identity = new StringBuilder(WeaponClassifier.BuildIdentity(explosion.transform));
            try
            {
                Transform root = explosion.transform;
                var pooled = explosion.GetComponentInParent<Poolee>();
                if (pooled) root = pooled.transform; else if (root.parent) root = root.parent;
                var sources = root.GetComponentsInChildren<AudioSource>(true);
                int count = Mathf.Min(sources != null ? sources.Length : 0, 32);
                for (int index = 0; index < count; index++)
                {
                    AudioSource source = sources[index];
                    if (!source) continue;
                    identity.Append(' ').Append(source.name);
                    if (source.clip) identity.Append(' ').Append(source.clip.name);
                }
            }
            catch { }
            return identity.ToString();
        }

        /// <summary>
        /// Only a blast left Unknown by classification can be a grenade. It then needs a grenade
        /// name, or the size signature together with recent ground contact at the position.
        /// </summary>
        private static bool IsGrenadeExplosion(string identity, GalriBexWeaponType weaponType, float radius, float power, Vector3 position)
        {
            if (weaponType == GalriBexWeaponType.AntiTankLauncher) return false;
            if (weaponType == GalriBexWeaponType.GrenadeLauncher) return false;
            // Any other classified type is also not a grenade.
            if (weaponType != GalriBexWeaponType.Unknown) return false;
            // Folds case, underscores and hyphens together, so "RGD_5" and "rgd-5" both match "rgd
            // 5".
            string text = (identity ?? string.Empty).ToLowerInvariant().Replace('_', ' ').Replace('-', ' ');
            // Non-lethal field gear may carry blast presentation without being a live fragmentation device.
            if (text.Contains("flash") || text.Contains("stun") || text.Contains("smoke") || text.Contains("gas") || text.Contains("tear")) return false;
            if (text.Contains("grenade") || text.Contains("m67") || text.Contains("mk2") || text.Contains("mk 2") || text.Contains("rgd5") || text.Contains("rgd 5") || text.Contains("f1 frag") || text.Contains("pineapple")) return true;
            // Example: radius 8 and power 300 fall inside both ranges; radius 4 or power 700 does
            // not.
            bool signatureMatches = radius >= GrenadeSignatureMinRadius && radius <= GrenadeSignatureMaxRadius &&
                power >= GrenadeSignatureMinPower && power <= GrenadeSignatureMaxPower;
            return signatureMatches && GrenadeAudioFixModule.HasRecentGroundContact(position);
        }

        /// <summary>
        /// A 32-bit FNV-1a style hash of the quantized blast, so the same detonation always
        /// produces the same visual variation. Example: x = 1.13 becomes round(4.52) = 5, so
        /// positions are bucketed to 0.25 m and direction components to 1/12.
        /// </summary>
        private static int BuildVisualSeed(Vector3 position, Transform sourceRoot, string identity, float radius, float power)
        {
            uint hash = 2166136261u;
            MixSeed(ref hash, Mathf.RoundToInt(position.x * 4f));
            MixSeed(ref hash, Mathf.RoundToInt(position.y * 4f));
            MixSeed(ref hash, Mathf.RoundToInt(position.z * 4f));
            MixSeed(ref hash, Mathf.RoundToInt(radius * 10f));
            MixSeed(ref hash, Mathf.RoundToInt(power));
            if (sourceRoot)
            {
                Vector3 forward = sourceRoot.forward, up = sourceRoot.up;
                MixSeed(ref hash, Mathf.RoundToInt(forward.x * 12f));
                MixSeed(ref hash, Mathf.RoundToInt(forward.y * 12f));
                MixSeed(ref hash, Mathf.RoundToInt(forward.z * 12f));
                MixSeed(ref hash, Mathf.RoundToInt(up.x * 12f));
                MixSeed(ref hash, Mathf.RoundToInt(up.y * 12f));
                MixSeed(ref hash, Mathf.RoundToInt(up.z * 12f));
            }
            string text = identity ?? string.Empty;
            // Only the last 192 characters of the identity are hashed, lowercased one character at
            // a time.
            for (int index = Mathf.Max(0, text.Length - 192); index < text.Length; index++) { hash ^= char.ToLowerInvariant(text[index]); hash *= 16777619u; }
            // Zero is mapped to 1, so a computed seed never equals ReportExplosion's default of 0.
            return hash == 0 ? 1 : (int)hash;
        }

        private static void MixSeed(ref uint hash, int value)
        {
            // The unchecked cast keeps negative values as their bit pattern; the value is XORed
            // in, then multiplied by the FNV prime.
            hash ^= unchecked((uint)value);
            hash *= 16777619u;
        }

        /// <summary>
        /// Entry point for the hook and for other callers. Terrain and out-of-bounds diagnostics
        /// always hear about the blast, even when the module is off or in cinematic mode.
        /// Player-facing work follows only after the enable gate, the per-frame budget and the
        /// dedupe check.
        /// </summary>
        internal static void ReportExplosion(Vector3 position, float radius, float power, string sourceName,
            Transform sourceRoot = null, GalriBexWeaponType weaponType = GalriBexWeaponType.Unknown, bool grenadeExplosion = false, int visualSeed = 0, bool lateAntiTankEligible = false, string ordnanceIdentity = null, ulong sourceEventId = 0UL)
        {
            OutOfBoundsDiagnostics.NotifyExplosion(position, radius, power, sourceName, weaponType);
            WarTerrainCloth.Explosion(position, ordnanceIdentity ?? sourceName, weaponType);
            WarTerrainVfx.Explosion(position, ordnanceIdentity ?? sourceName, weaponType, sourceRoot, sourceEventId);
            WarTerrainTrees.Explosion(position, ordnanceIdentity ?? sourceName, weaponType, sourceEventId);
            WarTerrainWalls.Explosion(position, ordnanceIdentity ?? sourceName, weaponType, sourceEventId);
            if (!GalriBexRuntime.ModEnabled || !Enabled || GalriBexRuntime.CinematicMode) return;
            MilsimModule.ReportRallyExplosion(position, radius, power, sourceRoot);
            VisualFX.SnowTrails.StampBlast(position, radius);
            // Resets the budget whenever the shared clock reaches a new frame.
            if (GalriBexClock.Frame != _frameStamp)
            {
                _frameStamp = GalriBexClock.Frame;
                _explosionsThisFrame = 0;
            }
            // Checked before dedupe, so dropped reports never enter RecentExplosions and cannot
            // suppress a later report.
            if (_explosionsThisFrame >= MaxExplosionsPerFrame)
            {
                PerformanceDiagnostics.Increment("explosions.frame_budget_dropped");
                return;
            }
            // Duplicates return before the counter increments, so they do not use up the frame
            // budget.
            if (IsDuplicate(position)) return;

            _explosionsThisFrame++;
            RecentExplosions.Add(new PendingExplosion(position, GalriBexClock.Now));
            PerformanceDiagnostics.Increment("explosions.detected");
            MatchRecordModule.RecordExplosion(position, radius, power, sourceName, weaponType.ToString(), weaponType == GalriBexWeaponType.AntiTankLauncher, grenadeExplosion);
            try { DeveloperSimulationModule.OnExplosionReported(position, radius, power, ComputeCasualtyScale(radius, power), sourceName); }
            catch { /* Diagnostics must never alter combat. */ }
            // Other callers default to ineligible, so only hook-driven unknown blasts are queued.
            if (lateAntiTankEligible && weaponType == GalriBexWeaponType.Unknown) QueueLateAntiTankClassification(position, radius, power);
            if (weaponType == GalriBexWeaponType.AntiTankLauncher)
                MelonLogger.Msg($"[Explosions] Anti-tank detonation classified | radius {radius:0.0} | power {power:0}");
            // Vehicle occupants shielded by the hull take no fragments or knockdown.
            bool allowOccupantShield = BlastCover.RegisterVehicleShieldedBlast(position, radius);
            // Spawn before range filtering: the visual effects belong to the detonation itself.
            ExplosionVisualEffects.Spawn(position, radius, power, weaponType, grenadeExplosion, visualSeed, sourceRoot);
            VehicleDamageModule.ReportExplosion(position, radius, power, sourceName, weaponType);
            // Runs last, after vehicles, visuals and match records have seen the blast.
            Evaluate(position, radius, power, sourceName, sourceRoot, allowOccupantShield);
        }

        /// <summary>
        /// The new entry is due at once, and both timers are zeroed so that the next Update rescans
        /// the scene's audio instead of using a cache that may predate the cue.
        /// </summary>
        private static void QueueLateAntiTankClassification(Vector3 position, float radius, float power)
        {
            if (PendingLateAntiTank.Count >= MaxPendingLateAntiTank) PendingLateAntiTank.RemoveAt(0);
            PendingLateAntiTank.Add(new PendingLateAntiTankExplosion
            {
                Position = position, Radius = radius, Power = power,
                NextCheckAt = GalriBexClock.Now,
                ExpiresAt = GalriBexClock.Now + LateAntiTankCueWindow
            });
            _nextLateAntiTankCheckAt = 0f;
            _nextAntiTankCueSourceRefreshAt = 0f;
            PerformanceDiagnostics.Increment("explosions.late_at_queued");
        }

        /// <summary>
        /// Two passes, each iterating backwards so RemoveAt does not skip entries. The first drops
        /// expired entries and finds any that are due; the second looks for an anti-tank cue for
        /// each due entry. A resolved entry only re-reports to VehicleDamageModule, because player
        /// effects were already applied as an unknown blast.
        /// </summary>
        private static void UpdateLateAntiTankClassification()
        {
            if (PendingLateAntiTank.Count == 0 || !GalriBexRuntime.ModEnabled || !Enabled ||
                GalriBexClock.Now < _nextLateAntiTankCheckAt) return;
            float now = GalriBexClock.Now;
            bool anyDue = false;
            for (int index = PendingLateAntiTank.Count - 1; index >= 0; index--)
            {
                PendingLateAntiTankExplosion pending = PendingLateAntiTank[index];
                if (now > pending.ExpiresAt)
                {
                    PendingLateAntiTank.RemoveAt(index);
                    PerformanceDiagnostics.Increment("explosions.late_at_unresolved");
                }
                else if (now >= pending.NextCheckAt) anyDue = true;
            }
            if (!anyDue) return;
            // Set before the scan, so a failing scan waits out the interval instead of retrying
            // every frame.
            _nextLateAntiTankCheckAt = now + LateAntiTankCheckInterval;
            try
            {
                RefreshAntiTankCueSourcesIfDue();
                for (int index = PendingLateAntiTank.Count - 1; index >= 0; index--)
                {
                    PendingLateAntiTankExplosion pending = PendingLateAntiTank[index];
                    if (now < pending.NextCheckAt) continue;
                    // Rescheduled before the lookup; with a 0.45 s window and 0.035 s interval an
                    // entry gets roughly 13 checks at most.
                    pending.NextCheckAt = now + LateAntiTankCheckInterval;
                    if (!TryFindNearbyAntiTankAudio(AntiTankCueSources, pending.Position, out string cue)) continue;
                    PendingLateAntiTank.RemoveAt(index);
                    MelonLogger.Msg($"[Explosions] Late anti-tank cue '{cue}' | " +
                        $"radius {pending.Radius:0.0} | power {pending.Power:0}");
                    DiagnosticsTelemetry.Event("combat", "late_anti_tank_classified", "info",
                        $"{cue} | radius {pending.Radius:0.0} | power {pending.Power:0}");
                    PerformanceDiagnostics.Increment("explosions.late_at_classified");
                    VehicleDamageModule.ReportExplosion(pending.Position, pending.Radius,
                        pending.Power, "Anti-tank explosion", GalriBexWeaponType.AntiTankLauncher);
                }
            }
            catch (Exception ex)
            {
                PerformanceDiagnostics.Increment("explosions.late_at_failures");
                PerformanceDiagnostics.Trace("explosions", "late_at_scan_failed", ex.Message);
            }
        }
        /// <summary>
        /// Used synchronously in the hook; any failure is counted and treated as no cue.
        /// </summary>
        private static bool TryResolveNearbyAntiTankAudio(Vector3 explosionPosition, out string cue)
        {
            cue = string.Empty;
            try
            {
                RefreshAntiTankCueSourcesIfDue();
                return TryFindNearbyAntiTankAudio(AntiTankCueSources, explosionPosition, out cue);
            }
            catch (Exception ex)
            {
                PerformanceDiagnostics.Increment("explosions.nearby_at_audio_failures");
                PerformanceDiagnostics.Trace("explosions", "nearby_at_audio_failed", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the cache at most every 2 s from every AudioSource that FindObjectsOfType
        /// returns. The IL2CPP type handle and TryCast are needed because the interop API returns
        /// base Object wrappers.
        /// </summary>
        private static void RefreshAntiTankCueSourcesIfDue()
        {
            if (GalriBexClock.Now < _nextAntiTankCueSourceRefreshAt) return;
            _nextAntiTankCueSourceRefreshAt = GalriBexClock.Now + AntiTankCueSourceRefreshInterval;
            AntiTankCueSources.Clear();
            Il2CppArrayBase<Object> objects = Object.FindObjectsOfType(Il2CppType.Of<AudioSource>());
            for (int index = 0; index < objects.Length; index++)
            {
                AudioSource source = objects[index] != null ? objects[index].TryCast<AudioSource>() : null;
                if (!source) continue;
                string clipName = source.clip ? source.clip.name : string.Empty;
                if (WeaponClassifier.Classify(source.name + " " + clipName) == GalriBexWeaponType.AntiTankLauncher)
                    AntiTankCueSources.Add(source);
            }
            PerformanceDiagnostics.Increment("explosions.at_audio_registry_scans");
            PerformanceDiagnostics.Gauge("explosions.at_audio_registry_sources", AntiTankCueSources.Count);
        }

        /// <summary>
        /// Returns the cue of the nearest playing source within 250 m. Destroyed sources are
        /// removed from the passed list as a side effect. The cue is the clip name, or the source
        /// name when the clip name is blank.
        /// </summary>
        private static bool TryFindNearbyAntiTankAudio(List<AudioSource> sources, Vector3 explosionPosition, out string cue)
        {
            cue = string.Empty;
            float nearestDistance = float.PositiveInfinity;
            for (int index = sources.Count - 1; index >= 0; index--)
            {
                AudioSource source = sources[index];
                if (!source) { sources.RemoveAt(index); continue; }
                if (!source.isPlaying || !source.transform) continue;
                string clipName = source.clip ? source.clip.name : string.Empty;
                float distance = Vector3.Distance(source.transform.position, explosionPosition);
                // Sources at exactly the current nearest distance are skipped, so the first found
                // in reverse order wins ties.
                if (distance > LateAntiTankCueRadius || distance >= nearestDistance) continue;
                nearestDistance = distance;
                cue = string.IsNullOrWhiteSpace(clipName) ? source.name : clipName;
            }
            return nearestDistance < float.PositiveInfinity;
        }

        /// <summary>
        /// Also prunes stale entries, and the loop continues after a match so that pruning
        /// completes. Example: a blast at (0,0,0) at t=10 followed by one at (1,1,0) at t=10.1 has
        /// squared distance 2, which is at most 4, so the second is a duplicate.
        /// </summary>
        private static bool IsDuplicate(Vector3 position)
        {
            float now = GalriBexClock.Now;
            bool duplicate = false;
            for (int index = RecentExplosions.Count - 1; index >= 0; index--)
            {
                PendingExplosion recent = RecentExplosions[index];
                if (now - recent.At > DedupeSeconds) { RecentExplosions.RemoveAt(index); continue; }
                if (!duplicate && (recent.Position - position).sqrMagnitude <= DedupeMeters * DedupeMeters) duplicate = true;
            }
            return duplicate;
        }

        /// <summary>
        /// Uses the main camera position as the player's head. Example: radius 6 and power 300 give
        /// scale 1 and an outer range of 15 m; a player 3 m away falls into band 2, "casualty".
        /// </summary>
        private static void Evaluate(Vector3 origin, float radius, float power, string sourceName, Transform sourceRoot, bool shieldedOccupant)
        {
            Camera camera = GalriBexPlayer.MainCamera;
            if (!camera) return;
            Vector3 playerHead = camera.transform.position;
            float distance = Vector3.Distance(playerHead, origin);
            float scale = ComputeCasualtyScale(radius, power);
            float outerRange = Band4 * scale;
            if (distance > outerRange) return;

            int index = ResolveBandIndex(distance, scale);
            BlastBand band = Bands[index];
            // ComputeExposure returns -1 on failure. That case is treated as full cover: no wounds
            // and no knockdown. Disorientation still applies at the 0.25 floor.
            float exposure = CoverProtects ? ComputeExposure(origin, camera, sourceRoot) : 1f;
            bool measured = exposure >= 0f;
            float coverExposure = measured ? exposure : 0f;
            // Maps exposure 0–1 to 0.25–1, so even full cover leaves a quarter-strength blast
            // effect.
            float medicalExposure = 0.25f + 0.75f * coverExposure;
            _lastBlastAt = GalriBexClock.Now; _lastBlastOrigin = origin;
            _lastBlastExposure = coverExposure; _lastBlastExposureMeasured = measured;
            // Proximity is 1 at the inner edge of the band and 0 at the outer edge. Example: at 3
            // m with scale 1 in band 2 (2–4 m), proximity is 0.5 and full-exposure severity is
            // 0.55 + 0.225 = 0.775.
            float innerRange = index == 0 ? 0f : BandDistance(index - 1) * scale;
            float outerBandRange = BandDistance(index) * scale;
            float bandSpan = outerBandRange - innerRange;
            float bandProximity = bandSpan > 0.01f ? 1f - Mathf.Clamp01((distance - innerRange) / bandSpan) : 1f;
            float disorientationSeverity = Mathf.Clamp01(0.55f + 0.45f * bandProximity) * medicalExposure;

            int wounds = 0;
            // Exposure comes in thirds. With 3 base wounds, exposure 1/3, 2/3 and 1 give 1, 2 and
            // 3 wounds; with 1 base wound, exposure 1/3 rounds to 0.
            if (ShrapnelEnabled && band.Wounds > 0 && coverExposure > 0.01f)
                wounds = Mathf.Max(0, Mathf.RoundToInt(band.Wounds * coverExposure));
            // Immunity and a hull shield cancel wounds and knockdown, but deafening and screen
            // feedback still run.
            bool immunityActive = MilsimModule.LocalDamageImmunityActive;
            if (immunityActive) wounds = 0;
            if (shieldedOccupant) wounds = 0;
            try { DeveloperSimulationModule.OnPlayerBlastEvaluated(origin, playerHead, band.Name, distance, coverExposure, wounds, disorientationSeverity); }
            catch { /* Diagnostics must never alter combat. */ }

            if (wounds > 0) ApplyShrapnel(band, wounds, disorientationSeverity, distance, sourceName, coverExposure, origin, playerHead);
            if (DeafenEnabled && band.Deafen > 0.01f)
                SuppressionFX.TriggerBlast(band.Deafen * disorientationSeverity, band.DeafenSeconds * Mathf.Max(0.4f, disorientationSeverity));
            // Screen feedback runs regardless of cover; knockdown needs at least
            // half exposure.
            if (!GalriBexRuntime.CinematicMode)
            {
                ScreenFX.Pulse(Mathf.Clamp01(0.45f + 0.55f * disorientationSeverity));
                VisualFX.VisualFXModule.OnSuppressed(Mathf.Clamp01(0.4f + 0.6f * disorientationSeverity));
                if (wounds > 0) VisualFX.VisualFXModule.MedicalHit(Mathf.Clamp01(0.5f + 0.5f * disorientationSeverity));
            }
            // Half exposure in practice means at least two of the three body samples are clear.
            if (!immunityActive && !shieldedOccupant && RagdollEnabled && band.RagdollSeconds > 0.01f && coverExposure >= 0.5f)
                ApplyRagdoll(band.RagdollSeconds * Mathf.Max(0.5f, disorientationSeverity));
            // Cover is reported as the blocked fraction, for example exposure 1/3 prints "cover
            // 67%".
            _lastEventLine = shieldedOccupant ? $"{band.Name} at {distance:0.0}m | vehicle hull shield | one minor spall wound" : $"{band.Name} at {distance:0.0}m | cover {((1f - coverExposure) * 100f):0}% | {wounds} fragment wound(s)";
            DiagnosticsTelemetry.Event("combat", "explosion_exposure", wounds > 0 ? "warning" : "info",
                $"{sourceName} | {_lastEventLine} | radius {radius:0.0} | power {power:0}");
            PerformanceDiagnostics.Increment("explosions.evaluated");
        }
        /// <summary>
        /// Always fills the outputs, but returns true only within 0.35 s of a blast that reached
        /// Evaluate with a successful cover measurement while CoverProtects is on. Blasts outside
        /// the player's outer range never update this state.
        /// </summary>
        internal static bool TryGetGuardBlast(out Vector3 origin, out float exposure)
        {
            origin = _lastBlastOrigin; exposure = _lastBlastExposure;
            return CoverProtects && _lastBlastExposureMeasured && GalriBexClock.Now - _lastBlastAt <= NativeGuardWindow;
        }

        /// <summary>
        /// Any index above 3, or below 0, maps to the outermost band.
        /// </summary>
        private static float BandDistance(int index)
        {
            switch (index)
            {
                case 0: return Band0;
                case 1: return Band1;
                case 2: return Band2;
                case 3: return Band3;
                default: return Band4;
            }
        }

        /// <summary>
        /// Edges are inclusive: at exactly 1 m with scale 1 the player is in the lethal band.
        /// </summary>
        private static int ResolveBandIndex(float distance, float scale)
        {
            if (distance <= Band0 * scale) return 0;
            if (distance <= Band1 * scale) return 1;
            if (distance <= Band2 * scale) return 2;
            if (distance <= Band3 * scale) return 3;
            return 4;
        }

        /// <summary>
        /// Radius counts only between 0.5 and 60 m, and power is converted to a radius by
        /// square-root scaling. Example: power 1200 gives 6 x sqrt(4) = 12 m, so the scale is
        /// sqrt(12/6) = 1.41. With radius 1 and no power, sqrt(1/6) = 0.41 clamps up to 0.6. When
        /// neither input is usable the scale stays at 1 rather than the minimum.
        /// </summary>
        private static float ComputeCasualtyScale(float radius, float power)
        {
            float areaRadius = radius > 0.5f && radius < 60f ? radius : 0f;
            float powerRadius = power > 1f ? ReferenceRadius * Mathf.Sqrt(power / ReferencePower) : 0f;
            float effective = Mathf.Max(areaRadius, powerRadius);
            float yieldScale = 1f;
            if (effective > 0.5f)
                yieldScale = Mathf.Clamp(Mathf.Sqrt(effective / ReferenceRadius), MinYieldScale, MaxYieldScale);
            return yieldScale * RangeScale;
        }

        /// <summary>
        /// Fraction of body sample points with a clear line to the blast,
        /// or -1 when the cover query failed.
        /// </summary>
        private static float ComputeExposure(Vector3 origin, Camera camera, Transform sourceRoot)
        {
            // Samples the head and points 0.45 m and 0.95 m below it, so the result is 0, 1/3, 2/3
            // or 1; any exception yields -1.
            try
            {
                Vector3 playerHead = camera.transform.position;
                int hits = 0;
                for (int sample = 0; sample < BodySampleDrops.Length; sample++)
                {
                    Vector3 target = playerHead + (Vector3.down * BodySampleDrops[sample]);
                    bool clear = HasLineOfSight(origin, target, sourceRoot);
                    // The probe report is wrapped separately, so a diagnostics failure cannot turn
                    // a measured sample into a failed query.
                    try { DeveloperSimulationModule.OnCoverProbe(origin, target, clear); } catch { }
                    if (clear) hits++;
                }
                return (float)hits / BodySampleDrops.Length;
            }
            catch { PerformanceDiagnostics.Increment("explosions.cover_query_failures"); return -1f; }
        }
        /// <summary>
        /// Same two-way test as HasLineOfSight, but colliders belonging to the given rally crate
        /// are ignored.
        /// </summary>
        internal static bool HasRallyBlastLineOfSight(Vector3 origin, Vector3 target, Transform sourceRoot, int rallyId)
        {
            return !HasOpaqueBlocker(origin, target, sourceRoot, BlastSkin, BodySkin, rallyId) &&
                   !HasOpaqueBlocker(target, origin, sourceRoot, BodySkin, BlastSkin, rallyId);
        }
        private static bool HasLineOfSight(Vector3 origin, Vector3 target, Transform sourceRoot)
        {
            // A target within 5 cm of the blast is always treated as exposed.
            if ((target - origin).magnitude <= BodySkin) return true;
            // Casting in both directions catches a collider that a ray starting inside it would
            // not report.
            return !HasOpaqueBlocker(origin, target, sourceRoot, BlastSkin, BodySkin)
                && !HasOpaqueBlocker(target, origin, sourceRoot, BodySkin, BlastSkin);
        }

        /// <summary>
        /// Casts along the segment with each end shortened by its skin and ignores trigger
        /// colliders. Any other hit not skipped below blocks, whatever its material. Example: with
        /// skins 0.35 and 0.05, points 0.4 m apart leave no length, so nothing blocks.
        /// </summary>
        private static bool HasOpaqueBlocker(Vector3 start, Vector3 end, Transform sourceRoot,
            float startSkin, float endSkin, int ignoredRallyId = 0)
        {
            Vector3 delta = end - start; float distance = delta.magnitude;
            float length = distance - startSkin - endSkin;
            if (length <= 0.02f) return false;
            Vector3 direction = delta / distance;
            var hits = Physics.RaycastAll(start + (direction * startSkin), direction,
                length, EnvironmentCollisionMask, QueryTriggerInteraction.Ignore);
            // The local player, the explosion's own source and the ignored rally
            // crate never count as blockers.
            for (int index = 0; index < hits.Length; index++)
            {
                Transform transform = hits[index].transform;
                if (!transform || IsLocalPlayerCollider(transform) || IsExplosionSourceCollider(transform, sourceRoot)) continue;
                // Rally id 0 means nothing is ignored.
                if (ignoredRallyId != 0 && MilsimSpawnCrates.RallyAtCollider(hits[index].collider) == ignoredRallyId) continue;
                return true;
            }
            return false;
        }

        private static bool IsExplosionSourceCollider(Transform hitTransform, Transform sourceRoot)
        {
            if (!hitTransform || !sourceRoot) return false;
            // Any collider under the explosion's root, including the root itself, is skipped so
            // that the ordnance never shields from its own blast.
            return hitTransform == sourceRoot || hitTransform.IsChildOf(sourceRoot);
        }

        private static bool IsLocalPlayerCollider(Transform hitTransform)
        {
            if (!hitTransform) return false;
            // Hits on the local rig are skipped; if the rig cannot be read, the hit counts as a
            // possible blocker.
            try { RigManager rig = BoneLib.Player.RigManager; return rig && hitTransform.IsChildOf(rig.transform); }
            catch { return false; }
        }

        /// <summary>
        /// Each wound rolls a region uniformly from the table, so weight comes from repeated
        /// entries: the full table gives the head 1 in 16 and each leg 3 in 16. Trauma is band
        /// range x intensity x LethalityScale. Example: casualty 18–45 at intensity 0.775 gives
        /// about 14–35.
        /// </summary>
        private static void ApplyShrapnel(BlastBand band, int wounds, float intensity, float distance, string sourceName, float exposure,
            Vector3 origin, Vector3 playerHead)
        {
            var table = band.LimbsOnly ? LimbFragmentTable : FragmentTable;
            for (int index = 0; index < wounds; index++)
            {
                MedicalBodyRegion region = table[UnityEngine.Random.Range(0, table.Length)];
                float trauma = UnityEngine.Random.Range(band.TraumaMin, band.TraumaMax) * intensity * LethalityScale;
                // Rolls of 1 or less apply nothing, but the metric below still counts the
                // requested wound count.
                if (trauma <= 1f) continue;
                // Report the wound to developer diagnostics before applying it.
                try { DeveloperSimulationModule.OnShrapnelWound(origin, playerHead, region, trauma); }
                catch { /* Diagnostics must never alter combat. */ }
                MedicalModule.ApplyDamage(new MedicalDamagePacket(region, trauma, trauma, sourceName + " fragment", "Explosion",
                    true, $"band {band.Name} | distance {distance:0.00}m | exposure {exposure:0.00}",
                    GalriBexWeaponType.Unknown));
            }
            PerformanceDiagnostics.Increment("explosions.fragment_wounds", wounds);
        }

        internal static bool KnockdownActive => PlayerLifecycleModule.KnockdownActive;

        /// <summary>
        /// Clamps to 0.4–8 s before asking the lifecycle module; a refusal with a reason is logged
        /// as skipped. Example: a lethal band at severity 0.775 requests 6 x 0.775 = 4.65 s.
        /// </summary>
        private static void ApplyRagdoll(float seconds)
        {
            seconds = Mathf.Clamp(seconds, 0.4f, SelfRagdollMaxSeconds);
            if (PlayerLifecycleModule.RequestKnockdown(seconds, out string refusal))
            {
                DiagnosticsTelemetry.Event("combat", "explosion_ragdoll", "info", $"Knocked down for {seconds:0.0}s");
                return;
            }
            if (!string.IsNullOrWhiteSpace(refusal))
                DiagnosticsTelemetry.Event("combat", "explosion_ragdoll_skipped", "info", refusal);
        }
    }
}
