/*
 * Uses reflection to call each private host-rule setter with a value, and checks the private field
 * in MilsimRules after the call. The field must hold the clamped value, and StateVersion must rise
 * only when the setter accepted the value. The setter is always called again in finally with the
 * old value, so later tests see the rules unchanged.
 */
using System.Reflection;
using DalvoRo.Modules.Milsim;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class MilsimRulesTests
{
    [Theory]
    [InlineData("CaptureRadius", "CaptureRadius", 120.0, 50.0)]
    [InlineData("CaptureHold", "CaptureHoldSeconds", 0.0, 1.0)]
    [InlineData("CaptureTicketsPerMinute", "CaptureTicketsPerMinute", 2.6, 3.0)]
    [InlineData("RespawnTokens", "RespawnTokensPerTeam", 5000.0, 999.0)]
    [InlineData("SpawnEnemyRadius", "SpawnEnemyRadius", -3.0, 0.0)]
    [InlineData("SpawnExclusionRadius", "SpawnExclusionRadius", 500.0, 200.0)]
    [InlineData("MaxTeamDifference", "MaxTeamDifference", 5.0, 3.0)]
    [InlineData("CaptureRadius", "CaptureRadius", double.NaN, double.NaN)]
    public void AHostRuleIsClampedStoredAndMarkedForSync(string setter, string rule, double value, double stored)
    {
        HostFixture.BeginBehindTheLock();
        var field = typeof(MilsimRules).GetField(rule, BindingFlags.Static | BindingFlags.NonPublic)!;
        // Only the two-parameter overload, value and result message, is taken.
        var method = typeof(MilsimModule).GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
            .Single(m => m.Name == "Set" + setter && m.GetParameters().Length == 2);
        // The test data is double, so each value is converted to the setter's own parameter type
        // before the call.
        object Arg(double v) => Convert.ChangeType(v, method.GetParameters()[0].ParameterType);
        object old = field.GetValue(null);
        int version = MilsimModule.StateVersion;
        // The null fills the out parameter's slot in the argument array.
        var args = new object[] { Arg(value), null };
        bool accepted = (bool)method.Invoke(null, args)!;
        try
        {
            // An expected value of NaN marks a refused call. The field must then keep its old
            // value, as in the last row, where a NaN radius is rejected. In the other rows, a
            // radius of 120 is stored as 50 and a hold of 0 as 1.
            Assert.Equal(!double.IsNaN(stored), accepted);
            Assert.Equal(double.IsNaN(stored) ? Convert.ToDouble(old) : stored, Convert.ToDouble(field.GetValue(null)), 3);
            Assert.Equal(accepted, MilsimModule.StateVersion > version);
        }
        finally { method.Invoke(null, new[] { Convert.ChangeType(old, method.GetParameters()[0].ParameterType), null }); }
    }
}
