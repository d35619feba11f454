/*
 * Decides when a pirate ship breaks off a fight, steers its retreat, and chooses what each crewman
 * attacks. UpdateMoraleAndEscape runs a periodic morale check, a no-hit give-up timer and an
 * escape-distance sampler, and any of these can call BeginRetreat. BeginRetreat switches movement
 * to Retreat and retargets the crew. A normal retreat flees straight away from the threat and is
 * later despawned by TryCleanupRetreat. A Pirate Battle retreat breaks away, circles back to a
 * rejoin point and ends in CompleteBattleRetreatCycle with a cooldown that holds off further
 * retreats. UpdateCrewTargets refreshes the boarding-player and hostile-boarder lists before
 * giving each crewman a target, while the remaining helpers supply speed factors, parallel-side
 * choice, hull centers and collision-based ship contact.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AtlasPirateShips
{
    internal sealed partial class PirateShipController : MonoBehaviour
    {
        /// <summary>
        /// Runs three retreat triggers in order: morale, hull and fleet checks on a cadence, then
        /// the no-hit give-up timer, then the escape-distance sampler. Each trigger that fires
        /// calls BeginRetreat and returns at once, so later checks are skipped for that call.
        /// </summary>
        private void UpdateMoraleAndEscape()
        {
            if (Time.time >= _nextMoraleCheck)
            {
                // The morale and retreat checks run on a load-scaled half-second cadence rather
                // than on every call. previousMorale is kept only to decide further down whether
                // the change is large enough to log.
                _nextMoraleCheck = Time.time + GetLoadScaledShipCadence(0.5f);
                float previousMorale = _currentMorale;
                _currentMorale = CalculateMorale();

                bool heavyFleetLoss = false;
                if (_fleetId > 0)
                {
                    int peakMembers;
                    FleetPeakMembers.TryGetValue(_fleetId, out peakMembers);
                    int lostMembers;
                    FleetLostMembers.TryGetValue(_fleetId, out lostMembers);
                    // Fleet losses count as heavy only for fleets that once had at least 2 ships
                    // and have now lost at least half of them. For example, with a peak of 3,
                    // losing 2 gives 4 >= 3 (heavy), while losing 1 gives 2 >= 3 (not heavy). A
                    // fleet missing from the dictionaries reads as 0 and never qualifies.
                    heavyFleetLoss = peakMembers >= 2 && lostMembers * 2 >= peakMembers;
                }

                // Outside a Pirate Battle, retreat is always allowed. Inside one, it waits until
                // the cooldown set by CompleteBattleRetreatCycle has expired.
                bool canRetreat = !_pirateBattle || Time.time >= _battleRetreatCooldownUntil;
                // Triggers are checked in priority order: hull at or below 25%, then heavy fleet
                // losses (battle ships only), then morale below 15.
                if (canRetreat && _cachedHullHealthFraction <= 0.25f)
                {
                    BeginRetreat("critical hull damage");
                    return;
                }
                else if (canRetreat && heavyFleetLoss && _pirateBattle)
                {
                    BeginRetreat("fleet losses");
                    return;
                }
                else if (canRetreat && _currentMorale < 15f)
                {
                    BeginRetreat("morale broken");
                    return;
                }

                // Logs only when morale has moved by at least half a point since the last check,
                // which keeps verbose logs from filling with unchanged values.
                if (_plugin != null && _plugin.IsVerboseLoggingEnabled && Mathf.Abs(previousMorale - _currentMorale) >= 0.5f)
                {
                    _plugin.LogVerbose("Pirate morale=" + _currentMorale.ToString("0") + " hull=" + (_cachedHullHealthFraction * 100f).ToString("0") + "%");
                }
            }

            // With no plugin or no config entry, the window is 60 s. Otherwise the configured
            // value is scaled by the difficulty multiplier. A result of zero or less turns off
            // giving up in the check below.
            float giveUpSeconds = _plugin == null || _plugin.GiveUpWithoutHitSeconds == null
                ? 60f
                : _plugin.GiveUpWithoutHitSeconds.Value * _plugin.DifficultyGiveUpMultiplier;

            // Progress is tracked only when chasing a non-pirate target after the first landed hit
            // (_lastLandedHitAt >= 0). Closing more than GiveUpProgressMeters past the best
            // distance so far refreshes the hit time, so a ship that keeps gaining on its target
            // never gives up.
            if (_target != null && _pirateTarget == null && _lastLandedHitAt >= 0f)
            {
                // Distance is measured on the flat plane to the target's ship if it has one,
                // otherwise to the character itself.
                Vector3 distanceToPursuedPlayer = ((_targetShip != null ? _targetShip.transform.position : _target.transform.position) - transform.position);
                distanceToPursuedPlayer.y = 0f;
                float currentDistance = distanceToPursuedPlayer.magnitude;

                // A negative value means no closest distance has been recorded yet, so the first
                // sample only sets the starting point.
                if (_giveUpClosestDistance < 0f)
                {
                    _giveUpClosestDistance = currentDistance;
                }
                else if (currentDistance < _giveUpClosestDistance - GiveUpProgressMeters)
                {
                    _giveUpClosestDistance = currentDistance;
                    _lastLandedHitAt = Time.time;
                }
            }

            // Gives up when the living non-pirate target has gone giveUpSeconds without a landed
            // hit or a progress refresh. During a battle cooldown the check simply waits for the
            // cooldown to end.
            if (giveUpSeconds > 0f &&
                _target != null &&
                !_target.IsDead() &&
                _pirateTarget == null &&
                _lastLandedHitAt >= 0f &&
                Time.time - _lastLandedHitAt >= giveUpSeconds)
            {
                if (!_pirateBattle || Time.time >= _battleRetreatCooldownUntil)
                {
                    BeginRetreat("gave up after " + giveUpSeconds.ToString("0") + " s without landing a hit");
                    return;
                }
            }

            // Escape tracking needs a living target aboard a ship. Without one, both trackers
            // return to their -1 sentinels so that a later pursuit starts fresh.
            if (_target == null || _target.IsDead() || _targetShip == null)
            {
                _lastEscapeDistance = -1f;
                _escapeIncreasingSince = -1f;
                return;
            }

            if (Time.time < _nextEscapeSample)
            {
                return;
            }

            // Escape distance is sampled on the same load-scaled half-second cadence, measured
            // ship to ship on the flat plane.
            _nextEscapeSample = Time.time + GetLoadScaledShipCadence(0.5f);
            Vector3 distance = transform.position - _targetShip.transform.position;
            distance.y = 0f;

            float currentEscapeDistance = distance.magnitude;
            // A weakened crew (morale 35 or below) concedes sooner: the gap must reach 225 m and
            // stay open for 12 s, instead of 300 m for 25 s.
            float requiredEscapeDistance = _currentMorale <= 35f ? 225f : 300f;
            float requiredEscapeSeconds = _currentMorale <= 35f ? 12f : 25f;

            if (currentEscapeDistance >= requiredEscapeDistance)
            {
                // The gap still counts as opening if it closed by no more than 0.75 m since the
                // last sample, which absorbs jitter. For example, going from 310 to 309.5 keeps
                // the timer running, while going from 310 to 309 resets it.
                bool opening = _lastEscapeDistance < 0f || currentEscapeDistance >= _lastEscapeDistance - 0.75f;
                if (opening)
                {
                    // The timer starts at the first opening sample beyond the required range. The
                    // retreat fires only after the gap has stayed open for the required seconds
                    // without a break.
                    if (_escapeIncreasingSince < 0f)
                    {
                        _escapeIncreasingSince = Time.time;
                    }
                    else if (Time.time - _escapeIncreasingSince >= requiredEscapeSeconds)
                    {
                        if (!_pirateBattle || Time.time >= _battleRetreatCooldownUntil)
                        {
                            BeginRetreat(_currentMorale <= 35f ? "player escaped weakened pursuit" : "player escaped pursuit");
                            return;
                        }
                    }
                }
                else
                {
                    _escapeIncreasingSince = -1f;
                }
            }
            else
            {
                _escapeIncreasingSince = -1f;
            }

            // The distance is stored even when a battle cooldown blocked the retreat, so the next
            // sample compares against the latest value.
            _lastEscapeDistance = currentEscapeDistance;
        }

        /// <summary>
        /// Returns 1 when no pursuit start is recorded or during the first PursuitFullBoostSeconds
        /// of a pursuit. It then eases down to 0 over PursuitBoostFadeSeconds. Halfway through the
        /// fade, normalized is 0.5, SmoothStep gives 0.5, and the factor is 0.5.
        /// </summary>
        private float GetPursuitTimeFactor()
        {
            if (_pursuitStartedAt < 0f)
            {
                return 1f;
            }

            float seconds = Time.time - _pursuitStartedAt;
            if (seconds <= PursuitFullBoostSeconds)
            {
                return 1f;
            }

            if (seconds >= PursuitFullBoostSeconds + PursuitBoostFadeSeconds)
            {
                return 0f;
            }

            float normalized = Mathf.Clamp01((seconds - PursuitFullBoostSeconds) / PursuitBoostFadeSeconds);
            return 1f - Mathf.SmoothStep(0f, 1f, normalized);
        }

        /// <summary>
        /// Speed scales linearly from 0.8 at 25% hull or less up to 1 at 75% hull or more. For
        /// example, 50% hull gives InverseLerp 0.5 and a factor of 0.9.
        /// </summary>
        private float GetHullDamageSpeedFactor()
        {
            float healthFraction = Mathf.Clamp01(_cachedHullHealthFraction);
            return Mathf.Lerp(0.8f, 1f, Mathf.InverseLerp(0.25f, 0.75f, healthFraction));
        }

        /// <summary>
        /// The catch-up factor never goes outside 0 to 1 and falls as the hull is damaged. Ram and
        /// Boarding modes use a smooth curve from 0 at 25% hull to 1 at 75% hull.
        /// </summary>
        private float GetHullDamageCatchupFactor()
        {
            float healthFraction = Mathf.Clamp01(_cachedHullHealthFraction);
            if (_movementMode == PirateMovementMode.Ram || _movementMode == PirateMovementMode.Boarding)
            {
                if (healthFraction >= 0.75f)
                {
                    return 1f;
                }

                if (healthFraction <= 0.25f)
                {
                    return 0f;
                }

                return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 0.75f, healthFraction));
            }

            // Other modes use 0.25 plus 0.75 times health, with an extra linear cut below 40% that
            // reaches 0 at 10%. For example, 30% hull gives 0.475 × 0.667, which is about 0.32,
            // and full hull gives 1.
            float catchup = 0.25f + healthFraction * 0.75f;
            if (healthFraction < 0.4f)
            {
                catchup *= Mathf.InverseLerp(0.1f, 0.4f, healthFraction);
            }

            return Mathf.Clamp01(catchup);
        }

        /// <summary>
        /// Combines the time, hull catch-up and morale factors by multiplying them, so any one of
        /// them at 0 cancels the boost. The boost is 0 while retreating or when the movement mode
        /// is None or Retreat.
        /// </summary>
        private float GetPursuitBoostFactor()
        {
            if (_retreating || _movementMode == PirateMovementMode.None || _movementMode == PirateMovementMode.Retreat)
            {
                return 0f;
            }

            // Morale of 35 or more leaves the boost untouched. Morale of 15 or below (InverseLerp
            // clamps) gives 0.45, and morale 25 gives 0.725.
            float moraleFactor = _currentMorale >= 35f
                ? 1f
                : Mathf.Lerp(0.45f, 1f, Mathf.InverseLerp(15f, 35f, _currentMorale));

            return Mathf.Clamp01(GetPursuitTimeFactor() * GetHullDamageCatchupFactor() * moraleFactor);
        }

        /// <summary>
        /// Does nothing when already retreating or sinking, so repeated triggers are harmless. It
        /// releases any boarding reservation first, records the origin that the battle breakaway
        /// measures from, and clears rejoin and escape state. The random turn sign picks which side
        /// a battle circle-back swings to. Crew are retargeted after the mode switch, so
        /// UpdateCrewTargets already sees Retreat.
        /// </summary>
        private void BeginRetreat(string reason)
        {
            if (_retreating || _sinking)
            {
                return;
            }

            ReleaseBoardingTargetReservation();
            _retreating = true;
            _retreatStartedAt = Time.time;
            _retreatReason = reason ?? "retreat";
            _retreatOriginPosition = transform.position;
            _battleRetreatReturning = false;
            _battleRetreatRejoinPoint = Vector3.zero;
            _battleRetreatTurnSign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            _escapeIncreasingSince = -1f;
            _lastEscapeDistance = -1f;
            SetMovementMode(PirateMovementMode.Retreat, true);
            UpdateCrewTargets();
            _plugin?.LogVerbose("Pirate ship is retreating: " + _retreatReason + " (morale " + _currentMorale.ToString("0") + ", hull " + (_cachedHullHealthFraction * 100f).ToString("0") + "%)." + (_pirateBattle ? " Pirate Battle retreat will break away and circle back." : string.Empty));
        }

        private void DriveRetreatBoat(float hullMaxSpeed, float speedMultiplier)
        {
            // The threat is the target's ship if there is one, otherwise the target character.
            // With neither, it is a point 10 m astern, so the ship keeps sailing forward.
            Vector3 threatPosition = _targetShip != null
                ? _targetShip.transform.position
                : _target != null
                    ? _target.transform.position
                    : transform.position - transform.forward * 10f;

            Vector3 direction = transform.position - threatPosition;
            direction.y = 0f;
            // Within 0.5 m of the threat the away direction is undefined, so the current heading
            // is kept.
            if (direction.sqrMagnitude < 0.25f)
            {
                direction = transform.forward;
            }
            direction.Normalize();

            SetSailMode((int)Ship.Speed.Full);
            ApplyMovement(
                direction,
                hullMaxSpeed * RetreatSpeedFactor,
                RetreatAcceleration * speedMultiplier,
                0.9f,
                0.65f,
                (int)Ship.Speed.Full,
                Vector3.Distance(transform.position, threatPosition),
                0f,
                Vector3.zero,
                "Retreat");
        }

        /// <summary>
        /// A battle retreat has two phases. First it breaks away from the threat until it is
        /// BattleRetreatBreakawayDistance from where the retreat began, or 90% of the leash radius
        /// from home. It then fixes a rejoin point once and sails to it, finishing the cycle within
        /// 30 m. Without a home position it behaves like a plain retreat.
        /// </summary>
        private void DriveBattleRetreatBoat(float hullMaxSpeed, float speedMultiplier)
        {
            if (!_hasBattleHomePosition)
            {
                DriveRetreatBoat(hullMaxSpeed, speedMultiplier);
                return;
            }

            float battleRadius = GetBattleLeashRadius();
            Vector3 flatHome = transform.position - _battleHomePosition;
            flatHome.y = 0f;
            Vector3 fromOrigin = transform.position - _retreatOriginPosition;
            fromOrigin.y = 0f;

            if (!_battleRetreatReturning)
            {
                // The threat is chosen in this order: target ship, pirate target, player target,
                // then the battle home.
                Vector3 threatPosition = _targetShip != null
                    ? _targetShip.transform.position
                    : _pirateTarget != null
                        ? _pirateTarget.transform.position
                        : _target != null
                            ? _target.transform.position
                            : _battleHomePosition;

                Vector3 awayFromThreat = transform.position - threatPosition;
                awayFromThreat.y = 0f;
                if (awayFromThreat.sqrMagnitude < 0.25f)
                {
                    // When sitting on top of the threat, the ship heads away from home, or keeps
                    // its current heading if it is also at home.
                    awayFromThreat = flatHome.sqrMagnitude > 0.25f ? flatHome : transform.forward;
                }
                awayFromThreat.Normalize();

                bool broke = fromOrigin.magnitude >= BattleRetreatBreakawayDistance;
                bool pulledToFringe = flatHome.magnitude >= battleRadius * 0.9f;
                if (!broke && !pulledToFringe)
                {
                    SetSailMode((int)Ship.Speed.Full);
                    ApplyMovement(
                        awayFromThreat,
                        hullMaxSpeed * RetreatSpeedFactor,
                        RetreatAcceleration * speedMultiplier,
                        0.9f,
                        0.65f,
                        (int)Ship.Speed.Full,
                        fromOrigin.magnitude,
                        0f,
                        Vector3.zero,
                        "BattleBreakaway");
                    return;
                }

                Vector3 homeDirection = flatHome.sqrMagnitude > 0.25f ? flatHome.normalized : awayFromThreat;
                // The rejoin point sits off home along the home-to-ship direction rotated 65
                // degrees toward the random turn side. Its distance from home is the smaller of
                // BattleRetreatRejoinRadius and 30% of the leash radius, so a 200 m leash puts it
                // at most 60 m out. It is computed once, because _battleRetreatReturning then
                // skips this block.
                Vector3 rejoinDirection = Quaternion.AngleAxis(65f * _battleRetreatTurnSign, Vector3.up) * homeDirection;
                float rejoinRange = Mathf.Min(BattleRetreatRejoinRadius, battleRadius * 0.3f);
                _battleRetreatRejoinPoint = _battleHomePosition + rejoinDirection.normalized * rejoinRange;
                // The point's height is matched to the ship, so the distance checks below stay
                // effectively flat.
                _battleRetreatRejoinPoint.y = transform.position.y;
                _battleRetreatReturning = true;
                _plugin?.LogVerbose("Pirate Battle retreat reached breakaway distance and is circling back toward the battle area.");
            }

            Vector3 returnDirection = _battleRetreatRejoinPoint - transform.position;
            returnDirection.y = 0f;
            // Arrival is tested against a 30 m radius using squared lengths, which avoids a square
            // root.
            if (returnDirection.sqrMagnitude <= 30f * 30f)
            {
                CompleteBattleRetreatCycle();
                return;
            }

            if (returnDirection.sqrMagnitude < 0.25f)
            {
                returnDirection = _battleHomePosition - transform.position;
                returnDirection.y = 0f;
            }
            if (returnDirection.sqrMagnitude < 0.25f)
            {
                CompleteBattleRetreatCycle();
                return;
            }

            returnDirection.Normalize();
            SetSailMode((int)Ship.Speed.Full);
            // The return leg is gentler than the breakaway: 85% of hull max speed and a fixed
            // acceleration of 6 scaled by the speed multiplier.
            ApplyMovement(
                returnDirection,
                hullMaxSpeed * 0.85f,
                6f * speedMultiplier,
                0.82f,
                0.58f,
                (int)Ship.Speed.Full,
                Vector3.Distance(transform.position, _battleRetreatRejoinPoint),
                0f,
                Vector3.zero,
                "BattleCircleBack");
        }

        /// <summary>
        /// Ends a battle retreat and does nothing if no retreat is active. It starts the cooldown
        /// that UpdateMoraleAndEscape checks before allowing another retreat, drops the current
        /// target, and schedules a target scan after 0.5 s and an aggro update after 0.25 s so
        /// fresh targets are chosen. Finally it retargets the crew.
        /// </summary>
        private void CompleteBattleRetreatCycle()
        {
            if (!_retreating)
            {
                return;
            }

            _retreating = false;
            _battleRetreatReturning = false;
            _retreatReason = string.Empty;
            _retreatCleanupStarted = false;
            _battleRetreatCooldownUntil = Time.time + BattleRetreatCooldownSeconds;
            _returningToBattleHome = false;
            LoseTarget();
            _nextTargetScan = Time.time + 0.5f;
            _nextAggroUpdate = Time.time + 0.25f;
            UpdateCrewTargets();
            _plugin?.LogVerbose("Pirate Battle ship completed its breakaway and rejoined the battle area; morale retreat cooldown " + BattleRetreatCooldownSeconds.ToString("0") + "s.");
        }

        private void TryCleanupRetreat()
        {
            // Pirate Battle ships are permanent fixtures of the battle area unless the event itself ends.
            if (_pirateBattle && _hasBattleHomePosition)
            {
                return;
            }

            // The check runs at most once per second, and only once per retreat because of the
            // cleanup flag.
            if (_retreatCleanupStarted || Time.time < _nextRetreatCleanupCheck)
            {
                return;
            }

            _nextRetreatCleanupCheck = Time.time + 1f;
            // With no living players this stays at MaxValue, so cleanup proceeds once the retreat
            // is 10 s old.
            float nearestPlayerDistance = float.MaxValue;
            List<Player> players = Player.GetAllPlayers();
            if (players != null)
            {
                foreach (Player player in players)
                {
                    if (player == null || player.IsDead())
                    {
                        continue;
                    }

                    Vector3 distance = player.transform.position - transform.position;
                    distance.y = 0f;
                    nearestPlayerDistance = Mathf.Min(nearestPlayerDistance, distance.magnitude);
                }
            }

            // Despawning needs both conditions: the retreat has lasted at least 10 s, and no
            // living player is within 450 m on the flat plane.
            if (Time.time - _retreatStartedAt < 10f || nearestPlayerDistance < 450f)
            {
                return;
            }

            // The flag is set before anything is destroyed, so later calls return early.
            _retreatCleanupStarted = true;
            for (int i = 0; i < _crew.Count; i++)
            {
                Character crew = _crew[i];
                if (crew == null)
                {
                    continue;
                }

                // Do not clean up a boarding detachment while it is actively displaced onto the
                // player's ship.
                PirateCrewAnchor anchor = crew.GetComponent<PirateCrewAnchor>();
                if (anchor != null && anchor.IsActivelyBoarded)
                {
                    continue;
                }

                AtlasPirateShipsPlugin.DestroyNetworkObject(crew.gameObject);
            }
            // The ship itself is destroyed after its crew. Any crew skipped above stay behind.
            AtlasPirateShipsPlugin.DestroyNetworkObject(gameObject);
        }

        /// <summary>
        /// Rebuilds _boardingPlayers from living players whose ship, as reported by
        /// PirateReflection, is this pirate ship. The list is cleared first, so a missing ship or
        /// player list leaves it empty.
        /// </summary>
        private void RefreshBoardingPlayers(List<Player> players)
        {
            _boardingPlayers.Clear();
            if (_ship == null || players == null)
            {
                return;
            }

            foreach (Player player in players)
            {
                if (player == null || player.IsDead())
                {
                    continue;
                }

                Ship playerShip = PirateReflection.GetPlayerShip(player);
                if (playerShip == null || playerShip != _ship)
                {
                    continue;
                }

                _boardingPlayers.Add(player);
            }
        }

        /// <summary>
        /// Returns the living entry in _hostileBoarders closest to position, comparing squared
        /// distances, or null if there is none. The result depends on how recently
        /// RefreshHostileBoarders ran.
        /// </summary>
        internal Character FindNearestHostileOnDeck(Vector3 position)
        {
            Character nearest = null;
            float nearestDistance = float.MaxValue;
            for (int i = 0; i < _hostileBoarders.Count; i++)
            {
                Character hostile = _hostileBoarders[i];
                if (hostile == null || hostile.IsDead())
                {
                    continue;
                }

                float d = (hostile.transform.position - position).sqrMagnitude;
                if (d < nearestDistance)
                {
                    nearestDistance = d;
                    nearest = hostile;
                }
            }

            return nearest;
        }

        /// <summary>
        /// Rebuilds _hostileBoarders from three sources: living boarding players, active boarders
        /// collected by PirateCrewAnchor, and the persistent ambient list. Ambient entries that
        /// died or left the deck are dropped. New ambient creatures are found only by the physics
        /// scan on its load-scaled 2 s cadence, and earlier finds keep counting between scans.
        /// </summary>
        private void RefreshHostileBoarders()
        {
            _hostileBoarders.Clear();
            for (int i = 0; i < _boardingPlayers.Count; i++)
            {
                Player player = _boardingPlayers[i];
                if (player == null || player.IsDead())
                {
                    continue;
                }

                _hostileBoarders.Add(player);
            }

            PirateCrewAnchor.CollectActiveBoardersOnShip(_ship, _hostileBoarders);

            // Other creatures standing on this ship remain ambient-combat targets.
            for (int i = _ambientHostileBoarders.Count - 1; i >= 0; i--)
            {
                Character hostile = _ambientHostileBoarders[i];
                if (hostile == null || hostile.IsDead())
                {
                    _ambientHostileBoarders.RemoveAt(i);
                    continue;
                }

                Ship standingShip = null;
                // If GetStandingOnShip throws, the creature is treated as standing on no ship and
                // is dropped from the list.
                try { standingShip = hostile.GetStandingOnShip(); } catch { standingShip = null; }
                if (standingShip != _ship)
                {
                    _ambientHostileBoarders.RemoveAt(i);
                    continue;
                }

                if (!_hostileBoarders.Contains(hostile))
                {
                    _hostileBoarders.Add(hostile);
                }
            }

            if (Time.time < _nextAmbientHostileBoarderScan || _ship == null)
            {
                return;
            }

            _nextAmbientHostileBoarderScan = Time.time + GetLoadScaledShipCadence(2f);
            Collider shipRadiusCollider = PirateReflection.GetShipFloatCollider(_ship);
            Vector3 scanCenter = shipRadiusCollider != null ? shipRadiusCollider.bounds.center : _ship.transform.position;
            // The scan radius is the larger horizontal half-extent of the float collider plus 5 m,
            // or 16 m around the ship transform when there is no such collider. For example,
            // extents of x 4 and z 12 give 17 m.
            float scanRadius = shipRadiusCollider != null
                ? Mathf.Max(shipRadiusCollider.bounds.extents.x, shipRadiusCollider.bounds.extents.z) + 5f
                : 16f;
            // The scan covers every layer and includes triggers. The number of hits is capped by
            // the buffer's length.
            int hits = Physics.OverlapSphereNonAlloc(scanCenter, scanRadius, _hostileBoarderScanBuffer, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits; i++)
            {
                Collider hit = _hostileBoarderScanBuffer[i];
                // Each slot is cleared as it is read, so the shared buffer holds no leftover
                // collider references between scans.
                _hostileBoarderScanBuffer[i] = null;
                if (hit == null)
                {
                    continue;
                }

                Character candidate = hit.GetComponentInParent<Character>();
                // Players are skipped because they already come from _boardingPlayers. Pirate crew
                // are never added as ambient boarders, and creatures already in the ambient list
                // are not added again.
                if (candidate == null
                    || candidate.IsDead()
                    || candidate is Player
                    || AtlasPirateShipsPlugin.IsPirateCrew(candidate)
                    || _ambientHostileBoarders.Contains(candidate))
                {
                    continue;
                }

                Ship standingShip = null;
                try { standingShip = candidate.GetStandingOnShip(); } catch { standingShip = null; }
                if (standingShip != _ship)
                {
                    continue;
                }

                _ambientHostileBoarders.Add(candidate);
                if (!_hostileBoarders.Contains(candidate))
                {
                    _hostileBoarders.Add(candidate);
                }
            }
        }

        /// <summary>
        /// Returns the nearest hostile boarder for defender, comparing squared distances and never
        /// choosing the defender itself. Players always count as hostile. Pirate crew count as
        /// hostile unless allied. For anything else, or for allied pirates, PirateReflection
        /// decides whether the two are enemies.
        /// </summary>
        private Character FindClosestHostileBoarder(Character defender)
        {
            if (defender == null || _hostileBoarders.Count == 0)
            {
                return null;
            }

            Character nearest = null;
            float nearestDistance = float.MaxValue;

            for (int i = 0; i < _hostileBoarders.Count; i++)
            {
                Character candidate = _hostileBoarders[i];
                if (candidate == null || candidate == defender || candidate.IsDead())
                {
                    continue;
                }

                bool hostile = candidate is Player;
                if (!hostile && AtlasPirateShipsPlugin.IsPirateCrew(candidate))
                {
                    hostile = !AtlasPirateShipsPlugin.ArePiratesAllied(defender, candidate);
                }
                if (!hostile)
                {
                    hostile = PirateReflection.AreCharactersEnemies(defender, candidate);
                }

                if (!hostile)
                {
                    continue;
                }

                float d = (candidate.transform.position - defender.transform.position).sqrMagnitude;
                if (d < nearestDistance)
                {
                    nearestDistance = d;
                    nearest = candidate;
                }
            }

            return nearest;
        }

        /// <summary>
        /// Chooses each crewman's target by priority. Crew that are dead, not combat ready or
        /// mid-transfer get no target. Next comes a free boarder on this deck, or, for crew aboard
        /// another ship, a boarder there. Then the hunted hull, then the pursued swimmer. Last,
        /// while a combat mode is active, the player target or the nearest living crew of the
        /// pirate target.
        /// </summary>
        private void UpdateCrewTargets()
        {
            // Computed before the lists are refreshed. It allows crew to fire at the pursued
            // target from their own deck only while the ship is in a combat movement mode.
            bool hasInitialRangedAttack = HasCombatTarget() && _movementMode != PirateMovementMode.None && _movementMode != PirateMovementMode.Retreat;
            List<Player> players = Player.GetAllPlayers();
            RefreshBoardingPlayers(players);
            RefreshHostileBoarders();
            StaticTarget hullTarget = GetHuntHullTarget();
            bool huntingSwimmer = IsHuntingSwimmer;
            // The configured ranged attack range is clamped to 6–40 m.
            float rangedRange = Mathf.Clamp(_plugin.PirateRangedAttackRange.Value, 6f, 40f);

            foreach (Character crew in _crew)
            {
                if (crew == null || crew.IsDead())
                {
                    continue;
                }

                if (!AtlasPirateShipsPlugin.IsPirateCrewCombatReady(crew))
                {
                    // A crewman that is not yet combat ready must not acquire a target.
                    PirateReflection.ClearTarget(crew);
                    continue;
                }

                PirateCrewAnchor anchor = crew.GetComponent<PirateCrewAnchor>();
                bool isBoardedTarget = anchor != null && anchor.IsActivelyBoarded;
                if (anchor != null && anchor.IsBoardingTransferInProgress)
                {
                    // Keep the crewman inert while its boarding transfer is in progress.
                    PirateReflection.ClearTarget(crew);
                    continue;
                }
                // Crew already aboard another ship ignore boarders on their own deck and pick
                // targets on the boarded ship instead.
                Character boardTarget = isBoardedTarget ? null : FindClosestHostileBoarder(crew);
                bool targetIsFreeBoarder = boardTarget != null;

                if (boardTarget == null && isBoardedTarget)
                {
                    boardTarget = FindBoarderTargetForBoardedShip(crew, anchor.BoardedTargetShip);
                }

                // For a hull attack, the character target is cleared, ranged range is raised to at
                // least 30 m, combat alert is forced, and the hull is handed to the anchor. Crew
                // without an anchor are alerted but get no hull target.
                if (boardTarget == null && !isBoardedTarget && hullTarget != null)
                {
                    PirateReflection.ClearTarget(crew);
                    PirateReflection.ExtendRangedAttackRange(crew, Mathf.Max(rangedRange, 30f));
                    PirateReflection.ForceCombatAlert(crew);
                    anchor?.SetHullAttackTarget(hullTarget);
                    continue;
                }

                // Clears any earlier hull target, so a crewman switching to a character target no
                // longer shoots the hull.
                anchor?.SetHullAttackTarget(null);

                if (boardTarget == null && !isBoardedTarget && huntingSwimmer)
                {
                    boardTarget = _target;
                }

                if (boardTarget == null && hasInitialRangedAttack && !isBoardedTarget)
                {
                    boardTarget = _target != null && !_target.IsDead()
                        ? _target
                        : _pirateTarget != null
                            ? _pirateTarget.FindNearestLivingCrew(crew.transform.position)
                            : null;
                }

                // Dead targets and allied pirate crew are rejected, which leaves the crewman with
                // no target.
                if (boardTarget == null || boardTarget.IsDead() || (AtlasPirateShipsPlugin.IsPirateCrew(boardTarget) && AtlasPirateShipsPlugin.ArePiratesAllied(crew, boardTarget)))
                {
                    PirateReflection.ClearTarget(crew);
                    continue;
                }

                PirateReflection.SetTarget(crew, boardTarget);
                float activeRangedRange = Mathf.Clamp(_plugin.PirateRangedAttackRange.Value, 6f, 40f);
                // Hulls of rank 4 or above shoot from their own deck at no less than 30 m. Deck
                // fights keep the configured range.
                if (PirateDefinitions.GetHullRank(_hullPrefabName) >= 4 && !targetIsFreeBoarder && !isBoardedTarget)
                {
                    activeRangedRange = Mathf.Max(activeRangedRange, 30f);
                }

                PirateReflection.ExtendRangedAttackRange(crew, activeRangedRange);
                if (targetIsFreeBoarder || isBoardedTarget)
                {
                    // Crew fighting on a deck use melee once in close contact.
                    PirateReflection.PreferMeleeWhenClose(crew, boardTarget, 5.5f);
                }
                else
                {
                    // Ship-to-ship shooters stay on ranged attacks until within 4.5 m, while deck
                    // fighters switch to melee at 5.5 m.
                    PirateReflection.PreferRangedUntilClose(crew, boardTarget, 4.5f);
                }
            }
        }

        /// <summary>
        /// Sets _parallelSide to +1 when this hull center lies to the right of the target's flat
        /// heading and -1 when it lies to the left. After the first choice, the side flips only
        /// when the offset is more than 3 m across: a dot of -2 keeps +1, while -4 flips to -1.
        /// Nothing is set when the target's heading is nearly vertical.
        /// </summary>
        private void SelectClosestParallelSide(Ship targetShip)
        {
            if (targetShip == null)
            {
                return;
            }

            Vector3 flatForward = new Vector3(targetShip.transform.forward.x, 0f, targetShip.transform.forward.z);
            if (flatForward.sqrMagnitude < 0.01f)
            {
                return;
            }
            flatForward.Normalize();

            Vector3 targetRight = Vector3.Cross(Vector3.up, flatForward).normalized;
            Vector3 toSelf = GetSelfHullCenterWorld() - GetTargetHullCenterWorld(targetShip);
            toSelf.y = 0f;

            // Keep the chosen side sticky and only flip after a clear crossing to the other side.
            float sideDot = Vector3.Dot(toSelf, targetRight);
            if (!_parallelSideInitialized || Mathf.Abs(sideDot) > 3f)
            {
                _parallelSide = sideDot >= 0f ? 1f : -1f;
            }

            _parallelSideInitialized = true;
            _nextParallelSideCheck = Time.time + 0.8f;
        }

        /// <summary>
        /// The local hull center is computed once and reused. The world point is recomputed on each
        /// call so that it follows the ship. With no ship, the transform position is returned.
        /// </summary>
        private Vector3 GetSelfHullCenterWorld()
        {
            if (!_selfHullCenterCached)
            {
                _selfHullCenterLocal = CalculateShipHullCenterLocal(_ship);
                _selfHullCenterCached = true;
            }

            return _ship == null ? transform.position : _ship.transform.TransformPoint(_selfHullCenterLocal);
        }

        /// <summary>
        /// The target's local hull center is recomputed only when the target ship changes. A null
        /// target gives the world origin.
        /// </summary>
        private Vector3 GetTargetHullCenterWorld(Ship targetShip)
        {
            if (targetShip == null)
            {
                return Vector3.zero;
            }

            if (_parallelCenterTargetShip != targetShip)
            {
                _parallelCenterTargetShip = targetShip;
                _parallelTargetHullCenterLocal = CalculateShipHullCenterLocal(targetShip);
            }

            return targetShip.transform.TransformPoint(_parallelTargetHullCenterLocal);
        }

        /// <summary>
        /// With an enabled, non-trigger float collider, the bow is the collider's closest point to
        /// a spot 100 m ahead of its center, set at center height. Otherwise it is the hull center
        /// plus a rank-based offset: 2.5 m for rank 1, 4 m for rank 2, 7 m for rank 3 and 9 m for
        /// rank 4 or above. Ranks below 1 are treated as 1.
        /// </summary>
        private static Vector3 GetShipBowWorld(Ship ship)
        {
            if (ship == null)
            {
                return Vector3.zero;
            }

            Vector3 flatForward = new Vector3(ship.transform.forward.x, 0f, ship.transform.forward.z);
            if (flatForward.sqrMagnitude < 0.01f)
            {
                flatForward = Vector3.forward;
            }
            flatForward.Normalize();

            Collider floatCollider = PirateReflection.GetShipFloatCollider(ship);
            if (floatCollider != null && floatCollider.enabled && !floatCollider.isTrigger)
            {
                Vector3 bowPoint = floatCollider.bounds.center + flatForward * 100f;
                Vector3 closestBowPoint = SafeClosestPoint(floatCollider, bowPoint);
                closestBowPoint.y = floatCollider.bounds.center.y;
                return closestBowPoint;
            }

            Vector3 center = ship.transform.TransformPoint(CalculateShipHullCenterLocal(ship));
            string shipName = Utils.GetPrefabName(ship.gameObject);
            int shipRank = Mathf.Max(1, PirateDefinitions.GetHullRank(shipName));
            float fallbackBowDistance = 2.5f;
            if (shipRank == 2)
            {
                fallbackBowDistance = 4f;
            }
            else if (shipRank == 3)
            {
                fallbackBowDistance = 7f;
            }
            else if (shipRank >= 4)
            {
                fallbackBowDistance = 9f;
            }

            return center + flatForward * fallbackBowDistance;
        }

        /// <summary>
        /// Returns the hull center in ship-local space, with y zeroed so only the horizontal offset
        /// matters. It uses the float collider when that is enabled and not a trigger. Otherwise it
        /// takes the union of all solid, non-degenerate colliders under this ship, inactive ones
        /// included. If there are none, it returns zero.
        /// </summary>
        private static Vector3 CalculateShipHullCenterLocal(Ship ship)
        {
            if (ship == null)
            {
                return Vector3.zero;
            }

            // Prefer the ship's float collider.
            Collider floatCollider = PirateReflection.GetShipFloatCollider(ship);
            if (floatCollider != null && floatCollider.enabled && !floatCollider.isTrigger)
            {
                Vector3 floatCenter = ship.transform.InverseTransformPoint(floatCollider.bounds.center);
                floatCenter.y = 0f;
                return floatCenter;
            }

            Collider[] colliders = ship.GetComponentsInChildren<Collider>(true);
            // A default Bounds would include the origin, so the first real bounds replaces it
            // rather than being encapsulated into it.
            Bounds bounds = new Bounds();
            bool hasBounds = false;
            foreach (Collider collider in colliders)
            {
                if (collider == null || collider.isTrigger)
                {
                    continue;
                }

                // Ignore colliders that belong to nested ships or should not influence the parent.
                if (collider.GetComponentInParent<Ship>() != ship)
                {
                    continue;
                }

                Bounds b = collider.bounds;
                if (b.size.sqrMagnitude <= 0.0001f)
                {
                    continue;
                }

                if (!hasBounds)
                {
                    bounds = b;
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(b);
                }
            }

            if (!hasBounds)
            {
                return Vector3.zero;
            }

            Vector3 localCenter = ship.transform.InverseTransformPoint(bounds.center);
            localCenter.y = 0f;
            return localCenter;
        }

        /// <summary>
        /// Drops contacts that are destroyed, disabled, inactive or older than
        /// ShipContactStaleSeconds, then reports whether any remain. Stale keys are collected first
        /// and removed afterward, because the dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private bool HasShipContact()
        {
            _invalidShipContacts.Clear();
            float oldestContactSeconds = Time.time - ShipContactStaleSeconds;

            foreach (KeyValuePair<Collider, float> pair in _shipContacts)
            {
                Collider otherCollider = pair.Key;
                if (otherCollider == null || !otherCollider.enabled || !otherCollider.gameObject.activeInHierarchy || pair.Value < oldestContactSeconds)
                {
                    _invalidShipContacts.Add(otherCollider);
                }
            }

            foreach (Collider collider in _invalidShipContacts)
            {
                _shipContacts.Remove(collider);
            }

            return _shipContacts.Count > 0;
        }

        /// <summary>
        /// The grace window lets brief separations during a collision still count as contact.
        /// </summary>
        private bool HasShipContactOrReleaseGrace()
        {
            return HasShipContact() || Time.time < _shipContactReleaseGraceUntil;
        }

        /// <summary>
        /// Prunes stale contacts through HasShipContact first, then reports whether any remaining
        /// contact collider belongs to otherShip.
        /// </summary>
        private bool HasShipContactWith(Ship otherShip)
        {
            if (otherShip == null)
            {
                return false;
            }

            HasShipContact();
            foreach (KeyValuePair<Collider, float> pair in _shipContacts)
            {
                Collider otherCollider = pair.Key;
                if (otherCollider == null)
                {
                    continue;
                }

                Ship candidate = otherCollider.GetComponentInParent<Ship>();
                if (candidate == otherShip)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Records the latest contact time for a collider belonging to another ship, found from the
        /// collider or its rigidbody. The grace window is only ever extended here, never shortened.
        /// </summary>
        private void RegisterShipCollision(Collision collision)
        {
            if (collision == null || collision.collider == null)
            {
                return;
            }

            Ship otherShip = collision.collider.GetComponentInParent<Ship>();
            if (otherShip == null && collision.rigidbody != null)
            {
                otherShip = collision.rigidbody.GetComponentInParent<Ship>();
            }

            if (otherShip == null || otherShip == _ship)
            {
                return;
            }

            _shipContacts[collision.collider] = Time.time;
            _shipContactReleaseGraceUntil = Mathf.Max(_shipContactReleaseGraceUntil, Time.time + ShipContactReleaseGraceSeconds);

            // Only the authoritative, non-retreating ship marks ships as attacked, and only during
            // a ram or boarding approach.
            if (!_authority || _retreating)
            {
                return;
            }

            // During a ram or boarding approach, contact with a non-pirate ship marks it as attacked.
            if (_movementMode == PirateMovementMode.Ram || _movementMode == PirateMovementMode.Boarding)
            {
                if (!AtlasPirateShipsPlugin.IsPirateShip(otherShip))
                {
                    MarkAttackingShip(otherShip);
                }
            }
        }
    }
}
