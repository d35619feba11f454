/*
 * Places and configures pirate encounters around a target player. Chance tables choose between
 * battles and fleets. Position builders find ocean points for groups and formations,
 * FindEncounterInitialHeading picks each ship's first course, and TrySpawnPirateShip instantiates
 * a hull and writes its pirate state into the ZDO. The heading picker and the spawn call share the
 * _pendingLane fields, so a spawn must follow its heading call before another heading call
 * overwrites them; _lastSpawnPointBehind steers both the lane choice and the roam timer. The
 * cleanup methods destroy loaded pirates, sweep unloaded pirate ZDOs on the server, suspend
 * automatic spawning and relay the order to peers over a routed RPC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AtlasPirateShips
{
    public sealed partial class AtlasPirateShipsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Marks at most one ship of a freshly spawned group for boarding. A single roll against
        /// BoardingBehaviorChance decides for the whole group. Example: with chance 0.3, a roll of
        /// 0.25 picks one random networked ship, while a roll of 0.3 or more leaves every ship
        /// unmarked.
        /// </summary>
        private void AssignBoardingRoleForSpawnedGroup(List<Ship> spawnedShips)
        {
            if (spawnedShips == null || spawnedShips.Count == 0 || BoardingBehaviorChance == null)
            {
                return;
            }

            // Settings outside 0..1 are clamped, so 1.5 behaves like 1 and any negative value
            // turns boarding off.
            float chance = Mathf.Clamp01(BoardingBehaviorChance.Value);
            if (chance <= 0f || UnityEngine.Random.value >= chance)
            {
                return;
            }

            // Only ships with a live ZDO can carry the role flag, so null and non-networked
            // entries are dropped before the pick.
            var candidates = spawnedShips.Where(ship =>
                ship != null &&
                ship.GetComponent<ZNetView>() != null &&
                ship.GetComponent<ZNetView>().GetZDO() != null).ToList();
            if (candidates.Count == 0)
            {
                return;
            }

            Ship selected = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            ZNetView view = selected.GetComponent<ZNetView>();
            // The ZDO is fetched again for the chosen ship, and nothing is written if it is
            // missing.
            ZDO zdo = view == null ? null : view.GetZDO();
            if (zdo == null)
            {
                return;
            }

            // The flag is stored on the ZDO rather than in a local field, so it is part of the
            // ship's networked state.
            zdo.Set(PirateBoardingRoleKey, true);
            // The log falls back to the prefab name when the ZDO has no stored hull name.
            LogVerbose("Boarding role selected for pirate " + FriendlyDebugName(zdo.GetString(PirateHullKey, Utils.GetPrefabName(selected.gameObject))) + " (boarding group roll " + (chance * 100f).ToString("0.#") + "%).");
        }

        /// <summary>
        /// Spawns two or three rival fleets, each crewed from a different candidate, and succeeds
        /// only if every fleet spawns. If any fleet fails, the fleets already spawned are destroyed
        /// and spawnedShips is left empty. Tiers below 2 never produce a battle.
        /// </summary>
        private bool TrySpawnPirateBattleEncounter(Vector3 center, Player target, int tier, bool rareHigherHull, out List<Ship> spawnedShips)
        {
            spawnedShips = new List<Ship>();
            if (tier < 2)
            {
                return false;
            }

            // Each group takes its own entry from the shuffled list, so at least two distinct
            // candidates are needed.
            List<string> candidates = PirateDefinitions.GetBattleCrewCandidates(tier);
            if (candidates.Count < 2)
            {
                return false;
            }

            // A battle stages two or, less often, three rival groups in
            // view of each other and never falls back to a single ship.
            int groupCount = Mathf.Min(UnityEngine.Random.value < 0.7f ? 2 : 3, candidates.Count);
            List<Vector3> centers;
            // The Min with candidates.Count cannot push groupCount below 2 here, because the list
            // already has at least two entries. A null target makes TryBuildPirateBattleCenters
            // fail.
            if (groupCount < 2 || !TryBuildPirateBattleCenters(center, target, groupCount, out centers))
            {
                return false;
            }

            // Fisher–Yates shuffle: each pass swaps index i with a random index in 0..i. Group i
            // then uses entry i, so the groups always get distinct, randomly chosen factions.
            for (int i = candidates.Count - 1; i > 0; i--)
            {
                int swap = UnityEngine.Random.Range(0, i + 1);
                string value = candidates[i];
                candidates[i] = candidates[swap];
                candidates[swap] = value;
            }

            // With rareHigherHull set, exactly one random group gets the higher-hull flag; -1
            // matches no group index.
            int higherHullIndex = rareHigherHull ? UnityEngine.Random.Range(0, groupCount) : -1;
            for (int i = 0; i < groupCount; i++)
            {
                // Each group's first heading points from its own center back toward the encounter
                // center, so the groups converge. A group within 0.1 m of the center gets a random
                // ocean heading instead.
                Vector3 interceptHeading = center - centers[i];
                interceptHeading.y = 0f;
                if (interceptHeading.sqrMagnitude < 0.01f)
                {
                    interceptHeading = FindInitialSearchHeading(centers[i]);
                }
                else
                {
                    interceptHeading.Normalize();
                }

                List<Ship> group;
                // Each group rolls its own size of two or three ships, independently of the
                // player's hull rank.
                if (!TrySpawnFleetEncounter(centers[i], target, tier, i == higherHullIndex, out group, candidates[i], interceptHeading, true, RollBattleFleetShipCount()))
                {
                    // Rollback: ships from earlier groups are destroyed over the network so a
                    // half-built battle never stays in the world. The failing group's ships were
                    // never added to spawnedShips.
                    foreach (Ship ship in spawnedShips)
                    {
                        if (ship != null)
                        {
                            DestroyNetworkObject(ship.gameObject);
                        }
                    }
                    spawnedShips.Clear();
                    return false;
                }

                spawnedShips.AddRange(group);
            }

            // Only the first groupCount shuffled entries are logged, because those are the
            // factions that were actually used.
            Logger.LogInfo("Spawned pirate battle: " + groupCount + " fleets, tier " + tier + ", factions [" +
                string.Join(", ", candidates.Take(groupCount).Select(NormalizePirateFaction).ToArray()) + "].");
            return true;
        }

        /// <summary>
        /// Places count group centers on an arc around the player at one radius, fanned
        /// symmetrically about the bearing from the player to the encounter. A tested line is
        /// accepted only when every center is in ocean at least 70 m from player ships and every
        /// pair is within maxSeparation. Otherwise the next spacing is tried, and then the same
        /// spacings shifted sideways.
        /// </summary>
        private bool TryBuildPirateBattleCenters(Vector3 encounterCenter, Player target, int count, out List<Vector3> centers)
        {
            centers = new List<Vector3>();
            if (target == null || count < 2)
            {
                return false;
            }

            Vector3 playerPosition = target.transform.position;
            Vector3 toEncounter = encounterCenter - playerPosition;
            toEncounter.y = 0f;
            if (toEncounter.sqrMagnitude < 0.01f)
            {
                // An encounter directly over the player uses world forward as its bearing.
                toEncounter = Vector3.forward;
            }
            toEncounter.Normalize();

            // With these clamps maxDistance is always at least 10 m beyond minDistance and never
            // above 260 m.
            float minDistance = Mathf.Clamp(SpawnDistanceMin.Value, 70f, 250f);
            float maxDistance = Mathf.Clamp(SpawnDistanceMax.Value, minDistance + 10f, 260f);
            // The radius is the player-to-encounter distance, raised to at least 62% of the way
            // from min to max and then kept in range. Example: min 100 and max 200 give a floor of
            // 162, so an encounter 130 m away is placed at 162 m and one 230 m away at 200 m.
            float playerRadius = Mathf.Clamp(
                Mathf.Max(HorizontalDistance(playerPosition, encounterCenter), Mathf.Lerp(minDistance, maxDistance, 0.62f)),
                minDistance,
                maxDistance);
            float waterLevel = GetWaterLevel(playerPosition.y);
            // Scene ships are gathered once and reused for every clearance test in the loop.
            Ship[] sceneShips = Object.FindObjectsByType<Ship>(FindObjectsSortMode.None);
            float[] spacingAttempts = count == 2
                // Angular spacings between the groups, tried in turn;
                // the second pass shifts the whole line sideways.
                ? new[] { 70f, 64f, 76f, 58f }
                : new[] { 38f, 34f, 42f, 30f };
            // Eight lines are tested: indices 0-3 use the four spacings unshifted, and 4-7 repeat
            // them with a 10 degree shift.
            for (int testedLine = 0; testedLine < spacingAttempts.Length * 2; testedLine++)
            {
                centers.Clear();
                float spacing = spacingAttempts[testedLine % spacingAttempts.Length];
                float sideShift = testedLine >= spacingAttempts.Length ? 10f : 0f;
                bool ok = true;
                for (int i = 0; i < count; i++)
                {
                    // Offsets are centred on the bearing. Example: three groups at 38 degrees get
                    // -38, 0 and 38, two groups at 70 get -35 and 35, and the shifted pass adds 10
                    // to each.
                    float offset = (i - (count - 1f) * 0.5f) * spacing + sideShift;
                    Quaternion rotation = Quaternion.AngleAxis(offset, Vector3.up);
                    Vector3 direction = rotation * toEncounter;
                    Vector3 center = playerPosition + direction.normalized * playerRadius;
                    // Centers sit half a metre above the water level sampled at the player's
                    // height.
                    center.y = waterLevel + 0.5f;
                    if (!IsOcean(center) || !IsSpawnClearOfPlayerShips(center, 70f, sceneShips))
                    {
                        ok = false;
                        break;
                    }
                    centers.Add(center);
                }

                if (!ok || centers.Count != count)
                {
                    continue;
                }

                // Pair limit: the battle aggro radius (floored at 120) minus 10 m. Example: a
                // radius of 150 gives 140 m, and any radius up to 120 gives 110 m. Two centers are
                // 2·radius·sin(angle/2) apart, so at radius 162 and 70 degrees they are about 186
                // m apart and pass only if the limit is at least that.
                float maxSeparation = Mathf.Max(100f, Mathf.Max(120f, PirateBattleAggroRadius.Value) - 10f);
                bool close = true;
                for (int i = 0; i < centers.Count && close; i++)
                {
                    for (int j = i + 1; j < centers.Count; j++)
                    {
                        if (HorizontalDistance(centers[i], centers[j]) > maxSeparation)
                        {
                            close = false;
                            break;
                        }
                    }
                }

                if (close)
                {
                    return true;
                }
            }

            // All eight lines failed; the list is cleared so callers never receive a partial set
            // of centers.
            centers.Clear();
            return false;
        }

        /// <summary>
        /// Returns per-tier battle and fleet probabilities, scaled by the config chances and the
        /// difficulty multiplier, then scaled down together so their sum stays at or below 0.9.
        /// Tier is clamped to 1..7, and every tier from 4 up uses 1. Example: tier 2 with both
        /// config chances at 1 and a multiplier of 1 starts at 0.4 and 0.72; the sum 1.12 is scaled
        /// by 0.9/1.12 to about 0.32 and 0.58.
        /// </summary>
        private void GetNaturalEncounterTypeChances(int tier, out float battleChance, out float fleetChance)
        {
            switch (Mathf.Clamp(tier, 1, 7))
            {
                case 1:
                    battleChance = 0f;
                    fleetChance = 0f;
                    break;
                case 2:
                    battleChance = 0.4f;
                    fleetChance = 0.72f;
                    break;
                case 3:
                    battleChance = 0.8f;
                    fleetChance = 0.88f;
                    break;
                default:
                    battleChance = 1f;
                    fleetChance = 1f;
                    break;
            }

            // A disabled or null battle toggle forces the battle chance to zero at every tier.
            battleChance = EnablePirateBattles != null && EnablePirateBattles.Value
                ? Mathf.Clamp01(PirateBattleChance.Value) * battleChance
                : 0f;
            // Tier 1 keeps a small fixed fleet chance.
            fleetChance = EnableFleetSpawns != null && EnableFleetSpawns.Value
                ? tier <= 1
                    ? 0.1f
                    : Mathf.Clamp01(FleetSpawnChance.Value) * fleetChance
                : 0f;
            // The multiplier is applied after the config chances, and each result is clamped to 1
            // before the sum check.
            float difficultyMultiplier = DifficultyGroupChanceMultiplier;
            battleChance = Mathf.Clamp01(battleChance * difficultyMultiplier);
            fleetChance = Mathf.Clamp01(fleetChance * difficultyMultiplier);

            float combinedChance = battleChance + fleetChance;
            // Both chances shrink by the same factor, so their ratio is kept when the 0.9 cap
            // applies.
            if (combinedChance > 0.9f)
            {
                battleChance = battleChance * (0.9f / combinedChance);
                fleetChance = fleetChance * (0.9f / combinedChance);
            }
        }

        /// <summary>
        /// Fleet size grows with the player's hull rank. Rank 1 or lower always gives 2 ships. Rank
        /// 2 gives 2 on rolls below 0.8 and 3 otherwise. Rank 3 and up gives 2 below 0.6, 3 below
        /// 0.9 and 4 otherwise.
        /// </summary>
        private static int RollFleetShipCount(int playerHullRank)
        {
            float roll = UnityEngine.Random.value;
            if (playerHullRank <= 1)
            {
                return 2;
            }
            if (playerHullRank == 2)
            {
                return roll < 0.8f ? 2 : 3;
            }
            return roll < 0.6f ? 2 : (roll < 0.9f ? 3 : 4);
        }

        private static int RollBattleFleetShipCount()
        {
            return UnityEngine.Random.value < 0.7f ? 2 : 3;
        }

        /// <summary>
        /// Uses the rank of the player's current ship prefab. When there is no ship, or its prefab
        /// has no positive rank, the tier's fallback rank is used.
        /// </summary>
        private int GetPlayerHullRank(Player target, int tier)
        {
            Ship playerShip = PirateReflection.GetPlayerShip(target);
            int playerRank = PirateDefinitions.GetHullRank(playerShip == null ? string.Empty : Utils.GetPrefabName(playerShip.gameObject));
            if (playerRank <= 0)
            {
                playerRank = PirateDefinitions.GetFallbackHullRankForTier(tier);
            }
            return playerRank;
        }

        /// <summary>
        /// The vision radius is the configured base (at least 50 m) plus 10 m for each hull rank
        /// above 1, times the difficulty detection multiplier. Example: base 80, rank 3 and
        /// multiplier 1 give 100 m. No ship, or an unranked hull, counts as rank 1.
        /// </summary>
        internal float GetPlayerAggroVisionRadius(Player target)
        {
            float baseRadius = Mathf.Max(50f, AggroVisionRadius.Value);
            Ship playerShip = PirateReflection.GetPlayerShip(target);
            int hullRank = PirateDefinitions.GetHullRank(playerShip == null ? string.Empty : Utils.GetPrefabName(playerShip.gameObject));
            if (hullRank <= 0)
            {
                hullRank = 1;
            }

            return (baseRadius + Mathf.Max(0, hullRank - 1) * 10f) * DifficultyDetectionMultiplier;
        }

        /// <summary>
        /// Only ranks 1 and 2 have a configurable reduction; every other rank returns 0, and
        /// negative settings clamp to 0.
        /// </summary>
        internal float GetHullHearingReduction(int hullRank)
        {
            ConfigEntry<float> entry = hullRank == 1
                ? RaftHearingReduction
                : hullRank == 2 ? KarveHearingReduction : null;
            return entry == null ? 0f : Mathf.Max(0f, entry.Value);
        }

        /// <summary>
        /// Lays out count ships in a fixed formation around center, turned by the direction to the
        /// target, which must not be null. Counts 2 and 3 have their own layouts; any other count
        /// uses the four-slot layout and succeeds only when count is 4. With avoidExistingPirates
        /// set, every slot must also be 35 m clear of pirate ships.
        /// </summary>
        private bool TryBuildFleetPositions(Vector3 center, Player target, int count, out List<Vector3> positions,
            bool avoidExistingPirates = false)
        {
            positions = new List<Vector3>();
            Ship[] sceneShips = Object.FindObjectsByType<Ship>(FindObjectsSortMode.None);
            // This vector runs from the center toward the player on the water plane, and the side
            // axis is perpendicular to it.
            Vector3 away = target.transform.position - center;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f)
            {
                away = Vector3.forward;
            }
            away.Normalize();
            Vector3 sideAxis = Vector3.Cross(Vector3.up, away).normalized;
            Vector2[] offsets;
            switch (count)
            {
                case 3:
                    // Each offset is (side, toward-player) in metres, so a negative y places a
                    // ship behind the front pair, on the side away from the player.
                    offsets = new[] { new Vector2(-22f, 0f), new Vector2(22f, 0f), new Vector2(0f, -22f) };
                    break;
                case 2:
                    offsets = new[] { new Vector2(-16f, 0f), new Vector2(16f, 0f) };
                    break;
                default:
                    offsets = new[] { new Vector2(-28f, 0f), new Vector2(28f, 0f), new Vector2(-12f, -26f), new Vector2(12f, -26f) };
                    break;
            }

            float waterLevel = GetWaterLevel(center.y);
            // Try twelve rotations of the formation at each of three
            // spacings until every ship sits in clear ocean water.
            float[] spacingAttempts = new[] { 1f, 0.8f, 0.65f };
            // 36 attempts: attempt / 12 picks the spacing scale and attempt % 12 picks the
            // rotation in 30 degree steps. Example: attempt 17 uses scale 0.8 and a 150 degree
            // turn.
            for (int attempt = 0; attempt < 12 * spacingAttempts.Length; attempt++)
            {
                positions.Clear();
                float spacingScale = spacingAttempts[attempt / 12];
                Quaternion fleetRotation = Quaternion.AngleAxis((attempt % 12) * 30f, Vector3.up);
                Vector3 sideStep = fleetRotation * sideAxis;
                Vector3 toward = fleetRotation * away;
                bool blocked = false;
                foreach (Vector2 offset in offsets)
                {
                    Vector3 position = center + sideStep * (offset.x * spacingScale) + toward * (offset.y * spacingScale);
                    // Every slot is placed half a metre above the water level sampled at the
                    // center's height.
                    position.y = waterLevel + 0.5f;
                    // All hulls of the formation rotate and scale together.
                    if (!IsOcean(position) || !IsSpawnClearOfPlayerShips(position, 65f, sceneShips) ||
                        (avoidExistingPirates && !IsSpawnClearOfPirateShips(position, 35f, sceneShips)))
                    {
                        blocked = true;
                        break;
                    }
                    positions.Add(position);
                }

                if (!blocked && positions.Count == count)
                {
                    if (spacingScale < 1f)
                    {
                        LogVerbose("Pirate fleet formation placed at " + (spacingScale * 100f).ToString("0") + "% spacing to fit in Ocean water.");
                    }
                    return true;
                }
            }

            positions.Clear();
            return false;

        }

        /// <summary>
        /// Picks a new ship's first heading by falling through four stages: lane intercept, course
        /// matching, toward-or-crossing, then a widening sweep. A heading is accepted only when
        /// TryOceanHeading passes it. A null target, or one standing on the origin, gets a random
        /// search heading at once, and those early exits leave the _pendingLane fields as they
        /// were.
        /// </summary>
        private Vector3 FindEncounterInitialHeading(Vector3 origin, Player target)
        {
            if (target == null)
            {
                return FindInitialSearchHeading(origin);
            }

            Vector3 toPlayer = target.transform.position - origin;
            toPlayer.y = 0f;
            if (toPlayer.sqrMagnitude < 0.01f)
            {
                return FindInitialSearchHeading(origin);
            }
            toPlayer.Normalize();

            // Reset the lane-intercept channel. A lane result is read
            // by the spawn method right after this returns.
            _pendingLaneValid = false;

            Vector3 meetPoint;
            Vector3 laneBack;
            // First choice: head for a point on the player's course
            // ahead of them.
            if (!_lastSpawnPointBehind && TryComputeLaneIntercept(origin, target, out meetPoint, out laneBack))
            {
                Vector3 toMeet = meetPoint - origin;
                toMeet.y = 0f;
                if (toMeet.sqrMagnitude > 1f)
                {
                    toMeet.Normalize();
                    float primaryOffset = UnityEngine.Random.Range(-8f, 8f);
                    // The random primary offset is tried first, then fixed offsets that widen by
                    // 10 degrees on alternating sides up to ±30.
                    float[] offsetFallbacks = { primaryOffset, 10f, -10f, 20f, -20f, 30f, -30f };
                    for (int i = 0; i < offsetFallbacks.Length; i++)
                    {
                        Vector3 laneHeading;
                        if (TryOceanHeading(origin, toMeet, offsetFallbacks[i], out laneHeading))
                        {
                            // The four lane fields are set together, and only when a lane heading
                            // is accepted.
                            _pendingLaneValid = true;
                            _pendingLaneMeet = meetPoint;
                            _pendingLaneBack = laneBack;
                            _pendingLaneHeading = laneHeading;
                            LogVerbose("Pirate spawn heading: lane intercept, meeting the player's course " +
                                HorizontalDistance(meetPoint, target.transform.position).ToString("0") +
                                " m ahead of them (heading offset " + offsetFallbacks[i].ToString("0") + " deg).");
                            return laneHeading;
                        }
                    }
                }
            }

            // Second choice: about one spawn in five, when the player is
            // moving, sails along the player's own course.
            Vector3 playerCourse;
            // A single roll drives two choices. At 0.8 and above it tries course matching. Below
            // 0.4 the third stage heads toward the player, and otherwise it crosses. For example,
            // a roll of 0.9 whose course test fails crosses the player's bearing.
            float speedMatchRoll = UnityEngine.Random.value;
            if (speedMatchRoll >= 0.8f &&
                TryGetPlayerCourse(target, 5f, out playerCourse))
            {
                for (int i = 0; i < 8; i++)
                {
                    float speedMatchOffset = UnityEngine.Random.Range(-30f, 30f);
                    Vector3 courseHeading;
                    if (TryOceanHeading(origin, playerCourse, speedMatchOffset, out courseHeading))
                    {
                        LogVerbose("Pirate spawn heading: along the player's course at " + speedMatchOffset.ToString("F0") + " deg (the player will catch up).");
                        return courseHeading;
                    }
                }
            }

            // Third choice: some spawns sail toward the player, the rest
            // cross the player's bearing.
            bool towardPlayer = speedMatchRoll < 0.4f;
            float crossDeg = towardPlayer ? 12f : 90f;
            // The first toward-player attempt stays close to the player bearing.
            for (int i = 0; i < 12; i++)
            {
                // Toward the player, the first try stays within ±4.2 degrees (12 × 0.35) and later
                // tries within ±12. Crossing tries range over ±90.
                float offset = i == 0 && towardPlayer
                    ? UnityEngine.Random.Range(-crossDeg * 0.35f, crossDeg * 0.35f)
                    : UnityEngine.Random.Range(-crossDeg, crossDeg);
                Vector3 fallbackHeading;
                if (TryOceanHeading(origin, toPlayer, offset, out fallbackHeading))
                {
                    LogVerbose("Pirate spawn heading: " + (towardPlayer ? "toward-player" : "crossing") + " at " + offset.ToString("F0") + " deg from the player bearing.");
                    return fallbackHeading;
                }
            }

            // Deterministic sweep at ±15, ±30 … ±90 degrees, testing the negative side first at
            // each step.
            for (int step = 1; step <= 6; step++)
            {
                for (int direction = -1; direction <= 1; direction += 2)
                {
                    float offset = direction * step * 15f;
                    Vector3 wideHeading;
                    if (TryOceanHeading(origin, toPlayer, offset, out wideHeading))
                    {
                        LogVerbose("Pirate spawn heading: shore-limited at " + offset.ToString("F0") + " deg from the player bearing.");
                        return wideHeading;
                    }
                }
            }

            // Every stage failed, so a random search heading is returned.
            return FindInitialSearchHeading(origin);
        }

        // Predicts a meeting point on the player's course ahead of them.
        // Returns false when the player has no usable heading or the
        // origin is not far enough ahead of the player.
        private static bool TryComputeLaneIntercept(Vector3 origin, Player target, out Vector3 meetPoint, out Vector3 laneBack)
        {
            meetPoint = origin;
            laneBack = Vector3.zero;
            Ship playerShip = PirateReflection.GetPlayerShip(target);
            Rigidbody playerBody = playerShip == null ? null : PirateReflection.GetShipBody(playerShip);
            // The course is the horizontal velocity of the player's ship body. With no ship or no
            // body it is zero, which sends the code to the facing branch.
            Vector3 course = playerBody == null ? Vector3.zero : playerBody.linearVelocity;
            course.y = 0f;
            float playerSpeed = course.magnitude;
            Vector3 direction;
            // Below 1.5 m/s the ship's or player's facing stands in for the course, and the speed
            // is raised to at least 1 so the intercept still lands ahead.
            if (playerSpeed >= 1.5f)
            {
                direction = course / playerSpeed;
            }
            else
            {
                direction = playerShip != null ? playerShip.transform.forward : target.transform.forward;
                direction.y = 0f;
                if (direction.sqrMagnitude < 0.01f)
                {
                    return false;
                }
                direction.Normalize();
                playerSpeed = Mathf.Max(playerSpeed, 1f);
            }

            Vector3 playerPosition = target.transform.position;
            Vector3 relative = origin - playerPosition;
            relative.y = 0f;
            // Projection of the origin onto the course line: a positive value means ahead of the
            // player, a negative one behind.
            float ahead = Vector3.Dot(relative, direction);
            // Origin beside or behind the player: the caller falls back
            // to another heading choice.
            if (ahead < 20f)
            {
                return false;
            }

            // Shorten the distance ahead by the player's share of the
            // closing speed.
            float interceptedAhead = ahead * playerSpeed / (playerSpeed + 3.5f);
            Vector3 laneLateral = Vector3.Cross(Vector3.up, direction).normalized;
            // The meet point gets a random sideways offset of up to LaneMaxSideOffset either way
            // and keeps the origin's height.
            meetPoint = playerPosition + direction * interceptedAhead + laneLateral * UnityEngine.Random.Range(-LaneMaxSideOffset, LaneMaxSideOffset);
            meetPoint.y = origin.y;
            // laneBack points back along the player's course.
            laneBack = -direction;
            return true;
        }

        /// <summary>
        /// Returns the unit horizontal velocity of the player's ship when it moves at least
        /// minSpeed. A null player, or one not on a ship, gives false. Comparing squared values
        /// avoids a square root.
        /// </summary>
        internal static bool TryGetPlayerCourse(Player player, float minSpeed, out Vector3 course)
        {
            course = Vector3.zero;
            Ship ship = player == null ? null : PirateReflection.GetPlayerShip(player);
            Rigidbody body = ship == null ? null : PirateReflection.GetShipBody(ship);
            if (body == null)
            {
                return false;
            }

            Vector3 velocity = body.linearVelocity;
            velocity.y = 0f;
            if (velocity.sqrMagnitude < minSpeed * minSpeed)
            {
                return false;
            }
            course = velocity.normalized;
            return true;
        }

        /// <summary>
        /// Rotates the bearing about the vertical by angle. With StrictOceanOnly on, the result is
        /// accepted only if the points 35 m and 75 m ahead are both ocean; with it off, any
        /// non-degenerate heading passes.
        /// </summary>
        private bool TryOceanHeading(Vector3 origin, Vector3 bearing, float angle, out Vector3 direction)
        {
            direction = Quaternion.AngleAxis(angle, Vector3.up) * bearing;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f)
            {
                return false;
            }

            direction.Normalize();
            return !StrictOceanOnly.Value || (IsOcean(origin + direction * 35f) && IsOcean(origin + direction * 75f));
        }

        /// <summary>
        /// Tries up to 16 random headings with the same 35 m and 75 m ocean test. If all fail, it
        /// returns an unchecked random heading within 120 degrees of world forward, so the result
        /// is always a unit vector.
        /// </summary>
        private Vector3 FindInitialSearchHeading(Vector3 origin)
        {
            for (int attempt = 0; attempt < 16; attempt++)
            {
                Vector3 heading = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up) * Vector3.forward;
                heading.y = 0f;
                heading.Normalize();
                if (!StrictOceanOnly.Value || (IsOcean(origin + heading * 35f) && IsOcean(origin + heading * 75f)))
                {
                    return heading;
                }
            }

            Vector3 fallback = Quaternion.AngleAxis(UnityEngine.Random.Range(-120f, 120f), Vector3.up) * Vector3.forward;
            fallback.y = 0f;
            return fallback.sqrMagnitude < 0.01f ? Vector3.forward : fallback.normalized;
        }

        /// <summary>
        /// Instantiates the hull at position, facing initialHeading, and writes the full pirate
        /// state into its ZDO. The appearance, fade and PirateShipController are added only after
        /// every key is written. Returns false, with spawnedShip null, when the prefab is null or
        /// lacks the components.
        /// </summary>
        private bool TrySpawnPirateShip(Vector3 position, int tier, GameObject hullPrefab, string forcedCrewPrefab,
            Vector3 initialHeading, int fleetId, out Ship spawnedShip, bool pirateBattle = false)
        {
            spawnedShip = null;
            if (hullPrefab == null)
            {
                return false;
            }

            initialHeading.y = 0f;
            if (initialHeading.sqrMagnitude < 0.01f)
            {
                initialHeading = Vector3.forward;
            }

            GameObject ship = UnityEngine.Object.Instantiate(hullPrefab, position, Quaternion.LookRotation(initialHeading.normalized, Vector3.up));
            // The name combines the tier, the frame count and a random suffix, so two spawns in
            // one frame still get different names.
            ship.name = "AtlasPirateShip_T" + tier + "_" + Time.frameCount + "_" + UnityEngine.Random.Range(1000, 9999);

            ZNetView view = ship.GetComponent<ZNetView>();
            Ship shipComponent = ship.GetComponent<Ship>();
            // The instance is removed with a plain Object.Destroy here, because it has no usable
            // ZDO.
            if (view == null || view.GetZDO() == null || shipComponent == null)
            {
                Logger.LogWarning("Vanilla ship prefab was missing a Ship or ZNetView component; encounter skipped.");
                UnityEngine.Object.Destroy(ship);
                return false;
            }

            ZDO zdo = view.GetZDO();
            zdo.Set(PirateKey, true);
            zdo.Set(PirateTierKey, tier);
            zdo.Set(PirateHullKey, Utils.GetPrefabName(hullPrefab));
            // Store the crew prefab so each hull spawns its own
            // faction's crew.
            zdo.Set(PirateCrewPrefabKey, forcedCrewPrefab ?? string.Empty);
            zdo.Set(PirateSailModeKey, (int)PirateSailMode.MovingToTarget);
            zdo.Set(PirateMovementModeKey, (int)PirateMovementMode.Normal);
            zdo.Set(PirateBoardingTransfersSentKey, 0);
            zdo.Set(PirateFleetIdKey, fleetId);
            // Each ship gets a random id in 100000..1999999999, since the int overload of
            // Random.Range excludes its maximum.
            zdo.Set(PirateShipIdKey, UnityEngine.Random.Range(100000, 2000000000));
            zdo.Set(PirateCrewSpawnedKey, false);
            // Ships spawned behind the player hunt at once; others roam
            // for a while first.
            float roamSeconds = _lastSpawnPointBehind ? 0f : Mathf.Clamp(SpawnRoamSeconds.Value, 0f, 120f);
            // The roam deadline is stored as an absolute network time in ticks, and 0 means no
            // roaming. Example: 30 seconds adds 30 × 10,000,000 ticks. Without ZNet the value is
            // 0.
            zdo.Set(PirateRoamUntilTicksKey, ZNet.instance == null || roamSeconds <= 0f ? 0L :
                ZNet.instance.GetTime().Ticks + (long)(roamSeconds * TimeSpan.TicksPerSecond));
            zdo.Set(PirateSpawnHunterKey, _lastSpawnPointBehind);
            // Record the player-course intercept for this ship only
            // if it uses the same heading the lane helper returned,
            // so a fallback heading can't inherit a contradictory
            // lane's numbers.
            if (!pirateBattle && _pendingLaneValid && ZNet.instance != null &&
                Vector3.Angle(initialHeading.normalized, _pendingLaneHeading) < 1f)
            {
                // Only x and z are stored, so the lane is handled on the water plane.
                zdo.Set(PirateLaneXKey, _pendingLaneMeet.x);
                zdo.Set(PirateLaneZKey, _pendingLaneMeet.z);
                zdo.Set(PirateLaneDirXKey, _pendingLaneBack.x);
                zdo.Set(PirateLaneDirZKey, _pendingLaneBack.z);
                // The lane stays valid for 90 seconds.
                zdo.Set(PirateLaneUntilTicksKey, ZNet.instance.GetTime().Ticks + (long)(LanePatrolSeconds * TimeSpan.TicksPerSecond));
            }
            // Crew counters start at zero, and the crew generation starts at 1.
            zdo.Set(PirateExpectedCrewKey, 0);
            zdo.Set(PirateCrewDeathsKey, 0);
            zdo.Set(PirateCrewGenerationKey, 1);
            zdo.Set(PirateLastCrewKilledByPlayerKey, false);
            // The faction is derived from the crew prefab, including when that prefab is null.
            zdo.Set(PirateFactionKey, NormalizePirateFaction(forcedCrewPrefab));
            // Battle ships remember where their battle began.
            if (pirateBattle)
            {
                zdo.Set(PirateBattleKey, true);
                zdo.Set(PirateBattleOriginXKey, position.x);
                zdo.Set(PirateBattleOriginZKey, position.z);
            }

            // The fade runs only for durations above 0.05 s, and the duration passed on is clamped
            // to 0.75..8 s, so a setting of 0.1 still fades for 0.75 s.
            bool spawnFadeEnabled = EnableSpawnFade.Value && SpawnFadeDurationSeconds.Value > 0.05f;
            zdo.Set(PirateSpawnFadeKey, spawnFadeEnabled);
            long fadeStartTicks = spawnFadeEnabled && ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
            zdo.Set(PirateSpawnFadeStartTicksKey, fadeStartTicks);
            // The lantern-ready time is the fade start plus the lantern sequence length; it is 0
            // when fading is off or ZNet was absent.
            long lanternReadyTicks = spawnFadeEnabled && fadeStartTicks > 0L
                ? fadeStartTicks + (long)(PirateSpawnFade.GetLanternReadySequenceSeconds(Mathf.Clamp(SpawnFadeDurationSeconds.Value, 0.75f, 8f)) * TimeSpan.TicksPerSecond)
                : 0L;
            zdo.Set(PirateLanternReadyTicksKey, lanternReadyTicks);

            // This runs after PirateKey is set, so the transient check below recognises the ZDO as
            // pirate state.
            EnsureTransientPirateZdo(zdo);
            PreparePirateHull(shipComponent);
            PirateSailAppearance.Ensure(ship);
            if (spawnFadeEnabled)
            {
                PirateSpawnFade.Begin(ship, Mathf.Clamp(SpawnFadeDurationSeconds.Value, 0.75f, 8f));
            }

            ship.AddComponent<PirateShipController>().Initialize(this, tier);
            spawnedShip = shipComponent;
            return true;
        }

        /// <summary>
        /// Crew counts as combat-ready unless it is pirate crew with a ZDO whose spawn-fade flag is
        /// set; in that case PirateCombatReadyKey decides. Non-pirates, crew without a ZDO and crew
        /// spawned without a fade are always ready.
        /// </summary>
        internal static bool IsPirateCrewCombatReady(Character character)
        {
            if (character == null || !IsPirateCrew(character))
            {
                return true;
            }

            ZNetView view = character.GetComponent<ZNetView>();
            ZDO zdo = view == null ? null : view.GetZDO();
            if (zdo == null)
            {
                return true;
            }

            if (!zdo.GetBool(PirateSpawnFadeKey, false))
            {
                return true;
            }

            return zdo.GetBool(PirateCombatReadyKey, false);
        }

        /// <summary>
        /// For a pirate ship or crew ZDO owned by this peer, clears Persistent and stamps the
        /// current data version. Each write is guarded, so a ZDO already in that state is left
        /// untouched.
        /// </summary>
        internal static void EnsureTransientPirateZdo(ZDO zdo)
        {
            if (zdo == null)
            {
                return;
            }

            // Only the owner changes the ZDO.
            if (!zdo.IsOwner())
            {
                return;
            }

            bool pirateState = zdo.GetBool(PirateKey, false) || zdo.GetBool(PirateCrewKey, false);
            if (!pirateState)
            {
                return;
            }

            if (zdo.Persistent)
            {
                zdo.Persistent = false;
            }

            if (zdo.GetInt(PirateDataVersionKey, 0) != PirateDataVersion)
            {
                zdo.Set(PirateDataVersionKey, PirateDataVersion);
            }
        }

        /// <summary>
        /// Destroys every loaded pirate crew member and then every pirate ship, collecting their
        /// ZDOs in a set that the server passes to CleanupUnloadedPirateZdos. Counts are per call,
        /// and the method always returns true.
        /// </summary>
        internal bool CleanupActivePirates(out int removedShips, out int removedCrew, out int removedUnloadedZdos)
        {
            removedShips = 0;
            removedCrew = 0;
            removedUnloadedZdos = 0;

            var cleanupZdos = new HashSet<ZDO>();

            Character[] characters = Object.FindObjectsByType<Character>(FindObjectsSortMode.None);
            foreach (Character character in characters)
            {
                if (!IsPirateCrew(character))
                {
                    continue;
                }

                ZNetView view = character.GetComponent<ZNetView>();
                if (view != null && view.GetZDO() != null)
                {
                    cleanupZdos.Add(view.GetZDO());
                }

                // Crew members are counted and destroyed even when they have no ZDO to collect.
                removedCrew++;
                DestroyNetworkObject(character.gameObject);
            }

            Ship[] ships = Object.FindObjectsByType<Ship>(FindObjectsSortMode.None);
            foreach (Ship ship in ships)
            {
                if (!IsPirateShip(ship))
                {
                    continue;
                }

                ZNetView view = ship.GetComponent<ZNetView>();
                if (view != null && view.GetZDO() != null)
                {
                    cleanupZdos.Add(view.GetZDO());
                }

                removedShips++;
                DestroyNetworkObject(ship.gameObject);
            }

            if (IsServer())
            {
                removedUnloadedZdos = CleanupUnloadedPirateZdos(cleanupZdos);
            }

            // Automatic spawning stays off until the next world load so
            // cleanup cannot turn into a respawn loop.
            _manualCleanupBlocksSpawns = true;
            // Spawning is blocked and the auto-spawn ship states are cleared together, after both
            // sweeps.
            ClearAutoSpawnShipStates();
            Logger.LogInfo("Pirate cleanup completed; removed " + removedShips + " active ship(s), " + removedCrew + " active crew member(s), and " + removedUnloadedZdos + " unloaded marked pirate ZDO(s). Automatic pirate spawning is suspended until the world is reloaded.");
            return true;
        }

        /// <summary>
        /// Runs the local cleanup, then sends CleanupRpcName to target 0 so every peer runs it too.
        /// The returned counts cover only this peer.
        /// </summary>
        internal bool CleanupActivePiratesEverywhere(out int removedShips, out int removedCrew, out int removedUnloadedZdos)
        {
            bool result = CleanupActivePirates(out removedShips, out removedCrew, out removedUnloadedZdos);
            // Ask every peer to run the same cleanup.
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, CleanupRpcName);
            }
            return result;
        }

        private void RPC_Cleanup(long sender)
        {
            // Another peer's order is taken from the server, and on the server from an admin,
            // whose order the server then passes on to every peer.
            bool fromServer = sender == ZDOMan.GetSessionID() || sender == ZRoutedRpc.instance.GetServerPeerID();
            // Requests from a non-server sender that is not an admin are dropped. A server-origin
            // order cleans up locally, while an admin's order on the server also rebroadcasts.
            if (!fromServer && !(IsServer() && IsAdminPeer(sender))) return;
            int removedShips;
            int removedCrew;
            int removedUnloadedZdos;
            if (fromServer) CleanupActivePirates(out removedShips, out removedCrew, out removedUnloadedZdos);
            else CleanupActivePiratesEverywhere(out removedShips, out removedCrew, out removedUnloadedZdos);
        }

        /// <summary>
        /// Looks up the peer by id and checks its socket host name with ZNet.IsAdmin. An unknown
        /// peer, a missing socket or a missing ZNet gives false.
        /// </summary>
        private static bool IsAdminPeer(long uid)
        {
            ZNetPeer peer = ZNet.instance == null ? null : ZNet.instance.GetPeer(uid);
            return peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }
    }
}
