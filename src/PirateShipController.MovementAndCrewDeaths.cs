using System;
using UnityEngine;

namespace AtlasPirateShips;

internal sealed partial class PirateShipController : MonoBehaviour
{
    private void DriveTowardSwimmer(float hullMaxSpeed, float speedMultiplier)
    {
        // Ranks below 1 are treated as 1 so the distance formula below stays positive.
        int hullRank = Mathf.Max(1, PirateDefinitions.GetHullRank(_hullPrefabName));
        Vector3 toTarget = _target.transform.position - transform.position;
        toTarget.y = 0f;
        float distance = toTarget.magnitude;
        // Within 0.5 m the direction is unreliable, so the current heading is kept.
        Vector3 direction = distance > 0.5f ? toTarget / distance : transform.forward;
        // Stand-off radius grows 2 m per rank: rank 1 gives 12 m, and the fastest sails start
        // beyond 37 m. Inside the radius the desired speed is zero.
        float standOffRadius = 10f + 2f * hullRank;

        float desiredSpeed;
        int sailMode;
        if (distance > standOffRadius + 25f)
        {
            desiredSpeed = hullMaxSpeed * 0.75f;
            sailMode = (int)Ship.Speed.Full;
        }
        else if (distance > standOffRadius)
        {
            desiredSpeed = hullMaxSpeed * 0.3f;
            sailMode = (int)Ship.Speed.Slow;
        }
        else
        {
            desiredSpeed = 0f;
            sailMode = (int)Ship.Speed.Stop;
        }

        SetSailMode(sailMode);
        ApplyMovement(direction, desiredSpeed, 4.5f * speedMultiplier, 0.7f, 0.5f, sailMode, distance, 0f, Vector3.zero, "SwimmerHunt");
    }

    /// <summary>
    /// Turn rate ceiling in radians per second. Rank 3 allows 0.4 rad/s (about 23 deg/s) and rank 2
    /// allows 0.5. The exact arms must stay before the &gt; 1 arm, which catches ranks above 3,
    /// while ranks 1 and below take the last arm.
    /// </summary>
    private static float GetHullMaxYawRate(int hullRank)
    {
        return hullRank switch
        {
            3 => 0.4f,
            2 => 0.5f,
            > 1 => 0.35f,
            _ => 0.6f
        };
    }

