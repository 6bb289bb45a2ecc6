// The start: plays the loader (BepInEx) and the game around the plug-in. It loads the plug-in as the
// loader does, then reads standard input, one line a frame, and prints what the plug-in logs and draws.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using GTFOCheckpointPrototype;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        Start(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "plugins"));
        string? line;
        while ((line = Console.ReadLine()) != null)
            Step(line);
    }

    /// <summary>The loader's part: the plug-ins folder, then the plug-in created and loaded.</summary>
    public static void Start(string pluginPath)
    {
        Paths.PluginPath = Path.GetFullPath(pluginPath);
        new GameObject("PlayerGuiLayer").AddComponent<PlayerGuiLayer>();
        new Plugin().Load();
    }

    /// <summary>The game's part: one typed line, then one frame.</summary>
    public static void Step(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string command = words.FirstOrDefault() ?? "";
        string rest = line.Trim().Substring(command.Length).Trim();
        KeyCode[] keys = Array.Empty<KeyCode>();
        if (command == "select")
            RundownManager.Current.MasterSelectActiveExpedition(rest);
        else if (command == "drop")
            Builder.Build();
        else if (command == "world" && rest.Length > 0)
            SNet_Capture.World = rest;
        else if (command == "world")
            Console.WriteLine($"world: {SNet_Capture.World}");
        else if (!TryParseKeys(words, out keys))
            Console.WriteLine($"unknown line: {line} (select LEVEL, drop, world [TEXT], or key names)");
        PlayerLoop.RunFrame(keys);
    }

    private static bool TryParseKeys(string[] words, out KeyCode[] keys)
    {
        keys = new KeyCode[words.Length];
        for (int i = 0; i < words.Length; i++)
            if (!Enum.TryParse(words[i], out keys[i]))
                return false;
        return true;
    }
}
