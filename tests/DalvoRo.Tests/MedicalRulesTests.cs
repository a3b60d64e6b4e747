/*
 * Pins the medical rules with table cases: the damage curve, how a hit becomes a wound, body part
 * to region mapping, and what each treatment does to one region. Further cases cover the merging
 * of close hits, a profile's trauma thresholds, profile-level treatment refusals and the preset
 * supply kits. These cases mostly call the rules directly with explicit timestamps, so each number
 * can be traced through a single call.
 */
using DalvoRo.Modules;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Medical;
using Il2CppSLZ.Marrow;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>The medical rules the damage intake, the simulation and the treatments rest on.</summary>
[Collection("host")]
public sealed class MedicalRulesTests
{
    /// <summary>
    /// Negative raw damage gives 0. A sniper rifle projectile gives 120 even at zero raw, while the
    /// sniper flag without a projectile gives 0. The projectile rows do not rise steadily: raw 5
    /// gives 37.76 but raw 20 gives 23.6.
    /// </summary>
    [Theory]
    [InlineData(-3f, false, false, 0f)]
    [InlineData(0.1f, false, false, 4.4f)]
    [InlineData(1f, false, false, 19.8f)]
    [InlineData(50f, false, false, 55f)]
    [InlineData(100f, false, false, 75f)]
    [InlineData(1f, true, false, 33.04f)]
    [InlineData(5f, true, false, 37.76f)]
    [InlineData(20f, true, false, 23.6f)]
    [InlineData(200f, true, false, 105f)]
    [InlineData(0f, true, true, 120f)]
    [InlineData(0f, false, true, 0f)]
    public void RawDamageIsNormalisedByItsCurve(float raw, bool projectile, bool sniper, float expected)
    {
        var weapon = sniper ? GalriBexWeaponType.SniperRifle : GalriBexWeaponType.Unknown;
        Assert.Equal(expected, MedicalRules.NormalizeDamage(raw, projectile, weapon), 3);
    }

    /// <summary>
    /// Trauma scales by region. Head 10 gives 13.5 (×1.35), LeftArm 70 gives 50.4 (×0.72), and
    /// RightLeg 30 and LeftLeg 120 give 23.4 and 93.6 (×0.78). A projectile of 110 to the head
    /// stops at 140, a zero hit still leaves 1 trauma, and every projectile row is a Gunshot.
    /// </summary>
    [Theory]
    [InlineData("Head", 10f, false, 13.5f, "Minor", "BluntTrauma", 0f)]
    [InlineData("Chest", 10f, true, 32f, "Moderate", "Gunshot", 0.264f)]
    [InlineData("Abdomen", 10f, true, 24f, "Moderate", "Gunshot", 0.264f)]
    [InlineData("LeftArm", 70f, false, 50.4f, "Severe", "Fracture", 0.12f)]
    [InlineData("RightLeg", 30f, false, 23.4f, "Moderate", "BluntTrauma", 0.12f)]
    [InlineData("Head", 110f, true, 140f, "Critical", "Gunshot", 0.26f)]
    [InlineData("LeftLeg", 120f, true, 93.6f, "Critical", "Gunshot", 0.65f)]
    [InlineData("Chest", 0f, false, 1f, "Minor", "BluntTrauma", 0f)]
    public void AHitBecomesAnInjuryByRegionAndSeverity(string region, float damage, bool projectile, float trauma, string severity, string type, float bleed)
    {
        MedicalInjury injury = MedicalRules.CreateInjury(new MedicalDamagePacket(Enum.Parse<MedicalBodyRegion>(region), damage, damage, "test", "test", projectile), 0f);
        Assert.Equal(trauma, injury.Trauma, 3);
        Assert.Equal(severity, injury.Severity.ToString());
        Assert.Equal(type, injury.Type.ToString());
        Assert.Equal(bleed, injury.BleedRate, 4);
    }

