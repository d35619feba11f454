// The host: starts the stand-in world, loads the plug-in as the mod loader does, and runs the game's frames
// in real time while each line typed on standard input goes to the game's console.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        string[] globalKeys = Array.Empty<string>();
        float timeScale = 1f;
        string configFolder = Path.Combine(Environment.CurrentDirectory, "config");
        // Arguments are read in flag-value pairs, so a trailing flag with no value is ignored, and
        // any unknown flag prints usage and exits with code 2.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--keys":
                    globalKeys = args[i + 1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    break;
                case "--time-scale":
                    // Parsed with the invariant culture so "0.5" means the same on every system
                    // locale.
                    timeScale = float.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "--config":
                    configFolder = args[i + 1];
                    break;
                default:
                    Console.Error.WriteLine("usage: host [--keys defeated_eikthyr,...] [--time-scale N] [--config FOLDER]");
                    return 2;
            }
        }

        // Hooked before the world starts, so every line the terminal prints from then on reaches
        // standard output.
        Terminal.Printed += Console.WriteLine;
        GameWorld.Start(globalKeys);
        Assembly plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "AtlasPirateShips.dll"));
        Chainloader.LoadPlugins(plugin, configFolder);
        Terminal.InitTerminal();

        BlockingCollection<string> lines = new BlockingCollection<string>();
        // Runs in the background so a blocked ReadLine never keeps the process alive; at end of
        // input, CompleteAdding lets the loop below notice and stop.
        Thread reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lines.Add(line);
            }
            lines.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();

        Stopwatch clock = Stopwatch.StartNew();
        double last = 0.0;
        while (true)
        {
            // The 20 ms timeout paces the loop when nothing is typed, and only one line is handled
            // per pass.
            if (lines.TryTake(out string line, 20))
            {
                string typed = line.Trim();
                if (typed == "quit")
                {
                    break;
                }
                // The player's attack, as the game takes a mouse click.
                if (typed == "attack" || typed == "attack hull")
                {
                    Console.WriteLine(GameWorld.PlayerAttack(typed == "attack hull") ? "You attack." : "Nothing to attack within 40 m.");
                    // Skipping the frame here loses no time, because the next frame's step covers
                    // the time elapsed since the last one.
                    continue;
                }
                // The helm, as the game's keys: sail stop|back|slow|half|full, and turn <degrees>.
                string[] words = typed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 2 && words[0] == "sail")
                {
                    Console.WriteLine(GameWorld.SetSail(words[1]) ? "Sail set to " + words[1] + "." : "No ship under you, or no such sail setting.");
                    continue;
                }
                // Only a two-word "turn" line with a parsable number goes to the helm; anything
                // else falls through to the console.
                if (words.Length == 2 && words[0] == "turn" && float.TryParse(words[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float degrees))
                {
                    Console.WriteLine(GameWorld.Turn(degrees) ? "Turned " + words[1] + " degrees." : "No ship under you.");
                    continue;
                }
                GameWorld.Console.TryRunCommand(line);
            }
            else if (lines.IsCompleted)
            {
                break;
            }
            double now = clock.Elapsed.TotalSeconds;
            // Each step is capped at 0.1 s of real time before scaling, so a 0.3 s stall at time
            // scale 2 gives one 0.2 s game step and drops the rest; a zero time scale gives no
            // frames.
            float step = (float)Math.Min(0.1, now - last) * timeScale;
            last = now;
            if (step > 0f)
            {
                EngineLoop.Frame(step);
            }
        }
        GameWorld.Stop();
        return 0;
    }
}
