/*
 * Keeps the plugin's per-session bookkeeping collections and the shared helpers that recognise
 * pirate ships and crew by flags stored on their network data objects (ZDOs). Identity checks read
 * the pirate, crew, ship-id, fleet-id and faction keys. Faction strings pass through
 * NormalizePirateFaction, so that prefab variants compare as one group when alliances are judged.
 * Several game internals are reached by reflection, and most of those paths log and fall back or
 * return early when a member is missing. Small nested types hold automatic-spawn timer state,
 * encounter state, ship motion samples and an ocean weather cache key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AtlasPirateShips;

public sealed partial class AtlasPirateShipsPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Resolved once through Harmony's AccessTools when the type initialises, so later reads of the
    /// private debug-fly flag skip a fresh lookup.
    /// </summary>
    private static readonly FieldInfo PlayerDebugFlyField = AccessTools.Field(typeof(Player), "m_debugFly");
    /// <summary>
    /// Ordinal comparison makes membership case-sensitive, so a section name differing only in
    /// letter case is not matched.
    /// </summary>
    private static readonly HashSet<string> OldConfigSections = new(StringComparer.Ordinal)
    {
        "Difficulty",
        "Spawning",
        "Visuals",
        "Encounter",
        "Combat",
        "Music",
        "Compatibility",
        "Diagnostics"
    };
    private readonly HashSet<Player> _serpentSuppressedPlayers = new();
    private readonly HashSet<Player> _nextSerpentSuppressedPlayers = new();
    private readonly HashSet<Character> _trackedSeaSerpents = new();
    private readonly List<Character> _staleSeaSerpents = new();
    private readonly Dictionary<Ship, AutoSpawnShipState> _autoSpawnShipStates = new();
    private readonly List<Ship> _eligibleSpawnShips = new();
    private readonly Dictionary<Ship, Player> _shipSpawnTargets = new();
    private readonly HashSet<Ship> _serpentSuppressedShips = new();
    private readonly HashSet<Ship> _recoveringShips = new();
    private readonly HashSet<Ship> _visitedSpawnShips = new();
    private readonly List<Ship> _spawnGroupBuffer = new();
    private readonly List<Ship> _spawnGroupQueue = new();
    private readonly List<Ship> _readySpawnShips = new();
    private readonly List<Ship> _staleSpawnShips = new();
    private readonly List<Ship> _naturalSpawnedShipsBuffer = new();
    private readonly Dictionary<Ship, long> _shipTimerAuthorityPeer = new();
    private readonly List<KeyValuePair<Player, Ship>> _eligiblePlayerShips = new();
    private readonly Dictionary<Ship, ShipMotionSample> _shipMotionSamples = new();
    private readonly List<Ship> _shipMotionPruneBuffer = new();
    private float _lastPersistedGroupRemaining = -1f;
    private int _lastPersistedGroupEncounterId = -1;
    private int _cachedOceanEnvironmentPeriod = int.MinValue;
    private readonly Dictionary<OceanWeatherCacheKey, string> _cachedOceanEnvironmentNames = new();
    private readonly HashSet<string> _loggedTimerConditionsThisPeriod = new(StringComparer.Ordinal);
    private int _cachedTier = -1;

    /// <summary>
    /// Reads ZDOMan's object table by reflection and destroys every ZDO flagged as a pirate ship or
    /// crew member that is not in activePirateZdos, returning how many were destroyed. It returns 0
    /// when the manager, the table field or the one-argument DestroyZDO method is unavailable, or
    /// when the table cannot be enumerated.
    /// </summary>
    private int CleanupUnloadedPirateZdos(HashSet<ZDO> activePirateZdos)
    {
        ZDOMan zdoMan = ZDOMan.instance;
        if (zdoMan is null) return 0;

        FieldInfo objectsById = typeof(ZDOMan).GetField("m_objectsByID", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
        // Only the overload taking exactly one ZDO is accepted, so other DestroyZDO signatures are
        // ignored.
        MethodInfo destroyZdo = typeof(ZDOMan).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(method => method.Name == "DestroyZDO" && method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType == typeof(ZDO));
        if (objectsById == null || destroyZdo == null)
        {
            Logger.LogWarning("Could not access the current ZDO table for unloaded pirate cleanup. Active pirate objects were still removed safely.");
            return 0;
        }

        // ZDOs are copied into a separate list first, because destroying them while enumerating
        // the live table would modify the collection mid-iteration.
        List<ZDO> zdos = new();
        object objectTable = objectsById.GetValue(zdoMan);
        // A non-generic dictionary is read directly, and only entries whose value is a ZDO are
        // kept.
        if (objectTable is IDictionary dictionary)
        {
            foreach (DictionaryEntry entry in dictionary)
                if (entry.Value is ZDO zdo) zdos.Add(zdo);
        }
        else if (objectTable is IEnumerable enumerableTable)
        {
            // Otherwise each element, such as a key/value pair, is probed for a "Value" property.
            // Null entries, entries without that property and non-ZDO values are skipped.
            foreach (object entry in enumerableTable)
            {
                if (entry == null) continue;
                PropertyInfo valueProperty = entry.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                if (valueProperty?.GetValue(entry, null) is ZDO zdo) zdos.Add(zdo);
            }
        }
        else
        {
            Logger.LogWarning("Current ZDO table type could not be enumerated for unloaded pirate cleanup. Active pirate objects were still removed safely.");
            return 0;
        }

        // The static session ID becomes the new owner before destruction. If the lookup or the
        // call fails, localOwner stays null and ownership is left unchanged.
        MethodInfo getSessionId = typeof(ZDOMan).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(method => method.Name == "GetSessionID" && method.IsStatic && method.GetParameters().Length == 0);
        MethodInfo setOwner = typeof(ZDO).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(method => method.Name == "SetOwnerInternal" && method.GetParameters().Length == 1);
        object localOwner = null;
        if (getSessionId != null)
        {
            try { localOwner = getSessionId.Invoke(null, null); }
            catch { localOwner = null; }
        }

        int destroyed = 0;
        for (int index = 0; index < zdos.Count; index++)
        {
            ZDO zdo = zdos[index];
            // Objects still active in the scene are excluded, so only unloaded pirate data is
            // removed.
            if (zdo is null || activePirateZdos.Contains(zdo)) continue;
            if (!zdo.GetBool(PirateKey) && !zdo.GetBool(PirateCrewKey)) continue;
            try
            {
                EnsureTransientPirateZdo(zdo);
                if (localOwner != null && setOwner != null)
                {
                    ParameterInfo parameter = setOwner.GetParameters()[0];
                    // Ownership is set only when the session ID value fits the setter's parameter
                    // type, which avoids an argument exception from Invoke.
                    if (parameter.ParameterType.IsInstanceOfType(localOwner) || parameter.ParameterType == localOwner.GetType())
                        setOwner.Invoke(zdo, new[] { localOwner });
                }
                destroyZdo.Invoke(zdoMan, new object[] { zdo });
                destroyed++;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not remove one unloaded pirate ZDO during cleanup: " + ex.Message);
            }
        }
        return destroyed;
    }

    /// <summary>
    /// True only when the ship has a ZNetView with a live ZDO whose pirate flag is set. A missing
    /// view or ZDO counts as not a pirate.
    /// </summary>
    internal static bool IsPirateShip(Ship ship)
    {
        if (ship == null) return false;
        var view = ship.GetComponent<ZNetView>();
        return view != null && view.GetZDO() != null && view.GetZDO().GetBool(PirateKey);
    }

    /// <summary>
    /// Trims the name, cuts it at a "(Clone)" marker in any letter case, lowercases it, then folds
    /// known variants into one group. For example, " Draugr_Ranged(Clone) " becomes "draugr_ranged"
    /// and then "draugr". Unlisted names come back lowercased, so "Troll" gives "troll", and null
    /// or empty input gives an empty string.
    /// </summary>
    internal static string NormalizePirateFaction(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName)) return string.Empty;
        string value = prefabName.Trim();
        int cloneMarker = value.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
        if (cloneMarker >= 0) value = value.Substring(0, cloneMarker).Trim();
        string lower = value.ToLowerInvariant();
        switch (lower)
        {
            case "skeleton": return "skeleton";
            case "draugr":
            case "draugr_ranged": return "draugr";
            case "goblinarcher":
            case "goblindeepnorth":
            case "goblinshaman":
            case "fuling": return "fuling";
            case "dverger":
            case "dvergerdeepnorth":
            case "dvergermageice":
            case "dvergermagefire":
            case "dvergerashlands":
            case "dvergr": return "dvergr";
            case "charred_archer":
            case "charred_twitcher":
            case "charred_mage":
            case "charred": return "charred";
            case "fenring_cultist":
            case "fenring":
            case "cultist": return "fenring";
            case "surtling": return "surtling";
            case "frysling": return "frysling";
            case "jotun":
            case "jotunwitch": return "jotun";
            default: return lower;
        }
    }

    /// <summary>
    /// Outputs are reset to 0 and empty first, so callers see neutral values whenever this returns
    /// false.
    /// </summary>
    private static bool TryGetPirateIdentity(Character character, out int shipId, out int fleetId, out string faction)
    {
        shipId = fleetId = 0;
        faction = string.Empty;
        if (!IsPirateCrew(character)) return false;
        var view = character.GetComponent<ZNetView>();
        // IsPirateCrew can succeed through PirateCrewAnchor even without a ZDO, so the view and
        // ZDO are checked again before reading.
        if (view == null || view.GetZDO() == null) return false;
        var zdo = view.GetZDO();
        shipId = zdo.GetInt(PirateShipIdKey);
        fleetId = zdo.GetInt(PirateFleetIdKey);
        faction = NormalizePirateFaction(zdo.GetString(PirateFactionKey));
        return true;
    }

    /// <summary>
    /// Same read as the character overload, but gated on the ship's pirate flag.
    /// </summary>
    private static bool TryGetPirateIdentity(Ship ship, out int shipId, out int fleetId, out string faction)
    {
        shipId = fleetId = 0;
        faction = string.Empty;
        if (!IsPirateShip(ship)) return false;
        var view = ship.GetComponent<ZNetView>();
        if (view == null || view.GetZDO() == null) return false;
        var zdo = view.GetZDO();
        shipId = zdo.GetInt(PirateShipIdKey);
        fleetId = zdo.GetInt(PirateFleetIdKey);
        faction = NormalizePirateFaction(zdo.GetString(PirateFactionKey));
        return true;
    }

    /// <summary>
    /// Two pirates are allied when they share a positive ship id, a positive fleet id or a
    /// non-empty faction. Ids of 0 or below never match. For example, ship 3 with faction "draugr"
    /// and ship 5 with faction "draugr" are allied through the faction, while two untagged pirates
    /// with ids of 0 and empty factions are not.
    /// </summary>
    internal static bool ArePiratesAllied(Character first, Character second)
    {
        if (!TryGetPirateIdentity(first, out int firstShip, out int firstFleet, out string firstFaction)
            || !TryGetPirateIdentity(second, out int secondShip, out int secondFleet, out string secondFaction))
            return false;
        return (firstShip > 0 && firstShip == secondShip)
            || (firstFleet > 0 && firstFleet == secondFleet)
            || (!string.IsNullOrEmpty(firstFaction) && string.Equals(firstFaction, secondFaction, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Applies the same three matching rules between a crew member and a ship, and returns false
    /// when either side is not a pirate.
    /// </summary>
    internal static bool IsPirateCrewAlliedWithShip(Character crew, Ship ship)
    {
        if (!TryGetPirateIdentity(crew, out int crewShip, out int crewFleet, out string crewFaction)
            || !TryGetPirateIdentity(ship, out int vesselShip, out int vesselFleet, out string vesselFaction))
            return false;

        return (crewShip > 0 && crewShip == vesselShip)
            || (crewFleet > 0 && crewFleet == vesselFleet)
            || (!string.IsNullOrEmpty(crewFaction) && string.Equals(crewFaction, vesselFaction, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Scans every component on the ship and its children, inactive ones included. StaticTarget
    /// behaviours are disabled. WearNTear components get three targeting flags cleared and are then
    /// disabled. Matching uses the exact runtime type name, so a subclass with a different name is
    /// left untouched.
    /// </summary>
    internal static void PreparePirateHull(Ship ship)
    {
        if (ship == null) return;
        Component[] components = ship.GetComponentsInChildren<Component>(true);
        for (int index = 0; index < components.Length; index++)
        {
            Component component = components[index];
            if (component == null) continue;
            string typeName = component.GetType().Name;
            if (typeName == "StaticTarget")
            {
                if (component is Behaviour staticTarget) staticTarget.enabled = false;
            }
            else if (typeName == "WearNTear")
            {
                SetBoolFieldIfPresent(component, "m_randomTarget", false);
                SetBoolFieldIfPresent(component, "m_primaryTarget", false);
                SetBoolFieldIfPresent(component, "m_targetNonPlayerBuilt", false);
                if (component is Behaviour wearNTear) wearNTear.enabled = false;
            }
        }
    }

    /// <summary>
    /// Writes the field only when it exists and is a bool. Any reflection exception is logged at
    /// verbose level and swallowed, so hull setup carries on.
    /// </summary>
    private static void SetBoolFieldIfPresent(Component component, string fieldName, bool value)
    {
        try
        {
            FieldInfo field = component.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null && field.FieldType == typeof(bool)) field.SetValue(component, value);
        }
        catch (Exception ex)
        {
            Instance?.LogVerbose("Pirate hull targeting flag setup failed for " + fieldName + ": " + ex.Message);
        }
    }

    /// <summary>
    /// The active-anchor check runs first. Only when it fails does the check fall back to the crew
    /// flag on the ZDO.
    /// </summary>
    internal static bool IsPirateCrew(Character character)
    {
        if (character == null) return false;
        if (PirateCrewAnchor.IsActivePirateCharacter(character)) return true;
        var view = character.GetComponent<ZNetView>();
        return view != null && view.GetZDO() != null && view.GetZDO().GetBool(PirateCrewKey);
    }

    /// <summary>
    /// Returns null when the name is empty or the scene is not yet available, and otherwise returns
    /// whatever the scene's prefab lookup returns.
    /// </summary>
    internal static GameObject FindPrefab(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName) || ZNetScene.instance == null) return null;
        return ZNetScene.instance.GetPrefab(prefabName);
    }

    /// <summary>
    /// Claims ownership when the view is valid but owned elsewhere, then tries
    /// ZNetScene.Destroy(GameObject) by reflection. If that fails, it tries ZNetView's
    /// parameterless Destroy. As a last resort it logs a warning and uses plain Unity destruction,
    /// which does not go through the network layer.
    /// </summary>
    internal static void DestroyNetworkObject(GameObject target)
    {
        if (target == null) return;
        var view = target.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
        try
        {
            ZNetScene scene = ZNetScene.instance;
            MethodInfo sceneDestroy = scene == null ? null : scene.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(method => method.Name == "Destroy" && method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType == typeof(GameObject));
            // Returning on success keeps the fallbacks from running on an object that is already
            // destroyed.
            if (sceneDestroy != null)
            {
                sceneDestroy.Invoke(scene, new object[] { target });
                return;
            }
        }
        catch (Exception ex)
        {
            Instance?.LogVerbose("Network destroy failed: " + ex.Message);
        }

        var netView = target.GetComponent<ZNetView>();
        MethodInfo viewDestroy = netView == null ? null : netView.GetType().GetMethod("Destroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (viewDestroy != null)
        {
            try { viewDestroy.Invoke(netView, null); return; }
            catch (Exception ex) { Instance?.LogVerbose("ZNetView destroy failed: " + ex.Message); }
        }
        Instance?.LogWarning("Could not find a working network destroy method; the object may persist until unloading.");
        UnityEngine.Object.Destroy(target);
    }

    /// <summary>
    /// The tier is clamped to 1–7 and a single random roll picks the result. Tier 5 gives a 0.15
    /// chance of 2 and a 0.25 chance of 1, so a roll of 0.30 returns 1 and a roll of 0.45 returns
    /// 0. Tiers 1 and 2 both give a 0.10 chance of 1 and never return 2. Tier 7 reaches 0.25 plus
    /// 0.35.
    /// </summary>
    internal int GetCaptainStars(int tier)
    {
        tier = Mathf.Clamp(tier, 1, 7);
        float fiveStarChance = tier == 1 ? 0.10f : 0.05f * tier;
        float sixStarChance = tier <= 2 ? 0f : 0.05f * (tier - 2);
        float roll = UnityEngine.Random.value;
        if (roll < sixStarChance) return 2;
        if (roll < sixStarChance + fiveStarChance) return 1;
        return 0;
    }

    /// <summary>
    /// False while the config entry is unbound, so verbose logging stays off until configuration
    /// has loaded.
    /// </summary>
    internal bool IsVerboseLoggingEnabled => VerboseLogging != null && VerboseLogging.Value;
    internal void LogVerbose(string message) { if (IsVerboseLoggingEnabled) Logger.LogInfo(message); }
    internal void LogInfo(string message) => Logger.LogInfo(message);
    internal void LogWarning(string message) => Logger.LogWarning(message);

    /// <summary>
    /// Encounter state that AutoSpawnShipState.ActiveEncounter points to. The PirateShips reference
    /// is readonly, but its contents can still change.
    /// </summary>
    private sealed class AutoSpawnEncounterGate
    {
        internal int EncounterId;
        internal long CreatedAtTicks;
        internal float NextActivityCheck;
        internal bool LastActive;
        internal float PendingBonusSeconds;
        internal bool Fought;
        internal bool PlayersWon;
        internal bool BonusResolved;
        internal Vector3 GroupPosition;
        internal bool HasGroupPosition;
        internal readonly List<Ship> PirateShips = new();
    }

    private sealed class AutoSpawnShipState
    {
        internal float Remaining;
        internal float GraceUntil;
        internal bool GraceUsedThisCycle;
        internal bool ActiveLastFrame;
        internal bool ActiveThisFrame;
        internal bool SerpentSuppressedLastFrame;
        internal bool RecoveryPausedLastFrame;
        internal bool EncounterPausedLastFrame;
        internal AutoSpawnEncounterGate ActiveEncounter;
    }

    private sealed class ShipMotionSample
    {
        public Vector3 Position;
        public float SampleTime;
        public float MovingUntil = -1f;
        public float LastSeen;
    }

    /// <summary>
    /// Value-type key for _cachedOceanEnvironmentNames that combines a biome argument with two
    /// region flags.
    /// </summary>
    private readonly struct OceanWeatherCacheKey : IEquatable<OceanWeatherCacheKey>
    {
        internal readonly object BiomeArgument;
        internal readonly bool Ashlands;
        internal readonly bool DeepNorth;

        internal OceanWeatherCacheKey(object biomeArgument, bool ashlands, bool deepNorth)
        {
            BiomeArgument = biomeArgument;
            Ashlands = ashlands;
            DeepNorth = deepNorth;
        }

        /// <summary>
        /// The static object.Equals handles null and boxed values, so two keys with equal boxed
        /// biome values and the same flags compare equal.
        /// </summary>
        public bool Equals(OceanWeatherCacheKey other) => Equals(BiomeArgument, other.BiomeArgument) && Ashlands == other.Ashlands && DeepNorth == other.DeepNorth;
        public override bool Equals(object obj) => obj is OceanWeatherCacheKey key && Equals(key);
        /// <summary>
        /// A null biome argument hashes as 0. The 397 multiplier spreads the two boolean flags
        /// across the hash.
        /// </summary>
        public override int GetHashCode() => ((BiomeArgument?.GetHashCode() ?? 0) * 397 ^ Ashlands.GetHashCode()) * 397 ^ DeepNorth.GetHashCode();
    }
}
