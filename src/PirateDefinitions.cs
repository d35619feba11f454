/*
 * Holds the static tables and weighted random picks used to assemble pirate fleets: hull ranks
 * from 1 (raft) to 4 (Ashlands drakkar), modded hull sizes read from a config string, fleet hull
 * selection by top rank and tier, and which crew prefabs fit which hull. GetHullRank underlies
 * most of the methods, checking the custom size map first and then matching substrings of the
 * prefab name. SelectFleetHulls gets its candidates from GetAvailableHullPrefabsUpTo, picks each
 * slot through WeightedHullPick and may fill one rare slot with FindRandomHullPrefabAtRank. Crew
 * pickers filter candidate names by whether FindPrefab resolves them and by CanCrewFitHull.
 * SetCustomHullSizes clears and refills the shared map, so it must run before ranks of modded
 * hulls are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AtlasPirateShips
{
    internal static class PirateDefinitions
    {
         /// <summary>
         /// Maps a modded hull prefab name to a rank from 1 to 4, ignoring case; it is filled only
         /// by SetCustomHullSizes.
         /// </summary>
         private static readonly System.Collections.Generic.Dictionary<string, int> CustomHullRanks =
             new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

         /// <summary>
         /// Tier 1 or lower gives rank 1, tiers 2 and 3 give 2, and anything higher gives 3.
         /// </summary>
         internal static int GetFallbackHullRankForTier(int tier)
         {
             if (tier <= 1) return 1;
             if (tier <= 3) return 2;
             return 3;
         }

         /// <summary>
         /// Rebuilds the map from scratch, so a blank spec leaves no custom sizes; entries are
         /// split on commas or semicolons.
         /// </summary>
         internal static void SetCustomHullSizes(string spec)
         {
             CustomHullRanks.Clear();
             if (string.IsNullOrWhiteSpace(spec)) return;
             int loaded;
             // Entry: PrefabName:Size, where Size is raft, karve, longship (or drakkar) or the hull rank 1-4.
             foreach (string entry in spec.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
             {
                  string pair = entry.Trim();
                 // Splitting at the last colon keeps any colons inside the prefab name, and a
                 // colon in first or last place (no name or no size) is rejected; "MyShip:karve"
                 // yields prefab "MyShip" with size 2.
                 int colon = pair.LastIndexOf(':');
                 if (colon <= 0 || colon >= pair.Length - 1)
                 {
                     AtlasPirateShipsPlugin.Instance?.LogWarning("CustomHullSizes: ignored '" + pair + "' (expected PrefabName:Size).");
                     continue;
                 }
                 string prefab = pair.Substring(0, colon).Trim();
                 int size = ParseHullSize(pair.Substring(colon + 1).Trim());
                 if (size <= 0)
                 {
                     AtlasPirateShipsPlugin.Instance?.LogWarning("CustomHullSizes: ignored '" + pair + "' (size must be Raft, Karve, Longship, Drakkar or 1-4).");
                     continue;
                 }
                 // Vanilla names are refused so the substring rules in GetHullRank always decide
                 // their rank.
                 if (IsVanillaHullPrefab(prefab))
                 {
                     AtlasPirateShipsPlugin.Instance?.LogWarning("CustomHullSizes: ignored '" + pair + "' (vanilla ships keep their own size).");
                     continue;
                 }
                 // A repeated prefab name overwrites the earlier entry.
                 CustomHullRanks[prefab] = size;
             }
             loaded = CustomHullRanks.Count;
             if (loaded <= 0) return;
             AtlasPirateShipsPlugin.Instance?.LogInfo("CustomHullSizes: " + loaded + " modded ship size(s) loaded.");
         }

         /// <summary>
         /// Case-insensitive; accepts size words, vanilla prefab names or the digits 1-4, and
         /// returns 0 for anything else, which the caller treats as invalid.
         /// </summary>
         private static int ParseHullSize(string size)
         {
             switch (size.ToLowerInvariant())
             {
                 case "raft": case "1": return 1;
                 case "karve": case "2": return 2;
                 case "longship": case "vikingship": case "3": return 3;
                 case "drakkar": case "vikingship_ashlands": case "4": return 4;
                 default: return 0;
             }
         }

         private static bool IsVanillaHullPrefab(string prefab)
         {
             return string.Equals(prefab, "Raft", System.StringComparison.OrdinalIgnoreCase)
                 || string.Equals(prefab, "Karve", System.StringComparison.OrdinalIgnoreCase)
                 || string.Equals(prefab, "VikingShip", System.StringComparison.OrdinalIgnoreCase)
                 || string.Equals(prefab, "VikingShip_Ashlands", System.StringComparison.OrdinalIgnoreCase);
         }

         /// <summary>
         /// Null or empty names and unrecognised names rank 0, which CanCrewFitHull treats as
         /// fitting no crew.
         /// </summary>
         internal static int GetHullRank(string prefabName)
         {
             if (string.IsNullOrEmpty(prefabName))
             {
                 return 0;
             }
             int customRank;
             if (CustomHullRanks.Count > 0 && CustomHullRanks.TryGetValue(prefabName, out customRank))
             {
                 return customRank;
             }
              string lower = prefabName.ToLowerInvariant();
             // The Ashlands check has to come first, since "vikingship_ashlands" also contains
             // "vikingship" and would otherwise get rank 3.
             if (lower.Contains("ashlands")) return 4;
             if (lower.Contains("vikingship") || lower.Contains("longship")) return 3;
             if (lower.Contains("karve")) return 2;
             if (lower.Contains("raft")) return 1;
             return 0;
         }

          /// <summary>
          /// The chance of staying at the top rank; WeightedHullPick uses one minus this as the
          /// chance of dropping to the lower pool. Ranks outside 1-4 are clamped, so 0 acts like 1.
          /// </summary>
          internal static float GetSameRankHullChance(int playerHullRank)
         {
             switch (Mathf.Clamp(playerHullRank, 1, 4))
             {
                 case 1: return 1f;
                 case 2: return 0.40f;
                 case 3: return 0.20f;
                 default: return 0.10f;
             }
         }

         /// <summary>
         /// Rank 4 scales the chance to 0 because nothing ranks higher; a configured 0.5 at rank 2
         /// gives 0.3.
         /// </summary>
         internal static float GetScaledHigherHullChance(float configuredChance, int playerHullRank)
         {
             float factor;
             switch (Mathf.Clamp(playerHullRank, 1, 4))
             {
                 case 1: factor = 1f; break;
                 case 2: factor = 0.60f; break;
                 case 3: factor = 0.60f; break;
                 default: factor = 0f; break;
             }
             return Mathf.Clamp01(configuredChance) * factor;
         }

         /// <summary>
         /// Passes no prior picks, so repeats are not penalised.
         /// </summary>
         internal static GameObject FindRandomHullPrefabUpTo(int maxHullRank, int tier)
         {
             return WeightedHullPick(GetAvailableHullPrefabsUpTo(maxHullRank), maxHullRank, tier, null);
         }

          /// <summary>
          /// Picks uniformly among loaded hulls of exactly that rank and returns null if none is
          /// loaded.
          /// </summary>
          internal static GameObject FindRandomHullPrefabAtRank(int hullRank)
         {
             hullRank = Mathf.Clamp(hullRank, 1, 4);
             var candidates = GetAvailableHullPrefabsUpTo(hullRank)
                 .Where(prefab => GetHullRank(Utils.GetPrefabName(prefab)) == hullRank)
                  .ToList();
             return candidates.Count > 0 ? candidates[UnityEngine.Random.Range(0, candidates.Count)] : null;
         }

         /// <summary>
         /// Only these five vanilla names are looked up, so hulls listed in CustomHullSizes never
         /// appear here. Grouping by prefab name removes duplicates when two lookups resolve to
         /// prefabs of the same name.
         /// </summary>
         internal static List<GameObject> GetAvailableHullPrefabsUpTo(int maxHullRank)
         {
             maxHullRank = Mathf.Clamp(maxHullRank, 1, 4);
             var candidates = new List<GameObject>();
             AddHullIfAvailable(candidates, "Raft", maxHullRank >= 1);
             AddHullIfAvailable(candidates, "Karve", maxHullRank >= 2);
             AddHullIfAvailable(candidates, "VikingShip", maxHullRank >= 3);
             AddHullIfAvailable(candidates, "Longship", maxHullRank >= 3);
             AddHullIfAvailable(candidates, "VikingShip_Ashlands", maxHullRank >= 4);
             return candidates
                 .GroupBy(prefab => Utils.GetPrefabName(prefab), StringComparer.OrdinalIgnoreCase)
                 .Select(group => group.First())
                 .ToList();
         }

         /// <summary>
         /// Count is clamped to 2-4 and minHullRank to 1..maxHullRank, and an empty list comes back
         /// when no hull of a suitable rank is loaded.
         /// </summary>
         internal static List<GameObject> SelectFleetHulls(int maxHullRank, int count, int tier, bool includeRareHigherHull, int minHullRank = 1)
         {
             maxHullRank = Mathf.Clamp(maxHullRank, 1, 4);
             minHullRank = Mathf.Clamp(minHullRank, 1, maxHullRank);
             var available = GetAvailableHullPrefabsUpTo(maxHullRank)
                 .Where(hull => GetHullRank(Utils.GetPrefabName(hull)) >= minHullRank)
                 .ToList();
             var selected = new List<GameObject>();
             if (available.Count == 0) return selected;
             var target = Mathf.Clamp(count, 2, 4);
             // With the rare option on and a top rank below 4, one random slot index in [0,
             // target) tries a hull one rank higher and falls back to the normal weighted pick if
             // none is loaded.
             var rareSlot = includeRareHigherHull && maxHullRank < 4 ? UnityEngine.Random.Range(0, target) : -1;
             var priorPicks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
             while (selected.Count < target)
             {
                 GameObject hull = null;
                 if (selected.Count == rareSlot)
                 {
                     hull = FindRandomHullPrefabAtRank(maxHullRank + 1);
                 }
                 if (hull == null) hull = WeightedHullPick(available, maxHullRank, tier, priorPicks);
                 // WeightedHullPick returns null only for an empty list, and the loop stops there
                 // instead of spinning forever.
                 if (hull == null) break;
                 selected.Add(hull);
                 var prefab = Utils.GetPrefabName(hull);
                 // Counting picks per name lowers that hull's weight on later slots.
                 priorPicks[prefab] = priorPicks.TryGetValue(prefab, out var priorCount) ? priorCount + 1 : 1;
             }
             return selected;
         }

         // Tier factor for rafts: the higher the tier, the less often a raft shows up.
         private static float GetRaftTierFactor(int tier)
         {
             switch (Mathf.Clamp(tier, 1, 7))
             {
                 case 6: return 0.06f;
                 case 5: return 0.12f;
                 case 4: return 0.25f;
                 case 3: return 0.45f;
                 case 2: return 0.70f;
                 case 1: return 1.0f;
                 default: return 0.03f;
             }
         }

         /// <summary>
         /// Works in two steps: first it chooses between the top-rank pool and the lower-rank pool,
         /// then it runs a weighted roulette inside the chosen pool. Ranks below 1 count as 1.
         /// </summary>
         private static GameObject WeightedHullPick(List<GameObject> available, int maxHullRank, int tier, Dictionary<string, int> priorPicks)
         {
             if (available == null || available.Count == 0) return null;
             maxHullRank = Mathf.Clamp(maxHullRank, 1, 4);
             var maxRankHulls = available.Where(hull => Mathf.Max(1, GetHullRank(Utils.GetPrefabName(hull))) == maxHullRank).ToList();
             var lowerRankHulls = available.Where(hull => Mathf.Max(1, GetHullRank(Utils.GetPrefabName(hull))) < maxHullRank).ToList();
             var lowerHullChance = 1f - GetSameRankHullChance(maxHullRank);
             // Only when the lower pool holds nothing but rafts is the drop chance scaled by tier;
             // top rank 2 at tier 4 gives (1-0.40)×0.25 = 0.15.
             if (lowerRankHulls.Count > 0 && lowerRankHulls.All(hull => Mathf.Max(1, GetHullRank(Utils.GetPrefabName(hull))) == 1))
             {
                 lowerHullChance *= GetRaftTierFactor(tier);
             }
             // Without any top-rank hull the lower pool is forced.
             var useLowerRankPool = lowerRankHulls.Count > 0 &&
                 (maxRankHulls.Count == 0 || UnityEngine.Random.value < lowerHullChance);
             var pool = useLowerRankPool ? lowerRankHulls : maxRankHulls;
             // Covers hulls ranked above maxHullRank, which land in neither list, by falling back
             // to every available hull.
             if (pool.Count == 0) pool = available;
             var weights = new List<float>(pool.Count);
             var totalWeight = 0f;
             foreach (var hull in pool)
             {
                 var prefab = Utils.GetPrefabName(hull);
                 var rank = Mathf.Max(1, GetHullRank(prefab));
                 var rankDistance = Mathf.Max(0, maxHullRank - rank);
                 // Hulls one or zero ranks below the top weigh 1, two below weigh 0.55, and
                 // further below weigh 0.25.
                 var weight = rankDistance switch
                 {
                     2 => 0.55f,
                     1 => 1f,
                     0 => 1f,
                     _ => 0.25f
                 };
                 // Rafts under a larger top rank get a further cut. Example: tier 3, top rank 3
                 // gives 0.55 × 0.45 × 0.35 ≈ 0.087.
                 if (rank == 1 && maxHullRank > 1)
                 {
                     var raftFactor = GetRaftTierFactor(tier);
                     var rankFactor = maxHullRank == 2 ? 0.7f : maxHullRank == 3 ? 0.35f : 0.2f;
                     weight *= raftFactor * rankFactor;
                 }
                 // Each earlier pick multiplies the weight by 0.35, so a hull already picked twice
                 // keeps 0.1225 of its weight.
                 if (priorPicks != null && priorPicks.TryGetValue(prefab, out var priorCount)) weight *= Mathf.Pow(0.35f, priorCount);
                 // The floor keeps every hull pickable and the total above zero.
                 weight = Mathf.Max(0.001f, weight);
                 weights.Add(weight);
                 totalWeight += weight;
             }
             // Roulette: with weights 1 and 0.5 and a roll of 1.2, subtracting 1 leaves 0.2 and
             // subtracting 0.5 drops to -0.3, so the second hull wins. The fallback after the loop
             // covers float rounding at the top end.
             var roll = UnityEngine.Random.value * totalWeight;
             for (var i = 0; i < pool.Count; i++)
             {
                 roll -= weights[i];
                 if (roll <= 0f) return pool[i];
             }
             return pool[pool.Count - 1];
         }

         private static void AddHullIfAvailable(List<GameObject> list, string prefabName, bool allowed)
         {
             if (!allowed) return;
             var prefab = AtlasPirateShipsPlugin.FindPrefab(prefabName);
             if (prefab != null) list.Add(prefab);
         }

         /// <summary>
         /// Tier is clamped to 1-7, and tier 7 takes the default list.
         /// </summary>
         internal static string[] GetCrewCandidates(int tier)
         {
             switch (Mathf.Clamp(tier, 1, 7))
             {
                 case 1: return new[] { "Skeleton" };
                 case 2: return new[] { "Skeleton", "Draugr_Ranged", "Surtling" };
                 case 3: return new[] { "Draugr_Ranged", "Surtling" };
                 case 4: return new[] { "GoblinArcher", "GoblinShaman", "Draugr_Ranged" };
                 case 5: return new[] { "Dverger", "DvergerMageFire", "DvergerMageIce", "GoblinArcher", "GoblinShaman", "Draugr_Ranged" };
                 case 6: return new[] { "Charred_Archer", "Charred_Mage", "Charred_Twitcher", "DvergerAshlands", "Dverger", "DvergerMageFire", "DvergerMageIce" };
                 default: return new[] { "DvergerDeepNorth", "Frysling", "GoblinDeepNorth", "JotunWitch", "Charred_Archer", "Charred_Mage", "Charred_Twitcher", "DvergerAshlands" };
             }
         }

         internal static string[] GetMeleeBoarderCandidates(int tier)
         {
             switch (Mathf.Clamp(tier, 1, 7))
             {
                 case 1: return new[] { "Skeleton" };
                 case 2: return new[] { "Draugr", "Skeleton" };
                 case 3: return new[] { "Draugr_Elite", "Draugr" };
                 case 4: return new[] { "Goblin", "Draugr_Elite" };
                 case 5: return new[] { "Goblin", "Draugr_Elite" };
                 default: return new[] { "Charred_Melee", "Goblin" };
             }
         }

         /// <summary>
         /// The weights are relative, since PickMeleeBoarder divides its roll by the sum of the
         /// entries that pass its filter.
         /// </summary>
         internal static KeyValuePair<string, float>[] GetMeleeBoarderPool(int tier)
         {
             switch (Mathf.Clamp(tier, 1, 7))
             {
                 case 1:
                     return new[] { new KeyValuePair<string, float>("Skeleton", 1f) };
                 case 2:
                     return new[] { new KeyValuePair<string, float>("Draugr", 0.35f), new KeyValuePair<string, float>("Skeleton_Poison", 0.65f) };
                 case 3:
                     return new[] { new KeyValuePair<string, float>("Draugr_Elite", 0.5f), new KeyValuePair<string, float>("Fenring", 0.3f), new KeyValuePair<string, float>("Skeleton_Poison", 0.2f) };
                 case 4:
                     return new[] { new KeyValuePair<string, float>("Goblin", 1f) };
                 case 5:
                     return new[] { new KeyValuePair<string, float>("Goblin", 1f) };
                 default:
                     return new[] { new KeyValuePair<string, float>("Charred_Melee", 0.65f), new KeyValuePair<string, float>("Charred_Twitcher", 0.35f) };
             }
         }

         /// <summary>
         /// Keeps entries with positive weight that fit the hull and resolve to a prefab, then
         /// rolls among them; if none survive, it picks uniformly from GetMeleeBoarderCandidates,
         /// which can return null.
         /// </summary>
         internal static string PickMeleeBoarder(int tier, string hullPrefabName)
         {
             var totalWeight = 0f;
             var fitting = new List<KeyValuePair<string, float>>();
             foreach (var candidate in GetMeleeBoarderPool(tier))
             {
                 if (candidate.Value <= 0f || !CanCrewFitHull(candidate.Key, hullPrefabName) || AtlasPirateShipsPlugin.FindPrefab(candidate.Key) == null) continue;
                 fitting.Add(candidate);
                 totalWeight += candidate.Value;
             }
             if (fitting.Count == 0) return FindFittingPrefabName(GetMeleeBoarderCandidates(tier), hullPrefabName);
             var roll = UnityEngine.Random.value * totalWeight;
             for (var i = 0; i < fitting.Count; i++)
             {
                 roll -= fitting[i].Value;
                 if (roll <= 0f) return fitting[i].Key;
             }
             return fitting[fitting.Count - 1].Key;
         }

         /// <summary>
         /// A crew of 1 or fewer gets no melee boarders, 2 gets one, and 3 or more get two.
         /// </summary>
         internal static int GetMeleeBoarderCount(int crewCount)
         {
             if (crewCount <= 1) return 0;
             if (crewCount == 2) return 1;
             return 2;
         }

         internal static string[] GetEliteCandidates(int tier)
         {
             return GetCrewCandidates(tier);
         }

         /// <summary>
         /// Keeps loaded candidates, one per normalised faction, and the first in list order wins.
         /// </summary>
         internal static List<string> GetBattleCrewCandidates(int tier)
         {
             return GetCrewCandidates(tier)
                 .Where(candidate => !string.IsNullOrEmpty(candidate) && AtlasPirateShipsPlugin.FindPrefab(candidate) != null)
                 .GroupBy(candidate => AtlasPirateShipsPlugin.NormalizePirateFaction(candidate), StringComparer.OrdinalIgnoreCase)
                 .Select(group => group.First())
                 .ToList();
         }

          /// <summary>
          /// Tier 1 or lower gets 2 crew, tiers 2-3 get 3, and anything higher gets 4.
          /// </summary>
          internal static int GetCrewCount(int tier)
         {
             if (tier <= 1) return 2;
             if (tier <= 3) return 3;
             return 4;
         }

         /// <summary>
         /// Uniform pick among candidates that fit and are loaded; oversized ones are logged, and
         /// null comes back if nothing is left.
         /// </summary>
         internal static string FindFittingPrefabName(IEnumerable<string> candidates, string hullPrefabName)
         {
             var fitting = new List<string>();
             foreach (var candidate in candidates)
             {
                 if (!CanCrewFitHull(candidate, hullPrefabName)) { AtlasPirateShipsPlugin.Instance?.LogVerbose("Skipping oversized pirate " + candidate + " for hull " + hullPrefabName + "."); continue; }
                 if (AtlasPirateShipsPlugin.FindPrefab(candidate) != null) fitting.Add(candidate);
             }
             return fitting.Count > 0 ? fitting[UnityEngine.Random.Range(0, fitting.Count)] : null;
         }

          /// <summary>
          /// Looks for one crew type that fits every hull in the fleet and orders by random keys to
          /// take a random match. With no named hulls, All is true, so any loaded candidate
          /// qualifies.
          /// </summary>
          internal static string FindSharedFleetCrewPrefab(int tier, IEnumerable<string> hullPrefabNames)
         {
             var hulls = hullPrefabNames.Where(name => !string.IsNullOrEmpty(name)).ToList();
             var options = GetCrewCandidates(tier)
                 .Where(candidate => AtlasPirateShipsPlugin.FindPrefab(candidate) != null)
                  .Where(candidate => hulls.All(hull => CanCrewFitHull(candidate, hull)))
                 .OrderBy(candidate => UnityEngine.Random.value)
                 .ToList();
             return options.Count > 0 ? options[0] : null;
         }

         /// <summary>
         /// Large creatures need rank 3 or higher and trolls need rank 4; everyone else needs rank
         /// 1, so a rank-0 hull fits nobody.
         /// </summary>
         internal static bool CanCrewFitHull(string prefabName, string hullPrefabName)
         {
             if (string.IsNullOrEmpty(prefabName)) return false;
             int hullRank = GetHullRank(hullPrefabName);
             switch (prefabName.ToLowerInvariant())
             {
                 case "greydwarf_elite":
                 case "greydwarf_brute":
                 case "goblinbrute":
                 case "fuling_berserker":
                 case "jotunwitch":
                     return hullRank >= 3;
                 case "troll":
                     return hullRank >= 4;
                 default:
                     return hullRank >= 1;
             }
         }

         /// <summary>
         /// Returns the first candidate that resolves, so list order sets the priority.
         /// </summary>
         internal static GameObject FindPrefab(IEnumerable<string> candidates)
         {
             foreach (var candidate in candidates)
             {
                 var prefab = AtlasPirateShipsPlugin.FindPrefab(candidate);
                 if (prefab != null) return prefab;
             }
             return null;
         }

         /// <summary>
         /// Returns the name rather than the prefab, checking the item database first and then the
         /// general prefab lookup.
         /// </summary>
         internal static string FindItemPrefabName(IEnumerable<string> candidates)
         {
             foreach (var candidate in candidates)
             {
                 if ((ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(candidate) != null) || AtlasPirateShipsPlugin.FindPrefab(candidate) != null) return candidate;
             }
             return null;
         }
    }
}
