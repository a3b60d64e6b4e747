/*
 * Builds and ages the visible side of a detonation. Spawn makes one Effect per detonation: a root
 * GameObject with an optional point light, a smoke burst, optional sparks and, for grenades, a
 * GroundDecals glow plus up to three flame cards. It adds the Effect to the shared Effects list,
 * oldest first and capped at eight. Update must run every frame: it advances the flipbook upload,
 * then ages each live Effect and destroys it at EndsAt or on any exception. ApplySettings strips
 * parts from live effects as settings turn them off, and ClearAll tears everything down.
 * Materials, the puff texture and the card mesh are built on first use and cached in static
 * fields.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace DalvoRo.Modules.Combat
{
    /// <summary>
    /// What a detonation leaves to see: a short light flash, a smoke and debris burst, sparks and,
    /// for hand grenades, a patch of ground fire (GroundDecals glow with flame cards animated from
    /// the FireFlipbook sheet). Each effect lives under one root object that Update ages and
    /// destroys; ExplosionModule's flash, spark and ground-fire settings choose the parts.
    /// </summary>
    internal static class ExplosionVisualEffects
    {
        /// <summary>
        /// A new effect past this count replaces the oldest one.
        /// </summary>
        private const int MaxLiveEffects = 8;
        /// <summary>
        /// The flash light is switched off once the effect reaches this age.
        /// </summary>
        private const float FlashSeconds = 0.35f;
        /// <summary>
        /// Smoke and sparks stop emitting at this age, so each burst emits for only about 0.15 s.
        /// </summary>
        private const float BurstSeconds = 0.15f;
        /// <summary>
        /// Lifetime of an effect without ground fire. Smoke still in the air disappears with the
        /// root when it ends.
        /// </summary>
        private const float SmokeSeconds = 6f;
        /// <summary>
        /// Lifetime when ground fire was laid, counted from spawn. With the 2 s fade, the fire dims
        /// from 7 s and is gone at 9 s.
        /// </summary>
        private const float GroundFireSeconds = 9f;
        private const float GroundFireFadeSeconds = 2f;
        /// <summary>
        /// The flame frame index advances at this rate and wraps at FireFlipbook.Frames.
        /// </summary>
        private const int FlameFramesPerSecond = 30;
        /// <summary>
        /// The same detonation reported again within this window (same visual seed) spawns nothing.
        /// </summary>
        private const float SeedRepeatSeconds = 1f;

        /// <summary>
        /// One upright flame quad. It has its own material instance so each card can show a
        /// different cell of the sheet.
        /// </summary>
        private sealed class FlameCard
        {
            internal Transform Transform;
            internal Material Material;
            /// <summary>
            /// Starting frame, from 0 to Frames - 1.
            /// </summary>
            internal int FrameOffset;
            /// <summary>
            /// Full card height before the fade level is applied, from 0.45 to 0.9.
            /// </summary>
            internal float Height;
        }

        /// <summary>
        /// State of one live detonation. Root owns every GameObject below it; the flame materials
        /// are not owned by it and are destroyed by DestroyGroundFire.
        /// </summary>
        private sealed class Effect
        {
            internal GameObject Root;
            /// <summary>
            /// The visual seed as passed in. Zero means none and is never matched against repeats.
            /// </summary>
            internal int Seed;
            /// <summary>
            /// BornAt and EndsAt are in GalriBexClock time, so age is now minus BornAt.
            /// </summary>
            internal float BornAt;
            internal float EndsAt;
            internal Light Flash;
            /// <summary>
            /// Starting light intensity, from 3 to 12. Age decays it from here.
            /// </summary>
            internal float FlashPeak;
            internal ParticleSystem Smoke;
            internal ParticleSystem Sparks;
            /// <summary>
            /// Set on the first frame past BurstSeconds, so Stop is called only once.
            /// </summary>
            internal bool BurstStopped;
            internal GroundDecals Glow;
            internal readonly List<FlameCard> Flames = new List<FlameCard>(3);
        }

        /// <summary>
        /// Oldest first: Spawn appends and evicts index 0, and Update walks backwards so RemoveAt
        /// does not skip an entry.
        /// </summary>
        private static readonly List<Effect> Effects = new List<Effect>(MaxLiveEffects);
        /// <summary>
        /// Created on first use and shared by all effects. ClearAll leaves them in place for reuse.
        /// </summary>
        private static Material _smokeMaterial, _sparkMaterial, _glowMaterial;
        private static Texture2D _puffTexture;
        private static Mesh _cardMesh;

        /// <summary>
        /// Clears everything when the mod, the explosion module or cinematic mode turns effects
        /// off. Otherwise it removes parts that are now off from live effects at once. Parts that
        /// are switched on appear only in later spawns.
        /// </summary>
        internal static void ApplySettings()
        {
            if (!GalriBexRuntime.ModEnabled || !ExplosionModule.Enabled || GalriBexRuntime.CinematicMode)
            {
                ClearAll();
                return;
            }
            // The flame sheet is baked ahead of the first grenade so its ground fire has flames.
            if (ExplosionModule.GrenadeGroundFireEnabled) FireFlipbook.BeginBake();
            foreach (Effect effect in Effects)
            {
                // The flash is only ever disabled here, never re-enabled.
                if (!ExplosionModule.DetonationFlashEnabled && effect.Flash) effect.Flash.enabled = false;
                if (!ExplosionModule.SparksEnabled && effect.Sparks)
                    effect.Sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                // EndsAt is left unchanged, so an effect that lost its fire still lives until the
                // ground fire's end time.
                if (!ExplosionModule.GrenadeGroundFireEnabled) DestroyGroundFire(effect);
            }
        }

        internal static void ClearAll()
        {
            foreach (Effect effect in Effects) DestroyEffect(effect);
            Effects.Clear();
        }

        internal static void Update()
        {
            // Runs even with no live effect, so a bake started by ApplySettings makes progress
            // before the first grenade.
            FireFlipbook.PumpUpload();
            if (Effects.Count == 0) return;
            float now = GalriBexClock.Now;
            Camera camera = GalriBexPlayer.MainCamera;
            // Walks backwards so that removing the current index leaves the unvisited entries in
            // place.
            for (int index = Effects.Count - 1; index >= 0; index--)
            {
                Effect effect = Effects[index];
                // Unity's null check also catches a root destroyed from outside this class, which
                // drops the stale entry.
                if (!effect.Root || now >= effect.EndsAt)
                {
                    DestroyEffect(effect);
                    Effects.RemoveAt(index);
                    continue;
                }
                // An exception while ageing drops only that effect, so one broken effect does not
                // stop the others or throw again every frame.
                try { Age(effect, now - effect.BornAt, now, camera); }
                catch
                {
                    DestroyEffect(effect);
                    Effects.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Reads the current settings. Ground fire is requested only when the detonation is a
        /// grenade.
        /// </summary>
        internal static void Spawn(Vector3 position, float radius, float power, GalriBexWeaponType weaponType,
            bool grenade, int visualSeed, Transform sourceRoot)
        {
            Spawn(position, radius, power, weaponType, grenade, visualSeed, sourceRoot,
                ExplosionModule.DetonationFlashEnabled, ExplosionModule.SparksEnabled,
                grenade && ExplosionModule.GrenadeGroundFireEnabled);
        }

        /// <summary>
        /// Returns the new Effect, or null in three cases: the position is not finite, the same
        /// seed was spawned less than a second ago, or building failed.
        /// </summary>
        private static Effect Spawn(Vector3 position, float radius, float power, GalriBexWeaponType weaponType,
            bool grenade, int visualSeed, Transform sourceRoot, bool flash, bool sparks, bool groundFire)
        {
            if (!IsFinite(position)) return null;
            float now = GalriBexClock.Now;
            // A zero seed skips the repeat check, so unseeded detonations always spawn.
            if (visualSeed != 0)
            {
                foreach (Effect live in Effects)
                    if (live.Seed == visualSeed && now - live.BornAt < SeedRepeatSeconds) return null;
            }
            // When eight effects are live, a ninth destroys Effects[0], the oldest, before adding
            // itself.
            if (Effects.Count >= MaxLiveEffects)
            {
                DestroyEffect(Effects[0]);
                Effects.RemoveAt(0);
            }

            // PositionSeed never returns zero, and a zero state would leave xorshift stuck. With a
            // shared seed, every caller gets the same probe layout.
            uint rng = visualSeed != 0 ? (uint)visualSeed : PositionSeed(position);
            // Size follows the blast radius; anti-tank warheads read bigger than their small
            // radius.
            float scale = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0.5f, radius) / 6f), 0.5f, 2f);
            // Scale example: radius 6 gives sqrt(6/6) = 1 and radius 24 gives 2. Radius 1.5 or
            // less gives 0.5, and anything above 24 is clamped to 2. An AntiTankLauncher gets at
            // least 1.3.
            if (weaponType == GalriBexWeaponType.AntiTankLauncher) scale = Mathf.Max(scale, 1.3f);

            // EndsAt starts at the smoke lifetime and is extended only if ground fire is laid.
            var effect = new Effect { Seed = visualSeed, BornAt = now, EndsAt = now + SmokeSeconds };
            try
            {
                effect.Root = new GameObject("GalriBex_ExplosionFX") { hideFlags = HideFlags.DontSave };
                effect.Root.transform.position = position;

                if (flash)
                {
                    Light light = effect.Root.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.color = new Color(1f, 0.66f, 0.32f);
                    // Range is 2.5 × radius, clamped to 6..40. For example, radius 6 gives 15.
                    light.range = Mathf.Clamp(radius * 2.5f, 6f, 40f);
                    light.shadows = LightShadows.None;
                    // Power 300 gives 2 + 17.32 × 0.3 ≈ 7.2. Power 0 gives 2, which is raised to
                    // 3. From about power 1111 the result is capped at 12.
                    effect.FlashPeak = Mathf.Clamp(2f + Mathf.Sqrt(Mathf.Abs(power)) * 0.3f, 3f, 12f);
                    light.intensity = effect.FlashPeak;
                    effect.Flash = light;
                }

                // Smoke is always created, even when flash and sparks are off.
                effect.Smoke = CreateBurst(effect.Root.transform, "Smoke", GetSmokeMaterial(), scale, smoke: true);
                if (sparks) effect.Sparks = CreateBurst(effect.Root.transform, "Sparks", GetSparkMaterial(), scale, smoke: false);
                // The lifetime grows only when SpawnGroundFire reports that it found ground.
                if (groundFire && SpawnGroundFire(effect, position, radius, sourceRoot, ref rng))
                    effect.EndsAt = now + GroundFireSeconds;

                // The effect is listed only after every part was built, so a failed spawn leaves
                // no entry behind.
                Effects.Add(effect);
                PerformanceDiagnostics.Increment("explosions.visuals_spawned");
                return effect;
            }
            catch (Exception ex)
            {
                // Destroys whatever part of the root was already built.
                DestroyEffect(effect);
                PerformanceDiagnostics.Increment("explosions.visuals_failed");
                PerformanceDiagnostics.Trace("explosions", "visuals_failed", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A material can be drawn by a particle or decal renderer if it and its shader exist and
        /// the shader is not the engine's error shader.
        /// </summary>
        internal static bool IsUsableParticleMaterial(Material material)
        {
            // Unity's null check also rejects destroyed materials and shaders.
            if (!material || !material.shader) return false;
            string shaderName = material.shader.name ?? string.Empty;
            // Any shader whose name contains "Error", in any case, is rejected.
            return shaderName.IndexOf("Error", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Sets off every part of a grenade detonation 4 m in front of the player, without damage
        /// or any other blast effect, and describes what was made.
        /// </summary>
        internal static string PreviewForDeveloper()
        {
            // The preview gets the same repeat check, eviction and counters as a real spawn.
            Camera camera = GalriBexPlayer.MainCamera;
            if (!camera) return "VFX test needs a loaded level with a camera";
            Vector3 forward = camera.transform.forward;
            forward.y = 0f;
            // When the camera looks straight up or down, the flattened forward is near zero, so
            // world forward is used instead.
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
            Vector3 position = camera.transform.position + forward * 4f;
            // The ray starts 1 m above the spot and reaches 5 m below it. A hit lifts the spot 5
            // cm off the surface along the normal; a miss leaves it at camera height.
            if (Physics.Raycast(position + Vector3.up, Vector3.down, out RaycastHit hit, 6f,
                    ExplosionModule.EnvironmentCollisionMask, QueryTriggerInteraction.Ignore))
                position = hit.point + hit.normal * 0.05f;
            FireFlipbook.BeginBake();
            // Seed 0 means repeated previews are never suppressed, and a null sourceRoot means no
            // hit is skipped. Radius 6 gives scale 1.
            Effect effect = Spawn(position, 6f, 300f, GalriBexWeaponType.Unknown, true, 0, null, true, true, true);
            if (effect == null) return "VFX test failed; see the explosion counters";
            string line = $"VFX test 4 m ahead | flash {(effect.Flash ? "on" : "off")} | sparks {(effect.Sparks ? "on" : "off")} | " +
                $"ground fire {(effect.Glow != null ? "on" : "off")} | flames {effect.Flames.Count} " +
                $"(flipbook {(FireFlipbook.Ready ? "ready" : "baking")}) | {Effects.Count} live";
            MelonLogger.Msg("[Explosions] " + line);
            return line;
        }

        /// <summary>
        /// Turns a damaged rally point's particle system into a steady electrical spark spray.
        /// False when no usable spark material exists; the renderer is then left off.
        /// </summary>
        internal static bool ConfigureRallySparks(ParticleSystem system)
        {
            if (!system) return false;
            try
            {
                var renderer = system.GetComponent<ParticleSystemRenderer>();
                Material material = GetSparkMaterial();
                // Both a missing renderer and an unusable material give false.
                if (!renderer || !IsUsableParticleMaterial(material))
                {
                    // The renderer is turned off so the error shader is never drawn.
                    if (renderer) renderer.enabled = false;
                    return false;
                }

                var main = system.main;
                main.loop = true;
                main.playOnAwake = false;
                // World simulation keeps sparks where they were emitted when the system moves.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.55f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(1.4f, 3.6f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.012f, 0.035f);
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(1f, 0.95f, 0.7f, 1f), new Color(0.55f, 0.75f, 1f, 1f));
                main.gravityModifier = new ParticleSystem.MinMaxCurve(0.9f);
                main.maxParticles = 60;

                var emission = system.emission;
                emission.enabled = true;
                // About 26 × 0.55 ≈ 14 sparks are alive at most, well under the cap of 60.
                emission.rateOverTime = 26f;

                var shape = system.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 38f;
                shape.radius = 0.04f;

                ConfigureRenderer(renderer, material, stretched: true);
                // Play is needed because playOnAwake is off.
                system.Play();
                return true;
            }
            catch (Exception ex)
            {
                PerformanceDiagnostics.Trace("explosions", "rally_sparks_failed", ex.Message);
                return false;
            }
        }

        private static void Age(Effect effect, float age, float now, Camera camera)
        {
            // With a peak of 7.2, intensity is about 2.65 at 0.1 s and about 0.36 at 0.3 s. The
            // light is off from 0.35 s.
            if (effect.Flash)
            {
                // The flash falls by e every 0.1 s and is switched off once it has run out.
                if (age >= FlashSeconds) effect.Flash.enabled = false;
                else effect.Flash.intensity = effect.FlashPeak * Mathf.Exp(-age * 10f);
            }
            if (!effect.BurstStopped && age >= BurstSeconds)
            {
                // The burst stops emitting; particles already out live on until the effect ends.
                effect.BurstStopped = true;
                if (effect.Smoke) effect.Smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                if (effect.Sparks) effect.Sparks.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            // Effects without ground fire, or whose fire was removed, stop here.
            if (effect.Glow == null && effect.Flames.Count == 0) return;

            // Ground fire fades in over 0.3 s and out over the last 2 s.
            float remaining = effect.EndsAt - now;
            // For a 9 s fire, the level is 0.5 at 0.15 s, 1 from 0.3 s to 7 s, and 0.5 at 8 s.
            float level = Mathf.Clamp01(age / 0.3f) * Mathf.Clamp01(remaining / GroundFireFadeSeconds);
            if (effect.Glow != null)
            {
                effect.Glow.SetIntensity(level);
                effect.Glow.Refresh(now);
            }
            // eye is only used when a camera exists.
            Vector3 eye = camera ? camera.transform.position : Vector3.zero;
            foreach (FlameCard card in effect.Flames)
            {
                if (!card.Transform) continue;
                // For example, at age 1.5 s with offset 10 the frame is (45 + 10) % Frames.
                int frame = ((int)(age * FlameFramesPerSecond) + card.FrameOffset) % FireFlipbook.Frames;
                // Frame 0 is the top-left cell of the sheet and texture rows count from the bottom.
                int column = frame % FireFlipbook.TilesX, row = frame / FireFlipbook.TilesX;
                if (card.Material)
                    card.Material.SetTextureOffset("_MainTex", new Vector2(
                        column / (float)FireFlipbook.TilesX, (FireFlipbook.TilesY - 1 - row) / (float)FireFlipbook.TilesY));
                // Height never falls below 5% of full, so a card keeps a small size during the
                // fades.
                float height = card.Height * Mathf.Max(0.05f, level);
                // Width is height × FlameCellAspect, which keeps the proportions of a sheet cell.
                card.Transform.localScale = new Vector3(height * FireFlipbook.FlameCellAspect, height, 1f);
                if (camera)
                {
                    // Upright cards turn about the vertical axis to face the viewer.
                    Vector3 toEye = eye - card.Transform.position;
                    toEye.y = 0f;
                    // The look is skipped when the eye is almost straight above the card, where
                    // there is no usable horizontal direction.
                    if (toEye.sqrMagnitude > 0.0001f) card.Transform.rotation = Quaternion.LookRotation(toEye.normalized, Vector3.up);
                }
            }
        }

        /// <summary>
        /// Both kinds loop at a high rate and rely on Age stopping them at 0.15 s. Smoke emits
        /// about 240 × 0.15 = 36 of its 48 allowed particles, and sparks about 480 × 0.15 = 72 of
        /// 80.
        /// </summary>
        private static ParticleSystem CreateBurst(Transform parent, string name, Material material, float scale, bool smoke)
        {
            var go = new GameObject(name) { hideFlags = HideFlags.DontSave };
            // Passing false keeps the local position at zero, so the burst sits exactly at the
            // root.
            go.transform.SetParent(parent, false);
            // The emitter's forward axis points up.
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystem system = go.AddComponent<ParticleSystem>();

            var main = system.main;
            main.loop = true;
            main.playOnAwake = false;
            // World simulation keeps particles where they were emitted when the root moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = system.emission;
            emission.enabled = true;
            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            if (smoke)
            {
                main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 5f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f * scale, 4f * scale);
                main.startSize = new ParticleSystem.MinMaxCurve(0.8f * scale, 2.2f * scale);
                // Random rotation keeps the round puffs from looking identical.
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(0.30f, 0.27f, 0.24f, 0.75f), new Color(0.52f, 0.48f, 0.43f, 0.5f));
                // The slightly negative gravity makes smoke drift upward slowly.
                main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.05f);
                main.maxParticles = 48;
                emission.rateOverTime = 240f;
                shape.angle = 55f;
                shape.radius = 0.4f * scale;
                ConfigureRenderer(go.GetComponent<ParticleSystemRenderer>(), material, stretched: false);
            }
            else
            {
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.9f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(6f * scale, 16f * scale);
                main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.05f);
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(1f, 0.82f, 0.45f, 1f), new Color(1f, 0.45f, 0.12f, 1f));
                main.gravityModifier = new ParticleSystem.MinMaxCurve(1f);
                main.maxParticles = 80;
                emission.rateOverTime = 480f;
                shape.angle = 70f;
                shape.radius = 0.2f;
                ConfigureRenderer(go.GetComponent<ParticleSystemRenderer>(), material, stretched: true);
            }
            system.Play();
            return system;
        }

        private static void ConfigureRenderer(ParticleSystemRenderer renderer, Material material, bool stretched)
        {
            if (!renderer) return;
            // Without a usable material the renderer stays off rather than drawing the error shader.
            if (!IsUsableParticleMaterial(material))
            {
                renderer.enabled = false;
                return;
            }
            renderer.renderMode = stretched ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            if (stretched)
            {
                // Stretch mode draws sparks as streaks whose length grows with speed.
                renderer.velocityScale = 0.04f;
                renderer.lengthScale = 2f;
            }
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.enabled = true;
        }

        /// <summary>
        /// Probes the ground under and around a grenade and lays the fire there: a glow field on
        /// every surface found and an animated flame card on the first three. False when no ground
        /// was found.
        /// </summary>
        private static bool SpawnGroundFire(Effect effect, Vector3 position, float radius, Transform sourceRoot, ref uint rng)
        {
            // Spread is 0.18 × radius, clamped to 0.5..1.8. Radius 6 gives 1.08.
            float spread = Mathf.Clamp(radius * 0.18f, 0.5f, 1.8f);
            var patches = new List<GroundFireSurfacePatch>(5);
            // Probe 0 sits at the centre; the others land at 0.45 to 1 × spread. An angle is drawn
            // for every probe so the rng sequence never depends on hits.
            for (int index = 0; index < 5; index++)
            {
                float angle = NextFloat(ref rng) * Mathf.PI * 2f;
                float distance = index == 0 ? 0f : spread * (0.45f + 0.55f * NextFloat(ref rng));
                Vector3 probe = position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
                // Each probe ray starts 1.2 m above and reaches 2.8 m below the grenade's height.
                // Probes that miss add no patch.
                if (!Physics.Raycast(probe + Vector3.up * 1.2f, Vector3.down, out RaycastHit hit, 4f,
                        ExplosionModule.EnvironmentCollisionMask, QueryTriggerInteraction.Ignore)) continue;
                // The grenade's own body is not ground.
                if (sourceRoot && hit.transform && hit.transform.IsChildOf(sourceRoot)) continue;
                Vector3 normal = hit.normal;
                // The reference axis switches to right when the normal is almost along z, which
                // avoids a near-zero cross product.
                Vector3 tangent = Vector3.Cross(normal, Mathf.Abs(normal.z) < 0.9f ? Vector3.forward : Vector3.right);
                Vector3 bitangent = Vector3.Cross(normal, tangent);
                // The seventh argument falls with probe index: 1 at the centre down to 0.52 for
                // the fifth probe. The last argument is a random value from 0 to 32 taken from the
                // same rng.
                patches.Add(new GroundFireSurfacePatch(hit.point, position, normal, tangent, bitangent,
                    spread * 0.6f, 1f - index * 0.12f, NextFloat(ref rng) * 32f));
            }
            // Returning false leaves EndsAt at the smoke lifetime.
            if (patches.Count == 0) return false;

            GroundFireSurfacePatch[] surface = patches.ToArray();
            effect.Glow = GroundDecals.Create("GalriBex_GroundFireGlow", effect.Root.transform, position,
                GetGlowMaterial(), surface, 2, 0.6f, 1.1f,
                new Color(0.55f, 0.12f, 0.02f, 0.35f), new Color(1f, 0.55f, 0.15f, 0.85f),
                true, 0.02f, rng);

            // Until the flame sheet is baked the fire is glow only; the bake starts here if no
            // settings change has started it yet.
            if (!FireFlipbook.Ready) FireFlipbook.BeginBake();
            else if (FireFlipbook.FlameSheet)
            {
                // Cards go on the first three points that hit, the centre first when its probe
                // hit.
                for (int index = 0; index < surface.Length && index < 3; index++)
                {
                    FlameCard card = CreateFlameCard(effect.Root.transform, surface[index].Point, ref rng);
                    if (card != null) effect.Flames.Add(card);
                }
            }
            // False when GroundDecals.Create gave null and no card was made. Then the effect keeps
            // the smoke lifetime.
            return effect.Glow != null || effect.Flames.Count > 0;
        }

        /// <summary>
        /// Returns null when the mesh, the shader or a usable material is missing.
        /// </summary>
        private static FlameCard CreateFlameCard(Transform parent, Vector3 point, ref uint rng)
        {
            Mesh mesh = GetCardMesh();
            Shader shader = Shader.Find("Sprites/Default");
            if (!mesh || !shader) return null;
            var material = new Material(shader)
            {
                name = "GalriBex_GroundFireFlame_Mat",
                hideFlags = HideFlags.DontSave,
                mainTexture = FireFlipbook.FlameSheet,
                color = Color.white
            };
            if (!IsUsableParticleMaterial(material))
            {
                // The unusable material is destroyed at once so it does not remain as an unused
                // object.
                Object.Destroy(material);
                return null;
            }
            // The scale shows one cell of the sheet; Age picks the cell through the offset.
            material.SetTextureScale("_MainTex", new Vector2(1f / FireFlipbook.TilesX, 1f / FireFlipbook.TilesY));

            var go = new GameObject("GalriBex_GroundFireFlame") { hideFlags = HideFlags.DontSave };
            // Passing true and then setting the world position places the card on the probed point
            // regardless of how the root is placed.
            go.transform.SetParent(parent, true);
            go.transform.position = point;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return new FlameCard
            {
                Transform = go.transform,
                Material = material,
                // Cards start on different frames so neighbouring flames do not move in step.
                FrameOffset = (int)(NextFloat(ref rng) * FireFlipbook.Frames),
                Height = Mathf.Lerp(0.45f, 0.9f, NextFloat(ref rng))
            };
        }

        /// <summary>
        /// A unit quad standing on its bottom edge: x -0.5..0.5, y 0..1.
        /// </summary>
        private static Mesh GetCardMesh()
        {
            // One mesh is shared by all cards.
            if (_cardMesh) return _cardMesh;
            var vertices = new Il2CppStructArray<Vector3>(4);
            vertices[0] = new Vector3(-0.5f, 0f, 0f);
            vertices[1] = new Vector3(0.5f, 0f, 0f);
            vertices[2] = new Vector3(0.5f, 1f, 0f);
            vertices[3] = new Vector3(-0.5f, 1f, 0f);
            var uvs = new Il2CppStructArray<Vector2>(4);
            uvs[0] = new Vector2(0f, 0f);
            uvs[1] = new Vector2(1f, 0f);
            uvs[2] = new Vector2(1f, 1f);
            uvs[3] = new Vector2(0f, 1f);
            var triangles = new Il2CppStructArray<int>(6);
            triangles[0] = 0; triangles[1] = 2; triangles[2] = 1;
            triangles[3] = 0; triangles[4] = 3; triangles[5] = 2;
            _cardMesh = new Mesh { name = "GalriBex_FlameCard_Mesh", hideFlags = HideFlags.DontSave };
            _cardMesh.SetVertices(vertices);
            _cardMesh.SetUVs(0, uvs);
            _cardMesh.SetTriangles(triangles, 0);
            // The bounds are set explicitly, with a small depth for the flat quad.
            _cardMesh.bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 0.1f));
            return _cardMesh;
        }

        /// <summary>
        /// A null result is not cached, so a missing shader is looked up again on the next call.
        /// </summary>
        private static Material GetSmokeMaterial() => _smokeMaterial ? _smokeMaterial
            : _smokeMaterial = CreateSpriteMaterial("GalriBex_ExplosionSmoke_Mat");

        private static Material GetSparkMaterial() => _sparkMaterial ? _sparkMaterial
            : _sparkMaterial = CreateSpriteMaterial("GalriBex_ExplosionSpark_Mat");

        private static Material GetGlowMaterial() => _glowMaterial ? _glowMaterial
            : _glowMaterial = CreateSpriteMaterial("GalriBex_GroundFireGlow_Mat");

        /// <summary>
        /// Sprites/Default multiplies the soft round texture by vertex and particle colour, so one
        /// texture serves smoke, sparks and the glow field. Null when the shader is missing.
        /// </summary>
        private static Material CreateSpriteMaterial(string name)
        {
            try
            {
                // Without the shader, null is returned; IsUsableParticleMaterial then rejects it
                // and renderers stay off.
                Shader shader = Shader.Find("Sprites/Default");
                if (!shader) return null;
                var material = new Material(shader)
                {
                    name = name,
                    hideFlags = HideFlags.DontSave,
                    mainTexture = GetPuffTexture(),
                    color = Color.white
                };
                return material;
            }
            catch
            {
                return null;
            }
        }

        private static Texture2D GetPuffTexture()
        {
            if (_puffTexture) return _puffTexture;
            const int size = 32;
            const float half = size / 2f;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "GalriBex_ExplosionPuff_Tex",
                hideFlags = HideFlags.DontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var pixels = new Il2CppStructArray<Color32>(size * size);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // dx and dy run from about -1 to 1 across the 32 pixel centres, so the rim of
                    // the inscribed circle is at distance 1.
                    float dx = (x + 0.5f - half) / half, dy = (y + 0.5f - half) / half;
                    float radial = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    // Smoothstep gives a soft edge that reaches zero at the rim.
                    radial = radial * radial * (3f - 2f * radial);
                    // RGB is white so the colour comes from the material and particles. For
                    // example, distance 0.5 gives radial 0.5, smoothstep 0.5 and alpha 128;
                    // corners get 0.
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(radial * 255f + 0.5f));
                }
            }
            texture.SetPixels32(pixels);
            // Mipmaps are not updated, and the texture stays readable.
            texture.Apply(false, false);
            _puffTexture = texture;
            return texture;
        }

        /// <summary>
        /// Material instances are not destroyed together with their GameObject, so the card
        /// materials are destroyed separately.
        /// </summary>
        private static void DestroyGroundFire(Effect effect)
        {
            effect.Glow?.Destroy();
            effect.Glow = null;
            foreach (FlameCard card in effect.Flames)
            {
                if (card.Material) Object.Destroy(card.Material);
                if (card.Transform) Object.Destroy(card.Transform.gameObject);
            }
            effect.Flames.Clear();
        }

        /// <summary>
        /// Exceptions during teardown are swallowed. Root is still cleared so later checks treat
        /// the effect as gone.
        /// </summary>
        private static void DestroyEffect(Effect effect)
        {
            if (effect == null) return;
            try
            {
                DestroyGroundFire(effect);
                if (effect.Root) Object.Destroy(effect.Root);
            }
            catch { }
            effect.Root = null;
        }

        private static bool IsFinite(Vector3 value) =>
            float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

        private static uint PositionSeed(Vector3 position)
        {
            // Hashes the position on a quarter-unit grid, so coordinates that round to the same
            // grid point give the same seed.
            uint seed = unchecked((uint)(Mathf.RoundToInt(position.x * 4f) * 73856093
                ^ Mathf.RoundToInt(position.y * 4f) * 19349663 ^ Mathf.RoundToInt(position.z * 4f) * 83492791));
            return seed == 0u ? 1u : seed;
        }

        /// <summary>
        /// xorshift32, so the same visual seed lays out the same fire on every peer.
        /// </summary>
        private static float NextFloat(ref uint state)
        {
            // A nonzero state stays nonzero under xorshift; the guard covers a zero state passed
            // in.
            state ^= state << 13; state ^= state >> 17; state ^= state << 5;
            if (state == 0u) state = 0x6D2B79F5u;
            // The low 24 bits divided by 2^24 give a value in [0, 1). For example, 0xFFFFFF gives
            // about 0.99999994.
            return (state & 0xFFFFFF) / 16777216f;
        }
    }
}
