/*
 * Handles a pirate ship's defeat: it counts crew deaths, breaks and hides the hull, sinks the
 * wreck, and rolls and spawns the reward. HandleCrewDeath records each death and who made the last
 * kill. ShipDefeatCreditedToPlayer reads that, plus the hull-defeat flags, to decide whether loot
 * is due. ApplyDefeatedHullBreakVisuals and BeginSinking call SpawnLoot only on the authority.
 * SpawnLoot checks a local flag and a ZDO bool, so once a reward has been placed later calls do
 * nothing. SpawnLoot gets its stacks from RollPirateReward and RollHullScaledRewardAmount, packs
 * them into crates or floating drops, and SinkRoutine pushes the body down every fixed step until
 * the authority destroys it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace AtlasPirateShips
{
    internal sealed partial class PirateShipController
    {
        /// <summary>
        /// Records one crew death, optionally a captain's, in the persisted lifecycle counters, and
        /// remembers whether a player made the kill. Deaths flagged as forced cleanup still count,
        /// but they leave the kill credit from the previous real death unchanged. When the dead
        /// pirate was boarding another ship, that target's boarding cooldown starts after the state
        /// is persisted.
        /// </summary>
        private void HandleCrewDeath(ZDOID crewId, bool captain, bool killedByPlayer, bool forcedNoLootCleanup, Ship boardedTargetAtDeath)
        {
            // HashSet.Add returns false for an id already reported, so a repeated report for the
            // same crew member is ignored. ZDOID.None skips this check, so every anonymous death
            // counts.
            if (crewId != ZDOID.None && !_reportedCrewDeaths.Add(crewId))
            {
                return;
            }

            if (captain)
            {
                MarkPilotLost();
            }

            // A negative counter is raised to zero before the increment, so the first counted
            // death always yields 1.
            if (_historicalCrewDeaths < 0)
            {
                _historicalCrewDeaths = 0;
            }

            // Marks the count as coming from an actual report rather than an inferred value.
            _crewDeathsWereInferred = false;
            _historicalCrewDeaths++;
            // When the expected crew size is known, the count never exceeds it. For example, with
            // 4 expected and 4 already counted, a fifth report leaves the count at 4.
            if (_expectedCrewCount > 0)
            {
                _historicalCrewDeaths = Mathf.Min(_historicalCrewDeaths, _expectedCrewCount);
            }

            if (!forcedNoLootCleanup)
            {
                _lastCrewDeathKilledByPlayer = killedByPlayer;
            }

            // Saves the updated counters and flags before any boarding-cooldown side effect runs.
            PersistCrewLifecycleState();
            if (boardedTargetAtDeath != null)
            {
                TryStartBoardingTargetCooldownAfterBoarderDeath(crewId, boardedTargetAtDeath);
            }
        }

        /// <summary>
        /// A defeated hull uses its own kill-credit flag. Otherwise the player is credited only
        /// when every home defender is down and the last counted crew death was a player kill.
        /// </summary>
        private bool ShipDefeatCreditedToPlayer()
        {
            if (!_hullDefeated)
            {
                return AllHomeDefendersDefeated() && _lastCrewDeathKilledByPlayer;
            }

            return _hullDefeatKilledByPlayer;
        }

        /// <summary>
        /// Calls ReleaseFromHomeShip on each crew member that is alive and has a PirateCrewAnchor.
        /// Null or dead entries and crew without an anchor are skipped.
        /// </summary>
        private void ReleaseLivingCrewFromShip()
        {
            foreach (Character character in _crew)
            {
                if (character == null)
                {
                    continue;
                }
                if (character.IsDead())
                {
                    continue;
                }

                PirateCrewAnchor anchor = character.GetComponent<PirateCrewAnchor>();
                if (anchor != null)
                {
                    anchor.ReleaseFromHomeShip();
                }
            }
        }

        /// <summary>
        /// Turns the hull into a broken, invisible, non-colliding wreck. With replicate true, a
        /// second call returns early. A call with replicate false always reapplies the visuals but
        /// never spawns loot or writes the ZDO flag.
        /// </summary>
        private void ApplyDefeatedHullBreakVisuals(bool replicate)
        {
            if (_defeatBroken && replicate)
            {
                return;
            }

            _defeatBroken = true;
            DisablePirateSideLantern();

            // Loot needs all three conditions: a replicated call, authority over the ship, and
            // defeat credited to a player.
            if (replicate && _authority && ShipDefeatCreditedToPlayer())
            {
                SpawnLoot();
            }

            // Boarders are released from this hull before its colliders are switched off below.
            if (_authority && _ship != null)
            {
                int releasedBoarders = PirateCrewAnchor.ReleaseActiveBoardersFromTarget(_ship);
                if (releasedBoarders > 0)
                {
                    _plugin?.LogVerbose("Released " + releasedBoarders + " boarded pirate(s) from defeated target hull before wreck/sink handoff.");
                }
            }

            PlayVanillaHullBreakEffect();
            // The true argument includes inactive children, so hidden parts are also turned off
            // and cannot reappear when reactivated.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null)
                {
                    renderer.enabled = false;
                }
            }

            // Unity recomputes an automatic centre of mass and inertia tensor when colliders
            // change. These values are captured before the colliders are disabled and written back
            // afterwards, so the wreck keeps its mass distribution. The fallback values are used
            // only when there is no body, and they are never applied.
            bool bodyValid = _body != null;
            Vector3 originalInertia = bodyValid ? _body.inertiaTensor : Vector3.one;
            Quaternion originalInertiaRotation = bodyValid ? _body.inertiaTensorRotation : (Quaternion.identity);
            Vector3 originalCenterOfMass = bodyValid ? _body.centerOfMass : Vector3.zero;
            foreach (Collider collider in GetComponentsInChildren<Collider>(true))
            {
                if (collider != null)
                {
                    collider.enabled = false;
                }
            }

            if (bodyValid)
            {
                _body.centerOfMass = originalCenterOfMass;
                _body.inertiaTensor = originalInertia;
                _body.inertiaTensorRotation = originalInertiaRotation;
            }

            // Only the authority's replicated call writes the broken flag to the shared ZDO.
            if (replicate && _authority)
            {
                var zdo = GetCachedZdo();
                if (zdo != null)
                {
                    zdo.Set("AtlasPirateBroken", true);
                }
            }
        }

        /// <summary>
        /// Plays the hull WearNTear's destroyed effect at the ship's pose, reached through
        /// reflection on its m_destroyedEffect field. It silently does nothing when the component,
        /// field, value or a suitable Create overload is missing.
        /// </summary>
        private void PlayVanillaHullBreakEffect()
        {
            CacheHullWearNTear();
            if (_hullWearNTear == null)
            {
                return;
            }

            try
            {
                FieldInfo effectField = _hullWearNTear.GetType().GetField("m_destroyedEffect", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                object effectValue = effectField == null ? null : effectField.GetValue(_hullWearNTear);
                if (effectValue == null)
                {
                    return;
                }

                // Among the overloads named Create, the longest parameter list whose first two
                // parameters are Vector3 and Quaternion is chosen first.
                MethodInfo createMethod = effectValue.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(method => method.Name == "Create")
                    .OrderByDescending(method => method.GetParameters().Length)
                    .FirstOrDefault(method =>
                    {
                        ParameterInfo[] parameters = method.GetParameters();
                        return parameters.Length >= 2 && parameters[0].ParameterType == typeof(Vector3) && parameters[1].ParameterType == typeof(Quaternion);
                    });
                if (createMethod == null)
                {
                    return;
                }

                ParameterInfo[] args = createMethod.GetParameters();
                object[] invokeArgs = new object[args.Length];
                // Each parameter gets a value by its type. For example, Create(Vector3,
                // Quaternion, Transform, float, int) is invoked with (position, rotation, null, 1,
                // -1).
                for (int i = 0; i < args.Length; i++)
                {
                    Type pt = args[i].ParameterType;
                    if (i == 0 && pt == typeof(Vector3))
                    {
                        invokeArgs[i] = transform.position;
                    }
                    else if (i == 1 && pt == typeof(Quaternion))
                    {
                        invokeArgs[i] = transform.rotation;
                    }
                    else if (pt == typeof(Transform))
                    {
                        invokeArgs[i] = null;
                    }
                    else if (pt == typeof(float))
                    {
                        invokeArgs[i] = 1f;
                    }
                    else if (pt == typeof(int))
                    {
                        invokeArgs[i] = -1;
                    }
                    else if (pt == typeof(bool))
                    {
                        invokeArgs[i] = false;
                    }
                    else if (pt == typeof(long))
                    {
                        invokeArgs[i] = 0L;
                    }
                    else if (args[i].HasDefaultValue)
                    {
                        invokeArgs[i] = args[i].DefaultValue;
                    }
                    else
                    {
                        // Activator.CreateInstance on a value type yields its zeroed default.
                        // Reference types get null.
                        invokeArgs[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
                    }
                }

                createMethod.Invoke(effectValue, invokeArgs);
            }
            catch (Exception ex)
            {
                // Reflection failures and exceptions thrown inside Create are only logged
                // verbosely. An exception from the invoked method arrives wrapped in
                // TargetInvocationException, so the logged message is the wrapper's.
                _plugin?.LogVerbose("Pirate hull break effect failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts the sink once per controller. In order, it reports the fleet loss, drops the
        /// boarding reservation, releases living crew, disables the Ship component and flags the
        /// ZDO. It may spawn loot, then starts the sink coroutine. fromNetwork suppresses the loot
        /// call here.
        /// </summary>
        private void BeginSinking(bool fromNetwork)
        {
            // Repeated calls, local or networked, return here, so the fleet loss is reported and
            // the crew released only once.
            if (_sinking)
            {
                return;
            }
            ReportFleetShipLost();

            ReleaseBoardingTargetReservation();
            _sinking = true;
            DisablePirateSideLantern();
            ReleaseLivingCrewFromShip();

            if (_ship != null)
            {
                _ship.enabled = false;
            }

            var sinkingShipZdo = _view != null ? _view.GetZDO() : null;
            if (sinkingShipZdo != null && _authority)
            {
                // Only the authority writes the sinking flag. Other peers only read it.
                sinkingShipZdo.Set("AtlasPirateSinking", true);
            }

            if (_authority && !fromNetwork && ShipDefeatCreditedToPlayer())
            {
                SpawnLoot();
            }

            // The coroutine handle is kept, so a second routine is never started on top of the
            // first.
            if (_sinkRoutine == null)
            {
                _sinkRoutine = StartCoroutine(SinkRoutine());
            }
        }

        /// <summary>
        /// Runs for at least 2 seconds even if SinkDurationSeconds is configured lower. Time is
        /// summed in fixedDeltaTime per physics step, so a 5 second setting with a 0.02 step runs
        /// 250 steps. The limit is re-read each step. Only the authority destroys the object at the
        /// end.
        /// </summary>
        private IEnumerator SinkRoutine()
        {
            float elapsed = 0f;
            while (elapsed < Mathf.Max(2f, _plugin.SinkDurationSeconds.Value))
            {
                ApplySinkingForce();
                elapsed += Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }

            if (_authority)
            {
                AtlasPirateShipsPlugin.DestroyNetworkObject(gameObject);
            }
        }

        private void ApplySinkingForce()
        {
            // Forces are applied only by the authority to a simulated, non-kinematic body. Other
            // peers just wait.
            if (!_authority || _body == null || _body.isKinematic)
            {
                return;
            }

            // The downward acceleration is at least 0.05, even when SinkForce is zero or negative.
            _body.AddForce(Vector3.down * Mathf.Max(0.05f, _plugin.SinkForce.Value), ForceMode.Acceleration);
            // The torque axis mixes forward with part of right, so the wreck rolls and pitches
            // together as it goes down.
            _body.AddTorque((transform.forward + transform.right * 0.35f) * 0.12f, ForceMode.Acceleration);
            Vector3 horizontalVel = _body.linearVelocity;
            // Horizontal speed moves toward zero by 1.5 per second per step while vertical speed
            // is kept. At a 0.02 step that is 0.03 per step, so a 6 m/s drift stops in about 4
            // seconds.
            horizontalVel = (Vector3.MoveTowards(new Vector3(horizontalVel.x, 0f, horizontalVel.z), Vector3.zero, 1.5f * Time.fixedDeltaTime));
            _body.linearVelocity = new Vector3(horizontalVel.x, _body.linearVelocity.y, horizontalVel.z);
            // The spin rate is capped at SinkingMaxTurnRate, checked on the squared magnitude. The
            // torque above can tilt the wreck but never spin it fast.
            if (_body.angularVelocity.sqrMagnitude > SinkingMaxTurnRate * SinkingMaxTurnRate)
            {
                _body.angularVelocity = _body.angularVelocity.normalized * SinkingMaxTurnRate;
            }
        }

        /// <summary>
        /// Rolls the reward and places it beside the ship: up to four stacks per CargoCrate, and
        /// floating drops for anything that cannot go in a crate.
        /// </summary>
        private void SpawnLoot()
        {
            var lootZdo = GetCachedZdo();
            // Either the local flag or the shared ZDO flag means the reward already exists, and
            // the local flag is synced from the ZDO. An empty roll below returns without setting
            // either flag, so a later call may roll again.
            if (_lootSpawned || (lootZdo != null && lootZdo.GetBool("AtlasPirateRewardChestSpawned", false)))
            {
                _lootSpawned = true;
                return;
            }

            // An unknown hull prefab (rank 0 or less) takes a fallback rank from the clamped loot
            // tier. The final rank is kept within 1 to 4.
            int lootTier = Mathf.Clamp(_tier, 1, 7);
            int hullRank = PirateDefinitions.GetHullRank(_hullPrefabName);
            if (hullRank <= 0)
            {
                hullRank = PirateDefinitions.GetFallbackHullRankForTier(lootTier);
            }

            hullRank = Mathf.Clamp(hullRank, 1, 4);
            var pendingRewards = RollPirateReward(lootTier, hullRank, Mathf.Clamp(_captainRewardStars, 0, 2));
            if (pendingRewards.Count == 0)
            {
                _plugin?.LogWarning("Pirate reward roll produced no valid item prefabs; no chest was spawned.");
                return;
            }

            float waterLevel = _plugin.GetWaterLevel(transform.position.y);

            float crateOffset;
            // Larger hulls push the crates further out along the ship's side.
            switch (hullRank)
            {
                case 1:
                    crateOffset = 1.1f;
                    break;
                case 2:
                    crateOffset = 1.5f;
                    break;
                case 3:
                    crateOffset = 2f;
                    break;
                default:
                    crateOffset = 2.6f;
                    break;
            }
            // The side and bow axes are flattened onto the water plane. If either is almost
            // vertical (horizontal length under 0.1), a world axis is used instead.
            Vector3 sideDirection = transform.right;
            sideDirection.y = 0f;
            if (sideDirection.sqrMagnitude < 0.01f)
            {
                sideDirection = Vector3.right;
            }

            sideDirection.Normalize();
            Vector3 bowDirection = transform.forward;
            bowDirection.y = 0f;
            if (bowDirection.sqrMagnitude < 0.01f)
            {
                bowDirection = Vector3.forward;
            }
            bowDirection.Normalize();

            // Crates sit 0.65 above the water level at the ship's x and z, shifted to the side and
            // slightly toward the bow.
            Vector3 basePosition = new Vector3(transform.position.x, waterLevel + 0.65f, transform.position.z) + sideDirection * crateOffset + bowDirection * 0.35f;
            Quaternion crateRotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            GameObject cratePrefab = AtlasPirateShipsPlugin.FindPrefab("CargoCrate");
            int createdChests = 0;
            int preparedStacks = 0;
            List<PirateRewardStack> fallbackRewards = new List<PirateRewardStack>();
            List<PirateRewardStack> rewardStacks = pendingRewards.Where(reward => reward != null).ToList();
            if (cratePrefab != null)
            {
                // Stacks are split into groups of four, one crate each, centred along the bow axis
                // 1.85 apart. For example, 10 stacks make 3 crates at offsets -1.85, 0 and 1.85.
                int crateCount = Mathf.Max(1, Mathf.CeilToInt(rewardStacks.Count / 4f));
                for (int start = 0; start < rewardStacks.Count; start += 4)
                {
                    int chestIndex = start / 4;
                    int end = Mathf.Min(start + 4, rewardStacks.Count);
                    float bowOffset = (chestIndex - (crateCount - 1) * 0.5f) * 1.85f;
                    Vector3 chestBasePosition = basePosition + bowDirection * bowOffset;
                    GameObject chest = null;
                    bool chestPrepared = false;
                    Inventory inventory = null;
                    Component targetChest = null;
                    // A second attempt is shifted 0.65 further to the side. Any crate that fails
                    // preparation or throws is destroyed before the next attempt.
                    for (int attempt = 0; attempt < 2 && !chestPrepared; attempt++)
                    {
                        try
                        {
                            Vector3 chestPosition = chestBasePosition + sideDirection * (attempt == 0 ? 0f : 0.65f);
                            chest = UnityEngine.Object.Instantiate(cratePrefab, chestPosition, crateRotation);
                            ZNetView view = chest == null ? null : chest.GetComponent<ZNetView>();
                            var chestZdo = view == null ? null : view.GetZDO();
                            if (chest != null && chestZdo != null && PirateRewardChest.TryPrepareInventory(chest, out inventory, out targetChest))
                            {
                                chestZdo.Set("AtlasPirateRewardChest", true);
                                PirateRewardChest.Configure(chest);
                                chestPrepared = true;
                            }
                            else if (chest != null)
                            {
                                AtlasPirateShipsPlugin.DestroyNetworkObject(chest);
                                chest = null;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (chest != null)
                            {
                                AtlasPirateShipsPlugin.DestroyNetworkObject(chest);
                                chest = null;
                            }

                            _plugin?.LogVerbose("Pirate reward cargo crate creation attempt failed: " + ex.Message);
                        }
                    }

                    // If neither attempt gives a usable inventory, this group's stacks become
                    // floating drops.
                    if (!chestPrepared || inventory == null)
                    {
                        for (int i = start; i < end; i++)
                        {
                            fallbackRewards.Add(rewardStacks[i]);
                        }
                        continue;
                    }

                    int addedInChest = 0;
                    for (int i = start; i < end; i++)
                    {
                        PirateRewardStack reward = rewardStacks[i];
                        if (PirateRewardChest.TryAddItem(inventory, reward.ItemName, reward.Amount))
                        {
                            addedInChest++;
                            preparedStacks++;
                        }
                        else
                        {
                            fallbackRewards.Add(reward);
                        }
                    }

                    // A crate is saved and counted only if at least one stack went in. An empty
                    // crate is destroyed.
                    if (addedInChest > 0)
                    {
                        PirateRewardChest.Save(targetChest);
                        createdChests++;
                    }
                    else if (chest != null)
                    {
                        AtlasPirateShipsPlugin.DestroyNetworkObject(chest);
                    }
                }
            }
            else
            {
                fallbackRewards.AddRange(rewardStacks);
            }

            // Floating drops are scattered within 1.4 of the base point, 0.25 higher.
            for (int i = 0; i < fallbackRewards.Count; i++)
            {
                PirateRewardStack reward = fallbackRewards[i];
                if (reward == null)
                {
                    continue;
                }

                Vector2 scatter = UnityEngine.Random.insideUnitCircle * 1.4f;
                SpawnItemDrop(reward.ItemName, reward.Amount, basePosition + new Vector3(scatter.x, 0.25f, scatter.y));
            }

            if (createdChests == 0 && fallbackRewards.Count > 0)
            {
                _plugin?.LogWarning("Pirate reward CargoCrate could not be created; spawned the rolled reward as floating loot instead.");
            }

            // Both flags are set even when some or all stacks became floating drops.
            _lootSpawned = true;
            if (lootZdo != null)
            {
                lootZdo.Set("AtlasPirateRewardChestSpawned", true);
                lootZdo.Set("AtlasPirateRewardCaptainStars", Mathf.Clamp(_captainRewardStars, 0, 2));
            }

            if (_plugin != null && _plugin.IsVerboseLoggingEnabled)
            {
                _plugin.LogVerbose("Pirate reward spawned for lootTier=" + lootTier + " hullRank=" + hullRank + " captainStars=" + Mathf.Clamp(_captainRewardStars, 0, 2) + " crates=" + createdChests + " crateStacks=" + preparedStacks + " fallbackStacks=" + fallbackRewards.Count + " totalStacks=" + pendingRewards.Count + ".");
            }
        }

        /// <summary>
        /// Builds the reward list. Coins always come first, and the hull rank sets both the coin
        /// range and how many item rolls follow. One exclusive pick counts toward those rolls, and
        /// at most one metal-limited item is given by the exclusive and regular picks. Each captain
        /// star adds a reduced non-metal stack. Tier 4 and above may add a gem-like reagent.
        /// </summary>
        private List<PirateRewardStack> RollPirateReward(int lootTier, int hullRank, int captainStars)
        {
            lootTier = Mathf.Clamp(lootTier, 1, 7);
            hullRank = Mathf.Clamp(hullRank, 1, 4);
            captainStars = Mathf.Clamp(captainStars, 0, 2);
            var rewardStacks = new List<PirateRewardStack>();
            int coinMin;
            int coinMax;
            int rollCount;
            switch (hullRank)
            {
                case 1:
                    coinMin = 25;
                    coinMax = 40;
                    rollCount = 2;
                    break;
                case 2:
                    coinMin = 50;
                    coinMax = 85;
                    rollCount = 3;
                    break;
                case 3:
                    coinMin = 90;
                    coinMax = 150;
                    rollCount = 4;
                    break;
                default:
                    coinMin = 160;
                    coinMax = 250;
                    rollCount = 5;
                    break;
            }
            // Random.Range with int arguments excludes the maximum, so the +1 makes the range
            // inclusive. For rank 1 that is 25 to 40 coins.
            AddRewardStack(rewardStacks, "Coins", UnityEngine.Random.Range(coinMin, coinMax + 1));

            var rewardPool = GetPirateRewardPool(lootTier);
            bool metalAwarded = false;
            var availableRewards = rewardPool
                .Where(entry => entry != null && !string.IsNullOrEmpty(entry.ResolveItemName()))
                .OrderBy(_ => UnityEngine.Random.value)
                .ToList();

            int itemsAwarded = 0;
            var exclusivePool = GetPirateExclusiveRewardPool(lootTier)
                .Where(entry => entry != null && !string.IsNullOrEmpty(entry.ResolveItemName()))
                .ToList();
            if (exclusivePool.Count > 0 && rollCount > 0)
            {
                var exclusive = exclusivePool[UnityEngine.Random.Range(0, exclusivePool.Count)];
                string exclusiveItem = exclusive.ResolveItemName();
                if (!string.IsNullOrEmpty(exclusiveItem))
                {
                    int amount = RollHullScaledRewardAmount(exclusive, hullRank);
                    AddRewardStack(rewardStacks, exclusiveItem, amount);
                    metalAwarded = exclusive.MetalLimited;
                    itemsAwarded++;
                    // Regular entries sharing any item name with the exclusive pick, ignoring
                    // case, are removed so the same item is not rolled twice.
                    availableRewards.RemoveAll(entry => entry != null && entry.ItemNames.Any(name => exclusive.ItemNames.Any(exclusiveName => string.Equals(name, exclusiveName, StringComparison.OrdinalIgnoreCase))));
                }
            }

            // Stops when the roll count is reached, the pool is empty, or only metal-limited
            // entries remain after metal has been given.
            while (itemsAwarded < rollCount && availableRewards.Count > 0)
            {
                var eligibleRewards = availableRewards
                    .Where(entry => !entry.MetalLimited || !metalAwarded)
                    .ToList();
                if (eligibleRewards.Count == 0)
                {
                    break;
                }

                var reward = eligibleRewards[UnityEngine.Random.Range(0, eligibleRewards.Count)];
                availableRewards.Remove(reward);

                string itemName = reward.ResolveItemName();
                if (string.IsNullOrEmpty(itemName))
                {
                    continue;
                }

                int quantity = RollHullScaledRewardAmount(reward, hullRank);
                AddRewardStack(rewardStacks, itemName, quantity);
                if (reward.MetalLimited)
                {
                    metalAwarded = true;
                }

                itemsAwarded++;
            }

            // Captain picks draw first from what the regular rolls left. When that runs out, they
            // refill from the whole tier pool, so a captain stack can repeat an item already
            // awarded.
            var captainOnlyPool = availableRewards
                .Where(entry => entry != null && !entry.MetalLimited && !string.IsNullOrEmpty(entry.ResolveItemName()))
                .ToList();
            for (int star = 0; star < captainStars; star++)
            {
                if (captainOnlyPool.Count == 0)
                {
                    captainOnlyPool = rewardPool
                        .Where(entry => entry != null && !entry.MetalLimited && !string.IsNullOrEmpty(entry.ResolveItemName()))
                        .ToList();
                }

                if (captainOnlyPool.Count == 0)
                {
                    break;
                }

                var captainReward = captainOnlyPool[UnityEngine.Random.Range(0, captainOnlyPool.Count)];
                captainOnlyPool.Remove(captainReward);
                string captainItemName = captainReward.ResolveItemName();
                if (string.IsNullOrEmpty(captainItemName))
                {
                    continue;
                }

                int baseQuantity = RollHullScaledRewardAmount(captainReward, hullRank);
                // A captain stack is 60% of a normal roll rounded up, and at least 1. A base of 7
                // gives ceil(4.2) = 5.
                int captainQuantity = Mathf.Max(1, Mathf.CeilToInt(baseQuantity * 0.6f));
                AddRewardStack(rewardStacks, captainItemName, captainQuantity);
            }

            if (lootTier >= 4)
            {
                float reagentChance;
                // The reagent chance rises with hull rank: 0 for rank 1, 0.4 for rank 2, 0.7 for
                // rank 3, and certain for rank 4.
                switch (hullRank)
                {
                    case 3:
                        reagentChance = 0.7f;
                        break;
                    case 2:
                        reagentChance = 0.4f;
                        break;
                    case 1:
                        reagentChance = 0f;
                        break;
                    default:
                        reagentChance = 1f;
                        break;
                }

                if (UnityEngine.Random.value < reagentChance)
                {
                    // The three candidate names are passed in random order.
                    string candidate = PirateDefinitions.FindItemPrefabName(new[] { "Amber", "AmberPearl", "Ruby" }
                        .OrderBy(_ => UnityEngine.Random.value));
                    if (!string.IsNullOrEmpty(candidate))
                    {
                        int amount;
                        if (candidate.Equals("Ruby", StringComparison.OrdinalIgnoreCase))
                        {
                            // Ruby is always a single stone, except on rank 4 hulls, which have a
                            // 25% chance of two.
                            amount = (hullRank >= 4 && UnityEngine.Random.value < 0.25f) ? 2 : 1;
                        }
                        else
                        {
                            int candidateMax = hullRank >= 4 ? 4 : hullRank >= 3 ? 3 : 2;
                            // The exclusive int maximum gives 1 to 3 on rank 4, 1 to 2 on rank 3,
                            // and always 1 on lower ranks.
                            amount = UnityEngine.Random.Range(1, candidateMax);
                        }
                        AddRewardStack(rewardStacks, candidate, amount);
                    }
                }
            }

            return rewardStacks;
        }

        /// <summary>
        /// Rolls an amount between the entry's minimum and maximum, inclusive, and scales it by
        /// hull rank, rounding up to at least 1. A null entry gives 1. Metal-limited entries are
        /// clamped to 1 to 4. Other entries above the rank cap keep only half the excess, rounded
        /// up. For example, rank 2 with a base of 20 scales to 17, which exceeds the cap of 14 and
        /// becomes 14 + ceil(1.5) = 16.
        /// </summary>
        private static int RollHullScaledRewardAmount(PirateRewardEntry entry, int hullRank)
        {
            if (entry == null)
            {
                return 1;
            }

            hullRank = Mathf.Clamp(hullRank, 1, 4);

            int baseAmount = UnityEngine.Random.Range(entry.MinimumAmount, entry.MaximumAmount + 1);

            float rankFactor;
            int normalRankCap;
            switch (hullRank)
            {
                case 1:
                    rankFactor = 0.55f;
                    normalRankCap = 8;
                    break;
                case 2:
                    rankFactor = 0.85f;
                    normalRankCap = 14;
                    break;
                case 3:
                    rankFactor = 1.1f;
                    normalRankCap = 20;
                    break;
                default:
                    rankFactor = 1.4f;
                    normalRankCap = 28;
                    break;
            }

            // With rank 1, a base of 3 gives ceil(1.65) = 2. A base of 1 gives ceil(0.55) = 1.
            int scaled = Mathf.Max(1, Mathf.CeilToInt(baseAmount * rankFactor));

            // Metal is deliberately low-quantity.
            if (entry.MetalLimited)
            {
                return Mathf.Clamp(scaled, 1, 4);
            }

            if (scaled > normalRankCap)
            {
                scaled = normalRankCap + Mathf.CeilToInt((scaled - normalRankCap) * 0.5f);
            }

            return Mathf.Max(1, scaled);
        }
    }
}
