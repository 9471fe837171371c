using System;
using System.IO;
using UnityEngine;

namespace AskaWolfPrototype.Example;

/// <summary>
/// Plays the host's part: the loader constructs the plug-in and calls Load, the game builds its world
/// and runs frames, and the player presses F10 and F8.
/// </summary>
public static class Program
{
    public static void Main()
    {
        BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "aska-fox-example");
        if (Directory.Exists(BepInEx.Paths.ConfigPath)) Directory.Delete(BepInEx.Paths.ConfigPath, true);
        new Plugin().Load();
        var world = new GameWorld();
        var player = world.Spawn(world.Definition(GameWorld.FoxDefinitionName));
        GameWorld.Step(30);
        Report("spawned as Fox", player);
        foreach (var label in new[] { "F10", "F10 again" })
        {
            EngineHost.Press(KeyCode.F10);
            GameWorld.Step(2);
            Report(label, player);
        }
        EngineHost.Press(KeyCode.F8);
        GameWorld.Step(2);
        Report("F8", player);
        world.Dispose();
    }

    private static void Report(string label, SSSGame.PlayerCharacter player)
    {
        var fox = GameWorld.FoxVisual(player);
        Console.WriteLine($"== {label}: fox visual shown={fox != null && fox.activeInHierarchy}, human renderers hidden={GameWorld.HumanHidden(player)}");
    }
}