    private void ApplyMovement(Vector3 driveDirection, float desiredSpeed, float acceleration, float yawFactor, float yawLimit, int sailMode, float targetDistance, float targetShipSpeed, Vector3 targetTravelDirection, string modeName)
    {
        // A missing or kinematic body cannot be driven. The desired-velocity flag is cleared so
        // readers do not act on a stale value.
        if (_body == null || _body.isKinematic)
        {
            _hasDesiredHorizontalVelocity = false;
            return;
        }

        if (driveDirection.sqrMagnitude < 0.01f)
        {
            driveDirection = transform.forward;
        }

        driveDirection.y = 0f;
        driveDirection.Normalize();

        // Order matters: wind tacking, fleet separation, obstacle detour and water navigation each
        // refine the previous direction, and water navigation may also lower desiredSpeed.
        driveDirection = ApplyWindTacking(driveDirection, targetDistance);
        bool shipContactInvolved = HasShipContactOrReleaseGrace();
        int hullRank = Mathf.Max(1, PirateDefinitions.GetHullRank(_hullPrefabName));
        ApplyFleetSeparation(ref driveDirection, hullRank);
        driveDirection = ApplyObstacleDetour(driveDirection, hullRank);
        driveDirection = ApplyWaterNavigation(driveDirection, ref desiredSpeed, hullRank);

        // Land recovery owns the hull when it applies, and nothing below runs.
        if (TryApplyLandRecovery(hullRank, acceleration))
        {
            return;
        }

        Vector3 velocity = _body.linearVelocity;
        Vector3 horizontalVelocity = new(velocity.x, 0f, velocity.z);
        Vector3 forward = new Vector3(transform.forward.x, 0f, transform.forward.z);
        // If the bow points almost straight up or down, the drive direction stands in for the
        // heading.
        forward = forward.sqrMagnitude < 0.01f ? driveDirection : forward.normalized;
        Vector3 sideways = Vector3.Cross(Vector3.up, forward).normalized;
        float trackingError = Vector3.SignedAngle(forward, driveDirection, Vector3.up);
        // A heading error of 120 degrees or more counts as a full turn. For example, 60 degrees
        // with the default factor keeps Lerp(1, 0.42, 0.5) = 0.71 of the speed.
        float normalizedError = Mathf.Clamp01(Mathf.Abs(trackingError) / 120f);

        float cornerSpeedFactor;
        if (modeName == "Parallel-Reacquire" || modeName == "Parallel-Acquire")
        {
            cornerSpeedFactor = Mathf.Lerp(1f, 0.76f, normalizedError);
        }
        else if (modeName == "Parallel-Close" || modeName == "Parallel-Avoid" || modeName == "Parallel-Separate")
        {
            cornerSpeedFactor = _pirateTarget != null
                ? Mathf.Lerp(1f, modeName == "Parallel-Avoid" || modeName == "Parallel-Separate" ? 0.82f : 0.74f, normalizedError)
                : Mathf.Lerp(1f, 0.42f, normalizedError);
        }
        else if (modeName == "Ram" && targetDistance > 16f)
        {
            cornerSpeedFactor = Mathf.Lerp(1f, 0.78f, normalizedError);
        }
        else
        {
            cornerSpeedFactor = Mathf.Lerp(1f, 0.42f, normalizedError);
        }

        float effectiveDesiredSpeed = desiredSpeed * cornerSpeedFactor;
        // Against a pirate target in any parallel mode, the speed never drops below 76% of the
        // request, whatever the corner factor says.
        if (_pirateTarget != null && modeName.StartsWith("Parallel", StringComparison.Ordinal))
        {
            // Preserve enough follow momentum through corrective turns and resume separation
            // instead of letting avoidance become a slower path around the medium.
            effectiveDesiredSpeed = Mathf.Max(effectiveDesiredSpeed, desiredSpeed * 0.76f);
        }

        // Pirate hulls get the same decaying "get to the caller" acceleration as crew and
        // allied hulls (the cached wind factor is already the catch-up value). A hull that
        // is merely the current ram/follow target chasing a player keeps the existing
        // bounded wind bonus because that holds contact during turns without unbounded
        // acceleration away from the player.
        float pursuitBoost = _target != null && _pirateTarget == null
            ? GetPursuitBoostFactor() * GetPirateWindCatchupFactor(GetPirateWindCruiseFactor())
            : 0f;

        // If the target caught a wind lull and slowed to a crawl, an offensive pace
        // held over from its fast phase becomes a runaway closure that hurls the two
        // hulls together and out the other side (each round adding solver yaw). Match
        // the target's travel speed instead, and only once the closure is demonstrated
        // — the target is actually moving away and our nose reaches ahead of it — so a
        // freshly acquired ram keeps its full speed.
        bool matchTargetTravel = pursuitBoost > 0.01f
            && targetShipSpeed > 0.2f
            && desiredSpeed > targetShipSpeed + 0.04f
            && targetTravelDirection.sqrMagnitude > 0.01f
            && (modeName == "Ram" || modeName == "Parallel-Acquire" || modeName == "Parallel-Reacquire" || modeName == "Parallel-Close");
        if (matchTargetTravel)
        {
            Vector3 targetHeading = targetTravelDirection.normalized;
            float forwardFit = Vector3.Dot(forward, targetHeading);
            // Catch-up speed is the surplus over the target's speed, limited to the pursuit boost
            // and never negative.
            float catchUpBoost = Mathf.Clamp(desiredSpeed - targetShipSpeed, 0f, pursuitBoost);
            if (forwardFit > 0.4f)
            {
                // Our nose runs ahead of the target's travel line: cap our forward
                // axis at the target's speed plus the small catch-up margin. This
                // prevents the closure/re-lock yaw explosion inside the medium
                // distance. Pointing away (forwardFit <= 0.4) must NOT be capped,
                // because a hull prepared to reverse exits the cap by pointing at
                // the target's travel line — so an ordinary approach curve stays
                // exempt.
                float matchedForwardSpeed = targetShipSpeed + catchUpBoost;
                // Example: target 3 m/s, boost 1 gives 4 m/s matched speed. With forwardFit 0.5
                // the divisor is 0.72, giving a 5.56 m/s cap. With a fit of 1 the cap is 4 m/s.
                float capDivisor = Mathf.Max(0.72f, forwardFit);
                float capSpeed = matchedForwardSpeed / capDivisor;
                // Test/debug configs can deliberately set a pursuit-boost multiplier above 3x;
                // keep that responsiveness from being clamped back to the default cap.
                capSpeed = Mathf.Min(capSpeed, Mathf.Max(desiredSpeed, targetShipSpeed + 3f * pursuitBoost));
                // The cap only holds the speed down; it never raises the corner-reduced speed.
                effectiveDesiredSpeed = Mathf.Min(effectiveDesiredSpeed, capSpeed);
            }
            else
            {
                // Our nose opposes the target's travel line. It still gets the
                // catch-up boost for the fastest turnaround. Once roughly
                // crosswise, release the target-speed cap: a hull prepared to
                // reverse (cap removed) must run backward at full ship speed
                // along the travel line, or it trails forever far beyond contact
                // distance (30m observed). 95deg is the calibrated crosswise
                // boundary where a hull is suddenly able to reverse.
                float crosswise = Mathf.Clamp01(1f - Mathf.Abs(trackingError) / 95f);
                // Crosswise exceeds 0.15 only while the heading error is under about 81 degrees.
                if (crosswise > 0.15f)
                {
                    float releasedBoost = catchUpBoost * Mathf.Lerp(
                        0.35f, 1f, crosswise);
                    effectiveDesiredSpeed = Mathf.Max(
                        effectiveDesiredSpeed, targetShipSpeed + releasedBoost);
                }
            }
        }

        // Always enforced last (after every boost/cap branch): the pursuit ceiling set from the
        // cruise speed.
        effectiveDesiredSpeed = Mathf.Min(effectiveDesiredSpeed, _pursuitSpeedCeiling);
        float forwardVelocity = Vector3.Dot(horizontalVelocity, forward);
        float lateralVelocity = Vector3.Dot(horizontalVelocity, sideways);

        // A manual hull contact owns the physical combat phase. Once two valid hull paths
        // actually intersect (or are in the short release grace immediately afterward),
        // do not let the autopilot's acceleration ramp and waypoint controller shove
        // forward-only velocity into the hull. Keep the force along the chosen planar
        // direction so impacts stay on the water plane instead of lifting either ship.
        // This branch is communication-free: there is no RPC, state write, or network event
        // in ordinary hull-overlap this frame.
        if (shipContactInvolved)
        {
            float contactForwardSpeed = effectiveDesiredSpeed;
            _contactRequestedForwardSpeed = effectiveDesiredSpeed;

            // Steering does not terminate a physical ship-ship contact by itself.
            // While a pirate-vs-pirate parallel pair is within touching distance,
            // push the hulls apart along the line between their centers and reduce
            // forward thrust the more the bow points into the other hull.
            if (_pirateTarget != null &&
                _targetShip != null &&
                modeName.StartsWith("Parallel", StringComparison.Ordinal))
            {
                float contactGap = GetShipHullSurfaceGap(_ship, _targetShip);
                // A negative gap means unknown or overlapping and is skipped. Separation acts only
                // within 1.05 m of surface gap.
                if (contactGap >= 0f && contactGap <= 1.0500001f)
                {
                    Vector3 selfCenter = GetSelfHullCenterWorld();
                    Vector3 targetCenter = GetTargetHullCenterWorld(_targetShip);
                    Vector3 separation = selfCenter - targetCenter;
                    separation.y = 0f;
                    if (separation.sqrMagnitude > 0.01f)
                    {
                        separation.Normalize();
                        // Urgency is 0 at a 1.05 m gap and 1 when touching, scaling the push from
                        // 2.5 to 5.5 m/s².
                        float separationUrgency = Mathf.Clamp01(
                            (1.0500001f - contactGap) /
                            Mathf.Max(0.25f, 1.0500001f));
                        _body.AddForce(separation *
                                       Mathf.Lerp(2.5f, 5.5f, separationUrgency),
                            ForceMode.Acceleration);
                        // A bow aimed straight into the other hull keeps 18% of its forward
                        // request, and a bow aimed away keeps all of it.
                        float retainedForward = Mathf.Lerp(1f, 0.18f,
                            Mathf.Clamp01(Vector3.Dot(forward, -separation)));
                        contactForwardSpeed *= retainedForward;
                    }
                }
            }

            float forwardSpeedDeficit = contactForwardSpeed - forwardVelocity;
            // Thrust is limited to what closes the deficit in one fixed step. No braking force is
            // applied during contact.
            float contactThrustAcceleration = forwardSpeedDeficit > 0.01f
                ? Mathf.Min(acceleration,
                    forwardSpeedDeficit / Mathf.Max(0.001f, Time.fixedDeltaTime))
                : 0f;

            // Contact converts the remaining forward speed request into a longitudinal
            // force instead of writing the hull velocity directly.
            if (contactThrustAcceleration > 0.01f)
            {
                _body.AddForce(forward * contactThrustAcceleration, ForceMode.Acceleration);
            }

            // The larger of the requested and actual speed is reported, so a hull pushed faster by
            // contact does not read as slow.
            _lastDesiredHorizontalSpeed = Mathf.Max(effectiveDesiredSpeed, horizontalVelocity.magnitude);
            _lastDesiredHorizontalVelocity = Vector3.zero;
            _hasDesiredHorizontalVelocity = false;
            if (_plugin.IsVerboseLoggingEnabled && Time.time >= _nextContactPropulsionLog)
            {
                _nextContactPropulsionLog = Time.time + 0.4f;
                _plugin.LogVerbose("Pirate contact propulsion: speed=" + horizontalVelocity.magnitude.ToString("0.00") +
                    " forward=" + forwardVelocity.ToString("0.00") +
                    " lateral=" + lateralVelocity.ToString("0.00") +
                    " requested=" + effectiveDesiredSpeed.ToString("0.00") +
                    " thrustAccel=" + contactThrustAcceleration.ToString("0.00") +
                    " contacts=" + _shipContacts.Count);
            }
        }
        else
        {
            // The configured ship speed multiplier scales the acceleration of both the
            // speed-up and slow-down branches (1.0 neutral), clamped to 0.1x..3x.
            float powerMultiplier = Mathf.Clamp(_plugin.ShipSpeedMultiplier.Value, 0.1f, 3f);
            // Slowing down is allowed to be quicker in ram or boarding contact than otherwise.
            float speedLoss = (_ramContactMode || _boardingContactMode ? MaxForwardSpeedLossCloseQuarters : MaxForwardSpeedLoss) * powerMultiplier;
            float speedAcceleration = effectiveDesiredSpeed > forwardVelocity
                ? Mathf.Min(acceleration, MaxForwardSpeedGain * powerMultiplier)
                : Mathf.Min(acceleration, speedLoss);
            forwardVelocity = Mathf.MoveTowards(forwardVelocity, effectiveDesiredSpeed, speedAcceleration * Time.fixedDeltaTime);
            float sidewaysAcceleration = Mathf.Max(1.2f, acceleration * 0.4f);
            lateralVelocity = Mathf.MoveTowards(lateralVelocity, 0f, sidewaysAcceleration * Time.fixedDeltaTime);

            horizontalVelocity = forward * forwardVelocity + sideways * lateralVelocity;
            // The total including sideways drift may exceed the target speed by at most 0.25 m/s.
            float maxCaptainSpeed = Mathf.Max(effectiveDesiredSpeed, Mathf.Abs(forwardVelocity)) + 0.25f;
            if (horizontalVelocity.magnitude > maxCaptainSpeed)
            {
                horizontalVelocity = horizontalVelocity.normalized * maxCaptainSpeed;
            }

            // Vertical velocity is kept, so buoyancy and waves still move the hull up and down.
            _body.linearVelocity = new Vector3(horizontalVelocity.x, velocity.y, horizontalVelocity.z);
            _lastDesiredHorizontalSpeed = horizontalVelocity.magnitude;
            _lastDesiredHorizontalVelocity = horizontalVelocity;
            _hasDesiredHorizontalVelocity = true;

            Vector3 angular = _body.angularVelocity;
            // Yaw is computed directly from the steering angle, limited by the
            // caller's limit and the hull's maximum turn rate.
            float turnLimit = Mathf.Min(yawLimit, GetHullMaxYawRate(hullRank));
            float desiredYaw = Mathf.Clamp(trackingError * Mathf.Deg2Rad * yawFactor,
                -turnLimit, turnLimit);
            // Diagnostics are logged once per hull type. Ship.m_angularDamping is only read here.
            if (_plugin.IsVerboseLoggingEnabled && _ship != null)
            {
                // A null prefab name shares the empty key. The set's Add returns false on repeats,
                // so each hull type logs once.
                string hullKey = _hullPrefabName ?? string.Empty;
                if (LoggedHullYawDamping.Add(hullKey))
                {
                    _plugin.LogVerbose("Pirate hull " + _hullPrefabName +
                        ": vanilla angular damping " + _ship.m_angularDamping.ToString("0.###") +
                        " per physics step; AI turn rate up to " +
                        (GetHullMaxYawRate(hullRank) * Mathf.Rad2Deg).ToString("0") + " deg/s.");
                }
            }

            // Yaw acceleration limit in rad/s² by mode: searching 0.8, parallel 1.2, ram contact
            // 1.0, otherwise 1.6.
            float maxYawAcceleration = modeName.StartsWith("Search", StringComparison.Ordinal)
                ? 0.8f
                : modeName.StartsWith("Parallel", StringComparison.Ordinal)
                    ? 1.2f
                    : _ramContactMode
                    ? 1f
                    : 1.6f;
            angular.y = Mathf.MoveTowards(angular.y, desiredYaw, maxYawAcceleration * Time.fixedDeltaTime);
            _body.angularVelocity = angular;
        }

        if (_plugin.IsVerboseLoggingEnabled && Time.time >= _nextMotionLog)
        {
            // Motion logging is throttled to once every 2 s.
            _nextMotionLog = Time.time + 2f;
            _plugin.LogVerbose("Pirate movement: mode=" + modeName + " hull=" + _hullPrefabName +
                " sail=" + SailModeName(sailMode) + " distance=" + targetDistance.ToString("0") +
                " speed=" + horizontalVelocity.magnitude.ToString("0.0") +
                " desired=" + desiredSpeed.ToString("0.0") + " targetSpeed=" + targetShipSpeed.ToString("0.0") +
                " alongTarget=" + (targetTravelDirection.sqrMagnitude > 0.01f ? Vector3.Dot(horizontalVelocity, targetTravelDirection.normalized).ToString("0.0") : "n/a") +
                (shipContactInvolved ? " contactPhysics=forward-propulsion/solver-yaw" : string.Empty) +
                (modeName == "Ram"
                    ? " ramPhase=" + _ramInterceptPhase +
                      " ramLead=" + _ramLeadSeconds.ToString("0.0") +
                      " ramAhead=" + _ramAheadDistance.ToString("0.0") +
                      " ramAlong=" + _ramAlongTarget.ToString("0.0") +
                      " ramLateral=" + _ramLateralTarget.ToString("0.0") +
                      " ramSide=" + _ramInterceptSide.ToString("0") +
                      " interceptDist=" + Vector3.Distance(transform.position, _ramInterceptPoint).ToString("0.0")
                    : modeName.StartsWith("Parallel", StringComparison.Ordinal)
                        ? " parallelPhase=" + _parallelInterceptPhase +
                          " parallelLead=" + _parallelLeadSeconds.ToString("0.0") +
                          " parallelAhead=" + _parallelAheadDistance.ToString("0.0") +
                          " parallelAlong=" + _parallelAlongTarget.ToString("0.0") +
                          " parallelLateral=" + _parallelLateralTarget.ToString("0.0") +
                          " parallelSide=" + _parallelSide.ToString("0") +
                          " laneEstablished=" + _parallelLaneEstablished.ToString() +
                          " interceptDist=" + Vector3.Distance(transform.position, _parallelInterceptPoint).ToString("0.0")
                        : string.Empty) +
                " morale=" + _currentMorale.ToString("0") +
                " hull=" + (_cachedHullHealthFraction * 100f).ToString("0") +
                "% targetType=" + (_pirateTarget != null ? "pirate" : _target != null ? "player" : "none") +
                " pursuitBoost=" + pursuitBoost.ToString("0.00") +
                (_pursuitStartedAt >= 0f ? " pursuitTime=" + (Time.time - _pursuitStartedAt).ToString("0") : string.Empty) +
                (_retreating ? " retreat=" + _retreatReason : string.Empty) +
                " angle=" + trackingError.ToString("0"));
        }
    }

