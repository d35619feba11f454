/*
 * Runs pirate behaviour at sea end to end. Each test starts a world with the given boss keys
 * through the shared GameFixture and spawns pirates with a console command. Some tests then force
 * ZDO fields, and all of them advance simulated time until a condition holds or a time limit runs
 * out. The assertions read the ship's networked ZDO values by their string keys, so they depend on
 * those exact key names and the numbers stored under them. Tests in the "game" collection do not
 * run in parallel, so they can take turns on one world.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AtlasPirateShips.Tests
{
    [Collection("game")]
    public sealed class AtSeaTests
    {
        private readonly GameFixture _game;

        public AtSeaTests(GameFixture game) { _game = game; }

        [Fact]
        public void ShipNoticesTheSailingPlayerAndRaisesItsAlert()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            ZDO ship = GameFixture.Zdo(_game.SpawnOne("pirates_spawn1"));
            // StepUntil returns false if the condition is still not met after 90 simulated
            // seconds. The message names state 2 as Threat.
            Assert.True(_game.StepUntil(() => ship.GetInt("AtlasPirateAlertState") >= 2, 90f), "the alert never rose to Threat");
            Assert.Equal(player.GetZDOID(), ship.GetZDOID("AtlasPirateTargetPlayerZdo"));
            // Any mode from 1 to 4 passes, so this test does not fix which approach the ship picks
            // once it has a target.
            Assert.InRange(ship.GetInt("AtlasPirateMovementMode"), 1, 4);
        }

        [Fact]
        public void RamThatTouchesThePlayersHullRecordsTheAttack()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            ZDO ship = GameFixture.Zdo(_game.SpawnOne("pirates_spawn2"));
            // Planned mode 1 with the boarding role cleared keeps the ship from boarding, so its
            // first contact with the player's hull has to be a ram.
            ship.Set("AtlasPiratePlannedMovementMode", 1);
            ship.Set("AtlasPirateBoardingRole", false);
            // Read before stepping, so the recorded victim can be checked against the hull the
            // player stood on at the start.
            Ship karve = player.GetStandingOnShip();
            Assert.True(_game.StepUntil(() => ship.GetZDOID("AtlasPirateAttackVictimZdo") != ZDOID.None, 120f), "no attack was recorded");
            Assert.Equal(1, ship.GetInt("AtlasPirateMovementMode"));
            // After a recorded hit, both the movement mode and the raised alert state are expected
            // to have settled on fixed values.
            Assert.Equal(3, ship.GetInt("AtlasPirateAlertState"));
            Assert.Equal(GameFixture.Zdo(karve).m_uid, ship.GetZDOID("AtlasPirateAttackVictimZdo"));
        }

        [Fact]
        public void RamBehindASlowPlayerShipKeepsNearItsPace()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            PirateShipController pirate = _game.SpawnOne("pirates_spawn2");
            GameFixture.Zdo(pirate).Set("AtlasPiratePlannedMovementMode", 1);
            GameFixture.Zdo(pirate).Set("AtlasPirateBoardingRole", false);
            GameWorld.SetSail("slow");
            Transform karve = player.GetStandingOnShip().transform;
            // A dot product above 0.95 means the two headings differ by less than about 18
            // degrees. A positive second dot means the karve lies ahead along its own forward
            // axis, so the pirate is astern of it.
            Assert.True(_game.StepUntil(() => Vector3.Dot(pirate.transform.forward, karve.forward) > 0.95f && Vector3.Dot(karve.position - pirate.transform.position, karve.forward) > 0f, 120f), "the ship never came up astern");
            _game.Step(4f);
            // After four more seconds, the pirate may sail at most 1.5 units per second faster
            // than the karve. For example, if the karve does 4, the pirate passes only up to 5.5.
            Assert.InRange(pirate.GetComponent<Rigidbody>().linearVelocity.magnitude, 0f, karve.GetComponent<Rigidbody>().linearVelocity.magnitude + 1.5f);
        }

        [Fact]
        public void BoardingShipLandsCrewOnThePlayersDeck()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            _game.SpawnOne("pirates_spawn_boarding");
            Ship karve = player.GetStandingOnShip();
            // Searched again on every poll, because crew can change state after the spawn. It
            // returns the first anchor whose ZDO marks it as boarded, or null.
            Func<PirateCrewAnchor> boarder = () => Object.FindObjectsByType<PirateCrewAnchor>(FindObjectsSortMode.None).FirstOrDefault(crew => GameFixture.Zdo(crew).GetBool("AtlasPirateCrewBoarded"));
            Assert.True(_game.StepUntil(() => boarder() != null, 120f), "no crew boarded");
            // Two more seconds let the boarder settle before the test checks which hull it stands
            // on.
            _game.Step(2f, 0.1f);
            Assert.Same(karve, boarder().GetComponent<Character>().GetStandingOnShip());
        }

        [Fact]
        public void PirateShipControlsAndStorageRefuseThePlayer()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            PirateShipController ship = _game.SpawnOne("pirates_spawn2");
            // Interact returns false, so a direct attempt at the helm is refused.
            Assert.False(ship.GetComponentInChildren<ShipControlls>().Interact(player, false, false));
            Assert.False(ship.GetComponentInChildren<Container>().Interact(player, false, false));
            // The RequestControl RPC with the player's user id checks the networked path too. Half
            // a second later, no ship may be under the player's control.
            ship.GetComponent<ZNetView>().InvokeRPC("RequestControl", player.GetZDOID().UserID);
            _game.Step(0.5f);
            Assert.Null(player.GetControlledShip());
        }

        [Fact]
        public void ShipThatLandsNoHitGivesUpAndRetreats()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            // Shortened so the give-up timer can fire inside the 45 seconds allowed below. The
            // finally block sets it back to 60 for later tests on the shared fixture.
            _game.Plugin.GiveUpWithoutHitSeconds.Value = 15f;
            try
            {
                ZDO ship = GameFixture.Zdo(_game.SpawnOne("pirates_spawn1"));
                Assert.True(_game.StepUntil(() => ship.GetInt("AtlasPirateAlertState") >= 2, 90f), "the ship never gave chase");
                // The player turns away and runs before the wind.
                Ship karve = player.GetStandingOnShip();
                // Points the karve along the vector from the first pirate ship to the karve, so it
                // turns directly away from the pursuer.
                karve.transform.rotation = Quaternion.LookRotation(karve.transform.position - GameFixture.Ships()[0].transform.position);
                karve.SetSpeed(Ship.Speed.Full);
                // Mode 3 is the retreat named in the failure message.
                Assert.True(_game.StepUntil(() => ship.GetInt("AtlasPirateMovementMode") == 3, 45f), "the ship did not retreat in time");
            }
            finally
            {
                _game.Plugin.GiveUpWithoutHitSeconds.Value = 60f;
            }
        }
    }
}
