/*
 * Steers a pirate ship for one update by choosing a movement behaviour and ending nearly every
 * path in SetSailMode plus ApplyMovement, or handing off to a dedicated drive method. The order of
 * checks sets priority: lost pilot, then retreat, then the battle leash, then swimmer hunting,
 * then search, then broadside or boarding station-keeping, then ramming. Many fields of the
 * partial class carry state between calls, such as ram commitment, lane-established flags and
 * Time.time deadlines. The hysteresis and hold windows only work when this runs repeatedly on the
 * same controller. Cruise speed is computed once and every later speed, cap and bonus is scaled
 * from it.
 */
using UnityEngine;

namespace AtlasPirateShips;

internal sealed partial class PirateShipController : MonoBehaviour
{
    /// <summary>
    /// Runs once per movement tick. It reads the target fields set elsewhere and writes ram and
    /// parallel diagnostic fields (intercept point, lead seconds, phase strings) as it goes, so
    /// those fields describe the most recent tick only.
    /// </summary>
    private void DriveBoat()
    {
        // Without a Rigidbody or with the pilot lost, the desired-velocity flag is cleared and the
        // sails are stopped before drifting, so no steering request from an earlier tick stays
        // active.
        if (_body == null || _pilotLost)
        {
            _hasDesiredHorizontalVelocity = false;
            SetSailMode((int)Ship.Speed.Stop);
            ApplyDrift();
            return;
        }

        // A kinematic Rigidbody ignores forces and physics-driven velocity, so it is switched to
        // dynamic here. The warning is logged each time this happens.
        _body.WakeUp();
        if (_body.isKinematic)
        {
            _body.isKinematic = false;
            _plugin.LogWarning("Pirate ship Rigidbody was kinematic; forcing dynamic physics for AI movement.");
        }

        // Both contact flags are cleared every tick and are set again only in the boarding-contact
        // and close-ram cases below, so they describe the current tick alone.
        _boardingContactMode = false;
        _ramContactMode = false;
        // The rank is floored at 1, so an unknown hull that reports 0 or less still gets a base
        // speed lookup.
        int ownHullRank = Mathf.Max(1, PirateDefinitions.GetHullRank(_hullPrefabName));
        float ownBaseSpeed = GetHullBaseSpeed(ownHullRank);
        // The user multiplier is limited to 0.1–3. The same speedScale also scales every turn rate
        // passed to ApplyMovement.
        float speedScale = Mathf.Clamp(_plugin.ShipSpeedMultiplier.Value, 0.1f, 3f);
        float windCruiseFactor = GetPirateWindCruiseFactor();
        float windCatchupFactor = GetPirateWindCatchupFactor(windCruiseFactor);
        // Example: base 6, scale 1, wind factor 0.8 and damage factor 0.9 give a cruise speed of
        // 4.32. The pursuit ceiling is then that value times a rank-dependent multiplier.
        float cruiseSpeed = ownBaseSpeed * speedScale * windCruiseFactor * GetHullDamageSpeedFactor();
        _pursuitSpeedCeiling = cruiseSpeed * GetPursuitCeilingMultiplier(ownHullRank);
        // A pursuit boost applies only when chasing a non-pirate target. Against another pirate it
        // is 0, which zeroes the close-range attack bonus further down.
        float pursuitBoostFactor = _target != null && _pirateTarget == null ? GetPursuitBoostFactor() * windCatchupFactor : 0f;
        // Retreat outranks every other behaviour. A battle ship with a recorded home position
        // retreats toward it, and any other ship uses the generic retreat.
        if (_retreating || _movementMode == PirateMovementMode.Retreat)
        {
            if (_pirateBattle && _hasBattleHomePosition)
            {
                DriveBattleRetreatBoat(cruiseSpeed, speedScale);
            }
            else
            {
                DriveRetreatBoat(cruiseSpeed, speedScale);
            }
            return;
        }

        // Only an unprovoked battle ship is leashed. Return starts beyond the leash radius and
        // stops inside 82% of it, so with a 100 m radius it starts past 100 m and ends at 82 m,
        // which keeps the ship from toggling at the edge. Squared distances avoid a square root.
        if (_pirateBattle && !_provokedByPlayer && _hasBattleHomePosition)
        {
            Vector3 homeOffset = transform.position - _battleHomePosition;
            homeOffset.y = 0f;
            float leashRadius = GetBattleLeashRadius();
            if (homeOffset.sqrMagnitude > leashRadius * leashRadius) _returningToBattleHome = true;
            else if (_returningToBattleHome && homeOffset.sqrMagnitude <= (leashRadius * 0.82f) * (leashRadius * 0.82f)) _returningToBattleHome = false;
            if (_returningToBattleHome)
            {
                Vector3 returnDirection = _battleHomePosition - transform.position;
                returnDirection.y = 0f;
                // When the ship already sits on the home point, its own forward is used so
                // Normalize never gets a near-zero vector.
                if (returnDirection.sqrMagnitude < 0.1f) returnDirection = transform.forward;
                returnDirection.Normalize();
                SetSailMode((int)Ship.Speed.Full);
                // The return runs at 72% of cruise speed with full sail. The current distance from
                // home is passed as the target distance.
                ApplyMovement(returnDirection, cruiseSpeed * 0.72f, 5f * speedScale, 0.72f, 0.5f, (int)Ship.Speed.Full, homeOffset.magnitude, 0f, Vector3.zero, "BattleReturn");
                return;
            }
        }

        // A swimmer hunt takes priority over ship targets and search, and fully handles its own
        // movement.
        if (IsHuntingSwimmer)
        {
            DriveTowardSwimmer(cruiseSpeed, speedScale);
            return;
        }

        float targetSpeed;
        float ownerTargetDistance;
        Ship effectiveTarget;
        Rigidbody effectiveBody;
        Vector3 effectiveVelocity;
        Vector3 combatTargetForward;
        Vector3 combatTargetMotionDirection;

        // The defaults describe patrol: a point 40 m along the patrol direction, no target and
        // zero speeds. The search branch can then run even when no combat target was found.
        Vector3 destination = transform.position + _patrolDirection * 40f;
        targetSpeed = 0f;
        ownerTargetDistance = 0f;
        effectiveTarget = null;
        effectiveBody = null;
        effectiveVelocity = Vector3.zero;
        combatTargetForward = transform.forward;
        combatTargetMotionDirection = Vector3.zero;
        if (HasCombatTarget())
        {
            effectiveTarget = _targetShip;
            ownerTargetDistance = effectiveTarget == null ? 0f : Vector3.Distance(transform.position, effectiveTarget.transform.position);
            // A combat target equal to the own ship switches on boarding contact mode with a point
            // straight ahead. That case skips the lane logic and reaches the ram section, which
            // holds heading at reduced speed.
            if (effectiveTarget == _ship)
            {
                _boardingContactMode = true;
                destination = transform.position + transform.forward * 40f;
            }
            else if (effectiveTarget != null)
            {
                effectiveBody = _targetShipBody;
                if (effectiveBody != null)
                {
                    // Only the horizontal velocity is used. A target without a Rigidbody is
                    // treated as stationary (speed 0).
                    Vector3 targetVelocity = effectiveBody.linearVelocity;
                    effectiveVelocity = new Vector3(targetVelocity.x, 0f, targetVelocity.z);
                    targetSpeed = effectiveVelocity.magnitude;
                }
                combatTargetForward = new Vector3(effectiveTarget.transform.forward.x, 0f, effectiveTarget.transform.forward.z);
                // If the target's forward is nearly vertical, its flattened length is near zero,
                // so its velocity direction is used instead, falling back to the own forward.
                if (combatTargetForward.sqrMagnitude < 0.01f) combatTargetForward = effectiveVelocity.sqrMagnitude > 0.01f ? effectiveVelocity.normalized : transform.forward;
                combatTargetForward.Normalize();
                // Velocity counts as the motion direction only above 0.4 m/s (0.16 is 0.4
                // squared). Slower targets use their facing.
                combatTargetMotionDirection = effectiveVelocity.sqrMagnitude > 0.16f ? effectiveVelocity.normalized : combatTargetForward;
                if (_movementMode == PirateMovementMode.Parallel || _movementMode == PirateMovementMode.Boarding)
                {
                    // Cross(up, forward) is the target's right-hand horizontal, and _parallelSide
                    // flips it to the chosen side. For a target facing +Z this gives +X times the
                    // side.
                    Vector3 lateralDirection = Vector3.Cross(Vector3.up, combatTargetForward).normalized * _parallelSide;
                    int targetRank = Mathf.Max(1, PirateDefinitions.GetHullRank(Utils.GetPrefabName(effectiveTarget.gameObject)));
                    float preferred = _movementMode == PirateMovementMode.Boarding ? GetBoardingPreferredDistance(ownHullRank, targetRank) : GetParallelPreferredDistance(ownHullRank, targetRank, HasCultistSpecialist());
                    Vector3 ownBowRel = GetShipBowWorld(_ship) - transform.position;
                    // The point places the own bow beside the target bow at the preferred
                    // distance. Subtracting the bow's offset from the transform turns that bow
                    // position into a transform position.
                    destination = GetShipBowWorld(effectiveTarget) + lateralDirection * preferred - ownBowRel;
                }
                else
                {
                    Vector3 attackDirection = combatTargetMotionDirection.sqrMagnitude > 0.01f ? combatTargetMotionDirection.normalized : combatTargetForward;
                    Vector3 attackLateral = Vector3.Cross(Vector3.up, attackDirection).normalized;
                    Vector3 targetRelative = transform.position - effectiveTarget.transform.position;
                    targetRelative.y = 0f;
                    // These are the ship's coordinates in the target's motion frame. Positive
                    // along means ahead of the target's hull and positive lateral means on its
                    // right.
                    _ramAlongTarget = Vector3.Dot(targetRelative, attackDirection);
                    _ramLateralTarget = Vector3.Dot(targetRelative, attackLateral);
                    // A committed ram is dropped only when the ship has fallen more than 16 m
                    // behind and is more than 22 m away. The intercept side is then chosen afresh.
                    if (_ramAttackCommitted && _ramAlongTarget < -16f && ownerTargetDistance > 22f)
                    {
                        _ramAttackCommitted = false;
                        _ramInterceptSide = 0f;
                    }
                    if (!_ramAttackCommitted)
                    {
                        // The ram commits once the ship is at least 4 m ahead along the target's
                        // course, the target moves under 0.75 m/s, or the distance is under 6.5 m.
                        if (_ramAlongTarget >= 4f || targetSpeed < 0.75f || ownerTargetDistance < 6.5f)
                        {
                            _ramAttackCommitted = true;
                        }
                    }
                    if (!_ramAttackCommitted)
                    {
                        // Acquire phase: the ship aims at a point ahead of the target so it can
                        // swing in. Example: 28 m behind gives a 4.5 s lead and a 21.8 m minimum
                        // ahead. A target moving 5 m/s along its course needs 22.5 m, so the ahead
                        // distance becomes 22.5 m.
                        float behindDistance = Mathf.Max(0f, -_ramAlongTarget);
                        _ramLeadSeconds = Mathf.Clamp(2.5f + behindDistance / 14f, 2.5f, 7f);
                        float requiredLead = Vector3.Dot(effectiveVelocity * _ramLeadSeconds, attackDirection);
                        float minimumAhead = Mathf.Clamp(12f + behindDistance * 0.35f,
                            12f, 34f);
                        _ramAheadDistance = Mathf.Max(minimumAhead, requiredLead);
                        // The side is picked once per approach. It is the side the ship already
                        // occupies if it is more than 0.75 m off the target's line; otherwise the
                        // instance ID's parity decides. It stays fixed until the commitment is
                        // released.
                        if (Mathf.Abs(_ramInterceptSide) < 0.5f)
                        {
                            _ramInterceptSide = Mathf.Abs(_ramLateralTarget) > 0.75f ? Mathf.Sign(_ramLateralTarget) : (GetInstanceID() & 1) == 0 ? 1f : -1f;
                        }
                        // The sideways offset grows from 4.5 m to at most 8.5 m as the ship falls
                        // behind. At 28 m behind it is 4.5 + 1.68 = 6.18 m.
                        float acquireLateral = Mathf.Clamp(4.5f + behindDistance * 0.06f, 4.5f, 8.5f);
                        _ramInterceptPoint = effectiveTarget.transform.position + attackDirection * _ramAheadDistance +
                            attackLateral * _ramInterceptSide * acquireLateral;
                        destination = _ramInterceptPoint;
                        _ramInterceptPhase = "Acquire";
                    }
                    else
                    {
                        // Attack phase aims at the target's predicted position, leading by 0.75 s
                        // beyond 24 m, 0.35 s beyond 12 m and 0.08 s at close range.
                        _ramLeadSeconds = ownerTargetDistance > 24f ? 0.75f :
                            ownerTargetDistance > 12f ? 0.35f : 0.08f;
                        _ramAheadDistance = targetSpeed * _ramLeadSeconds;
                        _ramInterceptPoint = effectiveTarget.transform.position + effectiveVelocity * _ramLeadSeconds;
                        destination = _ramInterceptPoint;
                        _ramInterceptPhase = "Attack";
                    }
                }
            }
        }

        Vector3 toDestination = destination - transform.position;
        toDestination.y = 0f;
        // Reaching the destination exactly would leave a near-zero vector, so the current forward
        // is used instead of normalizing it.
        if (toDestination.sqrMagnitude < 0.1f) toDestination = transform.forward;
        toDestination.Normalize();
        // With no combat target, or in Search mode, the ship travels at half sail at 42% of cruise
        // speed, or at the suspicious fraction when suspicious without a target. It never ramps up
        // for pursuit here.
        if (_movementMode == PirateMovementMode.Search || !HasCombatTarget())
        {
            bool suspiciousWaypoint = _suspicious && !HasCombatTarget();
            float waypointSpeed = cruiseSpeed * (suspiciousWaypoint ? SuspiciousSpeedFraction : 0.42f);
            int waypointSail = (int)Ship.Speed.Half;
            SetSailMode(waypointSail);
            ApplyMovement(toDestination, waypointSpeed, 4.5f * speedScale, 0.65f, 0.45f, waypointSail, 0f, targetSpeed,
                Vector3.zero, suspiciousWaypoint ? "Search-Suspicious" : "Search");
            return;
        }
        if (_movementMode == PirateMovementMode.Parallel || _movementMode == PirateMovementMode.Boarding)
        {
            // Lane keeping needs a real other ship. A null target or the own ship falls through to
            // the ram section below.
            if (effectiveTarget != null && effectiveTarget != _ship)
            {
                bool boardingPass = _movementMode == PirateMovementMode.Boarding;
                // A lane side is chosen on first use and afterwards only rechecked when the
                // heading changes or the lane goes bad.
                if (!_parallelSideInitialized) SelectClosestParallelSide(effectiveTarget);
                int targetRank = Mathf.Max(1, PirateDefinitions.GetHullRank(Utils.GetPrefabName(effectiveTarget.gameObject)));
                bool cultistCrew = HasCultistSpecialist();
                PirateShipController targetController = effectiveTarget.GetComponent<PirateShipController>();
                bool pirateTarget = targetController != null;
                // Against another pirate in broadside mode, the leader of the pair hands control
                // to DriveBattleLead. Otherwise the leading flag is cleared so a stale value does
                // not persist.
                if (!boardingPass && pirateTarget && IsBattleLeaderAgainst(targetController, ownerTargetDistance))
                {
                    DriveBattleLead(cruiseSpeed, speedScale, targetController);
                    return;
                }
                _battleLeading = false;
                // The larger rank only sizes the along-track window used in the centre-distance
                // collision test below.
                int combinedRank = Mathf.Max(ownHullRank, targetRank);
                Vector3 broadsideDirection = Vector3.Cross(Vector3.up, combatTargetForward).normalized * _parallelSide;
                float minimumDistance = boardingPass ? GetBoardingMinimumDistance(ownHullRank, targetRank) : GetParallelMinimumDistance(ownHullRank, targetRank);
                float closestSeparation = boardingPass ? GetBoardingPreferredDistance(ownHullRank, targetRank) :
                    GetParallelPreferredDistance(ownHullRank, targetRank, cultistCrew);
                Vector3 ownHullCenter = GetSelfHullCenterWorld();
                Vector3 targetHullCenter = GetTargetHullCenterWorld(effectiveTarget);
                Vector3 ownBow = GetShipBowWorld(_ship);
                Vector3 targetBow = GetShipBowWorld(effectiveTarget);
                Vector3 ownBowToTransform = ownBow - transform.position;
                Vector3 hullCenterGap = ownHullCenter - targetHullCenter;
                hullCenterGap.y = 0f;
                float centerGap = hullCenterGap.magnitude;
                float exactHullGap = GetShipHullSurfaceGap(_ship, effectiveTarget);
                // The measured hull gap feeds only the active pass, and the other variable gets
                // -1. Every later check tests for a value of at least 0, so -1 means no gap is
                // available for that pass.
                float boardingSurfaceGap = boardingPass ? exactHullGap : -1f;
                float parallelSurfaceGap = !boardingPass ? exactHullGap : -1f;
                // Touching a pirate target extends a hard separation hold. Once the gap reaches
                // the release distance the hold is cut to the current time, which ends it without
                // ever extending it.
                bool exactParallelContact = !boardingPass && pirateTarget && HasShipContactWith(effectiveTarget);
                if (exactParallelContact)
                {
                    _pirateParallelHardSeparateUntil = Mathf.Max(_pirateParallelHardSeparateUntil, Time.time + ParallelContactSeparationHoldSeconds);
                }
                else if (pirateTarget && !boardingPass && parallelSurfaceGap >= ParallelContactReleaseHullGap)
                {
                    _pirateParallelHardSeparateUntil = Mathf.Min(_pirateParallelHardSeparateUntil, Time.time);
                }
                bool parallelContactCooldown = !boardingPass && pirateTarget && (exactParallelContact || Time.time < _pirateParallelHardSeparateUntil);
                // This is how far apart the hull centres are across the lane, whichever side the
                // ship is on.
                float observedLaneOffset = Mathf.Abs(Vector3.Dot(hullCenterGap, broadsideDirection));

                // For boarding, the lane width is rebuilt from where the ship actually sits: the
                // lateral offset minus the surface gap beyond the desired gap. Example: 6 m apart
                // with 2 m of excess gap gives 4 m, clamped between the transfer distance and the
                // broadside lane width.
                if (boardingPass && boardingSurfaceGap >= 0f && observedLaneOffset > 0.5f)
                {
                    float boardingStandoff = boardingSurfaceGap - BoardingApproachDesiredHullGap;
                    closestSeparation = Mathf.Clamp(observedLaneOffset - boardingStandoff,
                        BoardingTransferExtraDistance, GetParallelPreferredDistance(ownHullRank, targetRank, false));
                    minimumDistance = Mathf.Max(0.75f, closestSeparation - 0.3f);
                }
                else if (!boardingPass && parallelSurfaceGap >= 0f && observedLaneOffset > 0.5f && parallelSurfaceGap < ParallelDesiredHullGap)
                {
                    // A broadside lane that is too tight is widened by the missing surface gap,
                    // plus 0.65 m during a contact hold. The minimum distance trails the new lane
                    // width by 0.55 m.
                    float separationDeficit = ParallelDesiredHullGap - parallelSurfaceGap;
                    float hardSeparationPad = parallelContactCooldown ? 0.65f : 0f;
                    closestSeparation = Mathf.Max(closestSeparation, observedLaneOffset + separationDeficit + hardSeparationPad);
                    minimumDistance = Mathf.Max(minimumDistance, closestSeparation - 0.55f);
                }

                if (!boardingPass)
                {
                    // The contact floor belongs to one target ship and is reset when the target
                    // changes, so widening from an earlier fight does not carry over.
                    if (effectiveTarget != _parallelContactFloorShip)
                    {
                        _parallelContactFloorShip = effectiveTarget;
                        _parallelContactFloor = 0f;
                        _parallelContactFloorUntil = -1f;
                    }
                    // On contact, the floor becomes the current lateral offset plus a margin, but
                    // no more than 1.5 m inside the maximum fire distance. It only ratchets up and
                    // stays in force for a fixed time after the last contact. The log line fires
                    // only when the floor grows past the current lane width.
                    if (HasShipContactWith(effectiveTarget))
                    {
                        float contactFloor = GetParallelMaximumFireDistance(ownHullRank, targetRank, cultistCrew) - 1.5f;
                        float requiredSeparation = Mathf.Min(observedLaneOffset + ParallelContactFloorMargin, contactFloor);
                        if (requiredSeparation > _parallelContactFloor + 0.05f && requiredSeparation > closestSeparation)
                            _plugin?.LogVerbose("Pirate broadside lane widened to " + requiredSeparation.ToString("0.0") + " m after the hulls touched at " + observedLaneOffset.ToString("0.0") + " m.");
                        _parallelContactFloor = Mathf.Max(_parallelContactFloor, requiredSeparation);
                        _parallelContactFloorUntil = Time.time + ParallelContactFloorSeconds;
                    }
                    if (Time.time < _parallelContactFloorUntil && _parallelContactFloor > closestSeparation)
                    {
                        closestSeparation = _parallelContactFloor;
                        minimumDistance = Mathf.Max(minimumDistance, _parallelContactFloor - 0.55f);
                    }
                }

                // Beyond this lateral offset the escort steers inward. The slack above the lane is
                // 0.45 m for boarding, 0.85 m with a cultist crew and 1.35 m otherwise.
                float retreatDistance = closestSeparation + (boardingPass ? 0.45f :
                    cultistCrew ? 0.85f : 1.35f);
                // A centre gap beyond this marks the lane as bad. For broadsides it is the maximum
                // fire distance; for boarding it is 5 m beyond the lane.
                float passingDistance = boardingPass ? closestSeparation + 5f :
                    GetParallelMaximumFireDistance(ownHullRank, targetRank, cultistCrew);
                Vector3 desiredGunSlot = targetBow + broadsideDirection * closestSeparation - ownBowToTransform;
                Vector3 slotError = desiredGunSlot - transform.position;
                slotError.y = 0f;
                float slotDistance = slotError.magnitude;
                // Positive values mean the own bow is ahead of the target's bow along the target's
                // forward.
                _parallelAlongTarget = Vector3.Dot(ownBow - targetBow, combatTargetForward);
                _parallelLateralTarget = Vector3.Dot(hullCenterGap, broadsideDirection);

                float lanePassGrace = boardingPass ? 0.3f : 0.5f;
                float laneReopenMargin = boardingPass ? 1.5f : 2f;
                // Lane hysteresis: against a target moving at least 0.75 m/s, the lane is lost
                // when the own bow trails by more than 2 m (1.5 m boarding). It is regained within
                // 0.5 m (0.3 m), so between those limits the state holds. Reacquire deadlines only
                // ever move later because they use Max.
                if (_parallelLaneEstablished && targetSpeed >= 0.75f && _parallelAlongTarget < -laneReopenMargin)
                {
                    _parallelLaneEstablished = false;
                    _parallelReacquireUntil = Mathf.Max(_parallelReacquireUntil, Time.time + 1f);
                }
                if (!_parallelLaneEstablished)
                {
                    if (targetSpeed < 0.75f || _parallelAlongTarget >= -lanePassGrace)
                    {
                        _parallelLaneEstablished = true;
                        _parallelReacquireUntil = Mathf.Max(_parallelReacquireUntil, Time.time + 0.55f);
                    }
                }
                // The target heading is sampled every 0.35 s. A turn of 8° or more between samples
                // forces 1.35 s of reacquiring and, when the side-check timer allows, a fresh
                // choice of side.
                if (Time.time >= _nextParallelHeadingSample)
                {
                    if (_lastParallelTargetForward.sqrMagnitude > 0.01f && Vector3.Angle(_lastParallelTargetForward, combatTargetForward) >= 8f)
                    {
                        _parallelReacquireUntil = Mathf.Max(_parallelReacquireUntil, Time.time + 1.35f);
                        if (Time.time >= _nextParallelSideCheck)
                        {
                            SelectClosestParallelSide(effectiveTarget);
                            broadsideDirection = Vector3.Cross(Vector3.up, combatTargetForward).normalized * _parallelSide;
                            _parallelLateralTarget = Vector3.Dot(hullCenterGap, broadsideDirection);
                        }
                    }
                    _lastParallelTargetForward = combatTargetForward;
                    _nextParallelHeadingSample = Time.time + 0.35f;
                }
                Vector3 lateralDirection = broadsideDirection;
                // The slot and lateral offset are rebuilt after a possible side change, so the
                // rest of the method uses the current side.
                desiredGunSlot = targetBow + lateralDirection * closestSeparation - ownBowToTransform;
                slotError = desiredGunSlot - transform.position;
                slotError.y = 0f;
                slotDistance = slotError.magnitude;
                _parallelLateralTarget = Vector3.Dot(hullCenterGap, lateralDirection);
                Vector3 ownVelocity = new Vector3(_body.linearVelocity.x, 0f, _body.linearVelocity.z);
                // A lane is bad when the slot is over 18 m away, the hulls are farther apart than
                // the passing distance, or the ship points more than 70° off the target's course.
                bool badLane = slotDistance > 18f || centerGap > passingDistance ||
                               Vector3.Angle(transform.forward, combatTargetForward) > 70f;
                if (badLane)
                {
                    _parallelReacquireUntil = Mathf.Max(_parallelReacquireUntil, Time.time + 1.35f);
                    if (Time.time >= _nextParallelSideCheck)
                    {
                        SelectClosestParallelSide(effectiveTarget);
                        broadsideDirection = Vector3.Cross(Vector3.up, combatTargetForward).normalized * _parallelSide;
                        lateralDirection = broadsideDirection;
                        _parallelLateralTarget = Vector3.Dot(hullCenterGap, lateralDirection);
                        desiredGunSlot = targetBow + lateralDirection * closestSeparation - ownBowToTransform;
                        slotError = desiredGunSlot - transform.position;
                        slotError.y = 0f;
                        slotDistance = slotError.magnitude;
                    }
                }

                // For broadsides only, a strafing pass may take over this tick. When it does, lane
                // keeping is skipped.
                if (!boardingPass && TryDriveStrafingPass(effectiveTarget, combatTargetForward, centerGap, slotDistance, passingDistance,
                    cruiseSpeed, speedScale))
                {
                    return;
                }
                // Stuck detection: the ship counts as stuck while it moves under 0.35 m/s, the
                // target moves over 1 m/s and the slot is over 7 m away. Once that lasts 0.9 s,
                // reacquiring is forced for 1.8 s and the timer restarts. Any other tick resets it
                // to -1.
                if (ownVelocity.magnitude < 0.35f && targetSpeed > 1f && slotDistance > 7f)
                {
                    if (_parallelStuckSince < 0f) _parallelStuckSince = Time.time;
                    else if (Time.time - _parallelStuckSince > 0.9f)
                    {
                        _parallelReacquireUntil = Mathf.Max(_parallelReacquireUntil, Time.time + 1.8f);
                        _parallelStuckSince = Time.time;
                    }
                }
                else _parallelStuckSince = -1f;

                // The prediction horizon grows with target speed from 0.85 s to 1.3 s. A target at
                // 5 m/s gives 1.1 s.
                float lead = Mathf.Clamp(0.85f + targetSpeed * 0.05f, 0.85f, 1.3f);
                Vector3 predictedOwn = ownHullCenter + ownVelocity * lead;
                Vector3 predictedTarget = targetHullCenter + effectiveVelocity * lead;
                Vector3 predictedGap = predictedOwn - predictedTarget;
                predictedGap.y = 0f;
                float predictedOffset = predictedGap.magnitude;
                float predictedAlongWindow = Mathf.Abs(Vector3.Dot(predictedGap, combatTargetForward));
                float collisionAlongWindow = GetParallelCollisionAlongWindow(combinedRank);
                bool plannedPathCollision;
                // Boarding with a measured gap flags a collision only when the surface gap is at
                // or below the boarding collision gap.
                if (boardingPass && boardingSurfaceGap >= 0f)
                {
                    plannedPathCollision = boardingSurfaceGap <= BoardingApproachCollisionGap;
                }
                else if (pirateTarget && parallelSurfaceGap >= 0f)
                {
                    Vector3 relativeVelocity = ownVelocity - effectiveVelocity;
                    float closingSpeed = Mathf.Max(0f, -Vector3.Dot(relativeVelocity, lateralDirection));
                    // Against a pirate, a collision is flagged when the hulls touch, when a gap of
                    // 0.85 m or less closes at more than 0.55 m/s, or during the contact hold.
                    // Each flag latches avoidance for 0.75 s, or for the hold duration during a
                    // hold.
                    bool touchingGap = parallelSurfaceGap <= ParallelCollisionHullGap;
                    bool sweptPath = parallelSurfaceGap <= 0.85f && closingSpeed > 0.55f;
                    if (touchingGap || sweptPath || parallelContactCooldown)
                        _pirateParallelAvoidUntil = Mathf.Max(_pirateParallelAvoidUntil, Time.time + (parallelContactCooldown ? ParallelContactSeparationHoldSeconds : 0.75f));
                    plannedPathCollision = parallelContactCooldown || touchingGap || sweptPath ||
                                           Time.time < _pirateParallelAvoidUntil;
                }
                else
                {
                    bool observedSurfaceGapTooSmall = parallelSurfaceGap >= 0f && parallelSurfaceGap <= ParallelCollisionHullGap;
                    bool predictedSurfaceGapTooSmall = false;
                    if (parallelSurfaceGap >= 0f && hullCenterGap.sqrMagnitude > 0.04f)
                    {
                        Vector3 relativeVelocity = ownVelocity - effectiveVelocity;
                        Vector3 closureDirection = hullCenterGap.normalized;
                        float closingSpeed = Mathf.Max(0f, -Vector3.Dot(relativeVelocity, closureDirection));
                        // The allowed gap widens with closing speed times the lead before
                        // clamping. Closing at 1 m/s with a 1.1 s lead gives 1.8 m before the
                        // clamp.
                        float maximumCollisionGap = Mathf.Clamp(0.7f + closingSpeed * lead,
                            ParallelCollisionHullGap, ParallelSweptHullMaxGap);
                        predictedSurfaceGapTooSmall = closingSpeed > 0.12f && parallelSurfaceGap <= maximumCollisionGap;
                    }
                    // Because && binds tighter than ||, the last term needs both a small predicted
                    // centre distance and overlap inside the along-track window.
                    plannedPathCollision = observedSurfaceGapTooSmall || predictedSurfaceGapTooSmall || centerGap < minimumDistance + 0.25f ||
                        predictedOffset < minimumDistance + 0.55f && predictedAlongWindow < collisionAlongWindow;
                }
                bool needsLaneReacquisition = !_parallelLaneEstablished || Time.time < _parallelReacquireUntil;

                if (plannedPathCollision)
                {
                    float collisionUrgency;
                    // Urgency runs from 0 to 1. For broadsides, a 0.32 m surface gap gives (0.77 -
                    // 0.32) / 0.45 = 1 and a 0.77 m gap gives 0. The fallback measures how far the
                    // nearer of the current and predicted centre gaps intrudes on the minimum
                    // distance.
                    if (boardingPass && boardingSurfaceGap >= 0f) collisionUrgency = Mathf.Clamp01((0.47f - boardingSurfaceGap) / BoardingApproachDesiredHullGap);
                    else if (!boardingPass && parallelSurfaceGap >= 0f && parallelSurfaceGap <= ParallelCollisionHullGap) collisionUrgency = Mathf.Clamp01((0.77f - parallelSurfaceGap) / 0.45f);
                    else collisionUrgency = Mathf.Clamp01((minimumDistance + 0.75f - Mathf.Min(centerGap, predictedOffset)) /
                                                    Mathf.Max(0.75f, minimumDistance * 0.3f));
                    Vector3 separationTarget;
                    // The escape heading mixes the target's forward with the lane side, which
                    // points from the target toward the chosen side. During a hold with urgency 1
                    // the weights are 0.48 forward and 1.8 sideways, about 75° off course.
                    if (pirateTarget && !boardingPass)
                    {
                        if (parallelContactCooldown)
                        {
                            // Separate the hull tangentially while keeping the gun lane's separation.
                            separationTarget = combatTargetForward * 0.48f +
                                lateralDirection * (1.45f + collisionUrgency * 0.35f);
                        }
                        else
                        {
                            separationTarget = combatTargetForward * 0.7f +
                                lateralDirection * (0.78f + collisionUrgency * 0.38f);
                        }
                    }
                    else
                    {
                        separationTarget = combatTargetForward * 0.25f +
                                       lateralDirection * (1f + collisionUrgency * 0.65f);
                    }
                    separationTarget.y = 0f;
                    separationTarget = separationTarget.sqrMagnitude < 0.01f ? lateralDirection : separationTarget.normalized;
                    // Separation speed is at least the target speed or a floor, clamped between
                    // 35% of cruise and the pursuit cap. This way the ship escapes sideways
                    // without dropping behind.
                    float separationSpeedCap = GetPursuitSpeedCap(cruiseSpeed, targetSpeed, pursuitBoostFactor);
                    float separationSpeedFloor = pirateTarget && !boardingPass ? cruiseSpeed * 0.55f : cruiseSpeed * 0.45f;
                    float separationSpeed = Mathf.Clamp(Mathf.Max(targetSpeed, separationSpeedFloor), cruiseSpeed * 0.35f, separationSpeedCap);
                    int avoidanceSail = pirateTarget && !boardingPass ? (int)Ship.Speed.Half : targetSpeed > cruiseSpeed * 0.55f ? (int)Ship.Speed.Full : (int)Ship.Speed.Half;
                    // The diagnostic intercept fields record the gun slot with no lead while
                    // avoiding.
                    _parallelLeadSeconds = 0f;
                    _parallelAheadDistance = 0f;
                    _parallelInterceptPoint = desiredGunSlot;
                    _parallelInterceptPhase = _parallelLaneEstablished ? "Avoid" : "Acquire-Avoid";
                    SetSailMode(avoidanceSail);
                    ApplyMovement(separationTarget, separationSpeed, 7.5f * speedScale,
                        0.78f, 0.55f, avoidanceSail, ownerTargetDistance, targetSpeed, combatTargetMotionDirection, boardingPass ? "Boarding-Avoid" : parallelContactCooldown ? "Parallel-Separate" : "Parallel-Avoid");
                }
                else
                {
                    if (needsLaneReacquisition)
                    {
                        // How far the own bow has fallen behind the target's bow, in metres.
                        float passedDistance = Mathf.Max(0f, -_parallelAlongTarget);
                        Vector3 followSlot;
                        if (!_parallelLaneEstablished)
                        {
                            // Acquire aims well ahead of the target. Example: 18 m behind gives a
                            // 3 s lead and a 12.5 m beam distance. A target covering 12 m in that
                            // time leaves 12.5 m ahead.
                            _parallelLeadSeconds = Mathf.Clamp(2f + passedDistance / 18f, 2f, 5f);
                            float requiredLead = Vector3.Dot(effectiveVelocity * _parallelLeadSeconds, combatTargetForward);
                            float beamDistance = Mathf.Clamp(8f + passedDistance * 0.25f, 8f, 24f);
                            _parallelAheadDistance = Mathf.Max(beamDistance, requiredLead);
                            _parallelInterceptPhase = "Acquire";
                        }
                        else
                        {
                            // Reacquire uses a shorter lead of 1.25–3 s that grows with slot
                            // error, and at least 3 m ahead.
                            _parallelLeadSeconds = Mathf.Clamp(1.25f + slotDistance / 16f, 1.25f, 3f);
                            _parallelAheadDistance = Mathf.Max(3f, Vector3.Dot(effectiveVelocity * _parallelLeadSeconds, combatTargetForward));
                            _parallelInterceptPhase = "Reacquire";
                        }
                        // The follow slot lies ahead of the target bow on the lane side and is
                        // converted from a bow position to a transform position.
                        followSlot = targetBow + combatTargetForward * _parallelAheadDistance +
                            lateralDirection * closestSeparation;
                        _parallelInterceptPoint = followSlot - ownBowToTransform;
                        Vector3 toFollowSlot = _parallelInterceptPoint - transform.position;
                        toFollowSlot.y = 0f;
                        if (toFollowSlot.sqrMagnitude < 0.01f) toFollowSlot = combatTargetForward;
                        toFollowSlot.Normalize();
                        // The catch-up bonus uses the larger of slot error and trailing distance.
                        // Against a non-pirate the ship has overtaken, a minimum bonus is
                        // guaranteed and the cap is raised to match, but never past the pursuit
                        // ceiling.
                        float followError = Mathf.Max(slotDistance, passedDistance);
                        float followBonus = GetPursuitCatchupBonus(Mathf.Max(0f, followError - 1f), 14f, pursuitBoostFactor);
                        float minimumFollowBonus = (boardingPass ? 0.85f : 0.6f) * windCatchupFactor;
                        if (!pirateTarget && passedDistance > lanePassGrace)
                            followBonus = Mathf.Max(followBonus, minimumFollowBonus);
                        float followSpeedCap = GetPursuitSpeedCap(cruiseSpeed, targetSpeed, pursuitBoostFactor);
                        if (!pirateTarget && passedDistance > lanePassGrace)
                            followSpeedCap = Mathf.Min(_pursuitSpeedCeiling, Mathf.Max(followSpeedCap, targetSpeed + minimumFollowBonus));
                        // The follow speed is at least 70% of cruise, then clamped between 55% of
                        // cruise and the cap.
                        float followSpeed = Mathf.Clamp(Mathf.Max(targetSpeed + followBonus, cruiseSpeed * 0.7f),
                            cruiseSpeed * 0.55f, followSpeedCap);
                        int ownSail = (int)Ship.Speed.Full;
                        SetSailMode(ownSail);
                        ApplyMovement(toFollowSlot, followSpeed, 7.5f * speedScale, 0.9f, 0.65f, ownSail, ownerTargetDistance, targetSpeed, combatTargetMotionDirection,
                            boardingPass ? _parallelLaneEstablished ? "Boarding-Reacquire" : "Boarding-Acquire" :
                            _parallelLaneEstablished ? "Parallel-Reacquire" : "Parallel-Acquire");
                    }
                    else
                    {
                        Vector3 hullCenterOffset = ownHullCenter - targetHullCenter;
                        hullCenterOffset.y = 0f;
                        // Escort is proportional station-keeping measured from hull centres across
                        // the lane and from bows along it.
                        float ownLateralOffset = Vector3.Dot(hullCenterOffset, lateralDirection);
                        Vector3 ownBowToTarget = ownBow - targetBow;
                        ownBowToTarget.y = 0f;
                        float ownBowAhead = Vector3.Dot(ownBowToTarget, combatTargetForward);
                        float ownCorrectionDistance = closestSeparation - ownLateralOffset;
                        float ownSternward = -ownBowAhead;
                        _parallelLeadSeconds = 0f;
                        _parallelAheadDistance = 0f;
                        _parallelInterceptPoint = desiredGunSlot;
                        _parallelInterceptPhase = "Escort";
                        // The lateral correction is 42% of the lane error, limited to ±3.25.
                        // Example: a 6 m lane and an 8 m offset give -0.84. Past a retreat
                        // distance of 7.35 m this becomes -1.15, a firmer pull inward.
                        float lateralOffset = Mathf.Clamp(ownCorrectionDistance * 0.42f, -3.25f, 3.25f);
                        if (ownLateralOffset > retreatDistance)
                            lateralOffset = Mathf.Min(lateralOffset, -1.15f);
                        else if (ownLateralOffset < minimumDistance + 0.45f)
                            lateralOffset = Mathf.Max(lateralOffset, 1.15f);
                        float alongOffset = Mathf.Clamp(ownSternward * 0.2f, -2.25f, 2.25f);
                        // Starting from the target's velocity makes the escort match its motion,
                        // with small lateral and along-track corrections added.
                        Vector3 desiredOffset = effectiveVelocity + lateralDirection * lateralOffset + combatTargetForward * alongOffset;

                        // Keep a minimum forward component along the target's course.
                        if (pirateTarget)
                        {
                            // With a cruise speed of 5 the forward component is raised to at least
                            // 1.9 m/s, so the ship does not drift back across the target's path.
                            float sweptWindowPadding = cruiseSpeed * 0.38f;
                            float desiredAlongWindow = Vector3.Dot(desiredOffset, combatTargetForward);
                            if (desiredAlongWindow < sweptWindowPadding) desiredOffset += combatTargetForward * (sweptWindowPadding - desiredAlongWindow);
                        }
                        float minimumSpeed = pirateTarget ? Mathf.Max(0.9f, cruiseSpeed * 0.45f) :
                            Mathf.Max(0.45f, cruiseSpeed * 0.12f);
                        // A near-zero offset would give no direction, so the ship moves along the
                        // target's course at the minimum speed.
                        if (desiredOffset.sqrMagnitude < 0.04f) desiredOffset = combatTargetForward * minimumSpeed;
                        Vector3 escortDirection = desiredOffset.normalized;
                        float pursuitSpeedCap = GetPursuitSpeedCap(cruiseSpeed, targetSpeed, pursuitBoostFactor);
                        float speed = Mathf.Clamp(desiredOffset.magnitude, minimumSpeed, pursuitSpeedCap);
                        bool hasPassedTarget = ownBowAhead < -lanePassGrace;
                        // Out of station means more than 3.5 m from the slot, bow trailing past
                        // the grace distance, or wider than the retreat distance.
                        bool tooFar = slotDistance > 3.5f || hasPassedTarget || ownLateralOffset > retreatDistance;
                        int escortSail;
                        // Broadsides against pirates stay at half sail, 45% of cruise or more.
                        // Boarding a pirate instead uses the distance-based branches.
                        if (pirateTarget && !boardingPass)
                        {
                            speed = Mathf.Clamp(Mathf.Max(speed, cruiseSpeed * 0.48f), cruiseSpeed * 0.45f, pursuitSpeedCap);
                            escortSail = (int)Ship.Speed.Half;
                        }
                        else if (tooFar)
                        {
                            float followBonus = GetPursuitCatchupBonus(Mathf.Max(0f, slotDistance - 1f), 14f, pursuitBoostFactor);
                            float minimumFollowBonus = (boardingPass ? 0.85f : 0.6f) * windCatchupFactor;
                            if (!pirateTarget && hasPassedTarget)
                            {
                                followBonus = Mathf.Max(followBonus, minimumFollowBonus);
                                pursuitSpeedCap = Mathf.Min(_pursuitSpeedCeiling, Mathf.Max(pursuitSpeedCap, targetSpeed + minimumFollowBonus));
                            }
                            speed = Mathf.Clamp(Mathf.Max(speed, targetSpeed + followBonus), cruiseSpeed * 0.5f, pursuitSpeedCap);
                            escortSail = (int)Ship.Speed.Full;
                        }
                        else
                        {
                            escortSail = (int)Ship.Speed.Half;
                        }
                        SetSailMode(escortSail);
                        ApplyMovement(escortDirection, speed, 7.5f * speedScale, 0.68f, 0.52f, escortSail, ownerTargetDistance, targetSpeed, combatTargetMotionDirection, boardingPass ? "Boarding-Close" : "Parallel-Close");
                    }
                }
                return;
            }
        }
        // This ram section also serves boarding contact mode and lane modes whose target is null.
        // Having a combat station means the ram is still in its Acquire phase against a target
        // moving at least 0.75 m/s.
        bool hasCombatStation = effectiveTarget != null && !_ramAttackCommitted && targetSpeed >= 0.75f;
        float destinationAngle = Mathf.Abs(Vector3.SignedAngle(transform.forward, toDestination, Vector3.up));
        int sail;
        // Sail drops to Slow in boarding contact or within 14 m of a committed or slow target, and
        // to Half within 24 m. Beyond that it is Half only when the destination lies more than
        // 135° off the bow.
        if (_boardingContactMode) sail = (int)Ship.Speed.Slow;
        else if (!hasCombatStation && effectiveTarget != null && ownerTargetDistance <= 14f) sail = (int)Ship.Speed.Slow;
        else if (!hasCombatStation && effectiveTarget != null && ownerTargetDistance <= 24f) sail = (int)Ship.Speed.Half;
        else sail = destinationAngle > 135f ? (int)Ship.Speed.Half : (int)Ship.Speed.Full;
        SetSailMode(sail);
        float desiredSpeed = cruiseSpeed;
        // Beyond 30 m a catch-up bonus over the target's speed applies, scaled on the distance
        // beyond 20 m, and the pursuit cap still bounds it.
        if (!_boardingContactMode && effectiveTarget != null && ownerTargetDistance > 30f)
        {
            float catchupBonus = GetPursuitCatchupBonus(Mathf.Max(0f, ownerTargetDistance - 20f), 45f, pursuitBoostFactor);
            desiredSpeed = Mathf.Max(desiredSpeed, targetSpeed + catchupBonus);
            desiredSpeed = Mathf.Min(desiredSpeed, GetPursuitSpeedCap(cruiseSpeed, targetSpeed, pursuitBoostFactor));
        }
        float ramSlow = 1f;
        if (_boardingContactMode)
        {
            ramSlow = 0.3f;
            _ramContactMode = true;
        }
        else if (!hasCombatStation && effectiveTarget != null && ownerTargetDistance < 30f)
        {
            // Inside 30 m a ram slows in stages. The factor goes from 0.3 at 8 m to
            // 0.5 at 14 m, 0.78 at 22 m, and 1 at 30 m.
            _ramContactMode = true;
            // Example: at 18 m the factor is the midpoint of 0.5 and 0.78, which is 0.64.
            if (ownerTargetDistance <= 8f) ramSlow = 0.3f;
            else if (ownerTargetDistance <= 14f) ramSlow = Mathf.Lerp(0.3f, 0.5f, (ownerTargetDistance - 8f) / 6f);
            else if (ownerTargetDistance <= 22f) ramSlow = Mathf.Lerp(0.5f, 0.78f, (ownerTargetDistance - 14f) / 8f);
            else ramSlow = Mathf.Lerp(0.78f, 1f, (ownerTargetDistance - 22f) / 8f);
        }
        // This factor keys off the numeric sail value and only applies outside contact mode, when
        // ramSlow is unused.
        float terminalAttackSpeedFactor = sail == 3 ? 0.88f :
            sail == 2 ? 0.7f : 1f;
        float ramSpeed = _ramContactMode ? desiredSpeed * ramSlow : desiredSpeed * terminalAttackSpeedFactor;
        // The ram speed is kept above the target's speed plus a staged bonus, then limited by the
        // pursuit cap. Within 30 m the bonus is multiplied by the pursuit boost, so against a
        // pirate target it is 0. At 26 m the unscaled bonus is 0.335.
        if (!_boardingContactMode && effectiveTarget != null)
        {
            float attackSpeedBonus;
            if (ownerTargetDistance > 30f) attackSpeedBonus = GetPursuitCatchupBonus(Mathf.Max(0f, ownerTargetDistance - 20f), 45f, pursuitBoostFactor);
            else if (ownerTargetDistance > 22f) attackSpeedBonus = Mathf.Lerp(0.22f, 0.45f, (ownerTargetDistance - 22f) / 8f);
            else if (ownerTargetDistance > 14f) attackSpeedBonus = Mathf.Lerp(0.12f, 0.22f, (ownerTargetDistance - 14f) / 8f);
            else if (ownerTargetDistance > 8f) attackSpeedBonus = Mathf.Lerp(0.06f, 0.12f, (ownerTargetDistance - 8f) / 6f);
            else attackSpeedBonus = 0.05f;
            if (ownerTargetDistance <= 30f) attackSpeedBonus *= pursuitBoostFactor;
            float attackSpeed = targetSpeed + attackSpeedBonus;
            ramSpeed = Mathf.Min(Mathf.Max(ramSpeed, attackSpeed), GetPursuitSpeedCap(cruiseSpeed, targetSpeed, pursuitBoostFactor));
        }
        // Turn rate is 16 in contact mode, 13.5 at 45 m or more, and 11 otherwise, each scaled by
        // speedScale.
        float turnSpeed = _ramContactMode ? 16f * speedScale :
            ownerTargetDistance >= 45f ? 13.5f * speedScale : 11f * speedScale;
        // The blend moves from the current heading toward the destination: 0 at 8 m or less, 0.5
        // at 24 m and 1 at 40 m or more. With a null target the distance stays 0, so the ship
        // holds its heading, as it does in boarding contact.
        float pathBlend = _boardingContactMode ? 0f : Mathf.Clamp01((ownerTargetDistance - 8f) / 32f);
        Vector3 currentDirection = new Vector3(transform.forward.x, 0f, transform.forward.z).normalized;
        Vector3 steeringDirection = _boardingContactMode ? currentDirection : Vector3.Slerp(currentDirection, toDestination, pathBlend).normalized;
        ApplyMovement(steeringDirection, ramSpeed, turnSpeed, _ramContactMode ? 0.55f : 1f,
            _ramContactMode ? 0.45f : 0.75f, sail, ownerTargetDistance, targetSpeed, combatTargetMotionDirection, "Ram");
    }
}
