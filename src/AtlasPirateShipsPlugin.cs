/*
 * Serves as the BepInEx entry point for a partial plugin class. Awake stores the singleton, binds
 * the settings, applies the Harmony patches and starts loading battle music, and OnDestroy undoes
 * those steps. Each frame, Update first ticks the music and then waits until the world is ready.
 * It then registers the routed RPCs, publishes local recovery and calls RestorePirateMarkers once,
 * and after that every 180 seconds on the server only. Last, it either pauses the auto-spawn ship
 * states or advances the local spawn groups. The string constants are field names read and written
 * on ZDOs, and the ConfigEntry fields hold the settings that the rest of the partial class reads.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AtlasPirateShips
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed partial class AtlasPirateShipsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInPlugin id and as the Harmony id, so UnpatchSelf in OnDestroy
        /// removes only the patches made under this id.
        /// </summary>
        public const string PluginGuid = "com.atlas.pirateships";
        public const string PluginName = "Atlas Pirate Ships";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Set in Awake and reset to null in OnDestroy only while it still points at the instance
        /// being destroyed.
        /// </summary>
        internal static AtlasPirateShipsPlugin Instance { get; private set; }

        /// <summary>
        /// These strings are the names under which values are stored on ZDOs, so they are shared by
        /// every peer and by saved world data. Renaming one leaves any value stored under the old
        /// name unread.
        /// </summary>
        internal const string PirateKey = "AtlasPirateShip";
        internal const string PirateTierKey = "AtlasPirateTier";
        internal const string PirateHullKey = "AtlasPirateHull";
        internal const string PirateSinkingKey = "AtlasPirateSinking";
        internal const string PirateBrokenKey = "AtlasPirateBroken";
        internal const string PiratePilotLostKey = "AtlasPiratePilotLost";
        internal const string PirateCaptainKilledKey = "AtlasPirateCaptainKilled";
        internal const string PirateAlertStateKey = "AtlasPirateAlertState";
        internal const string PirateTargetPlayerZdoKey = "AtlasPirateTargetPlayerZdo";
        internal const string PirateLaneXKey = "AtlasPirateLaneX";
        internal const string PirateLaneZKey = "AtlasPirateLaneZ";
        internal const string PirateLaneDirXKey = "AtlasPirateLaneDirX";
        internal const string PirateLaneDirZKey = "AtlasPirateLaneDirZ";
        internal const string PirateLaneUntilTicksKey = "AtlasPirateLaneUntilTicks";
        internal const string PirateSailModeKey = "AtlasPirateSailMode";
        internal const string PirateCrewKey = "AtlasPirateCrew";
        internal const string PirateCaptainKey = "AtlasPirateCaptain";
        internal const string PirateMeleeBoarderKey = "AtlasPirateMeleeBoarder";
        internal const string PirateCrewWalkHoldKey = "AtlasPirateCrewWalkHold";
        internal const string PirateCrewHomeGoalXKey = "AtlasPirateCrewHomeGoalX";
        internal const string PirateCrewHomeGoalYKey = "AtlasPirateCrewHomeGoalY";
        internal const string PirateCrewHomeGoalZKey = "AtlasPirateCrewHomeGoalZ";
        internal const string PirateCrewSlotKey = "AtlasPirateCrewSlot";
        internal const string PirateCrewPrefabKey = "AtlasPirateCrewPrefab";
        internal const string PirateLootKey = "AtlasPirateLoot";
        internal const string PirateRewardChestKey = "AtlasPirateRewardChest";
        internal const string PirateRewardChestSpawnedKey = "AtlasPirateRewardChestSpawned";
        internal const string PirateRewardCaptainStarsKey = "AtlasPirateRewardCaptainStars";
        internal const string PirateMovementModeKey = "AtlasPirateMovementMode";
        internal const string PiratePlannedMovementModeKey = "AtlasPiratePlannedMovementMode";
        internal const string PirateBoardingRoleKey = "AtlasPirateBoardingRole";
        internal const string PirateBoardingTransfersSentKey = "AtlasPirateBoardingTransfersSent";
        internal const string PirateBoardingTransferTarget0ZdoKey = "AtlasPirateBoardingTransferTarget0Zdo";
        internal const string PirateBoardingTransferTarget1ZdoKey = "AtlasPirateBoardingTransferTarget1Zdo";
        internal const string PirateBoardingTransferTarget2ZdoKey = "AtlasPirateBoardingTransferTarget2Zdo";
        internal const string PirateBoardingReservedTargetZdoKey = "AtlasPirateBoardingReservedTargetZdo";
        internal const string PirateBoardingCooldownUntilTicksKey = "AtlasPirateBoardingCooldownUntilTicks";
        internal const string PirateBoardingCooldownTargetZdoKey = "AtlasPirateBoardingCooldownTargetZdo";
        internal const string PirateCrewSpawnedKey = "AtlasPirateCrewSpawned";
        internal const string PirateEncounterIdKey = "AtlasPirateEncounterId";
        internal const string PirateRoamUntilTicksKey = "AtlasPirateRoamUntilTicks";
        internal const string PirateRoamProvokedKey = "AtlasPirateRoamProvoked";
        /// <summary>
        /// These names store encounter timer state (remaining time, saved ticks, encounter id,
        /// bonus and the fought flag) on a ZDO, separate from the per-ship keys above.
        /// </summary>
        internal const string GroupTimerRemainingKey = "AtlasPirateGroupTimerRemaining";
        internal const string GroupTimerSavedTicksKey = "AtlasPirateGroupTimerSavedTicks";
        internal const string GroupTimerEncounterIdKey = "AtlasPirateGroupTimerEncounterId";
        internal const string GroupTimerEncounterTicksKey = "AtlasPirateGroupTimerEncounterTicks";
        internal const string GroupTimerEncounterBonusKey = "AtlasPirateGroupTimerEncounterBonus";
        internal const string GroupTimerEncounterFoughtKey = "AtlasPirateGroupTimerEncounterFought";
        internal const string PirateSpawnHunterKey = "AtlasPirateSpawnHunter";
        internal const string PirateCaptainStarsKey = "AtlasPirateCaptainStars";
        internal const string PirateFleetIdKey = "AtlasPirateFleetId";
        internal const string PirateShipIdKey = "AtlasPirateShipId";
        internal const string PirateCrewReleasedKey = "AtlasPirateCrewReleased";
        internal const string PirateCrewRecoveryStateKey = "AtlasPirateCrewRecoveryState";
        internal const string PirateForcedNoLootDeathKey = "AtlasPirateForcedNoLootDeath";
        internal const string PirateCrewBoardedKey = "AtlasPirateCrewBoarded";
        internal const string PirateCrewBoardingTargetPrefabKey = "AtlasPirateCrewBoardingTargetPrefab";
        internal const string PirateCrewBoardingTargetZdoKey = "AtlasPirateCrewBoardingTargetZdo";
        internal const string PirateCrewBoardingLocalXKey = "AtlasPirateCrewBoardingLocalX";
        internal const string PirateCrewBoardingLocalYKey = "AtlasPirateCrewBoardingLocalY";
        internal const string PirateCrewBoardingLocalZKey = "AtlasPirateCrewBoardingLocalZ";
        internal const string PirateCrewBoardingTransferActiveKey = "AtlasPirateCrewBoardingTransferActive";
        internal const string PirateCrewBoardingTransferStartTicksKey = "AtlasPirateCrewBoardingTransferStartTicks";
        internal const string PirateCrewBoardingTransferStartXKey = "AtlasPirateCrewBoardingTransferStartX";
        internal const string PirateCrewBoardingTransferStartYKey = "AtlasPirateCrewBoardingTransferStartY";
        internal const string PirateCrewBoardingTransferStartZKey = "AtlasPirateCrewBoardingTransferStartZ";
        internal const string PirateCrewBoardingLaunchLocalXKey = "AtlasPirateCrewBoardingLaunchLocalX";
        internal const string PirateCrewBoardingLaunchLocalYKey = "AtlasPirateCrewBoardingLaunchLocalY";
        internal const string PirateCrewBoardingLaunchLocalZKey = "AtlasPirateCrewBoardingLaunchLocalZ";
        internal const string PirateLastDamageByPlayerKey = "AtlasPirateLastDamageByPlayer";
        internal const string PirateKilledByPlayerKey = "AtlasPirateKilledByPlayer";
        internal const string PirateSpawnFadeKey = "AtlasPirateSpawnFade";
        internal const string PirateSpawnFadeStartTicksKey = "AtlasPirateSpawnFadeStartTicks";
        internal const string PirateLanternReadyTicksKey = "AtlasPirateLanternReadyTicks";
        internal const string PirateCombatReadyKey = "AtlasPirateCombatReady";
        internal const string PirateFactionKey = "AtlasPirateFaction";
        internal const string PirateBattleKey = "AtlasPirateBattle";
        internal const string PirateBattleOriginXKey = "AtlasPirateBattleOriginX";
        internal const string PirateBattleOriginZKey = "AtlasPirateBattleOriginZ";
        internal const string PirateCombatSideKey = "AtlasPirateCombatSide";
        internal const string PirateTargetShipZdoKey = "AtlasPirateTargetShipZdo";
        internal const string PirateAttackVictimZdoKey = "AtlasPirateAttackVictimZdo";
        internal const string PlayerRecoveringGearKey = "AtlasPirateRecoveringGear";
        /// <summary>
        /// Name of a flag stored on player data; unlike the other keys, it is tied to a player
        /// rather than to a pirate ship.
        /// </summary>
        internal const string PlayerHasModKey = "AtlasPirateShipsInstalled";
        internal const string PirateAttackUntilTicksKey = "AtlasPirateAttackUntilTicks";
        internal const string PirateExpectedCrewKey = "AtlasPirateExpectedCrew";
        internal const string PirateCrewDeathsKey = "AtlasPirateCrewDeaths";
        internal const string PirateCrewGenerationKey = "AtlasPirateCrewGeneration";
        internal const string PirateLastCrewKilledByPlayerKey = "AtlasPirateLastCrewKilledByPlayer";
        internal const string PirateHullDefeatedKey = "AtlasPirateHullDefeated";
        internal const string PirateHullKilledByPlayerKey = "AtlasPirateHullKilledByPlayer";
        internal const string PirateDataVersionKey = "AtlasPirateDataVersion";
        /// <summary>
        /// Number paired with PirateDataVersionKey; changing it changes the value recorded
        /// alongside stored pirate data.
        /// </summary>
        internal const int PirateDataVersion = 10;
        /// <summary>
        /// Every ConfigEntry field stays null until BindConfig runs in Awake, so nothing may read
        /// these fields before Awake has run; Update reads EnableAutoSpawns.Value every frame once
        /// the world is ready.
        /// </summary>
        internal ConfigEntry<PirateDifficulty> DifficultyPreset;
        internal ConfigEntry<bool> EnableAutoSpawns;
        internal ConfigEntry<float> SpawnIntervalSeconds;
        internal ConfigEntry<float> VictoryBonusMinutes;
        internal ConfigEntry<float> SpawnIntervalMinSeconds;
        internal ConfigEntry<float> ClearDayTimerSpeedMultiplier;
        internal ConfigEntry<float> FogTimerSpeedMultiplier;
        internal ConfigEntry<float> NightTimerSpeedMultiplier;
        internal ConfigEntry<float> NightFogTimerSpeedMultiplier;
        internal ConfigEntry<float> HeavyRainTimerSpeedMultiplier;
        internal ConfigEntry<float> ThunderstormTimerSpeedMultiplier;
        internal ConfigEntry<float> OceanEntryGraceSeconds;
        internal ConfigEntry<float> SpawnDistanceMin;
        internal ConfigEntry<float> SpawnDistanceMax;
        internal ConfigEntry<bool> EnableSpawnFade;
        internal ConfigEntry<float> SpawnFadeDurationSeconds;
        internal ConfigEntry<bool> EnableFactionSails;
        internal ConfigEntry<bool> EnableFactionSailEmblems;
        internal ConfigEntry<bool> EnableShipAlertIcons;
        internal ConfigEntry<float> AggroVisionRadius;
        internal ConfigEntry<float> ShipSpeedMultiplier;
        internal ConfigEntry<float> PirateRangedAttackRange;
        internal ConfigEntry<float> PirateCultistFlameReach;
        internal ConfigEntry<float> PirateCultistAIAttackRange;
        internal ConfigEntry<float> SinkDurationSeconds;
        internal ConfigEntry<float> SinkForce;
        internal ConfigEntry<bool> StrictOceanOnly;
        internal ConfigEntry<bool> EnableFleetSpawns;
        internal ConfigEntry<float> FleetSpawnChance;
        internal ConfigEntry<bool> EnablePirateBattles;
        internal ConfigEntry<float> PirateBattleChance;
        internal ConfigEntry<float> HigherHullChance;
        internal ConfigEntry<float> RamBehaviorChance;
        internal ConfigEntry<float> PirateBattleRamBehaviorChance;
        internal ConfigEntry<float> BoardingBehaviorChance;
        internal ConfigEntry<float> MeleeBoarderChance;
        internal ConfigEntry<float> SpawnRoamSeconds;
        internal ConfigEntry<float> RaftHearingReduction;
        internal ConfigEntry<float> GiveUpWithoutHitSeconds;
        internal ConfigEntry<float> KarveHearingReduction;
        internal ConfigEntry<float> TimerMultiplierTier1;
        internal ConfigEntry<float> TimerMultiplierTier2To3;
        internal ConfigEntry<float> TimerMultiplierTier4To5;
        internal ConfigEntry<float> TimerMultiplierTier6To7;
        internal ConfigEntry<float> HeavyEncounterMinutesPerTier;
        internal ConfigEntry<float> DeathRecoveryPauseMinutes;
        internal ConfigEntry<float> FleetExtraMinutesPerShip;
        internal ConfigEntry<float> BattleCooldownMultiplier;
        internal ConfigEntry<bool> EnablePirateBattleMusic;
        internal ConfigEntry<string> PirateBattleMusicFile;
        internal ConfigEntry<string> CustomHullSizes;
        internal ConfigEntry<float> PirateBattleMusicVolume;
        internal ConfigEntry<float> SpawnRoamWakeDistance;
        internal ConfigEntry<float> PirateHearingRadius;
        internal ConfigEntry<float> SuspicionGiveUpSeconds;
        internal ConfigEntry<float> PirateBattleAggroRadius;
        internal ConfigEntry<float> PirateBattleLeashRadius;
        internal ConfigEntry<float> PirateCrewPlayerShipDamageMultiplier;
        internal ConfigEntry<float> PirateCrewPlayerShipMaxHitFraction;
        internal ConfigEntry<float> PirateCrewPirateShipDamageMultiplier;
        internal ConfigEntry<float> PirateCrewPirateShipMaxHitFraction;
        internal ConfigEntry<float> SurtlingProjectileSpeedMultiplier;
        internal ConfigEntry<float> FryslingProjectileSpeedMultiplier;
        internal ConfigEntry<float> WarlockProjectileSpeedMultiplier;
        internal ConfigEntry<float> WarlockProjectileGravityMultiplier;
        internal ConfigEntry<float> SeaSerpentSuppressionRadius;
        internal ConfigEntry<bool> VerboseLogging;

        /// <summary>
        /// The order matters here: Instance and the config entries are set before the patches are
        /// applied, so any patched method that runs afterwards can already reach the plugin and its
        /// settings.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            BindConfig();
            _harmony = new Harmony(PluginGuid);
            PirateHarmonyPatches.Apply(_harmony, Logger);
            PirateBattleMusic.BeginLoad(this);
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        /// <summary>
        /// Harmony cleanup is wrapped so that an unpatch failure only logs at debug level, and the
        /// texture cache, visual templates and Instance are still cleared.
        /// </summary>
        private void OnDestroy()
        {
            try { _harmony?.UnpatchSelf(); }
            catch (Exception ex) { Logger.LogDebug("Harmony cleanup during plugin unload failed: " + ex.Message); }
            PirateSailAppearance.ClearTextureCache();
            PirateShipController.ClearCachedVisualTemplates();
            // The reference check keeps a newer plugin instance from being cleared when an older
            // one is destroyed.
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        /// <summary>
        /// Unity runs LateUpdate after every Update in the frame, so the alert icons see the state
        /// produced by this frame's Update.
        /// </summary>
        private void LateUpdate()
        {
            PirateAlertIcons.LateUpdate(this);
        }

        /// <summary>
        /// The steps run in a fixed order, and each early return skips everything below it,
        /// including the spawn work.
        /// </summary>
        private void Update()
        {
            // Music is updated before the world check, so it keeps running even when no world is
            // loaded.
            PirateBattleMusic.Update();
            if (!IsWorldReady())
                return;

            // The server check is made once and reused by the marker rescan below.
            bool server = IsServer();
            // The call is made each frame but is cheap after the first success, because it returns
            // at once while the same ZRoutedRpc instance is still in use.
            EnsureRoutedRpcsRegistered();
            PublishLocalRecovery();
            // The first repair runs on clients and on the server alike, and later rescans run only
            // on the server. For example, if the first pass runs at Time.time 10, the next rescan
            // is due at 190.
            if (!_initialMarkerRepairDone)
            {
                RestorePirateMarkers();
                _initialMarkerRepairDone = true;
                _nextMarkerScan = Time.time + 180f;
            }
            else if (server && Time.time >= _nextMarkerScan)
            {
                _nextMarkerScan = Time.time + 180f;
                RestorePirateMarkers();
            }

            // While manual cleanup is active, the ship states are paused and the serpent scan and
            // spawn groups are skipped for the whole frame.
            if (_manualCleanupBlocksSpawns) { PauseAllAutoSpawnShipStates(); return; }
            // Sea-serpent suppression is checked at most once every 2 seconds, not on every frame.
            if (Time.time >= _nextSerpentScan)
            {
                _nextSerpentScan = Time.time + 2f;
                UpdateSeaSerpentSpawnSuppression();
            }
            // When auto spawns are disabled, the ship states are paused every frame instead of the
            // groups being advanced.
            if (!EnableAutoSpawns.Value)
            {
                PauseAllAutoSpawnShipStates();
                return;
            }

            UpdateLocalAutoSpawnGroups();
        }

        private const float AutoSpawnGroupRadius = 250f;
        private int _corpseRunStatusHash;
        private float _nextRecoveryPublish;
        private long _recoveryPauseUntilTicks;
        private float _nextGroupTimerPersist;
        private bool _lastPersistedGroupEncounterFought;
        private float _nextShipMotionPrune;
        private const float UnderwaySpeedThreshold = 1f;
        private const float UnderwaySampleSeconds = 1f;
        private const float UnderwayHoldSeconds = 10f;
        private float _nextGroupTimerHeartbeat;
        /// <summary>
        /// Stores which ZRoutedRpc instance received the handlers. When a new instance appears, for
        /// example after the session changes, the reference no longer matches and the handlers are
        /// registered again.
        /// </summary>
        private ZRoutedRpc _registeredRoutedRpc;
        /// <summary>
        /// The handlers are registered and called by these exact names, so the names must match on
        /// every peer for the calls to reach them.
        /// </summary>
        private const string TriggerTimerRpcName = "AtlasPirates_TriggerTimer";
        private const string CleanupRpcName = "AtlasPirates_Cleanup";
        private const float EncounterInitializationSeconds = 5f;
        private Harmony _harmony;
        private ZNetScene _trackedWorldScene;
        private float _nextMarkerScan;
        private bool _initialMarkerRepairDone;
        private float _nextSerpentScan;
        private float _nextSerpentRegistryFallbackScan;
        private bool _serpentRegistryPrimed;
        private bool _loggedNoWorld;
        private bool _manualCleanupBlocksSpawns;
        /// <summary>
        /// Flags the reflection lookups below as done. The MethodInfo and FieldInfo fields cache
        /// the members that were found, so the lookups are not repeated.
        /// </summary>
        private bool _environmentReflectionResolved;
        private MethodInfo _getAvailableEnvironmentsMethod;
        private MethodInfo _selectWeightedEnvironmentMethod;
        private MethodInfo _getCurrentEnvironmentMethod;
        private MethodInfo _isNightMethod;
        private FieldInfo _environmentDurationField;
        private object _oceanEnvironmentBiomeValue;
        private bool _loggedOceanEnvironmentLookupFailure;
        private MethodInfo _worldBiomeMethod;
        private MethodInfo _worldBiomeSectorMethod;
        private MethodInfo _worldIsAshlandsMethod;
        private MethodInfo _worldIsDeepNorthMethod;
        private MethodInfo _zoneBiomeMethod;
        private FieldInfo _waterField;

        /// <summary>
        /// The numeric prefixes give the sections a predictable order when they are sorted by name.
        /// Settings are keyed by section plus key, so renaming a section makes existing user values
        /// in the config file go unread.
        /// </summary>
        private const string SectionGeneral = "1 - General";
        private const string SectionTimer = "2 - Encounter Timer";
        private const string SectionEncounters = "3 - Encounters";
        private const string SectionSpawning = "4 - Spawning";
        private const string SectionDetection = "5 - Detection and Chase";
        private const string SectionCombat = "6 - Combat";
        private const string SectionVisuals = "7 - Visuals and Music";
        private const string SectionCompatibility = "8 - Compatibility";
        private const string SectionDiagnostics = "9 - Diagnostics";

        private const float MinimumTimerSeconds = 30f;
        private const float TierMaximumCutSeconds = 150f;
        private const float MinimumTier1TimerSeconds = 60f;

        private bool _loggedPreEikthyrHold;

        private float _cachedTierUntil;

        private const float SideSpawnChance = 0.05f;
        private const float BehindSpawnChance = 0.05f;
        private bool _lastSpawnPointBehind;

        private const float AheadSpawnHalfAngle = 20f;
        private const float AheadSpawnFallbackHalfAngle = 45f;
        /// <summary>
        /// Holds a lane computed ahead of time (meeting point, back point and heading), and is
        /// valid only while _pendingLaneValid is true.
        /// </summary>
        private bool _pendingLaneValid;
        private Vector3 _pendingLaneMeet;
        private Vector3 _pendingLaneBack;
        private Vector3 _pendingLaneHeading;
        private const float LanePatrolSeconds = 90f;
        private const float LaneMaxSideOffset = 35f;

        /// <summary>
        /// The method returns without doing anything when there is no routed RPC instance yet, or
        /// when the handlers are already registered on it. The timer trigger carries a ZDOID
        /// argument, while the cleanup RPC carries none.
        /// </summary>
        private void EnsureRoutedRpcsRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(rpc, _registeredRoutedRpc)) return;
            rpc.Register<ZDOID>(TriggerTimerRpcName, RPC_TriggerTimer);
            rpc.Register(CleanupRpcName, RPC_Cleanup);
            _registeredRoutedRpc = rpc;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, a client with no ZNet instance gets false
        /// unless IsServer is true.
        /// </summary>
        internal bool CanUseDebugCommands()
        {
            return IsServer() || ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();
        }

        /// <summary>
        /// A null player gives false. The method first tries the reflected PlayerDebugFlyField and
        /// returns its value when it reads as a bool. Otherwise it falls back to the player's ZDO
        /// "DebugFly" bool, which defaults to false. Any exception along the way also yields false.
        /// </summary>
        internal static bool IsDebugFlying(Player player)
        {
            if (player == null) return false;
            try
            {
                if (PlayerDebugFlyField != null
                    && PlayerDebugFlyField.GetValue(player) is bool cachedDebugFly)
                    return cachedDebugFly;
                ZNetView view = player.GetComponent<ZNetView>();
                ZDO zdo = view == null ? null : view.GetZDO();
                return zdo != null && zdo.GetBool("DebugFly", false);
            }
            catch { return false; }
        }

        /// <summary>
        /// The AcceptableValueRange makes BepInEx clamp loaded or assigned values into the range.
        /// For example, with a minimum of 0 and a maximum of 10, a file value of 20 is read as 10.
        /// </summary>
        private ConfigEntry<float> BindFloat(string section, string key, float defaultValue, float minimum, float maximum, string description)
        {
            return Config.Bind(section, key, defaultValue, new ConfigDescription(description, new AcceptableValueRange<float>(minimum, maximum)));
        }
    }
}
