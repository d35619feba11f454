using System.Collections.Generic;
using UnityEngine;

namespace AtlasPirateShips;

internal sealed partial class PirateShipController : MonoBehaviour
{
    /// <summary>
    /// Adds every tracked pirate ship within 300 horizontal meters of <paramref name="position" /> whose
    /// published, still-running attack names the given player (or the ship they ride) as its victim
    /// into <paramref name="into" />.
    /// </summary>
    internal static void CollectShipsAttackingPlayer(ZDOID playerId, ZDOID shipId, Vector3 position, long nowTicks, HashSet<PirateShipController> into)
    {
        foreach (PirateShipController ship in ActivePirateShips)
        {
            // Destroyed ships can still be in the tracking set; Unity's == null catches them.
            if (ship == null)
            {
                continue;
            }

            Vector3 rangeError = ship.transform.position - position;
            rangeError.y = 0.0f;
            // This compares squared horizontal distance, so height difference is ignored and no
            // square root is needed. The limit is 300 m, or 90000 squared.
            if (rangeError.sqrMagnitude > 300.0f * 300.0f)
            {
                continue;
            }

            ZDO zdo = ship.GetCachedZdo();
            if (zdo == null)
            {
                continue;
            }

            // An attack counts as running only while its stored end tick is strictly later than
            // nowTicks. A missing key reads as 0, which counts as expired.
            long attackUntil = zdo.GetLong("AtlasPirateAttackUntilTicks", 0L);
            if (attackUntil <= nowTicks)
            {
                continue;
            }

            ZDOID victimId = zdo.GetZDOID("AtlasPirateAttackVictimZdo");
            if (victimId == ZDOID.None)
            {
                continue;
            }

            // The victim is either the player or, when the player is aboard, the ship they ride.
            if (victimId == playerId || (shipId != ZDOID.None && victimId == shipId))
            {
                // Ships outside the 300 m radius are never added, even if they are attacking this
                // player.
                into.Add(ship);
            }
        }
    }

    /// <summary>
    /// Adds every tracked pirate ship that is neither sinking nor defeated and lies within
    /// <paramref name="range" /> horizontal meters of <paramref name="position" /> into
    /// <paramref name="into" />.
    /// </summary>
    internal static void CollectShipsNear(Vector3 position, float range, HashSet<PirateShipController> into)
    {
        float rangeSquared = range * range;
        foreach (PirateShipController ship in ActivePirateShips)
        {
            if (ship == null)
            {
                continue;
            }

            // Sinking or defeated ships are excluded here. CollectShipsAttackingPlayer does not
            // check these flags.
            if (ship._sinking || ship._defeatBroken)
            {
                continue;
            }

            Vector3 error = ship.transform.position - position;
            error.y = 0.0f;
            if (error.sqrMagnitude <= rangeSquared)
            {
                into.Add(ship);
            }
        }
    }

