/*
 * Bakes two 640x896 RGBA atlases of 64 animation cells each by running a small grid fluid solve on
 * a worker task, then turns them into textures on a later call. BeginBake starts the solve only
 * from Idle and may first load an embedded 512x1024 flame atlas, in which case only the smoke
 * sheet comes from the solve. The worker passes its pixel arrays through static fields and then
 * moves the volatile state to Uploading or Failed. PumpUpload reacts only to those two states: it
 * uploads and sets Ready, or logs and falls back to Idle. Release destroys the textures and resets
 * everything to Idle so a new bake can start.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using DalvoRo.Modules.Diagnostics;

namespace DalvoRo.Modules.Combat
{
    // Bakes 8x8 flame and smoke flipbook atlases from a small fluid solve,
    // preferring an embedded flame atlas when it loads.
    internal static class FireFlipbook
    {
        /// <summary>
        /// Cells are filled row by row, so the 64 frames run left to right across 8 columns and
        /// then down 8 rows.
        /// </summary>
        internal const int TilesX = 8, TilesY = 8, Frames = TilesX * TilesY;
        /// <summary>
        /// One cell is also the solver's grid, so the full atlas is 640 by 896 pixels.
        /// </summary>
        private const int CellW = 80, CellH = 112;
        /// <summary>
        /// 80 / 112 is about 0.714, width over height.
        /// </summary>
        internal const float CellAspect = (float)CellW / CellH;
        private const int AtlasW = TilesX * CellW, AtlasH = TilesY * CellH;
        // Two solver substeps per captured cell; Jacobi passes per projection.
        private const int Substeps = 2, JacobiIterations = 24;
        // Warmup runs at full feed; capture keeps feeding until substep 86, then
        // the inlet fades over 32 substeps so the last cells burn out.
        private const int WarmupSubsteps = 90, FeedHoldEnd = 86, FeedFadeEnd = 118;

        /// <summary>
        /// The normal path is Idle, Solving, Uploading, Ready; Failed and any failed upload lead
        /// back to Idle, which allows a retry.
        /// </summary>
        private enum State { Idle, Solving, Uploading, Ready, Failed }

        /// <summary>
        /// The worker stores the pixel arrays before it writes Uploading, and volatile ordering
        /// lets PumpUpload see those arrays once it reads Uploading.
        /// </summary>
        private static volatile State _state = State.Idle;
        /// <summary>
        /// The pixel arrays exist only between the solve and the upload, and every exit from
        /// PumpUpload clears them.
        /// </summary>
        private static byte[] _flamePixels, _smokePixels;
        private static Texture2D _flameTexture, _smokeTexture;
        /// <summary>
        /// Holds the exception message from a failed solve until PumpUpload logs it.
        /// </summary>
        private static string _failure;
        // When the embedded flame atlas loads, it replaces the solved flame sheet.
        private static bool _externalFlame;

        // The solved cell is 80x112; the embedded atlas uses 64x128 cells.
        internal static float FlameCellAspect => _externalFlame ? 64f / 128f : CellAspect;
        internal static bool Ready => _state == State.Ready;
        internal static Texture2D FlameSheet => _flameTexture;
        internal static Texture2D SmokeSheet => _smokeTexture;

        /// <summary>
        /// Does nothing unless the state is Idle, so repeated calls while solving, uploading, ready
        /// or failed start no second bake.
        /// </summary>
        internal static void BeginBake()
        {
            if (_state != State.Idle) return;
            // A flame atlas that is already loaded and not destroyed is kept; otherwise
            // TryLoadExternalFlame is tried again, and after Release it always runs.
            _externalFlame = (_externalFlame && _flameTexture) || TryLoadExternalFlame();
            // The state is set before the task is queued, so a second call on the same thread
            // already sees Solving.
            _state = State.Solving;
            try
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        // The fixed seed drives the xorshift jitter, so every bake gives the same
                        // pixels.
                        var solver = new Solver(0x5EED1A7Eu);
                        solver.Run(out var flame, out var smoke);
                        _flamePixels = flame;
                        _smokePixels = smoke;
                        // Written last so that the pixel fields are already assigned when the
                        // state change becomes visible.
                        _state = State.Uploading;
                    }
                    catch (Exception ex) { _failure = ex.Message; _state = State.Failed; }
                });
            }
            catch (Exception ex) { _failure = ex.Message; _state = State.Failed; }
        }

        /// <summary>
        /// Creates Unity textures, so it must run on the thread that may create them. Only the
        /// Failed and Uploading states do any work here.
        /// </summary>
        internal static void PumpUpload()
        {
            if (_state == State.Failed)
            {
                // Going back to Idle lets a later BeginBake retry the solve.
                _state = State.Idle;
                MelonLogger.Warning("[Explosions] Fire flipbook bake failed (" + _failure +
                                    "); using fallback flame sprite");
                PerformanceDiagnostics.Increment("explosions.flipbook_bake_failed");
                _flamePixels = null; _smokePixels = null;
                return;
            }
            if (_state != State.Uploading) return;
            try
            {
                // With an embedded flame atlas, the solved flame pixels are dropped and the loaded
                // texture remains the flame sheet.
                if (!_externalFlame)
                    _flameTexture = Upload("GalriBex_FlameSheet_Tex", _flamePixels);
                // The smoke sheet always comes from the solve, even when the flame comes from the
                // embedded atlas.
                _smokeTexture = Upload("GalriBex_SmokeSheet_Tex", _smokePixels);
                _flamePixels = null; _smokePixels = null;
                // Upload returns null for a missing or wrongly sized array; in that case the bake
                // goes back to Idle instead of Ready.
                if (!_flameTexture || !_smokeTexture) { _state = State.Idle; return; }
                _state = State.Ready;
                PerformanceDiagnostics.Increment("explosions.flipbook_baked");
                // The telemetry records the frame count and which flame source was used.
                DiagnosticsTelemetry.Event("combat", "fire_flipbook_baked", "info",
                    Frames + " frames | flame=" + (_externalFlame ? "Unity Labs CC0 Flame03" : "solver fallback") + " | smoke=fluid solve");
            }
            catch (Exception ex)
            {
                // Upload throws when neither the raw path nor the per-pixel path works, and that
                // lands here.
                _state = State.Idle; _flamePixels = null; _smokePixels = null;
                MelonLogger.Warning("[Explosions] Fire flipbook upload failed: " + ex.Message);
            }
        }

        // 512x1024 RGBA atlas: 8x8 cells of 64x128.
        private static bool TryLoadExternalFlame()
        {
            // Declared outside the try so the catch can destroy a texture that was created before
            // the load failed.
            Texture2D texture = null;
            try
            {
                using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("DalvoRo.Resources.UnityLabsFlame03.png");
                // A missing resource is turned into an exception so that it takes the same
                // log-and-return-false path as a bad image.
                if (stream == null) throw new System.IO.FileNotFoundException("UnityLabsFlame03.png");
                using var ms = new System.IO.MemoryStream();
                stream.CopyTo(ms);
                // The 2x2 size is a placeholder: LoadImage resizes the texture to the decoded
                // image, and its third argument marks it non-readable.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // The size check guarantees 8x8 cells of 64x128, which is what FlameCellAspect
                // reports for the embedded atlas.
                if (!ImageConversion.LoadImage(texture, ms.ToArray(), true) ||
                    texture.width != 512 || texture.height != 1024)
                    throw new System.IO.InvalidDataException("Unexpected flame atlas");
                texture.name = "GalriBex_UnityLabsFlame03_Tex";
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                // DontSave keeps the texture out of scene saving and unused-asset unloading, so
                // only Release destroys it.
                texture.hideFlags = HideFlags.DontSave;
                _flameTexture = texture;
                return true;
            }
            catch (Exception ex)
            {
                // A Unity object tests false when it is null or destroyed, so only a texture that
                // was actually created gets destroyed.
                if (texture) UnityEngine.Object.Destroy(texture);
                MelonLogger.Warning("[Explosions] External flame unavailable; using solver: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns null unless the array holds exactly 640 * 896 * 4 = 2,293,760 bytes. The texture
        /// is created with mipmaps.
        /// </summary>
        private static Texture2D Upload(string name, byte[] rgba)
        {
            if (rgba == null || rgba.Length != AtlasW * AtlasH * 4) return null;
            var texture = new Texture2D(AtlasW, AtlasH, TextureFormat.RGBA32, true)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                anisoLevel = 2,
                hideFlags = HideFlags.DontSave
            };
            bool uploaded = false;
            try
            {
                // LoadRawTextureData takes the interop array here, so the managed bytes are copied
                // into it one element at a time.
                var raw = new Il2CppStructArray<byte>(rgba.Length);
                for (int i = 0; i < rgba.Length; i++) raw[i] = rgba[i];
                texture.LoadRawTextureData(raw);
                uploaded = true;
            }
            catch { uploaded = false; }
            // The fallback packs each group of four bytes into one Color32; for example, pixel 2
            // reads bytes 8 to 11.
            if (!uploaded)
            {
                // Fallback when the raw upload fails.
                try
                {
                    int count = AtlasW * AtlasH;
                    var pixels = new Il2CppStructArray<Color32>(count);
                    for (int i = 0; i < count; i++)
                    {
                        int o = i * 4;
                        pixels[i] = new Color32(rgba[o], rgba[o + 1], rgba[o + 2], rgba[o + 3]);
                    }
                    texture.SetPixels32(pixels);
                }
                catch (Exception ex)
                {
                    // The half-made texture is destroyed before the exception moves up to
                    // PumpUpload.
                    UnityEngine.Object.Destroy(texture);
                    throw new InvalidOperationException("neither raw nor per-pixel upload succeeded (" + ex.Message + ")");
                }
            }
            // Builds the mip chain and then makes the texture non-readable, which releases its
            // CPU-side copy.
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>
        /// Resets every field to its starting value, including the flag for the embedded flame, so
        /// the next BeginBake reloads the atlas and solves again.
        /// </summary>
        internal static void Release()
        {
            if (_flameTexture) UnityEngine.Object.Destroy(_flameTexture);
            if (_smokeTexture) UnityEngine.Object.Destroy(_smokeTexture);
            _flameTexture = null; _externalFlame = false; _smokeTexture = null;
            _flamePixels = null; _smokePixels = null; _failure = null;
            _state = State.Idle;
        }

        // Small 2D plume solve: a buoyant inlet at the base, semi-Lagrangian
        // advection, Jacobi pressure projection, vorticity confinement,
        // height-dependent cooling and a tapering plume mask. The flame and
        // smoke sheets both come from the same temperature and soot fields.
        private sealed class Solver
        {
            /// <summary>
            /// The grid has 80 x 112 = 8,960 cells indexed x + y * W, and y = 0 is the base row
            /// where the inlet sits.
            /// </summary>
            private const int W = CellW, H = CellH, N = W * H;
            private uint _random;
            /// <summary>
            /// Each field that is advected has a Next buffer: the step reads the old values, writes
            /// the Next buffer, then copies back.
            /// </summary>
            private readonly float[] _u = new float[N], _v = new float[N], _uNext = new float[N], _vNext = new float[N];
            private readonly float[] _temp = new float[N], _tempNext = new float[N];
            private readonly float[] _soot = new float[N], _sootNext = new float[N];
            private readonly float[] _pressure = new float[N], _pressureNext = new float[N], _divergence = new float[N], _curl = new float[N];

            /// <summary>
            /// xorshift stays at zero forever from a zero state, so a zero seed is replaced by 1.
            /// </summary>
            internal Solver(uint seed) { _random = seed == 0 ? 1u : seed; }

            /// <summary>
            /// Runs 90 warmup substeps at full feed, then 64 frames of 2 substeps each (128
            /// substeps), and captures every frame after its two substeps.
            /// </summary>
            internal void Run(out byte[] flame, out byte[] smoke)
            {
                flame = new byte[AtlasW * AtlasH * 4];
                smoke = new byte[AtlasW * AtlasH * 4];
                for (int i = 0; i < WarmupSubsteps; i++) Step(1f);
                int substep = 0;
                for (int frame = 0; frame < Frames; frame++)
                {
                    for (int part = 0; part < Substeps; part++) Step(CaptureFeed(substep++));
                    Capture(frame, flame, smoke);
                }
            }

            /// <summary>
            /// Forces come first, then velocity is advected and made divergence-free, and only then
            /// are temperature and soot carried by the projected velocity before they cool and the
            /// plume is narrowed.
            /// </summary>
            private void Step(float feed)
            {
                if (feed > 0f) Inject(feed);
                Buoyancy(); VorticityConfinement();
                Advect(_u, _uNext); Advect(_v, _vNext); Copy(_uNext, _u); Copy(_vNext, _v);
                Project();
                Advect(_temp, _tempNext); Copy(_tempNext, _temp);
                Advect(_soot, _sootNext); Copy(_sootNext, _soot);
                Cool(); Confine();
            }

            private static void Copy(float[] source, float[] destination)
            { Array.Copy(source, destination, source.Length); }

            /// <summary>
            /// Example: substep 85 gives 1, substep 102 gives 1 - 16/32 = 0.5, and substep 118 or
            /// later gives 0, so frames 59 to 63 get no feed at all.
            /// </summary>
            private static float CaptureFeed(int substep)
            {
                if (substep < FeedHoldEnd) return 1f;
                return substep < FeedFadeEnd ? 1f - (substep - FeedHoldEnd) / (float)(FeedFadeEnd - FeedHoldEnd) : 0f;
            }

            // One jittered elliptical inlet at the base of the cell, seeding
            // heat, soot and a little velocity.
            private void Inject(float fade)
            {
                // The centre moves up to ±3.2 cells around x = 40, and the radius falls between 16
                // and 20 cells.
                float cx = 40f + (NextFloat() - 0.5f) * W * 0.08f, cy = 6.16f, radius = W * (0.20f + 0.05f * NextFloat());
                // The box is clamped to columns 1 to W-2 so the border cells are never seeded.
                int minX = Math.Max(1, (int)(cx - radius) - 1), maxX = Math.Min(W - 2, (int)(cx + radius) + 1);
                int minY = 1, maxY = Math.Min(H - 2, (int)(cy + radius) + 1);
                for (int y = minY; y <= maxY; y++)
                    for (int x = minX; x <= maxX; x++)
                    {
                        // Dividing dy by 2.2 times the radius stretches the inlet ellipse
                        // vertically.
                        float dx = (x - cx) / radius, dy = (y - cy) / (radius * 2.2f);
                        float d = (float)Math.Sqrt(dx * dx + dy * dy); if (d >= 1f) continue;
                        // Smoothstep of 1 - d, so the injection fades to zero at the ellipse edge.
                        float b = 1f - d; b *= b * (3f - 2f * b);
                        int i = x + y * W;
                        float add = b * fade * 0.088f * (0.72f + 0.28f * NextFloat());
                        // Temperature is capped at 1.35 and soot at 1, so a long feed cannot grow
                        // the fields without bound.
                        _temp[i] = Math.Min(1.35f, _temp[i] + add);
                        _soot[i] = Math.Min(1f, _soot[i] + add * 0.42f);
                        _u[i] += (NextFloat() - 0.5f) * 0.22f * b; _v[i] += (0.04f + 0.08f * NextFloat()) * b;
                    }
            }

            private void Buoyancy()
            {
                for (int index = 0; index < N; index++)
                {
                    // Cold cells let soot sink slightly and damp both velocity components by 1.5%
                    // per substep.
                    float t = _temp[index]; if (t <= 0.0005f) { _v[index] -= _soot[index] * 0.004f; _v[index] *= 0.985f; _u[index] *= 0.985f; continue; }
                    // Hot cells speed up upward in proportion to temperature, with drag on v; for
                    // example, t = 1 and v = 0 gives +0.255.
                    _v[index] += 0.255f * t - 0.088f * _v[index];
                    _u[index] *= 0.945f;
                }
            }

            /// <summary>
            /// The curl is computed on the interior first; the force loop then stays two cells from
            /// the edge because it reads the curl of its neighbours.
            /// </summary>
            private void VorticityConfinement()
            {
                for (int y = 1; y < H - 1; y++)
                    for (int x = 1; x < W - 1; x++)
                    {
                        int i = x + y * W;
                        _curl[i] = (_v[i + 1] - _v[i - 1]) * 0.5f - (_u[i + W] - _u[i - W]) * 0.5f;
                    }
                for (int y = 2; y < H - 2; y++)
                    for (int x = 2; x < W - 2; x++)
                    {
                        int i = x + y * W;
                        float dx = (Math.Abs(_curl[i + 1]) - Math.Abs(_curl[i - 1])) * 0.5f;
                        float dy = (Math.Abs(_curl[i + W]) - Math.Abs(_curl[i - W])) * 0.5f;
                        // The 1e-5 term keeps the division finite where the curl magnitude is
                        // flat.
                        float length = (float)Math.Sqrt(dx * dx + dy * dy) + 1e-5f; dx /= length; dy /= length;
                        // The confinement strength rises with temperature and reaches its full 0.3
                        // at t = 0.625 and above.
                        float vorticity = 0.3f * Math.Min(1f, _temp[i] * 1.6f);
                        _u[i] += dy * _curl[i] * vorticity; _v[i] -= dx * _curl[i] * vorticity;
                    }
            }

            /// <summary>
            /// Traces back from each interior cell by one step of its velocity and samples the old
            /// field there. The cleared border is never written, so it stays zero.
            /// </summary>
            private void Advect(float[] field, float[] result)
            {
                Array.Clear(result, 0, result.Length);
                for (int y = 1; y < H - 1; y++)
                    for (int x = 1; x < W - 1; x++)
                    {
                        int i = x + y * W; float px = x - _u[i], py = y - _v[i];
                        result[i] = Sample(field, px, py);
                    }
            }

            private float Sample(float[] field, float px, float py)
            {
                // The clamp keeps the sample point within 0.5 to size-1.5, so x0 + 1 and y0 + 1
                // always index inside the grid.
                if (px < 0.5f) px = 0.5f; if (py < 0.5f) py = 0.5f;
                if (px > W - 1.5f) px = W - 1.5f; if (py > H - 1.5f) py = H - 1.5f;
                int x0 = (int)px, y0 = (int)py; float tx = px - x0, ty = py - y0;
                int i00 = x0 + y0 * W, i10 = i00 + 1, i01 = i00 + W, i11 = i01 + 1;
                float top = field[i00] + (field[i10] - field[i00]) * tx, bottom = field[i01] + (field[i11] - field[i01]) * tx;
                return top + (bottom - top) * ty;
            }

            /// <summary>
            /// Pressure is reset to zero every call and the border cells are never written, so the
            /// border pressure stays zero during all 24 Jacobi passes.
            /// </summary>
            private void Project()
            {
                for (int y = 1; y < H - 1; y++)
                    for (int x = 1; x < W - 1; x++)
                    {
                        int i = x + y * W;
                        _divergence[i] = (_u[i + 1] - _u[i - 1] + _v[i + W] - _v[i - W]) * 0.5f; _pressure[i] = 0f;
                    }
                for (int pass = 0; pass < JacobiIterations; pass++)
                {
                    for (int y = 1; y < H - 1; y++)
                        for (int x = 1; x < W - 1; x++)
                        {
                            int i = x + y * W;
                            // One Jacobi update: the average of the four neighbours minus a
                            // quarter of the divergence.
                            _pressureNext[i] = (_pressure[i - 1] + _pressure[i + 1] + _pressure[i - W] + _pressure[i + W] - _divergence[i]) * 0.25f;
                        }
                    Copy(_pressureNext, _pressure);
                }
                for (int y = 1; y < H - 1; y++)
                    for (int x = 1; x < W - 1; x++)
                    {
                        int i = x + y * W;
                        // Subtracting the central-difference pressure gradient removes most of the
                        // divergence that remains.
                        _u[i] -= (_pressure[i + 1] - _pressure[i - 1]) * 0.5f; _v[i] -= (_pressure[i + W] - _pressure[i - W]) * 0.5f;
                    }
            }

            // Heat decays faster with height; soot decays slowly, so smoke
            // lingers after the flame has cooled.
            private void Cool()
            {
                for (int y = 0; y < H; y++)
                {
                    // h runs from 0 at the base to about 0.99 in the top row.
                    float h = y / (float)H;
                    float heatLoss = 0.9805f - 0.055f * h;   // heat fades as it rises
                    // At the base heat is kept at 98.05% and loses 0.0011 per substep; near the
                    // top it is kept at about 92.6% and loses about 0.0045.
                    float heatSink = 0.0011f + 0.0034f * h;
                    for (int x = 0; x < W; x++)
                    {
                        int i = x + y * W;
                        float t = _temp[i];
                        if (t > 0f) { t *= heatLoss; t -= heatSink; _temp[i] = t > 0f ? t : 0f; }
                        float s = _soot[i];
                        // Soot loses 0.45% plus 0.0004 per substep, much less than heat, and is
                        // clamped at zero.
                        if (s > 0f) { s *= 0.9955f; s -= 0.0004f; _soot[i] = s > 0f ? s : 0f; }
                    }
                }
            }

            // Narrows the hot column with height so the plume tapers toward the top.
            private void Confine()
            {
                // Only temperature is narrowed; soot outside the column is left alone.
                for (int layer = 1; layer < H - 1; layer++)
                {
                    float profile = layer / (float)H;
                    // For example, halfWidth is about 27 cells near the base, about 12.9 at layer
                    // 56, and about 1 near the top.
                    float halfWidth = W * (0.012f + 0.33f * (float)Math.Pow(1f - profile, 1.15f));
                    for (int x = 0; x < W; x++)
                    {
                        float distance = Math.Abs((float)x + 0.5f - W * 0.5f);
                        if (distance <= halfWidth) continue;
                        // Past halfWidth the temperature is scaled by a squared factor that
                        // reaches zero 5.2 cells further out.
                        float f = 1f - (distance - halfWidth) / 5.2f;
                        if (f < 0f) f = 0f;
                        _temp[x + layer * W] *= f * f;
                    }
                }
            }

            private void Capture(int frame, byte[] flame, byte[] smoke)
            {
                // oy reverses the row order, so frame 0 lands in the highest pixel rows of the
                // buffer, which Unity's bottom-up raw data shows at the top of the texture.
                int column = frame % TilesX, row = frame / TilesX;
                int ox = column * CellW, oy = (TilesY - 1 - row) * CellH;
                for (int y = 0; y < H; y++)
                {
                    int dstRow = (oy + y) * AtlasW;
                    for (int x = 0; x < W; x++)
                    {
                        int i = x + y * W; int o = (dstRow + ox + x) * 4;
                        float t = _temp[i], s = _soot[i];
                        float fade = EdgeFade(x, y); t *= fade; s *= fade;
                        WriteFlame(flame, o, t);
                        WriteSmoke(smoke, o, s, t);
                    }
                }
            }

            private static float EdgeFade(int x, int y)
            {
                // The fade is 6 pixels wide at the sides and the base and 22 pixels wide at the
                // top, then smoothed by smoothstep.
                float fadeX = Math.Min(x, W - 1 - x) / 6f;
                float fadeY = Math.Min(y / 6f, (H - 1 - y) / 22f);
                float fade = Math.Min(1f, Math.Min(fadeX, fadeY));
                return fade <= 0f ? 0f : fade * fade * (3f - 2f * fade);
            }

            // Maps temperature through a four-band blackbody ramp; colour is
            // premultiplied by a soft temperature curve and alpha rises
            // smoothly with heat.
            private static void WriteFlame(byte[] target, int offset, float t)
            {
                // Near-zero temperature writes a fully transparent black texel.
                if (t <= 0.004f) { target[offset] = 0; target[offset + 1] = 0; target[offset + 2] = 0; target[offset + 3] = 0; return; }
                float temp = t > 1f ? 1f : t;
                float red, green, blue, alpha;
                // Example: t = 0.57 falls in the second band with k = 0.5, giving a colour of (1,
                // 0.715, 0.355) before scaling.
                if (temp > 0.72f)      { var k = (temp - 0.72f) / 0.28f; red = 1f; green = 0.88f + 0.11f * k; blue = 0.58f + 0.34f * k; }
                else if (temp > 0.42f) { var k = (temp - 0.42f) / 0.30f; red = 1f; green = 0.55f + 0.33f * k; blue = 0.13f + 0.45f * k; }
                else if (temp > 0.18f) { var k = (temp - 0.18f) / 0.24f; red = 1f; green = 0.20f + 0.35f * k; blue = 0.02f + 0.11f * k; }
                else                   { var k = temp / 0.18f;           red = 0.35f + 0.65f * k; green = 0.03f + 0.17f * k; blue = 0.008f + 0.012f * k; }

                // The colour is scaled by t^0.62, so it is premultiplied; the alpha is smoothstep
                // of 1.55t and reaches 1 at t of about 0.645.
                float alphaAmp = (float)Math.Pow(temp, 0.620f);
                alpha = temp * 1.55f; if (alpha > 1f) alpha = 1f; alpha = alpha * alpha * (3f - 2f * alpha);

                target[offset] = ToByte(red * alphaAmp);
                target[offset + 1] = ToByte(green * alphaAmp);
                target[offset + 2] = ToByte(blue * alphaAmp);
                target[offset + 3] = ToByte(alpha);
            }

            private static void WriteSmoke(byte[] target, int offset, float s, float t)
            {
                // Smoke shows where soot outlasts heat; residual heat tints it brown.
                float alpha = s * (1f - Math.Min(1f, t * 2.1f));
                // Alpha is zero where t is at least about 0.476, so smoke shows only where the
                // heat has mostly gone.
                if (alpha <= 0.004f) { target[offset] = 0; target[offset + 1] = 0; target[offset + 2] = 0; target[offset + 3] = 0; return; }
                float brown = Math.Min(1f, t * 3.4f);
                // Denser soot is darker: lum is 0.30 with no soot and 0.16 at full soot.
                float lum = 0.16f + 0.14f * (1f - s);
                target[offset] = ToByte(lum + brown * 0.30f);
                target[offset + 1] = ToByte(lum + brown * 0.16f);
                target[offset + 2] = ToByte(lum + brown * 0.05f);
                float a = alpha * 0.85f;
                target[offset + 3] = ToByte(a > 1f ? 1f : a);
            }

            private static byte ToByte(float value)
            {
                // Clamps to 0 to 1 and rounds to the nearest byte.
                return value <= 0f ? (byte)0 : value >= 1f ? (byte)255 : (byte)(value * 255f + 0.5f);
            }

            // xorshift32 so the bake is deterministic.
            private float NextFloat()
            {
                // Shifts of 13, 17 and 5; the low 24 bits are divided by 2^24, giving a value in
                // [0, 1).
                _random ^= _random << 13; _random ^= _random >> 17; _random ^= _random << 5;
                return (_random & 0xFFFFFF) / 16777216f;
            }
        }
    }
}
