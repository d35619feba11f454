/*
 * Tests of a pirate ship's looks and sound: a sail material swapped and painted per faction, the
 * alert icon on the enemy HUD, and the spawn reveal ending with combat-ready crew and a lit bow
 * lantern. They also cover the battle music that starts when a ship targets the player or a
 * crewman hits him. The last test reaches PirateBattleMusic's static fields by reflection and
 * restores the clip in its finally block. Later tests in the shared "game" collection still rely
 * on that loaded clip.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AtlasPirateShips.Tests
{
    [Collection("game")]
    public sealed class LooksAndSoundTests
    {
        private readonly GameFixture _game;

        public LooksAndSoundTests(GameFixture game) { _game = game; }

        [Fact]
        public void PirateSailTakesItsFactionColourAndPaintAndIsRestoredOnDestroy()
        {
            _game.StartWorld("defeated_eikthyr");
            PirateShipController ship = _game.SpawnOne("pirates_spawn2");
            _game.Step(2f);
            MeshRenderer sail = ship.GetComponentsInChildren<MeshRenderer>().Single(renderer => renderer.name == "sail_cloth");
            // The sail on the unmodified Karve prefab is the baseline: the pirate sail must use
            // another material, another main texture and a different first pixel.
            Material original = GameWorld.Prefab("Karve").GetComponentsInChildren<MeshRenderer>().Single(renderer => renderer.name == "sail_cloth").sharedMaterial;
            Assert.NotSame(original, sail.sharedMaterial);
            Texture2D painted = (Texture2D)sail.sharedMaterial.GetTexture("_MainTex");
            Texture2D plain = (Texture2D)original.GetTexture("_MainTex");
            Assert.NotSame(plain, painted);
            Assert.NotEqual(plain.GetPixels32()[0], painted.GetPixels32()[0]);
            // DestroyImmediate removes the component at once, so the next line sees the restored
            // material without stepping the game.
            Object.DestroyImmediate(ship.GetComponent<PirateSailAppearance>());
            Assert.Same(original, sail.sharedMaterial);
        }

        [Fact]
        public void AlertedShipNearThePlayerShowsItsIcon()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            PirateShipController ship = _game.SpawnOne("pirates_spawn1");
            // Waits up to 90 s for alert state 1 or higher within 140 m, then turns the player
            // toward the ship before the HUD is checked.
            Assert.True(_game.StepUntil(() => GameFixture.Zdo(ship).GetInt("AtlasPirateAlertState") >= 1 && Vector3.Distance(ship.transform.position, player.transform.position) < 140f, 90f));
            player.transform.rotation = Quaternion.LookRotation(ship.transform.position - player.transform.position);
            _game.Step(1f);
            // Single fails if the icon is missing or duplicated under the HUD root; alpha above
            // 0.9 requires it to be nearly opaque, not merely active.
            GameObject icon = EnemyHud.instance.m_hudRoot.GetComponentsInChildren<Transform>().Select(t => t.gameObject).Single(go => go.name == "AtlasPirateAlertIcon");
            Assert.True(icon.activeSelf);
            Assert.True(icon.GetComponent<CanvasGroup>().alpha > 0.9f);
        }

        [Fact]
        public void SpawnedCrewBecomesCombatReadyAndTheBowLanternLightsWhenTheRevealEnds()
        {
            _game.StartWorld("defeated_eikthyr");
            PirateShipController ship = _game.SpawnOne("pirates_spawn1");
            // The first crewman is read straight after spawning, before any step, while it must
            // not yet be combat-ready.
            ZDO crew = GameFixture.Zdo(Object.FindObjectsByType<PirateCrewAnchor>(FindObjectsSortMode.None).First());
            Assert.False(crew.GetBool("AtlasPirateCombatReady"));
            Assert.True(_game.StepUntil(() => crew.GetBool("AtlasPirateCombatReady"), 15f), "the crew never became combat-ready");
            // The fade flags on both the crewman and the ship must clear within 15 s; only then is
            // the lantern checked.
            Assert.True(_game.StepUntil(() => !crew.GetBool("AtlasPirateSpawnFade") && !GameFixture.Zdo(ship).GetBool("AtlasPirateSpawnFade"), 15f), "the fade flags stayed");
            Transform lantern = ship.transform.Find("AtlasPirateBowHoodedLantern");
            Assert.True(lantern != null && lantern.gameObject.activeSelf, "no lantern on the bow");
            Assert.NotEmpty(lantern.GetComponentsInChildren<Light>());
        }

        [Fact]
        public void BattleMusicLoadsAndStartsWhenAShipTargetsThePlayer()
        {
            // The load message may have been written at start-up, before this test's log began, so
            // both logs are searched.
            Assert.Contains(_game.Log.Concat(_game.StartupLog), line => line.StartsWith("Loaded pirate battle music 'treasure_hunter'"));
            _game.StartWorld("defeated_eikthyr");
            PirateShipController ship = _game.SpawnOne("pirates_spawn1");
            // CurrentMusic can be null while nothing plays, hence the null-conditional; the ship
            // gets up to 120 s to target the player.
            Assert.True(_game.StepUntil(() => MusicMan.instance.CurrentMusic?.m_name == "atlas_pirate_battle", 120f), "the battle music never started");
            Assert.Equal("treasure_hunter", MusicMan.instance.CurrentMusic.m_clips[0].name);
        }

        [Fact]
        public void BattleMusicStartsWhenACrewmanStrikesThePlayerBeforeAnyShipTargetsHim()
        {
            Player player = _game.StartWorld("defeated_eikthyr");
            _game.SpawnOne("pirates_spawn1");
            _game.Step(1f);
            // No music after 1 s, so the 1-damage hit from the first crewman below is what must
            // start it.
            Assert.Null(MusicMan.instance.CurrentMusic);
            player.Damage(GameFixture.Hit(Object.FindObjectsByType<PirateCrewAnchor>(FindObjectsSortMode.None).First().GetComponent<Character>(), 1f));
            _game.Step(1f);
            Assert.Equal("atlas_pirate_battle", MusicMan.instance.CurrentMusic?.m_name);
        }

        [Fact]
        public void MissingMusicFileIsReportedAndLeavesTheMusicOff()
        {
            // Clearing _loadStarted lets BeginLoad run again; the loaded clip is kept so it can be
            // put back afterwards.
            FieldInfo loadStarted = typeof(PirateBattleMusic).GetField("_loadStarted", BindingFlags.Static | BindingFlags.NonPublic);
            FieldInfo clip = typeof(PirateBattleMusic).GetField("_clip", BindingFlags.Static | BindingFlags.NonPublic);
            object loadedClip = clip.GetValue(null);
            _game.Plugin.PirateBattleMusicFile.Value = "missing_shanty.ogg";
            try
            {
                loadStarted.SetValue(null, false);
                clip.SetValue(null, null);
                PirateBattleMusic.BeginLoad(_game.Plugin);
                Assert.Contains(_game.Log, line => line.StartsWith("Pirate battle music file not found: ") && line.Contains("missing_shanty.ogg"));
                _game.StartWorld("defeated_eikthyr");
                PirateShipController ship = _game.SpawnOne("pirates_spawn1");
                // Even after alert state 2 and a further 10 s, no music may play because no clip
                // was loaded.
                Assert.True(_game.StepUntil(() => GameFixture.Zdo(ship).GetInt("AtlasPirateAlertState") >= 2, 90f));
                _game.Step(10f);
                Assert.Null(MusicMan.instance.CurrentMusic);
            }
            finally
            {
                // Restores the configured file name and the saved clip whether or not an assertion
                // failed.
                _game.Plugin.PirateBattleMusicFile.Value = "treasure_hunter.ogg";
                clip.SetValue(null, loadedClip);
            }
        }
    }
}
