/*
 * Tracks how a pirate ship reacts to players and rival pirates: it credits player rams and hull
 * damage, records hull defeat, chooses combat targets and attack movement modes, steers patrols
 * and hearing-based investigations, samples hull health, and scores morale. A collision stores a
 * one-second ram memory. RecordHullDamageSource uses that memory to credit damage that has no
 * attacker, and NotifyHullDestroyed turns the last credit into the stored kill credit.
 * RefreshTarget keeps or picks a target, or falls back to suspicion, lane patrol and then random
 * patrol turns. Fleet losses and peaks are kept in collections keyed by fleet id, which
 * CalculateMorale reads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
namespace AtlasPirateShips;
internal sealed partial class PirateShipController : MonoBehaviour {
    /// <summary>
    /// Only the authority copy records rams, and only while the hull is still afloat and
    /// undefeated. A missing collision or missing own body also ends the check early.
    /// </summary>
    internal void RecordPlayerRamCollision(Collision collision) {
        if (!_authority || collision == null || _body == null || _sinking || _hullDefeated) {
            return;
        }
        // The Ship is looked up from the collider's parents first and then from the rigidbody's
        // parents. Collisions with this ship itself or with any other pirate ship are ignored.
        Ship ship = null;
        if (collision.collider != null) {
            ship = collision.collider.GetComponentInParent<Ship>();
        }

        if (ship == null && collision.rigidbody != null) {
            ship = collision.rigidbody.GetComponentInParent<Ship>();
        }

        if (ship == null || ship == _ship || AtlasPirateShipsPlugin.IsPirateShip(ship)) {
            return;
        }

        // A ship with no player aboard cannot produce a ram credit, so the check stops here.
        Player player = FindPlayerAboardShip(ship);
        if (player == null) {
            return;
        }

        // The collision's own rigidbody is preferred; the ship body is fetched through the
        // reflection helper only when the collision carries none.
        Rigidbody shipBody = collision.rigidbody != null ? collision.rigidbody : PirateReflection.GetShipBody(ship);
        if (shipBody == null) {
            return;
        }

        // The vertical part is dropped so that only horizontal approach counts. When the two
        // centres are less than 0.1 m apart horizontally (squared length under 0.01), there is no
        // usable direction and no ram is recorded.
        Vector3 toPirate = transform.position - ship.transform.position;
        toPirate.y = 0f;
        // A ram counts only when the player hull moves toward this ship at 0.75 m/s or more
        // along the horizontal line between them, and the relative impact speed is at least
        // 1.25 m/s.
        if (!(toPirate.sqrMagnitude < 0.01f)) {
            toPirate.Normalize();
            Vector3 shipVelocity = shipBody.linearVelocity;
            shipVelocity.y = 0f;
            Vector3 relativeVelocity = collision.relativeVelocity;
            relativeVelocity.y = 0f;
            // The approach test uses the player ship's own velocity, while the impact test uses
            // the relative velocity. For example, a hull closing at 2 m/s with 1.5 m/s relative
            // speed counts as a ram, but a hull closing at only 0.5 m/s does not, however hard the
            // impact.
            if (!(Vector3.Dot(shipVelocity, toPirate) < 0.75f) && !(relativeVelocity.magnitude < 1.25f)) {
                _recentPlayerRamPlayer = player;
                _recentPlayerRamShip = ship;
                // This one-second window is the only period in which later unattributed hull
                // damage can fall back to this rammer.
                _recentPlayerRamUntil = Time.time + 1f;
                // Only battle ships and spawn-roaming ships that are not retreating react at once;
                // other ships just remember the ram for damage credit.
                if ((IsPirateBattleShip() || IsSpawnRoaming()) && !_retreating) {
                    NotifyPlayerAggression(player, ship, "player ram");
                }
            }
        }
    }

    private void TryHandlePlayerRam(Collision collision) {
        RecordPlayerRamCollision(collision);
    }

    /// <summary>
    /// A direct player attacker always wins. Without one, the recent rammer is used only when
    /// allowRecentRam is set, the window is still open and that player is alive. The credit flag
    /// and timestamp are overwritten on every call, so damage from a non-player source clears an
    /// earlier player credit.
    /// </summary>
    internal void RecordHullDamageSource(Player? directPlayer, bool allowRecentRam = true) {
        if (!_authority || _hullDefeated || _sinking) {
            return;
        }
        Player player = directPlayer;
        Ship playerShip = directPlayer != null ? PirateReflection.GetPlayerShip(directPlayer) : null;
        if (player == null && allowRecentRam && Time.time <= _recentPlayerRamUntil && _recentPlayerRamPlayer != null && !_recentPlayerRamPlayer.IsDead()) {
            player = _recentPlayerRamPlayer;
            playerShip = _recentPlayerRamShip;
        }
        _lastHullDamageCreditedToPlayer = player != null;
        _lastHullDamageSourceAt = Time.time;
        if (player != null) {
            NotifyPlayerAggression(player, playerShip, directPlayer != null ? "player attack on hull" : "player ram damage");
        }
    }

    /// <summary>
    /// Every path returns true. The method leaves state untouched when the ship is already sinking,
    /// has no authority, is already defeated, or all home defenders are defeated; otherwise it
    /// settles attribution and marks the hull defeated.
    /// </summary>
    internal bool NotifyHullDestroyed(HitData? killingHit) {
        if (_sinking) {
            return true;
        }
        if (!_authority) {
            return true;
        }
        if (_hullDefeated) {
            return true;
        }
        if (AllHomeDefendersDefeated()) {
            return true;
        }
        if (killingHit != null) {
            try {
                // A player killer gets direct credit with no ram fallback. A non-player killer
                // clears credit. A hit with no attacker may still fall back to a recent ram. Any
                // exception thrown while reading the hit is swallowed, and the previous
                // attribution is kept.
                Character? killer = killingHit.GetAttacker();
                if (killer is Player attacker) {
                    RecordHullDamageSource(attacker, allowRecentRam: false);
                } else if (killer != null) {
                    RecordHullDamageSource(null, allowRecentRam: false);
                } else {
                    RecordHullDamageSource(null);
                }
            } catch {
            }
        } else if (_lastHullDamageSourceAt < 0f || Time.time - _lastHullDamageSourceAt > HullDestroySourceGraceSeconds) {
            RecordHullDamageSource(null, allowRecentRam: false);
        }

        // The kill credit is frozen from the last attribution, and retreat flags are cleared so a
        // defeated hull stops retreat handling. Both flags are also written to the ZDO so they are
        // stored with the networked object.
        _hullDefeated = true;
        _hullDefeatKilledByPlayer = _lastHullDamageCreditedToPlayer;
        _hullDefeatedSince = Time.time;
        _retreating = false;
        _battleRetreatReturning = false;
        ZDO? cachedZdo = GetCachedZdo();
        if (cachedZdo != null) {
            cachedZdo.Set("AtlasPirateHullDefeated", value: true);
            cachedZdo.Set("AtlasPirateHullKilledByPlayer", _hullDefeatKilledByPlayer);
        }
        if (_plugin != null && _plugin.IsVerboseLoggingEnabled) {
            _plugin.LogVerbose("Pirate hull destroyed; playerCredit=" + _hullDefeatKilledByPlayer);
        }
        return true;
    }

    /// <summary>
    /// Boarding resumes only for an authority ship that has its pilot, is not retreating, defeated
    /// or sinking, is not already boarding, has the boarding role and a live combat target ship,
    /// and is past its boarding give-up time.
    /// </summary>
    private void TryResumeBoardingRoleAgainstCurrentTarget() {
        if (!_authority || _pilotLost || _retreating || _hullDefeated || _sinking || _movementMode == PirateMovementMode.Boarding || !HasBoardingRole() || _targetShip == null || !HasCombatTarget() || Time.time < _boardingGiveUpUntil) {
            return;
        }
        int availableBoardingPartySize = GetAvailableBoardingPartySize(_targetShip);
        // Short-circuit order matters: the reservation is attempted only when there is free
        // boarding capacity, so no target is reserved for an empty party.
        if (availableBoardingPartySize <= 0 || !TryReserveBoardingTarget(_targetShip)) {
            return;
        }
        // A parallel side is chosen after the mode switch so that boarding approaches from the
        // nearer flank.
        SetMovementMode(PirateMovementMode.Boarding, true);
        SelectClosestParallelSide(_targetShip);
        _plugin?.LogVerbose("Boarding-role pirate reacquired its current target for boarding with capacity for " + availableBoardingPartySize + " boarder" + ((availableBoardingPartySize == 1) ? string.Empty : "s") + ".");
    }

    /// <summary>
    /// Every per-target pursuit field is reset, and any previous boarding reservation is released
    /// before a new one is tried, so the old target does not stay reserved.
    /// </summary>
    private void BeginNewCombatTarget() {
        _boardingStationFailures = 0;
        _boardingFallbackCursor = 0;
        _ramAttackCommitted = false;
        _ramInterceptSide = 0f;
        _ramInterceptPhase = "Acquire";
        _parallelLaneEstablished = false;
        _parallelInterceptPhase = "Acquire";
        _pursuitStartedAt = Time.time;
        _lastEscapeDistance = -1f;
        _escapeIncreasingSince = -1f;
        ReleaseBoardingTargetReservation();
        // The planned mode comes from the ZDO and reads as 0 when the view or ZDO is missing. Only
        // the values 1 and 2 are used, cast straight to PirateMovementMode, and they are cleared
        // back to 0 so each plan is applied once.
        int plannedMode = _view != null && _view.GetZDO() != null ? _view.GetZDO().GetInt("AtlasPiratePlannedMovementMode", 0) : 0;
        PirateMovementMode pirateMovementMode;
        bool boardingRole = HasBoardingRole();
        int availableBoardingPartySize = boardingRole ? GetAvailableBoardingPartySize(_targetShip) : 0;
        // The reservation is tried last, so it is only taken when the role, capacity and cooldown
        // checks have already passed.
        if (boardingRole && availableBoardingPartySize > 0 && Time.time >= _boardingGiveUpUntil && TryReserveBoardingTarget(_targetShip)) {
            pirateMovementMode = PirateMovementMode.Boarding;
            _plugin?.LogVerbose("Boarding-role pirate reserved target with capacity for " + availableBoardingPartySize + " boarder" + ((availableBoardingPartySize == 1) ? string.Empty : "s") + "; captain remains aboard.");
        } else {
            if (boardingRole) {
                if (availableBoardingPartySize <= 0) {
                    _plugin?.LogVerbose("Boarding-role pirate has no eligible non-captain crew/target capacity; using normal combat behavior.");
                } else {
                    _plugin?.LogVerbose("Boarding-role pirate could not reserve this target because another boarding party owns it or the target is in its post-party safety cooldown; using normal combat behavior.");
                }
            }
            if (plannedMode == 1 || plannedMode == 2) {
                pirateMovementMode = (PirateMovementMode)plannedMode;
                _view.GetZDO().Set("AtlasPiratePlannedMovementMode", 0);
            } else {
                bool pirateOnlyTarget = _pirateTarget != null && _target == null;
                // Pirate-only targets use the battle ram chance and player targets use the normal
                // one, each clamped to 0..1. With a chance of 0.3, a random value below 0.3 picks
                // Ram, giving roughly a 30% chance; otherwise the mode is Parallel.
                float ramChance = pirateOnlyTarget ? Mathf.Clamp01(_plugin.PirateBattleRamBehaviorChance.Value) : Mathf.Clamp01(_plugin.RamBehaviorChance.Value);
                if (!pirateOnlyTarget && HasCultistSpecialist()) {
                    // A cultist specialist raises the ram chance to at least 0.75 against player
                    // targets.
                    ramChance = Mathf.Max(ramChance, 0.75f);
                }
                pirateMovementMode = !(UnityEngine.Random.value < ramChance) ? PirateMovementMode.Parallel : PirateMovementMode.Ram;
            }
        }
        SetMovementMode(pirateMovementMode, true);
        // Ram needs no flank, but Parallel and Boarding both approach from a side, so one is
        // picked when a target ship exists.
        if ((pirateMovementMode == PirateMovementMode.Parallel || pirateMovementMode == PirateMovementMode.Boarding) && _targetShip != null) {
            SelectClosestParallelSide(_targetShip);
        }
    }

    /// <summary>
    /// Target priority is: the current player target if still in keep range; then the current
    /// pirate target unless a visible player is closer; then the nearest visible player or pirate,
    /// with ties going to the player. With nothing found, the ship falls back to suspicion, then
    /// lane patrol, then a random patrol turn.
    /// </summary>
    private void RefreshTarget() {
        if (_retreating) {
            return;
        }
        List<Player> allPlayers = Player.GetAllPlayers();
        // The sight radius is at least 120 m in battles and 50 m otherwise. A pirate target is
        // kept out to three times that and never less than 450 m, so a 200 m sight radius keeps
        // pirates within 600 m.
        float sightRadius = _pirateBattle ? Mathf.Max(120f, _plugin.PirateBattleAggroRadius.Value) : Mathf.Max(50f, _plugin.AggroVisionRadius.Value);
        float pirateKeepRadius = Mathf.Max(450f, sightRadius * 3f);
        // The leash has hysteresis. Leaving the leash radius drops the target and starts the
        // return home, and targeting resumes only inside 82% of that radius. With a 300 m leash,
        // the ship must come back within 246 m.
        if (_pirateBattle && !_provokedByPlayer && _hasBattleHomePosition) {
            Vector3 fromHome = transform.position - _battleHomePosition;
            fromHome.y = 0f;
            float battleLeashRadius = GetBattleLeashRadius();
            if (fromHome.sqrMagnitude > battleLeashRadius * battleLeashRadius) {
                _returningToBattleHome = true;
                LoseTarget();
                return;
            }

            if (_returningToBattleHome) {
                float resumeRadius = battleLeashRadius * 0.82f;
                if (fromHome.sqrMagnitude > resumeRadius * resumeRadius) {
                    return;
                }

                _returningToBattleHome = false;
            }
        }
        Player nearestPlayer = null;
        Ship nearestPlayerShip = null;
        float nearestPlayerDistanceSqr = float.MaxValue;
        bool spawnRoaming = IsSpawnRoaming();
        ZDO cachedZdo = GetCachedZdo();
        bool spawnHunter = cachedZdo != null && cachedZdo.GetBool("AtlasPirateSpawnHunter", false);
        // Hearing is used only by ordinary ships that are not battle, spawn-hunter or roaming
        // ships. It also needs the ship to be already suspicious or past its suspicion cooldown.
        bool canHear = !_pirateBattle && !spawnHunter && !spawnRoaming && (_suspicious || Time.time >= _suspicionCooldownUntil);
        Ship heardShip = null;
        float heardDistanceSqr = float.MaxValue;
        if (allPlayers != null) {
            foreach (Player player in allPlayers) {
                if (player == null || player.IsDead()) {
                    continue;
                }

                // Only players aboard a ship that is not a pirate ship are considered; swimmers
                // and players on land are skipped.
                Ship playerShipForOccupancy = GetPlayerShipForOccupancy(player);
                if (playerShipForOccupancy == null || AtlasPirateShipsPlugin.IsPirateShip(playerShipForOccupancy)) {
                    continue;
                }

                float visionRadius = _plugin.GetPlayerAggroVisionRadius(player);
                if (spawnHunter) {
                    visionRadius = Mathf.Max(visionRadius, SpawnHunterAcquireRadius);
                }

                Vector3 toPlayer = player.transform.position - transform.position;
                float distanceSqr = toPlayer.sqrMagnitude;
                // The nearest player ship within its own hearing radius is kept. Because the
                // radius depends on that ship's speed setting, a nearer ship can be unheard while
                // a farther one is heard.
                if (canHear && distanceSqr < heardDistanceSqr) {
                    float hearingRadius = GetHearingRadius(playerShipForOccupancy);
                    if (distanceSqr <= hearingRadius * hearingRadius) {
                        heardShip = playerShipForOccupancy;
                        heardDistanceSqr = distanceSqr;
                    }
                }

                // While roaming, players beyond the wake distance are skipped entirely, so they
                // cannot be seen either.
                if (spawnRoaming) {
                    float spawnRoamWakeDistance = GetSpawnRoamWakeDistance(playerShipForOccupancy);
                    if (distanceSqr > spawnRoamWakeDistance * spawnRoamWakeDistance) {
                        continue;
                    }

                    // The first player inside the wake distance ends roaming. Players checked
                    // earlier in this loop were skipped by the continue above, so only this and later
                    // players can be selected this pass.
                    EndSpawnRoaming("a player came within " + spawnRoamWakeDistance.ToString("0") + " m");
                    spawnRoaming = false;
                }

                // Candidates must be within this player's vision radius, and their ship must be
                // inside the battle leash. The strict comparison means that on equal distance the
                // earlier player in the list stays selected.
                if (distanceSqr <= visionRadius * visionRadius && distanceSqr < nearestPlayerDistanceSqr && IsInsideBattleLeash(playerShipForOccupancy.transform.position, 0f)) {
                    nearestPlayer = player;
                    nearestPlayerShip = playerShipForOccupancy;
                    nearestPlayerDistanceSqr = distanceSqr;
                }
            }
        }

        // A live player target is kept while it is within max(800, 2.5 × vision radius). A 200 m
        // vision radius gives 800 m and a 400 m one gives 1000 m. Distance is measured to the
        // player, and the leash is checked at the ship.
        if (_target != null && !_target.IsDead()) {
            Ship targetPlayerShip = GetPlayerShipForOccupancy(_target);
            if (targetPlayerShip != null && !AtlasPirateShipsPlugin.IsPirateShip(targetPlayerShip)) {
                float targetVisionRadius = _plugin.GetPlayerAggroVisionRadius(_target);
                float keepRadius = Mathf.Max(800f, targetVisionRadius * 2.5f);
                if ((_target.transform.position - transform.position).sqrMagnitude <= keepRadius * keepRadius && IsInsideBattleLeash(targetPlayerShip.transform.position, 0f)) {
                    EndAbandonedShipHunt(null);
                    _targetShip = targetPlayerShip;
                    _targetShipBody = PirateReflection.GetShipBody(targetPlayerShip);
                    RefreshPlayerShipEncounterGrace();
                    return;
                }
            } else if (targetPlayerShip == null) {
                if (UpdateAbandonedShipHunt(nearestPlayer)) {
                    return;
                }
            } else if (_targetShip != null && !AtlasPirateShipsPlugin.IsPirateShip(_targetShip) && IsCommittedPlayerShipInEncounterGrace(_targetShip)) {
                float targetVisionRadius = _plugin.GetPlayerAggroVisionRadius(_target);
                float keepRadius = Mathf.Max(800f, targetVisionRadius * 2.5f);
                if ((_targetShip.transform.position - transform.position).sqrMagnitude <= keepRadius * keepRadius && IsInsideBattleLeash(_targetShip.transform.position, 0f)) {
                    _targetShipBody = PirateReflection.GetShipBody(_targetShip);
                    return;
                }
            }
        }

        if (IsValidPirateTarget(_pirateTarget)) {
            float pirateDistanceSqr = (_pirateTarget.transform.position - transform.position).sqrMagnitude;
            if (pirateDistanceSqr <= pirateKeepRadius * pirateKeepRadius && IsInsideBattleLeash(_pirateTarget.transform.position, 0f)) {
                // A visible player strictly closer than the kept pirate target takes priority over
                // it.
                if (nearestPlayer != null && nearestPlayerDistanceSqr < pirateDistanceSqr) {
                    CommitPlayerTarget(nearestPlayer, nearestPlayerShip, nearestPlayerDistanceSqr);
                } else {
                    _targetShip = _pirateTarget._ship;
                    _targetShipBody = _pirateTarget._body;
                }
                return;
            }
        }

        PirateShipController nearestPirate = null;
        // Starting from the squared sight radius limits the pirate search to ships inside sight
        // range.
        float nearestPirateDistanceSqr = sightRadius * sightRadius;
        foreach (PirateShipController activePirateShip in ActivePirateShips) {
            if (IsValidPirateTarget(activePirateShip) && IsInsideBattleLeash(activePirateShip.transform.position, 0f)) {
                float distanceSqr = (activePirateShip.transform.position - transform.position).sqrMagnitude;
                if (distanceSqr < nearestPirateDistanceSqr) {
                    nearestPirate = activePirateShip;
                    nearestPirateDistanceSqr = distanceSqr;
                }
            }
        }

        // On equal distance the player is chosen over the pirate.
        if (nearestPlayer != null && (nearestPirate == null || nearestPlayerDistanceSqr <= nearestPirateDistanceSqr)) {
            CommitPlayerTarget(nearestPlayer, nearestPlayerShip, nearestPlayerDistanceSqr);
            return;
        }

        if (nearestPirate != null) {
            CommitPirateTarget(nearestPirate, nearestPirateDistanceSqr);
            return;
        }

        LoseTarget();
        if (UpdateSuspicion(heardShip, heardDistanceSqr)) {
            return;
        }

        if (UpdateLanePatrol()) {
            return;
        }

        if (Time.time >= _nextPatrolTurn) {
            // The random turn is up to 70° either way from the current bow. It is then biased
            // toward a nearby player, and the next turn is scheduled 10 to 22 s later.
            float turnAngle = UnityEngine.Random.Range(-70f, 70f);
            _patrolDirection = Quaternion.AngleAxis(turnAngle, Vector3.up) * transform.forward;
            _patrolDirection.y = 0f;
            _patrolDirection.Normalize();
            KeepPatrolTowardNearbyPlayer(allPlayers);
            _nextPatrolTurn = Time.time + UnityEngine.Random.Range(10f, 22f);
        }
    }

    private bool IsLaneActive() {
        // The lane expires against network time in ticks, not Time.time. It also needs a back
        // direction longer than 0.1 m, or it counts as inactive.
        if (_laneUntilTicks > 0L && ZNet.instance != null && ZNet.instance.GetTime().Ticks < _laneUntilTicks) {
            return _laneBack.sqrMagnitude > 0.01f;
        }
        return false;
    }

    private bool UpdateLanePatrol() {
        if (!IsLaneActive()) {
            return false;
        }
        Vector3 toMeet = _laneMeet - transform.position;
        toMeet.y = 0f;
        // The ship heads to the meeting point until it is within 25 m (625 is 25 squared), then
        // latches _laneReached and follows the back direction. The 2 s delay keeps the random
        // patrol turn from overriding the lane.
        if (!_laneReached && toMeet.sqrMagnitude > 625f)
            _patrolDirection = toMeet.normalized;
        else {
            _laneReached = true;
            _patrolDirection = _laneBack.normalized;
        }
        _nextPatrolTurn = Time.time + 2f;
        return true;
    }

    private void EndLanePatrol() {
        // If the lane is already cleared, nothing is written; otherwise only the authority writes
        // the cleared expiry to the ZDO.
        if (_laneUntilTicks <= 0L) {
            return;
        }
        _laneUntilTicks = 0L;
        ZDO cachedZdo = GetCachedZdo();
        if (_authority && cachedZdo != null) {
            cachedZdo.Set("AtlasPirateLaneUntilTicks", 0L);
        }
    }

    /// <summary>
    /// Only players within 300 m horizontally count, since 90000 is 300 squared. The patrol heading
    /// is left alone when it is already within 90° of the nearest player. Otherwise the ship turns
    /// to a bearing 45° to 90° off the line to that player, on the same side it was heading.
    /// </summary>
    private void KeepPatrolTowardNearbyPlayer(List<Player>? players) {
        if (_pirateBattle || players == null) {
            return;
        }
        Vector3 toNearest = Vector3.zero;
        Player nearestPlayer = null;
        float nearestDistanceSqr = 90000f;
        foreach (Player player in players) {
            if (player != null && !player.IsDead()) {
                Vector3 toPlayer = player.transform.position - transform.position;
                toPlayer.y = 0f;
                if (toPlayer.sqrMagnitude < nearestDistanceSqr) {
                    nearestDistanceSqr = toPlayer.sqrMagnitude;
                    toNearest = toPlayer;
                    nearestPlayer = player;
                }
            }
        }

        // Under 1 m there is no usable direction, and with no player in range the vector stays
        // zero.
        if (toNearest.sqrMagnitude < 1f) {
            return;
        }

        toNearest.Normalize();
        float headingAngle = Vector3.SignedAngle(toNearest, _patrolDirection, Vector3.up);
        if (Mathf.Abs(headingAngle) <= 90f) {
            return;
        }

        // The patrol speed is the hull base speed times the speed multiplier (clamped 0.1..3)
        // times 0.42. If the player's course runs within 30° of the current heading, the heading
        // is kept.
        float patrolSpeed = GetHullBaseSpeed(Mathf.Max(1, PirateDefinitions.GetHullRank(_hullPrefabName))) * Mathf.Clamp(_plugin.ShipSpeedMultiplier.Value, 0.1f, 3f) * 0.42f;
        if (AtlasPirateShipsPlugin.TryGetPlayerCourse(nearestPlayer, patrolSpeed + 1f, out var course) && Vector3.Angle(course, _patrolDirection) <= 30f) {
            return;
        }

        // The sign of the signed angle picks the side. For example, at +120° the new heading is
        // toNearest rotated by +45° to +90°.
        float side = headingAngle >= 0f ? 1f : -1f;
        _patrolDirection = Quaternion.AngleAxis(side * UnityEngine.Random.Range(45f, 90f), Vector3.up) * toNearest;
        _patrolDirection.y = 0f;
        _patrolDirection.Normalize();
    }

    private float GetHearingRadius(Ship playerShip) {
        // The configured radius is clamped to 0..500 m and defaults to 120 m. A radius of zero or
        // below, or no ship, means the ship cannot be heard.
        float hearingRadius = _plugin == null || _plugin.PirateHearingRadius == null ? 120f : Mathf.Clamp(_plugin.PirateHearingRadius.Value, 0f, 500f);
        if (hearingRadius <= 0f || playerShip == null) {
            return 0f;
        }
        Ship.Speed speedSetting = playerShip.GetSpeedSetting();
        float speedFactor;
        switch (speedSetting) {
        case Ship.Speed.Full:
            speedFactor = 1f;
            break;
        case Ship.Speed.Half:
            speedFactor = 0.7f;
            break;
        case Ship.Speed.Back:
        case Ship.Speed.Slow:
            speedFactor = 0.35f;
            break;
        // Speed settings other than Full, Half, Slow and Back, such as a stopped ship, make no
        // noise.
        default:
            return 0f;
        }
        int hullRank = PirateDefinitions.GetHullRank(Utils.GetPrefabName(playerShip.gameObject));
        int rank = Mathf.Max(1, hullRank);
        float rankReduction = _plugin.GetHullHearingReduction(hullRank);
        // Each hull rank above 1 adds 10 m, and the per-rank reduction is subtracted. The result
        // is floored at 0, then scaled by speed and difficulty. For example, base 120, rank 3,
        // reduction 15, Half speed and difficulty 1 give (120 + 20 − 15) × 0.7 = 87.5 m.
        return Mathf.Max(0f, hearingRadius + (rank - 1) * 10f - rankReduction) * speedFactor * _plugin.DifficultyDetectionMultiplier;
    }

    private bool UpdateSuspicion(Ship? heardShip, float heardDistanceSqr) {
        float time = Time.time;
        // A new fix is taken at most once per HearingFixInterval. Velocity is measured from two
        // fixes at least 1 s apart on the same ship; otherwise the ship body's velocity is used.
        // It is capped at 20 m/s, since 400 is 20 squared.
        if (heardShip != null && time >= _nextHearingFix) {
            Vector3 position = heardShip.transform.position;
            Vector3 velocity;
            if (_suspicious && heardShip == _heardShip && _heardAt >= 0f && time - _heardAt >= 1f) {
                velocity = (position - _heardPosition) / (time - _heardAt);
            } else {
                Rigidbody shipBody = PirateReflection.GetShipBody(heardShip);
                velocity = shipBody == null ? Vector3.zero : shipBody.linearVelocity;
            }

            velocity.y = 0f;
            if (velocity.sqrMagnitude > 400f) {
                velocity = velocity.normalized * 20f;
            }

            if (!_suspicious) {
                _plugin?.LogVerbose("Pirate ship heard a player ship " + Mathf.Sqrt(heardDistanceSqr).ToString("0") + " m away (" + heardShip.GetSpeedSetting() + ") and is investigating.");
            }

            _suspicious = true;
            _heardShip = heardShip;
            _heardPosition = position;
            _heardVelocity = velocity;
            _heardAt = time;
            _nextHearingFix = time + HearingFixInterval;
        }

        if (!_suspicious) {
            return false;
        }

        // The trail is given up after the configured 10 to 300 s (default 50 s) without a fix. The
        // cooldown then keeps RefreshTarget from hearing again for a while.
        float giveUpSeconds = _plugin == null || _plugin.SuspicionGiveUpSeconds == null ? 50f : Mathf.Clamp(_plugin.SuspicionGiveUpSeconds.Value, 10f, 300f);
        if (time - _heardAt > giveUpSeconds) {
            EndSuspicion("lost the trail after " + giveUpSeconds.ToString("0") + " s");
            _suspicionCooldownUntil = time + SuspicionCooldownSeconds;
            return false;
        }

        int hullRank = Mathf.Max(1, PirateDefinitions.GetHullRank(_hullPrefabName));
        float speedMultiplier = _plugin != null ? Mathf.Clamp(_plugin.ShipSpeedMultiplier.Value, 0.1f, 3f) : 1f;
        // Clamping the approach speed to at least 1 m/s keeps the travel-time division finite.
        float approachSpeed = Mathf.Max(1f, GetHullBaseSpeed(hullRank) * speedMultiplier * SuspiciousSpeedFraction);
        float elapsed = Mathf.Min(time - _heardAt, MaxDeadReckonSeconds);
        Vector3 predicted = _heardPosition + _heardVelocity * elapsed;
        // Two passes refine the intercept point. Each pass predicts where the heard ship will be
        // once this ship arrives, with the lead capped at MaxInterceptLeadSeconds. For example, a
        // fix 10 s old moving east at 5 m/s starts 50 m east of the heard position and moves
        // further east by the travel time each pass.
        for (int i = 0; i < 2; i++) {
            Vector3 toPredicted = predicted - transform.position;
            toPredicted.y = 0f;
            float travelTime = Mathf.Min(toPredicted.magnitude / approachSpeed, MaxInterceptLeadSeconds);
            predicted = _heardPosition + _heardVelocity * (elapsed + travelTime);
        }

        Vector3 toIntercept = predicted - transform.position;
        toIntercept.y = 0f;
        if (toIntercept.sqrMagnitude > 1f) {
            _patrolDirection = toIntercept.normalized;
        }

        // Delaying the next patrol turn by 4 to 8 s stops RefreshTarget's random turn from
        // replacing the intercept heading.
        _nextPatrolTurn = time + UnityEngine.Random.Range(4f, 8f);
        return true;
    }

    private void EndSuspicion(string reason) {
        if (_suspicious) {
            // _heardAt = -1 makes the next fix fall back to body velocity, and _nextHearingFix = 0
            // allows that fix at once.
            _suspicious = false;
            _heardShip = null;
            _heardAt = -1f;
            _nextHearingFix = 0f;
            _plugin?.LogVerbose("Pirate ship stopped investigating: " + reason + ".");
        }
    }

    private void LoseTarget() {
        // While retreating, the current target is kept untouched.
        if (_retreating) {
            return;
        }
        if (HasCombatTarget() || _movementMode != PirateMovementMode.Search) {
            _plugin?.LogVerbose("Pirate ship lost its combat target and returned to Search mode.");
        }
        ReleaseBoardingTargetReservation();
        EndAbandonedShipHunt(null);
        // Search lingering is scheduled only after losing a player target, not a pirate one.
        if (_target != null && _pirateTarget == null) {
            _searchLingerUntil = Time.time + SearchLingerSeconds;
        }
        _attackStartedAt = -1f;
        _lastLandedHitAt = -1f;
        _giveUpClosestDistance = -1f;
        _target = null;
        _playerShipEncounterGraceUntil = -1f;
        _pirateTarget = null;
        _provokedByPlayer = false;
        _targetShip = null;
        _targetShipBody = null;
        _pursuitStartedAt = -1f;
        _lastEscapeDistance = -1f;
        _escapeIncreasingSince = -1f;
        SetMovementMode(PirateMovementMode.Search, false);
    }

    private void CacheHullWearNTear() {
        if (_hullWearNTear != null) {
            return;
        }
        // The first component whose runtime type name is "WearNTear" is used, inactive children
        // included. Its health method and fields are cached once; when none is found, the search
        // repeats on every call.
        Component[] componentsInChildren = GetComponentsInChildren<Component>(true);
        foreach (Component component in componentsInChildren) {
            if (component != null && component.GetType().Name == "WearNTear") {
                _hullWearNTear = component;
                Type type = component.GetType();
                _wearHealthPercentageMethod = type.GetMethod("GetHealthPercentage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _wearCurrentHealthField = type.GetField("m_health", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _wearMaxHealthField = type.GetField("m_healthMax", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                break;
            }
        }
    }

    private void UpdateHullHealthSample() {
        // Sampling runs at a load-scaled 0.25 s cadence.
        if (!(Time.time < _nextHullHealthSample)) {
            _nextHullHealthSample = Time.time + GetLoadScaledShipCadence(0.25f);
            CacheHullWearNTear();
            if (_hullWearNTear == null) {
                _cachedHullHealthFraction = 1f;
                return;
            }

            try {
                // The health-percentage method is preferred, and any non-float result is
                // converted. The raw health fields are the fallback and are used only when the
                // maximum exceeds 0.001; otherwise the previous fraction is kept. Any failure
                // resets the fraction to full health.
                if (_wearHealthPercentageMethod != null) {
                    object result = _wearHealthPercentageMethod.Invoke(_hullWearNTear, null);
                    if (result is float) {
                        float fraction = (float)result;
                        _cachedHullHealthFraction = Mathf.Clamp01(fraction);
                        return;
                    }

                    if (result != null) {
                        _cachedHullHealthFraction = Mathf.Clamp01(Convert.ToSingle(result));
                        return;
                    }
                }

                if (_wearCurrentHealthField != null && _wearMaxHealthField != null) {
                    float health = Convert.ToSingle(_wearCurrentHealthField.GetValue(_hullWearNTear));
                    float maxHealth = Convert.ToSingle(_wearMaxHealthField.GetValue(_hullWearNTear));
                    if (maxHealth > 0.001f) {
                        _cachedHullHealthFraction = Mathf.Clamp01(health / maxHealth);
                    }
                }
            } catch (Exception ex) {
                _cachedHullHealthFraction = 1f;
                _plugin?.LogVerbose("Pirate hull health lookup failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Counts fleet members that are not sinking, along with their highest hull rank (at least 1).
    /// The stored peaks only ever rise, so later losses never lower them.
    /// </summary>
    private void RefreshFleetPeakState() {
        if (_fleetId <= 0) {
            return;
        }
        HashSet<PirateShipController> fleetMembers = GetFleetMembers(_fleetId);
        if (fleetMembers == null || fleetMembers.Count == 0) {
            return;
        }
        int members = 0;
        int peakRank = 0;
        foreach (PirateShipController member in fleetMembers) {
            if (member != null && !member._sinking) {
                members++;
                peakRank = Mathf.Max(peakRank, Mathf.Max(1, PirateDefinitions.GetHullRank(member._hullPrefabName)));
            }
        }

        if (!FleetPeakMembers.TryGetValue(_fleetId, out var peakMembers) || members > peakMembers) {
            FleetPeakMembers[_fleetId] = members;
        }

        if (!FleetPeakHullRank.TryGetValue(_fleetId, out var peakHullRank) || peakRank > peakHullRank) {
            FleetPeakHullRank[_fleetId] = peakRank;
        }
    }

    private void ReportFleetShipLost() {
        // The loss is counted once per ship. Peaks are refreshed before the lost count is
        // incremented.
        if (_fleetLossReported || _fleetId <= 0) {
            return;
        }
        _fleetLossReported = true;
        RefreshFleetPeakState();
        FleetLostMembers.TryGetValue(_fleetId, out var lostMembers);
        FleetLostMembers[_fleetId] = lostMembers + 1;
        int hullRank = Mathf.Max(1, PirateDefinitions.GetHullRank(_hullPrefabName));
        FleetPeakHullRank.TryGetValue(_fleetId, out var peakHullRank);
        // A lost ship ranked below the peak cannot be the strongest. Otherwise the strongest
        // counts as lost when no other member that is not sinking or retreating has a rank at or
        // above the peak. In a fleet of ranks 3 and 2, losing the rank-3 ship flags the loss.
        if (hullRank < peakHullRank) {
            return;
        }
        bool peakRankRemains = false;
        HashSet<PirateShipController> fleetMembers = GetFleetMembers(_fleetId);
        if (fleetMembers != null) {
            foreach (PirateShipController member in fleetMembers) {
                if (member != null && member != this && !member._sinking && !member._retreating && Mathf.Max(1, PirateDefinitions.GetHullRank(member._hullPrefabName)) >= peakHullRank) {
                    peakRankRemains = true;
                    break;
                }
            }
        }

        if (!peakRankRemains) {
            FleetStrongestShipLost.Add(_fleetId);
        }
    }

    /// <summary>
    /// Morale starts at 100 and loses points for low hull, a lost captain,
    /// crew deaths, fleet losses and a lost flagship; the result is clamped between 0 and that
    /// start value.
    /// </summary>
    private float CalculateMorale() {
        float morale = 100f;
        float hullFraction = Mathf.Clamp01(_cachedHullHealthFraction);
        // The hull penalties stack: 10 points at or below 75% hull, and 25 in total at or below
        // 50%.
        if (hullFraction <= 0.75f) {
            morale -= 10f;
        }
        if (hullFraction <= 0.5f) {
            morale -= 15f;
        }
        if (_captainKilled || _captain == null || _captain.IsDead()) {
            morale -= 20f;
        }
        // The expected crew size is preferred over the live crew list. Deaths are clamped to the
        // crew count, so 2 deaths out of 5 cost 60 × 2 / 5 = 24 points.
        int crewCount = _expectedCrewCount > 0 ? _expectedCrewCount : _crew.Count;
        int crewDeaths = Mathf.Clamp(_historicalCrewDeaths, 0, Mathf.Max(0, crewCount));
        if (crewCount > 0) {
            morale -= 60f * crewDeaths / crewCount;
        }
        // Each lost fleet member costs 20 points, and losing the strongest ship costs 30 more.
        if (_fleetId > 0) {
            RefreshFleetPeakState();
            FleetLostMembers.TryGetValue(_fleetId, out var lostMembers);
            morale -= lostMembers * 20f;
            if (FleetStrongestShipLost.Contains(_fleetId)) {
                morale -= 30f;
            }

            FleetPeakMembers.TryGetValue(_fleetId, out var peakMembers);
            // Outside pirate battles, a fleet that peaked at two or more ships takes the extra
            // penalty once at least half are lost. A peak of 4 with 2 lost qualifies.
            if (!_pirateBattle && peakMembers >= 2 && lostMembers * 2 >= peakMembers) {
                morale -= FleetHalfLostMoralePenalty;
            }
        }

        return Mathf.Clamp(morale, 0f, 100f);
    }
}