    /// <summary>
    /// Sail changes are rate limited and recorded in the ZDO by the authority, so other peers see
    /// the same sails.
    /// </summary>
    private void SetSailMode(int sailMode)
    {
        sailMode = NormalizeSailMode(sailMode);
        // Hold a sailing mode briefly before switching to another sailing mode,
        // and keep the sails stopped while recovering from land.
        if (sailMode != (int)Ship.Speed.Stop &&
            _desiredSailMode != (int)Ship.Speed.Stop &&
            sailMode != _desiredSailMode &&
            Time.time - _lastSailModeChangeAt < SailModeMinHoldSeconds)
        {
            return;
        }
        // During land recovery only Stop is accepted.
        if (sailMode != (int)Ship.Speed.Stop && Time.time < _landRecoveryUntil)
        {
            return;
        }
        if (_desiredSailMode == sailMode)
        {
            return;
        }

        _desiredSailMode = sailMode;
        // The timestamp advances only on a real change, so repeated identical requests do not
        // extend the hold.
        _lastSailModeChangeAt = Time.time;
        if (_authority && _view != null && _view.GetZDO() != null)
        {
            _view.GetZDO().Set("AtlasPirateSailMode", sailMode);
        }
        _plugin?.LogVerbose("Pirate sail mode -> " + SailModeName(sailMode));
    }

