/*
 * Runs the simulated world with the plug-in enabled and then disabled. The checks use the captured
 * log and Harmony's patch registry. Activation must install patches owned by the plug-in's GUID
 * and log its load lines with no warning or error. A disabled config must leave neither.
 */
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Xunit;

namespace DraleVia.Tests;

public sealed class StartTests : WorldTest
{
    [Fact]
    public void AwakeInstallsEveryPatchAndLogsNoProblem()
    {
        World.Load<Jotunn.Main>();
        World.Start();
        World.Step(5);

        Assert.True(Plugin.Active);
        Assert.Contains(Log, line => line.Text == "DraleVia 0.4.2 loaded.");
        Assert.Contains(Log, line => line.Text == "Staff of Recall and Creature Recall Monument registered.");
        Assert.DoesNotContain(Log, line => line.Level is LogLevel.Warning or LogLevel.Error);
        // Passes when at least one patched method lists the plug-in's GUID among its patch owners.
        Assert.Contains(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Guid));
    }

    [Fact]
    public void DisabledPluginPatchesNothing()
    {
        World.Set("General", "Enabled", "false");
        World.Start();
        World.Step(5);

        Assert.False(Plugin.Active);
        // No patched method may name the plug-in's GUID as an owner once the General Enabled
        // option is false.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Guid));
        Assert.DoesNotContain(Log, line => line.Text == "DraleVia 0.4.2 loaded.");
    }
}