    [Theory]
    [InlineData(PlayerDamageReceiver.BodyPart.NECK, "Head")]
    [InlineData(PlayerDamageReceiver.BodyPart.BACK, "Chest")]
    [InlineData(PlayerDamageReceiver.BodyPart.STOMACH, "Abdomen")]
    [InlineData(PlayerDamageReceiver.BodyPart.RIGHTHAND, "RightArm")]
    [InlineData(PlayerDamageReceiver.BodyPart.LEFTFOOT, "LeftLeg")]
    [InlineData((PlayerDamageReceiver.BodyPart)999, "Chest")]
    public void BodyPartsMapToRegions(PlayerDamageReceiver.BodyPart part, string region)
    {
        // Neck counts as Head and back as Chest, and a value outside the enum falls back to Chest.
        Assert.Equal(region, MedicalDamageMapper.MapBodyPart(part).ToString());
    }

    [Theory]
    [InlineData("Bandage", "Chest", 27f, false)]
    [InlineData("Splint", "Chest", 32f, true)]
    [InlineData("Splint", "LeftLeg", 17.6f, true)]
    [InlineData("Medkit", "LeftLeg", 20.8f, false)]
    public void TreatmentsChangeAWoundByTheirRule(string treatment, string region, float trauma, bool stillBleeding)
    {
        // Each case starts from a moderate gunshot of 32 trauma bleeding 0.3. A bandage takes 5
        // off and stops the bleed. A splint leaves the chest untouched but cuts a leg to ×0.55
        // (17.6) without stopping the bleed. A medkit cuts a leg to ×0.65 (20.8) and stops the
        // bleed.
        var status = new MedicalBodyStatus(Enum.Parse<MedicalBodyRegion>(region));
        status.AddInjury(new MedicalInjury(status.Region, MedicalInjuryType.Gunshot, MedicalSeverity.Moderate, 32f, 0.3f, "test", "test", 0f));
        status.ApplyTreatment(Enum.Parse<MedicalTreatmentType>(treatment), 1f);
        Assert.Equal(trauma, status.Trauma, 3);
        Assert.Equal(stillBleeding, status.HasActiveBleeding);
    }

    [Theory]
    [InlineData(0.3f, 1, 80f)]
    [InlineData(0.4f, 2, 80f)]
    public void HitsOfOneTypeWithinAThirdOfASecondMergeIntoOneWound(float gap, int wounds, float trauma)
    {
        var status = new MedicalBodyStatus(MedicalBodyRegion.Chest);
        status.AddInjury(new MedicalInjury(MedicalBodyRegion.Chest, MedicalInjuryType.Gunshot, MedicalSeverity.Moderate, 40f, 0f, "a", "a", 0f));
        // At 0.3 s apart the two gunshots merge into one wound, and at 0.4 s they stay separate;
        // the summed trauma is 80 either way.
        status.AddInjury(new MedicalInjury(MedicalBodyRegion.Chest, MedicalInjuryType.Gunshot, MedicalSeverity.Moderate, 40f, 0f, "b", "b", gap));
        Assert.Equal(wounds, status.Injuries.Count);
        Assert.Equal(trauma, status.Trauma);
        for (int i = 0; i < 3; i++)
            status.AddInjury(new MedicalInjury(MedicalBodyRegion.Chest, MedicalInjuryType.BluntTrauma, MedicalSeverity.Severe, 60f, 0f, "c", "c", 10f + i));
        // Three more blunt wounds of 60 trauma, a second apart, bring the region to 160, not 260,
        // whichever way the first pair merged.
        Assert.Equal(160f, status.Trauma);
    }