    /// <summary>
    /// Half and Full pass through. Any other value above Stop becomes Slow, and anything else
    /// becomes Stop, so callers may pass raw integers.
    /// </summary>
    private static int NormalizeSailMode(int sailMode)
    {
        if (sailMode == (int)Ship.Speed.Half || sailMode == (int)Ship.Speed.Full)
        {
            return sailMode;
        }

        return sailMode > (int)Ship.Speed.Stop
            ? (int)Ship.Speed.Slow
            : (int)Ship.Speed.Stop;
    }

    private static string SailModeName(int sailMode)
    {
        return sailMode switch
        {
            (int)Ship.Speed.Full => "Full",
            (int)Ship.Speed.Half => "Half",
            (int)Ship.Speed.Slow => "Slow",
            _ => "Stop"
        };
    }

    internal Vector3 GetDeckSlot(int slotIndex)
    {
        Vector3[] slots = GetDeckSlots();
        if (slots.Length == 0)
        {
            return Vector3.zero;
        }

        // Out-of-range indices map to the first or last slot instead of failing.
        slotIndex = Mathf.Clamp(slotIndex, 0, slots.Length - 1);
        return ResolveDeckHeight(slots[slotIndex]);
    }

    internal int GetCrewCombatSide()
    {
        return GetDrakkarCombatSideState();
    }

