/*
 * Checks visual effects through the host: blood decals gated by the splatter switch, hidden grab
 * dots, fog-free map renders, per-scope render targets, snow marks and the red hit tint. Each test
 * changes shared static settings or creates objects, and restores or destroys them in finally, so
 * a failed assertion leaves later tests a clean world.
 */
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.VisualFX;
using Il2CppSLZ.Interaction;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VFX;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class VisualFxTests
{
    /// <summary>
    /// A blood decal is skipped while splatter is off and applies while it is on; a bullet-hole
    /// decal applies even with splatter off.
    /// </summary>
    [Theory]
    [InlineData("Blood_Splat_Decal", true, 0)]
    [InlineData("Blood_Splat_Decal", false, 1)]
    [InlineData("BulletHole_Concrete", true, 1)]
    public void BloodDecalsAreSkippedWhileSplatterIsOff(string material, bool off, int applied)
    {
        HostFixture.BeginBehindTheLock();
        WorldBloodModule.DisableBloodSplatter = off;
        var decal = new GameObject("Decal").AddComponent<DecalProjector>();
        // A suffix ' A' or ' B' is appended, so the blood check must hold for names that only
        // begin with the decal name.
        decal.decalMaterial = new Material(Shader.Find("Standard")) { name = material + (off ? " A" : " B") };
        try
        {
            decal.ApplyDecal();
            Assert.Equal(applied, decal.decalsApplied);
        }
        finally
        {
            // The switch is a static shared by every test, so it goes back to false whatever the
            // outcome.
            WorldBloodModule.DisableBloodSplatter = false;
            UnityEngine.Object.Destroy(decal.gameObject);
        }
    }

    [Fact]
    public void HiddenGrabDotsStopRenderingAndComeBackWhenShown()
    {
        HostFixture.BeginBehindTheLock();
        var item = new GameObject("Crate");
        var dot = new GameObject("Dot");
        dot.transform.SetParent(item.transform, false);
        var renderer = dot.AddComponent<MeshRenderer>();
        try
        {
            // Hiding is switched on before the InteractableIcon is added and its Awake called
            // directly. An icon made while hiding is on must still get its dot's renderer forced
            // off within two frames, and switching hiding off must restore that same renderer.
            GrabDotVisibilityModule.SetHideGrabDots(true);
            var icon = item.AddComponent<InteractableIcon>();
            icon.Awake();
            Host.Program.RunFrames(2);
            Assert.True(renderer.forceRenderingOff);
            GrabDotVisibilityModule.SetHideGrabDots(false);
            Host.Program.RunFrames(2);
            Assert.False(renderer.forceRenderingOff);
        }
        finally
        {
            GrabDotVisibilityModule.SetHideGrabDots(false);
            UnityEngine.Object.Destroy(item);
        }
    }

    [Fact]
    public void AMapCaptureRendersWithoutFogAndLeavesTheFogOn()
    {
        var camera = new GameObject("Map Camera").AddComponent<Camera>();
        // The previous fog setting is saved here and restored in finally.
        bool fog = RenderSettings.fog;
        RenderSettings.fog = true;
        try
        {
            DalvoRo.Modules.Rendering.MapFogRendering.RenderWithoutFog(camera);
            // One tuple checks three things at once: exactly one render, fog off during that
            // render, and fog on again afterwards.
            Assert.Equal((1, false, true), (camera.RenderCount, camera.LastRenderFog, RenderSettings.fog));
        }
        finally
        {
            RenderSettings.fog = fog;
            UnityEngine.Object.Destroy(camera.gameObject);
        }
    }

    [Fact]
    public void AScopeCameraGetsItsOwnTargetShownOnItsLens()
    {
        // A scope camera and a lens on one rifle share a render texture. After 200 frames the
        // camera must hold a different texture, and the lens material must show that same new one.
        HostFixture.BeginBehindTheLock();
        var rifle = new GameObject("Scoped Rifle");
        var target = new RenderTexture(256, 256, 16) { name = "ScopeRT" };
        var camera = new GameObject("Scope Camera").AddComponent<Camera>();
        camera.transform.SetParent(rifle.transform, false);
        camera.targetTexture = target;
        var lens = new GameObject("Lens").AddComponent<MeshRenderer>();
        lens.transform.SetParent(rifle.transform, false);
        lens.sharedMaterial = new Material(Shader.Find("Standard")) { mainTexture = target };
        try
        {
            Host.Program.RunFrames(200);
            Assert.NotSame(target, camera.targetTexture);
            Assert.Same(camera.targetTexture, lens.sharedMaterial.mainTexture);
        }
        finally { UnityEngine.Object.Destroy(rifle); }
    }

    [Theory]
    [InlineData(false)] // a blast leaves a crater
    [InlineData(true)]  // a bullet leaves a print where it strikes the ground
    public void OnASnowMapABlastOrABulletMarksTheSnow(bool shot)
    {
        HostFixture.BeginBehindTheLock();
        // The snow range is loaded, and the ground is named NML_Terrain with its top face at y 0;
        // finally reloads the test range so later tests do not start on snow.
        Host.Program.LoadLevel("Snow Range", "Host.SnowRange");
        var snow = new GameObject("NML_SnowLayer");
        var ground = new GameObject("NML_Terrain");
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        if (shot) ground.AddComponent<ImpactProperties>();
        // Only the bullet case adds ImpactProperties to the ground and builds a rifle 1.5 up,
        // pointing straight down.
        Gun gun = shot ? BulletFxTests.LoadedRifle("Snow Rifle", new Vector3(6f, 1.5f, 6f), Quaternion.LookRotation(Vector3.down)) : null;
        try
        {
            Host.Program.RunFrames(90);
            // The tile count is the third space-separated token of the status; for example "active
            // - 12 ..." gives 12.
            static int Tiles() => int.Parse(SnowTrails.Status.Split(' ')[2]);
            Assert.StartsWith("active - ", SnowTrails.Status);
            int prints = Tiles();
            if (shot) gun.Fire();
            else Host.Program.Run("explode 9 0.2 9 4");
            Host.Program.RunFrames(30);
            // The count must have grown 30 frames after the shot or the blast at (9, 0.2, 9).
            Assert.True(Tiles() > prints, SnowTrails.Status);
        }
        finally
        {
            if (gun) UnityEngine.Object.Destroy(gun.gameObject);
            UnityEngine.Object.Destroy(snow);
            UnityEngine.Object.Destroy(ground);
            Host.Program.LoadLevel("Test Range", "Host.TestRange");
            MedicalModule.ResetLocalProfile("test end");
            Host.Program.RunFrames(30);
        }
    }

    [Fact]
    public void AHitTintsTheScreenRedWithAColourFringeThatFadesWithinASecond()
    {
        HostFixture.BeginBehindTheLock();
        MedicalModule.ResetLocalProfile("test start");
        Host.Program.RunFrames(6 * 90); // effects of earlier tests fade
        try
        {
            // Nine frames after the hit the volume must show a red-only filter and a fringe above
            // 0.4. Red-only means red at 1, green below 0.9 and blue equal to green. Ninety frames
            // later both overrides must be inactive.
            Host.Program.Run("hit CHEST 30");
            Host.Program.RunFrames(9);
            Assert.Equal("URP post-process", VisualFXModule.ActiveBackendName);
            var profile = GameObject.Find("GalriBex_VisualFX_Volume").GetComponent<Volume>().sharedProfile;
            var colour = profile.components.OfType<ColorAdjustments>().Single();
            var fringe = profile.components.OfType<ChromaticAberration>().Single();
            Color filter = colour.colorFilter.value;
            Assert.True(colour.active && filter.r == 1f && filter.g < 0.9f && filter.b == filter.g, filter.ToString());
            Assert.True(fringe.active && fringe.intensity.value > 0.4f, fringe.intensity.value.ToString());
            Host.Program.RunFrames(90);
            Assert.False(colour.active);
            Assert.False(fringe.active);
        }
        finally
        {
            MedicalModule.ResetLocalProfile("test end");
            Host.Program.RunFrames(2);
        }
    }
}
