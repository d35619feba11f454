/*
 * Spawns and places a pirate ship's crew, keeps a captain at the helm, and limits and reserves
 * boarding parties sent to other ships. SpawnCrew picks prefabs for the hull and tier, places one
 * creature per deck slot from GetDeckSlots, and tags each crew ZDO with its seat, ship, fleet and
 * faction. RefreshCaptainState calls MarkPilotLost when the captain dies or leaves the deck, then
 * TryPromoteNewCaptain after a succession delay. The boarding helpers share the transfer slots,
 * reservation and cooldown state with other ships. They use the ship ZDO when a target has a
 * network id and per-Ship dictionaries based on Time.time when it has none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AtlasPirateShips
{
   internal sealed partial class PirateShipController : MonoBehaviour
   {
      /// <summary>
      /// Builds the crew once. Seat 0 is always the captain; the remaining seats are regular crew,
      /// optional melee boarders or a single cultist. The ship object is destroyed when no fitting
      /// prefab exists or no captain could be created.
      /// </summary>
      private void SpawnCrew(bool allowFullSceneAdoptionFallback)
      {
         // Does nothing when a crew already exists, so repeated calls cannot double the crew.
         if (_crew.Count > 0)
            return;
         // Adopting crew already in the scene comes first; spawning only runs when that fallback
         // is off or finds nothing.
         if (allowFullSceneAdoptionFallback && TryAdoptExistingCrew(true))
            return;
         // The hull name comes from the field or, failing that, the ship ZDO, and is stored back
         // so GetDeckSlots sees the same hull.
         string hullPrefabName = !string.IsNullOrEmpty(_hullPrefabName) ? _hullPrefabName : (_view != null && _view.GetZDO() != null ? _view.GetZDO().GetString("AtlasPirateHull") : string.Empty);
         _hullPrefabName = hullPrefabName;
         string storedCrewPrefab = _view != null && _view.GetZDO() != null ? _view.GetZDO().GetString("AtlasPirateCrewPrefab") : string.Empty;
         string crewPrefabName;
         string elitePrefabName;
         // A stored crew prefab is reused for every seat, captain included, only while it still
         // fits the hull and resolves to a prefab; otherwise both names are picked again from the
         // tier's candidate lists.
         if (!string.IsNullOrEmpty(storedCrewPrefab) && PirateDefinitions.CanCrewFitHull(storedCrewPrefab, hullPrefabName) && AtlasPirateShipsPlugin.FindPrefab(storedCrewPrefab) != null)
         {
            crewPrefabName = storedCrewPrefab;
            elitePrefabName = storedCrewPrefab;
         }
         else
         {
            crewPrefabName = PirateDefinitions.FindFittingPrefabName(PirateDefinitions.GetCrewCandidates(_tier), hullPrefabName);
            elitePrefabName = PirateDefinitions.FindFittingPrefabName(PirateDefinitions.GetEliteCandidates(_tier), hullPrefabName);
         }
         // Either name missing means no valid encounter can be built, so the ship is removed
         // rather than left without a crew.
         if (string.IsNullOrEmpty(crewPrefabName) || string.IsNullOrEmpty(elitePrefabName))
         {
            _plugin.LogWarning("Could not find pirate crew prefabs for tier " + _tier.ToString() + "; encounter removed.");
            AtlasPirateShipsPlugin.DestroyNetworkObject(gameObject);
         }
         else
         {
            Vector3[] deckSlots = GetDeckSlots();
            // The tier's crew size is capped by the hull's seats; for example, a tier asking for 6
            // on a rank-2 hull gets 3 seats and so 3 crew.
            int crewCount = Mathf.Min(PirateDefinitions.GetCrewCount(_tier), deckSlots.Length);
            // Generation is kept at 1 or more and historical deaths at 0 or more before the
            // lifecycle state is persisted ahead of spawning.
            if (_crewGeneration <= 0)
               _crewGeneration = 1;
            _expectedCrewCount = crewCount;
            if (_historicalCrewDeaths < 0)
               _historicalCrewDeaths = 0;
            PersistCrewLifecycleState();
            int meleeSlotCount = 0;
            // A null entry marks a ranged seat; only seats the loop below fills become melee
            // boarders.
            string[] meleeSlotPrefabs = new string[crewCount];
            int meleeCount = 0;
            if (HasBoardingRole())
            {
               meleeSlotCount = PirateDefinitions.GetMeleeBoarderCount(crewCount);
               // Falls back to a 50% chance per seat when the plugin or its setting is absent;
               // configured values are clamped to 0..1.
               float meleeChance = _plugin == null || _plugin.MeleeBoarderChance == null ? 0.5f : Mathf.Clamp01(_plugin.MeleeBoarderChance.Value);
               List<string> meleePicks = new List<string>();
               // Starts at 1 so the captain seat never becomes a melee boarder, and stays below
               // crewCount so no pick lands outside the seat array.
               for (int index = 1; index <= meleeSlotCount && index < crewCount; ++index)
               {
                  if (UnityEngine.Random.value < meleeChance)
                  {
                     string meleePrefab = PirateDefinitions.PickMeleeBoarder(_tier, hullPrefabName);
                     if (!string.IsNullOrEmpty(meleePrefab))
                     {
                        meleeSlotPrefabs[index] = meleePrefab;
                        ++meleeCount;
                        meleePicks.Add(meleePrefab);
                     }
                  }
               }
               _plugin?.LogVerbose("Boarding ship crew: " + meleeCount.ToString() + " melee and " + (meleeSlotCount - meleeCount).ToString() + " ranged boarder slot(s)" + (meleePicks.Count > 0 ? " (" + string.Join(", ", meleePicks) + ")" : string.Empty) + ".");
            }
            // A cultist seat is only chosen when there are no melee boarders, the tier is 3 or 4,
            // there are at least 2 seats, the cultist fits and exists, and a 30% roll passes.
            // Random.Range with int bounds excludes the maximum, so the seat is 1..crewCount-1 and
            // never the captain's.
            int cultistSlot = meleeCount == 0 && (_tier == 3 || _tier == 4) && crewCount > 1 && PirateDefinitions.CanCrewFitHull("Fenring_Cultist", hullPrefabName) && AtlasPirateShipsPlugin.FindPrefab("Fenring_Cultist") != null && UnityEngine.Random.value < 0.3f ? UnityEngine.Random.Range(1, crewCount) : -1;
            Dictionary<string, int> factionCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int witchCount = 0;
            string witchReplacement = null;
            for (int index = 0; index < crewCount; ++index)
            {
               bool isCaptainSlot = index == 0;
               bool isMeleeSlot = !isCaptainSlot && !string.IsNullOrEmpty(meleeSlotPrefabs[index]);
               // Precedence per seat is melee boarder, then cultist, then the elite prefab for
               // seat 0, then the regular crew prefab.
               string prefabName = isMeleeSlot ? meleeSlotPrefabs[index] : (index == cultistSlot ? "Fenring_Cultist" : (isCaptainSlot ? elitePrefabName : crewPrefabName));
               // Witches past MaxJotunWitchesPerShip are swapped for the first fitting non-witch
               // crew candidate. The swap is looked up once and cached; an empty result leaves
               // those seats empty.
               if (string.Equals(prefabName, "JotunWitch", StringComparison.OrdinalIgnoreCase))
               {
                  if (witchCount >= MaxJotunWitchesPerShip)
                  {
                     if (witchReplacement == null)
                     {
                        witchReplacement = PirateDefinitions.FindFittingPrefabName(PirateDefinitions.GetCrewCandidates(_tier).Where(candidate => !string.Equals(candidate, "JotunWitch", StringComparison.OrdinalIgnoreCase)), hullPrefabName) ?? string.Empty;
                        _plugin?.LogVerbose("Jotun Witch limit reached; remaining seats use " + (witchReplacement.Length > 0 ? witchReplacement : "nothing (no fitting creature)") + ".");
                     }
                     if (witchReplacement.Length == 0)
                        continue;
                     prefabName = witchReplacement;
                  }
                  else
                     ++witchCount;
               }
               GameObject prefab = AtlasPirateShipsPlugin.FindPrefab(prefabName);
               if (prefab != null)
               {
                  // Deck slots are local to the ship, so they are moved into world space and the
                  // crew faces the ship's heading.
                  Vector3 position = transform.TransformPoint(deckSlots[index]);
                  Quaternion rotation = transform.rotation;
                  GameObject crewObject = UnityEngine.Object.Instantiate(prefab, position, rotation);
                  Character character = crewObject.GetComponent<Character>();
                  // A prefab without a Character is destroyed and the seat stays empty.
                  if (character == null)
                  {
                     UnityEngine.Object.Destroy(crewObject);
                  }
                  else
                  {
                     if (isMeleeSlot)
                        PirateReflection.ConfigureMeleeLoadout(character, prefabName);
                     else
                        PirateReflection.ConfigureRangedLoadout(character, prefabName);
                     PirateReflection.ConfigurePirateFaction(character);
                     // Melee boarders take no part in the faction vote, so the ship's faction
                     // follows the ranged crew.
                     string key = isMeleeSlot ? null : AtlasPirateShipsPlugin.NormalizePirateFaction(prefabName);
                     if (!string.IsNullOrEmpty(key))
                     {
                        int factionCount;
                        factionCounts.TryGetValue(key, out factionCount);
                        factionCounts[key] = factionCount + 1;
                     }
                     ZNetView netView = crewObject.GetComponent<ZNetView>();
                     if (netView != null && netView.GetZDO() != null)
                     {
                        // These keys tie the crew member to its ship, fleet, seat and crew
                        // generation, and reset its recovery state to 0.
                        netView.GetZDO().Set("AtlasPirateCrew", true);
                        netView.GetZDO().Set("AtlasPirateCaptain", isCaptainSlot);
                        netView.GetZDO().Set("AtlasPirateMeleeBoarder", isMeleeSlot);
                        netView.GetZDO().Set("AtlasPirateCrewSlot", index);
                        netView.GetZDO().Set("AtlasPirateFleetId", _fleetId);
                        netView.GetZDO().Set("AtlasPirateShipId", _shipId);
                        netView.GetZDO().Set("AtlasPirateCrewGeneration", _crewGeneration);
                        netView.GetZDO().Set("AtlasPirateCrewRecoveryState", 0);
                        // Fading needs the setting on and a duration above 0.05 s. The ship's
                        // stored fade start is reused so crew and ship fade together, with the
                        // current network time as fallback.
                        bool useSpawnFade = _plugin.EnableSpawnFade.Value && _plugin.SpawnFadeDurationSeconds.Value > 0.05f;
                        netView.GetZDO().Set("AtlasPirateSpawnFade", useSpawnFade);
                        long fadeStartTicks = 0;
                        if (useSpawnFade)
                        {
                           ZDO zdo = _view == null ? null : _view.GetZDO();
                           fadeStartTicks = zdo == null ? 0L : zdo.GetLong("AtlasPirateSpawnFadeStartTicks");
                           if (fadeStartTicks <= 0L && ZNet.instance != null)
                              fadeStartTicks = ZNet.instance.GetTime().Ticks;
                        }
                        netView.GetZDO().Set("AtlasPirateSpawnFadeStartTicks", fadeStartTicks);
                        // Crew still fading spawn marked not combat-ready; without a fade they are
                        // ready at once.
                        netView.GetZDO().Set("AtlasPirateCombatReady", !useSpawnFade);
                        AtlasPirateShipsPlugin.EnsureTransientPirateZdo(netView.GetZDO());
                        if (useSpawnFade)
                           PirateSpawnFade.BeginCrew(crewObject, Mathf.Clamp(_plugin.SpawnFadeDurationSeconds.Value, 0.75f, 8f));
                     }
                     if (isCaptainSlot)
                     {
                        int captainStars = _plugin.GetCaptainStars(_tier);
                        // Level is stars plus one. If it cannot be set, the captain is destroyed
                        // and the loop stops. _captain then stays null, so the check below removes
                        // the whole encounter.
                        if (!PirateReflection.SetCharacterLevel(character, captainStars + 1))
                        {
                           _plugin.LogWarning("Could not set captain stars in this Valheim version; encounter removed.");
                           AtlasPirateShipsPlugin.DestroyNetworkObject(crewObject);
                           break;
                        }
                        if (netView != null && netView.GetZDO() != null)
                           netView.GetZDO().Set("AtlasPirateCaptainStars", captainStars);
                        _captainRewardStars = captainStars;
                        // Captain stars are also kept on the ship ZDO for the reward.
                        GetCachedZdo()?.Set("AtlasPirateRewardCaptainStars", captainStars);
                        _captain = character;
                     }
                     PirateCrewAnchor pirateCrewAnchor = crewObject.GetComponent<PirateCrewAnchor>();
                     // An existing anchor on the prefab is reused rather than a second one added.
                     if (pirateCrewAnchor == null)
                        pirateCrewAnchor = crewObject.AddComponent<PirateCrewAnchor>();
                     pirateCrewAnchor.Initialize(this, index, isCaptainSlot);
                     _crew.Add(character);
                     if (prefabName.Equals("Fenring_Cultist", StringComparison.OrdinalIgnoreCase))
                        _cultistSpecialist = character;
                  }
               }
            }
            // The encounter is only valid with a living captain reference and at least one crew
            // member.
            if (_captain == null || _crew.Count == 0)
            {
               _plugin.LogWarning("Pirate crew could not be created; encounter removed.");
               AtlasPirateShipsPlugin.DestroyNetworkObject(gameObject);
            }
            else
            {
               string defaultFaction = AtlasPirateShipsPlugin.NormalizePirateFaction(crewPrefabName);
               string chosenFaction = defaultFaction;
               int bestCount = -1;
               // Picks the faction with the most ranged crew, and a tie counts for the default
               // faction. For example, with counts {A:2, B:2} and default B, B wins. With no
               // counts at all, the default faction stays.
               foreach (KeyValuePair<string, int> keyValuePair in factionCounts)
               {
                  if (keyValuePair.Value > bestCount || keyValuePair.Value == bestCount && string.Equals(keyValuePair.Key, defaultFaction, StringComparison.OrdinalIgnoreCase))
                  {
                     chosenFaction = keyValuePair.Key;
                     bestCount = keyValuePair.Value;
                  }
               }
               _pirateFaction = chosenFaction ?? string.Empty;
               if (_view != null && _view.GetZDO() != null)
               {
                  _view.GetZDO().Set("AtlasPirateFaction", _pirateFaction);
                  _view.GetZDO().Set("AtlasPirateCrewSpawned", true);
               }
               // The chosen faction and fleet are written to every crew member so they all join
               // one team, even those spawned with a different prefab faction.
               foreach (Character character in _crew)
               {
                  if (character != null)
                  {
                     ZNetView crewView = character.GetComponent<ZNetView>();
                     if (crewView != null && crewView.GetZDO() != null)
                     {
                        crewView.GetZDO().Set("AtlasPirateFaction", _pirateFaction);
                        crewView.GetZDO().Set("AtlasPirateFleetId", _fleetId);
                     }
                     PirateReflection.ConfigurePirateTeam(character, _pirateFaction);
                  }
               }
               _plugin.LogVerbose("Created " + _crew.Count.ToString() + " pirates for tier " + _tier.ToString() + " faction=" + _pirateFaction + " fleet=" + _fleetId.ToString() + ".");
            }
         }
      }

      /// <summary>
      /// Returns ship-local seat positions sized by hull rank: rank 1 or lower gives 2 seats, rank
      /// 2 gives 3, rank 3 gives 4, and any higher rank gives 5. Seat 0 is the captain's and is
      /// also the helm spot passed on promotion.
      /// </summary>
      private Vector3[] GetDeckSlots()
      {
         int hullRank = PirateDefinitions.GetHullRank(_hullPrefabName);
         if (hullRank <= 1)
            return new Vector3[2]
            {
               new Vector3(0.0f, 1.15f, -1.25f),
               new Vector3(0.45f, 1.15f, 0.45f)
            };
         if (hullRank == 2)
            return new Vector3[3]
            {
               new Vector3(0.0f, 1.35f, -2.05f),
               new Vector3(-0.7f, 1.35f, 0.1f),
               new Vector3(0.7f, 1.35f, 0.1f)
            };
         return hullRank == 3 ? new Vector3[4]
         {
            new Vector3(0.0f, 1.7f, -3.15f),
            new Vector3(-1f, 1.7f, -0.1f),
            new Vector3(1f, 1.7f, -0.1f),
            new Vector3(0.0f, 1.7f, 1.75f)
         } : new Vector3[5]
         {
            new Vector3(0.0f, 2f, -5f),
            new Vector3(-1.5f, 2f, -1.8f),
            new Vector3(1.5f, 2f, -1.8f),
            new Vector3(-1.4f, 2f, 2f),
            new Vector3(1.4f, 2f, 2f)
         };
      }

      /// <summary>
      /// Runs the succession attempt while the pilot is lost. Otherwise it marks the pilot lost
      /// when the captain is null, dead, or has an anchor saying it is no longer defending this
      /// ship; a captain without an anchor stays in place.
      /// </summary>
      private void RefreshCaptainState()
      {
         if (_pilotLost)
         {
            TryPromoteNewCaptain();
         }
         else
         {
            if (_captain != null && !_captain.IsDead())
            {
               PirateCrewAnchor component = _captain.GetComponent<PirateCrewAnchor>();
               if (component != null && !component.IsDefendingHomeShip(this))
                  MarkPilotLost();
            }
            else
               MarkPilotLost();
         }
      }

      /// <summary>
      /// Can only run once per loss. It starts the succession timer, re-arms the one-time "no
      /// successor" log, and writes CaptainKilled to the ZDO only the first time a captain is lost.
      /// </summary>
      private void MarkPilotLost()
      {
         if (_pilotLost)
            return;
         _pilotLost = true;
         _pilotLostAt = Time.time;
         _successionBlockedLogged = false;
         if (_view != null && _view.GetZDO() != null)
         {
            _view.GetZDO().Set("AtlasPiratePilotLost", true);
            if (!_captainKilled)
               _view.GetZDO().Set("AtlasPirateCaptainKilled", true);
         }
         _captainKilled = true;
         // A ship without a captain gives up any boarding target it held, so other ships may claim
         // it.
         ReleaseBoardingTargetReservation();
         _plugin?.LogVerbose("Pirate captain lost; the ship slows down until a new captain takes the helm.");
      }

      /// <summary>
      /// Only the authority of a ship still afloat and not defeated promotes, and only after
      /// CaptainSuccessionSeconds have passed since the loss. Example: if the loss happened at
      /// Time.time 100 and the delay is 10, nothing happens before 110.
      /// </summary>
      private void TryPromoteNewCaptain()
      {
         if (!_authority || _hullDefeated || _sinking || _defeatBroken)
            return;
         // A negative time means the loss time was never recorded, so the timer starts now instead
         // of promoting at once.
         if (_pilotLostAt < 0f)
            _pilotLostAt = Time.time;
         if ((double) Time.time - _pilotLostAt < CaptainSuccessionSeconds)
            return;
         // First adopts a living crew member already flagged as captain and still on deck, without
         // promoting anyone again.
         foreach (Character character in _crew)
         {
            PirateCrewAnchor pirateCrewAnchor = character == null || character.IsDead() ? null : character.GetComponent<PirateCrewAnchor>();
            if (pirateCrewAnchor != null && pirateCrewAnchor.IsCaptain && character != _captain && pirateCrewAnchor.IsDefendingHomeShip(this))
            {
               _captain = character;
               _pilotLost = false;
               _pilotLostAt = -1f;
               if (_view != null && _view.GetZDO() != null)
                  _view.GetZDO().Set("AtlasPiratePilotLost", false);
               _plugin?.LogVerbose("Pirate ship adopted its already promoted captain (" + Utils.GetPrefabName(character.gameObject) + ").");
               return;
            }
         }
         Character successor = null;
         PirateCrewAnchor successorAnchor = null;
         // Pass 0 skips melee boarders and pass 1 allows them, so ranged crew are preferred.
         // Candidates must be non-captains that are on deck, not boarding elsewhere, and owned by
         // this peer.
         for (int pass = 0; pass < 2 && successor == null; ++pass)
         {
            foreach (Character crewMember in _crew)
            {
               if (crewMember != null && !crewMember.IsDead() && crewMember != _captain)
               {
                  PirateCrewAnchor component = crewMember.GetComponent<PirateCrewAnchor>();
                  if (component != null && !component.IsCaptain && !component.IsActivelyBoarded && (pass != 0 || !component.IsMeleeBoarder) && component.IsDefendingHomeShip(this) && PirateOwnership.IsOwner(crewMember.GetComponent<ZNetView>()))
                  {
                     successor = crewMember;
                     successorAnchor = component;
                     break;
                  }
               }
            }
         }
         if (successor == null)
         {
            // Logs the reason at most once per loss, and only with verbose logging, splitting the
            // other living crew into boarders and those off the deck.
            if (!_successionBlockedLogged && _plugin != null && _plugin.IsVerboseLoggingEnabled)
            {
               _successionBlockedLogged = true;
               int aliveCount = 0;
               int boardedCount = 0;
               int offDeckCount = 0;
               foreach (Character crewMember in _crew)
               {
                  if (crewMember != null && !crewMember.IsDead() && crewMember != _captain)
                  {
                     ++aliveCount;
                     PirateCrewAnchor component = crewMember.GetComponent<PirateCrewAnchor>();
                     if (component != null && component.IsActivelyBoarded)
                        ++boardedCount;
                     else if (component == null || !component.IsDefendingHomeShip(this))
                        ++offDeckCount;
                  }
               }
               _plugin.LogVerbose("No new pirate captain: " + aliveCount.ToString() + " other crew alive (" + boardedCount.ToString() + " boarded another ship, " + offDeckCount.ToString() + " off the deck).");
            }
         }
         else
         {
            PirateCrewAnchor component = _captain == null ? null : _captain.GetComponent<PirateCrewAnchor>();
            // A previous captain that is still alive, for example one that left the deck, is
            // demoted so only one captain exists.
            if (component != null && _captain != null && !_captain.IsDead())
               component.DemoteCaptain();
            _captain = successor;
            successorAnchor.PromoteToCaptain(GetDeckSlot(0));
            _pilotLost = false;
            _pilotLostAt = -1f;
            if (_view != null && _view.GetZDO() != null)
               _view.GetZDO().Set("AtlasPiratePilotLost", false);
            _plugin?.LogVerbose("A new pirate captain (" + Utils.GetPrefabName(successor.gameObject) + ") took the helm.");
         }
      }

      /// <summary>
      /// False when the ship has no cached ZDO or the boarding flag is unset.
      /// </summary>
      private bool HasBoardingRole()
      {
         ZDO cachedZdo = GetCachedZdo();
         return cachedZdo != null && cachedZdo.GetBool("AtlasPirateBoardingRole");
      }

      /// <summary>
      /// Caps boarders per target by the target hull's rank: 1 for rank 2 or below (unknown ranks
      /// included), 2 for rank 3, and 3 above that; a null ship gets 0.
      /// </summary>
      private static int GetBoardingTargetCapacity(Ship targetShip)
      {
         if (targetShip == null)
            return 0;
         int hullRank = PirateDefinitions.GetHullRank(Utils.GetPrefabName(targetShip.gameObject));
         if (hullRank <= 0)
            return 1;
         if (hullRank <= 2)
            return 1;
         return hullRank == 3 ? 2 : 3;
      }

      /// <summary>
      /// The party is the smallest of four limits: transfers this ship has left, room left for this
      /// target, free room on the target, and idle on-deck non-captain crew. Example: 2 transfers
      /// left, 2 for the target, 1 free place and 3 idle crew give a party of 1.
      /// </summary>
      private int GetAvailableBoardingPartySize(Ship targetShip)
      {
         int boardingTargetCapacity = GetBoardingTargetCapacity(targetShip);
         if (boardingTargetCapacity <= 0)
            return 0;
         int activeBoardersOnShip = PirateCrewAnchor.CountActiveBoardersOnShip(targetShip);
         int transfersSentToTarget = GetBoardingTransfersSentToTarget(targetShip);
         int remainingTransfers = Mathf.Max(0, BoardingSourceMaxTransfers - _boardingTransfersSent);
         int remainingForTarget = Mathf.Max(0, boardingTargetCapacity - transfersSentToTarget);
         int freeCapacity = Mathf.Max(0, boardingTargetCapacity - activeBoardersOnShip);
         int availableCrew = 0;
         foreach (Character character in _crew)
         {
            if (character != null && !character.IsDead() && character != _captain)
            {
               PirateCrewAnchor component = character.GetComponent<PirateCrewAnchor>();
               if (component != null && !component.IsCaptain && !component.IsActivelyBoarded && component.IsDefendingHomeShip(this))
                  ++availableCrew;
            }
         }
         return Mathf.Min(remainingTransfers, Mathf.Min(remainingForTarget, Mathf.Min(freeCapacity, availableCrew)));
      }

      /// <summary>
      /// Counts this ship's recorded transfers to the target. A target without a network id falls
      /// back to the live count of this ship's boarders on it.
      /// </summary>
      private int GetBoardingTransfersSentToTarget(Ship targetShip)
      {
         if (targetShip == null)
            return 0;
         ZDOID targetZdoId = GetBoardingTargetZdoId(targetShip);
         if (targetZdoId == ZDOID.None)
            return PirateCrewAnchor.CountActiveBoardersForSource(this, targetShip);
         int sentCount = 0;
         int slotCount = Mathf.Min(_boardingTransfersSent, BoardingSourceMaxTransfers);
         for (int index = 0; index < slotCount; ++index)
         {
            if (_boardingTransferTargetIds[index] == targetZdoId)
               ++sentCount;
         }
         int activeBoardersForSource = PirateCrewAnchor.CountActiveBoardersForSource(this, targetShip);
         // When live boarders outnumber the records, the authority fills empty slots with this
         // target and persists them. Either way the larger of the two counts is returned.
         if (_authority && activeBoardersForSource > sentCount)
         {
            int missing = activeBoardersForSource - sentCount;
            for (int index = 0; index < slotCount && missing > 0; ++index)
            {
               if (_boardingTransferTargetIds[index] == ZDOID.None)
               {
                  _boardingTransferTargetIds[index] = targetZdoId;
                  PersistBoardingTransferTargetSlot(index, targetZdoId);
                  ++sentCount;
                  --missing;
               }
            }
         }
         return Mathf.Max(sentCount, activeBoardersForSource);
      }

      /// <summary>
      /// Returns ZDOID.None when the ship has no view or ZDO; callers treat that as the signal to
      /// use the local Time.time paths.
      /// </summary>
      private static ZDOID GetBoardingTargetZdoId(Ship targetShip)
      {
         if (targetShip == null)
            return ZDOID.None;
         ZNetView component = targetShip.GetComponent<ZNetView>();
         ZDO zdo = component == null ? null : component.GetZDO();
         return zdo != null ? zdo.m_uid : ZDOID.None;
      }

      /// <summary>
      /// Only the authority writes, and only for in-range slots. Slots 0 and 1 have their own keys,
      /// and any other index uses the Target2 key.
      /// </summary>
      private void PersistBoardingTransferTargetSlot(int slotIndex, ZDOID targetId)
      {
         if (!_authority || slotIndex < 0 || slotIndex >= BoardingSourceMaxTransfers || _view == null || _view.GetZDO() == null)
            return;
         string key = slotIndex != 1 ? (slotIndex != 0 ? "AtlasPirateBoardingTransferTarget2Zdo" : "AtlasPirateBoardingTransferTarget0Zdo") : "AtlasPirateBoardingTransferTarget1Zdo";
         _view.GetZDO().Set(key, targetId);
      }

      /// <summary>
      /// Fills the next transfer slot and stops once the cap is reached. The in-memory record is
      /// kept even when no ZDO exists to persist it.
      /// </summary>
      private void RecordBoardingTransfer(Ship targetShip)
      {
         if (_boardingTransfersSent >= BoardingSourceMaxTransfers)
            return;
         int slotIndex = _boardingTransfersSent;
         ZDOID boardingTargetZdoId = GetBoardingTargetZdoId(targetShip);
         _boardingTransferTargetIds[slotIndex] = boardingTargetZdoId;
         ++_boardingTransfersSent;
         if (_view == null || _view.GetZDO() == null)
            return;
         _view.GetZDO().Set("AtlasPirateBoardingTransfersSent", _boardingTransfersSent);
         PersistBoardingTransferTargetSlot(slotIndex, boardingTargetZdoId);
      }

      /// <summary>
      /// For a networked target, returns the latest cooldown among the active ships' ZDOs and the
      /// detached table, pruning expired detached entries. Remaining time is ticks divided by
      /// TicksPerSecond, so 25,000,000 ticks left give 2.5 s.
      /// </summary>
      private static bool IsBoardingTargetOnCooldown(Ship targetShip, out float remainingSeconds)
      {
         remainingSeconds = 0.0f;
         if (targetShip == null)
            return false;
         ZDOID boardingTargetZdoId = GetBoardingTargetZdoId(targetShip);
         if (boardingTargetZdoId != ZDOID.None && ZNet.instance != null)
         {
            long ticks = ZNet.instance.GetTime().Ticks;
            long cooldownUntilTicks = 0;
            foreach (PirateShipController pirateShipController in ActivePirateShips)
            {
               ZDO zdo = pirateShipController == null ? null : pirateShipController.GetCachedZdo();
               if (zdo != null && zdo.GetZDOID("AtlasPirateBoardingCooldownTargetZdo") == boardingTargetZdoId)
                  cooldownUntilTicks = Math.Max(cooldownUntilTicks, zdo.GetLong("AtlasPirateBoardingCooldownUntilTicks"));
            }
            long detachedUntilTicks;
            if (DetachedBoardingCooldownUntilTicks.TryGetValue(boardingTargetZdoId, out detachedUntilTicks))
            {
               if (detachedUntilTicks > ticks)
                  cooldownUntilTicks = Math.Max(cooldownUntilTicks, detachedUntilTicks);
               else
                  DetachedBoardingCooldownUntilTicks.Remove(boardingTargetZdoId);
            }
            if (cooldownUntilTicks > ticks)
            {
               remainingSeconds = Mathf.Max(0.0f, (float) ((double) (cooldownUntilTicks - ticks) / TimeSpan.TicksPerSecond));
               return true;
            }
            return false;
         }
         else if (BoardingTargetCooldownUntil.Count > 0)
         {
            // Without a network id, entries for destroyed ships or past their end time are pruned
            // first, so any entry left for the target means a live cooldown.
            List<Ship> shipList = null;
            foreach (KeyValuePair<Ship, float> keyValuePair in BoardingTargetCooldownUntil)
            {
               if (keyValuePair.Key == null || Time.time >= keyValuePair.Value)
               {
                  if (shipList == null)
                     shipList = new List<Ship>();
                  shipList.Add(keyValuePair.Key);
               }
            }
            if (shipList != null)
            {
               foreach (Ship key in shipList)
                  BoardingTargetCooldownUntil.Remove(key);
            }
         }
         float localUntil;
         if (!BoardingTargetCooldownUntil.TryGetValue(targetShip, out localUntil))
            return false;
         remainingSeconds = Mathf.Max(0.0f, localUntil - Time.time);
         return true;
      }

      /// <summary>
      /// The authority stores the cooldown on its own ZDO so every peer's scan in
      /// IsBoardingTargetOnCooldown sees it; otherwise a detached cooldown is started.
      /// </summary>
      private void StartBoardingTargetPostPartyCooldown(Ship targetShip)
      {
         if (targetShip == null)
            return;
         ZDOID boardingTargetZdoId = GetBoardingTargetZdoId(targetShip);
         ZDO cachedZdo = GetCachedZdo();
         if (_authority && boardingTargetZdoId != ZDOID.None && cachedZdo != null && ZNet.instance != null)
         {
            // 50,000,000 ticks of 100 ns each add five seconds of network time.
            long ticks = ZNet.instance.GetTime().Ticks + 50000000L;
            cachedZdo.Set("AtlasPirateBoardingCooldownTargetZdo", boardingTargetZdoId);
            cachedZdo.Set("AtlasPirateBoardingCooldownUntilTicks", ticks);
         }
         else
            StartDetachedBoardingTargetCooldown(targetShip);
      }

      /// <summary>
      /// Never shortens an existing cooldown: the later end time wins in both the network-tick
      /// table and the Time.time table.
      /// </summary>
      private static void StartDetachedBoardingTargetCooldown(Ship targetShip)
      {
         if (targetShip == null)
            return;
         ZDOID boardingTargetZdoId = GetBoardingTargetZdoId(targetShip);
         if (boardingTargetZdoId != ZDOID.None && ZNet.instance != null)
         {
            long ticks = ZNet.instance.GetTime().Ticks + 50000000L;
            long existingTicks;
            if (DetachedBoardingCooldownUntilTicks.TryGetValue(boardingTargetZdoId, out existingTicks))
               ticks = Math.Max(ticks, existingTicks);
            DetachedBoardingCooldownUntilTicks[boardingTargetZdoId] = ticks;
         }
         else
         {
            float until = Time.time + BoardingTargetPostPartyCooldownSeconds;
            float existingUntil;
            if (BoardingTargetCooldownUntil.TryGetValue(targetShip, out existingUntil))
               until = Mathf.Max(until, existingUntil);
            BoardingTargetCooldownUntil[targetShip] = until;
         }
      }

      /// <summary>
      /// Another ship's reservation is read from its ZDO when both sides have ids, ignoring ships
      /// that are sinking, defeated or captainless; otherwise the in-memory fields are used.
      /// </summary>
      private bool IsBoardingTargetReservedByAnotherSource(
        Ship targetShip,
        bool yieldOnlyToLowerShipId)
      {
         if (targetShip == null)
            return false;
         ZDOID boardingTargetZdoId = GetBoardingTargetZdoId(targetShip);
         foreach (PirateShipController pirateShipController in ActivePirateShips)
         {
            if (pirateShipController != null && pirateShipController != this)
            {
               ZDO zdo = pirateShipController.GetCachedZdo();
               bool reserved;
               if (boardingTargetZdoId != ZDOID.None && zdo != null)
               {
                  if (zdo.GetBool("AtlasPirateSinking") || zdo.GetBool("AtlasPirateHullDefeated") || zdo.GetBool("AtlasPiratePilotLost"))
                     continue;
                  reserved = zdo.GetZDOID("AtlasPirateBoardingReservedTargetZdo") == boardingTargetZdoId;
               }
               else
                  reserved = !pirateShipController._sinking && !pirateShipController._hullDefeated && pirateShipController._reservedBoardingTargetShip == targetShip;
               // With yieldOnlyToLowerShipId, only ships with an id at or below ours block us,
               // unless our id is 0 or less. Example: as ship 7, a reservation by ship 4 blocks,
               // but one by ship 9 is ignored.
               if (reserved && (!yieldOnlyToLowerShipId || _shipId <= 0 || pirateShipController._shipId <= _shipId))
                  return true;
            }
         }
         return false;
      }

      /// <summary>
      /// The local id is always updated. The ZDO is written only by the authority and only when the
      /// stored value differs.
      /// </summary>
      private void PersistReservedBoardingTarget(ZDOID targetZdoId)
      {
         _reservedBoardingTargetZdoId = targetZdoId;
         if (!_authority)
            return;
         ZDO cachedZdo = GetCachedZdo();
         if (cachedZdo == null || cachedZdo.GetZDOID("AtlasPirateBoardingReservedTargetZdo") == targetZdoId)
            return;
         cachedZdo.Set("AtlasPirateBoardingReservedTargetZdo", targetZdoId);
      }

      /// <summary>
      /// The old reservation is released first, so any failed check below leaves this ship holding
      /// no target. Only pirate ships or eligible player ships can be reserved.
      /// </summary>
      private bool TryReserveBoardingTarget(Ship targetShip)
      {
         ReleaseBoardingTargetReservation();
         if (_pilotLost || _hullDefeated || _sinking || targetShip == null || targetShip == _ship)
            return false;
         if (!AtlasPirateShipsPlugin.IsPirateShip(targetShip) && !IsPlayerShipEligibleForActiveEncounter(targetShip))
            return false;
         float remainingSeconds;
         if (IsBoardingTargetOnCooldown(targetShip, out remainingSeconds))
         {
            _plugin?.LogVerbose("Boarding target is in its post-party safety cooldown for another " + remainingSeconds.ToString("0.0") + "s.");
            return false;
         }
         if (PirateCrewAnchor.HasBoardingPartyFromOtherSource(targetShip, this))
            return false;
         // Passing false means any other ship's reservation blocks this one, whatever its id.
         if (IsBoardingTargetReservedByAnotherSource(targetShip, false))
            return false;
         _reservedBoardingTargetShip = targetShip;
         PersistReservedBoardingTarget(GetBoardingTargetZdoId(targetShip));
         return true;
      }

      /// <summary>
      /// Clears the shared ZDO reservation as well as the local reference and the boarding-ready
      /// timer.
      /// </summary>
      private void ReleaseBoardingTargetReservation()
      {
         PersistReservedBoardingTarget(ZDOID.None);
         _reservedBoardingTargetShip = null;
         _boardingReadySince = -1f;
      }

      /// <summary>
      /// Clears only the local reference and timer and leaves the reservation key on the ZDO
      /// unchanged.
      /// </summary>
      private void DropLocalBoardingReservationReference()
      {
         _reservedBoardingTargetShip = null;
         _boardingReadySince = -1f;
      }
    }
}