    internal float GetCrewCombatTargetDistance()
    {
        if (!HasCombatTarget() || _targetShip == null || _targetShip == _ship)
        {
            // -1 means no ship target. The own ship is excluded because it cannot be a target.
            return -1f;
        }

        Vector3 toTarget = _targetShip.transform.position - transform.position;
        toTarget.y = 0f;
        return toTarget.magnitude;
    }

    internal bool IsCrewPatrolling => _movementMode == PirateMovementMode.Patrol && !HasCombatTarget() && !IsHuntingSwimmer;
    internal int CrewHullRank => Mathf.Max(1, PirateDefinitions.GetHullRank(_hullPrefabName));

    internal Ship ShipComponent => _ship;

    internal bool TryGetDrakkarCombatDeckSlot(int slotIndex, out Vector3 combatSlot)
    {
        combatSlot = Vector3.zero;
        // Combat rail slots exist only for hulls of rank 4 and above.
        if (PirateDefinitions.GetHullRank(_hullPrefabName) < 4)
        {
            return false;
        }

        int side = GetDrakkarCombatSideState();
        if (side == 0)
        {
            return false;
        }

        EnsureDrakkarCombatSlots();
        // Both rails are required, so a side flip never lands on a missing array.
        if (_drakkarCombatSlotsPort == null || _drakkarCombatSlotsPort.Length == 0 ||
            _drakkarCombatSlotsStarboard == null || _drakkarCombatSlotsStarboard.Length == 0)
        {
            return false;
        }

        // Positive side means the enemy is to starboard (positive local x).
        Vector3[] source = side > 0 ? _drakkarCombatSlotsStarboard : _drakkarCombatSlotsPort;
        slotIndex = Mathf.Clamp(slotIndex, 0, source.Length - 1);
        combatSlot = source[slotIndex];
        return true;
    }

    private int GetDrakkarCombatSideState()
    {
        if (_view == null || _view.GetZDO() == null)
        {
            return 0;
        }

        // Non-authority peers never compute the side. They read the published value, clamped to
        // -1..1, so a malformed entry cannot pick a third rail.
        if (!_authority)
        {
            _drakkarCombatSideState = Mathf.Clamp(_view.GetZDO().GetInt("AtlasPirateCombatSide", 0), -1, 1);
            return _drakkarCombatSideState;
        }

        int resolved = 0;
        // Zero (no side) is published while retreating, patrolling or without a ship target, and
        // callers then give up combat slots.
        if (HasCombatTarget() && _targetShip != null && _movementMode != PirateMovementMode.Retreat &&
            _movementMode != PirateMovementMode.Patrol)
        {
            // Publish the enemy's side once for the whole crew instead of
            // making each crew member compare the broadside independently.
            Vector3 localToTarget = transform.InverseTransformPoint(GetTargetHullCenterWorld(_targetShip));
            // Inside the centre band the side is ambiguous. The established parallel side is
            // preferred, then starboard (1) as a fixed default.
            if (Mathf.Abs(localToTarget.x) > 0.35f)
            {
                resolved = localToTarget.x >= 0f ? 1 : -1;
            }
            else if (_parallelSideInitialized)
            {
                resolved = _parallelSide >= 0f ? 1 : -1;
            }
            else
            {
                resolved = 1;
            }
        }

        // The ZDO is written only when the side changes, keeping network updates to real
        // transitions.
        if (_drakkarCombatSideState != resolved)
        {
            _drakkarCombatSideState = resolved;
            _view.GetZDO().Set("AtlasPirateCombatSide", resolved);
        }
        return _drakkarCombatSideState;
    }

