/*
 * Turns RenderSettings.fog off only while a chosen camera renders, then puts back the
 * environment's fog setting, including for cameras rendered nested inside that render. Harmony
 * prefixes on Camera.Render and URP's RenderCameraStack and RenderSingleCamera open a frame in
 * MapFogRenderState for each camera render. A shared postfix and finalizer close it and set fog to
 * what the enclosing frame needs. RenderWithoutFog opens a request keyed by camera instance ID,
 * renders, and then unwinds any frames still left open. The hooks do nothing unless a request is
 * open; if patching fails, the camera renders with fog untouched, and Shutdown is deferred while a
 * request is open.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace DalvoRo.Modules.Rendering;

internal static class MapFogRendering
{
    // FUSION CONTRACT: no network message, authority or scene object is used. If either
    // camera boundary is unavailable, map capture retains the inherited environment fog.
    private static readonly MapFogRenderState State = new MapFogRenderState();
    /// <summary>
    /// Makes Init run once. Shutdown clears it so that patching can happen again.
    /// </summary>
    private static bool _initialized;
    /// <summary>
    /// True only when all four patches were installed.
    /// </summary>
    private static bool _ready;
    /// <summary>
    /// Never reset, so only the first warning is ever logged.
    /// </summary>
    private static bool _warned;
    private static bool _shutdownRequested;
    /// <summary>
    /// Both are set around the RenderSettings write in ApplyRestore. If that write throws,
    /// _restorePending stays true and RenderWithoutFog retries with _restoreFog.
    /// </summary>
    private static bool _restorePending;
    private static bool _restoreFog;
    private static Harmony _harmony;

    internal static void Init()
    {
        if (_initialized)
            return;
        _initialized = true;
        var harmony = new Harmony("GalriBex.Rendering.MapFog");

        // Keep a strong reference while unpatching so an already-installed
        // camera boundary is cleaned up if a later patch fails during startup.
        _harmony = harmony;
        try
        {
            // Camera.Render takes no parameters. The three URP overloads are matched by exact
            // signature.
            Patch(harmony, typeof(Camera), "Render", Type.EmptyTypes, nameof(BeforeCamera));
            Patch(harmony, typeof(UniversalRenderPipeline), "RenderCameraStack",
                new[] { typeof(ScriptableRenderContext), typeof(Camera) }, nameof(BeforePipelineCamera));
            Patch(harmony, typeof(UniversalRenderPipeline), "RenderSingleCamera",
                new[] { typeof(ScriptableRenderContext), typeof(Camera) }, nameof(BeforePipelineCamera));
            Patch(harmony, typeof(UniversalRenderPipeline), "RenderSingleCamera",
                new[] { typeof(ScriptableRenderContext), typeof(CameraData), typeof(bool) }, nameof(BeforeCameraData));
            _ready = true;
            MelonLogger.Msg("[MapFog] Nested camera fog boundaries installed; native hook and visual acceptance require runtime testing");
        }
        catch (Exception e)
        {
            // Any failed patch removes the ones already installed, so the hooks never run partly
            // patched.
            _ready = false;
            try { harmony.UnpatchSelf(); } catch { }
            Warn("Camera boundaries unavailable; map captures retain environmental fog: " + e.Message);
        }
    }

    internal static void Shutdown()
    {
        // While a request is open, unpatching is postponed; RenderWithoutFog calls Shutdown again
        // after the last request ends.
        if (State.HasRequest)
        {
            _shutdownRequested = true;
            return;
        }
        _ready = false;
        try
        {
            _harmony?.UnpatchSelf();
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[MapFog] Boundary cleanup failed: " + e.Message);
        }
        _harmony = null;
        _initialized = false;
        _shutdownRequested = false;
    }

    /// <summary>
    /// Looks up the method by exact parameter types at any visibility, static or instance, and
    /// throws when it is missing so Init can fall back. Each target gets its own prefix plus the
    /// shared postfix and finalizer. After the postfix clears the token, the finalizer's Finish
    /// returns early.
    /// </summary>
    private static void Patch(Harmony harmony, Type type, string name, Type[] parameters, string prefix)
    {
        var method = type.GetMethod(name, System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.Static, null, parameters, null);
        if (method == null)
            throw new MissingMethodException(type.FullName, name);
        harmony.Patch(method,
            prefix: new HarmonyMethod(typeof(MapFogRendering), prefix),
            postfix: new HarmonyMethod(typeof(MapFogRendering), nameof(AfterCamera)),
            finalizer: new HarmonyMethod(typeof(MapFogRendering), nameof(FinalizeCamera)));
    }

    internal static void RenderWithoutFog(Camera camera)
    {
        if (!camera)
            return;
        Init();
        if (!_ready)
        {
            camera.Render();
            return;
        }

        // The render depth is recorded so that frames opened inside this render but never closed
        // can be unwound afterwards.
        var token = State.RequestMap(camera.GetInstanceID());
        int requestRenderDepth = State.RenderDepth;
        Exception cameraException = null;
        try
        {
            camera.Render();
        }
        catch (Exception e)
        {
            cameraException = e;
            throw;
        }
        finally
        {
            try
            {
                // Frames above the recorded depth are popped, and fog is set to whatever the
                // remaining stack requires.
                if (State.RenderDepth > requestRenderDepth)
                {
                    bool current = RenderSettings.fog;
                    State.RecoverToDepth(requestRenderDepth, current, out bool restore);
                    if (current != restore)
                        ApplyRestore(restore);
                }
                else if (_restorePending)
                {
                    // This case retries a restore whose RenderSettings write was interrupted
                    // earlier.
                    ApplyRestore(_restoreFog);
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[MapFog] Managed outer fog restoration failed: " + e.Message);
                // A restoration error is rethrown only when the render itself succeeded, so it
                // does not replace the camera's own exception.
                if (cameraException == null)
                    throw;
            }
            finally
            {
                // The request is always removed, and then a postponed Shutdown runs once no
                // request remains.
                State.EndRequest(ref token);
                if (_shutdownRequested && !State.HasRequest)
                    Shutdown();
            }
        }
    }

    private static void BeforeCamera(Camera __instance, out MapFogRenderState.Token __state)
    {
        Begin(__instance, out __state);
    }

    /// <summary>
    /// Harmony's __1 is the method's second argument, the Camera.
    /// </summary>
    private static void BeforePipelineCamera(Camera __1, out MapFogRenderState.Token __state)
    {
        Begin(__1, out __state);
    }

    private static void BeforeCameraData(CameraData __1, out MapFogRenderState.Token __state)
    {
        __state = default;
        // Checked before CameraData is touched, so that access only happens while a request is
        // open.
        if (!_ready || !State.HasRequest)
            return;
        try
        {
            Begin(__1?.camera, out __state);
        }
        catch (Exception e)
        {
            Warn("Could not inspect camera data for map fog: " + e.Message);
        }
    }

    /// <summary>
    /// For example, with fog on and the camera ID matching a request, desired is false and fog is
    /// switched off for this render. On an exception, Finish closes any frame that was opened.
    /// </summary>
    private static void Begin(Camera camera, out MapFogRenderState.Token token)
    {
        token = default;
        if (!_ready || !State.HasRequest)
            return;
        try
        {
            if (!camera)
                return;
            bool current = RenderSettings.fog;
            token = State.BeginCamera(camera.GetInstanceID(), current, out bool desired);
            if (current != desired)
                RenderSettings.fog = desired;
        }
        catch (Exception e)
        {
            Finish(ref token);
            Warn("Could not scope map fog: " + e.Message);
        }
    }

    private static void AfterCamera(ref MapFogRenderState.Token __state)
    {
        Finish(ref __state);
    }

    private static Exception FinalizeCamera(Exception __exception, ref MapFogRenderState.Token __state)
    {
        Finish(ref __state);
        // The exception is returned unchanged, so Harmony rethrows it after cleanup.
        return __exception;
    }

    /// <summary>
    /// Closes the token's frame and stores any needed restore in the token itself. If ApplyRestore
    /// throws, RestorePending stays true and the finalizer's call with the same state retries it.
    /// </summary>
    private static void Finish(ref MapFogRenderState.Token token)
    {
        if (token.Id == 0 && !token.RestorePending)
            return;
        try
        {
            if (token.Id != 0)
            {
                bool current = RenderSettings.fog;
                State.EndCamera(ref token, current, out bool restore);
                token.RestorePending = current != restore;
                token.RestoreFog = restore;
            }
            if (token.RestorePending)
            {
                ApplyRestore(token.RestoreFog);
                token.RestorePending = false;
            }
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[MapFog] Could not restore environmental fog; finalizer will retry: " + e.Message);
        }
    }

    private static void ApplyRestore(bool fog)
    {
        _restorePending = true;
        _restoreFog = fog;
        RenderSettings.fog = fog;
        _restorePending = false;
    }

    private static void Warn(string message)
    {
        if (_warned)
            return;
        _warned = true;
        MelonLogger.Warning("[MapFog] " + message);
    }
}

/// <summary>
/// Isolated nested-camera fog state. The methods mirror the Harmony
/// callbacks above.
/// </summary>
internal sealed class MapFogRenderState
{
    /// <summary>
    /// An Id of 0 means no frame or request is open. RestorePending and RestoreFog carry a restore
    /// that has not yet been written.
    /// </summary>
    internal struct Token
    {
        internal long Id;
        internal bool RestorePending;
        internal bool RestoreFog;
    }

    private struct Request
    {
        internal long Id;
        internal int CameraId;
    }

    private struct Frame
    {
        internal long Id;
        internal bool Suppressed;
    }

    /// <summary>
    /// There is one request per active RenderWithoutFog call, and requests may nest.
    /// </summary>
    private readonly List<Request> _requests = new List<Request>(2);
    /// <summary>
    /// A stack of camera renders currently in progress, innermost last.
    /// </summary>
    private readonly List<Frame> _frames = new List<Frame>(8);
    /// <summary>
    /// A single counter shared by requests and frames. It is pre-incremented, so 0 is never issued.
    /// </summary>
    private long _nextId;
    /// <summary>
    /// The fog value seen outside suppressed frames, which is the value restored when suppression
    /// ends.
    /// </summary>
    private bool _environmentFog;

    internal bool HasRequest => _requests.Count != 0;
    internal int RenderDepth => _frames.Count;

    internal Token RequestMap(int cameraId)
    {
        long id = ++_nextId;
        _requests.Add(new Request { Id = id, CameraId = cameraId });
        return new Token { Id = id };
    }

    /// <summary>
    /// Removes the matching request, newest first, and clears the token so a repeated call does
    /// nothing.
    /// </summary>
    internal void EndRequest(ref Token token)
    {
        if (token.Id == 0)
            return;
        for (int i = _requests.Count - 1; i >= 0; i--)
        {
            if (_requests[i].Id != token.Id)
                continue;
            _requests.RemoveAt(i);
            break;
        }
        token = default;
    }

    internal Token BeginCamera(int cameraId, bool currentFog, out bool desiredFog)
    {
        desiredFog = currentFog;
        if (!HasRequest)
            return default;
        // A fog value seen inside a suppressed frame is taken as the environment value only if it
        // is true, because false there may just be the suppression.
        if ((_frames.Count == 0 || !_frames[_frames.Count - 1].Suppressed) || currentFog)
            _environmentFog = currentFog;
        bool suppressed = false;
        for (int i = _requests.Count - 1; i >= 0; i--)
        {
            if (_requests[i].CameraId == cameraId)
            {
                suppressed = true;
                break;
            }
        }
        long id = ++_nextId;
        _frames.Add(new Frame { Id = id, Suppressed = suppressed });
        // For example, with the map frame suppressed and fog false, a nested non-map camera leaves
        // the environment value true, so desired becomes true and that camera renders with fog.
        desiredFog = !suppressed && _environmentFog;
        return new Token { Id = id };
    }

    internal void EndCamera(ref Token token, bool currentFog, out bool desiredFog)
    {
        desiredFog = currentFog;
        if (token.Id == 0)
            return;
        int last = _frames.Count - 1;
        // Only the top frame can be closed. An out-of-order end is ignored, and that frame stays
        // open for RecoverToDepth.
        if (last < 0 || _frames[last].Id != token.Id)
            return;
        if (!_frames[last].Suppressed || currentFog)
            _environmentFog = currentFog;
        _frames.RemoveAt(last);
        token = default;
        // Fog for the enclosing frame is off if that frame is suppressed, and otherwise equals the
        // environment value. For example, closing the map frame with no frames below gives the
        // environment value.
        desiredFog = (_frames.Count == 0 || !_frames[_frames.Count - 1].Suppressed) && _environmentFog;
    }

    internal void RecoverToDepth(int depth, bool currentFog, out bool desiredFog)
    {
        desiredFog = currentFog;
        while (_frames.Count > depth)
        {
            var token = new Token { Id = _frames[_frames.Count - 1].Id };
            // Each pop's desired fog is passed as the current fog of the next pop, as if every
            // frame had been closed in order.
            EndCamera(ref token, desiredFog, out desiredFog);
        }
        desiredFog = (_frames.Count == 0 || !_frames[_frames.Count - 1].Suppressed) && _environmentFog;
    }
}
