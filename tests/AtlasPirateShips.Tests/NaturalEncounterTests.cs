/*
 * Tests of the natural encounter timer, read from the player's ZDO float
 * "AtlasPirateGroupTimerRemaining". The timer must roll between 30 and 240 s and count down while
 * sailing. When it runs out it spawns an encounter ahead of the ship. It slows in a storm, pauses
 * near a serpent, stays idle before Eikthyr is defeated and gives way to the pirates_spawn
 * command. Each test steps the game and compares the persisted value or the ship count before and
 * after.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace AtlasPirateShips.Tests
{
    [Collection("game")]
    public sealed class NaturalEncounterTests
    {
        private readonly GameFixture _game;

        public NaturalEncounterTests(GameFixture game) { _game = game; }

        private static int ShipCount() => GameFixture.Ships().Length;

        private static float PersistedRemaining(Player player) => player.GetComponent<ZNetView>().GetZDO().GetFloat("AtlasPirateGroupTimerRemaining");

        /// <summary>Steps the game until pirates appear, at most the given game seconds; returns the seconds it took.</summary>
        private float StepUntilPirates(float seconds)
        {
            float waited = 0f;
            // Steps 1 s at a time; the returned count equals the limit when nothing appeared, so
            // callers also check ShipCount.
            while (waited < seconds && ShipCount() == 0)
            {
                _game.Step(1f, 0.1f);
                waited += 1f;
            }
            return waited;
        }

        [Fact]
        public void TimerCountsDownWhileSailingAndSpawnsAnEncounterAhead()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            _game.Step(5f, 0.1f);
            float rolled = PersistedRemaining(player);
            Assert.InRange(rolled, 30f, 240f);
            float waited = StepUntilPirates(300f);
            Assert.True(ShipCount() > 0, "no natural encounter within 300 s");
            // The wait must fall between 10 s before and 30 s after the rolled value; for example,
            // a roll of 100 allows 90 to 130.
            Assert.InRange(waited, rolled - 10f, rolled + 30f);
            Assert.Contains(_game.Log, line => line.StartsWith("Spawned tier 1 pirate"));
            PirateShipController ship = GameFixture.Ships().First();
            Vector3 toShip = ship.transform.position - player.transform.position;
            Assert.InRange(toShip.magnitude, 150f, 230f);
            // The ship must be 150–230 m away and within 60° of the Karve's bow, since a dot
            // product above 0.5 means an angle under 60°.
            Assert.True(Vector3.Dot(toShip.normalized, player.GetStandingOnShip().transform.forward) > 0.5f, "the encounter is not ahead");
            _game.Step(3f, 0.1f);
            // Above 30, the bottom of the rolled range, shows that a fresh wait was rolled after
            // the spawn.
            Assert.True(PersistedRemaining(player) > 30f, "the timer was not rolled again");
        }

        [Fact]
        public void NothingSpawnsBeforeEikthyrAndTheLogSaysSoOnce()
        {
            _game.StartWorld();
            StepUntilPirates(300f);
            Assert.Equal(0, ShipCount());
            // Single requires the message to be logged exactly once over the whole 300 s.
            Assert.Single(_game.Log, line => line.Contains("Natural pirate encounters start once Eikthyr is defeated"));
        }

        [Fact]
        public void StormSlowsTheCountdownAsConfigured()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            // Only ThunderStorm is left among the ocean environments, so the storm rate applies.
            EnvMan.instance.m_oceanEnvironments.RemoveAll(entry => entry.m_env.m_name != "ThunderStorm");
            _game.Step(5f, 0.1f);
            float before = PersistedRemaining(player);
            _game.Step(20f, 0.1f);
            float after = PersistedRemaining(player);
            // At 0.8x over 20 s the timer should drop by 16 s, within ±2.5 s.
            Assert.InRange(before - after, 20f * 0.8f - 2.5f, 20f * 0.8f + 2.5f);
            Assert.Contains(_game.Run("pirates_spawntimer"), line => line.Contains("Ocean timer environment: ThunderStorm") && line.Contains("Countdown speed: 0.80x"));
        }

        [Fact]
        public void PiratesSpawnCommandBringsTheEncounterAtOnce()
        {
            _game.StartWorld("defeated_eikthyr");
            // Past the grace after a ship starts sailing, before the rolled wait runs out.
            _game.Step(25f, 0.1f);
            Assert.Equal(0, ShipCount());
            Assert.Equal(new[] { "Atlas Pirate Ships: natural encounter timer set to 0 for 1 sailing ship. Normal natural-spawn logic will handle the encounter." }, _game.Run("pirates_spawn"));
            Assert.True(StepUntilPirates(10f) < 10f, "the encounter did not follow the command");
        }

        [Fact]
        public void NearbySerpentPausesTheTimer()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            _game.Step(5f, 0.1f);
            // A Serpent ZDO is placed 60 m from the player and 2 m lower, then instantiated
            // through ZNetScene.
            ZDO serpent = ZDOMan.instance.CreateNewZDO(player.transform.position + new Vector3(60f, -2f, 0f), "Serpent".GetStableHashCode());
            ZNetScene.instance.CreateObject(serpent);
            _game.Step(5f, 0.1f);
            float before = PersistedRemaining(player);
            _game.Step(20f, 0.1f);
            // A change of −0.5 to 1.5 s over 20 s means the countdown effectively stood still.
            Assert.InRange(before - PersistedRemaining(player), -0.5f, 1.5f);
        }
    }
}
