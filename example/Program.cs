// Plays Unity's part for Gate 0: builds in code the scene that the editor would hold, then runs the
// frame loop on commands read one a line, printing the screen after each.
using System;
using System.Collections.Generic;
using System.Globalization;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        BuildScene();
        PlayerLoop.RunFrame();
        Console.WriteLine(Screen());
        string line;
        while (!PlayerLoop.Quitting && (line = Console.ReadLine()) != null)
        {
            Run(line);
            Console.WriteLine(Screen());
        }
        PlayerLoop.DestroyScene();
    }

    // Returns the HUD object.
    public static GameObject BuildScene()
    {
        var manager = new GameObject("NetworkManager");
        var nm = manager.AddComponent<NetworkManager>();
        nm.NetworkConfig.NetworkTransport = manager.AddComponent<UnityTransport>();

        var player = Prefab("Player");
        player.AddComponent<ClientAuthTransform>();
        player.AddComponent<PlayerCombat>();
        var dummy = Prefab("Dummy");
        dummy.AddComponent<DummyEnemy>();

        var hudObject = new GameObject("HUD");
        var hud = hudObject.AddComponent<NetHud>();
        hud.PlayerPrefab = player;
        hud.EnemyPrefab = dummy;
        hud.EnemyCount = 3;
        hudObject.AddComponent<RelaySession>().Hud = hud;
        hudObject.AddComponent<RttLogger>();

        new GameObject("Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        return hudObject;
    }

    // No sprite is set: src/ makes its sprites at run time.
    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        // A prefab neither ticks nor draws until it is instantiated.
        PlayerLoop.Scene.Remove(go);
        go.AddComponent<SpriteRenderer>();
        go.AddComponent<NetworkObject>();
        return go;
    }

    public static void Run(string command)
    {
        var parts = command.Trim().Split(' ', 2);
        string arg = parts.Length > 1 ? parts[1].Trim() : "";
        switch (parts[0])
        {
            case "click": GUI.Click = arg; Frames(1); break;
            case "type": GUI.Typed = arg; Frames(1); break;
            case "keys":
                Input.Held.Clear();
                foreach (char c in arg.ToUpperInvariant())
                    if ("WASD".IndexOf(c) >= 0) Input.Held.Add(Enum.Parse<KeyCode>(c.ToString()));
                break;
            case "space": Input.Pressed.Add(KeyCode.Space); Frames(1); break;
            case "strike":
                var xy = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                Input.mousePosition = new Vector3(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture), 0f);
                Input.MouseDown = true;
                Frames(1);
                break;
            case "wait": Frames(int.Parse(arg)); break;
            case "quit": Application.Quit(); break;
            default: Console.WriteLine("commands: click TEXT | type TEXT | keys WASD | space | strike X Y | wait N | quit"); break;
        }
    }

    static void Frames(int count)
    {
        for (int i = 0; i < count && !PlayerLoop.Quitting; i++) PlayerLoop.RunFrame();
    }

    // The GUI lines of the last frame, then each drawn object: name, x, y and colour.
    public static string Screen()
    {
        var lines = new List<string>(GUI.Screen);
        foreach (var go in PlayerLoop.Scene)
        {
            var r = go.GetComponent<Renderer>();
            if (r == null) continue;
            var colour = r is SpriteRenderer s ? s.color : r.material.color;
            lines.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1:F2} {2:F2} {3}", go.name, go.transform.position.x, go.transform.position.y, colour));
        }
        return string.Join(Environment.NewLine, lines);
    }
}