    private void EnsureDrakkarCombatSlots()
    {
        if (_drakkarCombatSlotsCached)
        {
            return;
        }
        // The flag is set before any work, so the slots are built once even if no colliders are
        // found. A half beam of 0 then falls back to the 3.35 m minimum rail.
        _drakkarCombatSlotsCached = true;

        // Derive the rail distance from the lateral extent of the ship's own colliders.
        float detectedHalfBeam = 0f;
        Collider[] hullColliders = _ship == null
            ? Array.Empty<Collider>()
            : _ship.GetComponentsInChildren<Collider>(true);
        foreach (Collider collider in hullColliders)
        {
            if (collider == null || collider.isTrigger)
            {
                continue;
            }

            Bounds bounds = collider.bounds;
            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            for (int xPick = 0; xPick < 2; xPick++)
            {
                for (int yPick = 0; yPick < 2; yPick++)
                {
                    for (int zPick = 0; zPick < 2; zPick++)
                    {
                        Vector3 corner = new(
                            xPick == 0 ? min.x : max.x,
                            yPick == 0 ? min.y : max.y,
                            zPick == 0 ? min.z : max.z);
                        // The eight corners of each world-space bounds box are brought into ship
                        // space. A rotated box overstates the width, and the clamp below bounds
                        // the result.
                        float lateralExtent = Mathf.Abs(transform.InverseTransformPoint(corner).x);
                        if (lateralExtent > detectedHalfBeam)
                        {
                            detectedHalfBeam = lateralExtent;
                        }
                    }
                }
            }
        }

        // The rail is kept within 3.35..4.6 m from the centre line whatever the colliders report.
        float railDistance = Mathf.Clamp(
            detectedHalfBeam + 0.55f,
            3.35f,
            4.6f);
        _plugin.LogVerbose("Drakkar combat rail: detectedHalfBeam=" +
            detectedHalfBeam.ToString("0.00") + "m attackPerch=" +
            railDistance.ToString("0.00") + "m.");

        float[] lateralRail = new float[]
        {
            -4.45f,
            -2.35f,
            -0.65f,
            1.05f,
            2.35f
        };
        // There are at least as many slots as rail entries. Extra deck slots reuse the last rail
        // position because the index is clamped.
        int slotCount = Mathf.Max(GetDeckSlots().Length, lateralRail.Length);
        _drakkarCombatSlotsPort = new Vector3[slotCount];
        _drakkarCombatSlotsStarboard = new Vector3[slotCount];
        for (int slot = 0; slot < slotCount; slot++)
        {
            float lateral = lateralRail[Mathf.Clamp(slot, 0, lateralRail.Length - 1)];
            Vector3 deckShape = GetDeckSlot(Mathf.Clamp(slot, 0, GetDeckSlots().Length - 1));
            Vector3 portSlot = ResolveDeckHeight(new Vector3(-railDistance, deckShape.y, lateral));
            Vector3 starboardSlot = ResolveDeckHeight(new Vector3(railDistance, deckShape.y, lateral));
            // If the ray found only a surface well below the deck height of the matching deck
            // slot, the deck height is kept so crew are not placed down the hull side.
            if (portSlot.y < deckShape.y - 0.35f)
            {
                portSlot.y = deckShape.y;
            }

            if (starboardSlot.y < deckShape.y - 0.35f)
            {
                starboardSlot.y = deckShape.y;
            }

            _drakkarCombatSlotsPort[slot] = portSlot;
            _drakkarCombatSlotsStarboard[slot] = starboardSlot;
        }
    }

    private Vector3 ResolveDeckHeight(Vector3 localSlot)
    {
        // The ray starts 2.5 m above the slot along the ship's up axis and runs 6 m, covering 2.5
        // m above to 3.5 m below it. Triggers are ignored.
        RaycastHit[] hits = Physics.RaycastAll(
            transform.TransformPoint(localSlot) + (transform.up * 2.5f),
            -transform.up,
            6f,
            ~0,
            QueryTriggerInteraction.Ignore);

        RaycastHit hit = default;
        bool foundDeck = false;
        float closest = float.MaxValue;
        foreach (RaycastHit candidate in hits)
        {
            Ship candidateShip = candidate.collider == null ? null : candidate.collider.GetComponentInParent<Ship>();
            // Only hits on this ship's own colliders count, and the nearest wins, so other hulls
            // or terrain under the slot are skipped.
            if (candidateShip != _ship || candidate.distance >= closest)
            {
                continue;
            }

            hit = candidate;
            closest = candidate.distance;
            foundDeck = true;
        }

        if (!foundDeck)
        {
            // With no deck under the ray, the requested local position is returned unchanged.
            return localSlot;
        }

        Vector3 localHit = transform.InverseTransformPoint(hit.point);
        // The 0.04 m lift keeps a slot just above the deck surface rather than inside it.
        localSlot.y = localHit.y + 0.04f;
        return localSlot;
    }

    internal Vector3 GetDeckVelocity(Vector3 worldPoint)
    {
        return _body != null ? _body.GetPointVelocity(worldPoint) : Vector3.zero;
    }

    internal Ship GetShipComponent()
    {
        return _ship;
    }

