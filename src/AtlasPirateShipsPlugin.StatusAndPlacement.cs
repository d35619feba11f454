/*
 * Reports the automatic pirate spawn timer to a caller-supplied text sink, and provides the
 * progression, placement and spawning helpers the spawner uses. The report reads shared plugin
 * state: the eligible ship list, the per-ship timer states, the group timer records on player ZDOs
 * and the cleanup lock. Progression tier comes from boss-defeat global keys, found through
 * reflection on ZoneSystem, and drives the encounter-tier roll and hull choice. Spawn points are
 * sampled around the target player's ship, filtered by biome and by distance from other ships, and
 * then handed to the single-ship or fleet spawn methods. Both spawn methods refuse to spawn unless
 * the Harmony control patch is active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Random = UnityEngine.Random;

namespace AtlasPirateShips
{
    public sealed partial class AtlasPirateShipsPlugin : BaseUnityPlugin
    {
        // Read-only diagnostics of the automatic spawn timer and what currently holds it.
        internal void ReportSpawnTimerStatus(Player player, Action<string> output)
        {
            // Without a sink there is nowhere to write, so nothing is computed at all.
            if (output == null)
            {
                return;
            }

            // The shortest wait never drops below MinimumTier1TimerSeconds, and the longest never
            // drops below the shortest. Missing config entries fall back to 210 s and 480 s. For
            // example, a configured minimum of 300 s and maximum of 240 s reports 5:00 to 5:00.
            float minimumTimer = Mathf.Max(MinimumTier1TimerSeconds, SpawnIntervalMinSeconds == null ? 210f : SpawnIntervalMinSeconds.Value);
            float timerMax = Mathf.Max(minimumTimer, SpawnIntervalSeconds == null ? 480f : SpawnIntervalSeconds.Value);
            int tier = GetCurrentTier();
            float battleChance;
            float largeFleetChance;
            GetNaturalEncounterTypeChances(tier, out battleChance, out largeFleetChance);
            // Battle takes its share first, fleets get at most what is left, and singles get the
            // remainder. For example, battle 0.3 with large fleet 0.8 gives fleet 0.7 and single
            // 0. Battle 0.1 with large fleet 0.25 gives fleet 0.25 and single 0.65.
            float fleetChance = Mathf.Min(largeFleetChance, Mathf.Max(0f, 1f - battleChance));
            float singleChance = Mathf.Max(0f, 1f - battleChance - fleetChance);
            output("Atlas Pirate Ships spawn timer status:");
            output("  Difficulty preset: " + Difficulty + " (timer x" + DifficultyTimerMultiplier.ToString("0.##") +
                   ", spotting/hearing x" + DifficultyDetectionMultiplier.ToString("0.##") +
                   ", give up without a hit x" + DifficultyGiveUpMultiplier.ToString("0.##") +
                   ", current-tier encounters " + (DifficultyCurrentTierChance * 100f).ToString("0") +
                   "%, fleet/battle chance x" + DifficultyGroupChanceMultiplier.ToString("0.##") + ").");
            // The pirates_cleanup lock is reported ahead of the config switch because it stops
            // spawning even when the switch is on.
            output("  Automatic spawning: " + (_manualCleanupBlocksSpawns ? "SUSPENDED by pirates_cleanup until world reload" : (EnableAutoSpawns != null && EnableAutoSpawns.Value ? "enabled" : "disabled")) + ".");
            output("  Configured timer roll: " + FormatSpawnTimer(minimumTimer) + " to " + FormatSpawnTimer(timerMax) + " (3.5-8 minutes at defaults, before the tier multiplier and cuts).");

            // Tier 0 has no timer range, because natural encounters wait for the first boss, so
            // the tier line is only printed from Tier 1 up.
            if (tier >= 1)
            {
                float tierMultiplier = GetSpawnTimerTierMultiplier(tier);
                float minimumSeconds;
                float maximumSeconds;
                GetTierTimerRange(tier, out minimumSeconds, out maximumSeconds);
                output("  At Tier " + tier + " (x" + tierMultiplier.ToString("0.##") + ", shortest wait cut by " + FormatSpawnTimer(GetTierMinimumCutSeconds(tier)) + "): " +
                    FormatSpawnTimer(minimumSeconds) + " to " + FormatSpawnTimer(maximumSeconds) +
                    ", plus heavy-encounter time after encounters (+0.5 min per tier above 3; fleets +0.5 min per ship; battles double their largest fleet's time).");
            }
            output("  Progression: " + (tier < 1
                ? "Tier 0 - Eikthyr not defeated; natural pirate encounters (and the timer) wait until he is. Console spawns still work."
                : "Tier " + tier + "."));
            output("  Encounter type roll at current progression: Battle " + (battleChance * 100f).ToString("0.#") + "% | Fleet " +
                   (fleetChance * 100f).ToString("0.#") + "% | Single " + (singleChance * 100f).ToString("0.#") + "%.");
            output("  Boarding role roll: " + (Mathf.Clamp01(BoardingBehaviorChance.Value) * 100f).ToString("0.#") +
                   "% per spawned faction/fleet, maximum one Boarding-role ship per faction/fleet.");
            output("  Spawn placement: " + SpawnDistanceMin.Value.ToString("0") + "-" + SpawnDistanceMax.Value.ToString("0") + " m | Strict Ocean: " +
                   (StrictOceanOnly.Value ? "yes" : "no") + " | Sea Serpent suppression: " + Mathf.Max(25f, SeaSerpentSuppressionRadius.Value).ToString("0") + " m.");
            // Group counts are only printed while automatic spawning can actually run; otherwise
            // the list may be stale.
            if (!_manualCleanupBlocksSpawns && EnableAutoSpawns != null && EnableAutoSpawns.Value)
            {
                output("  Sailing state seen by this game: " + _eligibleSpawnShips.Count + " eligible occupied ship(s) in " +
                    CountEligibleAutoSpawnGroups() + " local group(s).");
            }
            else
            {
                output("  Sailing state: automatic group evaluation is currently paused.");
            }

            // Everything after this point describes the local player's ship, so a missing or dead
            // player ends the report here.
            if (player == null || player.IsDead())
            {
                output("  Local timer: no living local player is available.");
                return;
            }

            bool inOcean = IsOcean(player.transform.position);
            Ship playerShip = PirateReflection.GetPlayerShip(player);
            if (playerShip == null)
            {
                output("  Local player: " + (inOcean ? "in Ocean" : "not in Ocean") + ", but not aboard a ship.");
                output("  Local timer: none. Natural timers are attached to occupied non-pirate ships.");
                return;
            }

            bool pirateShip = IsPirateShip(playerShip);
            bool underway = IsShipUnderway(playerShip);
            // The same eligibility rule gates the blocker choice below: in Ocean or moving, and
            // never aboard a pirate hull.
            bool eligible = (inOcean || underway) && !pirateShip;
            string shipName = Utils.GetPrefabName(playerShip.gameObject);
            output("  Local player: aboard " + (string.IsNullOrEmpty(shipName) ? "ship" : shipName) +
                   " | Ocean: " + (inOcean ? "yes" : "no") + " | Under way: " + (underway ? "yes" : "no") +
                   " | Eligible: " + (eligible ? "yes" : "no") + ".");
            // With StrictOceanOnly on, an eligible ship outside Ocean keeps counting down, but
            // placement can still fail until Ocean water is in range.
            if (eligible && !inOcean && StrictOceanOnly.Value)
            {
                output("  Note: outside Ocean the timer still counts, but pirates only appear once Ocean water is within reach.");
            }
            // Only ships in the eligible list belong to a sailing group. BuildEligibleGroup fills
            // _spawnGroupBuffer, which GetGroupTimerAuthority reads on the next line.
            if (eligible && _eligibleSpawnShips.Contains(playerShip))
            {
                BuildEligibleGroup(playerShip);
                long owner = GetGroupTimerAuthority(_spawnGroupBuffer);
                // An owner of zero and an owner equal to the local peer id both fall through to
                // the local timer report below.
                if (owner != 0L && owner != PirateOwnership.LocalPeerId)
                {
                    // The sailing group's shared timer runs on another player's game.
                    Player ownerPlayer = null;
                    // Matches the owner's peer id against the players recorded for eligible ships,
                    // so the owner can be named and their ZDO read.
                    for (int i = 0; i < _eligiblePlayerShips.Count; i++)
                    {
                        Player candidate = _eligiblePlayerShips[i].Key;
                        if (candidate != null && PirateOwnership.GetPlayerPeerId(candidate) == owner)
                        {
                            ownerPlayer = candidate;
                            break;
                        }
                    }
                    output("  Timer owner: this sailing group's timer runs on " +
                           (ownerPlayer == null ? "another player" : ownerPlayer.GetPlayerName()) + "'s game.");
                    ZNetView ownerView = ownerPlayer == null ? null : ownerPlayer.GetComponent<ZNetView>();
                    ZDO ownerZdo = ownerView == null ? null : ownerView.GetZDO();
                    // A saved tick count above zero marks that the owner has written a timer
                    // snapshot. A nonzero encounter id in that snapshot means the timer is held by
                    // a natural encounter.
                    if (ownerZdo != null && ownerZdo.GetLong(GroupTimerSavedTicksKey, 0L) > 0L)
                    {
                        output("  Their last saved timer: " +
                               FormatSpawnTimer(ownerZdo.GetFloat(GroupTimerRemainingKey, 0f)) + " remaining" +
                               (ownerZdo.GetInt(GroupTimerEncounterIdKey, 0) != 0 ? " (paused by an active natural encounter)." : "."));
                    }
                    // Stops here so the local, non-authoritative timer state is not shown as if it
                    // were the group's timer.
                    return;
                }
                output("  Timer owner: this game runs this sailing group's timer.");
            }

            AutoSpawnShipState state;
            // A state is only created by the automatic spawn update, so a freshly boarded ship can
            // have none yet.
            if (!_autoSpawnShipStates.TryGetValue(playerShip, out state) || state == null)
            {
                output("  Local timer: no timer state yet" + (eligible
                    ? "; it will be created by the next automatic spawn update."
                    : "; sail the ship (or stay aboard in Ocean) to start one."));
                return;
            }

            // An ineligible ship reports no group size, so the group line is skipped for it.
            int groupSize = eligible ? GetEligibleAutoSpawnGroupSize(playerShip) : 0;
            if (groupSize > 0)
            {
                output("  Local sailing group: " + groupSize + " occupied ship" + (groupSize == 1 ? string.Empty : "s") + ".");
            }
            // The active encounter is checked again through IsAutoSpawnEncounterActive, so a
            // lingering reference to a finished encounter does not count as a block.
            bool encounterActive = state.ActiveEncounter != null && IsAutoSpawnEncounterActive(state.ActiveEncounter);
            bool serpentSuppressed = state.SerpentSuppressedLastFrame;
            float graceRemaining = Mathf.Max(0f, state.GraceUntil - Time.time);
            float timerRemaining = Mathf.Max(0f, state.Remaining);
            // The first matching condition wins, so the order sets what is shown. For example, a
            // ship stopped outside Ocean during a cleanup lock reports the cleanup lock, not the
            // stopped ship.
            string blocker;
            if (_manualCleanupBlocksSpawns)
            {
                blocker = "PAUSED - pirates_cleanup session lock";
            }
            else if (EnableAutoSpawns == null || !EnableAutoSpawns.Value)
            {
                blocker = "PAUSED - automatic spawning disabled";
            }
            else if (!eligible)
            {
                blocker = "PAUSED - ship is stopped outside Ocean water";
            }
            else if (encounterActive)
            {
                blocker = "PAUSED - this group still has an active natural pirate encounter";
            }
            else if (serpentSuppressed)
            {
                blocker = "PAUSED - living Sea Serpent suppression is active";
            }
            else if (state.RecoveryPausedLastFrame)
            {
                blocker = "PAUSED - a player in this sailing group is recovering their gear after a death";
            }
            else if (timerRemaining <= 0f && graceRemaining > 0f)
            {
                blocker = "READY - timer reached zero but this ship is still inside Ocean-entry grace";
            }
            else
            {
                blocker = "RUNNING";
            }
            output("  Current local timer: " + FormatSpawnTimer(timerRemaining) + " remaining | " + blocker + ".");
            // PendingBonusSeconds is only added once the encounter ends, and only if Fought is set
            // by then.
            if (encounterActive && state.ActiveEncounter.PendingBonusSeconds > 0f)
            {
                output("  Heavy-encounter wait: +" + FormatSpawnTimer(state.ActiveEncounter.PendingBonusSeconds) + " when this encounter ends, " +
                       (state.ActiveEncounter.Fought
                           ? "applies (it turned into a fight)."
                           : "only if it turns into a fight (pirates attack a player, a ship is defeated, or a player dies)."));
            }
            if (graceRemaining > 0f)
            {
                output("  Local Ocean-entry grace: " + FormatSpawnTimer(graceRemaining) + " remaining.");
            }
            else
            {
                output("  Local Ocean-entry grace: ready.");
            }
            if (encounterActive)
            {
                // Destroyed Unity objects compare equal to null, so only pirate ships that still
                // exist are counted.
                int trackedPirateShips = state.ActiveEncounter.PirateShips == null ? 0 :
                    state.ActiveEncounter.PirateShips.Count(candidate => candidate != null);
                output("  Active natural encounter gate: " + trackedPirateShips + " tracked pirate ship" +
                    (trackedPirateShips == 1 ? string.Empty : "s") + ".");
            }
            // Weather and speed only affect eligible ships, so these lines are skipped for a ship
            // whose timer is paused by eligibility.
            if (eligible)
            {
                Vector3 point = playerShip.transform.position;
                string weather = GetCurrentOceanEnvironmentName(point);
                // The multiplier is measured at the ship's current position, so the estimate
                // changes as the ship moves into other weather.
                float speed = GetAutoSpawnTimerSpeedMultiplier(point);
                // Night is reported as no when EnvMan is not yet available.
                bool night = EnvMan.instance != null && IsPirateTimerNight(EnvMan.instance);
                output("  Ocean timer environment: " + (string.IsNullOrEmpty(weather) ? "unknown" : weather) +
                       " | Night: " + (night ? "yes" : "no") + " | Countdown speed: " + speed.ToString("0.00") + "x.");
                // The estimate is only shown on the RUNNING branch with a positive speed, which
                // also prevents a division by zero. For example, 120 s remaining at 0.50x prints
                // 4:00.
                if (blocker == "RUNNING" && timerRemaining > 0f && speed > 0f)
                {
                    output("  Estimated real time to zero if current weather stays unchanged: " +
                        FormatSpawnTimer(timerRemaining / speed) + ".");
                }
            }
        }

        private static string FormatSpawnTimer(float seconds)
        {
            // Rounds up, so a partial second still shows. For example, 59.2 s prints 1:00, 125 s
            // prints 2:05, and a negative value prints 0:00.
            int rounded = Mathf.Max(0, Mathf.CeilToInt(seconds));
            int minutes = rounded / 60;
            int remainingSeconds = rounded % 60;
            return minutes.ToString("0") + ":" + remainingSeconds.ToString("00");
        }

        /// <summary>
        /// Counts the ships in the target's sailing group by flood fill. Ships within
        /// AutoSpawnGroupRadius of any ship already in the group join it, so chains link up: if A
        /// is near B and B is near C, all three count even when A and C are far apart. Distances
        /// ignore height. The count includes the target, and the method returns 0 when the target
        /// is null or not eligible.
        /// </summary>
        private int GetEligibleAutoSpawnGroupSize(Ship target)
        {
            if (target == null || !_eligibleSpawnShips.Contains(target))
            {
                return 0;
            }
            HashSet<Ship> visited = new HashSet<Ship>();
            Queue<Ship> pending = new Queue<Ship>();
            visited.Add(target);
            pending.Enqueue(target);
            // Squared radius, compared against sqrMagnitude, so no square roots are needed in the
            // inner loop.
            float groupRadius = AutoSpawnGroupRadius * AutoSpawnGroupRadius;
            while (pending.Count > 0)
            {
                Ship current = pending.Dequeue();
                // Entries can be destroyed Unity objects that compare equal to null, so they are
                // skipped rather than dereferenced.
                if (current == null)
                {
                    continue;
                }
                Vector3 origin = current.transform.position;
                for (int i = 0; i < _eligibleSpawnShips.Count; i++)
                {
                    Ship candidate = _eligibleSpawnShips[i];
                    if (candidate == null || visited.Contains(candidate))
                    {
                        continue;
                    }
                    Vector3 delta = candidate.transform.position - origin;
                    delta.y = 0f;
                    // A candidate is marked visited as soon as it is queued, so each ship is
                    // expanded at most once.
                    if (delta.sqrMagnitude <= groupRadius)
                    {
                        visited.Add(candidate);
                        pending.Enqueue(candidate);
                    }
                }
            }
            return visited.Count;
        }

        // Number of independently sailing player groups (one shared timer per group).
        private int CountEligibleAutoSpawnGroups()
        {
            // Runs the same flood fill as GetEligibleAutoSpawnGroupSize from each ship not yet
            // visited. Each new start is one group, so two ships 2 radii apart with nothing
            // between them count as two groups.
            HashSet<Ship> visited = new HashSet<Ship>();
            Queue<Ship> pending = new Queue<Ship>();
            float groupRadius = AutoSpawnGroupRadius * AutoSpawnGroupRadius;
            int groups = 0;
            for (int i = 0; i < _eligibleSpawnShips.Count; i++)
            {
                Ship start = _eligibleSpawnShips[i];
                if (start == null || visited.Contains(start))
                {
                    continue;
                }
                // A null start is skipped before this point, so destroyed entries never add a
                // group.
                groups++;
                visited.Add(start);
                pending.Enqueue(start);
                while (pending.Count > 0)
                {
                    Ship current = pending.Dequeue();
                    if (current == null)
                    {
                        continue;
                    }
                    Vector3 origin = current.transform.position;
                    for (int j = 0; j < _eligibleSpawnShips.Count; j++)
                    {
                        Ship candidate = _eligibleSpawnShips[j];
                        if (candidate == null || visited.Contains(candidate))
                        {
                            continue;
                        }
                        Vector3 delta = candidate.transform.position - origin;
                        delta.y = 0f;
                        if (delta.sqrMagnitude <= groupRadius)
                        {
                            visited.Add(candidate);
                            pending.Enqueue(candidate);
                        }
                    }
                }
            }
            return groups;
        }

        private int GetCurrentTierCached()
        {
            // A negative _cachedTier forces the first lookup. After that the boss-key scan runs at
            // most once every 2 seconds of game time.
            if (_cachedTier < 0 || Time.time >= _cachedTierUntil)
            {
                _cachedTier = GetCurrentTier();
                _cachedTierUntil = Time.time + 2f;
            }

            return _cachedTier;
        }

        /// <summary>
        /// Returns the 1-based position of the highest defeated boss key, or 0 if none is found.
        /// The scan runs from the top, so gaps do not matter: only defeated_bonemass present gives
        /// 3.
        /// </summary>
        private int GetCurrentTier()
        {
            string[] orderedKeys =
            {
                "defeated_eikthyr",
                "defeated_gdking",
                "defeated_bonemass",
                "defeated_dragon",
                "defeated_goblinking",
                "defeated_queen",
                "defeated_fader"
            };

            for (int i = orderedKeys.Length - 1; i >= 0; i--)
            {
                if (GlobalKeyExists(orderedKeys[i]))
                {
                    return i + 1;
                }
            }
            return 0;
        }

        private int RollNaturalEncounterTier(int currentTier)
        {
            // Out-of-range tiers are pulled into 1..7, so Tier 0 callers are rolled as Tier 1.
            currentTier = Mathf.Clamp(currentTier, 1, 7);
            // There is no lower tier to roll at Tier 1.
            if (currentTier <= 1)
            {
                return 1;
            }
            // A difficulty-based chance to meet the player at their current tier; otherwise a
            // weighted roll that favors the tiers just below it.
            if (Random.value < DifficultyCurrentTierChance)
            {
                return currentTier;
            }

            // The tier just below the current one weighs 1, and each step further down halves the
            // weight. For example, at tier 4, tiers 3, 2 and 1 weigh 1, 0.5 and 0.25, for a total
            // of 1.75.
            float totalWeight = 0f;
            for (int tier = currentTier - 1; tier >= 1; tier--)
            {
                int distance = currentTier - 1 - tier;
                totalWeight += Mathf.Pow(0.5f, distance);
            }

            // Walks the same weights cumulatively. At tier 4, a pick of 0.9 lands on tier 3
            // (running 1), 1.2 lands on tier 2 (running 1.5), and 1.6 lands on tier 1 (running
            // 1.75).
            float pick = Random.value * totalWeight;
            float running = 0f;
            for (int tier = currentTier - 1; tier >= 1; tier--)
            {
                int distance = currentTier - 1 - tier;
                running += Mathf.Pow(0.5f, distance);
                if (pick <= running)
                {
                    return tier;
                }
            }
            // Covers float rounding that leaves the pick just above the last running total.
            return 1;
        }

        /// <summary>
        /// Tries a GetGlobalKey(string) method first, looked up by reflection on every call. A bool
        /// result from it is final, even false. Only when the method is absent, throws, or returns
        /// a non-bool does it fall back to scanning fields.
        /// </summary>
        private bool GlobalKeyExists(string key)
        {
            ZoneSystem zoneSystem = ZoneSystem.instance;
            if (zoneSystem == null)
            {
                return false;
            }

            Type type = zoneSystem.GetType();
            MethodInfo method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(candidate => candidate.Name == "GetGlobalKey" &&
                                             candidate.GetParameters().Length == 1 &&
                                             candidate.GetParameters()[0].ParameterType == typeof(string));
            if (method != null)
            {
                try
                {
                    object result = method.Invoke(zoneSystem, new object[] { key });
                    if (result is bool)
                    {
                        return (bool)result;
                    }
                }
                catch (Exception ex)
                {
                    LogVerbose("Global key lookup failed: " + ex.Message);
                }
            }

            // Fallback path: any field whose name contains "global", ignoring case, is read as a
            // sequence and matched entry by entry, also ignoring case.
            FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo field = fields[i];
                if (field.Name.IndexOf("global", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                try
                {
                    // Only elements that are themselves strings can match. Dictionary fields
                    // enumerate key/value pairs and string fields enumerate characters, so neither
                    // produces a match here.
                    IEnumerable values = field.GetValue(zoneSystem) as IEnumerable;
                    if (values == null)
                    {
                        continue;
                    }

                    foreach (object value in values)
                    {
                        if (string.Equals(value as string, key, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogVerbose("Global key field lookup failed: " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Samples up to 36 points around the target and returns the first that passes the water
        /// and clearance tests. Attempts 0-19 use the aft arc, the flank arc or the narrow ahead
        /// cone. Attempts 20-29 use the flank arc or the wider fallback cone. Attempts 30-35, and
        /// every attempt when the heading is unknown, pick any direction. _lastSpawnPointBehind
        /// records whether the point found is astern.
        /// </summary>
        private bool TryFindSpawnPoint(Player target, bool requireOceanSpawn, out Vector3 spawnPoint, bool avoidExistingPirates = false)
        {
            Vector3 origin = target.transform.position;
            // For example, configured distances of 50 and 300 become 70 and 260.
            float minimumDistance = Mathf.Clamp(SpawnDistanceMin.Value, 70f, 250f);
            // The upper clamp is at least minimumDistance plus 10 m, so the maximum
            // never falls below the minimum; 260 m caps it unless that floor is higher, in which
            // case Mathf.Clamp returns the floor.
            float maximumDistance = Mathf.Clamp(SpawnDistanceMax.Value, minimumDistance + 10f, 260f);
            // Candidates sit 0.5 m above the water level. The target's own height is used only
            // when the water level cannot be read.
            float waterHeight = GetWaterLevel(origin.y);
            // Cleared before sampling, so a failed search leaves it false.
            _lastSpawnPointBehind = false;
            // Ahead of the target's ship, falling back to all around.
            Ship targetShip = PirateReflection.GetPlayerShip(target);
            Vector3 aheadDirection = targetShip == null ? Vector3.zero : targetShip.transform.forward;
            aheadDirection.y = 0f;
            // The threshold rejects having no ship and a forward vector pointing almost straight
            // up or down. Either case falls back to directions all around.
            bool shipKnownAhead = aheadDirection.sqrMagnitude > 0.01f;
            float aheadAngle = 0f;
            if (shipKnownAhead)
            {
                aheadDirection.Normalize();
                // Atan2(z, x) measures the angle from the world x axis, which matches the Cos/Sin
                // to x/z mapping used to build candidates.
                aheadAngle = Mathf.Atan2(aheadDirection.z, aheadDirection.x);
            }
            // A small chance to come from astern at a closer range, or from a flank.
            float directionRoll = Random.value;
            // One roll splits three ways: below BehindSpawnChance is aft, up to BehindSpawnChance
            // plus SideSpawnChance is flank, and anything else is ahead.
            bool aftEncounter = shipKnownAhead && directionRoll < BehindSpawnChance;
            bool flankEncounter = shipKnownAhead && !aftEncounter && directionRoll < BehindSpawnChance + SideSpawnChance;
            // For example, a minimum of 150 m gives an aft range of 100-120 m, and a minimum of 70
            // m gives 70-80 m.
            float aftMinimum = Mathf.Max(70f,
                Mathf.Min(100f, minimumDistance - 30f));
            // The astern upper bound is kept at least 10 m above the lower bound so
            // Random.Range always has a non-empty interval.
            float aftMaximum = Mathf.Max(aftMinimum + 10f,
                Mathf.Min(120f, minimumDistance - 10f));
            // The flank side is chosen once, so every flank attempt stays on the same side of the
            // ship.
            float flankSign = Random.value < 0.5f ? -1f : 1f;
            // A single scene scan is shared by all attempts and both clearance checks.
            Ship[] sceneShips = UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None);
            for (int attempt = 0; attempt < 36; attempt++)
            {
                // The aft arc is tried only on the first 20 attempts. After that, an aft encounter
                // falls back to the wider ahead cone at the normal range.
                bool aftAttempt = aftEncounter && attempt < 20;
                float allowedAngle = aftAttempt ? 180f + Random.Range(-25f, 25f) :
                    flankEncounter ? flankSign * Random.Range(35f, 80f) :
                    attempt < 20 ? Random.Range(-AheadSpawnHalfAngle, AheadSpawnHalfAngle) :
                    Random.Range(-AheadSpawnFallbackHalfAngle, AheadSpawnFallbackHalfAngle);
                // allowedAngle is in degrees relative to the bow and is converted to radians
                // before it is added to aheadAngle.
                float angle = shipKnownAhead && attempt < 30 ?
                    aheadAngle + allowedAngle * Mathf.Deg2Rad :
                    Random.Range(0f, Mathf.PI * 2f);
                float distance = aftAttempt ? Random.Range(aftMinimum, aftMaximum) :
                    Random.Range(minimumDistance, maximumDistance);
                Vector3 candidate = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
                candidate.y = waterHeight + 0.5f;
                // requireOceanSpawn forces an Ocean point; otherwise Ocean is needed only when
                // StrictOceanOnly is on. Points must also lie at least 70 m from every non-pirate
                // ship, and, when asked, at least 100 m from every pirate ship.
                if ((requireOceanSpawn ? IsOcean(candidate) : !StrictOceanOnly.Value || IsOcean(candidate)) &&
                    IsSpawnClearOfPlayerShips(candidate, 70f, sceneShips) &&
                    (!avoidExistingPirates || IsSpawnClearOfPirateShips(candidate, 100f, sceneShips)))
                {
                    spawnPoint = candidate;
                    _lastSpawnPointBehind = aftAttempt;
                    if (aftAttempt)
                    {
                        LogVerbose("Pirate encounter placed astern of the target ship at " + distance.ToString("0") + " m.");
                    }
                    return true;
                }
            }
            spawnPoint = default(Vector3);
            return false;
        }

        /// <summary>
        /// Only non-pirate ships count, and distance is measured on the horizontal plane. If the
        /// check throws, the exception is logged and the point is reported clear.
        /// </summary>
        private bool IsSpawnClearOfPlayerShips(Vector3 point, float minimumDistance, Ship[] ships)
        {
            float minimumSquared = minimumDistance * minimumDistance;
            try
            {
                if (ships == null)
                {
                    return true;
                }

                for (int i = 0; i < ships.Length; i++)
                {
                    Ship ship = ships[i];
                    if (ship == null || IsPirateShip(ship))
                    {
                        continue;
                    }

                    Vector3 delta = ship.transform.position - point;
                    delta.y = 0f;
                    if (delta.sqrMagnitude < minimumSquared)
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogVerbose("Spawn ship-clearance check failed: " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Mirror of IsSpawnClearOfPlayerShips that counts only pirate ships. It has no exception
        /// handling.
        /// </summary>
        private bool IsSpawnClearOfPirateShips(Vector3 point, float minimumDistance, Ship[] ships)
        {
            float minimumSquared = minimumDistance * minimumDistance;
            if (ships == null)
            {
                return true;
            }
            for (int i = 0; i < ships.Length; i++)
            {
                Ship ship = ships[i];
                if (ship == null || !IsPirateShip(ship))
                {
                    continue;
                }
                Vector3 delta = ship.transform.position - point;
                delta.y = 0f;
                if (delta.sqrMagnitude < minimumSquared)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Asks WorldGenerator.GetBiome first and ZoneSystem.GetBiome second, found by reflection
        /// and cached in fields. The biome is compared by its text name, so any non-null answer
        /// from the first source is final. With neither source able to answer, the point is treated
        /// as not Ocean.
        /// </summary>
        internal bool IsOcean(Vector3 point)
        {
            WorldGenerator generator = WorldGenerator.instance;
            if (generator != null)
            {
                // The cached method is looked up once and reused. A failed lookup stays null and
                // is retried on the next call.
                if (_worldBiomeMethod == null)
                {
                    _worldBiomeMethod = generator.GetType().GetMethods(BindingFlags.Instance |
                        BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(method =>
                            method.Name == "GetBiome" && method.GetParameters().Length == 1 &&
                            method.GetParameters()[0].ParameterType == typeof(Vector3));
                }
                if (_worldBiomeMethod != null)
                {
                    try
                    {
                        object result = _worldBiomeMethod.Invoke(generator, new object[] { point });
                        if (result != null)
                        {
                            return string.Equals(result.ToString(), "Ocean", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogVerbose("WorldGenerator biome lookup failed: " + ex.Message);
                    }
                }
            }

            ZoneSystem zoneSystem = ZoneSystem.instance;
            if (zoneSystem != null)
            {
                if (_zoneBiomeMethod == null)
                {
                    _zoneBiomeMethod = zoneSystem.GetType().GetMethods(BindingFlags.Instance |
                        BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(method =>
                            method.Name == "GetBiome" && method.GetParameters().Length == 1 &&
                            method.GetParameters()[0].ParameterType == typeof(Vector3));
                }
                if (_zoneBiomeMethod != null)
                {
                    try
                    {
                        object result = _zoneBiomeMethod.Invoke(zoneSystem, new object[] { point });
                        if (result != null)
                        {
                            return string.Equals(result.ToString(), "Ocean", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogVerbose("ZoneSystem biome lookup failed: " + ex.Message);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads ZoneSystem's m_waterLevel field by reflection, caching the FieldInfo. The caller's
        /// fallback is returned when the zone system, the field or a float value is missing.
        /// </summary>
        internal float GetWaterLevel(float fallback)
        {
            ZoneSystem zoneSystem = ZoneSystem.instance;
            if (zoneSystem != null)
            {
                if (_waterField == null)
                {
                    _waterField = zoneSystem.GetType().GetField("m_waterLevel",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                if (_waterField != null)
                {
                    try
                    {
                        object value = _waterField.GetValue(zoneSystem);
                        if (value is float)
                        {
                            return (float)value;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogVerbose("Water level lookup failed: " + ex.Message);
                    }
                }
            }
            return fallback;
        }

        // Water-surface height minus seabed height at a world point.
        internal float GetWaterDepth(Vector3 point)
        {
            // 100 is returned when no height can be read, so callers see deep water. For example,
            // water at 30 over ground at 22 gives 8.
            ZoneSystem zoneSystem = ZoneSystem.instance;
            if (zoneSystem == null)
            {
                return 100f;
            }
            try
            {
                float ground;
                // When the zone system has no ground height for the point, the world generator's
                // terrain height is used instead.
                if (!zoneSystem.GetGroundHeight(point, out ground))
                {
                    WorldGenerator generator = WorldGenerator.instance;
                    if (generator == null)
                    {
                        return 100f;
                    }
                    ground = generator.GetHeight(point.x, point.z);
                }
                // The point's own height serves as the water level when none can be read, which
                // makes the depth its height above ground.
                return GetWaterLevel(point.y) - ground;
            }
            catch (Exception ex)
            {
                LogVerbose("Ground height lookup failed: " + ex.Message);
                return 100f;
            }
        }

        private bool TrySpawnEncounter(Vector3 position, Player target, int tier, bool rareHigherHull, out List<Ship> spawnedShips)
        {
            // The list is created before any check, so callers always receive a non-null list,
            // empty on failure.
            spawnedShips = new List<Ship>();
            // Spawning requires the Harmony patch that blocks ship controls. Without it, the spawn
            // is refused with a warning.
            if (!PirateHarmonyPatches.ControlsBlocked)
            {
                Logger.LogWarning("Pirate spawn skipped: this Valheim version has no patched ship interaction method.");
                return false;
            }
            int playerRank = GetPlayerHullRank(target, tier);
            // The rare roll asks for exactly one rank above the player's hull, and only below rank
            // 4. For example, rank 2 asks for a rank 3 hull; if none exists, it falls back to any
            // hull up to rank 2.
            bool rareBonus = rareHigherHull && playerRank < 4;
            GameObject hull = rareBonus ? PirateDefinitions.FindRandomHullPrefabAtRank(playerRank + 1) :
                PirateDefinitions.FindRandomHullPrefabUpTo(playerRank, tier);
            if (hull == null && rareBonus)
            {
                rareBonus = false;
                hull = PirateDefinitions.FindRandomHullPrefabUpTo(playerRank, tier);
            }
            if (hull == null)
            {
                Logger.LogWarning("No vanilla pirate hull prefab was found up to player hull rank " + playerRank + " for pirate tier " + tier + ".");
                return false;
            }
            Vector3 initialHeading = FindEncounterInitialHeading(position, target);
            Ship ship;
            // A lone ship passes an empty crew string and fleet id 0, unlike fleet ships, which
            // share a crew and a fleet id.
            if (!TrySpawnPirateShip(position, tier, hull, string.Empty, initialHeading, 0, out ship, false))
            {
                return false;
            }
            spawnedShips.Add(ship);
            // Boarding roles are assigned after the group list is complete, so at most one ship in
            // it can take the role.
            AssignBoardingRoleForSpawnedGroup(spawnedShips);
            LogVerbose("Pirate hull " + Utils.GetPrefabName(hull) + " selected for player hull rank " + playerRank + (rareBonus ? " (rare +1 hull roll)." : "."));
            return true;
        }

        /// <summary>
        /// Builds a fleet of 2 to 4 ships that share one crew prefab, a heading and a random fleet
        /// id. All ships are placed before any is spawned. If one ship fails to spawn, the ships
        /// already spawned are destroyed and the method returns false.
        /// </summary>
        private bool TrySpawnFleetEncounter(Vector3 center, Player target, int tier, bool rareHigherHull, out List<Ship> spawnedShips, string forcedCrewPrefab = null, Vector3? forcedHeading = null, bool pirateBattle = false, int forcedShipCount = 0)
        {
            spawnedShips = new List<Ship>();
            if (!PirateHarmonyPatches.ControlsBlocked)
            {
                Logger.LogWarning("Pirate fleet spawn skipped: this Valheim version has no patched ship interaction method.");
                return false;
            }
            int playerRank = GetPlayerHullRank(target, tier);
            // A forced count is clamped to 2..4, so 6 becomes 4 and 1 becomes 2. Without one, the
            // count is rolled from the player's hull rank.
            int shipCount = forcedShipCount > 0
                ? Mathf.Clamp(forcedShipCount, 2, 4)
                : RollFleetShipCount(playerRank);
            const int maximumCompositionAttempts = 6;
            List<GameObject> hulls = null;
            string crew = null;
            // Jotun crews need hulls of at least rank 3.
            bool jotunCrew = !string.IsNullOrEmpty(forcedCrewPrefab) &&
                             string.Equals(NormalizePirateFaction(forcedCrewPrefab), "jotun", StringComparison.OrdinalIgnoreCase);
            // For example, a Jotun fleet against a rank 1 player selects hulls as if the player
            // were rank 3, with no hull below rank 3.
            int minimumHullRank = jotunCrew ? 3 : 1;
            int effectivePlayerRank = jotunCrew ? Mathf.Max(3, playerRank) : playerRank;
            // Each attempt reselects hulls. It is accepted only with at least two hulls and a crew
            // that fits them: the forced crew must exist and fit every hull, otherwise a crew
            // shared by all the hulls is looked up.
            for (int attempt = 0; attempt < maximumCompositionAttempts; attempt++)
            {
                hulls = PirateDefinitions.SelectFleetHulls(effectivePlayerRank, shipCount, tier, rareHigherHull && effectivePlayerRank < 4, minimumHullRank);
                if (hulls.Count < 2)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(forcedCrewPrefab))
                {
                    if (FindPrefab(forcedCrewPrefab) == null || !hulls.All(hull => PirateDefinitions.CanCrewFitHull(forcedCrewPrefab, Utils.GetPrefabName(hull))))
                    {
                        continue;
                    }
                    crew = forcedCrewPrefab;
                }
                else
                {
                    crew = PirateDefinitions.FindSharedFleetCrewPrefab(tier, hulls.Select(Utils.GetPrefabName));
                }
                if (!string.IsNullOrEmpty(crew))
                {
                    break;
                }
            }
            // Checked again after the loop because all six attempts may have failed, leaving the
            // last attempt's hulls or a missing crew.
            if (hulls == null || hulls.Count < 2 || string.IsNullOrEmpty(crew))
            {
                Logger.LogWarning("Pirate fleet spawn failed: no compatible hull/crew combination was available.");
                return false;
            }
            List<Vector3> positions;
            // Positions come back one per hull in the same order, so positions[i] is used for
            // hulls[i] below.
            if (!TryBuildFleetPositions(center, target, hulls.Count, out positions, pirateBattle))
            {
                Logger.LogWarning("Pirate fleet spawn failed: could not place the full formation in Ocean water.");
                return false;
            }
            // A forced heading, such as one supplied for a pirate battle, replaces the heading
            // computed toward the target.
            Vector3 initialHeading = forcedHeading ?? FindEncounterInitialHeading(center, target);
            // The fleet id is drawn from a range that excludes zero, so it never matches the 0
            // passed for a lone ship.
            int fleetId = UnityEngine.Random.Range(100000, 2000000000);
            for (int i = 0; i < hulls.Count; i++)
            {
                Ship ship;
                if (!TrySpawnPirateShip(positions[i], tier, hulls[i], crew, initialHeading, fleetId, out ship, pirateBattle))
                {
                    // Ships already spawned for this fleet are passed to DestroyNetworkObject
                    // before reporting failure.
                    foreach (Ship already in spawnedShips)
                    {
                        if (already != null) DestroyNetworkObject(already.gameObject);
                    }
                    return false;
                }
                spawnedShips.Add(ship);
            }
            AssignBoardingRoleForSpawnedGroup(spawnedShips);
            Logger.LogInfo("Spawned pirate fleet: " + hulls.Count + " ships, tier " + tier + ", faction " +
                NormalizePirateFaction(crew) + ", shared crew " + crew + ", hulls [" +
                string.Join(", ", hulls.Select(Utils.GetPrefabName).ToArray()) + "].");
            return true;
        }
    }
}
