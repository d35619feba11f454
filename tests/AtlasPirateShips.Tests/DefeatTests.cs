/*
 * Xunit tests that take a pirate ship and its crew to defeat and check what follows. The hull is
 * flagged as defeated, then breaks, sinks and is removed. A reward chest appears only when the
 * player gets credit for the kill, crew drop loot only when the player kills them, and a killed
 * captain is replaced. Each test starts a "defeated_eikthyr" world and spawns through a console
 * command. It then advances game time with Step and reads ZDO booleans between steps, so every
 * assertion depends on the total time stepped so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AtlasPirateShips.Tests
{
    [Collection("game")]
    public sealed class DefeatTests
    {
        /// <summary>
        /// Every item in the reward chest must have a drop prefab named in this list, so any other
        /// item fails the test.
        /// </summary>
        private static readonly string[] TierOneRewards = { "Coins", "Resin", "LeatherScraps", "Flint", "FineWood", "Feathers", "ArrowWood", "ArrowFlint" };

        private readonly GameFixture _game;

        public DefeatTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Searches all loaded Containers for the name "Pirate Spoils" and returns an empty list
        /// when there are none, which lets the no-credit test assert emptiness.
        /// </summary>
        private static List<Container> Spoils() =>
            Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Where(chest => chest.m_name == "Pirate Spoils").ToList();

        [Fact]
        public void HullDestroyedByThePlayerBreaksSinksAndLeavesTheSpoils()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            PirateShipController ship = _game.SpawnOne("pirates_spawn1");
            _game.Step(1f);
            ZDO zdo = GameFixture.Zdo(ship);
            // A 10000-damage hit with the player as attacker must defeat the hull at once and
            // record the player as the killer.
            ship.GetComponent<WearNTear>().Damage(GameFixture.Hit(player, 10000f));
            _game.Step(0.5f);
            Assert.True(zdo.GetBool("AtlasPirateHullDefeated"));
            Assert.True(zdo.GetBool("AtlasPirateHullKilledByPlayer"));
            // The checks are spaced at 3 s, 8 s and 23 s after the hit: broken with every collider
            // off, then sinking with one chest, then gone.
            _game.Step(2.5f);
            Assert.True(zdo.GetBool("AtlasPirateBroken"));
            Assert.All(ship.GetComponentsInChildren<Collider>(), collider => Assert.False(collider.enabled));
            _game.Step(5f);
            Assert.True(zdo.GetBool("AtlasPirateSinking"));
            Assert.True(zdo.GetBool("AtlasPirateRewardChestSpawned"));
            Container chest = Assert.Single(Spoils());
            Assert.True(GameFixture.Zdo(chest).GetBool("AtlasPirateRewardChest"));
            List<ItemDrop.ItemData> items = chest.GetInventory().GetAllItems();
            Assert.NotEmpty(items);
            // The chest must hold at least one item, and every item must be a tier-one reward.
            Assert.All(items, item => Assert.Contains(item.m_dropPrefab.name, TierOneRewards));
            _game.Step(15f);
            // Unity's overloaded == reports a destroyed object as null, which a plain null
            // assertion would not see; the ship's ZDO must also be gone.
            Assert.True(ship == null, "the wreck was not removed");
            Assert.Null(ZDOMan.instance.GetZDO(zdo.m_uid));
        }

        [Fact]
        public void HullDestroyedWithoutPlayerCreditLeavesNoChest()
        {
            _game.StartWorld("defeated_eikthyr");
            PirateShipController ship = _game.SpawnOne("pirates_spawn1");
            _game.Step(1f);
            ZDO zdo = GameFixture.Zdo(ship);
            // A null attacker gives no player credit; 10 s is past the 8 s by which the first test
            // already sees sinking.
            ship.GetComponent<WearNTear>().Damage(GameFixture.Hit(null, 10000f));
            _game.Step(10f);
            Assert.True(zdo.GetBool("AtlasPirateSinking"));
            Assert.False(zdo.GetBool("AtlasPirateHullKilledByPlayer"));
            Assert.Empty(Spoils());
        }

        [Fact]
        public void CrewKilledByThePlayerDropsLootAndByPiratesDropsNone()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            PirateShipController ship = _game.SpawnOne("pirates_spawn1");
            _game.Step(1f);
            // Crew are looked up under the ship first, and the whole scene is searched only when
            // none are parented there.
            Character[] crew = ship.GetComponentsInChildren<PirateCrewAnchor>().Select(anchor => anchor.GetComponent<Character>()).ToArray();
            if (crew.Length == 0)
            {
                crew = Object.FindObjectsByType<PirateCrewAnchor>(FindObjectsSortMode.None).Select(anchor => anchor.GetComponent<Character>()).ToArray();
            }
            Assert.True(crew.Length >= 2);
            // A crewman killed by another crewman must leave no ItemDrop anywhere in the scene.
            crew[0].Damage(GameFixture.Hit(crew[1], 10000f));
            _game.Step(1f);
            Assert.Empty(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
            crew[1].Damage(GameFixture.Hit(player, 10000f));
            _game.Step(1f);
            ItemDrop[] loot = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
            Assert.NotEmpty(loot);
            // Every drop after the player's kill must carry the AtlasPirateLoot flag.
            Assert.All(loot, drop => Assert.True(GameFixture.Zdo(drop).GetBool("AtlasPirateLoot")));
        }

        [Fact]
        public void KilledCaptainIsReplacedAfterFiveSeconds()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            _game.Run("pirates_spawn3", 2f);
            List<PirateCrewAnchor> crew = Object.FindObjectsByType<PirateCrewAnchor>(FindObjectsSortMode.None).ToList();
            // Single throws unless exactly one crewman is flagged as captain.
            PirateCrewAnchor captain = crew.Single(anchor => GameFixture.Zdo(anchor).GetBool("AtlasPirateCaptain"));
            captain.GetComponent<Character>().Damage(GameFixture.Hit(player, 10000f));
            // There is no captain at 3 s after the kill and exactly one by 7 s, so the replacement
            // must come between the two checks.
            _game.Step(3f);
            Assert.DoesNotContain(Object.FindObjectsByType<PirateCrewAnchor>(FindObjectsSortMode.None), anchor => GameFixture.Zdo(anchor).GetBool("AtlasPirateCaptain"));
            _game.Step(4f);
            Assert.Single(Object.FindObjectsByType<PirateCrewAnchor>(FindObjectsSortMode.None), anchor => GameFixture.Zdo(anchor).GetBool("AtlasPirateCaptain"));
        }
    }
}
