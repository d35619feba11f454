/*
 * Tests of plugin start-up and console handling: the config file written with every key, a music
 * volume of 2, the control-blocking state, the registered pirates_ commands, and the replies when
 * no world is ready or a command is unknown.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Xunit;

namespace AtlasPirateShips.Tests
{
    [Collection("game")]
    public sealed class StartTests
    {
        private readonly GameFixture _game;

        public StartTests(GameFixture game) { _game = game; }

        [Fact]
        public void PluginLoadsTheHostWayWithItsConfigPatchesAndCommands()
        {
            string file = File.ReadAllText(Path.Combine(_game.ConfigFolder, "com.atlas.pirateships.cfg"));
            ConfigFile config = _game.Plugin.Config;
            Assert.True(config.Keys.Count >= 60);
            // The leading newline makes each key match only at the start of a line, as in
            // "\nPirateBattleMusicVolume = ".
            Assert.All(config.Keys, key => Assert.Contains("\n" + key.Key + " = ", file));
            Assert.Equal(2f, _game.Plugin.PirateBattleMusicVolume.Value);
            Assert.Contains("PirateBattleMusicVolume = 2", file);
            Assert.True(PirateHarmonyPatches.ControlsBlocked);
            string[] commands = { "pirates_spawn", "pirates_spawn1", "pirates_spawn7", "pirates_spawn_random", "pirates_spawn_boarding", "pirates_spawn_fleet", "pirates_spawn_battle", "pirates_spawntimer", "pirates_cleanup" };
            Assert.All(commands, name => Assert.True(Terminal.commands.ContainsKey(name), name));
        }

        [Fact]
        public void CommandBeforeAnyWorldSaysNoWorldIsReady()
        {
            // The world is stopped first, so the spawn command finds no local player.
            GameWorld.Stop();
            _game.Step(0.1f);
            Assert.Contains("Atlas Pirate Ships: no local player/world is ready.", _game.Run("pirates_spawn3"));
        }

        [Fact]
        public void SpawnTimerStatusSeesThePlayerAboardInOcean()
        {
            _game.StartWorld("defeated_eikthyr");
            string status = string.Join("\n", _game.Run("pirates_spawntimer"));
            Assert.Contains("Local player: aboard Karve | Ocean: yes", status);
            // Any unregistered command must be answered with an "Unknown command" line naming it.
            Assert.Contains("Unknown command: nonsense", _game.Run("nonsense"));
        }
    }
}