    [Theory]
    [InlineData("Chest:55", "Critical")]
    [InlineData("Chest:80", "Incapacitated")]
    [InlineData("Chest:110", "Dead")]
    [InlineData("LeftLeg:70 RightLeg:50", "Critical")]
    [InlineData("LeftLeg:100 RightLeg:71", "Incapacitated")]
    [InlineData("Chest:80 Chest:1", "Incapacitated")]
    [InlineData("Head:1", "Dead")]
    public void TheProfileStateFollowsTraumaThresholds(string hits, string state)
    {
        var profile = new MedicalProfile("test", "Test");
        var settings = new MedicalSettings();
        float now = 0f;
        foreach (string hit in hits.Split(' '))
        {
            string[] parts = hit.Split(':');
            var region = Enum.Parse<MedicalBodyRegion>(parts[0]);
            float damage = float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
            // Leg hits pass damage / 0.78 as the second value, undoing the leg factor seen in the
            // injury cases (30 becomes 23.4).
            float multiplier = region is MedicalBodyRegion.LeftLeg or MedicalBodyRegion.RightLeg ? 0.78f : 1f;
            // Advancing now by one second per hit keeps every hit outside the 0.3 s merge window.
            profile.ApplyDamage(new MedicalDamagePacket(region, damage, damage / multiplier, "test", "test", false), settings, now += 1f);
        }
        // Single chest values put Critical at 55, Incapacitated at 80 and Dead at 110. Any head
        // hit kills, and a second chest hit of 1 after 80 still leaves Incapacitated.
        Assert.Equal(state, profile.State.ToString());
    }

    [Fact]
    public void TreatmentsOnAProfileFollowTheirRules()
    {
        var settings = new MedicalSettings();
        float now = GalriBexClock.Now;
        var profile = new MedicalProfile("test", "Test");
        // An unhurt profile refuses saline and revive. Morphine is accepted twice at 90 s a dose,
        // so it runs until now + 180.
        Assert.False(profile.ApplyTreatment(MedicalTreatmentType.Saline, null, settings, now, out string saline));
        Assert.Equal("Saline is not needed; blood volume is stable", saline);
        Assert.False(profile.ApplyTreatment(MedicalTreatmentType.Revive, null, settings, now, out _));
        Assert.True(profile.ApplyTreatment(MedicalTreatmentType.Morphine, null, settings, now, out _));
        Assert.True(profile.ApplyTreatment(MedicalTreatmentType.Morphine, null, settings, now, out _));
        Assert.Equal(now + 180f, profile.MorphineUntil);

        profile.ApplyDamage(new MedicalDamagePacket(MedicalBodyRegion.Chest, 85f, 85f, "test", "test", false), settings, now);
        Assert.Equal(MedicalState.Incapacitated, profile.State);
        // A medkit on the chest is accepted but leaves the profile Incapacitated. Revive then
        // moves it to Critical with chest trauma below the incapacitation threshold.
        Assert.True(profile.ApplyTreatment(MedicalTreatmentType.Medkit, MedicalBodyRegion.Chest, settings, now, out _));
        Assert.Equal(MedicalState.Incapacitated, profile.State);
        Assert.True(profile.ApplyTreatment(MedicalTreatmentType.Revive, null, settings, now, out _));
        Assert.Equal(MedicalState.Critical, profile.State);
        Assert.True(profile.GetTrauma(MedicalBodyRegion.Chest) < settings.ChestIncapacitatedTrauma);
    }

    [Theory]
    [InlineData("Medic", "6 4 3 4 4")]
    [InlineData("squad leader", "3 1 1 2 1")]
    [InlineData("Rifleman", "2 1 0 1 0")]
    public void PresetsCarryTheirMedicalKits(string preset, string counts)
    {
        MedicalSupplyRule rule = MedicalSupplyRule.LegacyDefaultsForPreset(preset);
        var types = new[] { MedicalTreatmentType.Bandage, MedicalTreatmentType.Splint, MedicalTreatmentType.Medkit, MedicalTreatmentType.Morphine, MedicalTreatmentType.Saline };
        // Counts are listed in the order bandage, splint, medkit, morphine, saline, and a default
        // rule resolves to the Rifleman kit.
        Assert.Equal(counts, string.Join(' ', types.Select(rule.Resolve)));
        Assert.Equal("2 1 0 1 0", string.Join(' ', types.Select(new MedicalSupplyRule().Resolve)));
        // Wire values clamp into -1..99: -7 becomes -1 and 150 becomes 99.
        Assert.Equal((-1, 99), (MedicalSupplyRule.ClampWireValue(-7), MedicalSupplyRule.ClampWireValue(150)));
    }
}
