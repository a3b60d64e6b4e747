/*
 * Exercises the medical quick menu the way a player would. A scripted button gesture opens the
 * menu; the right controller is then turned toward a named element and pulls its trigger for one
 * frame. Tests cover each binding's gesture, the effect of each supply slot on a left-leg wound,
 * and a running treatment being cut short by new damage or by movement.
 */
using DalvoRo.Modules.Medical;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>Self-treatment through the quick menu: its binding opens it, the other hand's laser picks a region tag and a supply.</summary>
[Collection("host")]
public sealed class MedicalTreatmentTests
{
    internal static Il2CppSLZ.Marrow.BaseController Pointer => GameHost.GameWorld.LocalRig.openControllerRig.rightController;

    /// <summary>Aims the pointing controller at a menu element and pulls its trigger once.</summary>
    internal static void Press(string element)
    {
        var menu = GameObject.Find("GalriBexMedicalQuickMenu").transform;
        var rect = menu.GetComponentsInChildren<RectTransform>(true).First(r => r.gameObject.name == element);
        // anchoredPosition is mapped through the menu root's transform, not through the element's
        // parent, to get the world point to aim at.
        Vector3 target = menu.TransformPoint(new Vector3(rect.anchoredPosition.x, rect.anchoredPosition.y, 0f));
        Pointer.transform.rotation = Quaternion.LookRotation(target - Pointer.transform.position, Vector3.up);
        // The held flag and the just-pressed flag are both set for one frame and then cleared. The
        // 30 frames that follow give the menu time to act on the press.
        Pointer._primaryInteractionButton = Pointer._primaryInteractionButtonDown = true;
        Host.Program.RunFrames(1);
        Pointer._primaryInteractionButton = Pointer._primaryInteractionButtonDown = false;
        Host.Program.RunFrames(30);
    }

    internal static void OpenWithBinding()
    {
        MedicalTests.Run("press LEFT X", "frames 60");
        Assert.True(MedicalQuickMenu.IsOpen);
    }

    [Theory]
    [InlineData(0, false, true, false, 1, true)]
    [InlineData(1, false, true, true, 1, true)]
    [InlineData(1, false, true, false, 10, false)]
    [InlineData(2, true, true, true, 1, true)]
    [InlineData(3, false, true, false, 40, true)]
    [InlineData(3, false, true, false, 10, false)]
    public void EachDashboardBindingOpensTheMenuWithItsOwnGesture(int cycles, bool rightHand, bool lower, bool upper, int heldFrames, bool opens)
    {
        HostFixture.BeginBehindTheLock();
        try
        {
            // Each cycle moves to the next binding. Binding 0 is a one-frame tap of the left lower
            // button. Binding 1 needs both left buttons, and the lower one held alone for 10
            // frames fails. Binding 2 needs both right buttons. Binding 3 needs the left lower
            // button held for 40 frames, and 10 frames fails.
            for (int i = 0; i < cycles; i++) MedicalQuickMenuBinding.CycleBinding();
            MedicalTests.Run($"press {(rightHand ? "RIGHT" : "LEFT")} {(lower ? "A" : "")}{(upper ? "B" : "")} {heldFrames}", "frames 60");
            Assert.Equal(opens, MedicalQuickMenu.IsOpen);
        }
        finally
        {
            MedicalQuickMenu.Close("test end");
            // Keeps cycling until four calls have been made in total, which the tests expect to
            // land back on the first binding; with 0 cycles nothing is called.
            for (int i = cycles; i > 0 && i < 4; i++) MedicalQuickMenuBinding.CycleBinding();
            Host.Program.RunFrames(45);
        }
    }

    [Theory]
    [InlineData(1, "[Medical] Bandage applied to Left Leg")]
    [InlineData(2, "[Medical] Splint applied to Left Leg")]
    [InlineData(3, "[Medical] Medkit applied to Left Leg")]
    [InlineData(4, "[Medical] Morphine administered")]
    [InlineData(5, "[Medical] Saline infused")]
    public void EachSupplyChosenInTheQuickMenuTreatsTheChosenRegion(int slot, string logged)
    {
        HostFixture.BeginBehindTheLock();
        MedicalProfile profile = MedicalModule.LocalProfile;
        try
        {
            MedicalTests.Run("hit LEFTLOWERLEG 20 Explosive");
            float trauma = profile.GetTrauma(MedicalBodyRegion.LeftLeg);
            OpenWithBinding();
            Press("TagFill_LeftLeg");
            Assert.Equal(MedicalBodyRegion.LeftLeg, MedicalTargeting.SelectedRegion);
            Press("SlotIcon_" + slot);
            Assert.True(MedicalTreatmentRunner.IsRunning);
            float lossBefore = profile.BloodLoss;
            // 460 frames, about 5 s, is long enough for any supply's treatment to finish.
            string output = MedicalTests.Run("frames 460");
            Assert.False(MedicalTreatmentRunner.IsRunning);
            Assert.Contains(logged, output);
            switch (slot)
            {
                // The expected effects match the region rules: the bandage takes 5 off and stops
                // the bleed, the splint gives ×0.55, the medkit gives ×0.65 and clears blood loss,
                // morphine restores movement and saline lowers blood loss.
                case 1: Assert.False(profile.HasActiveBleeding); Assert.Equal(trauma - 5f, profile.GetTrauma(MedicalBodyRegion.LeftLeg), 2); break;
                case 2: Assert.Equal(trauma * 0.55f, profile.GetTrauma(MedicalBodyRegion.LeftLeg), 2); break;
                case 3: Assert.Equal(trauma * 0.65f, profile.GetTrauma(MedicalBodyRegion.LeftLeg), 2); Assert.Equal(0f, profile.BloodLoss); break;
                case 4: Assert.True(profile.MorphineActive); Assert.Equal(1f, profile.MovementScalar); break;
                case 5: Assert.True(profile.BloodLoss < lossBefore); break;
            }
            // Unlike in a match, no kit counts appear, so the treatment drew on no limited supply.
            Assert.Equal("Medical supplies unlimited", MedicalModule.GetSupplyStatusLine());
        }
        finally
        {
            MedicalQuickMenu.Close("test end");
            MedicalTests.ResetProfile();
        }
    }

    [Theory]
    [InlineData("hit RIGHTLOWERLEG 1")]
    [InlineData("move 0 0 2")]
    public void NewDamageOrMovingAwayInterruptsATreatment(string interruption)
    {
        HostFixture.BeginBehindTheLock();
        try
        {
            MedicalTests.Run("hit LEFTLOWERLEG 20 Explosive");
            OpenWithBinding();
            Press("SlotIcon_1");
            Assert.True(MedicalTreatmentRunner.IsRunning);
            // Moving 2 m goes past the default 1.4 m move-cancel distance. Either interruption
            // stops the bandage before it applies, so the wound keeps bleeding.
            string output = MedicalTests.Run(interruption, "frames 300");
            Assert.False(MedicalTreatmentRunner.IsRunning);
            Assert.DoesNotContain("Bandage applied", output);
            Assert.True(MedicalModule.LocalProfile.HasActiveBleeding);
        }
        finally
        {
            MedicalQuickMenu.Close("test end");
            // Returns the rig to the origin after the movement case.
            MedicalTests.Run("move 0 0 0");
            MedicalTests.ResetProfile();
        }
    }
}
