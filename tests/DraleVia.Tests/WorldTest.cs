using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using DraleVia.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraleVia.Tests;

/// <summary>
/// Each test gets a fresh stand-in world and the log lines written while it runs. Static state the
/// plug-in keeps for the life of the game process is put back afterwards, since here one process
/// runs many games.
/// </summary>
public abstract class WorldTest : IDisposable
{
    protected readonly World World;
    protected readonly List<(LogLevel Level, string Text)> Log = new();

    protected WorldTest(bool server = true)
    {
        BepInEx.Logging.Logger.Written += Record;
        World = new World(server);
    }

    private void Record(LogLevel level, string source, string text) => Log.Add((level, text));

    public void Dispose()
    {
        World.Dispose();
        BepInEx.Logging.Logger.Written -= Record;
        TamedProgression.HealthSupported = true;
        Reset(typeof(ZephyrHealthBridge), "<Safe>k__BackingField", true);
        foreach (var field in new[] { "healthFactor", "supports", "configReady", "writeNative" })
            Reset(typeof(ZephyrHealthBridge), field, null);
        foreach (var field in new[] { "balrondPresent", "balrondEnabled", "balrondLevel", "standalone" })
            Reset(typeof(TamingExperience), field, null);
    }

    private static void Reset(Type type, string field, object value)
    {
        var info = type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic);
        info.SetValue(null, value ?? (info.FieldType.IsValueType ? Activator.CreateInstance(info.FieldType) : null));
    }
}