    /// <summary>
    /// Cheap check for whether any tracked pirate ship that is neither sinking nor defeated is within
    /// <paramref name="range" /> horizontal meters of <paramref name="position" />.
    /// </summary>
    internal static bool AnyShipNear(Vector3 position, float range)
    {
        foreach (PirateShipController ship in ActivePirateShips)
        {
            if (ship == null)
            {
                continue;
            }

            if (ship._sinking || ship._defeatBroken)
            {
                continue;
            }

            Vector3 error = ship.transform.position - position;
            error.y = 0.0f;
            if (error.sqrMagnitude <= range * range)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when this pirate ship is still active (neither sinking nor defeated) and within
    /// <paramref name="range" /> horizontal meters of <paramref name="position" />.
    /// </summary>
    internal bool IsBattleMusicThreat(Vector3 position, float range)
    {
        // The `this == null` check uses Unity's overloaded equality, so a destroyed component
        // reports no threat.
        if (this == null || _sinking || _defeatBroken)
        {
            return false;
        }

        Vector3 error = transform.position - position;
        error.y = 0.0f;
        return error.sqrMagnitude <= range * range;
    }

    private static float GetHullBaseSpeed(int hullRank)
    {
        // Rank 1 is slowest and rank 3 fastest. Any other rank, including 0, gets 8.90.
        return hullRank switch
        {
            3 => 9.75f,
            2 => 7.00f,
            1 => 3.10f,
            _ => 8.90f
        };
    }

    private void PublishTargetShip()
    {
        if (Time.time < _nextTargetPublish)
        {
            return;
        }

        _nextTargetPublish = Time.time + 0.5f;

        ZDO selfZdo = GetCachedZdo();
        // Only the ZDO owner publishes. Non-owners still use up the 0.5 s throttle slot.
        if (selfZdo == null || !selfZdo.IsOwner())
        {
            return;
        }

        // A ship that targets itself is published as no target.
        Ship resolved = HasCombatTarget() && _targetShip != _ship ? _targetShip : null;
        // Skip the GetZDO chain entirely while the target Ship reference is unchanged since the last
        // publish — we already know its ZDOID from the cache field.
        if (resolved != _publishedTargetShipRef)
        {
            _publishedTargetShipRef = resolved;
            ZNetView targetNetView = resolved == null ? null : resolved.GetComponent<ZNetView>();
            ZDO targetZdo = targetNetView == null ? null : targetNetView.GetZDO();
            _publishedTargetShipId = targetZdo == null ? ZDOID.None : targetZdo.m_uid;
        }

        ZDOID target = _publishedTargetShipId;
        // This writes only on change, so an unchanged target does not mark the ZDO dirty and cause
        // network sync every half second.
        if (selfZdo.GetZDOID("AtlasPirateTargetShipZdo") != target)
        {
            selfZdo.Set("AtlasPirateTargetShipZdo", target);
        }
    }

    // "We lead this fight" iff the other pirate ship has published us as its target, it is within the
    // engage distance, and we have the lower ship ID — so exactly one of a pirate-vs-pirate pair leads
    // while the higher-ID one chases.
    private bool IsBattleLeaderAgainst(PirateShipController other, float targetDistance)
    {
        if (other == null || _shipId <= 0 || other._shipId <= 0)
        {
            return false;
        }

        // Of two ships with the same ID, neither leads.
        if (_shipId >= other._shipId || targetDistance > BattleLeadEngageDistance)
        {
            return false;
        }

        ZDO selfZdo = GetCachedZdo();
        ZDO otherZdo = other.GetCachedZdo();
        return selfZdo != null &&
               otherZdo != null &&
               otherZdo.GetZDOID("AtlasPirateTargetShipZdo") == selfZdo.m_uid;
    }

    // Leader behavior in a pirate-vs-pirate fight: hold a wandering heading that turns by 30-75° every
    // 15-25 s (half that on the first turn), steer back toward the battle home when straying too far,
    // and sail slower than the chaser can so it can come up alongside.
    private void DriveBattleLead(float hullMaxSpeed, float speedMultiplier, PirateShipController chaser)
    {
        float time = Time.time;
        if (!_battleLeading || _battleLeadHeading.sqrMagnitude < 0.01f || time >= _nextBattleLeadTurn)
        {
            Vector3 current = _battleLeading && _battleLeadHeading.sqrMagnitude > 0.01f
                ? _battleLeadHeading
                : new Vector3(transform.forward.x, 0.0f, transform.forward.z);
            if (current.sqrMagnitude < 0.01f)
            {
                current = Vector3.forward;
            }

            // The turn is 30-75° either way. On the first turn of a lead it is halved to 15-37.5°,
            // so the ship does not swing sharply the moment leading begins.
            float majorAngle = UnityEngine.Random.Range(30.0f, 75.0f) * (UnityEngine.Random.value < 0.5f ? -1.0f : 1.0f);
            Vector3 next = Quaternion.AngleAxis(_battleLeading ? majorAngle : majorAngle * 0.5f, Vector3.up) * current.normalized;
            if (_pirateBattle && _hasBattleHomePosition)
            {
                Vector3 homeError = _battleHomePosition - transform.position;
                homeError.y = 0.0f;
                // Beyond this fraction of the leash radius, the wandering turn is replaced by a
                // heading toward home with up to ±30° of jitter.
                if (homeError.magnitude > GetBattleLeashRadius() * 0.55f)
                {
                    next = Quaternion.AngleAxis(UnityEngine.Random.Range(-30.0f, 30.0f), Vector3.up) * homeError.normalized;
                }
            }

            next.y = 0.0f;
            // If the new heading is degenerate, the previous one is kept, so _battleLeadHeading is
            // always a unit vector on the horizontal plane.
            _battleLeadHeading = next.sqrMagnitude < 0.01f ? current.normalized : next.normalized;
            _nextBattleLeadTurn = time + UnityEngine.Random.Range(15.0f, 25.0f);
            if (!_battleLeading)
            {
                _plugin?.LogVerbose("Pirate ship is leading a pirate-vs-pirate fight; the other ship chases.");
            }
        }

        _battleLeading = true;
        // The leader never holds a parallel lane. Clearing the flag means it must be established
        // again if this ship later switches to chasing.
        _parallelLaneEstablished = false;
        // The chaser's top speed is estimated from its hull rank, treating 0 or below as rank 1.
        // The leader is capped at 85% of that speed so the chaser can close, but never drops below
        // 1.5.
        float chaserMax = GetHullBaseSpeed(Mathf.Max(1, PirateDefinitions.GetHullRank(chaser._hullPrefabName))) * speedMultiplier * BattleLeadChaserSpeedFactor;
        float leadSpeed = Mathf.Max(1.5f, Mathf.Min(hullMaxSpeed * BattleLeadSpeedFactor, chaserMax));
        SetSailMode((int)Ship.Speed.Half);
        ApplyMovement(
            _battleLeadHeading,
            leadSpeed,
            5.0f * speedMultiplier,
            0.72f,
            0.50f,
            (int)Ship.Speed.Half,
            0.0f,
            0.0f,
            Vector3.zero,
            "BattleLead");
    }

    // Broadside strafing pass control: instead of sitting alongside forever, a ship in parallel
    // movement breaks off after 20-30 s alongside, veers away 35° for up to 40-60 m, then comes back
    // in for a fresh pass. Returns true while this frame's heading comes from the break-off (the
    // caller must not let parallel pursuit override it).
    private bool TryDriveStrafingPass(
        Ship targetShip,
        Vector3 targetForward,
        float targetDistance,
        float escortErrorDistance,
        float maximumFireDistance,
        float hullMaxSpeed,
        float speedMultiplier)
    {
        float time = Time.time;
        // A new target clears all pass state, so a break-off aimed at the old ship never carries
        // over.
        if (targetShip != _passTargetShip)
        {
            _passTargetShip = targetShip;
            _passAlongsideSeconds = 0.0f;
            _passDurationSeconds = -1.0f;
            _breakOffUntil = -1.0f;
        }

        // Boarding or any movement other than parallel cancels a break-off in progress, which then
        // restarts from zero alongside time later.
        if (_movementMode != PirateMovementMode.Parallel || HasBoardingRole())
        {
            _breakOffUntil = -1.0f;
            return false;
        }

        if (_breakOffUntil > 0.0f)
        {
            if (time < _breakOffUntil && targetDistance < _breakOffDistance)
            {
                // Veer away from the target's heading to the chosen side.
                Vector3 bearing = Quaternion.AngleAxis(BreakOffAngle * _breakOffSide, Vector3.up) * targetForward;
                bearing.y = 0.0f;
                bearing = bearing.sqrMagnitude < 0.01f ? transform.forward : bearing.normalized;
                SetSailMode((int)Ship.Speed.Full);
                ApplyMovement(
                    bearing,
                    hullMaxSpeed * BreakOffSpeedFactor,
                    6.0f * speedMultiplier,
                    0.80f,
                    0.55f,
                    (int)Ship.Speed.Full,
                    0.0f,
                    0.0f,
                    Vector3.zero,
                    "BreakOff");
                return true;
            }

            // Away far enough (or the window timed out): let the pursuit code take over again, and
            // start a fresh alongside timer + duration for the next pass.
            _breakOffUntil = -1.0f;
            _passAlongsideSeconds = 0.0f;
            _passDurationSeconds = -1.0f;
            _parallelLaneEstablished = false;
            // This keeps any reacquire window that runs longer, and otherwise gives pursuit at
            // least 1.35 s to line up again before the lane can count as established.
            _parallelReacquireUntil = Mathf.Max(_parallelReacquireUntil, time + 1.35f);
            _plugin?.LogVerbose("Pirate ship turning back in for another pass at " + targetDistance.ToString("0") + " m.");
            return false;
        }

        // Time alongside only counts while the lane is held within 8 m of the escort point and the
        // target is in firing range. Drifting out pauses the timer but does not reset it.
        if (!_parallelLaneEstablished || escortErrorDistance > 8.0f || targetDistance > maximumFireDistance)
        {
            return false;
        }

        if (_passDurationSeconds < 0.0f)
        {
            _passDurationSeconds = UnityEngine.Random.Range(20.0f, 30.0f);
        }

        // This counts fixedDeltaTime once per call, so the alongside timer is only correct when
        // the method runs once per physics step.
        _passAlongsideSeconds += Time.fixedDeltaTime;
        if (_passAlongsideSeconds < _passDurationSeconds)
        {
            return false;
        }

        // The break-off veers toward the side we were already running on, so the ship peels away
        // from the target instead of crossing its bow; a zero side counts as +1.
        _breakOffSide = _parallelSide >= 0.0f ? 1.0f : -1.0f;
        _breakOffDistance = UnityEngine.Random.Range(40.0f, 60.0f);
        // Break-off ends at whichever comes first: the distance in _breakOffDistance or
        // BreakOffMaxSeconds after now. Returning false here means this frame still uses the
        // pursuit heading, and the veer starts next frame.
        _breakOffUntil = time + BreakOffMaxSeconds;
        _plugin?.LogVerbose("Pirate ship breaking off after " + _passAlongsideSeconds.ToString("0") + " s alongside; opening to " + _breakOffDistance.ToString("0") + " m.");
        return false;
    }
}
