/*
 * Runs the built Host.dll under `dotnet` against a script in a throwaway game folder, optionally
 * with a config file written first. It returns stdout followed by stderr for the tests to search.
 * `Count` then counts occurrences of a string in that output.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace EasyKey.Tests;

/// <summary>Runs the built host on a script in a fresh game folder and returns what it printed.</summary>
public static class HostRun
{
    public static string Run(string script, string config = null, Action<string> prepare = null)
    {
        // Each call gets its own temporary folder, so runs never share config or state.
        var game = Directory.CreateTempSubdirectory("easykey-").FullName;
        try
        {
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
                // The config text is placed under an `[Easy Key]` section in the file the plugin
                // reads.
                File.WriteAllText(Path.Combine(game, "BepInEx", "config", "ixretro.easykey.cfg"), "[Easy Key]\n" + config);
            }
            prepare?.Invoke(game);
            var scriptPath = Path.Combine(game, "script.txt");
            File.WriteAllText(scriptPath, script);
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            start.ArgumentList.Add("--game");
            start.ArgumentList.Add(game);
            start.ArgumentList.Add(scriptPath);
            using var process = Process.Start(start);
            // Stderr is drained asynchronously while stdout is read to the end, so neither pipe
            // can fill up and stall the child.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            // Output has already been read to its end; this only waits for the exit, at most 60
            // seconds.
            process.WaitForExit(60_000);
            return output + error.Result;
        }
        finally
        {
            // The folder is removed recursively even when the run throws.
            Directory.Delete(game, true);
        }
    }

    /// <summary>How many times <paramref name="part"/> appears in <paramref name="text"/>.</summary>
    public static int Count(string text, string part)
    {
        var count = 0;
        // Occurrences are counted without overlap using ordinal search: in "aaaa", the part "aa"
        // counts 2, not 3.
        for (var at = text.IndexOf(part, StringComparison.Ordinal); at >= 0; at = text.IndexOf(part, at + part.Length, StringComparison.Ordinal))
            count++;
        return count;
    }
}
