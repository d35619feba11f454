/*
 * Runs the natural pirate-encounter countdown. It keeps per-ship timer states, groups nearby
 * eligible ships so they share one timer, and picks the lowest peer id as the group's timer
 * authority. It derives tier- and difficulty-based delay ranges and post-encounter cooldowns. It
 * scales countdown speed by Ocean weather and night, which it reads through reflection into EnvMan
 * and WorldGenerator. It also publishes the local player's gear-recovery state into the player's
 * ZDO so other peers can read it through IsPlayerRecoveringGear. Group methods share the
 * _spawnGroupBuffer, _visitedSpawnShips and _spawnGroupQueue lists, so each group result must be
 * used before the next BuildEligibleGroup call overwrites it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace AtlasPirateShips
{
    public sealed partial class AtlasPirateShipsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs at most once per second through _nextRecoveryPublish, so calling it every frame is
        /// cheap. The pause check runs before the ownership check. This lets a local player end
        /// their own recovery pause even when this peer does not own the player ZDO.
        /// </summary>
        private void PublishLocalRecovery()
        {
            if (Time.time < _nextRecoveryPublish) return;
            _nextRecoveryPublish = Time.time + 1f;

            Player localPlayer = Player.m_localPlayer;
            // A recovery pause ends once the local player is alive and has either stopped
            // recovering gear or has a corpse-run status. While the player is dead or still
            // recovering without a corpse run, the pause stays set.
            if (_recoveryPauseUntilTicks > 0L && localPlayer != null && !localPlayer.IsDead() && (!LocalPlayerRecoveringGear() || LocalPlayerHasCorpseRun(localPlayer))) { _recoveryPauseUntilTicks = 0L; LogVerbose("Gear recovery pause ended."); }
            ZNetView view = localPlayer == null ? null : localPlayer.GetComponent<ZNetView>();
            ZDO zdo = view == null ? null : view.GetZDO();
            // Only the ZDO owner writes player data; non-owner peers stop here and publish
            // nothing.
            if (zdo == null || !zdo.IsOwner()) return;

            // Both flags are written only when the stored value differs, so an unchanged state
            // causes no ZDO write.
            if (!zdo.GetBool(PlayerHasModKey, false)) zdo.Set(PlayerHasModKey, true);
            bool recovering = LocalPlayerRecoveringGear();
            if (zdo.GetBool(PlayerRecoveringGearKey, false) != recovering) zdo.Set(PlayerRecoveringGearKey, recovering);
        }

        /// <summary>
        /// The local player is answered from live state. Remote players are answered from the flag
        /// their own peer stored through PublishLocalRecovery. A missing view or ZDO counts as not
        /// recovering.
        /// </summary>
        private bool IsPlayerRecoveringGear(Player player)
        {
            if (player == null) return false;
            if (player == Player.m_localPlayer) return LocalPlayerRecoveringGear();
            ZNetView view = player.GetComponent<ZNetView>();
            ZDO zdo = view == null ? null : view.GetZDO();
            return zdo != null && zdo.GetBool(PlayerRecoveringGearKey, false);
        }

        /// <summary>
        /// Replaces a config value only while it still matches the old default within float
        /// tolerance, so user-set values survive. Example: old 300, new 240. A stored 300 becomes
        /// 240, while a stored 350 is left as is.
        /// </summary>
        private void MigrateDefault(ConfigEntry<float> entry, float oldDefault, float newDefault)
        {
            if (entry == null) return;
            if (!Mathf.Approximately(entry.Value, oldDefault)) return;
            entry.Value = newDefault;
            Logger.LogInfo("Migrated " + entry.Definition.Key + " from the old " + oldDefault.ToString("0.##") + " default to the new " + newDefault.ToString("0.##") + " default.");
        }

        /// <summary>
        /// Rolls uniformly inside the current tier's range, then applies difficulty. Example: a
        /// range of 180–360 on Hard (0.8) yields 144–288 seconds.
        /// </summary>
        private float RollAutoSpawnDelaySeconds()
        {
            GetTierTimerRange(GetCurrentTier(), out float minimum, out float maximum);
            return UnityEngine.Random.Range(minimum, maximum) * DifficultyTimerMultiplier;
        }

        /// <summary>
        /// Both config values are floored: the base minimum is at least MinimumTier1TimerSeconds,
        /// and the base maximum is never below the base minimum. Both are then scaled by the tier
        /// multiplier and reduced by their cuts. Example: with the 210/480 fallbacks, tier 3 and
        /// multiplier 1, the minimum before clamping is 210 − 80 = 130, and the maximum is 480 −
        /// TierMaximumCutSeconds.
        /// </summary>
        private void GetTierTimerRange(int tier, out float minimum, out float maximum)
        {
            float baseMinimum = Mathf.Max(MinimumTier1TimerSeconds, SpawnIntervalMinSeconds == null ? 210f : SpawnIntervalMinSeconds.Value);
            float baseMaximum = Mathf.Max(baseMinimum, SpawnIntervalSeconds == null ? 480f : SpawnIntervalSeconds.Value);
            float tierMultiplier = GetSpawnTimerTierMultiplier(tier);
            // Tier 1 keeps a larger floor than higher tiers so early encounters cannot come too
            // fast.
            float safeMinimum = tier <= 1 ? MinimumTier1TimerSeconds : MinimumTimerSeconds;
            maximum = Mathf.Max(safeMinimum, baseMaximum * tierMultiplier - TierMaximumCutSeconds);
            // The lower clamp bound is min(safeMinimum, maximum), so the clamp never inverts and
            // minimum never exceeds maximum.
            minimum = Mathf.Clamp(baseMinimum * tierMultiplier - GetTierMinimumCutSeconds(tier), Mathf.Min(safeMinimum, maximum), maximum);
        }
        /// <summary>
        /// Tiers outside 1–7 are clamped first, so tier 0 gets the full 120-second cut and tier 9
        /// gets 0.
        /// </summary>
        private static float GetTierMinimumCutSeconds(int tier)
        {
            float tier1CutSeconds = 120f;
            // The minimum cut starts at 120 seconds for tier 1 and shrinks by 20 seconds
            // for each tier above 1, up to tier 7. It never goes below 0.
            return Mathf.Max(0f, tier1CutSeconds - 20f * (Mathf.Clamp(tier, 1, 7) - 1));
        }
        /// <summary>
        /// With no config entry, the difficulty falls back to Normal, and every multiplier below
        /// resolves to its middle value.
        /// </summary>
        internal PirateDifficulty Difficulty { get { return DifficultyPreset == null ? PirateDifficulty.Normal : DifficultyPreset.Value; } }
        /// <summary>
        /// A value above 1 lengthens the countdown. Easy waits 30% longer than Normal, and Hard
        /// waits 20% less.
        /// </summary>
        internal float DifficultyTimerMultiplier { get { return Difficulty == PirateDifficulty.Easy ? 1.3f : Difficulty == PirateDifficulty.Hard ? 0.8f : 1f; } }
        internal float DifficultyDetectionMultiplier { get { return Difficulty == PirateDifficulty.Easy ? 0.85f : Difficulty == PirateDifficulty.Hard ? 1.15f : 1f; } }
        internal float DifficultyGiveUpMultiplier { get { return Difficulty == PirateDifficulty.Easy ? 0.75f : Difficulty == PirateDifficulty.Hard ? 1.5f : 1f; } }
        private float DifficultyCurrentTierChance { get { return Difficulty == PirateDifficulty.Easy ? 0.4f : Difficulty == PirateDifficulty.Hard ? 0.8f : 0.6f; } }
        private float DifficultyGroupChanceMultiplier { get { return Difficulty == PirateDifficulty.Easy ? 0.5f : Difficulty == PirateDifficulty.Hard ? 1.5f : 1f; } }

        /// <summary>
        /// Scans the ships of one encounter and reads tier, battle flag and fleet id from each ZDO;
        /// ships without a ZDO are ignored. Each tier above 3 adds tierMinutes. Example with the
        /// 0.5 fallbacks and a battle multiplier of 2: highest tier 5 with a largest fleet of 3
        /// gives (1 + 1.5) × 2 × 60 = 300 s. Two tier-3 ships with no battle give (0 + 2 × 0.5) ×
        /// 60 = 60 s.
        /// </summary>
        private float GetHeavyEncounterCooldownSeconds(List<Ship> spawnedShips)
        {
            if (spawnedShips == null || spawnedShips.Count == 0) return 0f;
            int highestTier = 0;
            bool engagedInBattle = false;
            int encounterShipCount = 0;
            // Ships are counted per fleet id; ships whose ZDO has no fleet id all fall into bucket
            // 0.
            Dictionary<int, int> fleetShipCounts = new Dictionary<int, int>();
            for (int i = 0; i < spawnedShips.Count; i++)
            {
                Ship ship = spawnedShips[i];
                ZNetView view = ship == null ? null : ship.GetComponent<ZNetView>();
                ZDO zdo = view == null ? null : view.GetZDO();
                if (zdo == null) continue;
                encounterShipCount++;
                highestTier = Mathf.Max(highestTier, zdo.GetInt(PirateTierKey, 0));
                engagedInBattle |= zdo.GetBool(PirateBattleKey, false);
                int fleet = zdo.GetInt(PirateFleetIdKey, 0);
                int count;
                fleetShipCounts[fleet] = fleetShipCounts.TryGetValue(fleet, out count) ? count + 1 : 1;
            }

            float tierMinutes = HeavyEncounterMinutesPerTier == null ? 0.5f : Mathf.Max(0f, HeavyEncounterMinutesPerTier.Value);
            float fleetMinutes = FleetExtraMinutesPerShip == null ? 0.5f : Mathf.Max(0f, FleetExtraMinutesPerShip.Value);
            float tierExtraMinutes = Mathf.Max(0, highestTier - 3) * tierMinutes;
            // A battle scales by the largest single fleet, not by the total ship count.
            if (engagedInBattle)
            {
                int largestFleet = 0;
                foreach (int fleetCount in fleetShipCounts.Values) largestFleet = Mathf.Max(largestFleet, fleetCount);
                return (tierExtraMinutes + largestFleet * fleetMinutes) * (BattleCooldownMultiplier == null ? 2f : Mathf.Max(0f, BattleCooldownMultiplier.Value)) * 60f;
            }
            // A lone ship with no battle adds no per-ship minutes, only the tier part.
            if (encounterShipCount >= 2) return (tierExtraMinutes + encounterShipCount * fleetMinutes) * 60f;
            return tierExtraMinutes * 60f;
        }
        private float GetSpawnTimerTierMultiplier(int tier)
        {
            // Tiers map to four buckets: 1 or lower, 2–3, 4–5, and 6 and up. The value is clamped
            // to 0.25–4, and a missing entry means 1.
            ConfigEntry<float> entry = tier <= 1 ? TimerMultiplierTier1 : tier <= 3 ? TimerMultiplierTier2To3 : tier <= 5 ? TimerMultiplierTier4To5 : TimerMultiplierTier6To7;
            return entry == null ? 1f : Mathf.Clamp(entry.Value, 0.25f, 4f);
        }

        /// <summary>
        /// Spawns nothing directly. It zeroes the group's timers so the normal natural-spawn path
        /// fires the encounter. It returns the group size, or 0 when the player is dead, not on a
        /// ship, on a pirate ship, on an ineligible ship, or when forwarding is impossible.
        /// forwardedToAnotherPeer tells the caller whether the work was sent to the authority peer
        /// instead of done here.
        /// </summary>
        internal int TriggerNaturalSpawnTimerNow(Player player, out bool forwardedToAnotherPeer)
        {
            forwardedToAnotherPeer = false;
            if (player == null || player.IsDead()) return 0;
            Ship playerShip = PirateReflection.GetPlayerShip(player);
            if (playerShip == null || IsPirateShip(playerShip)) return 0;
            // Refreshes _eligibleSpawnShips so that the membership check and BuildEligibleGroup
            // see the current set.
            CollectAutoSpawnEligibleShips();
            if (!_eligibleSpawnShips.Contains(playerShip)) return 0;

            BuildEligibleGroup(playerShip);
            int groupSize = _spawnGroupBuffer.Count;
            long authorityPeer = GetGroupTimerAuthority(_spawnGroupBuffer);
            // An authority of 0 means no peer has claimed the group yet, so this peer expires the
            // timer itself.
            if (authorityPeer != 0L && authorityPeer != PirateOwnership.LocalPeerId)
            {
                ZNetView shipView = playerShip.GetComponent<ZNetView>();
                ZDO shipZdo = shipView == null ? null : shipView.GetZDO();
                if (ZRoutedRpc.instance == null || shipZdo == null) return 0;
                // Only the ship's ZDO id is sent. The receiver rebuilds the group from its own
                // view of nearby ships.
                ZRoutedRpc.instance.InvokeRoutedRPC(authorityPeer, TriggerTimerRpcName, new object[] { shipZdo.m_uid });
                forwardedToAnotherPeer = true;
                return groupSize;
            }

            ExpireGroupTimer(_spawnGroupBuffer);
            if (VerboseLogging != null && VerboseLogging.Value) Logger.LogInfo("pirates_spawn expired the natural encounter timer for " + groupSize + " sailing ship" + (groupSize == 1 ? "" : "s") + "; normal natural-spawn logic will handle the encounter.");
            return groupSize;
        }

        /// <summary>
        /// The receiver resolves the ship by id, rebuilds the group from its own eligibility list,
        /// and acts only if it is itself the group's authority. Any other case is dropped without
        /// forwarding, so a request is never relayed twice.
        /// </summary>
        private void RPC_TriggerTimer(long sender, ZDOID shipId)
        {
            if (ZNetScene.instance == null || shipId == ZDOID.None) return;
            GameObject shipObject = ZNetScene.instance.FindInstance(shipId);
            Ship ship = shipObject == null ? null : shipObject.GetComponent<Ship>();
            if (ship == null) return;
            CollectAutoSpawnEligibleShips();
            if (!_eligibleSpawnShips.Contains(ship)) return;
            BuildEligibleGroup(ship);
            if (GetGroupTimerAuthority(_spawnGroupBuffer) != PirateOwnership.LocalPeerId) return;
            ExpireGroupTimer(_spawnGroupBuffer);
            LogVerbose("pirates_spawn request from another player expired this sailing group's natural encounter timer.");
        }

        /// <summary>
        /// Breadth-first flood over eligible ships. A ship joins when it lies within
        /// AutoSpawnGroupRadius, measured horizontally, of any member already found. Example with
        /// radius 100: A at 0, B at 80 and C at 160 all group together, because C is 80 from B. The
        /// seed is always included, even if it is not itself in the eligible list.
        /// </summary>
        private void BuildEligibleGroup(Ship seed)
        {
            _spawnGroupBuffer.Clear();
            _visitedSpawnShips.Clear();
            _spawnGroupQueue.Clear();
            _spawnGroupQueue.Add(seed);
            _visitedSpawnShips.Add(seed);
            float radiusSqr = AutoSpawnGroupRadius * AutoSpawnGroupRadius;
            // The queue is walked by index instead of removing from the front; newly found ships
            // are appended and reached later in the same loop.
            int queueIndex = 0;
            while (queueIndex < _spawnGroupQueue.Count)
            {
                Ship current = _spawnGroupQueue[queueIndex++];
                if (current == null) continue;
                _spawnGroupBuffer.Add(current);
                Vector3 origin = current.transform.position;
                for (int i = 0; i < _eligibleSpawnShips.Count; i++)
                {
                    Ship candidate = _eligibleSpawnShips[i];
                    if (candidate == null || _visitedSpawnShips.Contains(candidate)) continue;
                    Vector3 delta = candidate.transform.position - origin;
                    // Height is ignored, so wave motion or deck height never splits a group.
                    delta.y = 0f;
                    if (delta.sqrMagnitude > radiusSqr) continue;
                    _visitedSpawnShips.Add(candidate);
                    _spawnGroupQueue.Add(candidate);
                }
            }
        }

        /// <summary>
        /// Returns the smallest non-zero peer id recorded for any member, or 0 if none is recorded.
        /// Example: members claimed by peers 42 and 17 give 17. Peers holding the same records
        /// therefore agree on one authority.
        /// </summary>
        private long GetGroupTimerAuthority(List<Ship> group)
        {
            long authority = 0L;
            for (int i = 0; i < group.Count; i++)
            {
                Ship ship = group[i];
                long peer;
                if (ship == null || !_shipTimerAuthorityPeer.TryGetValue(ship, out peer) || peer == 0L) continue;
                if (authority == 0L || peer < authority) authority = peer;
            }
            return authority;
        }

        /// <summary>
        /// An existing state only has Remaining zeroed, keeping its grace and activity fields. A
        /// ship with no state gets a new one that is already expired, with a fresh grace window
        /// from now and GraceUsedThisCycle set so the grace is not granted again this cycle.
        /// </summary>
        private void ExpireGroupTimer(List<Ship> group)
        {
            // If the grace config entry is null, a grace of 20 seconds is used.
            float grace = Mathf.Max(0f, OceanEntryGraceSeconds == null ? 20f : OceanEntryGraceSeconds.Value);
            for (int i = 0; i < group.Count; i++)
            {
                Ship ship = group[i];
                if (ship == null) continue;
                AutoSpawnShipState state;
                if (_autoSpawnShipStates.TryGetValue(ship, out state) && state != null)
                {
                    state.Remaining = 0f;
                    continue;
                }
                _autoSpawnShipStates[ship] = new AutoSpawnShipState { Remaining = 0f, GraceUntil = Time.time + grace, GraceUsedThisCycle = true };
            }
        }

        /// <summary>
        /// Setting the period to int.MinValue makes the next weather lookup see a period change.
        /// The per-period log set is also emptied, so condition messages can log again.
        /// </summary>
        private void ResetOceanEnvironmentTimerCache()
        {
            _cachedOceanEnvironmentPeriod = int.MinValue;
            _cachedOceanEnvironmentNames.Clear();
            _loggedTimerConditionsThisPeriod.Clear();
            _loggedOceanEnvironmentLookupFailure = false;
        }

        /// <summary>
        /// Resolves once; the flag is set first, so failed lookups are not retried on later calls.
        /// Methods are matched by name, parameter count and, where given, parameter and return
        /// types, and any missing member is left null for callers to test.
        /// </summary>
        private void ResolveEnvironmentReflection()
        {
            if (_environmentReflectionResolved) return;
            _environmentReflectionResolved = true;
            const BindingFlags methodFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
            Type environmentType = typeof(EnvMan);
            _getAvailableEnvironmentsMethod = environmentType.GetMethods(methodFlags).FirstOrDefault(method => method.Name == "GetAvailableEnvironments" && method.GetParameters().Length == 1);
            _selectWeightedEnvironmentMethod = environmentType.GetMethods(methodFlags).FirstOrDefault(method => method.Name == "SelectWeightedEnvironment" && method.GetParameters().Length == 1);
            _getCurrentEnvironmentMethod = environmentType.GetMethods(methodFlags).FirstOrDefault(method => method.Name == "GetCurrentEnvironment" && method.GetParameters().Length == 0);
            _isNightMethod = environmentType.GetMethods(methodFlags).FirstOrDefault(method => method.Name == "IsNight" && method.GetParameters().Length == 0 && method.ReturnType == typeof(bool));
            _environmentDurationField = environmentType.GetField("m_environmentDuration", methodFlags);
            if (_getAvailableEnvironmentsMethod != null)
            {
                // The biome parameter type decides both how the Ocean argument is built and which
                // GetBiomeSector overload fits, so the WorldGenerator lookups happen only inside
                // this branch.
                Type biomeType = _getAvailableEnvironmentsMethod.GetParameters()[0].ParameterType;
                if (biomeType.IsEnum)
                {
                    // If the enum has no Ocean member, the value stays null and
                    // GetOceanEnvironmentBiomeArgument yields no argument.
                    try { _oceanEnvironmentBiomeValue = Enum.Parse(biomeType, "Ocean", true); }
                    catch { _oceanEnvironmentBiomeValue = null; }
                }
                Type worldGeneratorType = typeof(WorldGenerator);
                const BindingFlags worldFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
                _worldBiomeSectorMethod = worldGeneratorType.GetMethods(worldFlags).FirstOrDefault(method => method.Name == "GetBiomeSector" && method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType == typeof(Vector3) && biomeType.IsAssignableFrom(method.ReturnType));
                _worldIsAshlandsMethod = worldGeneratorType.GetMethods(worldFlags).FirstOrDefault(method => method.Name == "IsAshlands" && method.ReturnType == typeof(bool) && method.GetParameters().Length == 2 && method.GetParameters()[0].ParameterType == typeof(float) && method.GetParameters()[1].ParameterType == typeof(float));
                // Either capitalisation of the method name is accepted.
                _worldIsDeepNorthMethod = worldGeneratorType.GetMethods(worldFlags).FirstOrDefault(method => (method.Name == "IsDeepnorth" || method.Name == "IsDeepNorth") && method.ReturnType == typeof(bool) && method.GetParameters().Length == 2 && method.GetParameters()[0].ParameterType == typeof(float) && method.GetParameters()[1].ParameterType == typeof(float));
            }
        }

        /// <summary>
        /// Reads the m_name field by reflection. The result is an empty string for null input, a
        /// missing field, or a non-string value.
        /// </summary>
        private static string ReadEnvironmentName(object environment)
        {
            if (environment == null) return string.Empty;
            FieldInfo nameField = environment.GetType().GetField("m_name", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return nameField == null ? string.Empty : nameField.GetValue(environment) as string ?? string.Empty;
        }

        private string GetCurrentEnvironmentFallbackName(EnvMan envMan)
        {
            ResolveEnvironmentReflection();
            if (_getCurrentEnvironmentMethod == null) return string.Empty;
            try
            {
                // Static methods are invoked with a null target, and instance methods with the
                // given EnvMan.
                object instance = _getCurrentEnvironmentMethod.IsStatic ? null : envMan;
                return ReadEnvironmentName(_getCurrentEnvironmentMethod.Invoke(instance, null));
            }
            catch { return string.Empty; }
        }
        /// <summary>
        /// Any missing method, wrong return value or exception counts as daytime.
        /// </summary>
        private bool IsPirateTimerNight(EnvMan envMan)
        {
            ResolveEnvironmentReflection();
            if (_isNightMethod == null) return false;
            try
            {
                object instance = _isNightMethod.IsStatic ? null : envMan;
                return _isNightMethod.Invoke(instance, null) is bool isNight && isNight;
            }
            catch { return false; }
        }

        /// <summary>
        /// With an enum biome parameter, the fixed Ocean value is returned and positionSpecific
        /// stays false. Otherwise WorldGenerator is asked for the biome sector at the position, and
        /// positionSpecific becomes true only when that returns a value of the expected type. A
        /// null return means no usable argument.
        /// </summary>
        private object GetOceanEnvironmentBiomeArgument(Vector3 oceanPosition, out bool positionSpecific)
        {
            positionSpecific = false;
            ResolveEnvironmentReflection();
            if (_getAvailableEnvironmentsMethod == null) return null;
            Type biomeType = _getAvailableEnvironmentsMethod.GetParameters()[0].ParameterType;
            if (biomeType.IsEnum) return _oceanEnvironmentBiomeValue;
            object world = WorldGenerator.instance;
            if (world == null || _worldBiomeSectorMethod == null) return null;
            try
            {
                object instance = _worldBiomeSectorMethod.IsStatic ? null : world;
                object biome = _worldBiomeSectorMethod.Invoke(instance, new object[] { oceanPosition });
                if (biome != null && biomeType.IsInstanceOfType(biome))
                {
                    positionSpecific = true;
                    return biome;
                }
            }
            catch (Exception exception) { LogVerbose("Ocean BiomeSector lookup failed: " + exception.Message); }
            return null;
        }

        /// <summary>
        /// True only when the named field exists, is declared bool and is currently true.
        /// </summary>
        private static bool ReadBooleanField(object instance, string fieldName)
        {
            if (instance == null || string.IsNullOrEmpty(fieldName)) return false;
            FieldInfo field = instance.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return field != null && field.FieldType == typeof(bool) && field.GetValue(instance) is bool value && value;
        }

        /// <summary>
        /// Prefers the name of the nested m_env object and falls back to an m_environment string
        /// field. Empty means neither gave a name.
        /// </summary>
        private static string ReadEnvironmentEntryName(object entry)
        {
            if (entry == null) return string.Empty;
            FieldInfo entryField = entry.GetType().GetField("m_env", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            string name = entryField == null ? string.Empty : ReadEnvironmentName(entryField.GetValue(entry));
            if (!string.IsNullOrEmpty(name)) return name;
            FieldInfo directField = entry.GetType().GetField("m_environment", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return directField == null ? string.Empty : directField.GetValue(entry) as string ?? string.Empty;
        }

        private bool GetWorldRegionFlag(MethodInfo method, Vector3 position, bool deepNorth)
        {
            if (method == null) return false;
            try
            {
                object instance = method.IsStatic ? null : WorldGenerator.instance;
                object[] args = new object[] { position.x, position.z };
                return method.Invoke(instance, args) is bool value && value;
            }
            catch { return false; }
        }

        /// <summary>
        /// Every entry flagged for an active region replaces the selection, so the last matching
        /// entry wins. Input that is not enumerable, or no active region, returns the selection
        /// unchanged.
        /// </summary>
        private string ApplyRegionalEnvironmentOverride(object available, string selectedName, bool ashlands, bool deepNorth)
        {
            if (!(available is System.Collections.IEnumerable entries) || (!ashlands && !deepNorth)) return selectedName;
            foreach (object entry in entries)
            {
                bool matches = false;
                if (ashlands) matches |= ReadBooleanField(entry, "m_ashlandsOverride");
                if (deepNorth) matches |= ReadBooleanField(entry, "m_deepnorthOverride");
                if (!matches) continue;
                string overrideName = ReadEnvironmentEntryName(entry);
                if (!string.IsNullOrEmpty(overrideName)) selectedName = overrideName;
            }
            return selectedName;
        }

        /// <summary>
        /// Derives which weather the Ocean has in the current weather period. The period is the
        /// game time divided by the environment duration, with the duration floored at 1 s;
        /// example: time 2000 s with duration 600 s is period 3. Results are cached per period
        /// under biome plus region flags. Any missing member, exception or empty result falls
        /// through to the EnvMan current-environment name.
        /// </summary>
        private string GetCurrentOceanEnvironmentName(Vector3 oceanPosition)
        {
            EnvMan envMan = EnvMan.instance;
            if (envMan == null) return string.Empty;
            ResolveEnvironmentReflection();
            try
            {
                if (_getAvailableEnvironmentsMethod != null && _selectWeightedEnvironmentMethod != null && _environmentDurationField != null && ZNet.instance != null)
                {
                    double durationSeconds = Math.Max(1.0, Convert.ToDouble(_environmentDurationField.GetValue(envMan)));
                    int period = (int)(ZNet.instance.GetTimeSeconds() / durationSeconds);
                    // A new period empties the name cache and the logged-conditions set, so each
                    // weather period is resolved and logged afresh.
                    if (_cachedOceanEnvironmentPeriod != period)
                    {
                        _cachedOceanEnvironmentPeriod = period;
                        _cachedOceanEnvironmentNames.Clear();
                        _loggedTimerConditionsThisPeriod.Clear();
                    }
                    object biome = GetOceanEnvironmentBiomeArgument(oceanPosition, out bool positionSpecific);
                    if (biome != null)
                    {
                        // Region flags are queried only for a position-specific biome; the fixed
                        // enum path never applies Ashlands or Deep North overrides.
                        bool ashlands = positionSpecific && GetWorldRegionFlag(_worldIsAshlandsMethod, oceanPosition, false);
                        bool deepNorth = positionSpecific && GetWorldRegionFlag(_worldIsDeepNorthMethod, oceanPosition, true);
                        OceanWeatherCacheKey key = new OceanWeatherCacheKey(biome, ashlands, deepNorth);
                        string cached;
                        if (_cachedOceanEnvironmentNames.TryGetValue(key, out cached) && !string.IsNullOrEmpty(cached)) return cached;
                        object available = _getAvailableEnvironmentsMethod.Invoke(envMan, new object[] { biome });
                        if (available != null)
                        {
                            string selected = string.Empty;
                            // The weighted pick is seeded with the period number, so repeated
                            // calls within one period choose the same weather. The global Unity
                            // random state is saved here and restored in finally, even if the
                            // invoke throws, so other random draws are unaffected.
                            UnityEngine.Random.State previousState = UnityEngine.Random.state;
                            try
                            {
                                UnityEngine.Random.InitState(period);
                                object instance = _selectWeightedEnvironmentMethod.IsStatic ? null : envMan;
                                selected = ReadEnvironmentName(_selectWeightedEnvironmentMethod.Invoke(instance, new object[] { available }));
                                selected = ApplyRegionalEnvironmentOverride(available, selected, ashlands, deepNorth);
                            }
                            finally { UnityEngine.Random.state = previousState; }
                            if (!string.IsNullOrEmpty(selected))
                            {
                                // The cache is capped at 64 keys by emptying it outright once
                                // full.
                                if (_cachedOceanEnvironmentNames.Count >= 64) _cachedOceanEnvironmentNames.Clear();
                                _cachedOceanEnvironmentNames[key] = selected;
                                _loggedOceanEnvironmentLookupFailure = false;
                                return selected;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The failure is logged once, and a later successful lookup clears the flag so a
                // new failure can log again.
                if (!_loggedOceanEnvironmentLookupFailure && VerboseLogging != null && VerboseLogging.Value)
                {
                    _loggedOceanEnvironmentLookupFailure = true;
                    Logger.LogDebug("Could not derive position-specific Ocean weather for pirate timer; using current EnvMan weather fallback: " + exception.Message);
                }
            }
            return GetCurrentEnvironmentFallbackName(envMan);
        }

        /// <summary>
        /// Normalises the weather name by removing spaces, underscores and hyphens and lowercasing
        /// it, then picks one multiplier by priority: storm, light rain, rain, night fog, fog,
        /// night, clear day. Example: "Light Rain" becomes "lightrain" and runs at 1x instead of
        /// the heavy-rain multiplier. The result is clamped to 0.1–5.
        /// </summary>
        private float GetAutoSpawnTimerSpeedMultiplier(Vector3 oceanPosition)
        {
            string environmentName = GetCurrentOceanEnvironmentName(oceanPosition);
            string normalized = string.IsNullOrEmpty(environmentName) ? string.Empty : environmentName.Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty).ToLowerInvariant();
            bool night = EnvMan.instance != null && IsPirateTimerNight(EnvMan.instance);
            bool storm = normalized == "nofogts" || normalized.Contains("thunder") || normalized.Contains("seastorm");
            bool lightRain = normalized.Contains("lightrain");
            // Light rain is excluded here because "lightrain" also contains "rain".
            bool rain = !lightRain && normalized.Contains("rain");
            // Stormy names that mention fog or mist stay classed as storms.
            bool fog = !storm && (normalized.Contains("mist") || normalized.Contains("fog"));
            float multiplier;
            string label;
            if (storm) { multiplier = ThunderstormTimerSpeedMultiplier.Value; label = "thunderstorm"; }
            else if (lightRain) { multiplier = 1f; label = "light rain"; }
            else if (rain) { multiplier = HeavyRainTimerSpeedMultiplier.Value; label = "heavy rain"; }
            else if (fog && night) { multiplier = NightFogTimerSpeedMultiplier.Value; label = "night + fog"; }
            else if (fog) { multiplier = FogTimerSpeedMultiplier.Value; label = "fog"; }
            else if (night) { multiplier = NightTimerSpeedMultiplier.Value; label = "night"; }
            else { multiplier = ClearDayTimerSpeedMultiplier.Value; label = "clear/default day"; }
            multiplier = Mathf.Clamp(multiplier, 0.1f, 5f);
            // Each label, multiplier and weather-name combination logs once per weather period,
            // because the set is cleared when the period changes.
            if (VerboseLogging != null && VerboseLogging.Value)
            {
                string logKey = label + "|" + multiplier.ToString("0.000") + "|" + (environmentName ?? string.Empty);
                if (_loggedTimerConditionsThisPeriod.Add(logKey)) Logger.LogInfo("Pirate encounter timer environment: " + label + " (Ocean weather '" + (string.IsNullOrEmpty(environmentName) ? "unknown" : environmentName) + "') => " + multiplier.ToString("0.00") + "x countdown speed.");
            }
            return multiplier;
        }

        /// <summary>
        /// Drops every per-ship timer, target, suppression and grouping record and ends any
        /// recovery pause, so all timers start from scratch on the next collection.
        /// </summary>
        private void ClearAutoSpawnShipStates()
        {
            _recoveryPauseUntilTicks = 0L;
            _autoSpawnShipStates.Clear();
            _eligibleSpawnShips.Clear();
            _shipSpawnTargets.Clear();
            _serpentSuppressedShips.Clear();
            _recoveringShips.Clear();
            _visitedSpawnShips.Clear();
            _spawnGroupBuffer.Clear();
            _spawnGroupQueue.Clear();
            _readySpawnShips.Clear();
            _staleSpawnShips.Clear();
        }
        /// <summary>
        /// Marks each state inactive for the previous and current frame. Remaining, grace and the
        /// per-ship entries are left untouched.
        /// </summary>
        private void PauseAllAutoSpawnShipStates()
        {
            foreach (AutoSpawnShipState state in _autoSpawnShipStates.Values)
            {
                if (state == null) continue;
                state.ActiveLastFrame = false;
                state.ActiveThisFrame = false;
            }
        }
    }
}
