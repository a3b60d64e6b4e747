using UnityEngine;

namespace DalvoRo.Modules;

/// <summary>
/// One per-frame cached resolution of the player's view camera and head
/// position, shared by every Milsim module.
/// </summary>
internal static class GalriBexPlayer
{
    /// <summary>
    /// -1 never equals Frame, which starts at 0 and only increments, so the first query always
    /// resolves.
    /// </summary>
    private static int _resolvedFrame = -1;
    private static int _headFrame = -1;
    private static Camera? _camera;
    private static Vector3 _headPosition;
    private static bool _headValid;

    /// <summary>The player's active view camera; null outside a level.</summary>
    internal static Camera? MainCamera
    {
        get
        {
            var frame = GalriBexClock.Frame;

            // Unity's null check makes a destroyed camera re-resolve within the same frame. A null
            // result is queried again on every access.
            if (_resolvedFrame == frame && _camera)
                return _camera;

            _camera = Camera.main;
            _resolvedFrame = frame;

            return _camera;
        }
    }

    /// <summary>The player's head position, once per frame; false outside a level.</summary>
    internal static bool TryGetHeadPosition(out Vector3 position)
    {
        var frame = GalriBexClock.Frame;

        // A failed lookup is also cached for the frame. A camera that appears later in the same
        // frame is seen only after the next Tick.
        if (_headFrame == frame)
        {
            position = _headPosition;
            return _headValid;
        }

        _headFrame = frame;
        var camera = MainCamera;

        if (!camera)
        {
            _headValid = false;
            _headPosition = Vector3.zero;
            position = Vector3.zero;
            return false;
        }

        _headPosition = camera.transform.position;
        _headValid = true;
        position = _headPosition;

        return true;
    }

    /// <summary>Re-resolves the entity on the next query (level transitions make the caches stale).</summary>
    internal static void Invalidate()
    {
        _camera = null;
        _resolvedFrame = -1;
        _headFrame = -1;
        _headValid = false;
    }
}
