/*
 * Handles a pirate ship's engagement logic. It chooses whether to fight a player's vessel or a
 * rival pirate ship, checks whether that player still occupies their boat, and keeps hunting an
 * empty boat or a swimmer for a limited time. It also publishes alert and target state to the
 * ship's ZDO and checks deck space before a boarder lands. CommitPlayerTarget and
 * CommitPirateTarget switch targets: each first clears suspicion, any abandoned-boat hunt and lane
 * patrol, then sets _target, _pirateTarget, _targetShip and _targetShipBody together. On each
 * evaluation, HasCombatTarget and UpdateAbandonedShipHunt decide whether the engagement survives,
 * using GetPlayerShipForOccupancy and a grace timestamp that is refreshed while the player is seen
 * aboard. UpdateAlertState writes replicated values that IsAnyShipTargetingPlayer and the
 * alert-icon members read back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AtlasPirateShips;

internal sealed partial class PirateShipController : MonoBehaviour
{
    /// <summary>
    /// Runs two checks around the station point, both along the target ship's own up axis so they
    /// follow its roll. A sphere catches living characters within personalSpace sideways and 2 m
    /// vertically. A thin capsule catches any solid obstruction at head height. Both queries share
    /// the static DeckClearanceHits buffer, so hits beyond its length are dropped, and the buffer
    /// is overwritten by the second query.
    /// </summary>
    private static bool IsBoardingLandingSpaceClear(
        Ship targetShip,
        Vector3 localStation,
        Collider landingSurface,
        Character transferringBoarder,
        bool ignoreTargetShipFittings = false,
        float personalSpace = 1.2f)
    {
        if (targetShip == null)
        {
            return false;
        }

        // A degenerate up vector falls back to world up, so the offsets below never collapse to
        // zero.
        Vector3 up = targetShip.transform.up;
        if (up.sqrMagnitude < 0.01f)
        {
            up = Vector3.up;
        }
        up.Normalize();
        Vector3 platformCenter = targetShip.transform.TransformPoint(localStation);

        // With its centre 0.72 m up and radius 0.95 m, the sphere spans from about 0.23 m below
        // the deck to 1.67 m above it.
        int standHits = Physics.OverlapSphereNonAlloc(
            platformCenter + up * 0.72f,
            0.95f,
            DeckClearanceHits,
            Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore);
        for (int i = 0; i < standHits; i++)
        {
            Collider collider = DeckClearanceHits[i];
            Character occupant = collider == null ? null : collider.GetComponentInParent<Character>();
            // Colliders without a Character parent, the boarder being transferred and corpses
            // never block the landing.
            if (occupant == null || occupant == transferringBoarder || occupant.IsDead())
            {
                continue;
            }

            // Splits the offset into height along up and a sideways remainder. Example: an
            // occupant 1 m to the side and 0.5 m up gives a gap of 0.5 and a horizontal
            // sqrMagnitude of 1, which is below 1.44 for the default 1.2, so the landing is
            // refused.
            Vector3 offset = occupant.transform.position - platformCenter;
            float verticalGap = Mathf.Abs(Vector3.Dot(offset, up));
            Vector3 horizontalOffset = offset - up * Vector3.Dot(offset, up);
            if (verticalGap <= 2f &&
                horizontalOffset.sqrMagnitude < personalSpace * personalSpace)
            {
                return false;
            }
        }

        // Including its 0.32 m radius, the capsule covers roughly 0.14 m to 1.94 m above the
        // station, which is the boarder's body height.
        Vector3 overheadStart = platformCenter + up * 0.46f;
        Vector3 overheadEnd = platformCenter + up * 1.62f;
        int overheadHits = Physics.OverlapCapsuleNonAlloc(
            overheadStart,
            overheadEnd,
            0.32f,
            DeckClearanceHits,
            Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore);
        // The ship's float collider and the surface being landed on would always overlap the
        // capsule, so both are skipped below.
        Collider targetShipFloat = PirateReflection.GetShipFloatCollider(targetShip);
        for (int i = 0; i < overheadHits; i++)
        {
            Collider collider = DeckClearanceHits[i];
            if (collider == null || !collider.enabled || collider.isTrigger ||
                collider == landingSurface || collider == targetShipFloat)
            {
                continue;
            }

            // A character hit here ends the check for that collider: live strangers block, while
            // the boarder or a corpse is passed over without the ship test.
            Character occupant = collider.GetComponentInParent<Character>();
            if (occupant != null)
            {
                if (occupant != transferringBoarder && !occupant.IsDead())
                {
                    return false;
                }

                continue;
            }

            // Any solid that belongs to no ship, such as terrain or a loose object, blocks the
            // landing.
            Ship ship = collider.GetComponentInParent<Ship>();
            if (ship == null)
            {
                return false;
            }

            // The target ship's own parts block, unless ignoreTargetShipFittings is set, in which
            // case only pole-like parts such as masts still block. Parts of any other ship fall
            // through and do not block.
            if (ship == targetShip && (!ignoreTargetShipFittings || IsPoleLikeCollider(collider)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Uses world-space bounds, so a rotated collider reports wider x/z extents. Example: a 0.4 × 6
    /// × 0.4 mast passes the test (6 &gt; 1.2 and 6 &gt; 0.8). A 1 × 1.5 × 1 crate fails it,
    /// because 1.5 is less than 2 × 1.
    /// </summary>
    private static bool IsPoleLikeCollider(Collider collider)
    {
        Bounds bounds = collider.bounds;
        float height = bounds.size.y;
        return height > 1.2f && height > 2f * Mathf.Max(bounds.size.x, bounds.size.z);
    }

    /// <summary>
    /// Returns early on the same mode, so repeated calls keep steering state intact. Leaving
    /// Boarding releases the boarding reservation before the mode changes. Every change clears the
    /// ram intercept fields. Entering Parallel or Boarding resets the whole parallel lane state,
    /// while other modes clear only the fields that would make a later parallel approach resume a
    /// stale lane.
    /// </summary>
    private void SetMovementMode(PirateMovementMode mode, bool announce)
    {
        if (_movementMode == mode)
        {
            return;
        }

        if (_movementMode == PirateMovementMode.Boarding && mode != PirateMovementMode.Boarding)
        {
            ReleaseBoardingTargetReservation();
        }

        _movementMode = mode;
        _ramAttackCommitted = false;
        _ramLeadSeconds = 0f;
        _ramAlongTarget = 0f;
        _ramLateralTarget = 0f;
        _ramAheadDistance = 0f;
        _ramInterceptSide = 0f;
        _ramInterceptPoint = Vector3.zero;
        _ramInterceptPhase = "Acquire";

        if (mode == PirateMovementMode.Parallel || mode == PirateMovementMode.Boarding)
        {
            _lastParallelTargetForward = Vector3.zero;
            _nextParallelHeadingSample = 0f;
            // Gives the new parallel or boarding approach a 1.25 s window to re-acquire the target
            // before stuck detection applies.
            _parallelReacquireUntil = Time.time + 1.25f;
            _parallelStuckSince = -1f;
            _pirateParallelAvoidUntil = -1f;
            _parallelSideInitialized = false;
            _nextParallelSideCheck = 0f;
            _parallelLaneEstablished = false;
            _parallelLeadSeconds = 0f;
            _parallelAheadDistance = 0f;
            _parallelAlongTarget = 0f;
            _parallelLateralTarget = 0f;
            _parallelInterceptPoint = Vector3.zero;
            _parallelInterceptPhase = "Acquire";
        }
        else
        {
            _lastParallelTargetForward = Vector3.zero;
            _parallelStuckSince = -1f;
            _pirateParallelAvoidUntil = -1f;
            _parallelLaneEstablished = false;
            _parallelInterceptPhase = "Acquire";
        }

        // Stores the mode as an int in the ZDO so that peers which do not simulate this ship can
        // read it.
        if (_view != null && _view.GetZDO() != null)
        {
            _view.GetZDO().Set("AtlasPirateMovementMode", (int)mode);
        }

        if (announce)
        {
            _plugin?.LogVerbose("Pirate ship movement mode -> " + mode.ToString());
        }
        else
        {
            _plugin?.LogVerbose("Pirate ship movement mode -> " + mode.ToString());
        }
    }

    /// <summary>
    /// A kinematic body only gets Half sail, because writing velocity would have no effect.
    /// Otherwise the ship gets an immediate horizontal push at 35% of its hull base speed, scaled
    /// by the speed multiplier clamped to 0.1–3, and the vertical velocity is kept. Example: base
    /// speed 8 with multiplier 1 gives 2.8 m/s along the patrol direction.
    /// </summary>
    private void ApplyInitialSearchMotion()
    {
        if (_body == null)
        {
            return;
        }

        if (_body.isKinematic)
        {
            _desiredSailMode = (int)Ship.Speed.Half;
            return;
        }

        int hullRank = Mathf.Max(1, PirateDefinitions.GetHullRank(_hullPrefabName));
        float speed = GetHullBaseSpeed(hullRank) *
                      (_plugin == null ? 1f : Mathf.Clamp(_plugin.ShipSpeedMultiplier.Value, 0.1f, 3f));
        Vector3 direction = _patrolDirection.sqrMagnitude > 0.01f
            ? _patrolDirection.normalized
            : transform.forward;
        // Flattening keeps the push horizontal. If the source vector was nearly vertical, world
        // forward is used instead.
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.01f)
        {
            direction = Vector3.forward;
        }
        direction.Normalize();

        Vector3 previousVelocity = _body.linearVelocity;
        Vector3 movement = direction * (speed * 0.35f);
        _body.linearVelocity = new Vector3(movement.x, previousVelocity.y, movement.z);
        _desiredSailMode = (int)Ship.Speed.Half;
    }

    /// <summary>
    /// Null and self count as allied, which makes IsValidPirateTarget reject them. Otherwise ships
    /// are allied if they share a positive fleet id or the same non-empty faction name, compared
    /// without regard to case.
    /// </summary>
    private bool IsAlliedWith(PirateShipController other)
    {
        if (other == null || other == this)
        {
            return true;
        }

        if (_fleetId > 0 && _fleetId == other._fleetId)
        {
            return true;
        }

        return !string.IsNullOrEmpty(_pirateFaction) &&
               !string.IsNullOrEmpty(other._pirateFaction) &&
               string.Equals(_pirateFaction, other._pirateFaction, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A rival qualifies only if it is afloat, undefeated, active, has a ship component, still has
    /// a living crew member and is not allied.
    /// </summary>
    private bool IsValidPirateTarget(PirateShipController other)
    {
        return other != null &&
               other != this &&
               !other._sinking &&
               !other._hullDefeated &&
               other._ship != null &&
               other.gameObject != null &&
               other.gameObject.activeInHierarchy &&
               other.HasLivingCrew() &&
               !IsAlliedWith(other);
    }

    internal bool HasLivingCrewForEncounterTimer()
    {
        return HasLivingCrew();
    }

    /// <summary>
    /// Returns false for an empty crew list and when every entry is null or dead.
    /// </summary>
    private bool HasLivingCrew()
    {
        if (_crew.Count == 0)
        {
            return false;
        }

        for (int i = 0; i < _crew.Count; i++)
        {
            Character member = _crew[i];
            if (member != null && !member.IsDead())
            {
                return true;
            }
        }

        return false;
    }

    internal static HashSet<PirateShipController> LoadedShips => ActivePirateShips;

    /// <summary>
    /// Sinking, broken and hull-defeated ships hide their alert icon.
    /// </summary>
    internal bool AlertIconHidden => _sinking || _defeatBroken || _hullDefeated;

    /// <summary>
    /// Reads the value UpdateAlertState publishes, so it works on peers that do not own the ship,
    /// and returns None while no ZDO exists.
    /// </summary>
    internal int GetReplicatedAlertState()
    {
        ZDO zdo = GetCachedZdo();
        return zdo == null ? (int)PirateAlertState.None : zdo.GetInt("AtlasPirateAlertState", (int)PirateAlertState.None);
    }

    internal float AlertIconHullRadius
    {
        get
        {
            // Ranks map to radii 1→3, 2→5, 3→9 and 4 or more→11. Because of the clamp, a rank of 0
            // or below maps to 3.
            int rank = Mathf.Max(1, PirateDefinitions.GetHullRank(_hullPrefabName));
            return rank <= 1 ? 3f : (rank == 2 ? 5f : (rank == 3 ? 9f : 11f));
        }
    }

    internal Vector3 AlertIconWorldPoint
    {
        get
        {
            int rank = Mathf.Max(1, PirateDefinitions.GetHullRank(_hullPrefabName));
            // Icon heights follow the same rank steps: 7, 10, 14 and 16 m above the ship's origin.
            float height = rank <= 1 ? 7f : (rank == 2 ? 10f : (rank == 3 ? 14f : 16f));
            return transform.position + Vector3.up * height;
        }
    }

    /// <summary>
    /// Counts only on the authority while a player is the target. Each landed hit restarts the
    /// give-up timing and clears the closest distance recorded for giving up.
    /// </summary>
    internal void NotifyLandedHit()
    {
        if (!_authority || _target == null || _pirateTarget != null)
        {
            return;
        }

        _lastLandedHitAt = Time.time;
        _giveUpClosestDistance = -1f;
    }

    internal void NotifyAttackStarted()
    {
        // Records only the first attack against a target. CommitPlayerTarget and
        // CommitPirateTarget set it back to -1 so that a new target starts fresh.
        if (_authority && _attackStartedAt < 0f && _target != null && _pirateTarget == null)
        {
            _attackStartedAt = Time.time;
        }
    }

    /// <summary>
    /// Throttled to once every 0.25 s. The state stays None when all crew are dead, the hull is
    /// defeated or the ship is retreating. Otherwise an attack or threat needs a living player
    /// target that is being hunted as a swimmer or pursued on a ship that HasCombatTarget accepts.
    /// </summary>
    private void UpdateAlertState()
    {
        if (Time.time < _nextAlertStateUpdate)
        {
            return;
        }

        _nextAlertStateUpdate = Time.time + 0.25f;
        int alertState = (int)PirateAlertState.None;
        ZDOID targetPlayer = ZDOID.None;
        if (_allCrewDeadSince < 0f && !_hullDefeated && !_retreating)
        {
            bool hasTarget = _target != null &&
                             !_target.IsDead() &&
                             _pirateTarget == null &&
                             (IsHuntingSwimmer || (_targetShip != null && HasCombatTarget()));
            if (hasTarget)
            {
                targetPlayer = _target.GetZDOID();
            }

            if (hasTarget)
            {
                // The state becomes Attack once NotifyAttackStarted has run for this target, and
                // Threat before that.
                alertState = _attackStartedAt >= 0f ? (int)PirateAlertState.Attack : (int)PirateAlertState.Threat;
            }
            else if (_suspicious || Time.time < _searchLingerUntil)
            {
                alertState = (int)PirateAlertState.Suspicious;
            }
        }

        // Writes to the ZDO only on change, to avoid repeated network updates.
        if (alertState != _publishedAlertState)
        {
            _publishedAlertState = alertState;
            ZDO zdo = GetCachedZdo();
            if (zdo != null)
            {
                zdo.Set("AtlasPirateAlertState", alertState);
            }
        }

        // The first pass always publishes the target, even ZDOID.None, so a value left in the ZDO
        // from earlier is overwritten.
        if (targetPlayer != _publishedTargetPlayer || !_targetPlayerPublishedOnce)
        {
            _publishedTargetPlayer = targetPlayer;
            _targetPlayerPublishedOnce = true;
            ZDO zdo = GetCachedZdo();
            if (zdo != null)
            {
                zdo.Set("AtlasPirateTargetPlayerZdo", targetPlayer);
            }
        }
    }

    /// <summary>
    /// Scans every loaded pirate ship within the flat range of the position and reads the
    /// replicated target, so ships owned by other peers are also counted. A ship is not counted
    /// when PirateOwnership.IsPlayerPeerWithoutMod is true for its ZDO owner.
    /// </summary>
    internal static bool IsAnyShipTargetingPlayer(ZDOID playerId, Vector3 position, float range)
    {
        if (playerId == ZDOID.None)
        {
            return false;
        }

        // The range is compared squared, so a range of 50 becomes 2500.
        float rangeSqr = range * range;
        foreach (PirateShipController ship in ActivePirateShips)
        {
            if (ship == null || ship._sinking || ship._defeatBroken)
            {
                continue;
            }

            Vector3 flatOffset = ship.transform.position - position;
            flatOffset.y = 0f;
            if (flatOffset.sqrMagnitude > rangeSqr)
            {
                continue;
            }

            ZDO zdo = ship.GetCachedZdo();
            if (zdo != null && zdo.GetZDOID("AtlasPirateTargetPlayerZdo") == playerId &&
                !PirateOwnership.IsPlayerPeerWithoutMod(zdo.GetOwner()))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Against a player's ship: the target standing on that ship refreshes the grace period and
    /// counts. Standing on a different ship ends the engagement. Standing on no ship (swimming or
    /// on land) counts only during the grace period or an abandoned-boat hunt. Otherwise the check
    /// falls to the pirate-versus-pirate case.
    /// </summary>
    private bool HasCombatTarget()
    {
        if (_target != null && !_target.IsDead() && _targetShip != null &&
            !AtlasPirateShipsPlugin.IsPirateShip(_targetShip))
        {
            Ship occupiedShip = GetPlayerShipForOccupancy(_target);
            if (occupiedShip == _targetShip)
            {
                RefreshPlayerShipEncounterGrace();
                return true;
            }
            if (occupiedShip != null && occupiedShip != _targetShip)
            {
                return false;
            }

            return IsCommittedPlayerShipInEncounterGrace(_targetShip) || IsHuntingAbandonedShip(_targetShip);
        }

        return IsValidPirateTarget(_pirateTarget) && _targetShip != null;
    }

    /// <summary>
    /// Called whenever the player is seen aboard, so the grace period counts from the last
    /// sighting.
    /// </summary>
    private void RefreshPlayerShipEncounterGrace()
    {
        _playerShipEncounterGraceUntil = Time.time + PlayerShipEncounterGraceSeconds;
    }

    /// <summary>
    /// The grace period holds only for the currently committed ship and only while the player is
    /// not standing on some other ship.
    /// </summary>
    private bool IsCommittedPlayerShipInEncounterGrace(Ship ship)
    {
        if (ship == null || _target == null || _target.IsDead() || _targetShip != ship ||
            AtlasPirateShipsPlugin.IsPirateShip(ship) || Time.time > _playerShipEncounterGraceUntil)
        {
            return false;
        }

        Ship occupiedShip = GetPlayerShipForOccupancy(_target);
        return occupiedShip == null || occupiedShip == ship;
    }

    /// <summary>
    /// A ship with any player aboard qualifies. An empty one qualifies through grace, but not while
    /// an abandoned-boat hunt is running.
    /// </summary>
    private bool IsPlayerShipEligibleForActiveEncounter(Ship ship)
    {
        if (ship == null || AtlasPirateShipsPlugin.IsPirateShip(ship))
        {
            return false;
        }

        if (FindPlayerAboardShip(ship) != null)
        {
            return true;
        }

        return !_abandonedHuntActive && IsCommittedPlayerShipInEncounterGrace(ship);
    }

    private bool IsHuntingAbandonedShip(Ship ship)
    {
        return _abandonedHuntActive && ship != null && ship == _targetShip && Time.time <= _abandonedHuntUntil;
    }

    internal bool IsHuntingSwimmer => _huntingSwimmer && _target != null && !_target.IsDead();

    /// <summary>
    /// Returns true while the current target should still be pursued as an empty boat or as a
    /// swimmer. The nearby check compares the squared flat distance with 90000, which is 300 m.
    /// </summary>
    private bool UpdateAbandonedShipHunt(Player closestPlayerOnShip)
    {
        // Handles three situations in order: an ongoing swimmer hunt, a target boat that no longer
        // exists, and an empty boat that is still afloat.
        float now = Time.time;
        Vector3 flatToTarget = _target.transform.position - transform.position;
        flatToTarget.y = 0f;
        bool playerNearby = flatToTarget.sqrMagnitude <= 90000f;
        bool playerInWater = _target.InWater() || _target.IsSwimming();

        if (_huntingSwimmer)
        {
            // Seeing a player aboard a ship ends the swimmer hunt, so that ship can be engaged
            // instead.
            if (closestPlayerOnShip != null)
            {
                EndAbandonedShipHunt("another player's ship is in sight");
                return false;
            }

            if (playerNearby && playerInWater && IsInsideBattleLeash(_target.transform.position))
            {
                return true;
            }

            // The message depends on whether the player is still in the water, which tells
            // out-of-range or out-of-leash apart from reaching land.
            EndAbandonedShipHunt(playerInWater ? "the swimmer got away" : "the player reached land");
            return false;
        }

        Ship boat = _targetShip;
        if (boat == null)
        {
            // If the boat was destroyed during the hunt window and its player is nearby in the
            // water, the hunt turns into a swimmer hunt, and the cached hull target is dropped.
            if (_abandonedHuntActive && now <= _abandonedHuntUntil && playerNearby && playerInWater)
            {
                _abandonedHuntActive = false;
                _huntHullTarget = null;
                _huntHullTargetShip = null;
                _huntingSwimmer = true;
                _plugin?.LogVerbose("Pirate ship broke the abandoned boat; now hunting the player in the water.");
                return true;
            }

            EndAbandonedShipHunt(null);
            return false;
        }

        if (AtlasPirateShipsPlugin.IsPirateShip(boat))
        {
            return false;
        }

        // A player back aboard turns the hunt into a normal committed target again.
        Player boatPlayer = FindPlayerAboardShip(boat);
        if (boatPlayer != null)
        {
            EndAbandonedShipHunt(null);
            CommitPlayerTarget(boatPlayer, boat, (boatPlayer.transform.position - transform.position).sqrMagnitude);
            return true;
        }

        // The first call starts the timer and records the starting hull percentage for the log. It
        // also gives up any boarding spot, since nobody remains to board, and switches Boarding to
        // Ram.
        if (!_abandonedHuntActive)
        {
            _abandonedHuntActive = true;
            _abandonedHuntUntil = now + AbandonedShipHuntSeconds;
            _abandonedHuntStartHealth = GetBoatHealthPercent(boat);
            ReleaseBoardingTargetReservation();
            if (_movementMode == PirateMovementMode.Boarding)
            {
                SetMovementMode(PirateMovementMode.Ram, announce: true);
            }

            _plugin?.LogVerbose(
                "Player left their boat; pirate ship attacks the empty " + Utils.GetPrefabName(boat.gameObject) +
                " for up to " + AbandonedShipHuntSeconds.ToString("0") +
                " s (hull " + _abandonedHuntStartHealth.ToString("0") + "%).");
        }

        if (now > _abandonedHuntUntil)
        {
            EndAbandonedShipHunt("time is up");
            return false;
        }

        if (!playerNearby || !IsInsideBattleLeash(boat.transform.position))
        {
            EndAbandonedShipHunt("the player got away");
            return false;
        }

        // Refreshed every call so ram steering follows the boat's current rigidbody.
        _targetShipBody = PirateReflection.GetShipBody(boat);
        return true;
    }

    private void EndAbandonedShipHunt(string reason)
    {
        // A negative _abandonedHuntUntil with both flags off means no hunt is recorded, so nothing
        // is logged or reset.
        if (!_abandonedHuntActive && !_huntingSwimmer && _abandonedHuntUntil < 0f)
        {
            return;
        }

        if (reason != null)
        {
            // The note shows the hull percentage at the start of the hunt and now, and is added
            // only when an empty-boat hunt was active.
            string boatNote = _abandonedHuntActive && _targetShip != null
                ? " (boat hull " + _abandonedHuntStartHealth.ToString("0") + "% -> " +
                  GetBoatHealthPercent(_targetShip).ToString("0") + "%)"
                : string.Empty;
            _plugin?.LogVerbose("Pirate ship stopped hunting the player who left their boat: " + reason + boatNote + ".");
        }

        _abandonedHuntActive = false;
        _abandonedHuntUntil = -1f;
        _huntingSwimmer = false;
        _abandonedHuntStartHealth = -1f;
        _huntHullTarget = null;
        _huntHullTargetShip = null;
    }

    private static float GetBoatHealthPercent(Ship boat)
    {
        WearNTear wearNTear = boat == null ? null : boat.GetComponent<WearNTear>();
        // Returns -1 when the boat has no WearNTear, so the logs show -1% rather than failing.
        return wearNTear == null ? -1f : wearNTear.GetHealthPercentage() * 100f;
    }

    /// <summary>
    /// Gives attacks a StaticTarget on the empty boat, only while an abandoned hunt on it is
    /// active. The result is cached per boat. A missing component is added and marked neither
    /// primary nor random.
    /// </summary>
    private StaticTarget GetHuntHullTarget()
    {
        Ship boat = _targetShip;
        if (!IsHuntingAbandonedShip(boat))
        {
            return null;
        }

        if (_huntHullTargetShip == boat && _huntHullTarget != null)
        {
            return _huntHullTarget;
        }

        StaticTarget target = boat.GetComponent<StaticTarget>();
        if (target == null)
        {
            target = boat.gameObject.AddComponent<StaticTarget>();
            target.m_primaryTarget = false;
            target.m_randomTarget = false;
        }

        _huntHullTarget = target;
        _huntHullTargetShip = boat;
        return target;
    }

    /// <summary>
    /// Returns null when no crew member is alive.
    /// </summary>
    private Character FindNearestLivingCrew(Vector3 fromPosition)
    {
        Character nearest = null;
        float nearestSqr = float.MaxValue;
        for (int i = 0; i < _crew.Count; i++)
        {
            Character member = _crew[i];
            if (member == null || member.IsDead())
            {
                continue;
            }

            float distanceSqr = (member.transform.position - fromPosition).sqrMagnitude;
            if (distanceSqr < nearestSqr)
            {
                nearestSqr = distanceSqr;
                nearest = member;
            }
        }

        return nearest;
    }

    /// <summary>
    /// The order matters: other modes are cleared before the new target is set. targetChanged is
    /// true for a different player or when switching away from a pirate target. Only then are
    /// attack timing and the give-up distance reset, and BeginNewCombatTarget runs. Setting
    /// _lastLandedHitAt to now starts the no-hit timing afresh. The grace period is refreshed on
    /// every call, even for the same target.
    /// </summary>
    private void CommitPlayerTarget(Player player, Ship playerShip, float distanceSqr)
    {
        EndSuspicion("spotted a player ship");
        EndAbandonedShipHunt(null);
        EndLanePatrol();
        bool targetChanged = player != _target || _pirateTarget != null;
        if (targetChanged)
        {
            _attackStartedAt = -1f;
            _lastLandedHitAt = Time.time;
            _giveUpClosestDistance = -1f;
        }

        _pirateTarget = null;
        _target = player;
        _targetShip = playerShip;
        _targetShipBody = PirateReflection.GetShipBody(playerShip);
        RefreshPlayerShipEncounterGrace();
        if (targetChanged)
        {
            BeginNewCombatTarget();
            _plugin.LogVerbose(
                "Pirate ship targeted player vessel at " +
                Mathf.Sqrt(distanceSqr).ToString("0") + "m.");
        }
    }

    /// <summary>
    /// Unlike the player case, attack and hit timing are reset on every call. The player grace
    /// period is cleared because no player is engaged.
    /// </summary>
    private void CommitPirateTarget(PirateShipController pirate, float distanceSqr)
    {
        EndSuspicion("spotted a hostile pirate ship");
        EndAbandonedShipHunt(null);
        EndLanePatrol();
        _attackStartedAt = -1f;
        _lastLandedHitAt = -1f;
        _giveUpClosestDistance = -1f;
        bool targetChanged = pirate != _pirateTarget || _target != null;
        _target = null;
        _playerShipEncounterGraceUntil = -1f;
        _pirateTarget = pirate;
        _targetShip = pirate == null ? null : pirate._ship;
        _targetShipBody = pirate == null ? null : pirate._body;
        if (targetChanged)
        {
            BeginNewCombatTarget();
            _plugin.LogVerbose(
                "Pirate ship faction " + _pirateFaction + " targeted hostile pirate faction " +
                (pirate == null ? "unknown" : pirate._pirateFaction) + " at " +
                Mathf.Sqrt(distanceSqr).ToString("0") + "m.");
        }
    }

    /// <summary>
    /// Checks the local flag first, then the replicated ZDO flag, so ships that were loaded again
    /// are still recognised.
    /// </summary>
    private bool IsPirateBattleShip()
    {
        return _pirateBattle ||
               (_view != null && _view.GetZDO() != null && _view.GetZDO().GetBool("AtlasPirateBattle"));
    }

    private float GetBattleLeashRadius()
    {
        // Defaults to 400 m without a plugin, and the configured value has a floor of 100 m.
        return _plugin == null
            ? 400f
            : Mathf.Max(100f, _plugin.PirateBattleLeashRadius.Value);
    }

    /// <summary>
    /// The leash applies only to battle ships that have a home position and have not been provoked
    /// by a player. After adding the margin the radius is floored at 50 m. Example: 100 with margin
    /// -80 gives 20, which is raised to 50.
    /// </summary>
    private bool IsInsideBattleLeash(Vector3 worldPosition, float margin = 0f)
    {
        if (!_pirateBattle || !_hasBattleHomePosition || _provokedByPlayer)
        {
            return true;
        }

        Vector3 offset = worldPosition - _battleHomePosition;
        offset.y = 0f;
        float radius = Mathf.Max(50f, GetBattleLeashRadius() + margin);
        return offset.sqrMagnitude <= radius * radius;
    }

    internal void NotifyPlayerAggression(Player player, Ship playerShip, string reason)
    {
        if (!_authority || _plugin == null || _retreating || player == null || player.IsDead())
        {
            return;
        }

        // Spawn roamers stop roaming and react. Any other ship that is not a battle ship ignores
        // the aggression.
        bool spawnRoamer = IsSpawnRoaming();
        if (spawnRoamer)
        {
            EndSpawnRoaming(string.IsNullOrEmpty(reason) ? "player aggression" : reason);
        }
        else if (!IsPirateBattleShip())
        {
            return;
        }

        // If this ship is already provoked against the same player and ship, it only refreshes the
        // grace period and forces an immediate aggro update.
        if (playerShip != null && _provokedByPlayer && _target == player && _pirateTarget == null &&
            _targetShip == playerShip)
        {
            RefreshPlayerShipEncounterGrace();
            _nextAggroUpdate = 0f;
            return;
        }

        if (playerShip == null)
        {
            playerShip = GetPlayerShipForOccupancy(player);
        }

        if (playerShip == null || AtlasPirateShipsPlugin.IsPirateShip(playerShip))
        {
            return;
        }

        bool targetChanged = _target != player || _pirateTarget != null;
        // Setting _provokedByPlayer lifts the battle leash in IsInsideBattleLeash and stops the
        // return home.
        _provokedByPlayer = true;
        _returningToBattleHome = false;

        Vector3 flatTarget = playerShip.transform.position - transform.position;
        flatTarget.y = 0f;
        CommitPlayerTarget(player, playerShip, flatTarget.sqrMagnitude);
        _nextAggroUpdate = 0f;
        // Pushes the next target scan at least 0.75 s ahead, so a scan cannot replace the player
        // target at once.
        _nextTargetScan = Mathf.Max(_nextTargetScan, Time.time + 0.75f);
        if (targetChanged)
        {
            _plugin.LogVerbose(
                (spawnRoamer ? "Roaming pirate ship" : "Pirate Battle ship") +
                " switched aggro to player after " + (string.IsNullOrEmpty(reason) ? "player aggression" : reason) + ".");
        }
    }

    /// <summary>
    /// Returns null for dead or debug-flying players. A ship reported by
    /// PirateReflection.GetPlayerShip is trusted first. Otherwise a ray cast downward from 0.75 m
    /// above the player, 3.25 m long, reaches 2.5 m below the feet, and the nearest walkable
    /// contact on a ship wins.
    /// </summary>
    private static Ship GetPlayerShipForOccupancy(Player player)
    {
        if (player == null || player.IsDead())
        {
            return null;
        }

        if (AtlasPirateShipsPlugin.IsDebugFlying(player))
        {
            return null;
        }

        Ship attachedShip = PirateReflection.GetPlayerShip(player);
        if (attachedShip != null)
        {
            return attachedShip;
        }

        int hitCount = Physics.RaycastNonAlloc(
            player.transform.position + Vector3.up * 0.75f,
            Vector3.down,
            OccupancyProbeHits,
            3.25f,
            Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore);
        if (hitCount <= 0)
        {
            return null;
        }

        Ship nearest = null;
        float nearestDistance = float.MaxValue;
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = OccupancyProbeHits[i];
            Collider collider = hit.collider;
            if (collider == null || !collider.enabled || collider.isTrigger)
            {
                continue;
            }

            Ship candidate = collider.GetComponentInParent<Ship>();
            if (candidate == null)
            {
                continue;
            }

            Bounds bounds = collider.bounds;
            // Colliders smaller than 0.5 m horizontally, such as thin fittings, are ignored.
            if (Mathf.Max(bounds.size.x, bounds.size.z) < 0.5f)
            {
                continue;
            }

            Rigidbody candidateBody = PirateReflection.GetShipBody(candidate);
            // The collider must sit on this ship's own rigidbody, not on a separate body parented
            // under it.
            Rigidbody colliderBody = collider.attachedRigidbody;
            if (colliderBody != null && candidateBody != null && colliderBody != candidateBody)
            {
                continue;
            }

            // Other flying/landing vessels may legitimately pass below or above this ship. Only a
            // walkable top contact proves that this exact vessel is under the player's feet.
            Vector3 candidateUp = candidate.transform.up;
            if (candidateUp.sqrMagnitude < 0.0001f)
            {
                candidateUp = Vector3.up;
            }
            candidateUp.Normalize();
            // A surface normal below 0.35 along the ship's up (about 70° tilt) is a wall or
            // underside, not a deck.
            if (hit.normal.sqrMagnitude < 0.0001f ||
                Vector3.Dot(hit.normal.normalized, candidateUp) < 0.35f)
            {
                continue;
            }

            // The feet must lie between 0.2 m below and 2.35 m above the contact. Of the hits that
            // pass, the one with the shortest ray distance is kept.
            float height = Vector3.Dot(player.transform.position - hit.point, candidateUp);
            if (height < -0.2f || height > 2.35f ||
                hit.distance >= nearestDistance)
            {
                continue;
            }

            nearestDistance = hit.distance;
            nearest = candidate;
        }

        return nearest;
    }

    /// <summary>
    /// When several players occupy the ship, the one nearest its origin is returned. Returns null
    /// when none do.
    /// </summary>
    private Player FindPlayerAboardShip(Ship ship)
    {
        if (ship == null)
        {
            return null;
        }

        List<Player> players = Player.GetAllPlayers();
        if (players == null)
        {
            return null;
        }

        Player nearest = null;
        float nearestSqr = float.MaxValue;
        foreach (Player player in players)
        {
            if (player == null || player.IsDead())
            {
                continue;
            }

            Ship occupied = GetPlayerShipForOccupancy(player);
            if (occupied != ship)
            {
                continue;
            }

            float distanceSqr = (player.transform.position - ship.transform.position).sqrMagnitude;
            if (distanceSqr < nearestSqr)
            {
                nearestSqr = distanceSqr;
                nearest = player;
            }
        }

        return nearest;
    }

    /// <summary>
    /// On a player ship, this returns a player aboard, or otherwise the committed target if it is
    /// within 40 m flat (1600 squared) during grace. On a rival pirate ship, it returns the nearest
    /// defending crew member that is not allied with the boarder.
    /// </summary>
    private Character FindBoarderTargetForBoardedShip(Character boarder, Ship boardedShip)
    {
        if (boarder == null || boardedShip == null)
        {
            return null;
        }

        if (!AtlasPirateShipsPlugin.IsPirateShip(boardedShip))
        {
            Player boardingPlayer = FindPlayerAboardShip(boardedShip);
            if (boardingPlayer != null)
            {
                return boardingPlayer;
            }

            if (IsCommittedPlayerShipInEncounterGrace(boardedShip) &&
                _target != null && !_target.IsDead())
            {
                Vector3 offset = _target.transform.position - boardedShip.transform.position;
                offset.y = 0f;
                return offset.sqrMagnitude <= 1600f ? _target : null;
            }

            return null;
        }

        // The owning controller is found on the ship itself or, failing that, by searching the
        // loaded pirate ships.
        PirateShipController ownerShip = boardedShip.GetComponent<PirateShipController>();
        if (ownerShip == null)
        {
            foreach (PirateShipController candidate in ActivePirateShips)
            {
                if (candidate != null && candidate._ship == boardedShip)
                {
                    ownerShip = candidate;
                    break;
                }
            }
        }

        if (ownerShip == null || ownerShip == this || ownerShip._sinking || ownerShip._hullDefeated)
        {
            return null;
        }

        Character nearest = null;
        float nearestSqr = float.MaxValue;
        for (int i = 0; i < ownerShip._crew.Count; i++)
        {
            Character victim = ownerShip._crew[i];
            if (victim == null || victim.IsDead() || AtlasPirateShipsPlugin.ArePiratesAllied(boarder, victim))
            {
                continue;
            }

            // Anchored crew count only while they defend this ship, so crew that have left to
            // board elsewhere are skipped.
            PirateCrewAnchor victimAnchor = victim.GetComponent<PirateCrewAnchor>();
            if (victimAnchor != null && !victimAnchor.IsDefendingHomeShip(ownerShip))
            {
                continue;
            }

            float distanceSqr = (victim.transform.position - boarder.transform.position).sqrMagnitude;
            if (distanceSqr < nearestSqr)
            {
                nearestSqr = distanceSqr;
                nearest = victim;
            }
        }

        return nearest;
    }
}
