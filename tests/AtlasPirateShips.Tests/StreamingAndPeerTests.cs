/*
 * Tests of pirate ships as the world streams and players come and go. A ship must unload with its
 * crew past the kept radius and come back from the same ZDO, and stay loaded within 300 m. It must
 * pass to a nearby modded peer and on when that peer leaves, and stay with the local game when an
 * unmodded peer is aboard. The tests move the local player's Karve with MoveAwayFrom and add fake
 * peers through GameWorld. They then step the game and inspect ZDO owners and the loaded
 * components.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AtlasPirateShips.Tests
{
    [Collection("game")]
    public sealed class StreamingAndPeerTests
    {
        private readonly GameFixture _game;

        public StreamingAndPeerTests(GameFixture game) { _game = game; }

        /// <summary>Moves the player's ship so that it lies the given distance from a point, on the far side from it.</summary>
        private static void MoveAwayFrom(Player player, Vector3 point, float distance)
        {
            // Moving the Karve carries the player standing on it; only the horizontal direction
            // counts, and the Karve keeps its height. If the Karve is exactly at the point, the
            // zero vector normalises to zero and the Karve lands on the point.
            Ship karve = player.GetStandingOnShip();
            Vector3 away = karve.transform.position - point;
            away.y = 0f;
            karve.transform.position = new Vector3(point.x, karve.transform.position.y, point.z) + away.normalized * distance;
        }

        [Fact]
        public void ShipBeyondTheKeptRadiusUnloadsAndComesBackWithItsCrew()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            ZDO ship = GameFixture.Zdo(_game.SpawnOne("pirates_spawn1"));
            int crew = Object.FindObjectsByType<PirateCrewAnchor>(FindObjectsSortMode.None).Length;
            MoveAwayFrom(player, ship.GetPosition(), 500f);
            // At 500 m, after 1 s no ship or crew component may be loaded, yet the ship's ZDO must
            // remain.
            _game.Step(1f);
            Assert.Empty(GameFixture.Ships());
            Assert.Empty(Object.FindObjectsByType<PirateCrewAnchor>(FindObjectsSortMode.None));
            Assert.NotNull(ZDOMan.instance.GetZDO(ship.m_uid));
            MoveAwayFrom(player, ship.GetPosition(), 120f);
            _game.Step(2f);
            PirateShipController reloaded = Assert.Single(GameFixture.Ships());
            // The reloaded ship must be backed by the very same ZDO and the same number of crew,
            // which rules out a fresh spawn.
            Assert.Same(ship, GameFixture.Zdo(reloaded));
            Assert.Equal(crew, Object.FindObjectsByType<PirateCrewAnchor>(FindObjectsSortMode.None).Length);
            Assert.True(_game.StepUntil(() => ship.GetInt("AtlasPirateAlertState") >= 2, 60f), "the reloaded ship did not hunt again");
        }

        [Fact]
        public void CrewNearerThanTheirHullUnloadWithItAndComeBackAboard()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            PirateShipController pirate = _game.SpawnOne("pirates_spawn1");
            ZDO ship = GameFixture.Zdo(pirate);
            ZDO[] crew = Object.FindObjectsByType<PirateCrewAnchor>(FindObjectsSortMode.None).Select(GameFixture.Zdo).ToArray();
            // The player just beyond 300 m of the hull, on the side of the crewman farthest from its centre, who is still within it.
            Vector3 hull = pirate.transform.position;
            // Takes the crewman farthest from the hull centre. A crewman 8 m out puts the player
            // 304 m from the hull but 296 m from that crewman, who must still unload with the
            // hull.
            Vector3 side = crew.Select(zdo => zdo.GetPosition() - hull).Select(offset => new Vector3(offset.x, 0f, offset.z)).OrderByDescending(offset => offset.magnitude).First();
            Vector3 shift = hull + side.normalized * (300f + side.magnitude / 2f) - player.transform.position;
            player.GetStandingOnShip().transform.position += new Vector3(shift.x, 0f, shift.z);
            // Only x and z are shifted; a single 0.05 s step must already unload the ship.
            _game.Step(0.05f);
            Assert.Empty(GameFixture.Ships());
            MoveAwayFrom(player, ship.GetPosition(), 120f);
            _game.Step(2f);
            Assert.Single(GameFixture.Ships());
            Assert.Equal(crew.Length, Object.FindObjectsByType<PirateCrewAnchor>(FindObjectsSortMode.None).Length);
            // No crewman may be flagged AtlasPirateCrewReleased after coming back aboard.
            Assert.All(crew, zdo => Assert.False(zdo.GetBool("AtlasPirateCrewReleased")));
        }

        [Fact]
        public void ShipWithinThreeHundredMetresStaysLoaded()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            ZDO ship = GameFixture.Zdo(_game.SpawnOne("pirates_spawn1"));
            // 260 m is inside the 300 m radius the test name gives.
            MoveAwayFrom(player, ship.GetPosition(), 260f);
            _game.Step(2f);
            Assert.Same(ship, GameFixture.Zdo(Assert.Single(GameFixture.Ships())));
        }

        [Fact]
        public void ShipPassesToAModdedPlayerMuchCloserAndOnWhenThatPlayerLeaves()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            ZDO ship = GameFixture.Zdo(_game.SpawnOne("pirates_spawn1"));
            Vector3 at = ship.GetPosition();
            // The peer 5 m from the ship is far closer than the local player at 150 m, so the ship
            // and every crewman must pass to it within 5 s.
            GameWorld.AddPeer(2002L, at + new Vector3(5f, 0f, 0f), true);
            MoveAwayFrom(player, at, 150f);
            Assert.True(_game.StepUntil(() => ship.GetOwner() == 2002L, 5f), "the ship stayed with its far owner");
            Assert.All(Object.FindObjectsByType<PirateCrewAnchor>(FindObjectsSortMode.None), crew => Assert.Equal(2002L, GameFixture.Zdo(crew).GetOwner()));
            // The second peer is added before the first leaves, so a modded candidate exists when
            // the ship is orphaned.
            GameWorld.AddPeer(3003L, at + new Vector3(-20f, 0f, 0f), true);
            GameWorld.RemovePeer(2002L);
            Assert.True(_game.StepUntil(() => ship.GetOwner() == 3003L, 8f), "the orphaned ship was not handed on");
            Assert.Contains(_game.Log, line => line.StartsWith("A player disconnected; handed "));
            Assert.NotNull(ZDOMan.instance.GetZDO(ship.m_uid));
        }

        [Fact]
        public void RemotePlayerWithoutThePlugInAboardAPirateShipDoesNotTakeItOver()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            PirateShipController pirate = _game.SpawnOne("pirates_spawn1");
            Vector3 at = pirate.transform.position;
            MoveAwayFrom(player, at, 60f);
            // An unmodded peer is put at deck height and parented under the pirate ship, while the
            // local player stands 60 m away. Ownership must still stay with the local session.
            Player remote = GameWorld.AddPeer(2002L, new Vector3(at.x, pirate.GetComponent<Ship>().GetDeckHeight(), at.z), false);
            remote.transform.SetParent(pirate.transform, true);
            _game.Step(2f);
            Assert.Equal(ZDOMan.GetSessionID(), GameFixture.Zdo(pirate).GetOwner());
        }

        [Fact]
        public void RemoteModdedPlayerCountsAboardThroughTheShipVolumeUntilLeavingIt()
        {
            _game.StartWorld("defeated_eikthyr");
            // A second Karve at x = 40 carries a modded remote peer on its deck, so with the local
            // player's ship two occupied ships are counted.
            Ship other = Object.Instantiate(GameWorld.Prefab("Karve"), new Vector3(40f, ZoneSystem.m_waterLevel, 0f), Quaternion.identity).GetComponent<Ship>();
            Player remote = GameWorld.AddPeer(2002L, new Vector3(40f, other.GetDeckHeight(), 0f), true);
            _game.Step(1f);
            Assert.Contains(_game.Run("pirates_spawntimer"), line => line.Contains("Sailing state seen by this game: 2 eligible occupied ship(s)"));
            // Moving the peer 20 m along z and 1 m below the water puts him outside that ship's
            // volume, so the count drops to one.
            remote.transform.position = new Vector3(40f, ZoneSystem.m_waterLevel - 1f, 20f);
            _game.Step(1f);
            Assert.Contains(_game.Run("pirates_spawntimer"), line => line.Contains("Sailing state seen by this game: 1 eligible occupied ship(s)"));
        }
    }
}