    internal bool CanReceiveReturningBoarder()
    {
        return _ship != null && !_sinking && !_defeatBroken && !_hullDefeated;
    }

    // Distance from an arbitrary world point to this hull's actual water contact volume.
    // The float collider is the authoritative hull/water boundary when valid;
    // fall back to the nearest enabled non-trigger ship collider. Returns +inf if undeterminable.
    internal float GetHullSurfaceDistance(Vector3 worldPoint)
    {
        if (_ship == null)
        {
            return float.PositiveInfinity;
        }

        Collider floatCollider = PirateReflection.GetShipFloatCollider(_ship);
        if (floatCollider != null && floatCollider.enabled && !floatCollider.isTrigger)
        {
            Vector3 closest = SafeClosestPoint(floatCollider, worldPoint);
            return Vector3.Distance(worldPoint, closest);
        }

        float best = float.PositiveInfinity;
        Collider[] colliders = GetCachedShipColliders(_ship);
        foreach (Collider collider in colliders)
        {
            if (collider == null || !collider.enabled || collider.isTrigger)
            {
                continue;
            }

            float distance = Vector3.Distance(worldPoint, SafeClosestPoint(collider, worldPoint));
            if (distance < best)
            {
                best = distance;
            }
        }

        // With no usable collider, this stays positive infinity.
        return best;
    }

    private void ApplyDrift()
    {
        // Drift stays off during contact or its release grace, so the physics solver alone settles
        // colliding hulls.
        if (_body == null || _body.isKinematic || HasShipContactOrReleaseGrace())
        {
            return;
        }

        Vector3 velocity = _body.linearVelocity;
        Vector3 horizontal = new(velocity.x, 0f, velocity.z);
        horizontal = Vector3.MoveTowards(horizontal, Vector3.zero, PilotlessDeceleration * Time.fixedDeltaTime);
        _body.linearVelocity = new Vector3(horizontal.x, velocity.y, horizontal.z);
        // Spin decays by 1.5% per fixed step.
        _body.angularVelocity *= 0.985f;
        _hasDesiredHorizontalVelocity = false;
        _lastDesiredHorizontalSpeed = horizontal.magnitude;
    }

    private bool AllHomeDefendersDefeated()
    {
        // The death count settles the question even if crew objects are unloaded.
        if (_expectedCrewCount > 0 && _historicalCrewDeaths >= _expectedCrewCount)
        {
            return true;
        }

        // An empty crew list is not a defeat unless the death count above already proved it.
        if (_crew.Count == 0)
        {
            return false;
        }

        for (int i = 0; i < _crew.Count; i++)
        {
            Character pirate = _crew[i];
            if (pirate == null || pirate.IsDead())
            {
                continue;
            }

            PirateCrewAnchor anchor = pirate.GetComponent<PirateCrewAnchor>();
            // A living pirate without an anchor is counted as a defender.
            if (anchor == null || anchor.IsDefendingHomeShip(this))
            {
                return false;
            }
        }

        return true;
    }

    private void TryStartBoardingTargetCooldownAfterBoarderDeath(ZDOID dyingBoarderId, Ship boardedTarget)
    {
        if (!_authority || boardedTarget == null)
        {
            return;
        }

        // The dying boarder is excluded by id, so a count above zero means other members of this
        // party are still alive aboard and the party has not been eliminated yet.
        if (PirateCrewAnchor.CountActiveBoardersForSource(this, boardedTarget, dyingBoarderId) > 0)
        {
            return;
        }

        int boardingCapacity = GetBoardingTargetCapacity(boardedTarget);
        int sentToTarget = GetBoardingTransfersSentToTarget(boardedTarget);
        // Return unless at least one reason holds why this source cannot send another party to
        // this target (no capacity, three transfers used, target quota reached, nobody left to
        // send, reservation or mode moved on, hull lost). The cooldown only starts when boarding
        // this target has truly ended.
        if (!(boardingCapacity <= 0 ||
            _boardingTransfersSent >= BoardingSourceMaxTransfers ||
            sentToTarget >= boardingCapacity ||
            GetAvailableBoardingPartySize(boardedTarget) <= 0 ||
            _reservedBoardingTargetShip != boardedTarget ||
            _movementMode != PirateMovementMode.Boarding ||
            _hullDefeated ||
            _sinking ||
            _pilotLost))
        {
            return;
        }

        // The cooldown starts before the reservation is released, so the target is already
        // protected when the reservation frees it for selection.
        StartBoardingTargetPostPartyCooldown(boardedTarget);
        bool releasedReservation = _reservedBoardingTargetShip == boardedTarget;
        bool movingTowardLostTarget = _targetShip == boardedTarget;
        if (releasedReservation)
        {
            ReleaseBoardingTargetReservation();
        }

        // Checked after the release, but the movement mode and the target ship are unchanged by
        // it, so a hull still steering at the lost target drops out of boarding.
        if (_movementMode == PirateMovementMode.Boarding && movingTowardLostTarget)
        {
            // Stop approaching the protected target for boarding and fall back to
            // running alongside it.
            SetMovementMode(PirateMovementMode.Parallel, false);
        }
        _plugin?.LogVerbose("Boarding party eliminated; target " +
            Utils.GetPrefabName(boardedTarget.gameObject) +
            " is protected from new boarding parties for " +
            BoardingTargetPostPartyCooldownSeconds.ToString("0") + "s.");
    }

