/*
 * Holds one captured map image as PNG bytes with its world centre, orthographic size, X/Z bounds,
 * pixel dimensions, status and identifying text.
 */
namespace DalvoRo.Modules.Diagnostics
{
    internal sealed class MatchMapSnapshot
    {
        internal byte[] Png;
        internal int PixelSize;
        internal float CentreX, CentreZ, OrthoSize;
        internal float MinX, MaxX, MinZ, MaxZ;
        internal int PixelWidth, PixelHeight;
        internal string CaptureStatus;
        internal string MapFingerprint;
        internal string PackageJson;
        internal string LevelName;
    }
}
