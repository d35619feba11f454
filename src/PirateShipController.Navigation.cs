/*
 * Bends a pirate ship's desired drive direction and speed to account for wind, fleet spacing,
 * obstacle detours, Leviathans and shallow water, and supplies the hull-rank distance tables used
 * for pursuit, boarding and parallel fire. ApplyWaterNavigation checks the wanted course through
 * SamplePrimaryWaterSafety and IsWaterCourseSafe, and if that fails it scores a fan of candidate
 * headings. TryApplyLandRecovery takes over with reverse thrust when the bow grounds or a
 * world-obstacle contact is active, and records the contact point that ApplyObstacleDetour then
 * steers around. Timers compared with Time.time, cached headings and probe results persist in
 * controller fields between calls to throttle costly queries. Rank tables treat ranks of 1 or less
 * as the smallest case and anything above 3 as the largest.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AtlasPirateShips;

internal sealed partial class PirateShipController : MonoBehaviour
{
    /// <summary>
    /// Returns either the drive direction unchanged or a heading fixed at WindTackAngle off the
    /// wind vector. _tackSide (0 = not tacking, 1 or -1 = current side) carries the tack between
    /// calls.
    /// </summary>
    private Vector3 ApplyWindTacking(Vector3 driveDirection, float targetDistance)
    {
        // && binds tighter than ||, so the close-quarters distance test applies only to the
        // combat-target clause; ram or boarding contact alone is enough for emergency.
        bool emergency = _ramContactMode || _boardingContactMode ||
            HasCombatTarget() && targetDistance > 0f && targetDistance <= WindTackCloseQuartersDistance;
        // GetPirateWindCruiseFactor reads this flag to decide whether the no-go-zone slowdown
        // applies.
        _windRoutingActive = !emergency;
        // In an emergency, or with no environment manager, the wind is zeroed, so the check below
        // passes the goal straight through. Otherwise the vector points opposite to GetWindDir,
        // and the tack is laid relative to it.
        Vector3 trueWind = emergency || EnvMan.instance == null
            ? Vector3.zero
            : -EnvMan.instance.GetWindDir();
        trueWind.y = 0f;
        // Having no usable wind also clears any tack in progress.
        if (trueWind.sqrMagnitude < 0.001f)
        {
            _tackSide = 0;
            return driveDirection;
        }

        trueWind.Normalize();

        // The signed angle tells which side of the wind the goal lies on.
        float offWind = Vector3.SignedAngle(trueWind, driveDirection, Vector3.up);
        // This is hysteresis: a ship that is not yet tacking starts only inside
        // WindTackEnterAngle, while one already tacking keeps its tack until the goal leaves
        // WindTackAngle.
        if (Mathf.Abs(offWind) >= (_tackSide == 0 ? WindTackEnterAngle : WindTackAngle))
        {
            _tackSide = 0;
            return driveDirection;
        }

        float now = Time.time;
        if (_tackSide == 0)
        {
            // Entering the no-go zone: hold the side we're already closest to
            // rather than arriving and instantly swinging the other way — that
            // back-and-forth is what reads as shaking.
            float heading = Vector3.SignedAngle(trueWind,
                new Vector3(transform.forward.x, 0f, transform.forward.z), Vector3.up);
            // A heading exactly on the wind (angle 0) picks side 1.
            _tackSide = heading >= 0f ? 1 : -1;
            _tackStartedAt = now;
            _plugin?.LogVerbose("Pirate ship tacking upwind (goal " +
                Mathf.Abs(offWind).ToString("0") + " deg off the wind).");
        }
        else
        {
            // Already tacking: come about only on a genuine flip (a persistent
            // opposite-side urge past a deadband), never on a passing point.
            // A flip needs both 8 seconds on the current tack and the goal at least 15 degrees on
            // the other side. Example: with _tackSide 1 and offWind -20, the product -20 is below
            // -15, so the ship comes about; at -10 it does not.
            if (now - _tackStartedAt >= WindTackMinLegSeconds && _tackSide * offWind < -WindTackOvershootAngle)
            {
                // _tackStartedAt is reset with each flip, so the minimum leg time starts over
                // after every change of tack.
                _tackSide = -_tackSide;
                _tackStartedAt = now;
                _plugin?.LogVerbose("Pirate ship came about onto the other tack.");
            }
        }

        // The result is the wind vector rotated about the up axis by WindTackAngle toward the
        // current side, not the goal direction, so the ship sails a fixed angle off the wind until
        // the tack ends.
        return Quaternion.AngleAxis(_tackSide * WindTackAngle, Vector3.up) * trueWind;
    }

    /// <summary>
    /// Gives a speed multiplier from the horizontal heading's angle to GetWindDir, rate-limited
    /// over time. Example: dot 1 gives 1, dot 0 gives 0.85, dot -1 gives 0.7, before any no-go
    /// scaling.
    /// </summary>
    private float GetPirateWindCruiseFactor()
    {
        float targetFactor = 1f;
        if (EnvMan.instance != null)
        {
            Vector3 windDir = EnvMan.instance.GetWindDir();
            windDir.y = 0f;
            Vector3 forward = transform.forward;
            forward.y = 0f;
            if (windDir.sqrMagnitude >= 0.001f && forward.sqrMagnitude >= 0.001f)
            {
                // The clamp keeps floating-point drift in the dot product inside -1..1.
                float dot = Mathf.Clamp(
                    Vector3.Dot(forward.normalized, windDir.normalized),
                    -1f,
                    1f);

                // Pirates keep their own movement model and do not have player sail
                // force surfaces. They still slow through the upwind side and the
                // no-go zone.
                targetFactor = Mathf.Lerp(0.7f, 1f, (dot + 1f) * 0.5f);
                if (_windRoutingActive)
                {
                    // InverseLerp clamps its result, so the depth is 0 before -dot reaches
                    // WindNoGoStartDot and 1 past WindNoGoFullDot, and the multiplier lies between
                    // 1 and WindNoGoSpeedFactor.
                    float upwindDepth = Mathf.InverseLerp(WindNoGoStartDot, WindNoGoFullDot, -dot);
                    targetFactor *= Mathf.Lerp(1f, WindNoGoSpeedFactor, upwindDepth);
                }
            }
        }

        // Smooth the factor so a change of heading does not change the
        // intended speed in a single step.
        float now = Time.time;
        // A negative timestamp marks the first call, which adopts the target at once instead of
        // ramping up from an unset value.
        if (_lastWindCruiseFactorUpdateAt < 0f)
        {
            _smoothedWindCruiseFactor = targetFactor;
            _lastWindCruiseFactorUpdateAt = now;
            return _smoothedWindCruiseFactor;
        }

        // Elapsed time is capped at 0.5 s, so a long gap between calls moves the factor by at most
        // that much time's worth of change.
        float elapsed = Mathf.Clamp(now - _lastWindCruiseFactorUpdateAt, 0f, 0.5f);
        _lastWindCruiseFactorUpdateAt = now;
        // 0.3 is the width of the 0.7..1 heading range, so a full swing across that range takes
        // PirateWindFullRangeResponseSeconds.
        float maxStep = (0.3f / PirateWindFullRangeResponseSeconds) * elapsed;
        _smoothedWindCruiseFactor = Mathf.MoveTowards(
            _smoothedWindCruiseFactor,
            targetFactor,
            maxStep);
        return _smoothedWindCruiseFactor;
    }

    private static float GetPirateWindCatchupFactor(float windCruiseFactor)
    {
        // Attack and turn-away manoeuvres create a deliberate gap. Sailing back
        // toward the source should reacquire speed, without granting pirates
        // speed above their original cruise profile.
        float recovery = Mathf.InverseLerp(
            0.7f,
            1f,
            Mathf.Clamp(windCruiseFactor, 0.7f, 1f));
        // Example: a cruise factor of 0.7 returns 0.85, and a factor of 1
        // returns 1. Values outside that range are clamped first, so the result stays within
        // 0.85..1.
        return Mathf.Lerp(0.85f, 1f, recovery);
    }

    /// <summary>
    /// Returns a 0..1 bonus. ramp is excess distance over the full-bonus distance, with a divisor
    /// of at least 1 so it never divides by zero. Example: excess 10, full 20, boost 1 gives ramp
    /// 0.5 and a bonus of 0.55. A negative excess clamps to ramp 0 and gives 0.1 times the boost.
    /// </summary>
    private static float GetPursuitCatchupBonus(
        float excessDistance,
        float fullBonusDistance,
        float pursuitBoostFactor)
    {
        float ramp = Mathf.Clamp01(excessDistance / Mathf.Max(1f, fullBonusDistance));

        // Even a one-rank hull difference gives a small boost immediately.
        const float minimumRankBoost = 0.1f;
        return Mathf.Lerp(minimumRankBoost, 1f, ramp) *
            Mathf.Clamp01(pursuitBoostFactor);
    }

    /// <summary>
    /// Interpolates between the hull's own top speed and one unit above the faster of hull and
    /// target, then caps the result at _pursuitSpeedCeiling. Example: hull 8, target 10, boost 0.5
    /// gives target 11 and a cap of 9.5 unless the ceiling is lower.
    /// </summary>
    private float GetPursuitSpeedCap(
        float hullMaxSpeed,
        float targetShipSpeed,
        float pursuitBoostFactor)
    {
        float target = Mathf.Max(hullMaxSpeed + 1f, targetShipSpeed + 1f);
        return Mathf.Min(
            Mathf.Lerp(hullMaxSpeed, target, Mathf.Clamp01(pursuitBoostFactor)),
            _pursuitSpeedCeiling);
    }

    /// <summary>
    /// The multiplier shrinks as hull rank grows, so small hulls get the largest relative headroom.
    /// </summary>
    private static float GetPursuitCeilingMultiplier(int hullRank)
    {
        return hullRank switch
        {
            <= 1 => 1.6f,
            2 => 1.35f,
            _ => 1.2f
        };
    }

    private bool HasCultistSpecialist()
    {
        // Unity's overloaded == treats a destroyed component as null, so a removed specialist
        // counts as absent.
        return _cultistSpecialist != null && !_cultistSpecialist.IsDead();
    }

    /// <summary>
    /// Example: ranks 1 and 3 give a parallel minimum of 7.25, so the boarding minimum is 5.25. The
    /// 2.25 floor bounds the result from below.
    /// </summary>
    private static float GetBoardingMinimumDistance(int pirateHullRank, int targetHullRank)
    {
        // Board a little inside the parallel minimum distance.
        const float boardingRadiusSafetyMargin = 2f;
        return Mathf.Max(
            2.25f,
            GetParallelMinimumDistance(pirateHullRank, targetHullRank) -
                boardingRadiusSafetyMargin);
    }

    private static float GetBoardingPreferredDistance(
        int pirateHullRank,
        int targetHullRank)
    {
        // Example: a 5.25 minimum gives a preferred boarding distance of 5.5.
        return GetBoardingMinimumDistance(pirateHullRank, targetHullRank) + 0.25f;
    }

    private static float GetParallelMinimumDistance(int pirateHullRank, int targetHullRank)
    {
        // The larger hull of the pair sets the spacing.
        int rank = Mathf.Max(pirateHullRank, targetHullRank);
        return rank switch
        {
            <= 1 => 5.5f,
            2 => 6.25f,
            3 => 7.25f,
            _ => 8f
        };
    }

    private static float GetParallelPreferredDistance(
        int pirateHullRank,
        int targetHullRank,
        bool hasCultistSpecialist)
    {
        // A live cultist specialist makes the ship hold closer: 0.45 beyond the minimum instead of
        // 0.75.
        float standoff = hasCultistSpecialist
            ? 0.45f
            : 0.75f;
        return GetParallelMinimumDistance(pirateHullRank, targetHullRank) + standoff;
    }

    private static float GetParallelMaximumFireDistance(
        int pirateHullRank,
        int targetHullRank,
        bool hasCultistSpecialist)
    {
        float preferred = GetParallelPreferredDistance(
            pirateHullRank,
            targetHullRank,
            hasCultistSpecialist);

        // With a specialist the fire range is tied to the preferred distance instead. Example: two
        // rank-2 hulls give 6.25 + 0.45 + 1.75 = 8.45, against 12.5 from the table.
        if (hasCultistSpecialist)
            return preferred + 1.75f;

        int rank = Mathf.Max(pirateHullRank, targetHullRank);
        return rank switch
        {
            <= 1 => 11.5f,
            2 => 12.5f,
            3 => 13.5f,
            _ => 14.5f
        };
    }

    /// <summary>
    /// Table of along-track collision window lengths, growing with the effective hull rank.
    /// </summary>
    private static float GetParallelCollisionAlongWindow(int effectiveHullRank)
    {
        return effectiveHullRank switch
        {
            <= 1 => 5f,
            2 => 7f,
            3 => 10f,
            _ => 12.5f
        };
    }

    private static float GetFleetSpacingRadius(int hullRank)
    {
        // Formation positions can point two spacings at each other. Keep the
        // larger hull's radius wide enough for that pair even when the ships'
        // runtime controllers are processed in opposite order.
        return hullRank switch
        {
            <= 1 => 14f,
            2 => 18f,
            3 => 24f,
            _ => 29f
        };
    }

    /// <summary>
    /// Pushes the drive direction away from fleetmates that are closer than the larger of the two
    /// ships' spacing radii. Example: rank 1 and rank 3 ships 12 apart have spacing 24, nearness
    /// 0.5, a push weight of 0.25, and a blend weight of 0.95.
    /// </summary>
    private void ApplyFleetSeparation(ref Vector3 driveDirection, int hullRank)
    {
        HashSet<PirateShipController> fleet = GetFleetMembers(_fleetId);
        // With no fleet, or a fleet of one, the direction is left unchanged.
        if (fleet == null || fleet.Count <= 1)
            return;

        Vector3 repulsion = Vector3.zero;
        float strongestNearness = 0f;
        foreach (PirateShipController other in fleet)
        {
            // Null, self, sinking and shipless members are ignored.
            if (other == null || other == this || other._sinking ||
                other._ship == null)
            {
                continue;
            }

            Vector3 toOther = other.transform.position - transform.position;
            toOther.y = 0f;
            float distance = toOther.magnitude;
            // Nearly coincident ships give no usable direction and are skipped.
            if (distance < 0.1f)
                continue;

            int otherRank = Mathf.Max(
                1,
                PirateDefinitions.GetHullRank(other._hullPrefabName));
            float desiredSpacing = Mathf.Max(
                GetFleetSpacingRadius(hullRank),
                GetFleetSpacingRadius(otherRank));
            if (distance >= desiredSpacing)
                continue;

            float nearness = 1f - Mathf.Clamp01(distance / desiredSpacing);
            strongestNearness = Mathf.Max(strongestNearness, nearness);
            // Squaring the nearness lets the closest ships dominate the sum.
            repulsion -= toOther.normalized * nearness * nearness;
        }

        // Pushes from opposite sides can cancel, in which case the direction is kept.
        if (repulsion.sqrMagnitude <= 0.001f)
            return;

        // The blend weight runs from 0.45 to 1.45 with the single strongest nearness, not the sum.
        Vector3 separated = driveDirection + repulsion.normalized * Mathf.Lerp(
            0.45f,
            1.45f,
            strongestNearness);
        separated.y = 0f;
        // If the drive direction and the push nearly cancel, the original direction stands.
        if (separated.sqrMagnitude > 0.01f)
            driveDirection = separated.normalized;
    }

    /// <summary>
    /// Minimum water depth by hull rank. IsWaterCourseSafe uses it directly, and
    /// IsBowGroundedOrTooShallow uses a fraction of it.
    /// </summary>
    private float GetMinimumNavigationDepth(int hullRank)
    {
        return hullRank switch
        {
            <= 1 => 1.15f,
            2 => 1.65f,
            3 => 2.25f,
            _ => 2.75f
        };
    }

    private bool IsDeepEnough(Vector3 point, float minimumDepth)
    {
        // Without a plugin, every point counts as deep enough.
        return _plugin == null || _plugin.GetWaterDepth(point) >= minimumDepth;
    }

    // Resolve the Leviathan component type once by name.
    private static Type GetLeviathanType()
    {
        // The resolved flag is set before the search, so a lookup that finds nothing is not
        // repeated and null is returned from then on. GetType takes a full name, so only a type
        // called Leviathan with no namespace matches.
        if (!s_leviathanTypeResolved)
        {
            s_leviathanTypeResolved = true;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type type = assembly.GetType("Leviathan", false);
                    if (type != null)
                    {
                        s_leviathanType = type;
                        break;
                    }
                }
                catch { }
            }
        }

        return s_leviathanType;
    }

    /// <summary>
    /// Walks from the collider's transform up through at most seven parents and matches either the
    /// Leviathan component or a GameObject name containing "Leviathan" in any case. The name check
    /// still works when the type lookup found nothing.
    /// </summary>
    private static bool IsLeviathanCollider(Collider collider)
    {
        if (collider == null)
            return false;

        Type leviathanType = GetLeviathanType();
        Transform current = collider.transform;
        for (int depth = 0; current != null && depth < 8; depth++, current = current.parent)
        {
            if (leviathanType != null)
            {
                try
                {
                    if (current.GetComponent(leviathanType) != null)
                        return true;
                }
                catch { }
            }

            // A missing GameObject or name becomes empty, so IndexOf always has a string to
            // search.
            string name = current.gameObject != null
                ? current.gameObject.name ?? string.Empty
                : string.Empty;
            if (name.IndexOf("Leviathan", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Refills _nearbyLeviathanBounds on the first call, after 0.3 s, or after the ship has moved 8
    /// m horizontally (64 is 8 squared). Between refreshes, callers reuse the previous list.
    /// </summary>
    private void RefreshNearbyLeviathanBounds()
    {
        // Probe again only after a timeout or once the ship has moved far enough.
        Vector3 moved = transform.position - _lastLeviathanProbePosition;
        moved.y = 0f;
        if (_hasLeviathanProbePosition && moved.sqrMagnitude < 64f &&
            Time.time < _nextLeviathanProbe)
        {
            return;
        }

        _hasLeviathanProbePosition = true;
        _lastLeviathanProbePosition = transform.position;
        _nextLeviathanProbe = Time.time + 0.3f;
        _nearbyLeviathanBounds.Clear();

        Vector3 forward = transform.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.01f)
            forward = Vector3.forward;
        forward.Normalize();

        // Searches a 92 m sphere centred 24 m ahead of the ship, on all layers and including
        // triggers. The hit count cannot exceed the buffer's length.
        int hits = Physics.OverlapSphereNonAlloc(
            transform.position + forward * 24f,
            92f,
            _leviathanProbeBuffer,
            Physics.AllLayers,
            QueryTriggerInteraction.Collide);
        for (int i = 0; i < hits; i++)
        {
            Collider collider = _leviathanProbeBuffer[i];
            // Each slot is cleared as it is read, so the shared buffer keeps no collider
            // references between probes.
            _leviathanProbeBuffer[i] = null;
            if (collider == null || !collider.enabled || !IsLeviathanCollider(collider))
                continue;

            Bounds bounds = collider.bounds;
            // Zero-size bounds give no usable footprint and are skipped.
            if (bounds.size.sqrMagnitude <= 0.01f)
                continue;

            _nearbyLeviathanBounds.Add(bounds);
        }
    }

    /// <summary>
    /// Models each Leviathan as a circle of radius equal to its larger horizontal extent plus the
    /// hull half-span, and the ship's path as a segment of length hullReach from the hull centre.
    /// Example: rank 2 with extents 10 and 6 gives radius 14.4; a Leviathan 30 ahead and 12 to the
    /// side is blocked, because the nearest path point is 12 away.
    /// </summary>
    private bool IsLeviathanCourseBlocked(Vector3 direction, int hullRank)
    {
        RefreshNearbyLeviathanBounds();

        if (_nearbyLeviathanBounds.Count == 0)
            return false;

        direction.y = 0f;
        if (direction.sqrMagnitude < 0.01f)
            return false;

        direction.Normalize();

        // Keep a rank-size proportional volume: a larger hull's path is
        // longer and wider than a small sloop's.
        float hullReach = hullRank switch
        {
            <= 1 => 46f,
            2 => 56f,
            3 => 66f,
            _ => 76f
        };
        float hullHalfSpan = hullRank switch
        {
            <= 1 => 3.2f,
            2 => 4.4f,
            3 => 5.8f,
            _ => 7.2f
        };

        Vector3 hullCenter = GetSelfHullCenterWorld();
        hullCenter.y = 0f;
        foreach (Bounds bounds in _nearbyLeviathanBounds)
        {
            Vector3 leviathanCenter = bounds.center;
            leviathanCenter.y = 0f;
            Vector3 toLeviathan = leviathanCenter - hullCenter;
            toLeviathan.y = 0f;
            float leviathanRadius =
                Mathf.Max(bounds.extents.x, bounds.extents.z) + hullHalfSpan;
            float radiusSquared = leviathanRadius * leviathanRadius;

            if (toLeviathan.sqrMagnitude <= radiusSquared)
            {
                // When already inside its bounds, only a course heading away
                // from its center is allowed.
                if (toLeviathan.sqrMagnitude <= 0.01f ||
                    Vector3.Dot(direction, toLeviathan.normalized) <= -0.1f)
                {
                    continue;
                }
                return true;
            }

            // A Leviathan behind the ship projects to 0, so its distance is measured from the hull
            // centre; one beyond the reach is measured from the segment's end.
            float along = Mathf.Clamp(
                Vector3.Dot(toLeviathan, direction),
                0f,
                hullReach
            );
            Vector3 nearestOnPath = hullCenter + direction * along;
            Vector3 toNearestPoint = leviathanCenter - nearestOnPath;
            toNearestPoint.y = 0f;
            if (toNearestPoint.sqrMagnitude <= radiusSquared)
                return true;
        }

        return false;
    }

    /// <summary>
    /// A zero direction counts as unsafe. The Leviathan test always runs, while the depth probes
    /// run only under StrictOceanOnly. The probes are the cushion point, both of its sides at 90%
    /// depth, the look-ahead point, and the centre point at 80% depth, and &amp;&amp; stops at the
    /// first shallow one.
    /// </summary>
    private bool IsWaterCourseSafe(Vector3 direction, int hullRank)
    {
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.01f)
            return false;

        direction.Normalize();

        if (IsLeviathanCourseBlocked(direction, hullRank))
            return false;

        if (_plugin == null || !_plugin.StrictOceanOnly.Value)
        {
            return true;
        }

        float minimumDepth = GetMinimumNavigationDepth(hullRank);

        float cushionDistance = hullRank switch
        {
            <= 1 => 9f,
            2 => 12f,
            3 => 15f,
            _ => 17f
        };
        float lookAheadDistance = hullRank switch
        {
            <= 1 => 22f,
            2 => 27f,
            3 => 32f,
            _ => 36f
        };

        float centreDistance = hullRank switch
        {
            <= 1 => 38f,
            2 => 44f,
            3 => 50f,
            _ => 56f
        };

        float sideHalfSpan = hullRank switch
        {
            <= 1 => 1.8f,
            2 => 2.6f,
            3 => 3.6f,
            _ => 4.5f
        };

        Vector3 origin = transform.position;
        Vector3 right = Vector3.Cross(Vector3.up, direction).normalized;
        return IsDeepEnough(
                   origin + direction * cushionDistance,
                   minimumDepth) &&
               IsDeepEnough(
                   origin + direction * cushionDistance + right * sideHalfSpan,
                   minimumDepth * 0.9f) &&
               IsDeepEnough(
                   origin + direction * cushionDistance - right * sideHalfSpan,
                   minimumDepth * 0.9f) &&
               IsDeepEnough(
                   origin + direction * lookAheadDistance,
                   minimumDepth) &&
               IsDeepEnough(
                   origin + direction * centreDistance,
                   minimumDepth * 0.8f);
    }

    /// <summary>
    /// Counts how many of three points, 22, 45 and 70 m ahead, are ocean (0..3).
    /// ApplyWaterNavigation adds it to a candidate heading's score.
    /// </summary>
    private int CountOceanSamples(Vector3 direction)
    {
        if (_plugin == null)
            return 0;

        direction.y = 0f;
        if (direction.sqrMagnitude < 0.01f)
            return 0;

        direction.Normalize();

        int samples = 0;
        if (_plugin.IsOcean(transform.position + direction * 22f))
            samples++;
        if (_plugin.IsOcean(transform.position + direction * 45f))
            samples++;
        if (_plugin.IsOcean(transform.position +
                direction * 70f))
            samples++;

        return samples;
    }

    /// <summary>
    /// Caches the course-safety and in-ocean results. It resamples on the first call, after 0.12 s,
    /// after 2 m of horizontal movement (4 is 2 squared), or when the dot product between the new
    /// and cached heading falls below 0.9961947.
    /// </summary>
    private void SamplePrimaryWaterSafety(
        Vector3 desiredDirection,
        int hullRank,
        out bool desiredCourseSafe,
        out bool currentlyOcean)
    {
        Vector3 flatDirection = desiredDirection;
        flatDirection.y = 0f;
        // A zero desired direction falls back to the ship's forward, and then to world forward if
        // that is also flat.
        flatDirection = flatDirection.sqrMagnitude < 0.01f
            ? transform.forward
            : flatDirection.normalized;
        flatDirection.y = 0f;
        if (flatDirection.sqrMagnitude < 0.01f)
            flatDirection = Vector3.forward;
        flatDirection.Normalize();

        Vector3 position = transform.position;
        Vector3 movement = position - _primaryWaterSafetyPosition;
        movement.y = 0f;
        bool movedEnough =
            !_hasPrimaryWaterSafetySample || movement.sqrMagnitude >= 4f;
        bool directionChanged =
            !_hasPrimaryWaterSafetySample ||
                Vector3.Dot(flatDirection, _primaryWaterSafetyDirection) <
                    0.9961947f;

        if (!_hasPrimaryWaterSafetySample ||
            Time.time >= _nextPrimaryWaterSafetySample ||
            movedEnough ||
            directionChanged)
        {
            _primaryWaterSafetyPosition = position;
            _primaryWaterSafetyDirection = flatDirection;
            _primaryWaterCourseSafe = IsWaterCourseSafe(flatDirection, hullRank);
            // Without a plugin, the ship counts as being in the ocean.
            _primaryWaterCurrentlyOcean =
                _plugin == null || _plugin.IsOcean(position);
            _hasPrimaryWaterSafetySample = true;
            _nextPrimaryWaterSafetySample =
                Time.time + 0.12f;
        }

        desiredCourseSafe = _primaryWaterCourseSafe;
        currentlyOcean = _primaryWaterCurrentlyOcean;
    }

    /// <summary>
    /// Probes the bow point and a point 1.5 m past it at 62% of the minimum depth. Example: rank 3
    /// needs 2.25 × 0.62 = 1.395.
    /// </summary>
    private bool IsBowGroundedOrTooShallow(int hullRank)
    {
        if (_plugin == null || _ship == null)
            return false;

        float minimumDepth = GetMinimumNavigationDepth(hullRank);
        Vector3 forward = transform.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.01f)
            return false;
        forward.Normalize();

        // A little beyond the physical bow catches contact before the hull
        // fully stops.
        Vector3 bow = GetShipBowWorld(_ship);
        float shallowLimit = minimumDepth * 0.62f;
        return !IsDeepEnough(bow, shallowLimit) ||
            !IsDeepEnough(bow + forward * 1.5f, shallowLimit);
    }

    /// <summary>
    /// Returns 1 to turn right or -1 to turn left; Cross(up, forward) is the ship's right in
    /// Unity's axes. It compares depths to each side of a point set 2 or 3.5 m behind the hull and
    /// picks the deeper side. Near-equal depths (within 0.2) defer to the obstacle's away
    /// direction, then to chance.
    /// </summary>
    private float ChooseLandRecoveryTurnSign(int hullRank)
    {
        if (_plugin == null)
            return UnityEngine.Random.value < 0.5f ? -1f : 1f;

        Vector3 forward = transform.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.01f)
            forward = Vector3.forward;
        forward.Normalize();

        Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
        float probeLead = hullRank switch
        {
            <= 1 => 4f,
            2 => 6f,
            3 => 8f,
            _ => 9.5f
        };
        Vector3 probeCentre = transform.position -
            forward * (hullRank <= 2 ? 2f : 3.5f);
        float rightDepth = _plugin.GetWaterDepth(probeCentre + right * probeLead);
        float leftDepth = _plugin.GetWaterDepth(probeCentre - right * probeLead);

        // Both sides often probe equal. Prefer the side away from the contact
        // normal, which keeps us from turning back toward the obstacle.
        if (Mathf.Abs(rightDepth - leftDepth) < 0.2f && _worldObstacleAwayDirection.sqrMagnitude > 0.01f)
        {
            float side = Vector3.Dot(_worldObstacleAwayDirection, right);
            if (Mathf.Abs(side) > 0.1f)
                return side >= 0f ? 1f : -1f;
        }

        // With no useful preference, pick a side at random.
        if (Mathf.Abs(rightDepth - leftDepth) < 0.2f)
            return UnityEngine.Random.value < 0.5f ? -1f : 1f;

        return rightDepth >= leftDepth ? 1f : -1f;
    }

    /// <summary>
    /// Returns true while a recovery window is active, and applies reverse propulsion on each such
    /// call. A window lasts 2.75 s and, while contact or shallowness persists, is pushed out to 0.8
    /// s ahead whenever under 0.55 s remain. A 0.45 s cooldown follows each window.
    /// </summary>
    private bool TryApplyLandRecovery(
        int hullRank,
        float normalAcceleration)
    {
        if (_body == null || _body.isKinematic || _ship == null)
            return false;

        // A world-obstacle contact or a grounded bow starts a reverse extraction.
        bool obstacleRecovery = Time.time < _worldObstacleContactUntil;
        bool shallowBowRecovery = IsBowGroundedOrTooShallow(hullRank);
        bool alreadyActive = Time.time < _landRecoveryUntil;

        // The cooldown begins only once the recovery window is finished.
        if (!alreadyActive && _landRecoveryStartedAt >= 0f)
        {
            // Resetting the start time to -1 makes the cooldown start only once per finished
            // window.
            _landRecoveryStartedAt = -1f;
            _landRecoveryCooldownUntil = Time.time + 0.45f;
        }

        if (!alreadyActive && (obstacleRecovery || shallowBowRecovery) &&
            Time.time >= _landRecoveryCooldownUntil)
        {
            Vector3 currentVelocity = _body.linearVelocity;
            currentVelocity.y = 0f;
            Vector3 forward = transform.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude < 0.01f
                ? Vector3.forward
                : forward.normalized;
            float forwardSpeed = Vector3.Dot(currentVelocity, forward);

            // A shallow bow that still makes good headway is not yet stuck.
            if (obstacleRecovery || forwardSpeed < 1.65f)
            {
                _landRecoveryStartedAt = Time.time;
                _landRecoveryUntil = Time.time + 2.75f;

                // Remember where the contact happened, so a repeated hit nearby
                // alternates the detour side.
                Vector3 retreatProbeOrigin = obstacleRecovery
                    ? _worldObstacleContactPoint
                    : transform.position + forward * (hullRank switch
                    {
                        <= 1 => 2.5f,
                        2 => 4.5f,
                        3 => 7f,
                        _ => 9f
                    });
                // A repeat within 30 s and 20 m (400 is 20 squared) of the previous detour point
                // counts up repeats and flips the side on every second one. Example: repeat 1
                // keeps the side, repeat 2 flips it, repeat 3 keeps it.
                if (Time.time - _lastLandRecoveryAt < 30f &&
                    new Vector2(
                        retreatProbeOrigin.x - _obstacleDetourPoint.x,
                        retreatProbeOrigin.z - _obstacleDetourPoint.z
                    ).sqrMagnitude < 400f)
                {
                    _obstacleDetourRepeats++;
                    if (_obstacleDetourRepeats % 2 == 0)
                        _obstacleDetourSign = -_obstacleDetourSign;
                    _landRecoveryTurnSign = _obstacleDetourSign;
                }
                else
                {
                    _obstacleDetourRepeats = 0;
                    _landRecoveryTurnSign = ChooseLandRecoveryTurnSign(hullRank);
                    _obstacleDetourSign = _landRecoveryTurnSign;
                }
                _obstacleDetourPoint = retreatProbeOrigin;
                // The detour outlasts the 2.75 s reverse window by ObstacleDetourSeconds, so
                // ApplyObstacleDetour keeps steering around the point afterwards.
                _obstacleDetourUntil = Time.time + 2.75f + ObstacleDetourSeconds;
                _lastLandRecoveryAt = Time.time;
                // Zeroing the cache and the check time forces ApplyWaterNavigation to run a fresh
                // candidate search on its next call.
                _cachedNavigationCourseDirection = Vector3.zero;
                _nextNavigationCourseCheck = 0f;

                _plugin?.LogVerbose(string.Concat(
                    "Pirate ship entered reverse land recovery; hull=", _hullPrefabName,
                    " contact=", obstacleRecovery.ToString(),
                    obstacleRecovery ? " (" + _worldObstacleContactName + ")" : string.Empty,
                    " shallowBow=", shallowBowRecovery.ToString(),
                    " detour=", _obstacleDetourSign > 0f ? "right" : "left",
                    _obstacleDetourRepeats > 0 ? " retry " +
                        _obstacleDetourRepeats : string.Empty, "."));
                // Marking the window active lets propulsion begin in this same call.
                alreadyActive = true;
            }
        }

        if (!alreadyActive)
            return false;

        // Keep recovering while the contact or the shallow bow persists.
        if ((obstacleRecovery || shallowBowRecovery) &&
            _landRecoveryUntil - Time.time < 0.55f)
        {
            _landRecoveryUntil = Time.time + 0.8f;
        }

        // Start with a gentle yaw and turn harder once the hull has backed off.
        float active = Time.time - _landRecoveryStartedAt;
        // Yaw stays at 0.1 early on and switches to 0.42 once 0.35
        // seconds have passed.
        ApplyReversePropulsion(
            hullRank,
            normalAcceleration,
            _landRecoveryTurnSign,
            active < 0.35f ? 0.1f : 0.42f,
            obstacleRecovery);
        return true;
    }

    /// <summary>
    /// Drives forward speed toward -maxReverseSpeed within one fixed step, clamped to
    /// maxReverseForce. Example: rank 2 at +0.5 with a 0.02 s step asks for -107.5, which clamps to
    /// -2.5 for a shallow bow.
    /// </summary>
    private void ApplyReversePropulsion(
        int hullRank,
        float normalAcceleration,
        float turnSign,
        float yawStrength,
        bool pushAwayFromObstacle)
    {
        Vector3 velocity = _body.linearVelocity;
        Vector3 horizontalVelocity = new(velocity.x, 0f, velocity.z);
        Vector3 forward = transform.forward;
        forward.y = 0f;
        forward = forward.sqrMagnitude < 0.01f
            ? Vector3.forward
            : forward.normalized;
        Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
        float forwardSpeed = Vector3.Dot(horizontalVelocity, forward);
        float sideSpeed = Vector3.Dot(horizontalVelocity, right);

        float maxReverseSpeed = hullRank switch
        {
            <= 1 => 1.25f,
            2 => 1.65f,
            3 => 2.1f,
            _ => 2.35f
        };

        // Obstacle contacts get a stronger reverse than a plain shallow bow.
        float maxReverseForce = pushAwayFromObstacle
            ? Mathf.Max(5.5f, normalAcceleration * 0.95f)
            : 2.5f;
        float correctiveForce = Mathf.Clamp(
            (-maxReverseSpeed - forwardSpeed) / Mathf.Max(0.001f, Time.fixedDeltaTime),
            -maxReverseForce,
            maxReverseForce);
        _body.AddForce(forward * correctiveForce, ForceMode.Acceleration);

        // Also push along the measured obstacle normal.
        if (pushAwayFromObstacle && _worldObstacleAwayDirection.sqrMagnitude > 0.01f)
            _body.AddForce(
                _worldObstacleAwayDirection * 2.4f,
                ForceMode.Acceleration);

        // Damp any sideways slide.
        float sideForce = Mathf.Clamp(-sideSpeed * 1.4f, -2.8f, 2.8f);
        _body.AddForce(right * sideForce, ForceMode.Acceleration);

        // This is a proportional yaw controller: it targets turnSign × yawStrength of angular
        // velocity with gain 2.8, clamped to ±1.35.
        float yawError = turnSign * yawStrength - _body.angularVelocity.y;
        _body.AddTorque(
            Vector3.up * Mathf.Clamp(yawError * 2.8f, -1.35f, 1.35f),
            ForceMode.Acceleration);

        // The sails stop, and the recorded desired velocity is cleared while reverse thrust is
        // applied directly.
        SetSailMode((int)Ship.Speed.Stop);
        _lastDesiredHorizontalSpeed = Mathf.Max(maxReverseSpeed, horizontalVelocity.magnitude);
        _lastDesiredHorizontalVelocity = Vector3.zero;
        _hasDesiredHorizontalVelocity = false;
    }

    /// <summary>
    /// Steers around the last recovery contact. Its no-go circle has a radius set by hull rank plus
    /// 4 for each repeat, up to three repeats. Example: rank 1 with no repeats at 12 m gives radius
    /// 6 and a half-angle of 30°, so a goal 10° off the contact direction becomes the contact
    /// direction turned 30° toward the detour side.
    /// </summary>
    private Vector3 ApplyObstacleDetour(Vector3 direction, int hullRank)
    {
        // A detoured heading is completely retired once the bow has cleared
        // the obstacle. Otherwise a prior slalom would follow the battle target
        // around/past the rock indefinitely, preventing attack.
        if (Time.time >= _obstacleDetourUntil)
            return direction;

        Vector3 toContact = _obstacleDetourPoint - transform.position;
        toContact.y = 0f;
        float distance = toContact.magnitude;

        // Use approximate hull half-width plus a small safety margin as a
        // circular no-go zone around the contact. Repeated contacts at the
        // same spot widen the margin.
        float safetyRadius = hullRank switch
        {
            <= 1 => 6f,
            2 => 8f,
            3 => 11f,
            _ => 13f
        } + 4f * Mathf.Min(_obstacleDetourRepeats, 3);

        // Once the ship is 30 m past the circle, the detour expires for later calls as well.
        if (distance > safetyRadius + 30f)
        {
            _obstacleDetourUntil = -1f;
            return direction;
        }

        // Otherwise steer along a tangent of the circular safety zone: just
        // enough lateral clearance, but still toward the goal.
        if (distance < 0.5f)
            return direction;

        Vector3 contactDir = toContact / distance;
        // Inside the circle the half-angle is 90°, so the ship steers perpendicular to the
        // contact. Outside, asin(r/d) gives the tangent angle.
        float halfAngle = distance <= safetyRadius
            ? 90f
            : Mathf.Asin(safetyRadius / distance) * Mathf.Rad2Deg;

        // Goals already outside the tangent cone pass unchanged.
        if (Vector3.Angle(direction, contactDir) >= halfAngle)
            return direction;

        Vector3 detoured = Quaternion.AngleAxis(
            _obstacleDetourSign * halfAngle,
            Vector3.up
        ) * contactDir;
        detoured.y = 0f;
        return detoured.sqrMagnitude < 0.01f
            ? direction
            : detoured.normalized;
    }

    /// <summary>
    /// Returns the heading to steer and may reduce desiredSpeed. The wanted course is used directly
    /// when its sample is safe and the ship is in combat, in the ocean, or strict mode is off.
    /// Otherwise each safe NavigationAngles candidate is scored by alignment (×34 in combat, ×18
    /// otherwise), minus 0.025 per degree turned. Example: a 30° non-combat candidate scores 15.59
    /// - 0.75 = 14.84.
    /// </summary>
    private Vector3 ApplyWaterNavigation(
        Vector3 desiredDirection,
        ref float desiredSpeed,
        int hullRank)
    {
        if (_plugin == null)
            return desiredDirection;

        bool strictWater = _plugin.StrictOceanOnly.Value;
        desiredDirection.y = 0f;
        desiredDirection = desiredDirection.sqrMagnitude < 0.01f
            ? transform.forward
            : desiredDirection.normalized;

        bool combatCourse = HasCombatTarget() && _targetShip != null && _targetShip != _ship;
        SamplePrimaryWaterSafety(
            desiredDirection,
            hullRank,
            out bool desiredCourseSafe,
            out bool currentlyOcean);
        // Combat skips the in-ocean requirement but not the course-safety check itself.
        if (desiredCourseSafe && (combatCourse || currentlyOcean || !strictWater))
        {
            _cachedNavigationCourseDirection = desiredDirection;
            return desiredDirection;
        }

        // The candidate search is costly. Keep the previous heading for a
        // short interval.
        if (Time.time < _nextNavigationCourseCheck &&
            _cachedNavigationCourseDirection.sqrMagnitude > 0.01f)
        {
            return _cachedNavigationCourseDirection;
        }

        _nextNavigationCourseCheck = Time.time +
            0.38f;

        Vector3 chosen = desiredDirection;
        float bestScore = float.MinValue;
        bool foundSafe = false;

        foreach (float angle in NavigationAngles)
        {
            Vector3 candidate = Quaternion.AngleAxis(angle, Vector3.up) * desiredDirection;
            candidate.y = 0f;
            if (candidate.sqrMagnitude < 0.01f)
                continue;

            candidate.Normalize();
            if (!IsWaterCourseSafe(candidate, hullRank))
                continue;

            foundSafe = true;
            float score = Vector3.Dot(candidate, desiredDirection) *
                (combatCourse ? 34f : 18f) -
                Mathf.Abs(angle) * 0.025f;

            // Off the ocean in strict mode outside combat, each ocean sample adds 24, so up to 72,
            // which can outweigh alignment and draws the ship back to open water.
            if (strictWater && !combatCourse && !currentlyOcean)
                score += CountOceanSamples(candidate) * 24f;

            if (score > bestScore)
            {
                bestScore = score;
                chosen = candidate;
            }
        }

        if (!foundSafe)
        {
            // No candidate heading has clear water: back off along the
            // reverse of our heading at a crawl.
            desiredSpeed *= 0.2f;
            chosen = -transform.forward;
            chosen.y = 0f;
            if (chosen.sqrMagnitude < 0.01f)
                chosen = -desiredDirection;
            chosen.Normalize();
        }
        else if (!desiredCourseSafe)
        {
            // Detours remain possible, but visibly trim speed.
            desiredSpeed *= 0.58f;
        }
        else if (strictWater && !combatCourse && !currentlyOcean)
        {
            // Off the ocean, slow down while heading back toward it.
            desiredSpeed *= 0.82f;
        }

        // The chosen heading is cached and returned for the next 0.38 s without a new search.
        _cachedNavigationCourseDirection = chosen;
        return chosen;
    }
}
