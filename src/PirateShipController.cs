/*
 * Runs a pirate ship's AI on top of the ship's own physics. It holds per-ship state for patrol,
 * pursuit, broadside and ram approaches, boarding, retreat, crew and hull defeat, and sinking.
 * Awake runs on every peer: it registers the controller, caches components, attaches the ram
 * attribution probe and registers the crew-death RPC. Initialize (when called) and Start then read
 * replicated values from the ship's ZDO, seed staggered timers and check whether this peer owns
 * the ship; only the owner takes authority, spawns or adopts crew and steers. Shared ZDO keys keep
 * every peer in agreement on movement mode, defeat, sinking and reward payout, and a static lookup
 * keyed by fleet id tracks which controllers share a fleet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;


namespace AtlasPirateShips
{
    [DefaultExecutionOrder(1000)]
    /// <summary>Pirate-only controller sitting on top of vanilla Ship physics.</summary>
    internal sealed partial class PirateShipController : MonoBehaviour
    {
        private const float PlayerShipEncounterGraceSeconds = 25f;
        private AtlasPirateShipsPlugin _plugin;
        private Ship _ship;
        private ZNetView _view;
        /// <summary>
        /// Filled lazily by GetCachedZdo, because the ZDO may not exist yet when Awake runs.
        /// </summary>
        private ZDO _zdo;
        private Rigidbody _body;
        private Player _target;
        private PirateShipController _pirateTarget;
        private Ship _targetShip;
        private Rigidbody _targetShipBody;
        /// <summary>
        /// Read from the "AtlasPirateBattle" key on every encounter load; it selects the battle ram
        /// chance and enables the battle home position.
        /// </summary>
        private bool _pirateBattle;
        /// <summary>
        /// Set only for battle ships, from the replicated battle origin, falling back to the
        /// current position when the key is missing; the height is always the ship's current y.
        /// </summary>
        private Vector3 _battleHomePosition;
        private bool _hasBattleHomePosition;
        private bool _returningToBattleHome;
        private bool _provokedByPlayer;
        private Character _captain;
        private Character _cultistSpecialist;
        private float _nextAmbientHostileBoarderScan;

        // Patrol and AI state shared by the available pirate behavior.
        private Vector3 _patrolDirection;
        /// <summary>
        /// Initialize sets this equal to the end of the search lock, so target scanning cannot
        /// start before the lock runs out.
        /// </summary>
        private float _nextTargetScan;
        private float _nextAggroUpdate;
        private float _nextPatrolTurn;
        /// <summary>
        /// Set by Initialize to a random 2.5 to 4.5 seconds after spawn.
        /// </summary>
        private float _searchLockUntil;
        private bool _suspicious;
        private Ship _heardShip;
        private Vector3 _heardPosition;
        private Vector3 _heardVelocity;
        private float _nextHearingFix;
        private const float HearingFixInterval = 4f;
        private const float MaxDeadReckonSeconds = 40f;
        private const float MaxInterceptLeadSeconds = 20f;
        private const float SuspiciousSpeedFraction = 0.55f;
        private const float SuspicionCooldownSeconds = 30f;
        private float _nextOwnershipCheck;
        private float _nextNetworkStateRefresh;
        /// <summary>
        /// One-shot guard, because both Initialize and Start call SeedRuntimeCadenceTimers and a
        /// second call must not re-stagger the timers.
        /// </summary>
        private bool _runtimeCadenceSeeded;
        /// <summary>
        /// True only on the peer that simulates this ship; Start and GainAuthorityFromNetwork set
        /// it after the ownership check, and a sinking owner takes it without crew or patrol.
        /// </summary>
        private bool _authority;
        /// <summary>
        /// Set only by Initialize; Start reads its absence to tell a controller that was never
        /// initialized from one that was, and passes that to BeginAuthority.
        /// </summary>
        private bool _initialized;
        private bool _pilotLost;
        private const float CaptainSuccessionSeconds = 5f;
        private const int MaxJotunWitchesPerShip = 2;
        private bool _successionBlockedLogged;
        /// <summary>
        /// Meet point and direction are read from the ZDO only when the lane deadline is above
        /// zero; the direction always has a zero y.
        /// </summary>
        private Vector3 _laneMeet;
        private Vector3 _laneBack;
        /// <summary>
        /// Zero means no lane; any positive value makes LoadEncounterNetworkState read the lane
        /// position and direction.
        /// </summary>
        private long _laneUntilTicks;
        private bool _laneReached;

        // Player visibility/search state.
        internal const int AlertStateSearching = 1;
        /// <summary>
        /// Alert levels rise from searching (1) to spotted (2) to attacking (3).
        /// </summary>
        internal const int AlertStateSpotted = 2;
        internal const int AlertStateAttacking = 3;
        private bool _targetPlayerPublishedOnce;
        private float _nextAlertStateUpdate;
        private const float GiveUpProgressMeters = 20f;
        private const float SearchLingerSeconds = 5f;
        private bool _captainKilled;
        private const float AbandonedShipHuntSeconds = 60f;
        private const float AbandonedHuntGiveUpDistance = 300f;
        private bool _abandonedHuntActive;
        private bool _huntingSwimmer;

        // --- Captained-ship hull combat target. ---
        private StaticTarget _huntHullTarget;
        private Ship _huntHullTargetShip;

        // === Derelict, ready to sink ===
        // Deceleration toward a dead hull.
        private const float PilotlessDeceleration = 0.6f;
        /// <summary>
        /// Only ever turned on by a ZDO load; LoadFullNetworkState ORs it with the replicated flag,
        /// so a stale ZDO cannot clear a local true.
        /// </summary>
        private bool _sinking;
        /// <summary>
        /// The hull has reached zero. The controller stays and drifts for the drift grace, then
        /// may step down through its tier to a lower one; only the absolute floor (tier 1) finally
        /// sinks. Distinct from <see cref="_sinking"/> and never blocks combat.
        /// </summary>
        private bool _defeatBroken;
        /// <summary>
        /// One-shot guard: the sinking branch in FixedUpdate runs every frame, so the loot payout
        /// must be gated. Replicated ("AtlasPirateRewardChestSpawned") so the non-owner fallback
        /// knows the host already paid.
        /// </summary>
        private bool _lootSpawned;
        /// <summary>
        /// Captain reward stars (0 to 2).
        /// </summary>
        private int _captainRewardStars;
        /// <summary>
        /// Start launches the sink coroutine only while this is null, so a second Start or load
        /// cannot run two sink routines.
        /// </summary>
        private Coroutine _sinkRoutine;
        /// <summary>
        /// Always clamped to 1..7, both in Initialize and when read from the ZDO.
        /// </summary>
        private int _tier;
        private float _nextMotionLog;
        /// <summary>
        /// Values read from the ZDO are clamped to 0..4 before the cast, so an out-of-range stored
        /// number cannot produce an undefined mode.
        /// </summary>
        private PirateMovementMode _movementMode;

        // Broadside parallel phase machine. These fields are local hysteresis and navigation
        // state only; the authoritative pursuit/combat state is replicated by command/target.
        private Vector3 _lastParallelTargetForward;
        private float _nextParallelHeadingSample;
        private float _parallelReacquireUntil;
        private Ship _parallelContactFloorShip;
        private float _parallelContactFloor;
        private const float SailModeMinHoldSeconds = 1.5f;
        private const float ParallelContactFloorMargin = 1f;
        private const float ParallelContactFloorSeconds = 20f;
        private bool _parallelSideInitialized;
        private float _nextParallelSideCheck;
        private bool _parallelLaneEstablished;
        private float _parallelLeadSeconds;
        private float _parallelAheadDistance;
        private float _parallelAlongTarget;
        private float _parallelLateralTarget;
        private Vector3 _parallelInterceptPoint;
        private bool _selfHullCenterCached;
        private Vector3 _selfHullCenterLocal;
        private bool _drakkarCombatSlotsCached;
        private Vector3[] _drakkarCombatSlotsPort;
        private Vector3[] _drakkarCombatSlotsStarboard;
        private int _drakkarCombatSideState;
        private Ship _parallelCenterTargetShip;
        private Vector3 _parallelTargetHullCenterLocal;
        private float _shipContactReleaseGraceUntil;
        private const float ShipContactReleaseGraceSeconds = 0.3f;
        private const float ShipContactStaleSeconds = 0.14f;
        private Vector3 _velocityBeforeVanillaPhysics;
        private float _yawBeforeVanillaPhysics;
        private bool _capturedBeforeVanillaPhysics;
        private float _nextContactVanillaLog;
        private float _nextContactPropulsionLog;

        // Fleet registration uses a lookup table instead of scanning every controller.
        private int _fleetId;
        /// <summary>
        /// The fleet id whose registry set currently holds this controller, or 0 for none;
        /// RefreshFleetRegistryMembership compares it with _fleetId to spot changes.
        /// </summary>
        private int _registeredFleetId;
        /// <summary>
        /// Feeds GetRuntimePhase; when it is 0 the instance ID is used instead.
        /// </summary>
        private int _shipId;
        private float _nextNavigationCourseCheck;
        private Vector3 _cachedNavigationCourseDirection;
        private bool _hasPrimaryWaterSafetySample;
        private float _nextPrimaryWaterSafetySample;
        private Vector3 _primaryWaterSafetyPosition;
        private Vector3 _primaryWaterSafetyDirection;
        private bool _primaryWaterCourseSafe;
        private bool _primaryWaterCurrentlyOcean;
        private float _nextLeviathanProbe;
        private Vector3 _lastLeviathanProbePosition;
        private bool _hasLeviathanProbePosition;
        /// <summary>
        /// Resolved once, at first use.
        /// </summary>
        private static Type s_leviathanType;

        /// <summary>
        /// Guards the one-time lookup of s_leviathanType, so a lookup that finds nothing is not
        /// repeated.
        /// </summary>
        private static bool s_leviathanTypeResolved;
        private Vector3 _worldObstacleContactPoint;

        // Short-lived offset steering seen by actual collisions.
        private Vector3 _obstacleDetourPoint;
        private int _obstacleDetourRepeats;
        private const float ObstacleDetourSeconds = 15f;
        private const float MaxForwardSpeedGain = 2f;
        private const float MaxForwardSpeedLoss = 2.5f;
        private const float MaxForwardSpeedLossCloseQuarters = 4f;

        // --- Water-normal capsize guard. ---
        private const float CapsizeGuardStartDot = 0.866f;
        private const float MaxPitchRollRate = 1.5f;
        private float _nextCapsizeLog;
        private WaterVolume _waterVolumeCache;
        private WaterVolume _waterSampleLeft;
        private WaterVolume _waterSampleRight;
        private WaterVolume _waterSampleForward;
        private WaterVolume _waterSampleBack;

        // --- Submerged rescue state. ---
        private float _nextSubmergedRescueAllowed;
        private float _nextSubmergedCheck;
        private WaterVolume _submergedWaterCache;
        private const float SubmergedRescueDepth = 10f;
        private const float SubmergedRescueSeconds = 1.5f;
        private const float SubmergedRescueCooldownSeconds = 10f;
        private float _nextSpawnDiagnostic;
        private bool _noWaterVolume;
        private float _nextWaterVolumeCheck;
        // The lead ship of a pursuing captained fleet picks a steady compass heading of its own,
        // with the rest holding station abreast of it.
        private Vector3 _battleLeadHeading;
        private float _nextBattleLeadTurn;
        private bool _battleLeading;
        private const float BattleLeadEngageDistance = 70f;
        private const float BattleLeadSpeedFactor = 0.7f;
        private const float BattleLeadChaserSpeedFactor = 0.85f;

        // --- Combat maneuvering: passing alongside and breaking off. ---
        private float _passAlongsideSeconds;
        private float _breakOffDistance;
        private Ship _passTargetShip;
        private const float BreakOffAngle = 35f;
        private const float BreakOffMaxSeconds = 12f;
        private const float BreakOffSpeedFactor = 0.85f;
        private long _attackSignalUntil;
        private Ship _attackSignalShipRef;
        private Ship _publishedTargetShipRef;
        private float _nextTargetPublish;
        private float _lastDesiredHorizontalSpeed;
        private Vector3 _lastDesiredHorizontalVelocity;
        private bool _hasDesiredHorizontalVelocity;
        // ---- Parallel-against-the-wind tacking --------------
        private const float PirateWindFullRangeResponseSeconds = 3f;
        private const float WindTackAngle = 43f;
        private const float WindTackEnterAngle = 40f;
        private const float WindTackOvershootAngle = 15f;
        private const float WindTackMinLegSeconds = 8f;
        private const float WindTackCloseQuartersDistance = 60f;
        private const float WindNoGoStartDot = 0.766f;
        private const float WindNoGoFullDot = 0.819f;
        private const float WindNoGoSpeedFactor = 0.45f;
        private bool _windRoutingActive;
        private int _tackSide;
        private float _tackStartedAt;

        // One lantern per side.
        private static GameObject s_sanitizedLanternTemplate;
        private GameObject _sideLanternRoot;

        // --- Boarding contact state. ---
        private bool _boardingContactMode;
        private Ship _reservedBoardingTargetShip;
        private float _nextBoardingTransferAttempt;
        private int _boardingFallbackCursor;
        private int _boardingStationFailures;
        private const int BoardingStationMaxFailures = 8;
        private const float BoardingGiveUpSeconds = 30f;
        private const int BoardingFallbackProbesPerAttempt = 24;
        private const float BoardingExitAfterLastTransferSeconds = 3f;
        private int _boardingTransfersSent;
        private const int BoardingSourceMaxTransfers = 3;
        private const float BoardingStableSeconds = 0.65f;
        private const float BoardingTargetPostPartyCooldownSeconds = 5f;
        private const float BoardingTransferRetrySeconds = 1f;
        private const float BoardingApproachDesiredHullGap = 0.35f;
        private const float BoardingApproachCollisionGap = 0.12f;
        private const float ParallelDesiredHullGap = 0.85f;
        private const float ParallelCollisionHullGap = 0.32f;
        private const float ParallelContactReleaseHullGap = 1.15f;
        private const float ParallelContactSeparationHoldSeconds = 1.1f;
        private const float ParallelSweptHullBasePadding = 0.38f;
        private const float ParallelSweptHullMaxGap = 2.35f;
        private const float BoardingTransferExtraDistance = 1.25f;
        private const float BoardingTransferMaxHullGap = 2.75f;
        private const float BoardingTransferMaxRelativeSpeed = 4f;

        // --- Ram approach state. ---
        private bool _ramContactMode;
        private bool _ramAttackCommitted;
        private float _ramLeadSeconds;
        private float _ramAlongTarget;
        private float _ramLateralTarget;
        private float _ramAheadDistance;
        private float _ramInterceptSide;
        private Vector3 _ramInterceptPoint;

        // --- Crew and hull defeat state. ---
        private bool _lastCrewDeathKilledByPlayer;
        private bool _hullDefeated;
        private bool _hullDefeatKilledByPlayer;
        private bool _lastHullDamageCreditedToPlayer;
        private Player _recentPlayerRamPlayer;
        private Ship _recentPlayerRamShip;
        /// <summary>
        /// Floored at zero when read from the ZDO; BeginAuthority needs it above zero before
        /// treating adopted crew as fully recovered.
        /// </summary>
        private int _expectedCrewCount;
        private bool _crewDeathsWereInferred;
        private int _crewGeneration;
        /// <summary>
        /// Set when a restored ship's crew could not be adopted at once; retries continue until
        /// _restoredCrewAdoptionUntil.
        /// </summary>
        private bool _restoredCrewAdoptionPending;
        private float _restoredCrewAdoptionUntil;
        private float _nextRestoredCrewAdoptionCheck;
        private float _nextCaptainStateCheck;
        private const float RestoredCrewAdoptionGraceSeconds = 2f;
        private const float FinalCrewBreakDelaySeconds = 2f;
        private const float FinalCrewDefeatDelaySeconds = 5f;
        private const float HullDestroySourceGraceSeconds = 0.25f;
        private float _nextHullHealthSample;
        private Component _hullWearNTear;
        private MethodInfo _wearHealthPercentageMethod;
        private FieldInfo _wearCurrentHealthField;
        private FieldInfo _wearMaxHealthField;
        private float _nextMoraleCheck;
        private float _nextEscapeSample;

        // --- Retreat: the pirate ROUTES AWAY instead of being deleted. ---
        private bool _retreating;
        /// <summary>
        /// LoadFullNetworkState resets this to the current time whenever the replicated mode is
        /// Retreat, so each peer times the retreat from its own load.
        /// </summary>
        private float _retreatStartedAt;
        private Vector3 _retreatOriginPosition;

        // --- Rejoin after a fleet-escape disengage (the battle-retreat/guard). ---
        private bool _battleRetreatReturning;
        private Vector3 _battleRetreatRejoinPoint;
        private float _battleRetreatCooldownUntil;
        private const float BattleRetreatBreakawayDistance = 180f;
        private const float BattleRetreatRejoinRadius = 100f;
        private const float BattleRetreatCooldownSeconds = 30f;
        private bool _fleetLossReported;
        private bool _retreatCleanupStarted;
        private float _nextRetreatCleanupCheck;
        private float _contactRequestedForwardSpeed;
        private const float ContactMaxLateralSpeed = 2.5f;
        private const float ContactForwardMargin = 1.5f;
        private static float s_nextShipColliderCachePrune;
        /// <summary>Land within this far above the player's deck when the pirate closes.</summary>
        private const float BoardingLandingMaxAboveDeck = 1f;
        private const float FleetHalfLostMoralePenalty = 25f;
        private const float PursuitFullBoostSeconds = 25f;
        private const float PursuitBoostFadeSeconds = 30f;
        private const float RetreatSpeedFactor = 0.75f;
        private const float RetreatAcceleration = 3.5f;

        // ---- Crew HP bridge: pirate crew deaths → hull HP ------------------------------------
        private const string CrewDeathRpcName = "AtlasPirate_CrewDeath";
        private const float SinkingMaxTurnRate = 0.25f;
        private const float SpawnHunterAcquireRadius = 250f;
        /// <summary>
        /// Internal, so other classes can read this radius.
        /// </summary>
        internal const float PirateKeepAliveRadius = 300f;
        internal int Tier { get { return _tier; } }
        internal int DesiredSailMode { get { return _desiredSailMode; } }

        /// <summary>
        /// Builds a new list holding only non-null, living crew; callers may change it without
        /// touching _crew.
        /// </summary>
        internal List<Character> GetDebugCrewSnapshot()
        {
            return _crew
                .Where(character => character != null && !character.IsDead())
                .ToList();
        }

        /// <summary>Debug-only method: exposes the deterministic initial movement decision for the watcher and console.</summary>
        internal int EnsureDebugPlannedMovementMode()
        {
            // A mode the ship has already committed to is reported as it stands, with no roll.
            if (_movementMode == PirateMovementMode.Ram
                || _movementMode == PirateMovementMode.Parallel
                || _movementMode == PirateMovementMode.Boarding)
                return (int)_movementMode;
            // A ship with a boarding role always reports Boarding, before any stored plan is read.
            if (HasBoardingRole())
                return (int)PirateMovementMode.Boarding;

            // Without a view, ZDO or plugin nothing can be stored, so Search is reported and no
            // plan is written.
            if (_view == null || _view.GetZDO() == null || _plugin == null)
                return (int)PirateMovementMode.Search;
            // Only a stored Ram or Parallel is reused; 0 or any other value falls through to a
            // fresh roll, which is then stored.
            int stored = _view.GetZDO().GetInt("AtlasPiratePlannedMovementMode", 0);
            if (stored == (int)PirateMovementMode.Ram || stored == (int)PirateMovementMode.Parallel)
                return stored;

            // The chance comes from the battle or normal config entry, clamped to 0..1, so a value
            // of 1.4 acts as 1.
            float ramChance = _pirateBattle
                ? Mathf.Clamp01(_plugin.PirateBattleRamBehaviorChance.Value)
                : Mathf.Clamp01(_plugin.RamBehaviorChance.Value);
            // A pirate with a Cultist favours ramming.
            if (!_pirateBattle && HasCultistSpecialist())
                ramChance = Math.Max(ramChance, 0.75f);
            // Example: ramChance 0.3 and Random.value 0.2 give Ram, while 0.6 gives Parallel.
            PirateMovementMode planned = UnityEngine.Random.value < ramChance
                ? PirateMovementMode.Ram
                : PirateMovementMode.Parallel;
            // Storing the roll in the ZDO makes later calls, and peers reading the same key, see
            // the same plan.
            _view.GetZDO().Set("AtlasPiratePlannedMovementMode", (int)planned);
            return (int)planned;
        }

        /// <summary>
        /// Runs on every peer, so the registry entry, component caches, probe and RPC exist whether
        /// or not this peer owns the ship.
        /// </summary>
        private void Awake()
        {
            // Its size sets the load scaling in GetLoadScaledShipCadence.
            ActivePirateShips.Add(this);
            _ship = GetComponent<Ship>();
            _view = GetComponent<ZNetView>();
            // May be null here; GetCachedZdo fills it in later.
            _zdo = _view == null ? null : _view.GetZDO();
            _body = GetComponent<Rigidbody>();
            // Falls back to a child Rigidbody when the root has none.
            if (_body == null)
                _body = GetComponentInChildren<Rigidbody>();

            // Attach on every peer, not only the authority.
            var probe = GetComponent<PirateRamAttributionProbe>();
            // Reuses an existing probe, so the object never carries two.
            if (probe == null)
                probe = gameObject.AddComponent<PirateRamAttributionProbe>();
            probe.Initialize(this);

            // The handler is registered on every peer holding a view, so the RPC can reach
            // whichever peer receives it.
            if (_view != null)
                _view.Register<ZPackage>(CrewDeathRpcName, RPC_CrewDeath);
        }

        /// <summary>
        /// Once a ZDO is found it stays cached; until then each call asks the view again.
        /// </summary>
        private ZDO GetCachedZdo()
        {
            if (_zdo == null && _view != null)
                _zdo = _view.GetZDO();
            return _zdo;
        }

        /// <summary>
        /// Each key defaults to the field's current value, so a missing key keeps the in-memory
        /// state instead of resetting it.
        /// </summary>
        private void LoadEncounterNetworkState(ZDO zdo)
        {
            if (zdo == null)
                return;

            _pirateBattle = zdo.GetBool("AtlasPirateBattle", false);
            _laneUntilTicks = zdo.GetLong("AtlasPirateLaneUntilTicks", 0L);
            // The lane fields are left as they were when the deadline is zero.
            if (_laneUntilTicks > 0L)
            {
                _laneMeet = new Vector3(
                    zdo.GetFloat("AtlasPirateLaneX", transform.position.x),
                    transform.position.y,
                    zdo.GetFloat("AtlasPirateLaneZ", transform.position.z));
                _laneBack = new Vector3(
                    zdo.GetFloat("AtlasPirateLaneDirX", 0f),
                    0f,
                    zdo.GetFloat("AtlasPirateLaneDirZ", 0f));
            }

            // Cleared first, so a ship that is no longer a battle ship ends up with no home
            // position.
            _hasBattleHomePosition = false;
            if (_pirateBattle)
            {
                float homeX = zdo.GetFloat("AtlasPirateBattleOriginX", transform.position.x);
                float homeZ = zdo.GetFloat("AtlasPirateBattleOriginZ", transform.position.z);
                _battleHomePosition = new Vector3(homeX, transform.position.y, homeZ);
                _hasBattleHomePosition = true;
            }

            // Counts are floored at zero, so a stored negative never leaks into crew logic.
            _crewGeneration = Mathf.Max(0, zdo.GetInt("AtlasPirateCrewGeneration", _crewGeneration));
            _expectedCrewCount = Mathf.Max(0, zdo.GetInt("AtlasPirateExpectedCrew", _expectedCrewCount));
            _historicalCrewDeaths = zdo.GetInt("AtlasPirateCrewDeaths", _historicalCrewDeaths);
            _captainKilled = zdo.GetBool("AtlasPirateCaptainKilled", _captainKilled);
            _lastCrewDeathKilledByPlayer = zdo.GetBool("AtlasPirateLastCrewKilledByPlayer", _lastCrewDeathKilledByPlayer);
            _hullDefeated = zdo.GetBool("AtlasPirateHullDefeated", _hullDefeated);
            _hullDefeatKilledByPlayer = zdo.GetBool(
                "AtlasPirateHullKilledByPlayer",
                _hullDefeatKilledByPlayer);
            _captainRewardStars = Mathf.Clamp(
                zdo.GetInt(
                    "AtlasPirateRewardCaptainStars",
                    _captainRewardStars),
                0,
                2);
            _lootSpawned = zdo.GetBool("AtlasPirateRewardChestSpawned", _lootSpawned);
            // Clamped to 0..BoardingSourceMaxTransfers (3), matching the three target-id slots
            // read below.
            _boardingTransfersSent = Mathf.Clamp(zdo.GetInt("AtlasPirateBoardingTransfersSent", _boardingTransfersSent), 0, BoardingSourceMaxTransfers);
            _boardingTransferTargetIds[0] = zdo.GetZDOID("AtlasPirateBoardingTransferTarget0Zdo");
            _boardingTransferTargetIds[1] = zdo.GetZDOID("AtlasPirateBoardingTransferTarget1Zdo");
            _boardingTransferTargetIds[2] = zdo.GetZDOID("AtlasPirateBoardingTransferTarget2Zdo");
            _reservedBoardingTargetZdoId = zdo.GetZDOID("AtlasPirateBoardingReservedTargetZdo");
        }

        /// <summary>
        /// Keeps ActiveFleetShips in step with _fleetId. Example: moving from fleet 3 to fleet 5
        /// removes this from set 3 (dropping the set if it empties), adds it to set 5 and records
        /// 5.
        /// </summary>
        private void RefreshFleetRegistryMembership()
        {
            // No change when the controller is already filed under its current fleet id.
            if (_registeredFleetId == _fleetId)
                return;

            HashSet<PirateShipController> oldMembers;
            if (_registeredFleetId > 0
                && ActiveFleetShips.TryGetValue(_registeredFleetId, out oldMembers))
            {
                oldMembers.Remove(this);
                // Empty sets are removed, so the dictionary holds only fleets with at least one
                // live controller.
                if (oldMembers.Count == 0)
                    ActiveFleetShips.Remove(_registeredFleetId);
            }

            _registeredFleetId = 0;
            // A fleet id of zero or below means no fleet, and the controller stays unregistered.
            if (_fleetId <= 0)
                return;

            HashSet<PirateShipController> members;
            if (!ActiveFleetShips.TryGetValue(_fleetId, out members))
            {
                members = new HashSet<PirateShipController>();
                ActiveFleetShips[_fleetId] = members;
            }
            members.Add(this);
            _registeredFleetId = _fleetId;
        }

        /// <summary>
        /// Does the same removal as the first half of RefreshFleetRegistryMembership, and leaves
        /// _fleetId untouched.
        /// </summary>
        private void UnregisterFleetRegistryMembership()
        {
            if (_registeredFleetId <= 0)
                return;

            HashSet<PirateShipController> members;
            if (ActiveFleetShips.TryGetValue(_registeredFleetId, out members))
            {
                members.Remove(this);
                if (members.Count == 0)
                    ActiveFleetShips.Remove(_registeredFleetId);
            }
            _registeredFleetId = 0;
        }

        /// <summary>
        /// Returns the registry's own set, not a copy, or null for a non-positive or unknown fleet
        /// id.
        /// </summary>
        private static HashSet<PirateShipController> GetFleetMembers(int fleetId)
        {
            HashSet<PirateShipController> members;
            if (fleetId <= 0 || !ActiveFleetShips.TryGetValue(fleetId, out members))
                return null;
            return members;
        }

        /// <summary>
        /// Gives a repeatable value in [0, 0.999] per ship and salt. Multiplication binds tighter
        /// than XOR, and the uint cast keeps a negative key in 0..999. Example: ship id 5, salt 11:
        /// 5*397 = 1985, 1985 ^ 11 = 1994, 1994 % 1000 = 994, giving 0.994.
        /// </summary>
        private float GetRuntimePhase(int salt)
        {
            int key = (_shipId != 0 ? _shipId : GetInstanceID()) * 397 ^ salt;
            int bucket = (int)((uint)key % 1000u);
            return bucket / 1000f;
        }

        /// <summary>
        /// Lengthens a periodic interval as more pirate ships are active: 6 or more ships give
        /// 1.2x, 10 or more 1.5x, 16 or more 2x. Example: 12 ships and a base of 2 seconds give 3
        /// seconds.
        /// </summary>
        private float GetLoadScaledShipCadence(float baseSeconds)
        {
            int shipCount = ActivePirateShips.Count;
            float loadScale = shipCount >= 16 ? 2f
                : shipCount >= 10 ? 1.5f
                : shipCount >= 6 ? 1.2f
                : 1f;
            return baseSeconds * loadScale;
        }

        /// <summary>
        /// Offsets each first check by a per-ship fraction of its window, so ships loaded together
        /// do not all run the same check on the same frame. Mathf.Max keeps any later time already
        /// set. Example: phase 0.994 with salt 11 puts the first aggro update about 0.75 seconds
        /// out.
        /// </summary>
        private void SeedRuntimeCadenceTimers()
        {
            if (_runtimeCadenceSeeded)
                return;

            _runtimeCadenceSeeded = true;
            float now = Time.time;
            _nextAggroUpdate = Mathf.Max(
                _nextAggroUpdate,
                now + 0.75f * GetRuntimePhase(11));
            _nextMoraleCheck = Mathf.Max(
                _nextMoraleCheck,
                now + 0.5f * GetRuntimePhase(23));
            _nextHullHealthSample = Mathf.Max(
                _nextHullHealthSample,
                now + 0.25f * GetRuntimePhase(37));
            _nextOwnershipCheck = Mathf.Max(
                _nextOwnershipCheck,
                now + 0.5f * GetRuntimePhase(47));
            _nextCaptainStateCheck = Mathf.Max(
                _nextCaptainStateCheck,
                now + 0.5f * GetRuntimePhase(59));
            _nextNetworkStateRefresh = Mathf.Max(
                _nextNetworkStateRefresh,
                now + 0.1f * GetRuntimePhase(71));
            _nextEscapeSample = Mathf.Max(
                _nextEscapeSample,
                now + 0.5f * GetRuntimePhase(83));
            _nextAmbientHostileBoarderScan = Mathf.Max(
                _nextAmbientHostileBoarderScan,
                now + 2f * GetRuntimePhase(97));
        }

        internal void Initialize(AtlasPirateShipsPlugin plugin, int tier)
        {
            _plugin = plugin;
            // Tiers outside 1..7 are clamped, so tier 0 becomes 1 and tier 9 becomes 7.
            _tier = Mathf.Clamp(tier, 1, 7);
            _target = null;
            // Every instance begins in search.
            _movementMode = PirateMovementMode.Search;
            var zdo = GetCachedZdo();
            if (zdo != null)
            {
                _hullPrefabName = zdo.GetString("AtlasPirateHull", string.Empty);
                _fleetId = zdo.GetInt("AtlasPirateFleetId", 0);
                // Must follow the fleet id read, so the registry files this controller under the
                // new id.
                RefreshFleetRegistryMembership();
                _shipId = zdo.GetInt("AtlasPirateShipId", 0);
                _pirateFaction = AtlasPirateShipsPlugin.NormalizePirateFaction(zdo.GetString("AtlasPirateFaction", string.Empty));
                // Loaded after the identity keys, so encounter state such as crew counts and
                // reward flags comes back on top of a fresh controller.
                LoadEncounterNetworkState(zdo);
                // Discard a stale movement command from a prior owner.
                zdo.Set("AtlasPirateMovementMode", (int)PirateMovementMode.Search);
            }
            _initialized = true;
            _spawnDiagnosticUntil = Time.time + 6f;
            // Starts the patrol along the hull's flattened facing; a nearly vertical facing falls
            // back to world forward, so the normalized direction is never zero.
            _patrolDirection = transform.forward;
            _patrolDirection.y = 0f;
            if (_patrolDirection.sqrMagnitude < 0.01f)
                _patrolDirection = Vector3.forward;
            _patrolDirection.Normalize();
            // The ship neither scans nor turns right after spawning; scanning waits 2.5 to 4.5
            // seconds and the first patrol turn 8 to 16 seconds.
            _searchLockUntil = Time.time + UnityEngine.Random.Range(2.5f, 4.5f);
            _nextTargetScan = _searchLockUntil;
            _nextPatrolTurn = Time.time + UnityEngine.Random.Range(8f, 16f);
            SeedRuntimeCadenceTimers();
            // A fresh course resets the side AND both lane flags together.
            _parallelSide = 1f;
            // The side and both lane flags are reset together, so a new approach cannot reuse a
            // half-built lane from an earlier course.
            _parallelSideInitialized = false;
            _parallelLaneEstablished = false;
            _parallelLeadSeconds = 0f;
            _parallelAheadDistance = 0f;
            _parallelAlongTarget = 0f;
            _parallelLateralTarget = 0f;
            _parallelInterceptPoint = Vector3.zero;
            _parallelInterceptPhase = "Acquire";
            _pursuitStartedAt = -1f;
            // Morale starts full at 100, and -1 marks escape tracking as having no sample yet.
            _currentMorale = 100f;
            _lastEscapeDistance = -1f;
            _escapeIncreasingSince = -1f;
            _retreating = false;
            _retreatStartedAt = 0f;
            _retreatReason = string.Empty;
            // Runs last, after the state above is set.
            CacheHullWearNTear();
            ApplyInitialSearchMotion();
        }

        /// <summary>
        /// Runs after Initialize when that was called, and alone when the ship is loaded without
        /// it; state from the ZDO then overrides what Initialize set.
        /// </summary>
        private void Start()
        {
            // True only when Initialize has not run; the value is passed to BeginAuthority as its
            // restoredController argument, so an initialized ship spawns new crew and an
            // uninitialized one adopts crew.
            bool wasFreshInstance = !_initialized;
            // A controller that skipped Initialize takes the plugin from its static instance.
            if (_plugin == null)
                _plugin = AtlasPirateShipsPlugin.Instance;
            if (_view == null)
                _view = GetComponent<ZNetView>();

            var zdo = GetCachedZdo();
            if (zdo != null)
            {
                LoadFullNetworkState(zdo);
            }

            // Needed only when Initialize did not set a patrol direction; the same
            // flatten-and-fallback rule applies.
            if (_patrolDirection.sqrMagnitude < 0.01f)
            {
                _patrolDirection = transform.forward;
                _patrolDirection.y = 0f;
                if (_patrolDirection.sqrMagnitude < 0.01f)
                    _patrolDirection = Vector3.forward;
                _patrolDirection.Normalize();
            }
            SeedRuntimeCadenceTimers();

            // Authority is recomputed on each Start and is false on non-owning peers.
            _authority = false;
            if (!_sinking && PirateOwnership.IsOwner(_view))
            {
                BeginAuthority(wasFreshInstance);
            }
            else if (_sinking && PirateOwnership.IsOwner(_view))
            {
                // A sinking derelict has no crew and no patrol: it simply drifts and goes down.
                _authority = true;
            }

            // Only intact ships get a side lantern; broken or sinking hulls skip it.
            if (!_defeatBroken && !_sinking)
                TryEnsurePirateSideLanternAfterSpawn();

            // Every peer that starts with the broken flag set rebuilds the broken-hull look
            // locally.
            if (_defeatBroken)
                ApplyDefeatedHullBreakVisuals(false);

            if (_sinking && _sinkRoutine == null)
            {
                // The Ship component is disabled before the sink coroutine starts.
                if (_ship != null)
                    _ship.enabled = false;
                _sinkRoutine = StartCoroutine(SinkRoutine());
            }
        }

        internal bool HasAuthority { get { return _authority; } }

        /// <summary>
        /// Returns 0 when the configured base is 0 or below. Otherwise the base is clamped to
        /// 0..150 (50 when the config entry is missing), plus 10 m for each hull rank above 1.
        /// Example: base 50 against a rank-3 hull gives 70. A missing ship or a rank below 1 counts
        /// as rank 1.
        /// </summary>
        private float GetSpawnRoamWakeDistance(Ship playerShip)
        {
            float baseDistance = _plugin == null || _plugin.SpawnRoamWakeDistance == null
                ? 50f
                : Mathf.Clamp(_plugin.SpawnRoamWakeDistance.Value, 0f, 150f);
            if (baseDistance <= 0f)
                return 0f;

            int playerRank = playerShip == null
                ? 1
                : Mathf.Max(
                    1,
                    PirateDefinitions.GetHullRank(Utils.GetPrefabName(playerShip.gameObject)));
            return baseDistance
                   + ((playerRank - 1) * 10f);
        }

        /// <summary>
        /// True while the roam deadline, in network time ticks, lies ahead and neither this ship
        /// nor any loaded fleet mate is flagged provoked. A deadline of zero means no roaming.
        /// </summary>
        private bool IsSpawnRoaming()
        {
            var zdo = GetCachedZdo();
            if (zdo == null || ZNet.instance == null)
                return false;

            long until = zdo.GetLong("AtlasPirateRoamUntilTicks", 0L);
            if (until <= 0L
                || ZNet.instance.GetTime().Ticks >= until
                || zdo.GetBool("AtlasPirateRoamProvoked", false))
            {
                return false;
            }

            HashSet<PirateShipController> fleet = GetFleetMembers(_fleetId);
            // A ship in no fleet relies on its own deadline and flag alone.
            if (fleet == null)
                return true;

            foreach (PirateShipController ship in fleet)
            {
                ZDO shipZdo = ship == null || ship == this ? null : ship.GetCachedZdo();
                if (shipZdo != null && shipZdo.GetBool("AtlasPirateRoamProvoked", false))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Only the authority writes the flag, and it is never cleared here; an already provoked
        /// ship returns early, so the log line appears at most once from this method.
        /// </summary>
        private void EndSpawnRoaming(string reason)
        {
            var zdo = GetCachedZdo();
            if (!_authority || zdo == null || zdo.GetBool("AtlasPirateRoamProvoked", false))
                return;

            zdo.Set("AtlasPirateRoamProvoked", true);
            _plugin?.LogVerbose("Pirate ship stopped roaming early: " + reason + ".");
        }

        /// <summary>
        /// Overlays every replicated field on this peer's state; Start, and a peer gaining
        /// authority, call it.
        /// </summary>
        private void LoadFullNetworkState(ZDO zdo)
        {
            _tier = Mathf.Clamp(
                zdo.GetInt("AtlasPirateTier", _tier),
                1,
                7);
            _hullPrefabName = zdo.GetString("AtlasPirateHull", _hullPrefabName);
            _fleetId = zdo.GetInt("AtlasPirateFleetId", _fleetId);
            RefreshFleetRegistryMembership();
            _shipId = zdo.GetInt("AtlasPirateShipId", _shipId);
            _pirateFaction = AtlasPirateShipsPlugin.NormalizePirateFaction(zdo.GetString("AtlasPirateFaction", _pirateFaction));
            LoadEncounterNetworkState(zdo);
            _pilotLost = zdo.GetBool("AtlasPiratePilotLost", false);
            // ORed, so a peer that already knows the ship is sinking keeps that even if the ZDO
            // key is missing.
            _sinking = _sinking || zdo.GetBool("AtlasPirateSinking", false);
            // Unlike sinking, this is taken straight from the ZDO and can switch a local true back
            // to false.
            _defeatBroken = zdo.GetBool("AtlasPirateBroken", false);
            _desiredSailMode = NormalizeSailMode(
                zdo.GetInt("AtlasPirateSailMode", _desiredSailMode));
            _movementMode = (PirateMovementMode)Mathf.Clamp(
                zdo.GetInt("AtlasPirateMovementMode", (int)_movementMode), 0, 4);

            // Each peer keeps its own derelict-grace timer; anchor this one to its
            // first sight of the hull going broken.
            if (_hullDefeated && _hullDefeatedSince < 0f && !_sinking)
                _hullDefeatedSince = Time.time;

            // Follow the same single broadcast movement command.
            _retreating = _movementMode == PirateMovementMode.Retreat;
            // Retreat is derived from the replicated movement mode, not stored separately.
            if (_retreating)
                _retreatStartedAt = Time.time;
        }

        /// <summary>
        /// The argument decides crew handling: false always spawns a new crew, and true adopts the
        /// existing crew unless the ZDO says crew was never spawned.
        /// </summary>
        private void BeginAuthority(bool restoredController)
        {
            _authority = true;
            // An existing target or retreat is kept; otherwise the ship drops back to Search.
            if (_target == null && !_retreating)
            {
                // A restored boarding mode with a reserved target is not resumed; the ship
                // falls back to search instead of steering toward a stale endpoint.
                if (restoredController
                    && _movementMode == PirateMovementMode.Boarding
                    && _reservedBoardingTargetZdoId != ZDOID.None)
                {
                    // This branch writes the ZDO directly instead of calling SetMovementMode.
                    _movementMode = PirateMovementMode.Search;
                    if (_view != null && _view.GetZDO() != null)
                        _view.GetZDO().Set("AtlasPirateMovementMode", (int)PirateMovementMode.Search);
                }
                else
                    SetMovementMode(PirateMovementMode.Search, false);
            }
            var zdo = GetCachedZdo();
            // A missing key counts as already spawned, so only an explicit false, or a
            // non-restored controller, triggers a new spawn.
            if ((zdo != null && !zdo.GetBool("AtlasPirateCrewSpawned", true)) || !restoredController)
            {
                // A ship that hasn't had crew spawned is fresh: spawn new crew.
                SpawnCrew(false);
            }
            else
            {
                // Crew ZDOs should already be loaded with the ship (nearby = loaded).
                // Adopt the surviving crew WITHOUT re-patching.
                TryAdoptExistingCrew(false);
                // Adoption counts as finished only when some crew was expected and at least one
                // member is alive.
                if (_expectedCrewCount > 0 && HasLivingCrew())
                {
                    _restoredCrewAdoptionPending = false;
                    FinalizeRecoveredCrewState();
                }
                else
                {
                    // TryAdoptExistingCrew above could not find every crew ZDO yet — a
                    // freshly restored ship's crew is routinely hydrated a frame or two
                    // late, so adoption is retried for a short grace period.
                    _restoredCrewAdoptionPending = true;
                    // Zeroing the next check makes the first retry run right away.
                    _restoredCrewAdoptionUntil = Time.time + RestoredCrewAdoptionGraceSeconds;
                    // Zeroing the next check makes the first retry run right away.
                    _nextRestoredCrewAdoptionCheck = 0f;
                }
            }

            // Only horizontal speed is checked, so bobbing on waves does not count as moving.
            Vector3 currentVelocity = _body == null
                ? Vector3.zero
                : new Vector3(_body.linearVelocity.x, 0f, _body.linearVelocity.z);
            // A ship nearly at rest, below 0.2 m/s, gets its search motion applied so it starts
            // moving.
            if (currentVelocity.magnitude < 0.2f)
                ApplyInitialSearchMotion();
        }

        /// <summary>
        /// Called when ownership moves to this peer. It reloads replicated state, replays the
        /// broken and sinking transitions this peer had not yet seen, clears all targets, and then
        /// either holds authority over a sinking hull or takes full authority with crew adoption.
        /// </summary>
        private void GainAuthorityFromNetwork()
        {
            // Captured before the reload, so only newly replicated transitions are replayed.
            bool wasBroken = _defeatBroken;
            bool wasSinking = _sinking;
            var zdo = GetCachedZdo();
            if (zdo != null)
                LoadFullNetworkState(zdo);

            if (_defeatBroken && !wasBroken)
            {
                // Reapply the broken-hull visuals on the peer taking over authority.
                _defeatBroken = false;
                ApplyDefeatedHullBreakVisuals(false);
            }

            if (_sinking && !wasSinking)
            {
                // Finish the sinking work when a peer first observes the replicated flag.
                _sinking = false;
                BeginSinking(true);
            }
            // Targets and provocation are cleared, and the scan and aggro timers set to now, so
            // the new owner picks targets from its own view at once.
            _target = null;
            _pirateTarget = null;
            _targetShip = null;
            _targetShipBody = null;
            _provokedByPlayer = false;
            _playerShipEncounterGraceUntil = -1f;
            _nextTargetScan = Time.time;
            _nextAggroUpdate = Time.time;
            // A sinking hull keeps only bare authority, with no crew adoption or search.
            if (_sinking)
            {
                _authority = true;
                return;
            }

            BeginAuthority(true);

            _plugin?.LogVerbose("Pirate ship simulation moved to this peer (ship id " + _shipId + ").");
        }
    }
}
