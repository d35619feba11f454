using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace AtlasPirateShips
{
    /// <summary>
    /// Has no instance state. The caches, scratch lists and argument arrays are static fields that
    /// every caller shares.
    /// </summary>
    internal static class PirateReflection
    {
        private const System.Reflection.BindingFlags AllFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
        /// <summary>
        /// MemberwiseClone is protected on object, so it has to be reached through reflection. It
        /// makes shallow copies of ItemDrop shared data and Attack objects, so that tuning one
        /// pirate's item leaves the instance shared by other items unchanged. When this is null,
        /// the range and flame tuning methods return without changing anything.
        /// </summary>
        private static readonly System.Reflection.MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// Only the parameterless IsOwner overload is matched. When it is absent, IsOwner reports
        /// false for every view.
        /// </summary>
        private static readonly System.Reflection.MethodInfo ZNetViewIsOwnerMethod = typeof(ZNetView).GetMethod("IsOwner", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        /// <summary>
        /// Null when Character has no such field. The water-tolerance setup then logs one warning
        /// instead of writing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo CharacterTolerateWaterField = typeof(Character).GetField("m_tolerateWater", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// Read by GetShipFloatCollider. The occupancy search uses the collider to measure distance
        /// to a ship's hull instead of its pivot.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ShipFloatColliderField = typeof(Ship).GetField("m_floatCollider", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// Written only after a bool type check, so a field with a different type is left alone.
        /// </summary>
        private static readonly System.Reflection.FieldInfo CharacterDropDropsEnabledField = typeof(CharacterDrop).GetField("m_dropsEnabled", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// Resolved by name. When the type is missing, EnsureFloating skips flotation and warns
        /// once.
        /// </summary>
        private static readonly Type FloatingType = AccessTools.TypeByName("Floating");
        /// <summary>
        /// Paired by index with FloatingFallbackValues and FloatingFields. Index 0 is
        /// m_waterLevelOffset with fallback 0.5, and index 4 is m_damping with fallback 0.05.
        /// Reordering one array means reordering the other the same way.
        /// </summary>
        private static readonly string[] FloatingFieldNames = { "m_waterLevelOffset", "m_forceDistance", "m_force", "m_balanceForceFraction", "m_damping" };
        private static readonly float[] FloatingFallbackValues = { 0.5f, 1f, 0.5f, 0.02f, 0.05f };
        /// <summary>
        /// Has the same length and order as the names. Any single entry can be null when that field
        /// is missing, and both readers skip null entries.
        /// </summary>
        private static readonly System.Reflection.FieldInfo[] FloatingFields = FloatingType == null ? Array.Empty<System.Reflection.FieldInfo>() : FloatingFieldNames.Select(name => FloatingType.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)).ToArray();
        private static readonly System.Reflection.FieldInfo ItemDropFloatingField = typeof(ItemDrop).GetField("m_floating", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// Lazily filled copy of the per-field flotation coefficients, read by EnsureFloating after
        /// EnsureFloatingTemplateValues has run.
        /// </summary>
        private static float[] _floatingTemplateValues;
        /// <summary>
        /// Set before the template lookup is attempted, so the lookup runs at most once even when
        /// it fails or ObjectDB is not ready.
        /// </summary>
        private static bool _floatingTemplateValuesInitialized;
        /// <summary>
        /// Limits the missing-Floating warning to one log line, however many loot items go through
        /// EnsureFloating.
        /// </summary>
        private static bool _warnedMissingFloatingType;

        /// <summary>
        /// Matches only a static IsEnemy(Character, Character) that returns bool. The
        /// null-conditional yields null when the BaseAI type itself cannot be found.
        /// </summary>
        private static readonly System.Reflection.MethodInfo BaseAIStaticIsEnemyMethod = AccessTools.TypeByName("BaseAI")?
            .GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
            .FirstOrDefault(method => method.Name == "IsEnemy" &&
                method.ReturnType == typeof(bool) &&
                method.GetParameters().Length == 2 &&
                method.GetParameters()[0].ParameterType == typeof(Character) &&
                method.GetParameters()[1].ParameterType == typeof(Character));
        /// <summary>
        /// Reused for every Invoke to avoid allocating a new array. It is emptied in the finally
        /// block so that it does not keep the last two characters referenced.
        /// </summary>
        private static readonly object[] IsEnemyArgs = new object[2];

        /// <summary>
        /// Null inputs, or a character compared with itself, are never enemies. A player paired
        /// with an active pirate always counts as hostile, whatever their factions. Every other
        /// pair goes to the game's static IsEnemy, and a missing method or a thrown exception reads
        /// as not hostile.
        /// </summary>
        internal static bool AreCharactersEnemies(Character first, Character second)
        {
            if (first == null || second == null || first == second)
            {
                return false;
            }

            // An active pirate is always hostile to players; everything else
            // is left to vanilla BaseAI.IsEnemy.
            if ((first is Player || second is Player) &&
                (PirateCrewAnchor.IsActivePirateCharacter(first) || PirateCrewAnchor.IsActivePirateCharacter(second)))
            {
                return true;
            }

            // When no matching IsEnemy overload exists, only the player-versus-pirate rule above
            // can produce a hostile result.
            if (BaseAIStaticIsEnemyMethod == null)
            {
                return false;
            }

            try
            {
                IsEnemyArgs[0] = first;
                IsEnemyArgs[1] = second;
                // A null or non-bool return value fails the pattern match and reads as false.
                return BaseAIStaticIsEnemyMethod.Invoke(null, IsEnemyArgs) is bool result && result;
            }
            catch (Exception exception)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Character hostility lookup failed: " + exception.Message);
                return false;
            }
            finally
            {
                IsEnemyArgs[0] = null;
                IsEnemyArgs[1] = null;
            }
        }

        internal static bool IsOwner(ZNetView view)
        {
            // A null view or a missing IsOwner method counts as not owned. Callers that gate work
            // on ownership then skip it.
            if (view == null || ZNetViewIsOwnerMethod == null)
            {
                return false;
            }

            try
            {
                // Like the hostility lookup, a non-bool result is treated as false.
                return ZNetViewIsOwnerMethod.Invoke(view, null) is bool result && result;
            }
            catch (Exception exception)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Network ownership lookup failed: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Tries three probes in order: the ship the player controls, the ship the player stands
        /// on, then, for non-local players, the nearest tracked ship that reports the player
        /// aboard. The first non-null answer wins. A null player, or no probe succeeding, gives
        /// null.
        /// </summary>
        internal static Ship GetPlayerShip(Player player)
        {
            if (player == null)
            {
                return null;
            }

            // Each probe sits in its own try so that an exception in one still lets the next probe
            // run.
            try
            {
                Ship controlled = player.GetControlledShip();
                if (controlled != null)
                {
                    return controlled;
                }
            }
            catch
            {
            }

            try
            {
                Ship standing = player.GetStandingOnShip();
                if (standing != null)
                {
                    return standing;
                }
            }
            catch
            {
            }

            // For remote Player instances, fall back to the ship's own
            // occupancy test. The local player gets no such fallback.
            return player == Player.m_localPlayer ? null : GetRemotePlayerOccupiedShip(player);
        }

        /// <summary>
        /// Registers a ship for the remote-player occupancy search. Registering a ship twice has no
        /// effect because the set ignores duplicates. Nothing here removes entries; destroyed ships
        /// are pruned during the next search.
        /// </summary>
        internal static void TrackShipOccupancy(Ship ship)
        {
            if (ship != null)
            {
                OccupancyTrackedShips.Add(ship);
            }
        }

        /// <summary>
        /// The candidate ships for GetRemotePlayerOccupiedShip. A ship that was never passed to
        /// TrackShipOccupancy cannot be found by that path.
        /// </summary>
        private static readonly HashSet<Ship> OccupancyTrackedShips = new HashSet<Ship>();
        /// <summary>
        /// Scratch list for destroyed entries, because a HashSet cannot be changed while it is
        /// being enumerated. It is kept as a field so each search does not allocate.
        /// </summary>
        private static readonly List<Ship> StaleOccupancyShips = new List<Ship>();

        /// <summary>
        /// Returns null at once unless the player is inside at least one ship volume and not
        /// swimming. Among tracked ships whose IsPlayerInBoat accepts the player, it picks the one
        /// nearest in the horizontal plane.
        /// </summary>
        private static Ship GetRemotePlayerOccupiedShip(Player player)
        {
            try
            {
                // This cheap pre-check avoids scanning every tracked ship for players who are
                // clearly not aboard anything.
                if (player.InNumShipVolumes <= 0 || player.IsSwimming())
                {
                    return null;
                }

                Ship bestShip = null;
                float bestDistanceSqr = float.MaxValue;
                Vector3 playerPosition = player.transform.position;
                StaleOccupancyShips.Clear();
                foreach (Ship ship in OccupancyTrackedShips)
                {
                    // Destroyed Unity objects compare equal to null. They are gathered here and
                    // removed after the loop ends.
                    if (ship == null)
                    {
                        StaleOccupancyShips.Add(ship);
                        continue;
                    }

                    if (!ship.IsPlayerInBoat(player))
                    {
                        continue;
                    }

                    Collider floatCollider = GetShipFloatCollider(ship);
                    // Measures to the closest point on an enabled float collider, so a player near
                    // the bow of a long ship still counts as close to it. Without that collider it
                    // falls back to the ship's transform position.
                    Vector3 shipPoint = floatCollider != null && floatCollider.enabled
                        ? PirateShipController.SafeClosestPoint(floatCollider, playerPosition)
                        : ship.transform.position;
                    Vector3 delta = shipPoint - playerPosition;
                    // Zeroing y keeps differences in deck or mast height out of the ranking. Only
                    // horizontal spread decides. For example, ship A is 3 m away horizontally and
                    // ship B is 5 m away: the compared values are 9 and 25, so A wins.
                    delta.y = 0f;
                    float distanceSqr = delta.sqrMagnitude;
                    // The strict less-than means that on an exact tie, the ship enumerated first
                    // is kept.
                    if (distanceSqr < bestDistanceSqr)
                    {
                        bestDistanceSqr = distanceSqr;
                        bestShip = ship;
                    }
                }

                // Pruned after enumeration has finished, because removing during the foreach would
                // invalidate the set's enumerator.
                for (int index = 0; index < StaleOccupancyShips.Count; index++)
                {
                    OccupancyTrackedShips.Remove(StaleOccupancyShips[index]);
                }

                StaleOccupancyShips.Clear();
                return bestShip;
            }
            catch
            {
                // An exception part-way through returns null. Stale entries not yet removed stay
                // in the set until a later search clears them.
                return null;
            }
        }

        /// <summary>
        /// Prefers a Rigidbody on the ship's own object and otherwise takes the first one found
        /// among its children. The result is null when there is neither.
        /// </summary>
        internal static Rigidbody GetShipBody(Ship ship)
        {
            if (ship == null)
            {
                return null;
            }

            Rigidbody body = ship.GetComponent<Rigidbody>();
            return body != null ? body : ship.GetComponentInChildren<Rigidbody>();
        }

        /// <summary>
        /// Null when the ship is null, the field is missing, the stored value is not a Collider, or
        /// reading it throws.
        /// </summary>
        internal static Collider GetShipFloatCollider(Ship ship)
        {
            if (ship == null || ShipFloatColliderField == null)
            {
                return null;
            }

            try
            {
                return ShipFloatColliderField.GetValue(ship) as Collider;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps five prefab names, compared case-insensitively, to a ranged weapon prefab. Any
        /// other name returns with the loadout untouched. If the weapon prefab cannot be found, a
        /// warning is logged and nothing changes. Otherwise the actor gets a ranged-only randomizer
        /// set when possible, or else its own item sets are filtered down to ammunition-free ranged
        /// weapons.
        /// </summary>
        internal static void ConfigureRangedLoadout(Character actor, string prefabName)
        {
            Humanoid humanoid = actor as Humanoid;
            if (humanoid == null || string.IsNullOrEmpty(prefabName))
            {
                return;
            }

            string weaponPrefab = null;
            if (prefabName.Equals("Skeleton", StringComparison.OrdinalIgnoreCase))
            {
                weaponPrefab = "skeleton_bow";
            }
            else if (prefabName.Equals("Dverger", StringComparison.OrdinalIgnoreCase))
            {
                weaponPrefab = "DvergerArbalest_shoot";
            }
            else if (prefabName.Equals("DvergerAshlands", StringComparison.OrdinalIgnoreCase))
            {
                weaponPrefab = "DvergerArbalest_shootAshlands";
            }
            else if (prefabName.Equals("DvergerDeepNorth", StringComparison.OrdinalIgnoreCase))
            {
                weaponPrefab = "DvergerArbalest_shootDeepNorth";
            }
            else if (prefabName.Equals("GoblinDeepNorth", StringComparison.OrdinalIgnoreCase))
            {
                weaponPrefab = "GoblinSpearDeepNorth";
            }

            // Reached for prefab names outside the mapping above. Those actors keep whatever
            // loadout they already have.
            if (string.IsNullOrEmpty(weaponPrefab))
            {
                return;
            }

            GameObject weapon = AtlasPirateShipsPlugin.FindPrefab(weaponPrefab);
            if (weapon == null)
            {
                AtlasPirateShipsPlugin.Instance?.LogWarning(weaponPrefab + " prefab was not found; pirate " + prefabName + " may roll a melee weapon.");
                return;
            }

            // Prefer a role-fitting set from a HumanoidRandomizer component when
            // one is present; otherwise filter the Humanoid's own item sets.
            try
            {
                // The randomizer path returns true both when it switches sets and when it
                // deliberately keeps the current one. Either way the filtering below is skipped.
                if (TryApplyRandomizerRoleSet(actor, humanoid, prefabName, rangedRole: true))
                {
                    // Both random pools are emptied so that only the chosen set's items are added,
                    // not extra weapons or shields from these pools.
                    humanoid.m_randomWeapon = Array.Empty<GameObject>();
                    humanoid.m_randomShield = Array.Empty<GameObject>();
                    return;
                }

                // Returns new set objects. The humanoid's own sets are replaced only further down,
                // and only if something was actually removed.
                var fittedSet = FilterSetHandItems(humanoid.m_randomSets, rangedRole: true, out bool removedIncompatibleWeapons, out bool everySetHasRoleWeapon);
                // When every filtered set still holds a ranged weapon, the random weapon pool is
                // emptied. Otherwise the pool becomes the single mapped weapon. For example, a
                // Skeleton whose sets lost all their ranged items gets just skeleton_bow. Null or
                // empty sets also count as not every set having a ranged weapon, so they take the
                // mapped weapon too.
                humanoid.m_randomWeapon = everySetHasRoleWeapon ? Array.Empty<GameObject>() : new[] { weapon };
                humanoid.m_randomShield = Array.Empty<GameObject>();

                // The original sets are kept when nothing was removed, which avoids replacing them
                // with identical copies.
                if (removedIncompatibleWeapons)
                {
                    humanoid.m_randomSets = fittedSet;
                    AtlasPirateShipsPlugin.Instance?.LogVerbose("Ranged pirate " + prefabName + ": removed melee weapons/shields from its equipment sets" +
                        (everySetHasRoleWeapon ? "; keeping their own ranged weapon." : "; giving it the pirate bow."));
                }
            }
            catch (Exception exception)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate ranged loadout setup failed for " + prefabName + ": " + exception.Message);
            }
        }

        /// <summary>
        /// First narrows m_randomWeapon to its melee entries. A pool of sword and bow becomes just
        /// the sword, while a pool with no melee entry is kept and logged. Entries without ItemDrop
        /// data are not counted as melee, so they are dropped whenever narrowing happens. Next it
        /// tries a melee-only randomizer set, and after that it filters ranged items out of the
        /// humanoid's own sets.
        /// </summary>
        internal static void ConfigureMeleeLoadout(Character actor, string prefabName)
        {
            Humanoid humanoid = actor as Humanoid;
            if (humanoid == null)
            {
                return;
            }

            try
            {
                if (humanoid.m_randomWeapon != null && humanoid.m_randomWeapon.Length > 0)
                {
                    var meleeWeapons = GetMeleeWeapons(humanoid.m_randomWeapon);
                    // Leaving an all-ranged pool alone keeps the boarder armed rather than
                    // empty-handed.
                    if (meleeWeapons.Count == 0)
                    {
                        AtlasPirateShipsPlugin.Instance?.LogVerbose("Melee boarder " + prefabName + " has no melee weapon in its loadout; keeping its normal weapons.");
                    }
                    else if (meleeWeapons.Count < humanoid.m_randomWeapon.Length)
                    {
                        humanoid.m_randomWeapon = meleeWeapons.ToArray();
                    }
                }

                if (TryApplyRandomizerRoleSet(actor, humanoid, prefabName, rangedRole: false))
                {
                    return;
                }

                // Drop ranged weapons from the item sets, but only when every
                // set still keeps a melee weapon afterwards.
                var fittedSet = FilterSetHandItems(humanoid.m_randomSets, rangedRole: false, out bool removedRangedWeapons, out bool everySetHasMeleeWeapon);
                // The filtered sets are used only when every set still has a melee weapon
                // afterwards. One set left without a melee weapon keeps all the original sets, so
                // no set becomes empty-handed. Shields survive melee filtering.
                if (removedRangedWeapons && everySetHasMeleeWeapon)
                {
                    humanoid.m_randomSets = fittedSet;
                    AtlasPirateShipsPlugin.Instance?.LogVerbose("Melee boarder " + prefabName + ": removed ranged weapons from its equipment sets.");
                }
            }
            catch (Exception exception)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate melee loadout setup failed for " + prefabName + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Acts only when the actor has a component named HumanoidRandomizer, the humanoid has
        /// exactly one item set, and that component's itemSets field holds a non-empty List of
        /// ItemSet. Returning false tells the caller to fall back to filtering. Returning true
        /// means the role is handled, including the case where the current set is kept because no
        /// alternative fits.
        /// </summary>
        private static bool TryApplyRandomizerRoleSet(Character actor, Humanoid humanoid, string prefabName, bool rangedRole)
        {
            // The component is looked up by type name, so no compile-time reference to the
            // randomizer's type is needed.
            Component randomizer = actor.GetComponent("HumanoidRandomizer");
            Humanoid.ItemSet[] originalSets = humanoid.m_randomSets;
            if (randomizer == null || originalSets == null || originalSets.Length != 1 || originalSets[0] == null)
            {
                return false;
            }

            Type randomizerType = randomizer.GetType();
            const System.Reflection.BindingFlags InstanceFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            System.Reflection.FieldInfo itemSetsField = randomizerType.GetField("itemSets", InstanceFlags);
            List<Humanoid.ItemSet> creatureSets = itemSetsField?.GetValue(randomizer) as List<Humanoid.ItemSet>;
            if (creatureSets == null || creatureSets.Count == 0)
            {
                return false;
            }

            string roleName = rangedRole ? "ranged pirate" : "melee boarder";
            // When the set already rolled fits the role, nothing is rewritten and the randomizer's
            // own state is left as it is.
            if (SetFitsRole(originalSets[0], rangedRole))
            {
                return true;
            }

            // Candidates come from the randomizer's full list, not from the humanoid's single
            // rolled set.
            var candidates = new List<Humanoid.ItemSet>();
            for (int index = 0; index < creatureSets.Count; index++)
            {
                if (creatureSets[index] != null && SetFitsRole(creatureSets[index], rangedRole))
                {
                    candidates.Add(creatureSets[index]);
                }
            }

            // Let the component's own weighted picker choose among the
            // role-fitting sets.
            Humanoid.ItemSet selectedSet = PickRandomizerSet(randomizer, randomizerType, itemSetsField, creatureSets, candidates);
            // Null means either no set fits the role or the weighted picker returned an unknown
            // name. The current set stays, but true is still returned so the caller does not
            // filter it.
            if (selectedSet == null)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Randomizer gave " + roleName + " " + prefabName + " the set '" + originalSets[0].m_name +
                    "' and has no " + (rangedRole ? "ranged" : "melee") + " set enabled for it; keeping that set.");
                return true;
            }

            // Replaced by a one-element array so that the humanoid can only draw the chosen set.
            humanoid.m_randomSets = new[] { selectedSet };

            // Write the chosen set to the ZDO and switch the component's
            // current equipment to it.
            if (actor.GetComponent<ZNetView>() is ZNetView zNetView && zNetView.GetZDO() is ZDO zdo)
            {
                // Written only when both a ZNetView and its ZDO exist. Without them, only the
                // local component fields and the humanoid's sets change.
                zdo.Set("humanoidRandomizerSetName", selectedSet.m_name);
            }

            const System.Reflection.BindingFlags NameFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            // Each of the three reflective updates is skipped independently through the
            // null-conditional when the component lacks that member.
            randomizerType.GetField("m_itemSetName", NameFlags)?.SetValue(randomizer, selectedSet.m_name);
            randomizerType.GetField("m_itemSetSimplified", NameFlags)?.SetValue(randomizer, selectedSet.m_name);
            randomizerType.GetMethod("setWeaponState", NameFlags, null, new[] { typeof(string) }, null)?.Invoke(randomizer, new object[] { selectedSet.m_name });

            AtlasPirateShipsPlugin.Instance?.LogVerbose("Randomizer gave " + roleName + " " + prefabName +
                " the set '" + originalSets[0].m_name + "'; switched it to '" + selectedSet.m_name + "'.");
            return true;
        }

        /// <summary>
        /// Returns null for an empty candidate list. When the component has a parameterless
        /// getWeightedSetName returning string, that method picks among the candidates. Otherwise
        /// the pick is uniform, where Random.Range with int bounds excludes the upper bound, so
        /// three candidates give index 0, 1 or 2.
        /// </summary>
        private static Humanoid.ItemSet PickRandomizerSet(
            Component randomizer,
            Type randomizerType,
            System.Reflection.FieldInfo itemSetsField,
            List<Humanoid.ItemSet> creatureSets,
            List<Humanoid.ItemSet> candidates)
        {
            if (candidates.Count == 0)
            {
                return null;
            }

            const System.Reflection.BindingFlags InstanceFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            System.Reflection.MethodInfo weightedSetMethod = randomizerType.GetMethod("getWeightedSetName", InstanceFlags, null, Type.EmptyTypes, null);
            if (weightedSetMethod == null || weightedSetMethod.ReturnType != typeof(string))
            {
                return candidates[UnityEngine.Random.Range(0, candidates.Count)];
            }

            // The candidates are swapped in temporarily so the component's own weighting chooses
            // only among role-fitting sets.
            itemSetsField.SetValue(randomizer, candidates);
            string weightedName;
            try
            {
                // The finally block puts the full list back even when the picker throws. The
                // exception then reaches the caller's catch.
                weightedName = weightedSetMethod.Invoke(randomizer, null) as string;
            }
            finally
            {
                // Restore the original item set list immediately.
                itemSetsField.SetValue(randomizer, creatureSets);
            }

            // Names are compared ordinally and case-sensitively. A null or unmatched name falls
            // through to null, which the caller treats as nothing to switch to.
            for (int index = 0; index < candidates.Count; index++)
            {
                if (string.Equals(candidates[index].m_name, weightedName, StringComparison.Ordinal))
                {
                    return candidates[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Looks only at items that are weapons with shared data; armour, shields and null slots
        /// are ignored. A ranged role needs at least one ranged weapon and no melee weapon, and the
        /// melee role is the reverse. For example, a set with a bow and a sword fits neither role,
        /// and a set with no weapons also fits neither. A null item array never fits.
        /// </summary>
        private static bool SetFitsRole(Humanoid.ItemSet set, bool rangedRole)
        {
            if (set.m_items == null)
            {
                return false;
            }

            bool hasRangedWeapon = false;
            bool hasMeleeWeapon = false;
            for (int index = 0; index < set.m_items.Length; index++)
            {
                GameObject itemObject = set.m_items[index];
                ItemDrop drop = itemObject == null ? null : itemObject.GetComponent<ItemDrop>();
                ItemDrop.ItemData item = drop == null ? null : drop.m_itemData;
                if (item?.m_shared == null || !item.IsWeapon())
                {
                    continue;
                }

                if (IsRangedWeapon(item.m_shared))
                {
                    hasRangedWeapon = true;
                }
                else
                {
                    hasMeleeWeapon = true;
                }
            }

            return rangedRole ? hasRangedWeapon && !hasMeleeWeapon : hasMeleeWeapon && !hasRangedWeapon;
        }

        /// <summary>
        /// Never changes the input. It returns a parallel array of new ItemSet objects with
        /// filtered item lists. Non-weapon, non-shield items are always kept. Null or empty input
        /// is returned as it was, with both flags false.
        /// </summary>
        private static Humanoid.ItemSet[] FilterSetHandItems(
            Humanoid.ItemSet[] sets,
            bool rangedRole,
            out bool removedHandItems,
            out bool everySetHasRoleWeapon)
        {
            removedHandItems = false;
            everySetHasRoleWeapon = false;
            if (sets == null || sets.Length == 0)
            {
                return sets;
            }

            // Starts true and is ANDed with each set's result. A single set without a kept role
            // weapon makes it false, and so does a null set.
            everySetHasRoleWeapon = true;
            var filteredSets = new Humanoid.ItemSet[sets.Length];
            for (int setIndex = 0; setIndex < sets.Length; setIndex++)
            {
                Humanoid.ItemSet set = sets[setIndex];
                if (set == null || set.m_items == null)
                {
                    // Null sets, or sets without an item array, are copied through unchanged but
                    // count as lacking a role weapon.
                    filteredSets[setIndex] = set;
                    everySetHasRoleWeapon = false;
                    continue;
                }

                var filtered = new List<GameObject>(set.m_items.Length);
                bool hasRoleWeapon = false;
                for (int itemIndex = 0; itemIndex < set.m_items.Length; itemIndex++)
                {
                    GameObject itemObject = set.m_items[itemIndex];
                    ItemDrop drop = itemObject == null ? null : itemObject.GetComponent<ItemDrop>();
                    ItemDrop.ItemData item = drop == null ? null : drop.m_itemData;
                    ItemDrop.ItemData.SharedData shared = item == null ? null : item.m_shared;
                    // Items without shared data count as neither weapon nor shield, so the branch
                    // above keeps them.
                    bool isWeapon = shared != null && item.IsWeapon();
                    bool isShield = shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

                    if (!isWeapon && !isShield)
                    {
                        filtered.Add(itemObject);
                        continue;
                    }

                    bool keepItem;
                    if (rangedRole)
                    {
                        // Ranged pirates keep only ammunition-free weapons with
                        // at least 10 m AI range; shields are dropped.
                        keepItem = isWeapon && IsAmmoFreeRangedWeapon(shared);
                        hasRoleWeapon |= keepItem;
                    }
                    else
                    {
                        // Melee keeps shields and every weapon that is not ranged. Only a weapon
                        // can set the role flag, so a set holding just a shield does not count as
                        // armed.
                        keepItem = isShield || !IsRangedWeapon(shared);
                        hasRoleWeapon |= keepItem && isWeapon;
                    }

                    if (keepItem)
                    {
                        filtered.Add(itemObject);
                    }
                    else
                    {
                        removedHandItems = true;
                    }
                }

                // A new set is built instead of editing the old one's items, so the prefab's
                // original set object stays unchanged.
                filteredSets[setIndex] = new Humanoid.ItemSet
                {
                    m_name = set.m_name,
                    m_items = filtered.ToArray()
                };
                everySetHasRoleWeapon &= hasRoleWeapon;
            }

            return filteredSets;
        }

        /// <summary>
        /// A weapon counts as ranged when its skill is Bows or Crossbows, or when its attack is of
        /// the Projectile type. For example, a staff whose attack fires projectiles counts as
        /// ranged even though it uses neither skill.
        /// </summary>
        private static bool IsRangedWeapon(ItemDrop.ItemData.SharedData shared)
        {
            return shared.m_skillType == Skills.SkillType.Crossbows ||
                shared.m_skillType == Skills.SkillType.Bows ||
                (shared.m_attack != null && shared.m_attack.m_attackType == Attack.AttackType.Projectile);
        }

        /// <summary>
        /// Also requires an empty ammo type and an AI attack range of at least 10. For example, a
        /// projectile weapon with no ammo type and range 12 passes, but the same weapon at range 8,
        /// or any weapon that names an ammo type, fails.
        /// </summary>
        private static bool IsAmmoFreeRangedWeapon(ItemDrop.ItemData.SharedData shared)
        {
            return IsRangedWeapon(shared) &&
                string.IsNullOrEmpty(shared.m_ammoType) &&
                shared.m_aiAttackRange >= 10f;
        }

        /// <summary>
        /// Returns a new list, never null, with entries whose ItemDrop shared data exists and is
        /// not ranged. Null objects and objects without item data are left out.
        /// </summary>
        private static List<GameObject> GetMeleeWeapons(GameObject[] weapons)
        {
            var result = new List<GameObject>();
            if (weapons == null)
            {
                return result;
            }

            for (int index = 0; index < weapons.Length; index++)
            {
                GameObject weapon = weapons[index];
                ItemDrop drop = weapon == null ? null : weapon.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = drop == null || drop.m_itemData == null ? null : drop.m_itemData.m_shared;
                if (shared != null && !IsRangedWeapon(shared))
                {
                    result.Add(weapon);
                }
            }

            return result;
        }

        /// <summary>
        /// Puts the actor on the shared fallback team. The actor ends up with the group
        /// AtlasPirates_unassigned.
        /// </summary>
        internal static void ConfigurePirateFaction(Character actor)
        {
            ConfigurePirateTeam(actor, "unassigned");
        }

        /// <summary>
        /// Sets the group to AtlasPirates_ followed by the team ID, and the faction to
        /// PlainsMonsters. For example, crew3 becomes AtlasPirates_crew3, and a null or empty ID
        /// becomes AtlasPirates_unassigned. It then runs water tolerance, random-flight and
        /// structure-target setup.
        /// </summary>
        internal static void ConfigurePirateTeam(Character actor, string pirateFaction)
        {
            if (actor == null)
            {
                return;
            }

            try
            {
                const System.Reflection.BindingFlags InstanceFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

                // Each crew shares one group ID; a rival crew uses a different
                // ID. All pirates are put into the PlainsMonsters faction.
                System.Reflection.FieldInfo groupField = typeof(Character).GetField("m_group", InstanceFlags);
                // Both fields are checked for existence and type before writing, so a differently
                // shaped Character leaves that part unset without throwing.
                if (groupField != null && groupField.FieldType == typeof(string))
                {
                    string teamId = string.IsNullOrEmpty(pirateFaction) ? "unassigned" : pirateFaction;
                    groupField.SetValue(actor, "AtlasPirates_" + teamId);
                }

                System.Reflection.FieldInfo factionField = typeof(Character).GetField("m_faction", InstanceFlags);
                if (factionField != null && factionField.FieldType.IsEnum)
                {
                    // Enum.Parse ignores case here. It throws when the enum has no such name, and
                    // the catch below then also skips the three setup calls that follow.
                    object piratesFaction = Enum.Parse(factionField.FieldType, "PlainsMonsters", true);
                    factionField.SetValue(actor, piratesFaction);
                }

                ConfigurePirateWaterTolerance(actor);
                DisablePirateRandomFlight(actor);
                SuppressStructureTargeting(actor);
            }
            catch (Exception exception)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate faction/group setup failed: " + exception.Message);
            }
        }

        private static bool _warnedMissingTolerateWaterField;

        /// <summary>
        /// Makes only actors whose prefab name contains Surtling, in any case, tolerant of water.
        /// The name comes from Utils.GetPrefabName, and falls back to the raw object name when that
        /// is empty.
        /// </summary>
        private static void ConfigurePirateWaterTolerance(Character actor)
        {
            if (actor == null || actor.gameObject == null)
            {
                return;
            }

            string prefabName = Utils.GetPrefabName(actor.gameObject);
            if (string.IsNullOrEmpty(prefabName))
            {
                prefabName = actor.gameObject.name ?? string.Empty;
            }

            // Only Surtling variants are made water tolerant.
            if (prefabName.IndexOf("Surtling", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            // When the field is missing or is not a bool, a single warning is logged the first
            // time, and later Surtlings are skipped silently.
            if (CharacterTolerateWaterField != null && CharacterTolerateWaterField.FieldType == typeof(bool))
            {
                CharacterTolerateWaterField.SetValue(actor, true);
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate Surtling waterproofing enabled for " + prefabName + ".");
            }
            else if (!_warnedMissingTolerateWaterField)
            {
                _warnedMissingTolerateWaterField = true;
                AtlasPirateShipsPlugin.Instance?.LogWarning("Character.m_tolerateWater was not found; pirate Surtlings may still take water damage.");
            }
        }

        /// <summary>
        /// Turns off BaseAI's random flying for a pirate.
        /// </summary>
        private static void DisablePirateRandomFlight(Character actor)
        {
            // The m_randomFly check keeps the write to cases where flight is actually enabled.
            BaseAI baseAI = actor == null ? null : actor.GetComponent<BaseAI>();
            if (baseAI != null && baseAI.m_randomFly)
            {
                baseAI.m_randomFly = false;
            }
        }

        /// <summary>
        /// Only a component named MonsterAI is looked at. Unlike the targeting and alert helpers,
        /// there is no BaseAI fallback here.
        /// </summary>
        internal static void SuppressStructureTargeting(Character actor)
        {
            if (actor == null)
            {
                return;
            }

            SuppressStructureTargeting(actor.GetComponent("MonsterAI"));
        }

        /// <summary>
        /// Member handles for one AI type. Any of them is null when that type lacks the field.
        /// </summary>
        private sealed class StructureTargetMembers
        {
            internal System.Reflection.FieldInfo AttackPlayerObjects;
            internal System.Reflection.FieldInfo AttackPlayerObjectsWhenAlerted;
            internal System.Reflection.FieldInfo TargetStatic;
        }

        /// <summary>
        /// Keyed by the runtime AI type, so each type is reflected once and every later call does
        /// only dictionary lookups and writes.
        /// </summary>
        private static readonly Dictionary<Type, StructureTargetMembers> StructureTargetCache =
            new Dictionary<Type, StructureTargetMembers>();

        /// <summary>
        /// Turns off both flags for attacking player-built objects and clears the current static
        /// target. The bool fields are written only when they really are bool. Exceptions are
        /// logged verbosely and ignored.
        /// </summary>
        internal static void SuppressStructureTargeting(Component ai)
        {
            if (ai == null)
            {
                return;
            }

            try
            {
                Type type = ai.GetType();
                if (!StructureTargetCache.TryGetValue(type, out StructureTargetMembers members))
                {
                    const System.Reflection.BindingFlags InstanceFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                    members = new StructureTargetMembers
                    {
                        AttackPlayerObjects = type.GetField("m_attackPlayerObjects", InstanceFlags),
                        AttackPlayerObjectsWhenAlerted = type.GetField("m_attackPlayerObjectsWhenAlerted", InstanceFlags),
                        TargetStatic = type.GetField("m_targetStatic", InstanceFlags)
                    };
                    StructureTargetCache[type] = members;
                }

                if (members.AttackPlayerObjects != null && members.AttackPlayerObjects.FieldType == typeof(bool))
                {
                    members.AttackPlayerObjects.SetValue(ai, false);
                }

                if (members.AttackPlayerObjectsWhenAlerted != null && members.AttackPlayerObjectsWhenAlerted.FieldType == typeof(bool))
                {
                    members.AttackPlayerObjectsWhenAlerted.SetValue(ai, false);
                }

                // Clearing the static target drops any structure the AI has already locked onto,
                // not just future choices.
                if (members.TargetStatic != null)
                {
                    members.TargetStatic.SetValue(ai, null);
                }
            }
            catch (Exception exception)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate structure-target suppression failed: " + exception.Message);
            }
        }

        internal static void ForceCombatAlert(Character actor)
        {
            if (actor == null)
            {
                return;
            }

            // Prefers MonsterAI and falls back to BaseAI, both looked up by type name. A null
            // result makes the inner overload return immediately.
            Component ai = actor.GetComponent("MonsterAI");
            if (ai == null)
            {
                ai = actor.GetComponent("BaseAI");
            }
            ForceCombatAlert(ai);
        }

        /// <summary>
        /// Handles and a prebuilt argument array for one AI type, so invoking SetAggravated needs
        /// no per-call allocation.
        /// </summary>
        private sealed class CombatAlertMembers
        {
            internal System.Reflection.MethodInfo SetAlerted;
            internal System.Reflection.FieldInfo Alerted;
            internal System.Reflection.FieldInfo Aggravated;
            internal System.Reflection.MethodInfo SetAggravated;
            internal object[] SetAggravatedArgs;
        }

        private static readonly Dictionary<Type, CombatAlertMembers> CombatAlertCache =
            new Dictionary<Type, CombatAlertMembers>();
        /// <summary>
        /// Shared single-true argument array, passed to every SetAlerted call.
        /// </summary>
        private static readonly object[] TrueBoolArgs = { true };

        /// <summary>
        /// Uses every route the AI type offers: it calls SetAlerted(true), sets m_alerted and
        /// m_aggravated to true, and calls SetAggravated with true first. Each route is skipped
        /// independently when missing, and any exception is logged verbosely.
        /// </summary>
        private static void ForceCombatAlert(Component ai)
        {
            if (ai == null)
            {
                return;
            }

            try
            {
                Type type = ai.GetType();
                if (!CombatAlertCache.TryGetValue(type, out CombatAlertMembers members))
                {
                    const System.Reflection.BindingFlags InstanceFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                    members = new CombatAlertMembers
                    {
                        SetAlerted = type.GetMethods(InstanceFlags).FirstOrDefault(method =>
                            method.Name == "SetAlerted" &&
                            method.GetParameters().Length == 1 &&
                            method.GetParameters()[0].ParameterType == typeof(bool)),
                        Alerted = type.GetField("m_alerted", InstanceFlags),
                        Aggravated = type.GetField("m_aggravated", InstanceFlags),
                        SetAggravated = type.GetMethods(InstanceFlags).FirstOrDefault(method =>
                            method.Name == "SetAggravated" &&
                            method.GetParameters().Length >= 1 &&
                            method.GetParameters()[0].ParameterType == typeof(bool))
                    };

                    // Fill the remaining SetAggravated parameters with default
                    // enum/struct values instead of null.
                    if (members.SetAggravated != null)
                    {
                        System.Reflection.ParameterInfo[] parameters = members.SetAggravated.GetParameters();
                        members.SetAggravatedArgs = new object[parameters.Length];
                        members.SetAggravatedArgs[0] = true;
                        // Each extra parameter gets a default value. For example, a signature of
                        // bool followed by an enum gets true and that enum's value 0. Struct
                        // parameters get their default instance, and reference parameters get
                        // null.
                        for (int index = 1; index < parameters.Length; index++)
                        {
                            Type parameterType = parameters[index].ParameterType;
                            if (parameterType.IsEnum)
                            {
                                members.SetAggravatedArgs[index] = Enum.ToObject(parameterType, 0);
                            }
                            else if (parameterType.IsValueType)
                            {
                                members.SetAggravatedArgs[index] = Activator.CreateInstance(parameterType);
                            }
                            else
                            {
                                members.SetAggravatedArgs[index] = null;
                            }
                        }
                    }

                    CombatAlertCache[type] = members;
                }

                if (members.SetAlerted != null)
                {
                    // The method is called before the fields are written, so the fields end up
                    // true even if SetAlerted resets them.
                    members.SetAlerted.Invoke(ai, TrueBoolArgs);
                }

                if (members.Alerted != null && members.Alerted.FieldType == typeof(bool))
                {
                    members.Alerted.SetValue(ai, true);
                }

                if (members.Aggravated != null && members.Aggravated.FieldType == typeof(bool))
                {
                    members.Aggravated.SetValue(ai, true);
                }

                if (members.SetAggravated != null && members.SetAggravatedArgs != null)
                {
                    members.SetAggravated.Invoke(ai, members.SetAggravatedArgs);
                }
            }
            catch (Exception exception)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate combat-alert setup failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Cultist actors are sent to flame tuning, with reach clamped to 4–16 (default 8) and AI
        /// range clamped to 4–20 (default 10) when the plugin or its settings are missing. For
        /// every other actor, desiredRange is clamped to 6–40. Each inventory item whose AI range
        /// lies in [4.5, desiredRange) then gets its own cloned shared data with the AI range
        /// raised to desiredRange.
        /// </summary>
        internal static void ExtendRangedAttackRange(Character actor, float desiredRange)
        {
            Humanoid humanoid = actor as Humanoid;
            if (humanoid == null || MemberwiseCloneMethod == null)
            {
                return;
            }

            // Substring tests on the scene object name, so instance-name suffixes do not prevent a
            // match.
            bool isCultist = actor.gameObject.name.IndexOf("Fenring_Cultist", StringComparison.OrdinalIgnoreCase) >= 0;
            if (isCultist)
            {
                AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
                float cultistReach = plugin != null && plugin.PirateCultistFlameReach != null ? Mathf.Clamp(plugin.PirateCultistFlameReach.Value, 4f, 16f) : 8f;
                float cultistAiRange = plugin != null && plugin.PirateCultistAIAttackRange != null ? Mathf.Clamp(plugin.PirateCultistAIAttackRange.Value, 4f, 20f) : 10f;
                TunePirateCultistFlame(humanoid, cultistReach, cultistAiRange);
                return;
            }

            // Charred mages get their summon staff's AI range set to zero so
            // the AI never selects it.
            bool isCharredMage = actor.gameObject.name.IndexOf("Charred_Mage", StringComparison.OrdinalIgnoreCase) >= 0;

            // Worked example with desiredRange 30: an item at 20 is raised to 30, an item at 2
            // counts as melee and is skipped, and an item at 35 is already long enough. A
            // requested 50 is clamped to 40.
            desiredRange = Mathf.Clamp(desiredRange, 6f, 40f);
            try
            {
                Inventory inventory = humanoid.GetInventory();
                if (inventory == null)
                {
                    return;
                }

                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item == null || item.m_shared == null)
                    {
                        continue;
                    }

                    string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : string.Empty;
                    // Lowering this staff's AI range to 0 keeps the AI from choosing it. The check
                    // just below makes repeated calls skip the clone once it is already at or near
                    // zero.
                    if (isCharredMage && prefabName.IndexOf("charred_magestaff_summon", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (item.m_shared.m_aiAttackRange <= 0.01f)
                        {
                            continue;
                        }

                        // Cloned so that only this inventory item points at the zeroed copy, and
                        // the prefab's shared data stays unchanged.
                        object clonedSummonShared = MemberwiseCloneMethod.Invoke(item.m_shared, null);
                        if (clonedSummonShared is ItemDrop.ItemData.SharedData disabledSharedData)
                        {
                            disabledSharedData.m_aiAttackRange = 0f;
                            item.m_shared = disabledSharedData;
                        }
                        continue;
                    }

                    // The 0.01 tolerance stops an item already at desiredRange from being cloned
                    // again on every call.
                    if (item.m_shared.m_aiAttackRange < 4.5f || item.m_shared.m_aiAttackRange >= desiredRange - 0.01f)
                    {
                        continue;
                    }

                    object cloned = MemberwiseCloneMethod.Invoke(item.m_shared, null);
                    if (cloned is ItemDrop.ItemData.SharedData sharedData)
                    {
                        sharedData.m_aiAttackRange = desiredRange;
                        item.m_shared = sharedData;
                    }
                }
            }
            catch (Exception exception)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate ranged attack-range extension failed: " + exception.Message);
            }

        }

        // Keep the vanilla spawn object untouched. Cloned ItemDrop.SharedData instances
        // are scoped to only the pirate's Humanoid inventory.
        internal static void TunePirateCultistFlame(Humanoid humanoid, float flameReach, float aiRange)
        {
            // Scales the flame projectile velocity with the configured reach
            // and sets the AI attack range on a cloned copy of the first flame item.
            if (humanoid == null || MemberwiseCloneMethod == null)
            {
                // Worked example: with reach 8 and AI range 10, the target projectile velocity is
                // 20, the minimum AI range is 2, and the attack spawn offset is set to 0.
                return;
            }

            flameReach = Mathf.Clamp(flameReach, 4f, 16f);
            // The AI range is clamped between the reach and 20, so it is never shorter than the
            // flame's reach. For example, reach 12 with a requested 10 becomes 12.
            aiRange = Mathf.Clamp(aiRange, flameReach, 20f);

            try
            {
                Inventory inventory = humanoid.GetInventory();
                if (inventory == null)
                    return;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item == null || item.m_shared == null)
                        continue;

                    string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : string.Empty;
                    string itemName = item.m_shared.m_name ?? string.Empty;
                    // An item counts as a flame if its drop prefab name contains
                    // Fenring_attack_flames, if the name contains both cultist and flame, or if
                    // its shared name contains flame. Only the first match is changed, because of
                    // the break at the end of the loop.
                    bool isCultistFlame = prefabName.IndexOf("Fenring_attack_flames", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        (prefabName.IndexOf("cultist", StringComparison.OrdinalIgnoreCase) >= 0 && prefabName.IndexOf("flame", StringComparison.OrdinalIgnoreCase) >= 0) ||
                        itemName.IndexOf("flame", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!isCultistFlame)
                        continue;

                    // 10 m/s corresponds to a 4 m reach; scale proportionally.
                    float desiredProjectileVelocity = 10f * (flameReach / 4f);
                    // Missing attack data reads as velocity 0 and spawn offset 0, which fails the
                    // velocity check below unless the target velocity is also near 0.
                    float currentProjectileVelocity = item.m_shared.m_attack != null ? item.m_shared.m_attack.m_projectileVel : 0f;
                    float currentAttackSpawnOffset = item.m_shared.m_attack != null ? item.m_shared.m_attack.m_attackRange : 0f;
                    // When the first flame item already meets all three targets, the method
                    // returns and the inventory is not scanned further. This makes repeated calls
                    // cheap no-ops.
                    if (item.m_shared.m_aiAttackRange >= aiRange - 0.01f &&
                        Mathf.Abs(currentProjectileVelocity - desiredProjectileVelocity) <= 0.05f &&
                        Mathf.Abs(currentAttackSpawnOffset) <= 0.01f)
                    {
                        return;
                    }

                    // If cloning fails, the loop moves on and tries the next flame-matching item
                    // instead.
                    object cloned = MemberwiseCloneMethod.Invoke(item.m_shared, null);
                    if (!(cloned is ItemDrop.ItemData.SharedData sharedData))
                        continue;

                    sharedData.m_aiAttackRange = aiRange;
                    // The minimum AI range is 2 or a quarter of the AI range, whichever is
                    // smaller. For example, AI range 10 gives 2, and AI range 6 gives 1.5. Since
                    // the AI range is at least 4, the minimum is at least 1.
                    sharedData.m_aiAttackRangeMin = Mathf.Min(2f, aiRange * 0.25f);
                    if (sharedData.m_attack != null)
                    {
                        // A shallow clone of shared data still points to the original Attack
                        // object, so the Attack is cloned as well before it is edited.
                        object cloneVariant = MemberwiseCloneMethod.Invoke(sharedData.m_attack, null);
                        if (cloneVariant is Attack attackVariant)
                        {
                            attackVariant.m_attackRange = 0f;
                            attackVariant.m_projectileVel = desiredProjectileVelocity;
                            // The minimum velocity scales by the same reach-over-4 factor and is
                            // floored at 0.1. For example, a minimum of 5 at reach 8 becomes 10.
                            attackVariant.m_projectileVelMin = Mathf.Max(0.1f, attackVariant.m_projectileVelMin * (flameReach / 4f));
                            sharedData.m_attack = attackVariant;
                        }
                    }

                    item.m_shared = sharedData;
                    AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate Cultist flame tuned: travelReach=" + flameReach.ToString("0.0") + "m projectileVel=" + desiredProjectileVelocity.ToString("0.0") + "m/s spawnOffset=0 aiMax=" + aiRange.ToString("0.0") + "m.");
                    break;
                }
            }
            catch (Exception exception)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate Cultist flame tuning failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Returns early when the actor is mid-attack or the target is farther away than
        /// closeDistance. Values below 1, including 0 or negative, are treated as 1 m. Among items
        /// whose AI range lies strictly between 0.05 and 4.5, it equips the one with the longest
        /// range, unless that item is already the current weapon.
        /// </summary>
        internal static void PreferMeleeWhenClose(Character actor, Character target, float closeDistance)
        {
            Humanoid humanoid = actor as Humanoid;
            if (humanoid == null || target == null || actor.InAttack())
            {
                return;
            }

            if (Vector3.Distance(actor.transform.position, target.transform.position) > Mathf.Max(1f, closeDistance))
            {
                return;
            }

            try
            {
                Inventory inventory = humanoid.GetInventory();
                if (inventory == null)
                {
                    return;
                }

                var weapons = inventory.GetAllItems();
                ItemDrop.ItemData melee = null;
                float longestMeleeRange = -1f;
                for (int index = 0; index < weapons.Count; index++)
                {
                    ItemDrop.ItemData weapon = weapons[index];
                    if (weapon == null || weapon.m_shared == null)
                    {
                        continue;
                    }

                    float weaponRange = weapon.m_shared.m_aiAttackRange;
                    // The 4.5 cutoff is the same value ExtendRangedAttackRange uses for the lower
                    // edge of ranged weapons, so the two helpers split the inventory the same way.
                    if (weaponRange <= 0.05f || weaponRange >= 4.5f)
                    {
                        continue;
                    }

                    // Worked example: items with ranges 2.0, 3.0 and 25 lead to 3.0 being chosen.
                    // On equal ranges, the first item in inventory order is kept.
                    if (weaponRange > longestMeleeRange)
                    {
                        longestMeleeRange = weaponRange;
                        melee = weapon;
                    }
                }

                if (melee != null && humanoid.GetCurrentWeapon() != melee)
                {
                    humanoid.EquipItem(melee, true);
                }
            }
            catch (Exception exception)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate boarding melee selection failed: " + exception.Message);
            }
        }


        /// <summary>
        /// Does nothing when the actor is mid-attack or already within closeDistance of the target.
        /// This threshold has no 1 m floor, unlike the melee helper. Dverger and Charred_Mage
        /// actors look for their named weapon first. All other actors equip the inventory item with
        /// the greatest AI range of at least 4.5.
        /// </summary>
        internal static void PreferRangedUntilClose(Character actor, Character target, float closeDistance)
        {
            Humanoid humanoid = actor as Humanoid;
            if (humanoid == null || target == null || actor.InAttack())
            {
                return;
            }

            if (Vector3.Distance(actor.transform.position, target.transform.position) <= closeDistance)
            {
                return;
            }

            try
            {
                Inventory inventory = humanoid.GetInventory();
                if (inventory == null)
                {
                    return;
                }

                var weapons = inventory.GetAllItems();
                bool isDverger = actor.gameObject.name.IndexOf("Dverger", StringComparison.OrdinalIgnoreCase) >= 0;
                bool isCharredMage = actor.gameObject.name.IndexOf("Charred_Mage", StringComparison.OrdinalIgnoreCase) >= 0;
                ItemDrop.ItemData ranged = null;
                float bestRange = -1f;

                for (int index = 0; index < weapons.Count; index++)
                {
                    ItemDrop.ItemData weapon = weapons[index];
                    if (weapon == null)
                        continue;
                    string weaponPrefabName = weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : string.Empty;
                    // Charred mages always prefer their fire staff at range.
                    if (isCharredMage && weaponPrefabName.IndexOf("charred_magestaff_fire", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        ranged = weapon;
                        break;
                    }
                    // Dvergers always prefer their arbalest at range.
                    if (isDverger &&
                        weaponPrefabName.IndexOf("DvergerArbalest_shoot", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        ranged = weapon;
                        break;
                    }
                    if (weapon.m_shared == null)
                        continue;
                    float weaponRange = weapon.m_shared.m_aiAttackRange;
                    // For Dvergers and mages the general ranking is skipped during this pass, so
                    // bestRange is still -1 when the fallback loop starts.
                    if (!isCharredMage &&
                        !isDverger &&
                        weaponRange >= 4.5f &&
                        weaponRange > bestRange)
                    {
                        bestRange = weaponRange;
                        ranged = weapon;
                    }
                }

                // When the named weapon is absent, these two kinds fall back to the same rule as
                // everyone else: the greatest AI range of at least 4.5.
                if (ranged == null && (isCharredMage || isDverger))
                {
                    for (int index = 0; index < weapons.Count; index++)
                    {
                        ItemDrop.ItemData fallback = weapons[index];
                        if (fallback == null || fallback.m_shared == null)
                            continue;
                        if (fallback.m_shared.m_aiAttackRange >= 4.5f && fallback.m_shared.m_aiAttackRange > bestRange)
                        {
                            bestRange = fallback.m_shared.m_aiAttackRange;
                            ranged = fallback;
                        }
                    }
                }

                // Equipping is skipped when the chosen item is already in hand, which avoids
                // re-equipping on every call.
                if (ranged == null || humanoid.GetCurrentWeapon() == ranged)
                {
                    return;
                }

                humanoid.EquipItem(ranged, true);
            }
            catch (Exception exception)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate ranged-first weapon selection failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Clamps the level to 1–3, so 5 becomes 3 and 0 becomes 1. It uses a SetLevel(int) method
        /// when one exists and otherwise writes an int m_level field. It returns true only when one
        /// of these writes happened, and false on null input, missing members or a thrown
        /// exception. The method lookup is repeated on each call instead of cached.
        /// </summary>
        internal static bool SetCharacterLevel(Character character, int level)
        {
            if (character == null)
            {
                return false;
            }

            try
            {
                System.Reflection.MethodInfo method = typeof(Character).GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .FirstOrDefault(candidate => candidate.Name == "SetLevel" && candidate.GetParameters().Length == 1 && candidate.GetParameters()[0].ParameterType == typeof(int));
                if (method != null)
                {
                    method.Invoke(character, new object[] { Mathf.Clamp(level, 1, 3) });
                    return true;
                }

                const System.Reflection.BindingFlags InstanceFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                System.Reflection.FieldInfo field = typeof(Character).GetField("m_level", InstanceFlags);
                if (field != null && field.FieldType == typeof(int))
                {
                    field.SetValue(character, Mathf.Clamp(level, 1, 3));
                    return true;
                }
            }
            catch (Exception exception)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Captain level setup failed: " + exception.Message);
            }

            return false;
        }

        /// <summary>
        /// Handles for one AI type, plus that type's own argument array for SetTarget, reused on
        /// each call.
        /// </summary>
        private sealed class TargetMembers
        {
            internal System.Reflection.MethodInfo SetTarget;
            internal System.Reflection.FieldInfo CreatureTarget;
            internal System.Reflection.FieldInfo LegacyTarget;
            internal System.Reflection.FieldInfo StaticTarget;
            internal readonly object[] SetTargetArgs = new object[1];
        }

        /// <summary>
        /// Shared by SetTarget and ClearTarget, so whichever runs first for an AI type fills the
        /// entry for both.
        /// </summary>
        private static readonly Dictionary<Type, TargetMembers> TargetCache =
            new Dictionary<Type, TargetMembers>();

        /// <summary>
        /// Finds MonsterAI, falling back to BaseAI. It then calls a one-argument SetTarget that
        /// accepts a Character, writes m_targetCreature and m_target where their types accept the
        /// target, and finishes by forcing a combat alert. When the AI type offers both, the method
        /// and the fields are all applied.
        /// </summary>
        internal static void SetTarget(Character actor, Character target)
        {
            if (actor == null || target == null)
            {
                return;
            }

            try
            {
                Component ai = actor.GetComponent("MonsterAI");
                if (ai == null)
                {
                    ai = actor.GetComponent("BaseAI");
                }

                if (ai == null)
                {
                    return;
                }

                Type aiType = ai.GetType();
                if (!TargetCache.TryGetValue(aiType, out TargetMembers members))
                {
                    const System.Reflection.BindingFlags InstanceFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                    members = new TargetMembers
                    {
                        SetTarget = aiType.GetMethods(InstanceFlags).Where(method => method.Name == "SetTarget" && method.GetParameters().Length == 1).FirstOrDefault(method => method.GetParameters()[0].ParameterType.IsAssignableFrom(typeof(Character))),
                        CreatureTarget = aiType.GetField("m_targetCreature", InstanceFlags),
                        LegacyTarget = aiType.GetField("m_target", InstanceFlags),
                        StaticTarget = aiType.GetField("m_targetStatic", InstanceFlags)
                    };
                    TargetCache[aiType] = members;
                }

                // Keep structure targeting off before and after assigning the
                // character target.
                SuppressStructureTargeting(ai);

                if (members.SetTarget != null)
                {
                    members.SetTargetArgs[0] = target;
                    // The argument slot is emptied in finally so that the cached array does not
                    // keep the target referenced.
                    try { members.SetTarget.Invoke(ai, members.SetTargetArgs); }
                    finally { members.SetTargetArgs[0] = null; }
                }

                // Checked against the target's runtime type. A Player target therefore fits a
                // field declared as Character, but not one declared as an unrelated type.
                if (members.CreatureTarget != null && members.CreatureTarget.FieldType.IsAssignableFrom(target.GetType()))
                {
                    members.CreatureTarget.SetValue(ai, target);
                }

                if (members.LegacyTarget != null && members.LegacyTarget.FieldType.IsAssignableFrom(target.GetType()))
                {
                    members.LegacyTarget.SetValue(ai, target);
                }

                SuppressStructureTargeting(ai);
                ForceCombatAlert(ai);
            }
            catch (Exception exception)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate aggro setup failed: " + exception.Message);
            }
        }


        /// <summary>
        /// Nulls the legacy, creature and static target fields where they are reference types, then
        /// suppresses structure targeting again. Unlike SetTarget, it does not call a SetTarget
        /// method.
        /// </summary>
        internal static void ClearTarget(Character actor)
        {
            if (actor == null)
            {
                return;
            }

            try
            {
                Component ai = actor.GetComponent("MonsterAI");
                if (ai == null)
                {
                    ai = actor.GetComponent("BaseAI");
                }

                if (ai == null)
                {
                    return;
                }

                Type aiType = ai.GetType();
                if (!TargetCache.TryGetValue(aiType, out TargetMembers members))
                {
                    const System.Reflection.BindingFlags InstanceFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                    members = new TargetMembers
                    {
                        SetTarget = aiType.GetMethods(InstanceFlags).Where(method => method.Name == "SetTarget" && method.GetParameters().Length == 1).FirstOrDefault(method => method.GetParameters()[0].ParameterType.IsAssignableFrom(typeof(Character))),
                        CreatureTarget = aiType.GetField("m_targetCreature", InstanceFlags),
                        LegacyTarget = aiType.GetField("m_target", InstanceFlags),
                        StaticTarget = aiType.GetField("m_targetStatic", InstanceFlags)
                    };
                    TargetCache[aiType] = members;
                }

                if (members.LegacyTarget != null && !members.LegacyTarget.FieldType.IsValueType)
                {
                    members.LegacyTarget.SetValue(ai, null);
                }

                if (members.CreatureTarget != null && !members.CreatureTarget.FieldType.IsValueType)
                {
                    members.CreatureTarget.SetValue(ai, null);
                }

                if (members.StaticTarget != null && !members.StaticTarget.FieldType.IsValueType)
                {
                    members.StaticTarget.SetValue(ai, null);
                }

                SuppressStructureTargeting(ai);
            }
            catch (Exception exception)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate target clear failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Handles for one character type, used to zero its movement direction.
        /// </summary>
        private sealed class MovementMembers
        {
            internal System.Reflection.MethodInfo SetMoveDir;
            internal System.Reflection.FieldInfo MoveDir;
        }

        /// <summary>
        /// Keyed by the actor's runtime type, so Humanoid and Player subclasses each get their own
        /// entry.
        /// </summary>
        private static readonly Dictionary<Type, MovementMembers> MovementCache =
            new Dictionary<Type, MovementMembers>();

        /// <summary>
        /// Clears the character's movement direction, via SetMoveDir when
        /// available or the m_moveDir field otherwise.
        /// </summary>
        internal static void ClearMovementIntent(Character actor)
        {
            if (actor == null)
            {
                return;
            }

            try
            {
                Type type = actor.GetType();
                if (!MovementCache.TryGetValue(type, out MovementMembers members))
                {
                    const System.Reflection.BindingFlags InstanceFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                    members = new MovementMembers
                    {
                        SetMoveDir = type.GetMethod("SetMoveDir", InstanceFlags, null, new[] { typeof(Vector3) }, null),
                        MoveDir = type.GetField("m_moveDir", InstanceFlags)
                    };
                    MovementCache[type] = members;
                }

                // The method is preferred. The field is written only when no SetMoveDir(Vector3)
                // exists and the field really is a Vector3.
                if (members.SetMoveDir != null)
                {
                    members.SetMoveDir.Invoke(actor, ZeroMoveDirArgs);
                }
                else if (members.MoveDir != null && members.MoveDir.FieldType == typeof(Vector3))
                {
                    members.MoveDir.SetValue(actor, Vector3.zero);
                }
            }
            catch (Exception exception)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate station movement suppression failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Changes nothing when the actor has no CharacterDrop component or the field is missing or
        /// not a bool.
        /// </summary>
        internal static void SetCharacterDropsEnabled(Character character, bool enabled)
        {
            if (character == null)
            {
                return;
            }

            try
            {
                // Toggles CharacterDrop.m_dropsEnabled when the field exists.
                CharacterDrop characterDrop = character.GetComponent<CharacterDrop>();
                if (characterDrop != null && CharacterDropDropsEnabledField != null &&
                    CharacterDropDropsEnabledField.FieldType == typeof(bool))
                {
                    CharacterDropDropsEnabledField.SetValue(characterDrop, enabled);
                }
            }
            catch (Exception exception)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Could not set pirate CharacterDrop eligibility: " + exception.Message);
            }
        }

        /// <summary>
        /// Declared after its only use but initialized together with the other static fields, so
        /// ClearMovementIntent always sees it set.
        /// </summary>
        private static readonly object[] ZeroMoveDirArgs = new object[] { Vector3.zero };

        /// <summary>
        /// Runs once. It starts from a copy of the fallback coefficients and overwrites each index
        /// with the float read from the Wood item's Floating component. Fields that are missing or
        /// not float keep their fallback. Because the flag is set first, a first call made before
        /// ObjectDB exists keeps the fallback values from then on.
        /// </summary>
        private static void EnsureFloatingTemplateValues()
        {
            if (_floatingTemplateValuesInitialized)
            {
                return;
            }

            _floatingTemplateValuesInitialized = true;
            // Cloned so that the fallback array itself is never changed by the template reads.
            _floatingTemplateValues = (float[])FloatingFallbackValues.Clone();
            if (FloatingType == null || ObjectDB.instance == null)
            {
                return;
            }

            try
            {
                // Copy the Floating coefficients from the vanilla Wood item,
                // keeping the fallback values for any field that is missing.
                GameObject template = ObjectDB.instance.GetItemPrefab("Wood");
                Component templateFloating = template == null ? null : template.GetComponent(FloatingType);
                if (templateFloating == null)
                {
                    return;
                }

                for (int index = 0; index < FloatingFields.Length && index < _floatingTemplateValues.Length; index++)
                {
                    System.Reflection.FieldInfo field = FloatingFields[index];
                    if (field != null && field.FieldType == typeof(float))
                    {
                        _floatingTemplateValues[index] = (float)field.GetValue(templateFloating);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loot without a Rigidbody, or with a kinematic one, has any existing Floating component
        /// disabled and gets nothing added. Physical loot gets Floating added or re-enabled, the
        /// template coefficients copied in by index, the component linked into ItemDrop.m_floating,
        /// and a sleeping body woken up.
        /// </summary>
        internal static void EnsureFloating(GameObject itemObject)
        {
            if (itemObject == null)
            {
                return;
            }

            Rigidbody body = itemObject.GetComponent<Rigidbody>();
            // A Floating component on an object that physics does not move is disabled rather than
            // removed, so it stays on the object unused.
            if (body == null || body.isKinematic)
            {
                if (FloatingType != null)
                {
                    Behaviour floatingBehaviour = itemObject.GetComponent(FloatingType) as Behaviour;
                    if (floatingBehaviour != null)
                    {
                        floatingBehaviour.enabled = false;
                    }
                }

                return;
            }

            if (FloatingType == null)
            {
                if (!_warnedMissingFloatingType)
                {
                    _warnedMissingFloatingType = true;
                    AtlasPirateShipsPlugin.Instance?.LogWarning("Vanilla Floating component was not found; pirate loot may sink.");
                }

                return;
            }

            Component floating = itemObject.GetComponent(FloatingType);
            if (floating == null)
            {
                // AddComponent can return null, and the check below logs that case and stops
                // before any field writes.
                floating = itemObject.AddComponent(FloatingType);
            }
            else if (floating is Behaviour existingBehaviour && !existingBehaviour.enabled)
            {
                existingBehaviour.enabled = true;
            }

            if (floating == null)
            {
                AtlasPirateShipsPlugin.Instance?.LogWarning("Could not add vanilla Floating to pirate loot: " + itemObject.name);
                return;
            }

            EnsureFloatingTemplateValues();
            // The index bound covers both arrays, so a mismatch in their lengths cannot overrun
            // either one.
            for (int index = 0; index < FloatingFields.Length && index < _floatingTemplateValues.Length; index++)
            {
                System.Reflection.FieldInfo field = FloatingFields[index];
                if (field != null && field.FieldType == typeof(float))
                {
                    field.SetValue(floating, _floatingTemplateValues[index]);
                }
            }

            // Link the Floating component to ItemDrop's m_floating field.
            ItemDrop itemDrop = itemObject.GetComponent<ItemDrop>();
            // Linked only when the ItemDrop field's declared type can hold a Floating instance. A
            // failed write is logged verbosely and does not stop the wake-up below.
            if (itemDrop != null && ItemDropFloatingField != null && ItemDropFloatingField.FieldType.IsAssignableFrom(FloatingType))
            {
                try
                {
                    ItemDropFloatingField.SetValue(itemDrop, floating);
                }
                catch (Exception exception)
                {
                    AtlasPirateShipsPlugin.Instance?.LogVerbose("Could not link pirate ItemDrop flotation helper: " + exception.Message);
                }
            }

            // A sleeping Rigidbody is not simulated, so waking it lets the physics engine act on
            // the item again right away.
            if (body.IsSleeping())
            {
                body.WakeUp();
            }
        }

    }
}