    // Routes a crew death to its loaded source ship. When the source ship is gone,
    // the death of the last boarder of a detached party starts the target's
    // boarding cooldown.
    internal static void NotifyCrewDeathWithoutLiveSource(Character pirate, PirateCrewAnchor anchor,
        bool killedByPlayer)
    {
        if (pirate == null || anchor == null)
        {
            return;
        }

        int sourceId = anchor.SourceShipId;
        int sourceGeneration = anchor.SourceCrewGeneration;
        if (sourceId > 0)
        {
            foreach (PirateShipController ship in ActivePirateShips)
            {
                if (ship == null || ship._shipId != sourceId ||
                    ship._crewGeneration != sourceGeneration)
                {
                    continue;
                }

                ship.NotifyCrewDeath(pirate, killedByPlayer);
                return;
            }
        }

        // Only a boarder that was actually aboard a target can finish a detached party. Other
        // orphaned deaths are dropped.
        if (!anchor.IsActivelyBoarded)
        {
            return;
        }

        Ship detachedTarget = anchor.BoardedTargetShip;
        if (detachedTarget == null || sourceId <= 0)
        {
            return;
        }
        // The dying pirate is excluded by its ZDO id. Any survivor from the same source identity
        // keeps the target open.
        if (PirateCrewAnchor.CountActiveBoardersForSourceIdentity(
            sourceId, sourceGeneration, detachedTarget, GetCharacterZdoId(pirate)) > 0)
        {
            return;
        }

        // Pending cross-hull transfer sequences belong to the unloaded source object.
        // Once its surviving member count reaches zero, no future transfer from this
        // identity can still happen.
        StartDetachedBoardingTargetCooldown(detachedTarget);
        AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
        if (plugin == null)
        {
            return;
        }
        plugin.LogVerbose("Detached boarding party eliminated after source hull loss; target " +
            Utils.GetPrefabName(detachedTarget.gameObject) + " is protected from new boarding parties for " +
            BoardingTargetPostPartyCooldownSeconds.ToString("0") + "s.");
    }

    private static ZDOID GetCharacterZdoId(Character character)
    {
        ZNetView view = character == null ? null : character.GetComponent<ZNetView>();
        ZDO zdo = view == null ? null : view.GetZDO();
        return zdo == null ? ZDOID.None : zdo.m_uid;
    }

    internal void NotifyCrewDeath(Character pirate, bool killedByPlayer)
    {
        if (pirate == null)
        {
            return;
        }

        ZNetView view = pirate.GetComponent<ZNetView>();
        ZDO pirateZdo = view == null ? null : view.GetZDO();
        ZDOID pirateId = pirateZdo == null ? ZDOID.None : pirateZdo.m_uid;
        // The ZDO flag still identifies the captain when the local reference is not this
        // character, for example on a peer that did not spawn it.
        bool captain = ReferenceEquals(pirate, _captain) || (pirateZdo != null && pirateZdo.GetBool("AtlasPirateCaptain", false));
        bool forcedNoLootDeath = pirateZdo != null && pirateZdo.GetBool("AtlasPirateForcedNoLootDeath", false);
        PirateCrewAnchor pirateAnchor = pirate.GetComponent<PirateCrewAnchor>();
        Ship deceasedTargetShip = pirateAnchor != null && pirateAnchor.IsActivelyBoarded
            ? pirateAnchor.BoardedTargetShip
            : null;

        // The owner handles the death directly and takes authority first if needed. Every other
        // peer forwards it to the owner, so HandleCrewDeath runs on a single machine.
        if (PirateOwnership.IsOwner(_view))
        {
            if (!_authority)
            {
                GainAuthorityFromNetwork();
            }

            HandleCrewDeath(pirateId, captain, killedByPlayer, forcedNoLootDeath, deceasedTargetShip);
            return;
        }

        if (_view == null || !_view.IsValid())
        {
            return;
        }

        // Field order here must match the reads in RPC_CrewDeath exactly: id, captain, player
        // kill, forced no-loot, boarded target id.
        ZPackage package = new ZPackage();
        package.Write(pirateId);
        package.Write(captain);
        package.Write(killedByPlayer);
        package.Write(forcedNoLootDeath);
        package.Write(GetBoardingTargetZdoId(deceasedTargetShip));
        _view.InvokeRPC(CrewDeathRpcName, package);
    }

    private void RPC_CrewDeath(long sender, ZPackage package)
    {
        // Non-owners ignore the RPC, so a death reaching several peers is only processed once.
        if (package == null || !PirateOwnership.IsOwner(_view))
        {
            return;
        }

        ZDOID pirateId = package.ReadZDOID();
        bool captain = package.ReadBool();
        bool killedByPlayer = package.ReadBool();
        bool forcedNoLootDeath = package.ReadBool();
        ZDOID deceasedTargetId = package.ReadZDOID();

        if (!_authority)
        {
            GainAuthorityFromNetwork();
        }

        Ship deceasedTargetShip = null;
        // The target travels as a ZDOID. If it is not loaded on the owner, it resolves to null and
        // the death is handled without a boarded target.
        if (deceasedTargetId != ZDOID.None && ZNetScene.instance != null)
        {
            GameObject targetObject = ZNetScene.instance.FindInstance(deceasedTargetId);
            deceasedTargetShip = targetObject == null ? null : targetObject.GetComponent<Ship>();
        }

        HandleCrewDeath(pirateId, captain, killedByPlayer, forcedNoLootDeath, deceasedTargetShip);
    }
}
