using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AtlasPirateShips;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace AtlasPirateShips.Tests
{
    /// <summary>
    /// The plug-in loaded once, the host's way: its patches and statics are process-wide, so every test shares it
    /// and starts a world of its own.
    /// </summary>
    public sealed class GameFixture
    {
        public GameFixture()
        {
            ConfigFolder = Path.Combine(Path.GetTempPath(), "atlas-pirates-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigFolder);
            // A hand-edited value beyond its range, read back by the first load.
            File.WriteAllText(Path.Combine(ConfigFolder, "com.atlas.pirateships.cfg"), "[7 - Visuals and Music]\nPirateBattleMusicVolume = 9\n");
            ManualLogSource.Output = TextWriter.Null;
            ManualLogSource.LogEvent += (level, source, message) => Log.Add(message);
            Terminal.Printed += line => Console.Add(line);
            Assembly assembly = typeof(AtlasPirateShipsPlugin).Assembly;
            Plugin = (AtlasPirateShipsPlugin)Chainloader.LoadPlugins(assembly, ConfigFolder).Single();
            Terminal.InitTerminal();
            // The music loads in a coroutine that runs with the first frames.
            Step(0.1f);
            StartupLog = Log.ToList();
        }

        /// <summary>What the plug-in logged while it loaded.</summary>
        public List<string> StartupLog { get; }

        public string ConfigFolder { get; }

        public AtlasPirateShipsPlugin Plugin { get; }

        public List<string> Log { get; } = new List<string>();

        public List<string> Console { get; } = new List<string>();

        /// <summary>Starts a new world with the given global keys, after the plug-in has seen the old one go; no frame has run in it yet.</summary>
        public Player StartWorld(params string[] globalKeys)
        {
            GameWorld.Stop();
            Step(0.1f);
            Player player = GameWorld.Start(globalKeys);
            // One seed for every world, so each test meets the same rolls (an encounter ahead, not astern).
            UnityEngine.Random.InitState(20261215);
            Log.Clear();
            Console.Clear();
            return player;
        }

        /// <summary>Types a console command and returns what the console printed for it over the next game seconds.</summary>
        public List<string> Run(string command, float seconds = 0f)
        {
            int start = Console.Count;
            GameWorld.Console.TryRunCommand(command);
            Step(seconds);
            return Console.Skip(start).ToList();
        }

        /// <summary>Steps the game until the condition holds, at most the given game seconds.</summary>
        public bool StepUntil(Func<bool> condition, float seconds)
        {
            for (float t = 0f; t < seconds && !condition(); t += 0.5f)
            {
                Step(0.5f, 0.1f);
            }
            return condition();
        }

        /// <summary>Types a spawn command and returns the one pirate ship it brought.</summary>
        internal PirateShipController SpawnOne(string command)
        {
            Run(command, 1f);
            return Ships().Single();
        }

        internal static PirateShipController[] Ships() => UnityEngine.Object.FindObjectsByType<PirateShipController>(FindObjectsSortMode.None);

        public static ZDO Zdo(Component component) => component.GetComponent<ZNetView>().GetZDO();

        /// <summary>A blow of the given damage, dealt by the attacker (null: by nobody).</summary>
        public static HitData Hit(Character attacker, float damage)
        {
            HitData hit = new HitData();
            hit.m_damage.m_blunt = damage;
            hit.SetAttacker(attacker);
            return hit;
        }

        public void Step(float seconds, float frame = 0.05f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += frame)
            {
                EngineLoop.Frame(frame);
            }
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
