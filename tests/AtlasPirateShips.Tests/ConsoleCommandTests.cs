/*
 * Runs the debug console commands through the fixture's Run, which returns the printed lines. Each
 * test checks both the exact output text and the world state that follows: ships, crew and their
 * ZDO values. Other tests cover the permission rules, which refuse a client that is neither host
 * nor admin, and accept a cleanup RPC from a peer only once that peer's host name is on the admin
 * list. The last test forces a world with no ocean to check that a spawn fails with its own
 * message.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace AtlasPirateShips.Tests
{
    [Collection("game")]
    public sealed class ConsoleCommandTests
    {
        /// <summary>
        /// All seven boss keys, so the battle spawn has every tier open to it.
        /// </summary>
        private static readonly string[] AllBosses = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

        private readonly GameFixture _game;

        public ConsoleCommandTests(GameFixture game) { _game = game; }

        [Fact]
        public void SpawnExactTierPutsOneCrewedShipAheadAndPrintsTheSummary()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            List<string> output = _game.Run("pirates_spawn3", 2f);
            // The console message names the hull Longship, while the ZDO below stores VikingShip.
            Assert.Contains("Atlas Pirate Ships: forced tier 3 pirate on Longship.", output);
            Assert.Contains(output, line => line.StartsWith("Atlas Pirate Ships: spawned debug ship | Tier 3 | Ships: 1 |") && line.Contains("Hulls: Longship x1") && line.Contains("| Captains: "));
            PirateShipController ship = Assert.Single(GameFixture.Ships());
            ZDO zdo = GameFixture.Zdo(ship);
            Assert.True(zdo.GetBool("AtlasPirateShip"));
            Assert.Equal(3, zdo.GetInt("AtlasPirateTier"));
            Assert.Equal("VikingShip", zdo.GetString("AtlasPirateHull"));
            float distance = Vector3.Distance(ship.transform.position, player.transform.position);
            // The ship has to appear between 150 and 230 units from the player.
            Assert.InRange(distance, 150f, 230f);
            List<PirateCrewAnchor> crew = Object.FindObjectsByType<PirateCrewAnchor>(FindObjectsSortMode.None).ToList();
            // A tier 3 ship carries 2 to 5 crew, all tagged as crew, and at least one of them is a
            // captain.
            Assert.InRange(crew.Count, 2, 5);
            Assert.All(crew, member => Assert.True(GameFixture.Zdo(member).GetBool("AtlasPirateCrew")));
            Assert.Contains(crew, member => GameFixture.Zdo(member).GetBool("AtlasPirateCaptain"));
            Ship hull = ship.GetComponent<Ship>();
            // Every crew member has to stand on this very hull, not just near it.
            Assert.All(crew, member => Assert.Same(hull, member.GetComponent<Character>().GetStandingOnShip()));
        }

        [Fact]
        public void SpawnFleetPutsTwoToFourShipsOfOneFleet()
        {
            _game.StartWorld("defeated_eikthyr", "defeated_gdking");
            List<string> output = _game.Run("pirates_spawn_fleet", 2f);
            Assert.Contains(output, line => line.StartsWith("Atlas Pirate Ships: spawned debug fleet |"));
            PirateShipController[] ships = GameFixture.Ships();
            Assert.InRange(ships.Length, 2, 4);
            // All ships share one fleet id, so the distinct set has exactly one element.
            Assert.Single(ships.Select(ship => GameFixture.Zdo(ship).GetInt("AtlasPirateFleetId")).Distinct());
        }

        [Fact]
        public void SpawnBattlePutsFleetsOfDifferentFactions()
        {
            _game.StartWorld(AllBosses);
            List<string> output = _game.Run("pirates_spawn_battle", 2f);
            Assert.Contains(output, line => line.StartsWith("Atlas Pirate Ships: spawned debug pirate battle ("));
            PirateShipController[] ships = GameFixture.Ships();
            int fleets = ships.Select(ship => GameFixture.Zdo(ship).GetInt("AtlasPirateFleetId")).Distinct().Count();
            int factions = ships.Select(ship => GameFixture.Zdo(ship).GetString("AtlasPirateFaction")).Distinct().Count();
            Assert.InRange(fleets, 2, 3);
            // Each fleet has its own faction, so there are as many distinct factions as distinct
            // fleet ids.
            Assert.Equal(fleets, factions);
            Assert.All(ships, ship => Assert.True(GameFixture.Zdo(ship).GetInt("AtlasPirateTier") >= 2));
        }

        [Fact]
        public void SpawnBoardingGivesTheShipTheBoardingRole()
        {
            _game.StartWorld("defeated_eikthyr");
            _game.Run("pirates_spawn_boarding", 2f);
            PirateShipController ship = Assert.Single(GameFixture.Ships());
            Assert.True(GameFixture.Zdo(ship).GetBool("AtlasPirateBoardingRole"));
        }

        [Fact]
        public void CleanupRemovesEveryPirateAndHoldsAutomaticSpawns()
        {
            _game.StartWorld("defeated_eikthyr");
            _game.Run("pirates_spawn_fleet", 2f);
            int ships = GameFixture.Ships().Length;
            List<string> output = _game.Run("pirates_cleanup", 0.5f);
            // The count in the message has to equal the number of ships counted before the
            // cleanup.
            Assert.Contains(output, line => line.StartsWith("Atlas Pirate Ships: cleanup removed " + ships + " pirate ship(s)"));
            Assert.Empty(GameFixture.Ships());
            Assert.Empty(Object.FindObjectsByType<PirateCrewAnchor>(FindObjectsSortMode.None));
            // The cleanup also suspends automatic spawning, which pirates_spawntimer then reports.
            Assert.Contains(_game.Run("pirates_spawntimer"), line => line.Contains("Automatic spawning: SUSPENDED by pirates_cleanup"));
        }

        [Fact]
        public void CommandsRefuseAPlayerWhoIsNeitherHostNorAdmin()
        {
            _game.StartWorld("defeated_eikthyr");
            // Clearing both flags makes the local player neither host nor admin, so the command is
            // refused and no ship appears.
            ZNet.instance.m_isServer = false;
            ZNet.instance.m_isAdmin = false;
            Assert.Contains("Atlas Pirate Ships: this debug command requires the host or a server admin.", _game.Run("pirates_spawn1"));
            Assert.Empty(GameFixture.Ships());
        }

        [Fact]
        public void CleanupOrderedByAnotherPeerRunsOnlyForAnAdmin()
        {
            _game.StartWorld("defeated_eikthyr");
            _game.Run("pirates_spawn1", 2f);
            GameWorld.AddPeer(2002L, new Vector3(5f, 0f, 0f), true);
            ZNetPeer peer = ZNet.instance.GetPeer(2002L);
            // The first request comes from a peer that is not an admin, so the ship has to survive
            // it.
            ZRoutedRpc.instance.Receive(peer.m_uid, "AtlasPirates_Cleanup");
            _game.Step(0.5f);
            Assert.Single(GameFixture.Ships());
            // Adding the peer's host name to the admin list lets the same RPC clear the ship the
            // second time.
            ZNet.instance.m_adminList.Add(peer.m_socket.GetHostName());
            ZRoutedRpc.instance.Receive(peer.m_uid, "AtlasPirates_Cleanup");
            _game.Step(0.5f);
            Assert.Empty(GameFixture.Ships());
        }

        [Fact]
        public void SpawnFailsWithItsOwnMessageWithNoOceanNear()
        {
            _game.StartWorld("defeated_eikthyr");
            // Overrides the world generator's biome and sea depth so that the area around the
            // player does not count as open ocean.
            WorldGenerator.instance.m_biome = Heightmap.Biome.Meadows;
            WorldGenerator.instance.m_seaDepth = -5f;
            Assert.Contains("Atlas Pirate Ships: pirates_spawn2 failed. Move into/near open Ocean water and try again.", _game.Run("pirates_spawn2"));
            Assert.Empty(GameFixture.Ships());
        }
    }
}
