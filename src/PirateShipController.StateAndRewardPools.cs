/*
 * Keeps each pirate ship's runtime state alongside registries shared by all controllers, builds
 * tiered loot pools, merges loot into stacks and spawns item drops. The static ActivePirateShips
 * set is the common thread: keep-alive, encounter and lookup queries all walk it and read each
 * ship's cached ZDO for encounter id, attack and reward flags. Encounter ship id and crew
 * generation are read from the ZDO on first use and cached on the instance. OnDestroy reverses
 * registration, removing the ship from the active set and fleet registry and dropping a fleet's
 * statistics once that fleet has no members left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AtlasPirateShips
{
    internal sealed partial class PirateShipController : MonoBehaviour
    {
        private float _playerShipEncounterGraceUntil = -1f;
        private string _pirateFaction = string.Empty;
        private readonly List<Character> _crew = new List<Character>();
        private readonly List<Player> _boardingPlayers = new List<Player>();
        private readonly List<Character> _hostileBoarders = new List<Character>();
        private readonly List<Character> _ambientHostileBoarders = new List<Character>();
        /// <summary>
        /// Fixed capacity of 64 bounds how many colliders one scan into this buffer can hold; it is
        /// allocated once per controller and reused.
        /// </summary>
        private readonly Collider[] _hostileBoarderScanBuffer = new Collider[64];

        private float _heardAt = -1f;
        private float _suspicionCooldownUntil = -1f;
        private float _pilotLostAt = -1f;
        private int _publishedAlertState = -1;
        private ZDOID _publishedTargetPlayer = ZDOID.None;

        private float _attackStartedAt = -1f;
        private float _searchLingerUntil = -1f;
        private float _lastLandedHitAt = -1f;
        private float _giveUpClosestDistance = -1f;
        private float _abandonedHuntUntil = -1f;
        private float _abandonedHuntStartHealth = -1f;
        /// <summary>
        /// Static, so every controller in the process shares it; the query methods below iterate
        /// it, and OnDestroy removes the instance.
        /// </summary>
        private static readonly HashSet<PirateShipController> ActivePirateShips = new HashSet<PirateShipController>();
        /// <summary>
        /// Fleet bookkeeping is keyed by fleet id; OnDestroy deletes a fleet's peak, loss,
        /// hull-rank and strongest-lost entries together once GetFleetMembers reports no members
        /// for it.
        /// </summary>
        private static readonly Dictionary<int, HashSet<PirateShipController>> ActiveFleetShips = new Dictionary<int, HashSet<PirateShipController>>();
        private static readonly Dictionary<int, int> FleetPeakMembers = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> FleetLostMembers = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> FleetPeakHullRank = new Dictionary<int, int>();
        private static readonly HashSet<int> FleetStrongestShipLost = new HashSet<int>();
        /// <summary>
        /// Keyed by the Ship component reference rather than a ZDOID, so entries refer to the live
        /// object.
        /// </summary>
        private static readonly Dictionary<Ship, float> BoardingTargetCooldownUntil = new Dictionary<Ship, float>();
        private string _hullPrefabName = string.Empty;
        /// <summary>
        /// Several fields share this line; the desired sail mode is stored as the int value of
        /// Ship.Speed.Half.
        /// </summary>
        private int _desiredSailMode = (int)Ship.Speed.Half; private float _parallelSide = 1f; private float _parallelStuckSince = -1f; private float _pirateParallelAvoidUntil = -1f; private float _pirateParallelHardSeparateUntil = -1f; private float _parallelContactFloorUntil = -1f;
        private float _lastSailModeChangeAt = -100f;
        private string _parallelInterceptPhase = "Acquire";

        private readonly Dictionary<Collider, float> _shipContacts = new Dictionary<Collider, float>();
        private readonly List<Collider> _invalidShipContacts = new List<Collider>();
        private readonly Collider[] _leviathanProbeBuffer = new Collider[96];
        private readonly List<Bounds> _nearbyLeviathanBounds = new List<Bounds>(12);
        private float _worldObstacleContactUntil = -1f;
        private Vector3 _worldObstacleAwayDirection = Vector3.zero;
        private string _worldObstacleContactName = string.Empty;
        private float _landRecoveryUntil = -1f;
        private float _landRecoveryStartedAt = -1f;
        private float _landRecoveryCooldownUntil = -1f;
        private float _landRecoveryTurnSign = 1f;
        private float _obstacleDetourUntil = -1f;
        private float _obstacleDetourSign = 1f;
        private float _lastLandRecoveryAt = -100f;
        private float _spawnDiagnosticUntil = -1f;
        private float _submergedSince = -1f;
        /// <summary>
        /// _lastFloatingY starts as NaN, and any comparison against NaN is false until a real
        /// height is stored.
        /// </summary>
        private float _lastFloatingY = float.NaN; private float _passDurationSeconds = -1f; private float _breakOffUntil = -1f; private float _breakOffSide = 1f; private ZDOID _attackSignalVictim = ZDOID.None;
        private ZDOID _attackSignalShipId = ZDOID.None;
        /// <summary>
        /// A pursuit ceiling of float.MaxValue leaves any real speed unchanged when taken as a
        /// minimum against it.
        /// </summary>
        private ZDOID _publishedTargetShipId = ZDOID.None; private float _pursuitSpeedCeiling = float.MaxValue; private float _smoothedWindCruiseFactor = 1f; private float _lastWindCruiseFactorUpdateAt = -1f; private ZDOID _reservedBoardingTargetZdoId = ZDOID.None;
        private float _boardingReadySince = -1f;
        private float _lastBoardingTransferAt = -100f;
        private float _boardingGiveUpUntil = -1f;
        /// <summary>
        /// Unlike the float time fields, this static map stores a long tick count per ZDOID and is
        /// shared across controllers.
        /// </summary>
        private static readonly Dictionary<ZDOID, long> DetachedBoardingCooldownUntilTicks = new Dictionary<ZDOID, long>();
        /// <summary>
        /// Three transfer-target slots, each starting as ZDOID.None.
        /// </summary>
        private readonly ZDOID[] _boardingTransferTargetIds = { ZDOID.None, ZDOID.None, ZDOID.None };
        /// <summary>
        /// Candidate headings start straight ahead and alternate right and left in growing steps up
        /// to 180, so a scan in array order tries the smallest deviations first.
        /// </summary>
        private static readonly float[] NavigationAngles = { 0f, 18f, -18f, 36f, -36f, 58f, -58f, 82f, -82f, 112f, -112f, 145f, -145f, 180f };
        private string _ramInterceptPhase = "Acquire";
        private static readonly HashSet<string> LoggedHullYawDamping = new HashSet<string>();
        private readonly HashSet<ZDOID> _reportedCrewDeaths = new HashSet<ZDOID>();
        private float _lastHullDamageSourceAt = -1f;
        private float _hullDefeatedSince = -1f;
        /// <summary>
        /// Static cache of each ship's colliders with a RefreshAt time;
        /// ShipColliderCachePruneBuffer is a reusable list for removing entries from it.
        /// </summary>
        private static readonly Dictionary<Ship, ShipColliderCacheEntry> ShipColliderCache = new Dictionary<Ship, ShipColliderCacheEntry>();
        private static readonly List<Ship> ShipColliderCachePruneBuffer = new List<Ship>();
        /// <summary>
        /// These gap, deck, occupancy and clearance buffers are static, so one set of arrays is
        /// shared by every controller instead of being allocated per call.
        /// </summary>
        private static readonly List<Collider> HullGapFirstBuffer = new List<Collider>();
        private static readonly List<Collider> HullGapSecondBuffer = new List<Collider>();
        private static readonly RaycastHit[] DeckProbeHits = new RaycastHit[32];
        private static readonly RaycastHit[] OccupancyProbeHits = new RaycastHit[16];
        private static readonly Collider[] DeckClearanceHits = new Collider[64];
        private sealed class ShipColliderCacheEntry
        {
            public Collider[] Colliders;
            public float RefreshAt;
        }

        /// <summary>
        /// One loot line: an amount range, a flag marking metal-type loot, and one or more
        /// interchangeable item names, one of which is chosen when the entry is resolved.
        /// </summary>
        private sealed class PirateRewardEntry
        {
            internal readonly string[] ItemNames;
            internal readonly int MinimumAmount;
            internal readonly int MaximumAmount;
            internal readonly bool MetalLimited;

            internal PirateRewardEntry(int minimumAmount, int maximumAmount, bool metalLimited, params string[] itemNames)
            {
                MinimumAmount = minimumAmount;
                MaximumAmount = maximumAmount;
                MetalLimited = metalLimited;
                // A null params array is replaced with an empty one, so ResolveItemName never
                // enumerates null.
                ItemNames = itemNames ?? Array.Empty<string>();
            }

            internal string ResolveItemName()
            {
                // OrderBy evaluates Random.value once per name and sorts by those keys, which
                // gives a random order of the candidates; that shuffled sequence is passed to
                // PirateDefinitions.FindItemPrefabName to obtain the name.
                return PirateDefinitions.FindItemPrefabName(ItemNames.OrderBy(_ => UnityEngine.Random.value));
            }
        }

        /// <summary>
        /// Mutable name and amount pair; AddRewardStack increases Amount in place when the same
        /// item is added again.
        /// </summary>
        private sealed class PirateRewardStack
        {
            internal string ItemName;
            internal int Amount;
        }

        private float _recentPlayerRamUntil = -1f;
        private int _historicalCrewDeaths = -1;
        private float _allCrewDeadSince = -1f;
        private float _pursuitStartedAt = -1f;
        private float _cachedHullHealthFraction = 1f;
        private float _currentMorale = 100f;
        private float _lastEscapeDistance = -1f;
        private float _escapeIncreasingSince = -1f;
        private string _retreatReason = string.Empty;
        private float _battleRetreatTurnSign = 1f;

        /// <summary>
        /// Clamps the tier to 1..7, so 0 or negative tiers get the tier-1 pool and 7 or more fall
        /// to default; for example lootTier 9 clamps to 7. A new list is built on each call, so a
        /// caller may change it freely.
        /// </summary>
        private static List<PirateRewardEntry> GetPirateRewardPool(int lootTier)
        {
            switch (Mathf.Clamp(lootTier, 1, 7))
            {
                case 1:
                    return new List<PirateRewardEntry>
                    {
                        new PirateRewardEntry(7, 13, false, "Resin"),
                        new PirateRewardEntry(5, 9, false, "LeatherScraps"),
                        new PirateRewardEntry(7, 13, false, "Flint"),
                        new PirateRewardEntry(5, 10, false, "FineWood"),
                        new PirateRewardEntry(8, 15, false, "Feathers"),
                        new PirateRewardEntry(24, 40, false, "ArrowWood", "ArrowFlint")
                    };

                case 2:
                    return new List<PirateRewardEntry>
                    {
                        new PirateRewardEntry(3, 4, false, "BronzeNails"),
                        new PirateRewardEntry(6, 12, false, "FineWood"),
                        new PirateRewardEntry(6, 12, false, "RoundLog", "CoreWood"),
                        new PirateRewardEntry(2, 4, false, "SurtlingCore"),
                        new PirateRewardEntry(26, 44, false, "ArrowBronze", "ArrowFlint"),
                        new PirateRewardEntry(22, 36, false, "ArrowFire")
                    };

                // Tier 3 is the first pool with a metal-limited entry; tiers 1 and 2 have none.
                case 3:
                    return new List<PirateRewardEntry>
                    {
                        new PirateRewardEntry(3, 4, false, "IronNails"),
                        new PirateRewardEntry(3, 4, true, "IronScrap", "ScrapIron"),
                        new PirateRewardEntry(2, 4, false, "Chain"),
                        new PirateRewardEntry(7, 13, false, "ElderBark", "AncientBark"),
                        new PirateRewardEntry(5, 10, false, "Obsidian"),
                        new PirateRewardEntry(22, 36, false, "ArrowFrost")
                    };

                case 4:
                    return new List<PirateRewardEntry>
                    {
                        new PirateRewardEntry(3, 4, true, "BlackMetalScrap"),
                        new PirateRewardEntry(3, 4, true, "IronScrap", "ScrapIron"),
                        new PirateRewardEntry(7, 13, false, "Tar"),
                        new PirateRewardEntry(7, 13, false, "LinenThread"),
                        new PirateRewardEntry(5, 10, false, "Needle"),
                        new PirateRewardEntry(26, 44, false, "ArrowNeedle"),
                        new PirateRewardEntry(6, 12, false, "Barley", "Cloudberry", "LoxMeat", "Onion")
                    };

                case 5:
                    return new List<PirateRewardEntry>
                    {
                        new PirateRewardEntry(3, 4, true, "BlackMetalScrap"),
                        new PirateRewardEntry(3, 4, true, "IronScrap", "ScrapIron"),
                        new PirateRewardEntry(7, 13, false, "Tar"),
                        new PirateRewardEntry(7, 13, false, "LinenThread"),
                        new PirateRewardEntry(5, 10, false, "Needle"),
                        new PirateRewardEntry(26, 44, false, "ArrowNeedle", "BoltBlackmetal", "BoltCarapace"),
                        new PirateRewardEntry(6, 12, false, "Barley", "Cloudberry", "LoxMeat", "Onion", "MushroomJotunPuffs", "MushroomMagecap")
                    };

                case 6:
                    return new List<PirateRewardEntry>
                    {
                        new PirateRewardEntry(3, 4, true, "BlackMetalScrap"),
                        new PirateRewardEntry(7, 13, false, "YggdrasilWood"),
                        new PirateRewardEntry(7, 13, false, "BlackMarble"),
                        new PirateRewardEntry(3, 6, false, "Softtissue", "SoftTissue"),
                        new PirateRewardEntry(5, 9, false, "Sap"),
                        new PirateRewardEntry(3, 6, false, "Carapace"),
                        new PirateRewardEntry(2, 4, false, "Eitr"),
                        new PirateRewardEntry(3, 6, false, "Mandible"),
                        new PirateRewardEntry(24, 40, false, "ArrowCarapace", "BoltCarapace", "BoltBlackmetal"),
                        new PirateRewardEntry(6, 12, false, "MushroomJotunPuffs", "MushroomMagecap")
                    };

                // Only tier 7 reaches this case after the clamp; it is the largest pool, with
                // eleven entries.
                default:
                    return new List<PirateRewardEntry>
                    {
                        new PirateRewardEntry(3, 4, true, "FlametalOreNew"),
                        new PirateRewardEntry(7, 13, false, "Blackwood"),
                        new PirateRewardEntry(5, 9, false, "AskHide"),
                        new PirateRewardEntry(5, 9, false, "CharredBone"),
                        new PirateRewardEntry(2, 4, false, "MorgenSinew"),
                        new PirateRewardEntry(3, 6, false, "ProustitePowder"),
                        new PirateRewardEntry(3, 6, false, "CeramicPlate"),
                        new PirateRewardEntry(5, 9, false, "SulfurStone"),
                        new PirateRewardEntry(24, 40, false, "ArrowCharred", "BoltCharred", "BoltBlackmetal"),
                        new PirateRewardEntry(5, 9, false, "Sap"),
                        new PirateRewardEntry(3, 6, false, "Carapace")
                    };
            }
        }

        /// <summary>
        /// Tier-specific loot subsets: tier 6 is the general tier-6 pool without the black metal
        /// scrap, ammunition and mushroom entries, and tier 7 is the general tier-7 pool without
        /// ammunition, Sap and Carapace, while keeping its metal-limited flametal entry.
        /// </summary>
        private static List<PirateRewardEntry> GetPirateExclusiveRewardPool(int lootTier)
        {
            switch (Mathf.Clamp(lootTier, 1, 7))
            {
                case 6:
                    return new List<PirateRewardEntry>
                    {
                        new PirateRewardEntry(7, 13, false, "YggdrasilWood"),
                        new PirateRewardEntry(7, 13, false, "BlackMarble"),
                        new PirateRewardEntry(3, 6, false, "Softtissue", "SoftTissue"),
                        new PirateRewardEntry(5, 9, false, "Sap"),
                        new PirateRewardEntry(3, 6, false, "Carapace"),
                        new PirateRewardEntry(2, 4, false, "Eitr"),
                        new PirateRewardEntry(3, 6, false, "Mandible")
                    };
                case 7:
                    return new List<PirateRewardEntry>
                    {
                        new PirateRewardEntry(3, 4, true, "FlametalOreNew"),
                        new PirateRewardEntry(7, 13, false, "Blackwood"),
                        new PirateRewardEntry(5, 9, false, "AskHide"),
                        new PirateRewardEntry(5, 9, false, "CharredBone"),
                        new PirateRewardEntry(2, 4, false, "MorgenSinew"),
                        new PirateRewardEntry(3, 6, false, "ProustitePowder"),
                        new PirateRewardEntry(3, 6, false, "CeramicPlate"),
                        new PirateRewardEntry(5, 9, false, "SulfurStone")
                    };
                // Tiers 1 through 5, including anything clamped into that range, get an empty list
                // rather than null.
                default:
                    return new List<PirateRewardEntry>();
            }
        }

        /// <summary>
        /// Merges an amount into the list: a null list, an empty name or an amount of zero or less
        /// is ignored. Names match case-insensitively and the first stack keeps its spelling, so
        /// adding Resin 5 and then resin 3 leaves one Resin stack of 8.
        /// </summary>
        private static void AddRewardStack(List<PirateRewardStack> rewards, string itemName, int amount)
        {
            if (rewards == null || string.IsNullOrEmpty(itemName) || amount <= 0)
            {
                return;
            }

            // Linear search that skips null entries in the list; only the first matching stack is
            // updated.
            PirateRewardStack existing = rewards.FirstOrDefault(stack =>
                stack != null && string.Equals(stack.ItemName, itemName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Amount += amount;
                return;
            }

            rewards.Add(new PirateRewardStack
            {
                ItemName = itemName,
                Amount = amount
            });
        }

        /// <summary>
        /// Looks the prefab up in ObjectDB first and falls back to
        /// AtlasPirateShipsPlugin.FindPrefab; if neither finds it, only a verbose log line is
        /// written and nothing spawns.
        /// </summary>
        private void SpawnItemDrop(string itemName, int amount, Vector3 position)
        {
            GameObject prefab = null;
            if (ObjectDB.instance != null)
            {
                prefab = ObjectDB.instance.GetItemPrefab(itemName);
            }

            if (prefab == null)
            {
                prefab = AtlasPirateShipsPlugin.FindPrefab(itemName);
            }

            if (prefab == null)
            {
                _plugin.LogVerbose("Loot prefab not found: " + itemName);
                return;
            }

            GameObject dropObject = Instantiate(prefab, position, Quaternion.identity);
            ItemDrop itemDrop = dropObject.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                // A prefab without an ItemDrop cannot carry a stack, so the spawned object is
                // destroyed rather than left in the world.
                Destroy(dropObject);
                return;
            }

            // Amounts of zero or less still produce a single item, because the stack is raised to
            // at least 1.
            itemDrop.SetStack(Mathf.Max(1, amount));
            PirateLootFloatMarker.Ensure(dropObject);
        }

        /// <summary>
        /// Reads the ship id from the ZDO only while the cached value is not positive; a ZDO value
        /// of 0 is not treated as cached, so later calls read it again, and 0 is returned when
        /// there is no view or ZDO.
        /// </summary>
        internal int GetEncounterShipId()
        {
            if (_shipId <= 0 && _view != null && _view.GetZDO() != null)
            {
                _shipId = _view.GetZDO().GetInt("AtlasPirateShipId", 0);
            }
            return _shipId;
        }

        /// <summary>
        /// Same caching rule as GetEncounterShipId: a non-positive cached generation makes the next
        /// call read the ZDO again.
        /// </summary>
        internal int GetCrewGeneration()
        {
            if (_crewGeneration <= 0 && _view != null && _view.GetZDO() != null)
            {
                _crewGeneration = _view.GetZDO().GetInt("AtlasPirateCrewGeneration", 0);
            }
            return _crewGeneration;
        }

        /// <summary>
        /// Adds the ZDOs of active ships near the local player, then nearby crew via
        /// PirateCrewAnchor; a null list or no local player adds nothing. Height is zeroed, so a
        /// ship directly below or above the player counts by horizontal distance alone, and squared
        /// lengths avoid a square root.
        /// </summary>
        internal static void AddKeepAlivePirates(List<ZDO> keep)
        {
            Player localPlayer = Player.m_localPlayer;
            if (keep == null || localPlayer == null) return;
            Vector3 localPos = localPlayer.transform.position;
            const float maximumDistanceSqr = PirateKeepAliveRadius * PirateKeepAliveRadius;
            foreach (PirateShipController ship in ActivePirateShips)
            {
                if (ship == null) continue;
                Vector3 offset = ship.transform.position - localPos;
                offset.y = 0f;
                // The cached ZDO is fetched only for ships inside the radius; ships without one
                // are skipped.
                ZDO zdo = offset.sqrMagnitude <= maximumDistanceSqr ? ship.GetCachedZdo() : null;
                if (zdo != null) keep.Add(zdo);
            }
            PirateCrewAnchor.AddKeepAliveCrew(keep, localPos, maximumDistanceSqr);
        }
        /// <summary>
        /// True when any ship in the active set with this encounter id has a positive attack-until
        /// tick value or the reward-chest flag; sinking ships are included, and ships already
        /// removed from the set are not seen. Id 0 is treated as no encounter.
        /// </summary>
        internal static bool WasNaturalEncounterFought(int encounterId)
        {
            if (encounterId == 0) return false;
            foreach (PirateShipController ship in ActivePirateShips)
            {
                ZDO zdo = ship == null ? null : ship.GetCachedZdo();
                if (zdo != null && zdo.GetInt("AtlasPirateEncounterId", 0) == encounterId && (zdo.GetLong("AtlasPirateAttackUntilTicks", 0L) > 0L || zdo.GetBool("AtlasPirateRewardChestSpawned", false))) return true;
            }
            return false;
        }

        /// <summary>
        /// Answers from the reward-chest flag alone, so any active ship of the encounter whose
        /// chest flag is set makes this true.
        /// </summary>
        internal static bool WasNaturalEncounterShipSunkByPlayers(int encounterId)
        {
            if (encounterId == 0) return false;
            foreach (PirateShipController ship in ActivePirateShips)
            {
                ZDO zdo = ship == null ? null : ship.GetCachedZdo();
                if (zdo != null && zdo.GetInt("AtlasPirateEncounterId", 0) == encounterId && zdo.GetBool("AtlasPirateRewardChestSpawned", false)) return true;
            }
            return false;
        }

        /// <summary>
        /// Sinking ships are skipped. The crew-spawned flag defaults to true when absent, so a ship
        /// missing it counts as active only while it has living crew, whereas a ship marked as not
        /// yet spawned counts even with no crew.
        /// </summary>
        internal static bool IsNaturalEncounterActive(int encounterId)
        {
            if (encounterId == 0) return false;
            foreach (PirateShipController ship in ActivePirateShips)
            {
                if (ship == null || ship._sinking) continue;
                ZDO zdo = ship.GetCachedZdo();
                if (zdo != null && zdo.GetInt("AtlasPirateEncounterId", 0) == encounterId && (ship.HasLivingCrew() || !zdo.GetBool("AtlasPirateCrewSpawned", true))) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first non-sinking match in set order; non-positive ids return null, and the
        /// lookup may populate each ship's cached id from its ZDO.
        /// </summary>
        internal static PirateShipController FindActiveShipById(int shipId)
        {
            if (shipId <= 0) return null;
            foreach (PirateShipController ship in ActivePirateShips)
            {
                if (ship == null || ship._sinking) continue;
                if (ship.GetEncounterShipId() == shipId) return ship;
            }
            return null;
        }

        /// <summary>
        /// Uses full 3D distance, unlike the keep-alive check; the strict comparison excludes a
        /// ship at exactly maxDistance, and null is returned when none is closer.
        /// </summary>
        internal static PirateShipController FindClosestActiveShip(Vector3 position, float maxDistance)
        {
            float closestSqr = maxDistance * maxDistance;
            PirateShipController closest = null;
            foreach (PirateShipController ship in ActivePirateShips)
            {
                if (ship == null || ship._sinking) continue;
                float distanceSqr = (ship.transform.position - position).sqrMagnitude;
                if (distanceSqr < closestSqr) { closestSqr = distanceSqr; closest = ship; }
            }
            return closest;
        }

        /// <summary>
        /// Tears down registration: the boarding reservation is dropped first, then the ship leaves
        /// the active set and fleet registry, and crew are released last.
        /// </summary>
        private void OnDestroy()
        {
            DropLocalBoardingReservationReference();
            ActivePirateShips.Remove(this);
            // The fleet id is captured before unregistering, preferring the registered id and
            // falling back to _fleetId when none was registered.
            int fleetId = _registeredFleetId > 0 ? _registeredFleetId : _fleetId;
            UnregisterFleetRegistryMembership();
            // Statistics are cleared only when the fleet has no members left; while other ships
            // remain, they keep the peak, loss and hull-rank values.
            if (fleetId > 0 && GetFleetMembers(fleetId) == null)
            {
                FleetPeakMembers.Remove(fleetId);
                FleetLostMembers.Remove(fleetId);
                FleetPeakHullRank.Remove(fleetId);
                FleetStrongestShipLost.Remove(fleetId);
            }
            ReleaseLivingCrewFromShip();
        }
    }
}
