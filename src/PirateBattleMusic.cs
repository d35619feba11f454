using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace AtlasPirateShips
{
    // Music that plays while pirates are engaged with the local player: while a ship targets the player, while a pirate
    // is aboard or close by, or while pirate ships remain around after the fight started.
    internal static class PirateBattleMusic
    {
        internal const string MusicName = "atlas_pirate_battle";
        internal const float HoldSeconds = 20f;
        private const float EngagedShipRange = 300f;
        private const float BoarderRange = 25f;
        private const float ProximityRange = 30f;
        private const float AshoreSeconds = 3f;
        private const float BattleTrackVolume = 0.575f;
        private const float FadeInSeconds = 1.5f;
        private const float FadeOutSeconds = 3f;
        // How long the music keeps playing after nothing holds it any more.
        private const float EndGraceSeconds = 5f;
        // While music is already playing, pirate ships within this range keep it going.
        private const float PiratesAroundRange = 100f;
        // Hard cap on continuous playback so a freak runaway can never outlast the safety window.
        private const float MaxPlaySeconds = 600f;
        // After the cap fires, give pirate raid a quiet window so the loop does not restart in the same frame.
        private const float CutoffQuietSeconds = 60f;

        private static readonly System.Collections.Generic.HashSet<PirateShipController> EngagedShips = new System.Collections.Generic.HashSet<PirateShipController>();
        private static readonly List<PirateShipController> EngagedPruneBuffer = new List<PirateShipController>();
        // Ships cut off by the safety cap while still targeting us; rejected until they clear their target.
        private static readonly System.Collections.Generic.HashSet<PirateShipController> CutoffShips = new System.Collections.Generic.HashSet<PirateShipController>();
        private static float _cutoffQuietUntil = -1f;

        private static AudioClip _clip;
        private static bool _loadStarted;
        private static MusicMan.NamedMusic _music;
        private static MusicMan _musicOwner;
        private static bool _active;
        private static bool _wasActive;
        private static float _nextActiveCheck;
        private static bool _fadeOutPrepared;

        private static float _startedAt;
        // Session boundary: reset battle state when the local player object changes.
        private static Player _trackedPlayer;
        // Last time a local attack or a nearby living pirate was observed.
        private static float _lastLocalAttack = -1000f;
        // Last time something held the battle music active.
        private static float _lastHeldAt = -1000f;
        // Time the player first stood on the ground off any ship and out of the water.
        private static float _ashoreSince = -1f;

        /// <summary>
        /// Both members are looked up by name through reflection. Every use checks for null so a
        /// missing member disables that step instead of throwing.
        /// </summary>
        private static readonly FieldInfo MusicFadeTimeField = AccessTools.Field(typeof(MusicMan), "m_musicFadeTime");
        private static readonly MethodInfo StartMusicMethod = AccessTools.Method(
            typeof(MusicMan),
            "StartMusic",
            new System.Type[] { typeof(MusicMan.NamedMusic) });

        internal static bool IsEnabled
        {
            get
            {
                AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
                return plugin != null && plugin.EnablePirateBattleMusic != null && plugin.EnablePirateBattleMusic.Value;
            }
        }

        internal static void BeginLoad(AtlasPirateShipsPlugin plugin)
        {
            // Loading happens at most once per session, even if it fails. A file added later is
            // not picked up until the next start.
            if (_loadStarted || plugin == null || !IsEnabled)
            {
                return;
            }
            _loadStarted = true;

            string file = plugin.PirateBattleMusicFile.Value;
            string assetDir = System.IO.Path.GetDirectoryName(plugin.Info.Location);
            string path = string.IsNullOrEmpty(file) || string.IsNullOrEmpty(assetDir)
                ? null
                : System.IO.Path.Combine(assetDir, file);
            if (path == null || !System.IO.File.Exists(path))
            {
                plugin.LogWarning("Pirate battle music file not found: " + (path ?? "(none)") + ". Pirate battle music is disabled until it is added.");
                return;
            }
            plugin.StartCoroutine(LoadClip(plugin, path));
        }

        private static IEnumerator LoadClip(AtlasPirateShipsPlugin plugin, string path)
        {
            // Any other extension is passed as UNKNOWN and left for Unity to detect.
            string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
            AudioType type = extension == ".ogg" ? AudioType.OGGVORBIS
                : extension == ".wav" ? AudioType.WAV
                : extension == ".mp3" ? AudioType.MPEG
                : AudioType.UNKNOWN;
            // The local path is turned into a file URI because UnityWebRequest loads by URI.
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(path).AbsoluteUri, type))
            {
                if (request.downloadHandler is DownloadHandlerAudioClip handler)
                {
                    // The clip is kept compressed in memory rather than decoded to raw samples.
                    handler.compressed = true;
                }
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    plugin.LogWarning("Could not load pirate battle music '" + path + "': " + request.error);
                    yield break;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                // A clip of zero length is treated as a failed decode, and _clip stays null, so
                // the music never activates.
                if (clip == null || clip.length <= 0f)
                {
                    plugin.LogWarning("Pirate battle music '" + path + "' could not be decoded.");
                    yield break;
                }
                // Name the clip after its file.
                clip.name = System.IO.Path.GetFileNameWithoutExtension(path);
                _clip = clip;
                plugin.LogInfo("Loaded pirate battle music '" + clip.name + "' (" + clip.length.ToString("0") + " s).");
            }
        }

        internal static void MarkLocalAttack(Character pirate)
        {
            PirateCrewAnchor anchor = pirate == null ? null : pirate.GetComponent<PirateCrewAnchor>();
            PirateShipController ship = anchor == null ? null : anchor.HomeShip;
            if (ship != null)
            {
                // A ship benched by the safety cap is ignored entirely, so its attacks neither
                // re-engage it nor refresh the attack time.
                if (CutoffShips.Contains(ship))
                {
                    return;
                }
                EngagedShips.Add(ship);
            }

            // A crew member with no home ship can't be benched. So outside the quiet window its
            // attack refreshes the timestamp, and inside it the attack is ignored, keeping the
            // cutoff from being undone at once.
            if (ship != null || Time.time >= _cutoffQuietUntil)
            {
                _lastLocalAttack = Time.time;
            }
            if (!_active)
            {
                // Zeroing the next check time makes the next Update evaluate at once instead of
                // waiting out the 0.25 s throttle. This is only done while the music is not yet
                // active.
                _nextActiveCheck = 0f;
            }
        }

        internal static void MarkLocalPlayerEngaged(PirateShipController ship)
        {
            if (ship == null || CutoffShips.Contains(ship))
            {
                return;
            }
            EngagedShips.Add(ship);
            _lastLocalAttack = Time.time;
            if (!_active)
            {
                _nextActiveCheck = 0f;
            }
        }

        internal static void ReportCrewAttack(Character pirate, Player victim)
        {
            if (pirate == null || victim == null)
            {
                return;
            }
            if (victim == Player.m_localPlayer)
            {
                MarkLocalAttack(pirate);
            }
            PirateCrewAnchor anchor = pirate.GetComponent<PirateCrewAnchor>();
            PirateShipController ship = anchor == null ? null : anchor.HomeShip;
            if (ship != null)
            {
                ship.MarkAttackingPlayer(victim);
            }
        }

        internal static void Update()
        {
            if (Time.time < _nextActiveCheck)
            {
                return;
            }
            // State is evaluated at most four times per second. Anything that needs an immediate
            // evaluation resets _nextActiveCheck to 0.
            _nextActiveCheck = Time.time + 0.25f;

            Player player = Player.m_localPlayer;
            bool clearSession = player == null || player.IsDead();
            // Reset all battle state when there is no living local player or the local player changed.
            if (clearSession || player != _trackedPlayer)
            {
                // A dead or missing player leaves no tracked player. The next living player then
                // differs from null and triggers one more reset.
                _trackedPlayer = (clearSession) ? null : player;
                _lastLocalAttack = -1000;
                EngagedShips.Clear();
                CutoffShips.Clear();
                _cutoffQuietUntil = -1;
                _ashoreSince = -1;
                _lastHeldAt = -1000;
            }

            // On death, shorten the music fade so the battle track ends quickly.
            if (clearSession && _wasActive)
            {
                MusicMan endingMusicMan = MusicMan.instance;
                if (endingMusicMan != null && MusicFadeTimeField != null)
                {
                    // On death the fade time is cut to 1 s. It is restored to FadeOutSeconds only
                    // after a later run has lasted more than 2 s.
                    MusicFadeTimeField.SetValue(endingMusicMan, 1f);
                }
            }
            bool shouldBeActive = false;
            if (IsEnabled && _clip != null && !clearSession)
            {
                Vector3 position = player.transform.position;
                Ship playerShip = PirateReflection.GetPlayerShip(player);
                if (playerShip == null && !player.InWater() && player.IsOnGround())
                {
                    if (_ashoreSince < 0)
                    {
                        _ashoreSince = Time.time;
                    }
                }
                else
                {
                    _ashoreSince = -1;
                }

                // After a few seconds ashore, drop the engaged ships.
                if (_ashoreSince >= 0 && (Time.time - _ashoreSince) >= AshoreSeconds)
                {
                    EngagedShips.Clear();
                }

                // Collect ships attacking the player or the player's ship.
                if (ZNet.instance != null)
                {
                    ZNetView shipView = playerShip == null ? null : playerShip.GetComponent<ZNetView>();
                    ZDO shipZdo = shipView == null ? null : shipView.GetZDO();
                    ZDOID playerZdoId = player.GetZDOID();
                    ZDOID shipZdoId = shipZdo == null ? ZDOID.None : shipZdo.m_uid;
                    PirateShipController.CollectShipsAttackingPlayer(
                        playerZdoId,
                        shipZdoId,
                        position,
                        ZNet.instance.GetTime().Ticks,
                        EngagedShips);
                }

                // Nearby ships and crew only count outside the cutoff quiet window.
                if (Time.time >= _cutoffQuietUntil)
                {
                    PirateShipController.CollectShipsNear(position, ProximityRange, EngagedShips);
                    if (PirateCrewAnchor.AnyLivingPirateNear(position, ProximityRange))
                    {
                        _lastLocalAttack = Time.time;
                    }
                }

                // Removals are gathered first because a HashSet cannot be changed while it is
                // being enumerated.
                EngagedPruneBuffer.Clear();
                foreach (PirateShipController ship in EngagedShips)
                {
                    // Ships cut off by the safety cap stay benched until out of range or their target clears.
                    if (ship == null || CutoffShips.Contains(ship) || !ship.IsBattleMusicThreat(position, EngagedShipRange))
                    {
                        EngagedPruneBuffer.Add(ship);
                    }
                }
                for (int i = 0; i < EngagedPruneBuffer.Count; i++)
                {
                    EngagedShips.Remove(EngagedPruneBuffer[i]);
                }

                // A ship targeting the player counts only outside the cutoff quiet window.
                bool aiPressure = Time.time >= _cutoffQuietUntil
                    && PirateShipController.IsAnyShipTargetingPlayer(player.GetZDOID(), position, EngagedShipRange);
                // Once playing, a pirate close by keeps the fight music going.
                bool pirateBoarded = _wasActive && PirateCrewAnchor.AnyLivingPirateNear(position, BoarderRange);
                // Once the player has stood ashore for AshoreSeconds, lingering ships no longer
                // keep the music going. A boarder near the player or a targeting ship still can.
                bool ashoreExpired = _ashoreSince >= 0 && (Time.time - _ashoreSince) >= AshoreSeconds;
                bool pirateAround = _wasActive && !ashoreExpired
                    && Time.time >= _cutoffQuietUntil
                    && PirateShipController.AnyShipNear(position, PiratesAroundRange);
                // An engaged ship still in range, or an attack or a living pirate near within
                // HoldSeconds, holds the music as well.
                bool engaged = EngagedShips.Count > 0 || (Time.time - _lastLocalAttack) < HoldSeconds;
                shouldBeActive = aiPressure || engaged || pirateBoarded || pirateAround;
                if (shouldBeActive)
                {
                    _lastHeldAt = Time.time;
                }
                else if (_wasActive && (Time.time - _lastHeldAt) < EndGraceSeconds)
                {
                    // Nothing holds the music now, but it keeps playing until EndGraceSeconds have
                    // passed since the last hold.
                    shouldBeActive = true;
                }
                else if (_wasActive)
                {
                    // Only when the grace period runs out are the engaged ships and attack time
                    // dropped.
                    EngagedShips.Clear();
                    _lastLocalAttack = -1000;
                }

                // Safety cap: end the music after a continuous run of MaxPlaySeconds.
                if (shouldBeActive && _wasActive && (Time.time - _startedAt) >= MaxPlaySeconds)
                {
                    // Bench the engaged ships and start the quiet window.
                    foreach (PirateShipController benched in EngagedShips)
                    {
                        CutoffShips.Add(benched);
                    }
                    // Destroyed ships are dropped from the bench so the set does not keep dead
                    // references.
                    CutoffShips.RemoveWhere(ship => ship == null);
                    EngagedShips.Clear();
                    _lastLocalAttack = -1000f;
                    // Proximity, targeting and pirates-around checks are ignored until this time.
                    // Ships already benched stay out until they are no longer a threat or their
                    // target clears.
                    _cutoffQuietUntil = Time.time + CutoffQuietSeconds;
                    shouldBeActive = false;
                    AtlasPirateShipsPlugin.Instance?.LogInfo("Pirate battle music safety cutoff: still playing after 10 minutes, so it was ended.");
                }
            }
            else
            {
                EngagedShips.Clear();
            }

            if (shouldBeActive && !_wasActive)
            {
                // Clearing the cached entry makes each new run rebuild it, which picks up the
                // current volume setting. The fade-out adjustment is also reset so it applies
                // again for this run.
                _music = null;
                _fadeOutPrepared = false;
                _startedAt = Time.time;
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate battle music started.");
            }
            else if (!shouldBeActive && _wasActive)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate battle music ended.");
            }
            _wasActive = shouldBeActive;
            // _active is what the music prefix reads, so it follows the result of the latest
            // check.
            _active = shouldBeActive;
        }

        internal static bool HandleEventMusicPrefix(MusicMan __instance, ref bool __result)
        {
            if (!_active || __instance == null || StartMusicMethod == null)
            {
                return true;
            }

            // An event-specific music override always wins, so authored encounter music is not replaced.
            RandEventSystem eventSystem = RandEventSystem.instance;
            // A non-empty event override leaves the game's own event music in charge.
            if (eventSystem != null && !string.IsNullOrEmpty(eventSystem.GetMusicOverride()))
            {
                return true;
            }

            MusicMan.NamedMusic music = GetOrCreateMusic(__instance);
            if (music == null)
            {
                return true;
            }

            try
            {
                StartMusicMethod.Invoke(__instance, new object[] { music });
                // StartMusic runs again on every prefix call while active. Only once the run is
                // more than 2 s old is the fade time set to FadeOutSeconds, and only once per run.
                // This is so the later fade-out of the battle track takes 3 s.
                if (!_fadeOutPrepared && MusicFadeTimeField != null && (Time.time - _startedAt) > 2f)
                {
                    MusicFadeTimeField.SetValue(__instance, FadeOutSeconds);
                    _fadeOutPrepared = true;
                }
            }
            catch (System.Exception ex)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate battle music start failed: " + ex.Message);
                // If the reflective call throws, the game's own music handling runs instead of
                // leaving silence.
                return true;
            }

            // Reports the event music as handled and returns false so Harmony skips the original
            // method. Every other path returns true and lets the game pick its own music.
            __result = true;
            return false;
        }

        private static MusicMan.NamedMusic GetOrCreateMusic(MusicMan musicMan)
        {
            // The cached entry is tied to the MusicMan that built it. A different MusicMan
            // instance gets a freshly built entry.
            if (_music != null && _musicOwner == musicMan)
            {
                return _music;
            }
            if (_clip == null)
            {
                return null;
            }
            // The user volume is clamped to 0–2 and scales the base level. For example, 1.0 gives
            // 0.575 and 2.0 gives 1.15. With no plugin instance the factor is 1.
            float volume = AtlasPirateShipsPlugin.Instance == null
                ? 1f
                : Mathf.Clamp(AtlasPirateShipsPlugin.Instance.PirateBattleMusicVolume.Value, 0f, 2f);
            MusicMan.NamedMusic created = new MusicMan.NamedMusic();
            created.m_name = MusicName;
            created.m_clips = new AudioClip[] { _clip };
            created.m_volume = BattleTrackVolume * volume;
            created.m_fadeInTime = FadeInSeconds;
            created.m_alwaysFadeout = true;
            created.m_loop = true;
            created.m_resume = false;
            created.m_enabled = true;
            created.m_ambientMusic = false;
            _music = created;
            _musicOwner = musicMan;
            return _music;
        }
    }
}
