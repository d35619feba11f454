/*
 * Checks crew combat settings on spawned pirates: the projectile speed multiplier, shots passing
 * allies of the same fleet, the player's melee reach on a boarded deck, and limits on bursts of
 * sound. Most tests spawn through a console command, find crew through their PirateCrewAnchor, and
 * drive attacks directly with StartAttack and a set look direction. Plugin settings changed by a
 * test are set back in finally blocks, because the fixture and its plugin are shared by every test
 * in the collection.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AtlasPirateShips.Tests
{
    [Collection("game")]
    public sealed class CombatTuningTests
    {
        private readonly GameFixture _game;

        public CombatTuningTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Returns the first crew member whose prefab name matches, or null if none does. The
        /// caller asserts on that null.
        /// </summary>
        private static Humanoid Crew(string prefab) =>
            Object.FindObjectsByType<PirateCrewAnchor>(FindObjectsSortMode.None).Select(anchor => anchor.GetComponent<Humanoid>()).FirstOrDefault(crew => Utils.GetPrefabName(crew.gameObject) == prefab);

        /// <summary>Waits until the crew is combat-ready and lets the given crew member shoot at a target; returns the projectile's speed over its first step.</summary>
        private float ShotSpeed(Humanoid shooter, Character target)
        {
            _game.Step(8f);
            shooter.StartAttack(target, false);
            // Single throws unless exactly one projectile exists. So the attack must launch its
            // shot at once, and no other projectile may be in the scene.
            Projectile shot = Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Single();
            Vector3 from = shot.transform.position;
            _game.Step(0.02f, 0.02f);
            // Distance over one 0.02 s step. For example, 0.6 units gives 0.6 / 0.02 = 30 units
            // per second.
            return Vector3.Distance(from, shot.transform.position) / 0.02f;
        }

        [Fact]
        public void PirateSurtlingFireballLeavesAtItsSpeedTimesTheMultiplier()
        {
            Player player = _game.StartWorld("defeated_eikthyr", "defeated_gdking");
            _game.Run("pirates_spawn3", 1f);
            Humanoid surtling = Crew("Surtling");
            Assert.NotNull(surtling);
            // Set only after the spawn and just before the shot. The expected 29–31 with
            // multiplier 2 implies a base speed near 15.
            _game.Plugin.SurtlingProjectileSpeedMultiplier.Value = 2f;
            try
            {
                Assert.InRange(ShotSpeed(surtling, player), 29f, 31f);
            }
            finally
            {
                // Put back to 1.45 so later tests on the shared plugin see that value.
                _game.Plugin.SurtlingProjectileSpeedMultiplier.Value = 1.45f;
            }
        }

        [Fact]
        public void ProjectileOfOneFleetPassesThroughItsAlly()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            _game.Run("pirates_spawn_fleet", 1f);
            PirateCrewAnchor[] crew = Object.FindObjectsByType<PirateCrewAnchor>(FindObjectsSortMode.None);
            Humanoid shooter = crew[0].GetComponent<Humanoid>();
            // The ally is on a different ship (a different root transform) and more than 5 units
            // away, so the shot has to cross from one hull of the fleet to another.
            Humanoid ally = crew.Select(anchor => anchor.GetComponent<Humanoid>()).First(other => other.transform.root != shooter.transform.root && Vector3.Distance(other.transform.position, shooter.transform.position) > 5f);
            float health = ally.GetHealth();
            _game.Step(8f);
            // The shooter aims at where its ally will be, as a stray shot across the fleet would fly.
            Vector3 before = ally.transform.position;
            _game.Step(0.1f, 0.02f);
            // The ally's velocity is estimated from its movement over 0.1 s.
            Vector3 allyVelocity = (ally.transform.position - before) / 0.1f;
            Vector3 eye = shooter.transform.position + Vector3.up * 1.5f;
            // The aim leads the target by the flight time, which is distance divided by 40. At 20
            // units this is 0.5 s of the ally's motion ahead. The offset of 0.9 aims at body
            // height, against the shooter's 1.5 eye height.
            Vector3 aim = ally.transform.position + Vector3.up * 0.9f + allyVelocity * (Vector3.Distance(ally.transform.position, eye) / 40f);
            // A projectile weapon has to be equipped, or the attack would be melee.
            shooter.EquipItem(shooter.GetInventory().GetAllItems().First(item => item.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile));
            shooter.m_lookDir = (aim - eye).normalized;
            // A null target leaves aiming to m_lookDir set just above.
            Assert.True(shooter.StartAttack(null, false));
            _game.Step(3f, 0.02f);
            // Health unchanged after three seconds means the shot did no damage to a member of its
            // own fleet.
            Assert.Equal(health, ally.GetHealth());
            Assert.False(ally.IsDead());
        }

        [Fact]
        public void PlayersSwingOnDeckReachesABoarderAndTheDeckCollidersComeBack()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            _game.Run("pirates_spawn_boarding", 1f);
            Func<PirateCrewAnchor> boarder = () => Object.FindObjectsByType<PirateCrewAnchor>(FindObjectsSortMode.None).FirstOrDefault(crew => crew.GetComponent<ZNetView>().GetZDO().GetBool("AtlasPirateCrewBoarded"));
            // Polls every half second for up to 120 simulated seconds, until some crew member is
            // marked as boarded.
            for (float t = 0f; t < 120f && boarder() == null; t += 0.5f)
            {
                _game.Step(0.5f, 0.1f);
            }
            Character target = boarder().GetComponent<Character>();
            Ship karve = player.GetStandingOnShip();
            // The player steps up to the boarder and swings the axe at it.
            player.transform.position = target.transform.position - karve.transform.forward * 1.2f;
            float health = target.GetHealth();
            player.EquipItem(player.GetInventory().GetAllItems().First(item => item.m_dropPrefab.name == "AxeBronze"));
            player.m_lookDir = (target.transform.position - player.transform.position).normalized;
            Assert.True(player.StartAttack(target, false));
            // Either lost health or death counts, since one swing may kill a weak boarder.
            Assert.True(target.GetHealth() < health || target.IsDead(), "the swing did not reach the boarder");
            // The true argument includes inactive children, so every deck collider, hidden or not,
            // must be enabled again after the swing.
            Assert.All(karve.GetComponentsInChildren<Collider>(true), collider => Assert.True(collider.enabled));
        }

        [Fact]
        public void BurstOfPirateSoundsIsCutToTheLimits()
        {
            _game.StartWorld("defeated_eikthyr");
            _game.Run("pirates_spawn1", 1f);
            Transform pirate = Object.FindObjectsByType<PirateCrewAnchor>(FindObjectsSortMode.None)[0].transform;
            // Seven sounds, with sfx_arrow_hit listed twice, so one burst tests both a count limit
            // and a repeated sound.
            string[] sounds = { "sfx_arrow_hit", "sfx_blade_hit", "sfx_fire_hit", "sfx_ice_hit", "sfx_wood_hit", "sfx_swing", "sfx_arrow_hit" };
            // Parented under a crew member so that each sound plays from a pirate's position.
            ZSFX[] played = sounds.Select(name => Object.Instantiate(GameWorld.Prefab(name), pirate).GetComponent<ZSFX>()).ToArray();
            foreach (ZSFX sfx in played)
            {
                sfx.Play();
            }
            bool[] playing = played.Select(sfx => sfx.GetComponent<AudioSource>().isPlaying).ToArray();
            // The first five play. The sixth distinct sound and the repeated arrow hit are both
            // cut.
            Assert.Equal(new[] { true, true, true, true, true, false, false }, playing);
        }
    }
}
