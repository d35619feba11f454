/*
 * Runs the boarding phase of a pirate ship. Each update checks in turn that the boarding target is
 * still valid, that the boarding caps are not reached, that the ships are close and moving
 * together, and that this has held for a stable interval. It then picks a crew member, finds a
 * landing spot on the target deck and a launch spot on this ship, and starts the transfer through
 * that member's crew anchor. Landing spots come from fixed per-rank candidates probed with
 * downward raycasts, then from a fallback grid searched a slice at a time through a cursor kept
 * between attempts. Timers such as the ready time, retry time and last-transfer time carry state
 * between updates. Static buffers and a collider cache are reused by every call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AtlasPirateShips
{
    internal sealed partial class PirateShipController : MonoBehaviour
    {
        /// <summary>
        /// Leaves boarding for Ram or Parallel movement. With no plugin, ram is false, so the ship
        /// always falls back to Parallel. With a chance of 0.3, a Random.value below 0.3 (about 30%
        /// of rolls) picks Ram.
        /// </summary>
        private void ExitBoardingToNormalCombat()
        {
            // Roll the ram chance again to pick the combat style that follows boarding.
            var ram = _plugin != null && UnityEngine.Random.value < Mathf.Clamp01(_plugin.RamBehaviorChance.Value);
            _plugin?.LogVerbose("Boarding ship has no more boarders to send; switching to " + (ram ? "Ram" : "Parallel") + " combat.");
            SetMovementMode(ram ? PirateMovementMode.Ram : PirateMovementMode.Parallel, true);
            // Only Parallel combat needs a side, and a side can be chosen only while a target ship
            // is known.
            if (!ram && _targetShip != null)
            {
                SelectClosestParallelSide(_targetShip);
            }
        }

        /// <summary>
        /// Called repeatedly; it keeps timers between calls, so a transfer happens only after
        /// several calls in a row find the same conditions true. At most one boarder is launched
        /// per call.
        /// </summary>
        private void UpdateBoardingTransfer()
        {
            // Every guard failure sets the ready time back to -1, so the stability delay starts
            // over once conditions return.
            if (!_authority || _movementMode != PirateMovementMode.Boarding || _targetShip == null ||
                _reservedBoardingTargetShip != _targetShip || _hullDefeated || _sinking || _pilotLost)
            {
                _boardingReadySince = -1f;
                return;
            }

            // The target must still be a pirate ship or a player ship eligible for the encounter.
            bool boardingObjectiveStillValid = AtlasPirateShipsPlugin.IsPirateShip(_targetShip) ||
                IsPlayerShipEligibleForActiveEncounter(_targetShip);
            // The reservation is released, but the movement mode is left unchanged here.
            if (!boardingObjectiveStillValid)
            {
                ReleaseBoardingTargetReservation();
                return;
            }

            // Three separate counts feed the caps below: boarders from this source now active on
            // the target, the target's own capacity, and transfers already recorded for this
            // target.
            int activeBoarders = PirateCrewAnchor.CountActiveBoardersForSource(this, _targetShip);
            int capacity = GetBoardingTargetCapacity(_targetShip);
            int transfersSent = GetBoardingTransfersSentToTarget(_targetShip);

            // A ship sends at most three boarders, and never more than the target can take.
            bool boardingMissionComplete = capacity <= 0 || _boardingTransfersSent >= BoardingSourceMaxTransfers || transfersSent >= capacity || activeBoarders >= capacity ||
                GetAvailableBoardingPartySize(_targetShip) <= 0;
            // With capacity 2 and two transfers already sent, the mission is complete even if one
            // boarder has since died, because transfersSent is checked as well as activeBoarders.
            if (boardingMissionComplete)
            {
                _boardingReadySince = -1f;
                // Give the last boarder a moment to land before returning to normal combat.
                if (Time.time >= _lastBoardingTransferAt + BoardingExitAfterLastTransferSeconds)
                {
                    // _lastBoardingTransferAt is set only on a successful launch, so this delay
                    // counts from the most recent boarder sent.
                    ExitBoardingToNormalCombat();
                }
                return;
            }

            // The window check covers hull distance and relative speed. Failing it restarts the
            // stability delay.
            if (!IsBoardingTransferWindowReady(_targetShip))
            {
                _boardingReadySince = -1f;
                return;
            }

            // The first ready update only stamps the time. Since any failure resets this stamp,
            // readiness must hold without a break for BoardingStableSeconds.
            if (_boardingReadySince < 0f)
            {
                _boardingReadySince = Time.time;
                return;
            }

            // The retry timer also rate-limits attempts that have already passed the stability
            // delay.
            if (Time.time - _boardingReadySince < BoardingStableSeconds || Time.time < _nextBoardingTransferAttempt)
            {
                return;
            }
            // The next attempt time is set before the checks below, so yielding, finding no
            // boarder or finding no landing spot all wait out the retry interval.
            _nextBoardingTransferAttempt = Time.time + BoardingTransferRetrySeconds;
            if (PirateCrewAnchor.HasBoardingPartyFromOtherSource(_targetShip, this) ||
                IsBoardingTargetReservedByAnotherSource(_targetShip, true))
            {
                _plugin?.LogVerbose("Boarding reservation yielded to another pirate boarding party.");
                // Leaving Boarding mode makes the guard at the top reject later updates until
                // Boarding mode is entered again.
                SetMovementMode(PirateMovementMode.Parallel, false);
                return;
            }

            Character boarder = null;
            PirateCrewAnchor boarderAnchor = null;
            // The break below only leaves the foreach. The outer loop stops because its condition
            // sees a boarder was found, so the second pass runs only when the first found no melee
            // boarder.
            for (int pass = 0; pass < 2 && boarder == null; pass++)
            {
                foreach (Character candidate in _crew)
                {
                    // The captain is never sent across; the launch log states the captain stays
                    // aboard.
                    if (candidate == null || candidate.IsDead() || candidate == _captain)
                    {
                        continue;
                    }
                    PirateCrewAnchor anchor = candidate.GetComponent<PirateCrewAnchor>();
                    if (anchor == null || anchor.IsCaptain || anchor.IsActivelyBoarded)
                    {
                        continue;
                    }

                    // The first pass only picks melee boarders; the second accepts anyone.
                    if (pass == 0 && !anchor.IsMeleeBoarder)
                    {
                        continue;
                    }

                    // Only crew still defending their own ship can be sent across.
                    if (!anchor.IsDefendingHomeShip(this))
                    {
                        continue;
                    }
                    // Only the peer that owns the candidate's network view may start its boarding.
                    if (!PirateOwnership.IsOwner(candidate.GetComponent<ZNetView>()))
                    {
                        continue;
                    }
                    boarder = candidate;
                    boarderAnchor = anchor;
                    break;
                }
            }
            // With no eligible crew, the ready timer resets and the selection waits for readiness
            // to build up again.
            if (boarder == null || boarderAnchor == null)
            {
                _boardingReadySince = -1f;
                return;
            }

            // The count of active boarders serves as the boarder index, which rotates the order of
            // landing candidates so consecutive boarders spread over the deck.
            if (!TryBuildBoardingStation(_targetShip, activeBoarders, boarder, out Vector3 targetLocal))
            {
                _boardingReadySince = -1f;
                _boardingStationFailures++;
                // Only the first failure in a run is logged, so repeated searching does not flood
                // the log.
                if (_boardingStationFailures == 1)
                {
                    _plugin?.LogVerbose("Boarding transfer postponed: no safe spot on the target deck yet; still searching.");
                }
                // After repeated failures, fight normally for a while before trying to board again.
                if (_boardingStationFailures >= BoardingStationMaxFailures)
                {
                    _plugin?.LogVerbose("Boarding ship found no landing spot after " + _boardingStationFailures + " tries; fighting normally for " + BoardingGiveUpSeconds.ToString("0") + " s before boarding again.");
                    // Only failures in a row count, because a success at the next step resets the
                    // counter. _boardingGiveUpUntil is set here but not read in this method.
                    _boardingStationFailures = 0;
                    _boardingGiveUpUntil = Time.time + BoardingGiveUpSeconds;
                    ReleaseBoardingTargetReservation();
                    ExitBoardingToNormalCombat();
                }
                return;
            }
            _boardingStationFailures = 0;

            // The launch point lies in this ship's local space. The landing point lies in the
            // target's local space.
            Vector3 launchLocal = BuildBoardingLaunchStation(_targetShip, boarder);
            boarderAnchor.BeginBoarding(_targetShip, targetLocal, launchLocal);
            // Only non-pirate targets are marked as attacked; pirate-on-pirate boarding skips
            // this.
            if (!AtlasPirateShipsPlugin.IsPirateShip(_targetShip))
            {
                MarkAttackingShip(_targetShip);
            }
            RecordBoardingTransfer(_targetShip);
            // The count is read back after recording, so the log shows the party size including
            // this boarder.
            int transferred = GetBoardingTransfersSentToTarget(_targetShip);
            // Resetting the ready time means each further boarder needs a fresh stable window.
            // _lastBoardingTransferAt drives the exit delay in the completion check.
            _boardingReadySince = -1f;
            _nextBoardingTransferAttempt = Time.time + BoardingTransferRetrySeconds;
            _lastBoardingTransferAt = Time.time;
            NotifyAttackStarted();
            _plugin?.LogVerbose("Pirate boarding transfer: " + Utils.GetPrefabName(boarder.gameObject) +
                " launched toward " + Utils.GetPrefabName(_targetShip.gameObject) +
                " (target party " + transferred + "/" + capacity +
                ", source total " + _boardingTransfersSent + "/" + BoardingSourceMaxTransfers + "); captain remains aboard the pirate ship.");
        }

        /// <summary>
        /// Returns a point in this ship's local space at the deck edge facing the target. Along the
        /// length, it is kept near where the boarder stands. Without a usable float collider, a
        /// default half beam of 1 and half length of 2 are used.
        /// </summary>
        private Vector3 BuildBoardingLaunchStation(Ship targetShip, Character boarder)
        {
            Vector3 boarderLocal = boarder == null ? Vector3.zero : transform.InverseTransformPoint(boarder.transform.position);
            // The side sign is +1 when the target's hull center lies on this ship's local +x side
            // or exactly on the centerline, otherwise -1. With no target it defaults to +1.
            float targetSideSign = targetShip == null ? 1f : transform.InverseTransformPoint(GetTargetHullCenterWorld(targetShip)).x >= 0f ? 1f : -1f;
            // Launch from this ship's beam on the side facing the target, sized from the float collider.
            float halfBeam = 1.0f;
            float halfLength = 2.0f;
            Vector3 clearCenter = CalculateShipHullCenterLocal(_ship);
            Collider launchReference = PirateReflection.GetShipFloatCollider(_ship);
            // World bounds are axis-aligned, so on a turned ship they enclose more than the hull.
            // Moving all eight corners into local space gives a local box that encloses them.
            if (launchReference != null && launchReference.enabled && !launchReference.isTrigger)
            {
                Bounds hullBounds = launchReference.bounds;
                Vector3 hullMin = hullBounds.min;
                Vector3 hullMax = hullBounds.max;
                float hullMinZ = float.MaxValue;
                float hullMaxZ = float.MinValue;
                float hullMinX = float.MaxValue;
                float hullMaxX = float.MinValue;
                for (int xi = 0; xi < 2; xi++)
                {
                    for (int yi = 0; yi < 2; yi++)
                    {
                        for (int zi = 0; zi < 2; zi++)
                        {
                            Vector3 worldPoint = new Vector3(xi == 0 ? hullMin.x : hullMax.x, yi == 0 ? hullMin.y : hullMax.y, zi == 0 ? hullMin.z : hullMax.z);
                            Vector3 local = transform.InverseTransformPoint(worldPoint);
                            hullMinX = Mathf.Min(hullMinX, local.x);
                            hullMaxX = Mathf.Max(hullMaxX, local.x);
                            hullMinZ = Mathf.Min(hullMinZ, local.z);
                            hullMaxZ = Mathf.Max(hullMaxZ, local.z);
                        }
                    }
                }
                // Half sizes have floors of 0.45 across and 0.8 along, so a degenerate box cannot
                // place the launch point at the center.
                if (hullMaxX > hullMinX)
                {
                    halfBeam = Mathf.Max(0.45f, (hullMaxX - hullMinX) * 0.5f);
                }
                if (hullMaxZ > hullMinZ)
                {
                    halfLength = Mathf.Max(0.8f, (hullMaxZ - hullMinZ) * 0.5f);
                }
            }
            // Keep a small, rank-dependent gap inside the hull edge.
            int boarderHullRank = Mathf.Max(1, PirateDefinitions.GetHullRank(_hullPrefabName));
            // The gap inside the hull edge is BoardingApproachCollisionGap for rank 1, 0.20 for
            // rank 2 and 0.28 for rank 3 and above.
            float intentionalContactGap = boarderHullRank <= 1 ? BoardingApproachCollisionGap :
                boarderHullRank == 2 ? 0.20f : 0.28f;
            float surfaceClamp = halfBeam - intentionalContactGap;
            // For example, half beam 1.5 on a rank 2 hull with the target on +x gives 1.5 - 0.20 =
            // 1.3, so x is center + 1.3. A half beam of 0.45 on rank 3 gives 0.17, which is raised
            // to the 0.3 minimum.
            float targetClear = clearCenter.x + targetSideSign * Mathf.Max(0.3f, surfaceClamp);
            float targetHullClear = Mathf.Max(0.55f, halfLength * 0.68f);
            // z is clamped around the hull center to 68% of the half length, with at least 0.55. A
            // half length of 4 allows ±2.72, so a boarder standing 5 ahead of center launches from
            // 2.72.
            float targetLocalZ = Mathf.Clamp(boarderLocal.z - clearCenter.z, -targetHullClear, targetHullClear) + clearCenter.z;
            Vector3 probe = new Vector3(targetClear, boarderLocal.y, targetLocalZ);
            probe = ResolveDeckHeight(probe);

            // Never launch from much lower than the boarder currently stands.
            float launchReferenceY = boarderLocal.y;
            // A lower probe is lifted only when it is more than 0.3 below the boarder. A boarder
            // at y 1.5 moves a probe at 1.0 up to 1.5 but keeps one at 1.3.
            if (probe.y < launchReferenceY - 0.3f)
            {
                probe.y = launchReferenceY;
            }
            return probe;
        }

        /// <summary>
        /// Returns true when the hulls are close enough and the horizontal relative speed is low
        /// enough. A measured hull gap is preferred; the distance between centers is used only when
        /// no gap can be measured.
        /// </summary>
        private bool IsBoardingTransferWindowReady(Ship targetShip)
        {
            if (targetShip == null || _ship == null)
            {
                return false;
            }

            // Ranks are floored at 1, so unknown prefabs count as the smallest hull. The preferred
            // distance is used only by the center-distance branch.
            int pirateRank = Mathf.Max(1, PirateDefinitions.GetHullRank(_hullPrefabName));
            int targetRank = Mathf.Max(1, PirateDefinitions.GetHullRank(Utils.GetPrefabName(targetShip.gameObject)));
            float desiredDistance = GetBoardingPreferredDistance(pirateRank, targetRank);
            float hullSurfaceGap = GetShipHullSurfaceGap(_ship, targetShip);
            // A negative gap is the marker for "not measurable" from GetShipHullSurfaceGap, not an
            // overlap.
            if (hullSurfaceGap >= 0f)
            {
                // Measure the hull-to-hull gap directly; center distance includes both hull radii.
                if (hullSurfaceGap > BoardingTransferMaxHullGap)
                {
                    return false;
                }
            }
            else
            {
                Vector3 delta = GetSelfHullCenterWorld() - GetTargetHullCenterWorld(targetShip);
                // Height is zeroed so a deck at a different height does not add to the distance.
                delta.y = 0f;
                if (delta.magnitude > desiredDistance + BoardingTransferExtraDistance)
                {
                    return false;
                }
            }

            // Reject transfers while the ships close or separate faster than 4 m/s.
            Vector3 ownVelocity = _body == null ? Vector3.zero : _body.linearVelocity;
            // A missing rigidbody on either ship counts as zero velocity, so the speed check then
            // depends on the other ship alone.
            Rigidbody targetBody = PirateReflection.GetShipBody(targetShip);
            Vector3 targetVelocity = targetBody == null ? Vector3.zero : targetBody.linearVelocity;
            Vector3 relativeVelocity = ownVelocity - targetVelocity;
            relativeVelocity.y = 0f;
            if (relativeVelocity.magnitude > BoardingTransferMaxRelativeSpeed)
            {
                return false;
            }
            return true;
        }

        // Nearest horizontal gap between the two hulls. The float colliders are used when both
        // ships have one; otherwise the hull-sized colliders of each ship are compared pairwise.
        private static float GetShipHullSurfaceGap(Ship first, Ship second)
        {
            // -1 is the "not measurable" result that IsBoardingTransferWindowReady checks for.
            if (first == null || second == null)
            {
                return -1f;
            }

            Collider firstFloat = PirateReflection.GetShipFloatCollider(first);
            Collider secondFloat = PirateReflection.GetShipFloatCollider(second);
            if (IsHullProximityCollider(firstFloat, first) && IsHullProximityCollider(secondFloat, second))
            {
                // The gap search starts from the second float collider's bounds center.
                return GetColliderSurfaceGap(firstFloat, secondFloat, secondFloat.bounds.center);
            }

            Collider[] firstColliders = GetCachedShipColliders(first);
            Collider[] secondColliders = GetCachedShipColliders(second);
            if (firstColliders == null || firstColliders.Length == 0 || secondColliders == null || secondColliders.Length == 0)
            {
                return -1f;
            }
            // The largest spans set the size filter that drops small fittings from the pairwise
            // comparison.
            float firstLargestHorizontalSpan = GetLargestFallbackHullHorizontalSpan(firstColliders, first);
            float secondLargestHorizontalSpan = GetLargestFallbackHullHorizontalSpan(secondColliders, second);
            // The fallback search starts from the second ship's transform position rather than a
            // bounds center.
            Vector3 secondCenter = second.transform.position;
            float best = float.MaxValue;
            bool found = false;

            // These are static buffers shared across calls, so they are cleared before refilling.
            HullGapFirstBuffer.Clear();
            HullGapSecondBuffer.Clear();
            for (int i = 0; i < firstColliders.Length; i++)
            {
                if (IsHullProximityCollider(firstColliders[i], first, firstLargestHorizontalSpan))
                {
                    HullGapFirstBuffer.Add(firstColliders[i]);
                }
            }
            for (int i = 0; i < secondColliders.Length; i++)
            {
                if (IsHullProximityCollider(secondColliders[i], second, secondLargestHorizontalSpan))
                {
                    HullGapSecondBuffer.Add(secondColliders[i]);
                }
            }

            // Every first-ship hull collider is compared with every second-ship one. A gap of 0.05
            // or less is taken as contact and returned as 0 at once.
            for (int i = 0; i < HullGapFirstBuffer.Count; i++)
            {
                Collider firstCollider = HullGapFirstBuffer[i];
                for (int j = 0; j < HullGapSecondBuffer.Count; j++)
                {
                    Collider secondCollider = HullGapSecondBuffer[j];
                    float candidate = GetColliderSurfaceGap(firstCollider, secondCollider, secondCenter);
                    if (candidate < best)
                    {
                        best = candidate;
                        found = true;
                        if (best <= 0.05f)
                        {
                            return 0f;
                        }
                    }
                }
            }
            // If no pair was compared, which happens when a filter rejected every collider, the
            // result is -1 rather than float.MaxValue.
            return found ? best : -1f;
        }

        // Nearest point on a collider's surface. Collider.ClosestPoint is only used for primitive and
        // convex mesh colliders; a non-convex mesh uses the closest point on its mesh bounds.
        internal static Vector3 SafeClosestPoint(Collider collider, Vector3 point)
        {
            switch (collider)
            {
                case BoxCollider _:
                case SphereCollider _:
                case CapsuleCollider _:
                    return collider.ClosestPoint(point);
            }
            if (collider is MeshCollider meshCollider)
            {
                if (meshCollider.convex)
                {
                    return collider.ClosestPoint(point);
                }
                // For a non-convex mesh, the point is moved into mesh space, clamped to the mesh's
                // local bounds and moved back. This follows the collider's rotation and scale
                // better than world bounds do.
                Mesh mesh = meshCollider.sharedMesh;
                if (mesh != null)
                {
                    Transform meshTransform = meshCollider.transform;
                    Vector3 localPoint = meshTransform.InverseTransformPoint(point);
                    return meshTransform.TransformPoint(mesh.bounds.ClosestPoint(localPoint));
                }
            }
            // Any other collider type, or a mesh collider without a mesh, falls back to the world
            // axis-aligned bounds.
            return collider.ClosestPointOnBounds(point);
        }

        // Per-ship collider list, refreshed every 5 s; stale and destroyed ships are pruned every 30 s.
        private static Collider[] GetCachedShipColliders(Ship ship)
        {
            float now = Time.time;
            // Pruning runs at most once per 30 s. It drops destroyed ships, which compare equal to
            // null, and entries not refreshed for 30 s past their refresh time.
            if (now >= s_nextShipColliderCachePrune)
            {
                s_nextShipColliderCachePrune = now + 30f;
                // Keys are collected first and removed afterward, because removing from a
                // dictionary while enumerating it throws.
                ShipColliderCachePruneBuffer.Clear();
                foreach (KeyValuePair<Ship, ShipColliderCacheEntry> entry in ShipColliderCache)
                {
                    if (entry.Key == null || now >= entry.Value.RefreshAt + 30f)
                    {
                        ShipColliderCachePruneBuffer.Add(entry.Key);
                    }
                }
                for (int i = 0; i < ShipColliderCachePruneBuffer.Count; i++)
                {
                    ShipColliderCache.Remove(ShipColliderCachePruneBuffer[i]);
                }
            }
            if (!ShipColliderCache.TryGetValue(ship, out ShipColliderCacheEntry entryValue) || entryValue == null)
            {
                entryValue = new ShipColliderCacheEntry();
                ShipColliderCache[ship] = entryValue;
            }
            if (entryValue.Colliders == null || now >= entryValue.RefreshAt)
            {
                // Inactive children are excluded. A first call at time 10 caches the list until
                // time 15.
                entryValue.Colliders = ship.GetComponentsInChildren<Collider>(false);
                entryValue.RefreshAt = now + 5f;
            }
            return entryValue.Colliders;
        }

        /// <summary>
        /// Returns the horizontal distance between approximate nearest points on two colliders. A
        /// null collider returns float.MaxValue so it never wins a minimum.
        /// </summary>
        private static float GetColliderSurfaceGap(Collider firstCollider, Collider secondCollider, Vector3 secondCenter)
        {
            if (firstCollider == null || secondCollider == null)
            {
                return float.MaxValue;
            }
            // Closest points are bounced between the two colliders, starting from the second
            // center, to move toward the nearest pair. This is an approximation, not an exact
            // distance.
            Vector3 firstPoint = SafeClosestPoint(firstCollider, secondCenter);
            Vector3 secondPoint = SafeClosestPoint(secondCollider, firstPoint);
            firstPoint = SafeClosestPoint(firstCollider, secondPoint);
            // Height is dropped so only horizontal separation counts.
            firstPoint.y = 0f;
            secondPoint.y = 0f;
            return Vector3.Distance(firstPoint, secondPoint);
        }

        /// <summary>
        /// Returns the largest horizontal extent (the bigger of the x and z bounds sizes) among
        /// hull-like colliders, or 0 when there are none.
        /// </summary>
        private static float GetLargestFallbackHullHorizontalSpan(Collider[] colliders, Ship owner)
        {
            float largest = 0f;
            if (colliders == null || owner == null)
            {
                return largest;
            }
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (!IsBasicHullProximityCollider(collider, owner))
                {
                    continue;
                }
                Bounds bounds = collider.bounds;
                float horizontalSpan = Mathf.Max(bounds.size.x, bounds.size.z);
                if (horizontalSpan > largest)
                {
                    largest = horizontalSpan;
                }
            }
            return largest;
        }

        /// <summary>
        /// The default span of 0 skips the size filter. The float-collider check in
        /// GetShipHullSurfaceGap relies on that.
        /// </summary>
        private static bool IsHullProximityCollider(Collider collider, Ship owner, float largestHorizontalSpan = 0f)
        {
            if (!IsBasicHullProximityCollider(collider, owner))
            {
                return false;
            }
            Collider floatCollider = PirateReflection.GetShipFloatCollider(owner);
            if (floatCollider != null && floatCollider.enabled && !floatCollider.isTrigger)
            {
                // When the ship has a usable float collider, only that collider counts as the hull.
                return collider == floatCollider;
            }
            if (largestHorizontalSpan > 0.01f)
            {
                Bounds bounds = collider.bounds;
                float horizontalSpan = Mathf.Max(bounds.size.x, bounds.size.z);
                // The minimum is 25% of the largest span, capped at 1.5. A largest span of 8
                // requires 1.5, and one of 4 requires 1.0.
                float minimumProximitySpan = Mathf.Min(1.5f, largestHorizontalSpan * 0.25f);
                if (horizontalSpan < minimumProximitySpan)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Shared base test for both hull filters and for the span measurement.
        /// </summary>
        private static bool IsBasicHullProximityCollider(Collider collider, Ship owner)
        {
            // Only solid colliders belonging to this ship and its own rigidbody count as hull.
            if (collider == null || owner == null || !collider.enabled || collider.isTrigger ||
                collider.GetComponentInParent<Ship>() != owner)
            {
                return false;
            }
            Rigidbody ownerBody = PirateReflection.GetShipBody(owner);
            Rigidbody colliderBody = collider.attachedRigidbody;
            // Colliders on a different rigidbody are rejected. If either body is missing, the
            // collider passes.
            if (colliderBody != null && ownerBody != null && colliderBody != ownerBody)
            {
                return false;
            }
            // Near-empty bounds are rejected; the size must be longer than 0.01.
            Bounds bounds = collider.bounds;
            return bounds.size.sqrMagnitude > 0.0001f;
        }

        /// <summary>
        /// Tries each per-rank candidate in the target's local space at several widths, taking the
        /// nearest acceptable deck hit from a downward ray. If all fail, it falls back to the grid
        /// search. The station returned is in the target's local space.
        /// </summary>
        private bool TryBuildBoardingStation(Ship targetShip, int boarderIndex, Character transferringBoarder, out Vector3 localStation)
        {
            localStation = Vector3.zero;
            if (targetShip == null)
            {
                return false;
            }
            int hullRank = PirateDefinitions.GetHullRank(Utils.GetPrefabName(targetShip.gameObject));
            if (hullRank <= 0)
            {
                hullRank = 1;
            }
            // _parallelSide picks which side of the target counts as the near side. Zero counts as
            // positive.
            float sideSign = _parallelSide >= 0f ? 1f : -1f;
            Vector3[] candidates = BuildBoardingLandingCandidates(hullRank, sideSign, boarderIndex);
            Rigidbody knownTargetBody = PirateReflection.GetShipBody(targetShip);
            for (int i = 0; i < candidates.Length; i++)
            {
                Vector3 baseProbe = candidates[i];
                // The scales pull the probe toward the centerline. A rank 2 x of 0.88 at scale
                // 0.76 becomes about 0.67.
                float[] lateralScales = hullRank <= 1
                    ? new[] { 1f, 0.82f, 0.66f }
                    : new[] { 1f, 0.88f, 0.76f, 0.64f };
                for (int scaleIndex = 0; scaleIndex < lateralScales.Length; scaleIndex++)
                {
                    Vector3 probe = baseProbe;
                    probe.x *= lateralScales[scaleIndex];
                    Vector3 worldOrigin = targetShip.transform.TransformPoint(probe) + targetShip.transform.up * 3.5f;
                    Vector3 worldDirection = -targetShip.transform.up;
                    // The ray starts 3.5 above the probe and reaches 5.5 below it. The non-alloc
                    // results are unordered, so the loop keeps the hit with the smallest distance
                    // itself.
                    int centerHitCount = Physics.RaycastNonAlloc(worldOrigin, worldDirection, DeckProbeHits, 9f, ~0, QueryTriggerInteraction.Ignore);
                    bool found = false;
                    float bestDistance = float.MaxValue;
                    Vector3 bestLocal = Vector3.zero;
                    Collider bestCollider = null;

                    for (int hitIndex = 0; hitIndex < centerHitCount; hitIndex++)
                    {
                        RaycastHit hit = DeckProbeHits[hitIndex];
                        Collider collider = hit.collider;
                        if (collider == null || !collider.enabled || collider.isTrigger)
                        {
                            continue;
                        }
                        if (collider.GetComponentInParent<Ship>() != targetShip)
                        {
                            continue;
                        }
                        Rigidbody colliderBody = collider.attachedRigidbody;
                        if (colliderBody != null && knownTargetBody != null && colliderBody != knownTargetBody)
                        {
                            continue;
                        }
                        Bounds colliderBounds = collider.bounds;
                        float colliderSpan = Mathf.Max(colliderBounds.size.x, colliderBounds.size.z);
                        // Surfaces narrower than 0.75 in both horizontal directions are skipped as
                        // too small to stand on.
                        if (colliderSpan < 0.75f)
                        {
                            continue;
                        }
                        if (IsPoleLikeCollider(collider))
                        {
                            continue;
                        }
                        Vector3 hitNormal = hit.normal;
                        if (hitNormal.sqrMagnitude < 0.0001f)
                        {
                            continue;
                        }
                        // A dot product below 0.35 means the surface is tilted more than about 70°
                        // from the ship's up, such as a wall or hull side.
                        if (Vector3.Dot(hitNormal.normalized, targetShip.transform.up) < 0.35f)
                        {
                            continue;
                        }
                        if (hit.distance >= bestDistance)
                        {
                            continue;
                        }

                        Vector3 localPoint = targetShip.transform.InverseTransformPoint(hit.point);
                        // Only hits from 2.25 below to 1 above the probe height count, so the mast
                        // top or keel is not chosen.
                        if (localPoint.y < probe.y - 2.25f || localPoint.y > probe.y + 1f)
                        {
                            continue;
                        }
                        bestDistance = hit.distance;
                        bestLocal = localPoint;
                        bestCollider = collider;
                        found = true;
                    }

                    if (found)
                    {
                        Vector3 candidate = bestLocal;
                        // The landing point is lifted slightly above the surface.
                        candidate.y += 0.04f;
                        // Fittings are not ignored here. The point must also not be reserved by
                        // another boarder.
                        if (IsBoardingLandingSpaceClear(targetShip, candidate, bestCollider, transferringBoarder, false, 1.2f) && !PirateCrewAnchor.IsDeckPointReservedByOtherBoarder(targetShip, candidate, transferringBoarder))
                        {
                            localStation = candidate;
                            return true;
                        }
                    }
                }
            }

            return TryFindFallbackBoardingStation(targetShip, hullRank, sideSign, transferringBoarder, out localStation);
        }

        private bool TryFindFallbackBoardingStation(Ship targetShip, int hullRank, float sideSign, Character transferringBoarder, out Vector3 localStation)
        {
            localStation = Vector3.zero;
            // Search a grid of deck points across the target's width and along its length,
            // a limited number per attempt, continuing from where the last attempt stopped.
            // The second half of the grid repeats the search while ignoring ship fittings.
            float deckHeight = hullRank <= 1 ? 1.15f : hullRank == 2 ? 1.35f : hullRank == 3 ? 1.7f : 2.0f;
            // Side offset and length span grow with rank. Rank 3 and above share the heights of
            // the candidate spots.
            float sideOffset = hullRank <= 1 ? 0.78f : hullRank == 2 ? 0.9f : hullRank == 3 ? 1.22f : 2.3f;
            float lengthSpan = hullRank <= 1 ? 1.2f : hullRank == 2 ? 2.2f : hullRank == 3 ? 3.4f : 4.8f;
            // Five lateral positions run from the approach side through the centerline to the far
            // side.
            float[] portDistances =
            {
                sideSign * sideOffset,
                sideSign * sideOffset * 0.55f,
                0f,
                -sideSign * sideOffset * 0.55f,
                -sideSign * sideOffset,
            };
            float stepLength = 1.0f;
            // Rank 2 has a span of 2.2, giving floor 2, then 2*2+1 = 5 rows. That makes 25 grid
            // points and 50 candidates with the ignore-fittings half.
            int longitudinalSteps = Mathf.Max(1, Mathf.FloorToInt(lengthSpan / stepLength)) * 2 + 1;
            int lateralCandidateCount = portDistances.Length * longitudinalSteps;
            // The grid is doubled; indices past the first half re-probe the same points with
            // ship fittings ignored.
            int totalStationCandidates = lateralCandidateCount * 2;
            for (int probeIndex = 0; probeIndex < BoardingFallbackProbesPerAttempt && probeIndex < totalStationCandidates; probeIndex++)
            {
                // The cursor lets each attempt continue where the previous one stopped, wrapping
                // around the doubled grid.
                int stationIndex = (_boardingFallbackCursor + probeIndex) % totalStationCandidates;
                bool ignoreFittings = stationIndex >= lateralCandidateCount;
                int lateralIndex = stationIndex % lateralCandidateCount;
                int longitudinalIndex = lateralIndex / portDistances.Length;
                float port = portDistances[lateralIndex % portDistances.Length];
                // Rows go 0, +1, -1, +2, -2 steps from the middle, using integer division on
                // (index + 1) / 2.
                float longitudinalStep = longitudinalIndex == 0 ? 0f : (longitudinalIndex + 1) / 2 * ((longitudinalIndex & 1) == 1 ? 1f : -1f);
                float longitudinal = longitudinalStep * stepLength;
                if (Mathf.Abs(longitudinal) > lengthSpan)
                {
                    continue;
                }
                Vector3 probe = new Vector3(port, deckHeight, longitudinal);
                // With fittings ignored, the minimum surface span drops from 0.75 to 0.3 and the
                // clear-space check skips fittings.
                if (TryProbeBoardedDeckPoint(targetShip, probe, 2.25f, 1f, transferringBoarder, out Vector3 station, ignoreFittings ? 0.3f : 0.75f, ignoreFittings, 1.2f))
                {
                    // Success resets the cursor, so the next search starts again at the front of
                    // the grid on the approach side.
                    _boardingFallbackCursor = 0;
                    localStation = station;
                    return true;
                }
            }
            // The cursor always advances by the full per-attempt budget, including skipped points.
            // Max(1) keeps the modulo from dividing by zero.
            _boardingFallbackCursor = (_boardingFallbackCursor + BoardingFallbackProbesPerAttempt) % Mathf.Max(1, totalStationCandidates);
            return false;
        }

        /// <summary>
        /// Casts one ray down onto the target deck at a local probe point and returns the nearest
        /// upward-facing surface of the target ship within the given height band, provided the
        /// landing space is clear and not reserved by another boarder.
        /// </summary>
        internal static bool TryProbeBoardedDeckPoint(
            Ship targetShip,
            Vector3 localProbe,
            float bandBelow,
            float bandAbove,
            Character self,
            out Vector3 localStation,
            float minimumSurfaceSpan = 0.75f,
            bool ignoreShipFittings = false,
            float personalSpace = 1.2f)
        {
            // On failure the output stays at the probe point, not zero, unlike
            // TryBuildBoardingStation.
            localStation = localProbe;
            if (targetShip == null)
            {
                return false;
            }
            Rigidbody knownTargetBody = PirateReflection.GetShipBody(targetShip);
            Vector3 worldOrigin = targetShip.transform.TransformPoint(localProbe) + targetShip.transform.up * 3.5f;
            Vector3 worldDirection = -targetShip.transform.up;
            int centerHitCount = Physics.RaycastNonAlloc(worldOrigin, worldDirection, DeckProbeHits, 9f, ~0, QueryTriggerInteraction.Ignore);
            float bestDistance = float.MaxValue;
            Vector3 bestLocal = Vector3.zero;
            Collider bestCollider = null;
            for (int hitIndex = 0; hitIndex < centerHitCount; hitIndex++)
            {
                RaycastHit hit = DeckProbeHits[hitIndex];
                Collider collider = hit.collider;
                // The filters match the candidate probe in TryBuildBoardingStation, but the span
                // threshold and height band are set by the parameters.
                if (collider == null || !collider.enabled || collider.isTrigger || collider.GetComponentInParent<Ship>() != targetShip)
                {
                    continue;
                }
                Rigidbody colliderBody = collider.attachedRigidbody;
                if (colliderBody != null && knownTargetBody != null && colliderBody != knownTargetBody)
                {
                    continue;
                }
                Bounds colliderBounds = collider.bounds;
                if (Mathf.Max(colliderBounds.size.x, colliderBounds.size.z) < minimumSurfaceSpan || IsPoleLikeCollider(collider))
                {
                    continue;
                }
                Vector3 hitNormal = hit.normal;
                if (hitNormal.sqrMagnitude < 0.0001f || Vector3.Dot(hitNormal.normalized, targetShip.transform.up) < 0.35f || hit.distance >= bestDistance)
                {
                    continue;
                }
                Vector3 localPoint = targetShip.transform.InverseTransformPoint(hit.point);
                if (localPoint.y < localProbe.y - bandBelow || localPoint.y > localProbe.y + bandAbove)
                {
                    continue;
                }
                bestDistance = hit.distance;
                bestLocal = localPoint;
                bestCollider = collider;
            }
            // No collider means no hit passed every filter.
            if (bestCollider == null)
            {
                return false;
            }
            Vector3 candidate = bestLocal;
            // The same small lift as the candidate path, so clear-space checks begin just above
            // the deck.
            candidate.y += 0.04f;
            if (!IsBoardingLandingSpaceClear(targetShip, candidate, bestCollider, self, ignoreShipFittings, personalSpace) ||
                PirateCrewAnchor.IsDeckPointReservedByOtherBoarder(targetShip, candidate, self))
            {
                return false;
            }
            localStation = candidate;
            return true;
        }

        /// <summary>
        /// Returns landing points in the target's local space in the order they are tried. Ranks
        /// above 3 all use the six-point layout, and the order rotates with the boarder index.
        /// </summary>
        private static Vector3[] BuildBoardingLandingCandidates(int hullRank, float sideSign, int boarderIndex)
        {
            // The sign is normalised to ±1 so the offsets below keep their sizes.
            sideSign = sideSign >= 0f ? 1f : -1f;
            if (hullRank <= 1)
            {
                // Small hulls use fixed spots independent of the approach side.
                return new[]
                {
                    new Vector3(-0.78f, 1.15f, 0.95f),
                    new Vector3(-0.78f, 1.15f, -0.20f),
                    new Vector3(-0.62f, 1.15f, 1.20f),
                };
            }

            // Rank 2 tries two approach-side spots forward and aft, then two slightly inward spots
            // on the far side.
            if (hullRank == 2)
            {
                return new[]
                {
                    new Vector3(0.88f * sideSign, 1.35f, 1.55f),
                    new Vector3(0.92f * sideSign, 1.35f, -1.18f),
                    new Vector3(-0.72f * sideSign, 1.35f, 1.48f),
                    new Vector3(-0.72f * sideSign, 1.35f, -1.12f),
                };
            }

            if (hullRank == 3)
            {
                // Odd boarders try the forward spots first so consecutive boarders spread out.
                var fortressCandidates = new[]
                {
                    new Vector3(1.22f * sideSign, 1.70f, -1.72f),
                    new Vector3(1.22f * sideSign, 1.70f, 2.72f),
                    new Vector3(-1.02f * sideSign, 1.70f, -1.72f),
                    new Vector3(-1.02f * sideSign, 1.70f, 2.72f),
                };
                if ((boarderIndex & 1) != 0)
                {
                    return new[]
                    {
                        fortressCandidates[1],
                        fortressCandidates[0],
                        fortressCandidates[3],
                        fortressCandidates[2],
                    };
                }
                return new[]
                {
                    fortressCandidates[0],
                    fortressCandidates[1],
                    fortressCandidates[2],
                    fortressCandidates[3],
                };
            }

            // Three near-side spots (aft, mid, forward), then the same three slightly inward on
            // the far side.
            Vector3 front = new Vector3(2.35f * sideSign, 2.0f, -3.6f);
            Vector3 mid = new Vector3(2.35f * sideSign, 2.0f, 3.38f);
            Vector3 far = new Vector3(2.28f * sideSign, 2.0f, 4.82f);
            Vector3 frontNarrow = new Vector3(-2.15f * sideSign, 2.0f, -3.55f);
            Vector3 midNarrow = new Vector3(-2.15f * sideSign, 2.0f, 3.32f);
            Vector3 farNarrow = new Vector3(-2.08f * sideSign, 2.0f, 4.72f);

            // Index 0 starts with front, 1 with mid and 2 with far. Index 4 gives 1, so it starts
            // with mid. Abs keeps a negative index in range.
            switch (Mathf.Abs(boarderIndex) % 3)
            {
                case 1:
                    return new[] { mid, far, front, midNarrow, farNarrow, frontNarrow };
                case 2:
                    return new[] { far, front, mid, farNarrow, frontNarrow, midNarrow };
                default:
                    return new[] { front, mid, far, frontNarrow, midNarrow, farNarrow };
            }
        }
    }
}
