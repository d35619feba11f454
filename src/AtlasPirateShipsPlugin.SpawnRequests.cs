/*
 * Handles pirate spawn requests from start to finish. A per-update pass records which players are
 * within a sea serpent's suppression radius, and IsPlayerSeaSerpentSuppressed answers from that
 * record. RestorePirateMarkers scans the scene and reattaches local components, visuals and team
 * settings to ships and crew recognised as pirates. TrySpawnForPlayer chooses a tier, an encounter
 * family and a higher-hull crew flag, finds a spawn point, then spawns with fallbacks, and the
 * Debug entry points feed it forced arguments. Debug summaries are built in a coroutine once the
 * crews appear, then formatted into a single line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace AtlasPirateShips;

public sealed partial class AtlasPirateShipsPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Fills _nextSerpentSuppressedPlayers with every live player standing within the suppression
    /// radius of any live tracked serpent, measured on the horizontal plane. The result is copied
    /// into _serpentSuppressedPlayers only at the end, so readers never see a half-built set.
    /// </summary>
    private void UpdateSeaSerpentSpawnSuppression()
    {
        List<Player> players = Player.GetAllPlayers();
        _nextSerpentSuppressedPlayers.Clear();
        // Rescans the scene until the registry is primed, and again once Time.time reaches the
        // fallback scan time.
        if (!_serpentRegistryPrimed || Time.time >= _nextSerpentRegistryFallbackScan)
        {
            RefreshSeaSerpentRegistryFromScene();
        }

        // Dead entries are collected here and removed after the loop, because removing items from
        // _trackedSeaSerpents while a foreach is enumerating it would break the enumeration.
        _staleSeaSerpents.Clear();
        if (players != null && players.Count > 0 && _trackedSeaSerpents.Count > 0)
        {
            // The radius has a floor of 25 m. A configured value of 10 becomes 25, squared to 625,
            // and that is compared with squared distances so no square root is needed.
            float radius = Mathf.Max(25f, SeaSerpentSuppressionRadius.Value);
            float radiusSqr = radius * radius;
            foreach (Character serpent in _trackedSeaSerpents)
            {
                // Destroyed Unity objects compare equal to null, so destroyed serpents and dead
                // serpents are both queued for removal.
                if (serpent == null || serpent.IsDead())
                {
                    _staleSeaSerpents.Add(serpent);
                    continue;
                }

                Vector3 serpentPosition = serpent.transform.position;
                for (int index = 0; index < players.Count; index++)
                {
                    Player player = players[index];
                    if (player == null || player.IsDead())
                        continue;

                    Vector3 delta = player.transform.position - serpentPosition;
                    // Height is dropped, so a player well above or below a serpent still counts if
                    // they are inside the radius on the XZ plane.
                    delta.y = 0f;
                    if (delta.sqrMagnitude > radiusSqr)
                        continue;

                    _nextSerpentSuppressedPlayers.Add(player);
                }
            }
        }

        // Prunes the dead or destroyed serpents gathered during the scan, so later passes skip
        // them.
        for (int i = 0; i < _staleSeaSerpents.Count; i++)
        {
            _trackedSeaSerpents.Remove(_staleSeaSerpents[i]);
        }

        // Commit one complete generation only after every tracked serpent has been evaluated.
        _serpentSuppressedPlayers.Clear();
        foreach (Player player in _nextSerpentSuppressedPlayers)
        {
            if (player != null)
                _serpentSuppressedPlayers.Add(player);
        }
    }

    /// <summary>
    /// Reads the last committed generation. A null player is never suppressed.
    /// </summary>
    private bool IsPlayerSeaSerpentSuppressed(Player player)
    {
        return player != null && _serpentSuppressedPlayers.Contains(player);
    }

    /// <summary>
    /// For each Ship and Character found by IsPirateShip or IsPirateCrew, rebuilds the local state
    /// kept in ZDOs: transient data, hull preparation, sail look, spawn fade, team, controller and
    /// anchor. The GetComponent checks mean repeated calls do not stack duplicate components.
    /// </summary>
    private void RestorePirateMarkers()
    {
        foreach (Ship ship in UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
        {
            if (IsPirateShip(ship))
            {
                ZNetView shipView = ship.GetComponent<ZNetView>();
                // The ZDO is null when the ship has no ZNetView. EnsureTransientPirateZdo receives
                // the value whether or not it is null.
                ZDO shipZdo = shipView == null ? null : shipView.GetZDO();
                EnsureTransientPirateZdo(shipZdo);
                PreparePirateHull(ship);
                PirateSailAppearance.Ensure(ship.gameObject);
                // The fade restarts whenever the ZDO still carries the fade flag and fades are
                // enabled. The duration is clamped to 0.75–8 s, so a configured 20 gives 8.
                if (shipZdo != null && shipZdo.GetBool(PirateSpawnFadeKey, false) && EnableSpawnFade.Value)
                {
                    PirateSpawnFade.Begin(ship.gameObject, Mathf.Clamp(SpawnFadeDurationSeconds.Value, 0.75f, 8f));
                }
                else if (shipZdo != null && shipZdo.IsOwner() && !EnableSpawnFade.Value)
                {
                    // Only the owner clears stale fade data, and only when fades are disabled.
                    // Each value is written only if it differs from the cleared state.
                    if (shipZdo.GetBool(PirateSpawnFadeKey, false)) shipZdo.Set(PirateSpawnFadeKey, false);
                    if (shipZdo.GetLong(PirateSpawnFadeStartTicksKey, 0L) != 0L) shipZdo.Set(PirateSpawnFadeStartTicksKey, 0L);
                }

                // The controller is added once per ship object.
                if (ship.GetComponent<PirateShipController>() == null)
                {
                    ship.gameObject.AddComponent<PirateShipController>();
                }
            }
        }

        foreach (Character character in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
        {
            if (IsPirateCrew(character))
            {
                ZNetView characterView = character.GetComponent<ZNetView>();
                ZDO characterZdo = characterView == null ? null : characterView.GetZDO();
                EnsureTransientPirateZdo(characterZdo);
                // Crew without a ZDO get the transient call but nothing else: no team, fade or
                // anchor.
                if (characterZdo != null)
                {
                    // The team comes from the stored faction string. A missing key reads as an
                    // empty string before normalisation.
                    PirateReflection.ConfigurePirateTeam(character, NormalizePirateFaction(characterZdo.GetString(PirateFactionKey, string.Empty)));
                    if (characterZdo.GetBool(PirateSpawnFadeKey, false) && EnableSpawnFade.Value)
                    {
                        PirateSpawnFade.BeginCrew(character.gameObject, Mathf.Clamp(SpawnFadeDurationSeconds.Value, 0.75f, 8f));
                    }
                    else if (characterZdo.IsOwner())
                    {
                        // For crew, this owner branch runs whenever the fade is not restarting,
                        // whether the flag is unset or fades are disabled. It clears the fade data
                        // and marks the crew combat-ready. Ships reach their owner branch only
                        // when fades are disabled.
                        if (characterZdo.GetBool(PirateSpawnFadeKey, false)) characterZdo.Set(PirateSpawnFadeKey, false);
                        if (characterZdo.GetLong(PirateSpawnFadeStartTicksKey, 0L) != 0L) characterZdo.Set(PirateSpawnFadeStartTicksKey, 0L);
                        if (!characterZdo.GetBool(PirateCombatReadyKey, false)) characterZdo.Set(PirateCombatReadyKey, true);
                    }

                    // The anchor is created once and seeded from the ZDO slot (default 0) and
                    // captain flag (default false).
                    if (character.GetComponent<PirateCrewAnchor>() == null)
                    {
                        PirateCrewAnchor anchor = character.gameObject.AddComponent<PirateCrewAnchor>();
                        anchor.InitializeFromNetwork(
                            characterZdo.GetInt(PirateCrewSlotKey, 0),
                            characterZdo.GetBool(PirateCaptainKey, false));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns true only when an encounter actually spawned. The spawned ships are appended to
    /// capturedSpawnedShips when a list is passed. Natural calls (testSpawn false) roll tier,
    /// family and higher-hull crew. Test calls use the current or forced tier and never roll a
    /// battle.
    /// </summary>
    private bool TrySpawnForPlayer(
        Player target,
        bool testSpawn,
        bool requireOceanSpawn = false,
        int forcedTier = 0,
        bool? fleetOverride = null,
        Action<string> debugSummaryCallback = null,
        List<Ship> capturedSpawnedShips = null)
    {
        if (target == null || target.IsDead())
        {
            return false;
        }

        int tier;
        // A forced tier is clamped to 1..7, so 9 becomes 7.
        if (forcedTier > 0)
        {
            tier = Mathf.Clamp(forcedTier, 1, 7);
        }
        else
        {
            int currentTier = GetCurrentTier();
            // A current tier below 1 refuses natural spawns. Test spawns go ahead at tier 1.
            if (currentTier < 1)
            {
                if (!testSpawn)
                {
                    return false;
                }

                currentTier = 1;
            }

            // Test spawns use the current tier as-is. Natural spawns roll a tier from it.
            tier = testSpawn ? currentTier : RollNaturalEncounterTier(currentTier);
        }

        bool battleRoll = false;
        bool fleetRoll;
        // An override skips all family rolls and leaves battleRoll false, so callers that pass
        // fleetOverride never get a battle from this method.
        if (fleetOverride.HasValue)
        {
            fleetRoll = fleetOverride.Value;
        }
        else if (!testSpawn)
        {
            // One distribution policy controls both natural encounter family and squad size.
            float encounterRoll = UnityEngine.Random.value;
            // One uniform roll is split into bands. With battleChance 0.1 and fleetTypeChance 0.3,
            // a roll below 0.1 gives a battle, 0.1 to 0.4 gives a fleet, and anything higher gives
            // a single boat.
            GetNaturalEncounterTypeChances(tier, out float battleChance, out float fleetTypeChance);
            battleRoll = encounterRoll < battleChance;
            fleetRoll = !battleRoll && encounterRoll < Mathf.Clamp01(battleChance + fleetTypeChance);
        }
        else
        {
            // Test spawns without an override ignore the natural bands and use the configured
            // fleet chance, clamped to 0..1.
            fleetRoll = EnableFleetSpawns.Value &&
                        UnityEngine.Random.value < Mathf.Clamp01(FleetSpawnChance.Value);
        }
        int playerHullRank = GetPlayerHullRank(target, tier);
        float higherHullChance = PirateDefinitions.GetScaledHigherHullChance(Mathf.Clamp01(HigherHullChance.Value), playerHullRank);
        // Higher-hull crews are only rolled for natural spawns with no forced tier.
        bool higherHullCrew = !testSpawn && forcedTier <= 0 && UnityEngine.Random.value < higherHullChance;

        // Placement intentionally depends only on the target player, configured distances,
        // and retries. It never receives fleet, route, fog, or encounter-tier inputs.
        if (!TryFindSpawnPoint(target, requireOceanSpawn, out Vector3 spawnPoint, !testSpawn))
        {
            // Natural placement failures return quietly. Only test spawns log a warning.
            if (testSpawn)
            {
                Logger.LogWarning($"Could not find a suitable Ocean spawn point near {target.name}.");
            }
            return false;
        }

        List<Ship> spawnedShips = null;
        bool spawned = false;
        if (battleRoll)
        {
            // The first attempt reuses the point already found. Later attempts search again, and a
            // failed search still uses up one of the six attempts.
            const int MaxBattlePlacementAttempts = 6;
            for (int attempt = 1; attempt <= MaxBattlePlacementAttempts && !spawned; attempt++)
            {
                Vector3 attemptPoint = spawnPoint;
                if (attempt > 1 && !TryFindSpawnPoint(target, requireOceanSpawn, out attemptPoint, !testSpawn))
                {
                    LogVerbose($"Pirate Battle placement attempt {attempt}/{MaxBattlePlacementAttempts} could not find a fresh Ocean center.");
                    continue;
                }
                spawned = TrySpawnPirateBattleEncounter(attemptPoint, target, tier, higherHullCrew, out spawnedShips);
                if (spawned)
                {
                    // Keeps the successful centre so the later log and debug distances refer to
                    // where the battle really spawned.
                    spawnPoint = attemptPoint;
                    break;
                }
                LogVerbose($"Pirate Battle placement attempt {attempt}/{MaxBattlePlacementAttempts} failed.");
            }
            // The fallback uses spawnPoint as first found, since it is only overwritten when a
            // battle succeeds. It tries a fleet if fleets are enabled, then a single boat.
            if (!spawned)
            {
                Logger.LogInfo($"Pirate Battle failed after {MaxBattlePlacementAttempts} placement attempts; falling back to the next encounter type.");
                // Family fallback: same arrival area, new faction/squad roles.
                battleRoll = false;
                // fleetRoll is updated to match what is actually attempted, so the encounter label
                // below names the family that spawned.
                fleetRoll = EnableFleetSpawns.Value;
                if (fleetRoll)
                {
                    spawned = TrySpawnFleetEncounter(
                        spawnPoint,
                        target,
                        tier,
                        higherHullCrew,
                        out spawnedShips);
                }
                if (!spawned)
                {
                    // Cleared so a boat that spawned after a failed fleet is labelled as a boat.
                    fleetRoll = false;
                    spawned = TrySpawnEncounter(spawnPoint, target, tier, higherHullCrew, out spawnedShips);
                }
            }
        }
        else
        {
            spawned = fleetRoll
                ? TrySpawnFleetEncounter(spawnPoint, target, tier, higherHullCrew, out spawnedShips)
                : TrySpawnEncounter(spawnPoint, target, tier, higherHullCrew, out spawnedShips);
        }

        if (spawned)
        {
            string encounterKind = battleRoll
                ? " pirate battle"
                : fleetRoll
                    ? " pirate fleet"
                    : " pirate boat";
            Logger.LogInfo($"Spawned tier {tier}{encounterKind} near {target.name}{(requireOceanSpawn ? " (Ocean entry)" : "")}");
            // Only non-null ships are appended to the caller's list. The list is never cleared
            // here.
            if (capturedSpawnedShips != null && spawnedShips != null)
            {
                for (int captureIndex = 0; captureIndex < spawnedShips.Count; captureIndex++)
                {
                    Ship captured = spawnedShips[captureIndex];
                    if (captured != null) capturedSpawnedShips.Add(captured);
                }
            }
            // Distances are measured now, at spawn time. The summary itself is deferred to a
            // coroutine because crews appear a few frames later.
            if (testSpawn && debugSummaryCallback != null && spawnedShips != null && spawnedShips.Count > 0)
            {
                Vector3 targetPosition = target.transform.position;
                float spawnCenterDistance = HorizontalDistance(targetPosition, spawnPoint);
                List<float> shipSpawnDistances = new(spawnedShips.Count);
                foreach (Ship spawnedShip in spawnedShips)
                {
                    if (spawnedShip != null)
                        shipSpawnDistances.Add(HorizontalDistance(targetPosition, spawnedShip.transform.position));
                }
                StartCoroutine(ReportDebugSpawnSummary(tier, spawnedShips, spawnCenterDistance, shipSpawnDistances, debugSummaryCallback));
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Spawns a single boat in the Ocean at a forced tier. Because fleetOverride is set, neither a
    /// fleet nor a battle is rolled.
    /// </summary>
    internal bool DebugSpawnTier(Player target, int tier, Action<string> summaryCallback = null)
    {
        return TrySpawnForPlayer(target, testSpawn: true, requireOceanSpawn: true, forcedTier: Mathf.Clamp(tier, 1, 7), fleetOverride: false, debugSummaryCallback: summaryCallback);
    }

    /// <summary>
    /// Bypasses tier and family rolls entirely and spawns exactly one ship on the named hull
    /// prefab. It refuses to run unless PirateHarmonyPatches.ControlsBlocked is true.
    /// </summary>
    internal bool DebugSpawnExactTierHull(
        Player target,
        int tier,
        string hullPrefabName,
        Action<string> summaryCallback = null)
    {
        if (target == null || target.IsDead() || string.IsNullOrEmpty(hullPrefabName)) return false;
        tier = Mathf.Clamp(tier, 1, 7);
        if (!PirateHarmonyPatches.ControlsBlocked)
        {
            Logger.LogWarning("Forced pirate debug spawn skipped: this Valheim version has no patched ship interaction method.");
            return false;
        }
        GameObject prefab = FindPrefab(hullPrefabName);
        if (prefab == null)
        {
            Logger.LogWarning($"Forced pirate debug spawn could not find hull prefab '{hullPrefabName}'.");
            return false;
        }
        // Requires an Ocean point. The last argument is false here, while the natural path passes
        // !testSpawn.
        if (!TryFindSpawnPoint(target, true, out Vector3 spawnPoint, false))
        {
            Logger.LogWarning($"Could not find a suitable Ocean spawn point near {target.name} for forced tier {tier} / {hullPrefabName} pirate.");
            return false;
        }
        Vector3 heading = FindEncounterInitialHeading(spawnPoint, target);
        if (!TrySpawnPirateShip(spawnPoint, tier, prefab, string.Empty, heading, 0, out Ship ship, false))
        {
            return false;
        }
        List<Ship> spawnedShips = new() { ship };
        // The one-element group goes through the same boarding-role assignment used for spawned
        // groups.
        AssignBoardingRoleForSpawnedGroup(spawnedShips);
        string hullName = Utils.GetPrefabName(prefab);
        Logger.LogInfo($"Forced debug spawn: tier {tier} pirate on {hullName} near {target.name}.");
        if (summaryCallback != null)
        {
            Vector3 targetPosition = target.transform.position;
            float spawnCenterDistance = HorizontalDistance(targetPosition, spawnPoint);
            List<float> shipSpawnDistances = new() { HorizontalDistance(targetPosition, ship.transform.position) };
            StartCoroutine(ReportDebugSpawnSummary(tier, spawnedShips, spawnCenterDistance, shipSpawnDistances, summaryCallback));
        }
        return true;
    }

    /// <summary>
    /// Same as DebugSpawnTier, but fleetOverride is true, so a fleet is attempted and no single
    /// boat or battle is rolled.
    /// </summary>
    internal bool DebugSpawnFleet(Player target, int tier, Action<string> summaryCallback = null)
    {
        return TrySpawnForPlayer(target, testSpawn: true, requireOceanSpawn: true, forcedTier: Mathf.Clamp(tier, 1, 7), fleetOverride: true, debugSummaryCallback: summaryCallback);
    }

    internal bool DebugSpawnBoarding(Player target, int tier, Action<string> summaryCallback = null)
    {
        // Reuse the ordinary forced-tier path: placement, faction, hull and crew generation
        // remain unchanged. Only the post-generation role is pinned.
        List<Ship> captured = new();
        // Passes a capture list so the spawned ship can be reached afterwards to pin its role.
        if (!TrySpawnForPlayer(target, true, true, Mathf.Clamp(tier, 1, 7),
                false, summaryCallback, captured))
            return false;
        // Only the first non-null captured ship gets the Boarding role.
        Ship ship = captured.FirstOrDefault(s => s != null);
        ZNetView shipView = ship == null ? null : ship.GetComponent<ZNetView>();
        ZDO zdo = shipView == null ? null : shipView.GetZDO();
        if (zdo == null)
        {
            Logger.LogWarning("Debug boarding ship spawned but its ZDO was unavailable; Boarding role could not be forced.");
            // Returns false even though a ship may already exist in the world.
            return false;
        }
        // The boarding flag is written together with planned movement mode 0. The summary later
        // reads the resolved mode through EnsureDebugPlannedMovementMode.
        zdo.Set(PirateBoardingRoleKey, true);
        zdo.Set(PiratePlannedMovementModeKey, 0);
        LogVerbose($"Debug spawn forced Boarding role for pirate {FriendlyDebugName(zdo.GetString(PirateHullKey, Utils.GetPrefabName(ship.gameObject)))}.");
        return true;
    }

    /// <summary>
    /// The tier is clamped first, then anything below 2 is refused, so a request for tier 1 or 0
    /// fails. Unlike the natural path, a failed battle has no fallback.
    /// </summary>
    internal bool DebugSpawnBattle(Player target, int tier, Action<string> summaryCallback = null)
    {
        tier = Mathf.Clamp(tier, 1, 7);
        if (target == null || target.IsDead() || tier < 2)
            return false;
        if (!TryFindSpawnPoint(target, true, out Vector3 spawnPoint, false) ||
            !TrySpawnPirateBattleEncounter(spawnPoint, target, tier, false, out List<Ship> ships))
            return false;

        if (summaryCallback != null)
        {
            Vector3 targetPosition = target.transform.position;
            float spawnCenterDistance = HorizontalDistance(targetPosition, spawnPoint);
            List<float> shipSpawnDistances = new(ships.Count);
            foreach (Ship spawnedShip in ships)
            {
                if (spawnedShip != null)
                    shipSpawnDistances.Add(HorizontalDistance(targetPosition, spawnedShip.transform.position));
            }
            StartCoroutine(ReportDebugSpawnSummary(
                tier, ships, spawnCenterDistance, shipSpawnDistances, summaryCallback));
        }
        return true;
    }

    /// <summary>
    /// Polls once per frame for up to 1.5 s until every ship has a controller with a non-empty crew
    /// snapshot. It then reports whatever exists. A null entry keeps allReady false, so it waits
    /// the full deadline.
    /// </summary>
    private IEnumerator ReportDebugSpawnSummary(int tier, List<Ship> ships, float spawnCenterDistance, List<float> shipSpawnDistances, Action<string> callback)
    {
        // Crews finish spawning a few frames after the ships; keep this asynchronous
        // and capped so the debug UI never waits indefinitely.
        float deadline = Time.time + 1.5f;
        while (Time.time < deadline)
        {
            bool allReady = true;
            foreach (Ship ship in ships)
            {
                PirateShipController controller = ship == null ? null : ship.GetComponent<PirateShipController>();
                if (controller == null || controller.GetDebugCrewSnapshot().Count == 0)
                {
                    allReady = false;
                    break;
                }
            }
            if (allReady)
                break;
            yield return null;
        }

        // Failures in building the summary or in the callback are logged rather than thrown out of
        // the coroutine.
        try
        {
            callback?.Invoke(BuildDebugSpawnSummary(tier, ships, spawnCenterDistance, shipSpawnDistances));
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"Could not print pirate debug spawn summary: {ex.Message}");
        }
    }

    /// <summary>
    /// Tallies hulls, crew, factions, captains and movement modes across non-null ships, counts
    /// distinct fleet ids, and joins everything into one log line. The dictionaries ignore key
    /// case, so names that differ only in case share a count.
    /// </summary>
    private string BuildDebugSpawnSummary(int tier, List<Ship> ships, float spawnCenterDistance, List<float> shipSpawnDistances)
    {
        Dictionary<string, int> hullCounts = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, int> crewCounts = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, int> captainCounts = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, int> factionCounts = new(StringComparer.OrdinalIgnoreCase);
        HashSet<int> fleetIds = new();
        bool battle = false;
        int ram = 0;
        int parallel = 0;
        int boarding = 0;
        int other = 0;
        int shipCount = 0;
        foreach (Ship ship in ships)
        {
            if (ship == null) continue;
            ++shipCount;
            ZNetView shipView = ship.GetComponent<ZNetView>();
            // Prefers the hull name stored in the ZDO and falls back to the prefab name.
            string hullName = shipView != null && shipView.GetZDO() != null
                ? shipView.GetZDO().GetString(PirateHullKey, Utils.GetPrefabName(ship.gameObject))
                : Utils.GetPrefabName(ship.gameObject);
            IncrementDebugCount(hullCounts, FriendlyDebugName(hullName));
            if (shipView != null && shipView.GetZDO() != null)
            {
                int fleetId = shipView.GetZDO().GetInt(PirateFleetIdKey, 0);
                // Only positive fleet ids are counted, and each id once. Any single ship with the
                // battle flag marks the whole group as a battle.
                if (fleetId > 0) fleetIds.Add(fleetId);
                string faction = NormalizePirateFaction(shipView.GetZDO().GetString(PirateFactionKey, string.Empty));
                if (!string.IsNullOrEmpty(faction))
                    IncrementDebugCount(factionCounts, faction);
                battle |= shipView.GetZDO().GetBool(PirateBattleKey, false);
            }
            PirateShipController controller = ship.GetComponent<PirateShipController>();
            // Mode 1 counts as Ram, 2 as Parallel, 4 as Boarding. Any other value, and any ship
            // without a controller, counts as other.
            int resolvedMode = controller == null ? 0 : controller.EnsureDebugPlannedMovementMode();
            if (resolvedMode == 1) ram++;
            else if (resolvedMode == 2) parallel++;
            else if (resolvedMode == 4) boarding++;
            else other++;
            if (controller == null)
                continue;

            foreach (Character crew in controller.GetDebugCrewSnapshot())
            {
                if (crew == null) continue;
                string crewName = FriendlyDebugName(Utils.GetPrefabName(crew.gameObject));
                IncrementDebugCount(crewCounts, crewName);
                ZNetView crewView = crew.GetComponent<ZNetView>();
                if (crewView != null && crewView.GetZDO() != null && crewView.GetZDO().GetBool(PirateCaptainKey, false))
                {
                    // Stars are clamped to 0..2. A captain with 2 stars is tallied as, for
                    // example, "Draugr 2-star", and with 0 stars just by name.
                    int stars = Mathf.Clamp(crewView.GetZDO().GetInt(PirateCaptainStarsKey, 0), 0, 2);
                    string captainName = crewName + (stars > 0 ? $" {stars}-star" : string.Empty);
                    IncrementDebugCount(captainCounts, captainName);
                }
            }
        }

        // A battle label shows the number of distinct fleet ids. Otherwise more than one ship is
        // labelled a fleet.
        string encounterKind = battle ? $"pirate battle ({fleetIds.Count} fleets)" : shipCount > 1 ? "fleet" : "ship";
        string behaviors = $"Ram x{ram}, Parallel x{parallel}, Boarding x{boarding}";
        if (other > 0) behaviors += $", Search/unresolved x{other}";
        string spawnDistance = FormatDebugSpawnDistance(spawnCenterDistance, shipSpawnDistances);
        return $"Atlas Pirate Ships: spawned debug {encounterKind} | Tier {tier} | Ships: {shipCount} | Spawn distance: {spawnDistance} | Hulls: {FormatDebugCounts(hullCounts)} | Crew: {FormatDebugCounts(crewCounts)} | Factions: {FormatDebugCounts(factionCounts)} | Behaviors: {behaviors} | Captains: {FormatDebugCounts(captainCounts)}";
    }

    /// <summary>
    /// Distance on the XZ plane only. From (0,10,0) to (3,50,4) this gives 5.
    /// </summary>
    private static float HorizontalDistance(Vector3 from, Vector3 to)
    {
        Vector3 delta = to - from;
        delta.y = 0f;
        return delta.magnitude;
    }

    /// <summary>
    /// With one ship, that ship's distance is shown instead of the centre. With ship distances
    /// 80.24 and 95 and a centre of 88, the result is "center 88.0 m, ships 80.2-95.0 m". With no
    /// ship distances, only the centre is shown.
    /// </summary>
    private static string FormatDebugSpawnDistance(float centerDistance, List<float> shipDistances)
    {
        if (shipDistances == null || shipDistances.Count == 0)
            return $"{centerDistance:F1} m";
        if (shipDistances.Count == 1)
            return $"{shipDistances[0]:F1} m";
        float nearest = float.MaxValue;
        float farthest = 0f;
        foreach (float distance in shipDistances)
        {
            nearest = Mathf.Min(nearest, distance);
            farthest = Mathf.Max(farthest, distance);
        }
        return $"center {centerDistance:F1} m, ships {nearest:F1}-{farthest:F1} m";
    }

    /// <summary>
    /// Null or empty keys are counted under "Unknown".
    /// </summary>
    private static void IncrementDebugCount(Dictionary<string, int> counts, string key)
    {
        if (string.IsNullOrEmpty(key)) key = "Unknown";
        counts[key] = counts.TryGetValue(key, out int count) ? count + 1 : 1;
    }

    /// <summary>
    /// Entries are sorted by key, for example "Karve x2, Longship x1". An empty or null dictionary
    /// prints "none".
    /// </summary>
    private static string FormatDebugCounts(Dictionary<string, int> counts)
    {
        if (counts == null || counts.Count == 0) return "none";
        return string.Join(", ", counts.OrderBy(pair => pair.Key).Select(pair => $"{pair.Key} x{pair.Value}").ToArray());
    }

    /// <summary>
    /// Maps known prefab names to display names. Unknown names only have underscores turned into
    /// spaces, so "Sea_Serpent" becomes "Sea Serpent".
    /// </summary>
    private static string FriendlyDebugName(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName)) return "Unknown";
        switch (prefabName)
        {
            case "VikingShip_Ashlands": return "Drakkar";
            case "VikingShip": return "Longship";
            case "Karve": return "Karve";
            case "Raft": return "Raft";
            case "Skeleton": return "Skeleton";
            case "Draugr_Ranged": return "Draugr";
            case "GoblinArcher": return "Fulings";
            case "GoblinShaman": return "Fuling Shaman";
            case "Fenring_Cultist": return "Cultist";
            case "Surtling": return "Surtling";
            case "Dverger": return "Dvergr";
            case "DvergerMageFire": return "Dvergr Fire Mage";
            case "DvergerMageIce": return "Dvergr Ice Mage";
            case "Charred_Archer": return "Charred Archer";
            case "Charred_Melee": return "Charred Warrior";
            case "Draugr_Elite": return "Draugr Elite";
            case "Skeleton_Poison": return "Rancid Remains";
            case "Charred_Twitcher": return "Charred Twitcher";
            case "Goblin": return "Fuling";
            case "Charred_Mage": return "Charred Warlock";
            case "DvergerAshlands": return "Ashlands Dvergr";
            case "DvergerDeepNorth": return "Deep North Dvergr";
            case "Frysling": return "Frysling";
            case "GoblinDeepNorth": return "Deep North Fuling";
            case "JotunWitch": return "Jotun Witch";
            default: return prefabName.Replace("_", " ");
        }
    }

    /// <summary>
    /// Raises a current tier below 1 to 1, the same floor test spawns use in TrySpawnForPlayer.
    /// </summary>
    internal int CurrentTierForDebug()
    {
        int tier = GetCurrentTier();
        return tier >= 1 ? tier : 1;
    }
}
