using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AtlasPirateShips
{
   internal sealed partial class PirateShipController : MonoBehaviour
   {
      /// <summary>
      /// Seats the crew for this ship once. Reuses the crew type stored on the ship's ZDO when it
      /// still fits the hull and its prefab exists. Otherwise it picks a crew and an elite type for
      /// the tier that fit the hull. If no type fits, or the captain cannot be created, the whole
      /// encounter is destroyed.
      /// </summary>
      private void SpawnCrew(bool allowFullSceneAdoptionFallback)
      {
         // A ship that already has crew never seats a second set, so calling this again does
         // nothing.
         if (this._crew.Count > 0)
            return;
         // Adopting characters that are already in the scene comes before spawning, so a reloaded
         // ship does not end up with two crews.
         if (allowFullSceneAdoptionFallback && this.TryAdoptExistingCrew(true))
            return;
         // The hull name read from the ZDO is cached in _hullPrefabName, so GetDeckSlots works
         // from the same hull that was used for the fit checks.
         string hullPrefabName = !string.IsNullOrEmpty(this._hullPrefabName) ? this._hullPrefabName : (this._view != (UnityEngine.Object) null && this._view.GetZDO() != null ? this._view.GetZDO().GetString("AtlasPirateHull") : string.Empty);
         this._hullPrefabName = hullPrefabName;
         string storedCrewPrefab = this._view != (UnityEngine.Object) null && this._view.GetZDO() != null ? this._view.GetZDO().GetString("AtlasPirateCrewPrefab") : string.Empty;
         string crewPrefabName;
         string elitePrefabName;
         // The stored crew type is used for both the crew and the captain, which keeps a reloaded
         // ship's crew type the same as before.
         if (!string.IsNullOrEmpty(storedCrewPrefab) && PirateDefinitions.CanCrewFitHull(storedCrewPrefab, hullPrefabName) && AtlasPirateShipsPlugin.FindPrefab(storedCrewPrefab) != (UnityEngine.Object) null)
         {
            crewPrefabName = storedCrewPrefab;
            elitePrefabName = storedCrewPrefab;
         }
         else
         {
            crewPrefabName = PirateDefinitions.FindFittingPrefabName(PirateDefinitions.GetCrewCandidates(this._tier), hullPrefabName);
            elitePrefabName = PirateDefinitions.FindFittingPrefabName(PirateDefinitions.GetEliteCandidates(this._tier), hullPrefabName);
         }
         // Both names are needed, because seat 0 always takes the elite type and every other seat
         // takes the crew type.
         if (string.IsNullOrEmpty(crewPrefabName) || string.IsNullOrEmpty(elitePrefabName))
         {
            this._plugin.LogWarning("Could not find pirate crew prefabs for tier " + this._tier.ToString() + "; encounter removed.");
            AtlasPirateShipsPlugin.DestroyNetworkObject(this.gameObject);
         }
         else
         {
            Vector3[] deckSlots = this.GetDeckSlots();
            // The crew is capped at the number of deck seats for the hull. For example, a tier
            // asking for 6 on a rank-2 hull (3 seats) gets 3.
            int crewCount = Mathf.Min(PirateDefinitions.GetCrewCount(this._tier), deckSlots.Length);
            if (this._crewGeneration <= 0)
               this._crewGeneration = 1;
            this._expectedCrewCount = crewCount;
            if (this._historicalCrewDeaths < 0)
               this._historicalCrewDeaths = 0;
            // The lifecycle state is saved before any character is created, so the expected count
            // and generation are on record even if spawning stops partway.
            this.PersistCrewLifecycleState();
            int meleeSlotCount = 0;
            string[] meleeSlotPrefabs = new string[crewCount];
            int meleeCount = 0;
            if (this.HasBoardingRole())
            {
               meleeSlotCount = PirateDefinitions.GetMeleeBoarderCount(crewCount);
               float meleeChance = (UnityEngine.Object) this._plugin == (UnityEngine.Object) null || this._plugin.MeleeBoarderChance == null ? 0.5f : Mathf.Clamp01(this._plugin.MeleeBoarderChance.Value);
               List<string> meleePicks = new List<string>();
               // Seat 0 is always the captain, so melee picks start at index 1 and must stay below
               // crewCount. For example, with 3 crew and 4 melee slots, only seats 1 and 2 are
               // rolled.
               for (int index = 1; index <= meleeSlotCount && index < crewCount; ++index)
               {
                  if ((double) UnityEngine.Random.value < (double) meleeChance)
                  {
                     string meleePrefab = PirateDefinitions.PickMeleeBoarder(this._tier, hullPrefabName);
                     if (!string.IsNullOrEmpty(meleePrefab))
                     {
                        meleeSlotPrefabs[index] = meleePrefab;
                        ++meleeCount;
                        meleePicks.Add(meleePrefab);
                     }
                  }
               }
               this._plugin?.LogVerbose("Boarding ship crew: " + meleeCount.ToString() + " melee and " + (meleeSlotCount - meleeCount).ToString() + " ranged boarder slot(s)" + (meleePicks.Count > 0 ? " (" + string.Join(", ", (IEnumerable<string>) meleePicks) + ")" : string.Empty) + ".");
            }
            // A cultist is only tried on tier 3 or 4 ships with no melee boarders, with a 30%
            // chance. Random.Range(1, crewCount) with int arguments excludes the upper bound, so
            // the cultist is never placed in the captain's seat 0.
            int cultistSlot = meleeCount == 0 && (this._tier == 3 || this._tier == 4) && (crewCount > 1 && PirateDefinitions.CanCrewFitHull("Fenring_Cultist", hullPrefabName) && AtlasPirateShipsPlugin.FindPrefab("Fenring_Cultist") != (UnityEngine.Object) null) && (double) UnityEngine.Random.value < 0.30000001192092896 ? UnityEngine.Random.Range(1, crewCount) : -1;
            Dictionary<string, int> factionCounts = new Dictionary<string, int>((IEqualityComparer<string>) StringComparer.OrdinalIgnoreCase);
            int witchCount = 0;
            string witchReplacement = (string) null;
            for (int index = 0; index < crewCount; ++index)
            {
               bool isCaptainSlot = index == 0;
               bool isMeleeSlot = !isCaptainSlot && !string.IsNullOrEmpty(meleeSlotPrefabs[index]);
               string prefabName = isMeleeSlot ? meleeSlotPrefabs[index] : (index == cultistSlot ? "Fenring_Cultist" : (isCaptainSlot ? elitePrefabName : crewPrefabName));
               // At most two Jotun Witches are seated. Any further witch seat is filled by the
               // first non-witch crew candidate that fits, which is looked up once and cached. If
               // no candidate fits, the seat is left empty.
               if (string.Equals(prefabName, "JotunWitch", StringComparison.OrdinalIgnoreCase))
               {
                  if (witchCount >= 2)
                  {
                     if (witchReplacement == null)
                     {
                        witchReplacement = PirateDefinitions.FindFittingPrefabName(PirateDefinitions.GetCrewCandidates(this._tier).Where<string>((Func<string, bool>) (candidate => !string.Equals(candidate, "JotunWitch", StringComparison.OrdinalIgnoreCase))), hullPrefabName) ?? string.Empty;
                        this._plugin?.LogVerbose("Jotun Witch limit reached; remaining seats use " + (witchReplacement.Length > 0 ? witchReplacement : "nothing (no fitting creature)") + ".");
                     }
                     if (witchReplacement.Length == 0)
                        continue;
                     prefabName = witchReplacement;
                  }
                  else
                     ++witchCount;
               }
               GameObject prefab = AtlasPirateShipsPlugin.FindPrefab(prefabName);
               // A missing prefab, or one without a Character, leaves that seat empty but does not
               // stop the loop. The later check on the captain and crew count decides whether the
               // encounter survives.
               if (!((UnityEngine.Object) prefab == (UnityEngine.Object) null))
               {
                  Vector3 position = this.transform.TransformPoint(deckSlots[index]);
                  Quaternion rotation = this.transform.rotation;
                  GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(prefab, position, rotation);
                  Character character = gameObject.GetComponent<Character>();
                  if ((UnityEngine.Object) character == (UnityEngine.Object) null)
                  {
                     UnityEngine.Object.Destroy((UnityEngine.Object) gameObject);
                  }
                  else
                  {
                     if (isMeleeSlot)
                        PirateReflection.ConfigureMeleeLoadout(character, prefabName);
                     else
                        PirateReflection.ConfigureRangedLoadout(character, prefabName);
                     PirateReflection.ConfigurePirateFaction(character);
                     // Melee boarders are left out of the faction tally, so the ship's faction
                     // comes only from the ranged seats.
                     string key = isMeleeSlot ? (string) null : AtlasPirateShipsPlugin.NormalizePirateFaction(prefabName);
                     if (!string.IsNullOrEmpty(key))
                     {
                        int factionCount;
                        factionCounts.TryGetValue(key, out factionCount);
                        factionCounts[key] = factionCount + 1;
                     }
                     ZNetView netView = gameObject.GetComponent<ZNetView>();
                     if ((UnityEngine.Object) netView != (UnityEngine.Object) null && netView.GetZDO() != null)
                     {
                        netView.GetZDO().Set("AtlasPirateCrew", true);
                        netView.GetZDO().Set("AtlasPirateCaptain", isCaptainSlot);
                        netView.GetZDO().Set("AtlasPirateMeleeBoarder", isMeleeSlot);
                        netView.GetZDO().Set("AtlasPirateCrewSlot", index);
                        netView.GetZDO().Set("AtlasPirateFleetId", this._fleetId);
                        netView.GetZDO().Set("AtlasPirateShipId", this._shipId);
                        netView.GetZDO().Set("AtlasPirateCrewGeneration", this._crewGeneration);
                        netView.GetZDO().Set("AtlasPirateCrewRecoveryState", 0);
                        // Fade durations of 0.05 s or less count as no fade. When a fade is used,
                        // its length is clamped to the range 0.75–8 s.
                        bool useSpawnFade = this._plugin.EnableSpawnFade.Value && (double) this._plugin.SpawnFadeDurationSeconds.Value > 0.05000000074505806;
                        netView.GetZDO().Set("AtlasPirateSpawnFade", useSpawnFade);
                        long fadeStartTicks = 0;
                        if (useSpawnFade)
                        {
                           ZDO zdo = (UnityEngine.Object) this._view == (UnityEngine.Object) null ? (ZDO) null : this._view.GetZDO();
                           // All crew share the fade start time stored on the ship, so they fade
                           // in together. The current network time is used only when the ship has
                           // no start time yet.
                           fadeStartTicks = zdo == null ? 0L : zdo.GetLong("AtlasPirateSpawnFadeStartTicks");
                           if (fadeStartTicks <= 0L && (UnityEngine.Object) ZNet.instance != (UnityEngine.Object) null)
                           {
                              DateTime time = ZNet.instance.GetTime();
                              fadeStartTicks = time.Ticks;
                           }
                        }
                        netView.GetZDO().Set("AtlasPirateSpawnFadeStartTicks", fadeStartTicks);
                        // A fading crew member is not marked combat-ready at first.
                        netView.GetZDO().Set("AtlasPirateCombatReady", !useSpawnFade);
                        AtlasPirateShipsPlugin.EnsureTransientPirateZdo(netView.GetZDO());
                        if (useSpawnFade)
                           PirateSpawnFade.BeginCrew(gameObject, Mathf.Clamp(this._plugin.SpawnFadeDurationSeconds.Value, 0.75f, 8f));
                     }
                     if (isCaptainSlot)
                     {
                        int captainStars = this._plugin.GetCaptainStars(this._tier);
                        // The level is stars plus one: a 2-star captain is level 3. If the level
                        // cannot be set, only the captain's object is destroyed and the loop
                        // stops. With no captain assigned, the check after the loop then removes
                        // the whole encounter.
                        if (!PirateReflection.SetCharacterLevel(character, captainStars + 1))
                        {
                           this._plugin.LogWarning("Could not set captain stars in this Valheim version; encounter removed.");
                           AtlasPirateShipsPlugin.DestroyNetworkObject(gameObject);
                           break;
                        }
                        if ((UnityEngine.Object) netView != (UnityEngine.Object) null && netView.GetZDO() != null)
                           netView.GetZDO().Set("AtlasPirateCaptainStars", captainStars);
                        this._captainRewardStars = captainStars;
                        ZDO cachedZdo = this.GetCachedZdo();
                        cachedZdo?.Set("AtlasPirateRewardCaptainStars", captainStars);
                        this._captain = character;
                     }
                     PirateCrewAnchor pirateCrewAnchor = gameObject.GetComponent<PirateCrewAnchor>();
                     if ((UnityEngine.Object) pirateCrewAnchor == (UnityEngine.Object) null)
                        pirateCrewAnchor = gameObject.AddComponent<PirateCrewAnchor>();
                     pirateCrewAnchor.Initialize(this, index, isCaptainSlot);
                     this._crew.Add(character);
                     if (prefabName.Equals("Fenring_Cultist", StringComparison.OrdinalIgnoreCase))
                        this._cultistSpecialist = character;
                  }
               }
            }
            // Without a captain the ship cannot be steered, so a crew with no captain counts as a
            // failed spawn.
            if ((UnityEngine.Object) this._captain == (UnityEngine.Object) null || this._crew.Count == 0)
            {
               this._plugin.LogWarning("Pirate crew could not be created; encounter removed.");
               AtlasPirateShipsPlugin.DestroyNetworkObject(this.gameObject);
            }
            else
            {
               string defaultFaction = AtlasPirateShipsPlugin.NormalizePirateFaction(crewPrefabName);
               string chosenFaction = defaultFaction;
               int bestCount = -1;
               foreach (KeyValuePair<string, int> keyValuePair in factionCounts)
               {
                  // The most common faction wins. On a tie, the faction of the default crew type
                  // is chosen. bestCount starts at -1 so the first entry always wins. If the tally
                  // is empty, the default faction is kept.
                  if (keyValuePair.Value > bestCount || keyValuePair.Value == bestCount && string.Equals(keyValuePair.Key, defaultFaction, StringComparison.OrdinalIgnoreCase))
                  {
                     chosenFaction = keyValuePair.Key;
                     bestCount = keyValuePair.Value;
                  }
               }
               this._pirateFaction = chosenFaction ?? string.Empty;
               if ((UnityEngine.Object) this._view != (UnityEngine.Object) null && this._view.GetZDO() != null)
               {
                  this._view.GetZDO().Set("AtlasPirateFaction", this._pirateFaction);
                  this._view.GetZDO().Set("AtlasPirateCrewSpawned", true);
               }
               // The final faction is written to every crew member after the vote, because it is
               // only known once all seats have been counted.
               foreach (Character character in this._crew)
               {
                  if (!((UnityEngine.Object) character == (UnityEngine.Object) null))
                  {
                     ZNetView crewView = character.GetComponent<ZNetView>();
                     if ((UnityEngine.Object) crewView != (UnityEngine.Object) null && crewView.GetZDO() != null)
                     {
                        crewView.GetZDO().Set("AtlasPirateFaction", this._pirateFaction);
                        crewView.GetZDO().Set("AtlasPirateFleetId", this._fleetId);
                     }
                     PirateReflection.ConfigurePirateTeam(character, this._pirateFaction);
                  }
               }
               this._plugin.LogVerbose("Created " + this._crew.Count.ToString() + " pirates for tier " + this._tier.ToString() + " faction=" + this._pirateFaction + " fleet=" + this._fleetId.ToString() + ".");
            }
         }
      }

      /// <summary>
      /// Returns the deck seat offsets in the ship's local space for the hull rank. Rank 1 or lower
      /// has 2 seats, rank 2 has 3, rank 3 has 4, and anything higher has 5. Index 0 is always the
      /// stern helm seat used by the captain.
      /// </summary>
      private Vector3[] GetDeckSlots()
      {
         int hullRank = PirateDefinitions.GetHullRank(this._hullPrefabName);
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
      /// A captain counts as lost when it is missing, dead, or no longer defending the home ship.
      /// After that, only succession runs until a new captain is set.
      /// </summary>
      private void RefreshCaptainState()
      {
         if (this._pilotLost)
         {
            this.TryPromoteNewCaptain();
         }
         else
         {
            if (!((UnityEngine.Object) this._captain == (UnityEngine.Object) null) && !this._captain.IsDead())
            {
               PirateCrewAnchor component = this._captain.GetComponent<PirateCrewAnchor>();
               if ((UnityEngine.Object) component != (UnityEngine.Object) null && !component.IsDefendingHomeShip(this))
                  this.MarkPilotLost();
            }
            else
               this.MarkPilotLost();
         }
      }

      /// <summary>
      /// Runs only once per loss. The captain-killed flag is written to the ZDO only the first
      /// time, and the boarding reservation is released because a ship without a pilot cannot
      /// board.
      /// </summary>
      private void MarkPilotLost()
      {
         if (this._pilotLost)
            return;
         this._pilotLost = true;
         this._pilotLostAt = Time.time;
         this._successionBlockedLogged = false;
         if ((UnityEngine.Object) this._view != (UnityEngine.Object) null && this._view.GetZDO() != null)
         {
            this._view.GetZDO().Set("AtlasPiratePilotLost", true);
            if (!this._captainKilled)
               this._view.GetZDO().Set("AtlasPirateCaptainKilled", true);
         }
         this._captainKilled = true;
         this.ReleaseBoardingTargetReservation();
         this._plugin?.LogVerbose("Pirate captain lost; the ship slows down until a new captain takes the helm.");
      }

      /// <summary>
      /// Runs only on the authority, and only while the hull is intact. Succession waits 5 s after
      /// the loss. If another crew member already has its captain flag set (for example, promoted
      /// elsewhere), it is adopted before a new successor is chosen.
      /// </summary>
      private void TryPromoteNewCaptain()
      {
         if (!this._authority || this._hullDefeated || (this._sinking || this._defeatBroken))
            return;
         if ((double) this._pilotLostAt < 0.0)
            this._pilotLostAt = Time.time;
         if ((double) Time.time - (double) this._pilotLostAt < 5.0)
            return;
         foreach (Character character in this._crew)
         {
            PirateCrewAnchor pirateCrewAnchor = (UnityEngine.Object) character == (UnityEngine.Object) null || character.IsDead() ? (PirateCrewAnchor) null : character.GetComponent<PirateCrewAnchor>();
            if ((UnityEngine.Object) pirateCrewAnchor != (UnityEngine.Object) null && pirateCrewAnchor.IsCaptain && (UnityEngine.Object) character != (UnityEngine.Object) this._captain && pirateCrewAnchor.IsDefendingHomeShip(this))
            {
               this._captain = character;
               this._pilotLost = false;
               this._pilotLostAt = -1f;
               if ((UnityEngine.Object) this._view != (UnityEngine.Object) null && this._view.GetZDO() != null)
                  this._view.GetZDO().Set("AtlasPiratePilotLost", false);
               this._plugin?.LogVerbose("Pirate ship adopted its already promoted captain (" + Utils.GetPrefabName(character.gameObject) + ").");
               return;
            }
         }
         Character successor = (Character) null;
         PirateCrewAnchor successorAnchor = (PirateCrewAnchor) null;
         // The first pass skips melee boarders, so ranged crew are preferred for the helm. The
         // second pass allows melee boarders. Crew who are boarding another ship, or who are not
         // owned here, are never chosen.
         for (int pass = 0; pass < 2 && (UnityEngine.Object) successor == (UnityEngine.Object) null; ++pass)
         {
            foreach (Character crewMember in this._crew)
            {
               if (!((UnityEngine.Object) crewMember == (UnityEngine.Object) null) && !crewMember.IsDead() && !((UnityEngine.Object) crewMember == (UnityEngine.Object) this._captain))
               {
                  PirateCrewAnchor component = crewMember.GetComponent<PirateCrewAnchor>();
                  if (!((UnityEngine.Object) component == (UnityEngine.Object) null) && !component.IsCaptain && !component.IsActivelyBoarded && (pass != 0 || !component.IsMeleeBoarder) && (component.IsDefendingHomeShip(this) && PirateOwnership.IsOwner(crewMember.GetComponent<ZNetView>())))
                  {
                     successor = crewMember;
                     successorAnchor = component;
                     break;
                  }
               }
            }
         }
         if ((UnityEngine.Object) successor == (UnityEngine.Object) null)
         {
            // The reason succession is blocked is logged only once per loss. MarkPilotLost resets
            // this flag.
            if (!this._successionBlockedLogged && (UnityEngine.Object) this._plugin != (UnityEngine.Object) null && this._plugin.IsVerboseLoggingEnabled)
            {
               this._successionBlockedLogged = true;
               int aliveCount = 0;
               int boardedCount = 0;
               int offDeckCount = 0;
               foreach (Character crewMember in this._crew)
               {
                  if (!((UnityEngine.Object) crewMember == (UnityEngine.Object) null) && !crewMember.IsDead() && !((UnityEngine.Object) crewMember == (UnityEngine.Object) this._captain))
                  {
                     ++aliveCount;
                     PirateCrewAnchor component = crewMember.GetComponent<PirateCrewAnchor>();
                     if ((UnityEngine.Object) component != (UnityEngine.Object) null && component.IsActivelyBoarded)
                        ++boardedCount;
                     else if ((UnityEngine.Object) component == (UnityEngine.Object) null || !component.IsDefendingHomeShip(this))
                        ++offDeckCount;
                  }
               }
               this._plugin.LogVerbose("No new pirate captain: " + aliveCount.ToString() + " other crew alive (" + boardedCount.ToString() + " boarded another ship, " + offDeckCount.ToString() + " off the deck).");
            }
         }
         else
         {
            PirateCrewAnchor component = (UnityEngine.Object) this._captain == (UnityEngine.Object) null ? (PirateCrewAnchor) null : this._captain.GetComponent<PirateCrewAnchor>();
            // A previous captain that is still alive loses its captain role first, so only one
            // crew member holds it.
            if ((UnityEngine.Object) component != (UnityEngine.Object) null && (UnityEngine.Object) this._captain != (UnityEngine.Object) null && !this._captain.IsDead())
               component.DemoteCaptain();
            this._captain = successor;
            successorAnchor.PromoteToCaptain(this.GetDeckSlot(0));
            this._pilotLost = false;
            this._pilotLostAt = -1f;
            if ((UnityEngine.Object) this._view != (UnityEngine.Object) null && this._view.GetZDO() != null)
               this._view.GetZDO().Set("AtlasPiratePilotLost", false);
            this._plugin?.LogVerbose("A new pirate captain (" + Utils.GetPrefabName(successor.gameObject) + ") took the helm.");
         }
      }

      private bool HasBoardingRole()
      {
         ZDO cachedZdo = this.GetCachedZdo();
         return cachedZdo != null && cachedZdo.GetBool("AtlasPirateBoardingRole");
      }

      /// <summary>
      /// Boarders a target ship will hold: rank 2 or lower takes 1, rank 3 takes 2, higher ranks
      /// take 3, and no ship takes 0.
      /// </summary>
      private static int GetBoardingTargetCapacity(Ship targetShip)
      {
         if ((UnityEngine.Object) targetShip == (UnityEngine.Object) null)
            return 0;
         int hullRank = PirateDefinitions.GetHullRank(Utils.GetPrefabName(targetShip.gameObject));
         if (hullRank <= 0)
            return 1;
         if (hullRank <= 2)
            return 1;
         return hullRank == 3 ? 2 : 3;
      }

      /// <summary>
      /// The party size is the smallest of four limits: transfers this ship has left out of 3 in
      /// total, the target's capacity minus transfers already sent to it, free room on the target,
      /// and idle crew on deck. For example, capacity 2, 1 already aboard, and 4 idle crew gives 1.
      /// </summary>
      private int GetAvailableBoardingPartySize(Ship targetShip)
      {
         int boardingTargetCapacity = PirateShipController.GetBoardingTargetCapacity(targetShip);
         if (boardingTargetCapacity <= 0)
            return 0;
         int activeBoardersOnShip = PirateCrewAnchor.CountActiveBoardersOnShip(targetShip);
         int transfersSentToTarget = this.GetBoardingTransfersSentToTarget(targetShip);
         int remainingTransfers = Mathf.Max(0, 3 - this._boardingTransfersSent);
         int remainingForTarget = Mathf.Max(0, boardingTargetCapacity - transfersSentToTarget);
         int freeCapacity = Mathf.Max(0, boardingTargetCapacity - activeBoardersOnShip);
         int availableCrew = 0;
         foreach (Character character in this._crew)
         {
            if (!((UnityEngine.Object) character == (UnityEngine.Object) null) && !character.IsDead() && !((UnityEngine.Object) character == (UnityEngine.Object) this._captain))
            {
               PirateCrewAnchor component = character.GetComponent<PirateCrewAnchor>();
               if ((UnityEngine.Object) component != (UnityEngine.Object) null && !component.IsCaptain && !component.IsActivelyBoarded && component.IsDefendingHomeShip(this))
                  ++availableCrew;
            }
         }
         return Mathf.Min(remainingTransfers, Mathf.Min(remainingForTarget, Mathf.Min(freeCapacity, availableCrew)));
      }

      /// <summary>
      /// Counts the transfers sent to this target. If the recorded slots show fewer than the
      /// boarders actually aboard, the authority fills empty slots with this target so the count
      /// survives a reload. The result is never less than the number of active boarders.
      /// </summary>
      private int GetBoardingTransfersSentToTarget(Ship targetShip)
      {
         if ((UnityEngine.Object) targetShip == (UnityEngine.Object) null)
            return 0;
         ZDOID targetZdoId = PirateShipController.GetBoardingTargetZdoId(targetShip);
         if (targetZdoId == ZDOID.None)
            return PirateCrewAnchor.CountActiveBoardersForSource(this, targetShip);
         int sentCount = 0;
         int slotCount = Mathf.Min(this._boardingTransfersSent, 3);
         for (int index = 0; index < slotCount; ++index)
         {
            if (this._boardingTransferTargetIds[index] == targetZdoId)
               ++sentCount;
         }
         int activeBoardersForSource = PirateCrewAnchor.CountActiveBoardersForSource(this, targetShip);
         if (this._authority && activeBoardersForSource > sentCount)
         {
            int missing = activeBoardersForSource - sentCount;
            for (int index = 0; index < slotCount && missing > 0; ++index)
            {
               if (this._boardingTransferTargetIds[index] == ZDOID.None)
               {
                  this._boardingTransferTargetIds[index] = targetZdoId;
                  this.PersistBoardingTransferTargetSlot(index, targetZdoId);
                  ++sentCount;
                  --missing;
               }
            }
         }
         return Mathf.Max(sentCount, activeBoardersForSource);
      }

      private static ZDOID GetBoardingTargetZdoId(Ship targetShip)
      {
         if ((UnityEngine.Object) targetShip == (UnityEngine.Object) null)
            return ZDOID.None;
         ZNetView component = targetShip.GetComponent<ZNetView>();
         ZDO zdo = (UnityEngine.Object) component == (UnityEngine.Object) null ? (ZDO) null : component.GetZDO();
         return zdo != null ? zdo.m_uid : ZDOID.None;
      }

      private void PersistBoardingTransferTargetSlot(int slotIndex, ZDOID targetId)
      {
         if (!this._authority || slotIndex < 0 || slotIndex >= 3 || ((UnityEngine.Object) this._view == (UnityEngine.Object) null || this._view.GetZDO() == null))
            return;
         string key = slotIndex != 1 ? (slotIndex != 0 ? "AtlasPirateBoardingTransferTarget2Zdo" : "AtlasPirateBoardingTransferTarget0Zdo") : "AtlasPirateBoardingTransferTarget1Zdo";
         this._view.GetZDO().Set(key, targetId);
      }

      /// <summary>
      /// Only three transfers are ever recorded. The slot index is taken before the count is
      /// incremented.
      /// </summary>
      private void RecordBoardingTransfer(Ship targetShip)
      {
         if (this._boardingTransfersSent >= 3)
            return;
         int boardingTransfersSent = this._boardingTransfersSent;
         ZDOID boardingTargetZdoId = PirateShipController.GetBoardingTargetZdoId(targetShip);
         this._boardingTransferTargetIds[boardingTransfersSent] = boardingTargetZdoId;
         ++this._boardingTransfersSent;
         if (!((UnityEngine.Object) this._view != (UnityEngine.Object) null) || this._view.GetZDO() == null)
            return;
         this._view.GetZDO().Set("AtlasPirateBoardingTransfersSent", this._boardingTransfersSent);
         this.PersistBoardingTransferTargetSlot(boardingTransfersSent, boardingTargetZdoId);
      }

      /// <summary>
      /// Checks the networked cooldowns first: the newest deadline from any pirate ship's ZDO and
      /// the detached per-target table, with expired detached entries removed. The Time.time table
      /// is used only for targets with no ZDO id, and its dead or expired entries are cleaned up at
      /// the same time.
      /// </summary>
      private static bool IsBoardingTargetOnCooldown(Ship targetShip, out float remainingSeconds)
      {
         remainingSeconds = 0.0f;
         if ((UnityEngine.Object) targetShip == (UnityEngine.Object) null)
            return false;
         ZDOID boardingTargetZdoId = PirateShipController.GetBoardingTargetZdoId(targetShip);
         if (boardingTargetZdoId != ZDOID.None && (UnityEngine.Object) ZNet.instance != (UnityEngine.Object) null)
         {
            long ticks = ZNet.instance.GetTime().Ticks;
            long cooldownUntilTicks = 0;
            foreach (PirateShipController pirateShipController in PirateShipController.ActivePirateShips)
            {
               ZDO zdo = (UnityEngine.Object) pirateShipController == (UnityEngine.Object) null ? (ZDO) null : pirateShipController.GetCachedZdo();
               if (zdo != null && !(zdo.GetZDOID("AtlasPirateBoardingCooldownTargetZdo") != boardingTargetZdoId))
                  cooldownUntilTicks = Math.Max(cooldownUntilTicks, zdo.GetLong("AtlasPirateBoardingCooldownUntilTicks"));
            }
            long detachedUntilTicks;
            if (PirateShipController.DetachedBoardingCooldownUntilTicks.TryGetValue(boardingTargetZdoId, out detachedUntilTicks))
            {
               if (detachedUntilTicks > ticks)
                  cooldownUntilTicks = Math.Max(cooldownUntilTicks, detachedUntilTicks);
               else
                  PirateShipController.DetachedBoardingCooldownUntilTicks.Remove(boardingTargetZdoId);
            }
            if (cooldownUntilTicks > ticks)
            {
               // ZNet time uses .NET ticks, 10,000,000 per second.
               remainingSeconds = Mathf.Max(0.0f, (float) ((double) (cooldownUntilTicks - ticks) / 10000000.0));
               return true;
            }
            return false;
         }
         else if (PirateShipController.BoardingTargetCooldownUntil.Count > 0)
         {
            List<Ship> shipList = (List<Ship>) null;
            foreach (KeyValuePair<Ship, float> keyValuePair in PirateShipController.BoardingTargetCooldownUntil)
            {
               if ((UnityEngine.Object) keyValuePair.Key == (UnityEngine.Object) null || (double) Time.time >= (double) keyValuePair.Value)
               {
                  if (shipList == null)
                     shipList = new List<Ship>();
                  shipList.Add(keyValuePair.Key);
               }
            }
            if (shipList != null)
            {
               foreach (Ship key in shipList)
                  PirateShipController.BoardingTargetCooldownUntil.Remove(key);
            }
         }
         float localUntil;
         if (!PirateShipController.BoardingTargetCooldownUntil.TryGetValue(targetShip, out localUntil))
            return false;
         remainingSeconds = Mathf.Max(0.0f, localUntil - Time.time);
         return true;
      }

      private void StartBoardingTargetPostPartyCooldown(Ship targetShip)
      {
         if ((UnityEngine.Object) targetShip == (UnityEngine.Object) null)
            return;
         ZDOID boardingTargetZdoId = PirateShipController.GetBoardingTargetZdoId(targetShip);
         ZDO cachedZdo = this.GetCachedZdo();
         if (this._authority && boardingTargetZdoId != ZDOID.None && (cachedZdo != null && (UnityEngine.Object) ZNet.instance != (UnityEngine.Object) null))
         {
            // The cooldown is 50,000,000 ticks, which is 5 s of network time. It is stored on this
            // ship's ZDO so other ships can see it. Without authority or an id, a detached local
            // cooldown is used instead.
            long ticks = ZNet.instance.GetTime().Ticks + 50000000L;
            cachedZdo.Set("AtlasPirateBoardingCooldownTargetZdo", boardingTargetZdoId);
            cachedZdo.Set("AtlasPirateBoardingCooldownUntilTicks", ticks);
         }
         else
            PirateShipController.StartDetachedBoardingTargetCooldown(targetShip);
      }

      private static void StartDetachedBoardingTargetCooldown(Ship targetShip)
      {
         if ((UnityEngine.Object) targetShip == (UnityEngine.Object) null)
            return;
         ZDOID boardingTargetZdoId = PirateShipController.GetBoardingTargetZdoId(targetShip);
         if (boardingTargetZdoId != ZDOID.None && (UnityEngine.Object) ZNet.instance != (UnityEngine.Object) null)
         {
            long ticks = ZNet.instance.GetTime().Ticks + 50000000L;
            long existingTicks;
            if (PirateShipController.DetachedBoardingCooldownUntilTicks.TryGetValue(boardingTargetZdoId, out existingTicks))
               ticks = Math.Max(ticks, existingTicks);
            PirateShipController.DetachedBoardingCooldownUntilTicks[boardingTargetZdoId] = ticks;
         }
         else
         {
            float until = Time.time + 5f;
            float existingUntil;
            if (PirateShipController.BoardingTargetCooldownUntil.TryGetValue(targetShip, out existingUntil))
               until = Mathf.Max(until, existingUntil);
            PirateShipController.BoardingTargetCooldownUntil[targetShip] = until;
         }
      }

      /// <summary>
      /// Finds whether another live pirate ship has reserved this target. Ships that are sinking,
      /// hull-defeated, or without a pilot are ignored. With yieldOnlyToLowerShipId, this ship
      /// yields only to a ship with an id less than or equal to its own; unset ids (0 or less)
      /// yield to everyone.
      /// </summary>
      private bool IsBoardingTargetReservedByAnotherSource(
        Ship targetShip,
        bool yieldOnlyToLowerShipId)
      {
         if ((UnityEngine.Object) targetShip == (UnityEngine.Object) null)
            return false;
         ZDOID boardingTargetZdoId = PirateShipController.GetBoardingTargetZdoId(targetShip);
         foreach (PirateShipController pirateShipController in PirateShipController.ActivePirateShips)
         {
            if (!((UnityEngine.Object) pirateShipController == (UnityEngine.Object) null) && !((UnityEngine.Object) pirateShipController == (UnityEngine.Object) this))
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
                  reserved = !pirateShipController._sinking && !pirateShipController._hullDefeated && (UnityEngine.Object) pirateShipController._reservedBoardingTargetShip == (UnityEngine.Object) targetShip;
               if (reserved && (!yieldOnlyToLowerShipId || this._shipId <= 0 || pirateShipController._shipId <= this._shipId))
                  return true;
            }
         }
         return false;
      }

      private void PersistReservedBoardingTarget(ZDOID targetZdoId)
      {
         this._reservedBoardingTargetZdoId = targetZdoId;
         if (!this._authority)
            return;
         ZDO cachedZdo = this.GetCachedZdo();
         // Writes to the ZDO only when the value changes, which avoids sending unneeded updates.
         if (cachedZdo == null || cachedZdo.GetZDOID("AtlasPirateBoardingReservedTargetZdo") == targetZdoId)
            return;
         cachedZdo.Set("AtlasPirateBoardingReservedTargetZdo", targetZdoId);
      }

      private bool TryReserveBoardingTarget(Ship targetShip)
      {
         // Any earlier reservation is released first, so one ship reserves at most one target.
         // Cooldown, an existing foreign boarding party, and another ship's reservation each block
         // the reservation.
         this.ReleaseBoardingTargetReservation();
         if (this._pilotLost || this._hullDefeated || (this._sinking || (UnityEngine.Object) targetShip == (UnityEngine.Object) null || (UnityEngine.Object) targetShip == (UnityEngine.Object) this._ship))
            return false;
         if (!AtlasPirateShipsPlugin.IsPirateShip(targetShip) && !this.IsPlayerShipEligibleForActiveEncounter(targetShip))
            return false;
         float remainingSeconds;
         if (PirateShipController.IsBoardingTargetOnCooldown(targetShip, out remainingSeconds))
         {
            this._plugin?.LogVerbose("Boarding target is in its post-party safety cooldown for another " + remainingSeconds.ToString("0.0") + "s.");
            return false;
         }
         if (PirateCrewAnchor.HasBoardingPartyFromOtherSource(targetShip, this))
            return false;
         if (this.IsBoardingTargetReservedByAnotherSource(targetShip, false))
            return false;
         this._reservedBoardingTargetShip = targetShip;
         this.PersistReservedBoardingTarget(PirateShipController.GetBoardingTargetZdoId(targetShip));
         return true;
      }

      private void ReleaseBoardingTargetReservation()
      {
         this.PersistReservedBoardingTarget(ZDOID.None);
         this._reservedBoardingTargetShip = (Ship) null;
         this._boardingReadySince = -1f;
      }

      /// <summary>
      /// Clears only the local reference and ready time. The reservation stored in the ZDO is left
      /// as it is, unlike ReleaseBoardingTargetReservation.
      /// </summary>
      private void DropLocalBoardingReservationReference()
      {
         this._reservedBoardingTargetShip = (Ship) null;
         this._boardingReadySince = -1f;
      }
    }
}
