using System;
using System.IO;
using UnityEngine;

namespace DraleVia.Example;

/// <summary>
/// Starts the plug-in in the stand-in world beside Jotunn, tames a wolf next to the player, shows
/// its hover text as the plug-in extends it, then presses the quick-follow key on it.
/// </summary>
public static class Program
{
    public static void Main()
    {
        using var world = new World(configPath: Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"));
        world.Load<Jotunn.Main>();
        world.Start();
        var wolf = world.Spawn("Wolf", new Vector3(4f, 0f, 0f));
        World.Tame(wolf);
        world.Player.m_hovering = wolf;
        world.Step(30);
        Console.WriteLine("Hover text:\n" + wolf.GetComponent<Character>().GetHoverText());
        // G is the default QuickFollow key.
        Engine.Press(KeyCode.G);
        world.Step(30);
        Console.WriteLine("Last message: " + world.Hud.m_messages[^1]);
    }
}
