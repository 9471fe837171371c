using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AskaWolfPrototype.Example;
using BepInEx.Configuration;
using BepInEx.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AskaWolfPrototype.Tests;

/// <summary>
/// Loads the plug-in once per test process, as the loader does in the game. The settings file starts
/// with one value past its range, so the load shows the clamp.
/// </summary>
internal static class Host
{
    internal static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "aska-fox-tests-" + Environment.ProcessId);
    internal static string ConfigFile => Path.Combine(ConfigFolder, Plugin.Id + ".cfg");
    private static Plugin _plugin;

    internal static Plugin Load()
    {
        if (_plugin != null) return _plugin;
        Directory.CreateDirectory(ConfigFolder);
        File.WriteAllText(ConfigFile, "[Player combat]\nHeavyBiteBleedDuration = 100\n");
        BepInEx.Paths.ConfigPath = ConfigFolder;
        _plugin = new Plugin();
        _plugin.Load();
        return _plugin;
    }

    internal static List<(LogLevel Level, string Message)> Log => Load().Log.Lines;
}

/// <summary>
/// A test with its own game world, built through the example's GameWorld; settings it changes and
/// the world are put back afterwards.
/// </summary>
public abstract class WorldTest : IDisposable
{
    protected readonly GameWorld World;
    private readonly int _logStart;
    private readonly List<Action> _restore = new();

    protected WorldTest()
    {
        Host.Load();
        _logStart = Host.Log.Count;
        World = new GameWorld();
    }

    protected void Set<T>(ConfigEntry<T> entry, T value)
    {
        var old = entry.Value;
        _restore.Insert(0, () => entry.Value = old);
        entry.Value = value;
    }

    /// <summary>Lines logged since the test began.</summary>
    protected IEnumerable<string> Logged => Host.Log.Skip(_logStart).Select(l => l.Message);

    private protected static WolfVisual LocalVisual => Plugin.Behaviour.LocalCameraVisual;
    private protected static string Clip => LocalVisual.ClipName;

    /// <summary>Spawns the local player as the picker's Fox and runs frames until the fox is attached.</summary>
    protected SSSGame.PlayerCharacter SpawnFox()
    {
        var player = World.Spawn(World.Definition(GameWorld.FoxDefinitionName));
        GameWorld.Step(40);
        return player;
    }

    public void Dispose()
    {
        World.Dispose();
        foreach (var restore in _restore) restore();
        GameWorld.Step(2);
    }
}
