// The host: the loader's part (game folder, BepInEx/config/<GUID>.cfg, the plugin's Load and
// Unload) and the game's part (one world, the frame loop, and the player's input read as a script
// from a file or standard input, one command a line). See the README for the commands.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Stubs;
using UnityEngine;

namespace Host;

/// <summary>
/// Unlike a running game, where Unity advances frames on its own, no frame passes here except
/// through the frames and tap commands. A key sent with down or up therefore shows in Input only on
/// the next frame. The plugin's Load and Unload are called directly, once each, rather than the
/// loader finding the plugin in a plugins folder.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        var gameDir = Directory.GetCurrentDirectory();
        string script = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--game" && i + 1 < args.Length) gameDir = args[++i];
            else script = args[i];
        }
        Paths.ConfigPath = Path.Combine(gameDir, "BepInEx", "config");
        Console.WriteLine($"[Message:BepInEx] game folder {Path.GetFullPath(gameDir)}");

        var world = new GameWorld(gameDir);
        var plugin = new AskaEasyKey.Plugin();
        Console.WriteLine("[Message:BepInEx] Loading [Easy Key 1.3.0]");
        plugin.Load();
        world.Build();

        var lines = script == null ? ReadAll(Console.In) : File.ReadAllLines(script);
        var unloaded = false;
        var number = 0;
        foreach (var raw in lines)
        {
            number++;
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            try
            {
                if (line == "unload") { Unload(plugin); unloaded = true; break; }
                Run(world, plugin, line);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or InvalidOperationException)
            {
                Console.WriteLine($"[host] line {number}: {line}: {e.Message}");
                return 2;
            }
        }
        if (!unloaded) Unload(plugin);
        return 0;
    }

    private static string[] ReadAll(TextReader reader) => reader.ReadToEnd().Split('\n');

    private static void Unload(AskaEasyKey.Plugin plugin)
    {
        var done = plugin.Unload();
        Console.WriteLine($"[Message:BepInEx] Unloaded [Easy Key] ({done})");
    }

    private static void Run(GameWorld world, AskaEasyKey.Plugin plugin, string line)
    {
        var space = line.IndexOf(' ');
        var command = space < 0 ? line : line[..space];
        var rest = space < 0 ? "" : line[(space + 1)..].Trim();
        switch (command)
        {
            case "spawn": world.Spawn(rest == "remote"); break;
            case "frames": Frames(int.Parse(rest)); break;
            case "down": World.Press(Key(rest)); break;
            case "up": World.Release(Key(rest)); break;
            case "tap":
                var parts = rest.Split(' ');
                World.Press(Key(parts[0]));
                Frames(parts.Length > 1 ? int.Parse(parts[1]) : 3);
                World.Release(Key(parts[0]));
                Frames(1);
                break;
            case "mouse":
                var xy = rest.Split(' ').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                World.MoveMouse(xy[0], xy[1]);
                break;
            case "point": world.Point(rest); break;
            case "face": world.Face(rest); break;
            case "open": world.Open(rest); break;
            case "type": TMPro.TMP_InputField.Type(rest); break;
            case "set": Set(plugin, rest); break;
            case "edit": Edit(plugin, rest); break;
            case "reload":
                plugin.Config.Reload();
                Console.WriteLine("[host] config file read again");
                break;
            case "show": world.Show(rest); break;
            case "game": world.Flag(rest); break;
            case "hand": world.Hand(rest); break;
            default: throw new FormatException($"unknown command '{command}'");
        }
    }

    private static void Frames(int count)
    {
        for (var i = 0; i < count; i++) World.Frame();
    }

    private static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);

    /// <summary>A setting changed while the game runs, as a configuration manager does.</summary>
    private static void Set(AskaEasyKey.Plugin plugin, string rest)
    {
        var (key, value) = Split(rest);
        var entry = plugin.Config.Find(key) ?? throw new ArgumentException($"no setting '{key}'");
        var parsed = entry.SettingType.IsEnum ? Enum.Parse(entry.SettingType, value, true)
            : Convert.ChangeType(value, entry.SettingType, CultureInfo.InvariantCulture);
        entry.GetType().GetProperty("Value").SetValue(entry, parsed);
        Console.WriteLine($"[host] {key} set to {value}");
    }

    /// <summary>The config file edited by hand: the setting's line gets the new value.</summary>
    private static void Edit(AskaEasyKey.Plugin plugin, string rest)
    {
        var (key, value) = Split(rest);
        var path = plugin.Config.ConfigFilePath;
        var lines = File.ReadAllLines(path)
            .Select(l => l.Split('=')[0].Trim() == key && !l.StartsWith('#') ? $"{key} = {value}" : l).ToArray();
        File.WriteAllLines(path, lines);
        Console.WriteLine($"[host] {Path.GetFileName(path)} edited: {key} = {value}");
    }

    private static (string, string) Split(string rest)
    {
        var at = rest.IndexOf(' ');
        if (at < 0) throw new FormatException("expected KEY VALUE");
        return (rest[..at], rest[(at + 1)..].Trim());
    }
}
