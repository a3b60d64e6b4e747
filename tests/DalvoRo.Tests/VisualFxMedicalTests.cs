using DalvoRo.Modules.Medical;
using DalvoRo.Modules.VisualFX;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class VisualFxMedicalTests
{
    [Fact]
    public void AHitTintsTheScreenRedWithAColourFringeThatFadesWithinASecond()
    {
        HostFixture.BeginBehindTheLock();
        MedicalModule.ResetLocalProfile("test start");
        Host.Program.RunFrames(6 * 90); // effects of earlier tests fade
        try
        {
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
