/*
 * Runs a per-frame pirate encounter timer shared by nearby player ships.
 * UpdateLocalAutoSpawnGroups first rebuilds the eligible ship lists, then flood-fills those ships
 * into groups by horizontal distance. For each group this client drives, ProcessAutoSpawnGroup
 * merges the ships' timers, pauses or holds them for live encounters, serpents, gear recovery or a
 * low tier, counts down, and spawns pirates when the timer reaches zero. PersistGroupTimerIfNeeded
 * then mirrors the local player's group timer onto the player's ZDO, where a client starting a new
 * group can resume it. Per-ship state lives in _autoSpawnShipStates, and
 * FinalizeAutoSpawnShipFrame must run at the end of each pass so ActiveThisFrame becomes
 * ActiveLastFrame.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace AtlasPirateShips
{
    public sealed partial class AtlasPirateShipsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Rebuilds every per-frame lookup from the current player list and returns the number of
        /// distinct ships. When several players share a ship, the ship enters the list once and its
        /// spawn target is the first such player in list order. Every player-ship pair is still
        /// kept, and the timer authority is the smallest nonzero peer id aboard: players with peers
        /// 42 and 17 on one ship give authority 17.
        /// </summary>
        private int CollectAutoSpawnEligibleShips()
        {
            // All six collections are cleared before the early return, so a frame with no players
            // leaves them empty rather than holding last frame's ships.
            _eligibleSpawnShips.Clear();
            _shipSpawnTargets.Clear();
            _serpentSuppressedShips.Clear();
            _recoveringShips.Clear();
            _shipTimerAuthorityPeer.Clear();
            _eligiblePlayerShips.Clear();

            List<Player> players = Player.GetAllPlayers();
            if (players == null || players.Count == 0)
                return 0;

            for (int i = 0; i < players.Count; i++)
            {
                Player potentialTarget = players[i];
                // Dead players and players whose client lacks the mod never make a ship eligible.
                if (potentialTarget == null || potentialTarget.IsDead() || !PirateOwnership.PlayerHasMod(potentialTarget))
                    continue;

                Ship shipInstance = PirateReflection.GetPlayerShip(potentialTarget);
                // Players not aboard a ship, or aboard a pirate ship, are skipped.
                if (shipInstance == null || IsPirateShip(shipInstance))
                {
                    continue;
                }

                // The ship passes if it is moving or the player stands over ocean. IsShipUnderway
                // is called here every frame, which also refreshes that ship's motion sample and
                // LastSeen time.
                if (!IsShipUnderway(shipInstance) && !IsOcean(potentialTarget.transform.position))
                {
                    continue;
                }

                // Only the first player seen on a ship becomes its spawn target.
                if (!_shipSpawnTargets.ContainsKey(shipInstance))
                {
                    _shipSpawnTargets[shipInstance] = potentialTarget;
                    _eligibleSpawnShips.Add(shipInstance);
                }

                _eligiblePlayerShips.Add(new KeyValuePair<Player, Ship>(potentialTarget, shipInstance));

                long peerId = PirateOwnership.GetPlayerPeerId(potentialTarget);
                // A zero peer id takes no part in choosing authority.
                if (peerId != 0L)
                {
                    long currentAuthority;
                    // Keeping the minimum makes the result depend only on the ids aboard, not on
                    // the order players are listed.
                    if (!_shipTimerAuthorityPeer.TryGetValue(shipInstance, out currentAuthority) ||
                        peerId < currentAuthority)
                    {
                        _shipTimerAuthorityPeer[shipInstance] = peerId;
                    }
                }

                // One suppressed or recovering player aboard flags the whole ship.
                if (IsPlayerSeaSerpentSuppressed(potentialTarget))
                    _serpentSuppressedShips.Add(shipInstance);
                if (IsPlayerRecoveringGear(potentialTarget))
                    _recoveringShips.Add(shipInstance);
            }

            // Pruning runs after every checked ship has had its LastSeen refreshed above.
            PruneShipMotionSamples();
            return _eligibleSpawnShips.Count;
        }

        // Movement detector with hysteresis: sample the ship's position about once a second, and if it moved
        // at least 1 m/s over that window, hold the underway state for a while.
        internal bool IsShipUnderway(Ship ship)
        {
            // A new ship starts with its current position as the baseline, so it cannot read as
            // underway until at least one sample window has passed.
            if (ship == null) return false;
            float now = Time.time;
            ShipMotionSample sample;
            if (!_shipMotionSamples.TryGetValue(ship, out sample))
            {
                sample = new ShipMotionSample { Position = ship.transform.position, SampleTime = now };
                _shipMotionSamples[ship] = sample;
            }

            sample.LastSeen = now;
            float dt = now - sample.SampleTime;
            if (dt >= UnderwaySampleSeconds)
            {
                Vector3 current = ship.transform.position;
                Vector3 delta = current - sample.Position;
                // Vertical bobbing is ignored; only horizontal travel counts.
                delta.y = 0f;
                float threshold = UnderwaySpeedThreshold * dt;
                // Squared lengths are compared. With a 1 m/s threshold and dt of 1.5 s, the ship
                // must have moved at least 1.5 m (2.25 squared). A gap over 3 s, such as after the
                // ship went unchecked, only resets the baseline.
                if (dt <= 3f && delta.sqrMagnitude >= threshold * threshold)
                    sample.MovingUntil = now + UnderwayHoldSeconds;
                // The baseline moves forward whether or not motion was detected, so each window
                // measures only its own travel.
                sample.Position = current;
                sample.SampleTime = now;
            }

            // Once motion is seen, the ship stays underway until MovingUntil even if it stops,
            // which keeps brief slowdowns from dropping it out of a group.
            return now < sample.MovingUntil;
        }

        /// <summary>
        /// Runs at most once every 10 seconds and drops samples of destroyed ships or ships
        /// not seen for more than 30 seconds.
        /// </summary>
        private void PruneShipMotionSamples()
        {
            if (Time.time < _nextShipMotionPrune)
                return;

            _nextShipMotionPrune = Time.time + 10f;
            // Removals are gathered in a buffer because the dictionary cannot change while it is
            // being enumerated.
            _shipMotionPruneBuffer.Clear();
            foreach (KeyValuePair<Ship, ShipMotionSample> kvp in _shipMotionSamples)
            {
                // A destroyed Unity object compares equal to null, so entries for removed ships
                // are dropped here too.
                if (kvp.Key == null || Time.time - kvp.Value.LastSeen > 30f)
                    _shipMotionPruneBuffer.Add(kvp.Key);
            }
            for (int i = 0; i < _shipMotionPruneBuffer.Count; i++)
                _shipMotionSamples.Remove(_shipMotionPruneBuffer[i]);
        }

        /// <summary>
        /// Per-frame driver for the local encounter timers.
        /// </summary>
        private void UpdateLocalAutoSpawnGroups()
        {
            // Every state starts the pass inactive. Only ships processed in a group below are set
            // active again, and FinalizeAutoSpawnShipFrame turns the result into ActiveLastFrame.
            foreach (AutoSpawnShipState state in _autoSpawnShipStates.Values)
            {
                if (state != null)
                {
                    state.ActiveThisFrame = false;
                }
            }

            // With no eligible ships, the frame is still finalized so every stored state reads
            // inactive next frame.
            if (CollectAutoSpawnEligibleShips() <= 0)
            {
                FinalizeAutoSpawnShipFrame();
                return;
            }

            _visitedSpawnShips.Clear();
            // The squared radius lets distances be compared without square roots.
            float maxSpawnClusterDistanceSqr = AutoSpawnGroupRadius * AutoSpawnGroupRadius;
            for (int i = 0; i < _eligibleSpawnShips.Count; i++)
            {
                Ship candidate = _eligibleSpawnShips[i];
                if (candidate == null || _visitedSpawnShips.Contains(candidate))
                    continue;

                // Breadth-first flood fill: any eligible ship within the radius of any ship
                // already in the group joins it. With a 100 m radius, ships A–B and B–C at 80 m
                // apart form one group even when A–C is 160 m.
                _spawnGroupBuffer.Clear();
                _spawnGroupQueue.Clear();
                _spawnGroupQueue.Add(candidate);
                _visitedSpawnShips.Add(candidate);
                int queueIndex = 0;
                // The queue is a list read through a moving index, so nothing is removed while the
                // group grows.
                while (queueIndex < _spawnGroupQueue.Count)
                {
                    Ship groupedShip = _spawnGroupQueue[queueIndex++];
                    if (groupedShip == null)
                        continue;

                    _spawnGroupBuffer.Add(groupedShip);
                    Vector3 groupedPosition = groupedShip.transform.position;
                    // Ships are marked visited as soon as they are queued, so each ship belongs to
                    // exactly one group per frame.
                    for (int j = 0; j < _eligibleSpawnShips.Count; j++)
                    {
                        Ship neighbour = _eligibleSpawnShips[j];
                        if (neighbour == null || _visitedSpawnShips.Contains(neighbour))
                            continue;

                        Vector3 delta = neighbour.transform.position - groupedPosition;
                        delta.y = 0f;
                        if (delta.sqrMagnitude > maxSpawnClusterDistanceSqr)
                            continue;

                        _visitedSpawnShips.Add(neighbour);
                        _spawnGroupQueue.Add(neighbour);
                    }
                }

                // A nonzero authority that is not this client's peer means another client runs
                // this group's timer.
                long authority = GetGroupTimerAuthority(_spawnGroupBuffer);
                if (authority != 0L && authority != PirateOwnership.LocalPeerId)
                {
                    // Another player's client owns this group's timer; drop this client's local state for its ships.
                    for (int groupIndex = 0; groupIndex < _spawnGroupBuffer.Count; groupIndex++)
                    {
                        Ship groupedShip = _spawnGroupBuffer[groupIndex];
                        if (groupedShip != null)
                            _autoSpawnShipStates.Remove(groupedShip);
                    }
                }
                else
                {
                    // Processing comes before persisting so the saved values reflect this frame's
                    // countdown. Groups with zero authority are also processed here.
                    ProcessAutoSpawnGroup(_spawnGroupBuffer);
                    PersistGroupTimerIfNeeded(_spawnGroupBuffer);
                }
            }

            FinalizeAutoSpawnShipFrame();
        }

        /// <summary>
        /// Advances one group's shared timer. Each stage can store the merged value and return
        /// early, so the countdown and spawn at the end are reached only when nothing pauses or
        /// holds the group.
        /// </summary>
        private void ProcessAutoSpawnGroup(List<Ship> group)
        {
            if (group == null || group.Count == 0)
            {
                return;
            }

            // Without a config entry the grace period is 20 s; negative values count as 0.
            float spawnGrace = Mathf.Max(0f, (OceanEntryGraceSeconds != null ? OceanEntryGraceSeconds.Value : 20f));
            // Merging rule: take the smallest remaining time among ships active last frame. If
            // none were active but some have state, take the smallest of all stored times. Ships
            // at 300 s and 120 s merge to 120 s.
            float remaining = float.MaxValue;
            bool anyActiveLastFrame = false;
            bool anyPreviousState = false;
            for (int i = 0; i < group.Count; i++)
            {
                Ship ship = group[i];
                AutoSpawnShipState state;
                if (ship == null || !_autoSpawnShipStates.TryGetValue(ship, out state) || state == null)
                    continue;

                anyPreviousState = true;
                if (state.ActiveLastFrame)
                {
                    anyActiveLastFrame = true;
                    remaining = Mathf.Min(remaining, Mathf.Max(0f, state.Remaining));
                }
            }

            if (!anyActiveLastFrame && anyPreviousState)
            {
                for (int i = 0; i < group.Count; i++)
                {
                    Ship ship = group[i];
                    AutoSpawnShipState state;
                    if (ship == null || !_autoSpawnShipStates.TryGetValue(ship, out state) || state == null)
                        continue;
                    remaining = Mathf.Min(remaining, Mathf.Max(0f, state.Remaining));
                }
            }

            AutoSpawnEncounterGate activeEncounter = null;
            // No ship in the group has state, so this is a fresh group. It resumes the newest
            // timer saved on a member player's ZDO, or rolls a new delay.
            if (!anyPreviousState)
            {
                float restoredRemaining;
                if (TryReadPersistedGroupTimer(group, out restoredRemaining, out activeEncounter))
                {
                    remaining = restoredRemaining;
                    LogVerbose("Local pirate encounter group resumed another player's timer at " +
                        (remaining / 60f).ToString("0.0") + " minutes.");
                }
                else
                {
                    remaining = RollAutoSpawnDelaySeconds();
                    if (VerboseLogging != null && VerboseLogging.Value)
                    {
                        Logger.LogInfo("New local pirate encounter group started with " +
                            (remaining / 60f).ToString("0.0") +
                            " minutes on its timer (" + group.Count + " ship" +
                            (group.Count == 1 ? "" : "s") + ").");
                    }
                }
            }

            // Writes the merged time to every member so the group counts down as one.
            for (int i = 0; i < group.Count; i++)
            {
                Ship ship = group[i];
                if (ship == null)
                    continue;

                AutoSpawnShipState state;
                if (!_autoSpawnShipStates.TryGetValue(ship, out state) || state == null)
                {
                    // A ship seen for the first time gets a grace window from now and uses up its
                    // grace for this cycle.
                    state = new AutoSpawnShipState
                    {
                        Remaining = remaining,
                        GraceUntil = Time.time + spawnGrace,
                        GraceUsedThisCycle = true,
                        ActiveLastFrame = false,
                        ActiveThisFrame = true,
                        SerpentSuppressedLastFrame = false,
                        ActiveEncounter = activeEncounter
                    };
                    _autoSpawnShipStates[ship] = state;
                }
                else
                {
                    // A known ship that was not active last frame gets grace once per cycle; a
                    // successful spawn clears GraceUsedThisCycle to allow it again.
                    if (!state.ActiveLastFrame && !state.GraceUsedThisCycle)
                    {
                        state.GraceUntil = Time.time + spawnGrace;
                        state.GraceUsedThisCycle = true;
                    }
                    state.Remaining = remaining;
                    state.ActiveThisFrame = true;
                }
            }

            bool encounterStillActive = false;
            bool anyEncounterPausedLastFrame = false;
            AutoSpawnEncounterGate inactiveEncounter = null;
            for (int i = 0; i < group.Count; i++)
            {
                Ship ship = group[i];
                AutoSpawnShipState state;
                if (ship == null || !_autoSpawnShipStates.TryGetValue(ship, out state) || state == null)
                    continue;

                // Records whether any member was paused on an encounter last frame, so the pause
                // and resume messages log only on transitions.
                anyEncounterPausedLastFrame |= state.EncounterPausedLastFrame;
                if (state.ActiveEncounter != null)
                {
                    // Remember where the group is, so gear recovery near the fight can be matched to this encounter.
                    state.ActiveEncounter.GroupPosition = ship.transform.position;
                    state.ActiveEncounter.HasGroupPosition = true;
                }
                // The activity check is throttled to once a second inside
                // IsAutoSpawnEncounterActive.
                if (state.ActiveEncounter != null && IsAutoSpawnEncounterActive(state.ActiveEncounter))
                    encounterStillActive = true;
                else
                {
                    // An ended encounter is detached from the ship, but the last one found is kept
                    // so its bonus can be settled.
                    if (state.ActiveEncounter != null)
                        inactiveEncounter = state.ActiveEncounter;
                    state.ActiveEncounter = null;
                }
            }

            // BonusResolved makes the settlement happen once per encounter gate, even if several
            // ships referenced it.
            if (!encounterStillActive && inactiveEncounter != null && !inactiveEncounter.BonusResolved)
            {
                inactiveEncounter.BonusResolved = true;
                // The heavy-encounter bonus is added only if the encounter turned into a fight.
                if (inactiveEncounter.PendingBonusSeconds > 0f)
                {
                    if (inactiveEncounter.Fought)
                    {
                        remaining += inactiveEncounter.PendingBonusSeconds;
                        LogVerbose("Encounter was a real fight: +" +
                            (inactiveEncounter.PendingBonusSeconds / 60f).ToString("0.#") +
                            " minutes heavy-encounter wait added to the pirate timer.");
                    }
                    else
                    {
                        LogVerbose("Encounter ended without a fight; no heavy-encounter wait added.");
                    }
                }

                // With no victory config entry the bonus defaults to one minute
                // (60 s). A configured value is in minutes and negatives count as 0.
                float victoryBonus = VictoryBonusMinutes == null
                    ? 60f
                    : Mathf.Max(0f, VictoryBonusMinutes.Value) * 60f;
                if (inactiveEncounter.PlayersWon && victoryBonus > 0f)
                {
                    // Beating every pirate adds the victory wait on top of any normal fight bonus already added above.
                    remaining += victoryBonus;
                    LogVerbose("Players won the encounter: +" +
                        (victoryBonus / 60f).ToString("0.#") +
                        " minutes victory wait added to the pirate timer.");
                }
            }

            // While the encounter lives, the timer holds its current value and does not count
            // down.
            if (encounterStillActive)
            {
                if (!anyEncounterPausedLastFrame && VerboseLogging != null && VerboseLogging.Value)
                    Logger.LogInfo("Natural pirate encounter is still active for a local sailing group; that group's next encounter timer is paused.");
                for (int i = 0; i < group.Count; i++)
                {
                    Ship ship = group[i];
                    AutoSpawnShipState state;
                    if (ship != null && _autoSpawnShipStates.TryGetValue(ship, out state) && state != null)
                    {
                        state.Remaining = remaining;
                        state.EncounterPausedLastFrame = true;
                    }
                }
                return;
            }

            if (anyEncounterPausedLastFrame && VerboseLogging != null && VerboseLogging.Value)
            {
                Logger.LogInfo("Natural pirate encounter ended or unloaded for a local sailing group; that group's next encounter timer resumed at " +
                    (remaining / 60f).ToString("0.0") + " minutes.");
            }

            // Clears the encounter pause flag on every member once the encounter is over.
            for (int i = 0; i < group.Count; i++)
            {
                Ship ship = group[i];
                AutoSpawnShipState state;
                if (ship != null && _autoSpawnShipStates.TryGetValue(ship, out state) && state != null)
                    state.EncounterPausedLastFrame = false;
            }

            bool serpentSuppressed = false;
            bool serpentSuppressedLastFrame = false;
            for (int i = 0; i < group.Count; i++)
            {
                Ship ship = group[i];
                AutoSpawnShipState state;
                if (ship != null && _autoSpawnShipStates.TryGetValue(ship, out state) && state != null)
                {
                    // One suppressed ship suppresses the whole group.
                    serpentSuppressed |= _serpentSuppressedShips.Contains(ship);
                    serpentSuppressedLastFrame |= state.SerpentSuppressedLastFrame;
                }
            }

            // The timer holds during suppression, keeping the value already stored above.
            if (serpentSuppressed)
            {
                if (!serpentSuppressedLastFrame && VerboseLogging != null && VerboseLogging.Value)
                    Logger.LogInfo("Living Sea Serpent detected near a local sailing group; that group's pirate timer paused.");
                for (int i = 0; i < group.Count; i++)
                {
                    Ship ship = group[i];
                    AutoSpawnShipState state;
                    if (ship != null && _autoSpawnShipStates.TryGetValue(ship, out state) && state != null)
                        state.SerpentSuppressedLastFrame = true;
                }
                return;
            }

            // When suppression ends, the timer is rolled fresh instead of resuming the held value.
            if (serpentSuppressedLastFrame)
            {
                remaining = RollAutoSpawnDelaySeconds();
                if (VerboseLogging != null && VerboseLogging.Value)
                    Logger.LogInfo($"Sea Serpent suppression ended for a local sailing group; pirate timer restarted at {remaining / 60f:0.0} minutes.");
            }

            // Pause (rather than reset) the pirate timer while someone in this group is recovering dropped gear, so
            // a player can't be interdicted in the instant they respawn and arrive without their armor or map.
            bool recoveringThisCycle = false;
            bool recoveringLastFrame = false;
            for (int i = 0; i < group.Count; i++)
            {
                Ship ship = group[i];
                AutoSpawnShipState state;
                if (ship != null && _autoSpawnShipStates.TryGetValue(ship, out state) && state != null)
                {
                    // One recovering ship pauses the whole group.
                    recoveringThisCycle |= _recoveringShips.Contains(ship);
                    recoveringLastFrame |= state.RecoveryPausedLastFrame;
                }
            }

            if (recoveringThisCycle)
            {
                if (!recoveringLastFrame)
                {
                    LogVerbose("A player in a local sailing group is recovering their gear after a death; that group's pirate timer paused.");
                }
                for (int i = 0; i < group.Count; i++)
                {
                    Ship ship = group[i];
                    AutoSpawnShipState state;
                    if (ship != null && _autoSpawnShipStates.TryGetValue(ship, out state) && state != null)
                    {
                        // The current value is stored, so the countdown resumes from the same
                        // point once recovery ends.
                        state.Remaining = remaining;
                        state.RecoveryPausedLastFrame = true;
                    }
                }
                return;
            }

            if (recoveringLastFrame)
            {
                LogVerbose("Gear recovery pause ended for a local sailing group; its pirate timer resumed at " +
                    (remaining / 60f).ToString("0.0") + " minutes.");
            }

            // Below tier 1 the timer holds without counting down. The notice logs once for the
            // plugin's lifetime, not once per group.
            if (GetCurrentTierCached() < 1)
            {
                if (!_loggedPreEikthyrHold)
                {
                    _loggedPreEikthyrHold = true;
                    Logger.LogInfo("Natural pirate encounters start once Eikthyr is defeated; the encounter timer waits until then.");
                }
                for (int i = 0; i < group.Count; i++)
                {
                    Ship ship = group[i];
                    AutoSpawnShipState state;
                    if (ship != null && _autoSpawnShipStates.TryGetValue(ship, out state) && state != null)
                    {
                        state.Remaining = remaining;
                    }
                }
                return;
            }

            // The first member's position, or the origin if it is gone, picks the speed multiplier
            // for the whole group.
            Vector3 groupCenter = group[0] == null ? Vector3.zero : group[0].transform.position;
            float speedMultiplier = GetAutoSpawnTimerSpeedMultiplier(groupCenter);
            // With 30 s left, a 0.02 s frame and a multiplier of 2, the timer drops to 29.96 s. It
            // never goes below 0.
            remaining = Mathf.Max(0f, remaining - Time.deltaTime * speedMultiplier);
            for (int i = 0; i < group.Count; i++)
            {
                Ship ship = group[i];
                AutoSpawnShipState state;
                if (ship != null && _autoSpawnShipStates.TryGetValue(ship, out state) && state != null)
                {
                    state.Remaining = remaining;
                    // The serpent and recovery flags are cleared only on frames that actually
                    // count down.
                    state.SerpentSuppressedLastFrame = false;
                    state.RecoveryPausedLastFrame = false;
                }
            }

            // Nothing more to do until the timer runs out.
            if (remaining > 0f)
            {
                return;
            }

            // A ship can host the spawn only if it has a target player and its grace window has
            // passed.
            _readySpawnShips.Clear();
            for (int i = 0; i < group.Count; i++)
            {
                Ship ship = group[i];
                AutoSpawnShipState state;
                if (ship != null && _shipSpawnTargets.ContainsKey(ship) &&
                    _autoSpawnShipStates.TryGetValue(ship, out state) && state != null &&
                    Time.time >= state.GraceUntil)
                {
                    _readySpawnShips.Add(ship);
                }
            }

            // The timer stays at 0, so this check repeats each frame until some member's grace
            // ends.
            if (_readySpawnShips.Count == 0)
            {
                return;
            }

            // The whole group's timer elapses together. Try up to 3 placements for it before falling back to
            // the 60 second safety retry, but stop at the first success.
            Ship spawnVictim = null;
            Player spawnTargetPlayer = null;
            bool naturalSpawned = false;
            const int NaturalPlacementAttempts = 3;
            for (int naturalAttempt = 1; naturalAttempt <= NaturalPlacementAttempts && !naturalSpawned; naturalAttempt++)
            {
                // Each attempt picks a random ready ship, so the same ship can be tried more than
                // once.
                Ship candidate = _readySpawnShips[UnityEngine.Random.Range(0, _readySpawnShips.Count)];
                Player candidateTarget = null;
                _shipSpawnTargets.TryGetValue(candidate, out candidateTarget);
                // Cleared before each attempt, so after the loop the buffer holds only what the
                // last attempt returned.
                _naturalSpawnedShipsBuffer.Clear();
                naturalSpawned = TrySpawnForPlayer(candidateTarget, false, false, 0, null, null,
                    _naturalSpawnedShipsBuffer);
                if (naturalSpawned)
                {
                    spawnVictim = candidate;
                    spawnTargetPlayer = candidateTarget;
                    if (VerboseLogging != null && VerboseLogging.Value && naturalAttempt > 1)
                        Logger.LogInfo(
                            $"Natural pirate encounter succeeded on placement attempt {naturalAttempt}/{NaturalPlacementAttempts}.");
                }
                else if (VerboseLogging != null && VerboseLogging.Value)
                {
                    Logger.LogInfo(
                        $"Natural pirate encounter placement attempt {naturalAttempt}/{NaturalPlacementAttempts} failed; trying again before the safety cooldown.");
                }
            }

            AutoSpawnEncounterGate spawnedEncounter = null;
            // A gate is created only when the successful attempt returned ships to track.
            if (naturalSpawned && _naturalSpawnedShipsBuffer.Count > 0)
            {
                spawnedEncounter = new AutoSpawnEncounterGate
                {
                    EncounterId = UnityEngine.Random.Range(1, int.MaxValue),
                    CreatedAtTicks = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L
                };

                // Hand-off applies only when the target is another player whose peer id is known
                // and whose client has the mod.
                long targetPeerId = spawnTargetPlayer != null && spawnTargetPlayer != Player.m_localPlayer
                    ? PirateOwnership.GetPlayerPeerId(spawnTargetPlayer) : 0L;
                bool handOff = targetPeerId != 0L && targetPeerId != PirateOwnership.LocalPeerId &&
                               PirateOwnership.PlayerHasMod(spawnTargetPlayer);

                for (int i = 0; i < _naturalSpawnedShipsBuffer.Count; i++)
                {
                    Ship spawned = _naturalSpawnedShipsBuffer[i];
                    if (spawned == null)
                        continue;
                    spawnedEncounter.PirateShips.Add(spawned);
                    ZNetView spawnedView = spawned.GetComponent<ZNetView>();
                    ZDO spawnedZdo = spawnedView == null ? null : spawnedView.GetZDO();
                    // Only the ZDO owner writes the encounter id, and it writes it before any
                    // ownership transfer below.
                    if (spawnedZdo != null && spawnedZdo.IsOwner())
                        spawnedZdo.Set(PirateEncounterIdKey, spawnedEncounter.EncounterId);

                    // Hand simulation of each natural pirate ship to the client of the player it targeted, so their
                    // pirate AI and combat houses where their player sails rather than on this spawning client.
                    if (handOff)
                        PirateOwnership.TransferOwnership(spawnedView, targetPeerId);
                }

                if (handOff)
                    LogVerbose("Natural pirate encounter handed to the target player's game for simulation.");
            }

            float newRemaining;
            // After a success, or when the uncached tier is below 1, the timer is rolled fresh; a
            // failure otherwise gets the short retry below.
            if (naturalSpawned || GetCurrentTier() < 1)
            {
                newRemaining = RollAutoSpawnDelaySeconds();
                if (naturalSpawned && spawnedEncounter != null)
                {
                    // The bonus is only pending here; it is settled when the encounter ends, and
                    // added only if a fight happened.
                    spawnedEncounter.PendingBonusSeconds = GetHeavyEncounterCooldownSeconds(_naturalSpawnedShipsBuffer);
                    if (spawnedEncounter.PendingBonusSeconds > 0f)
                    {
                        LogVerbose("Heavy encounter: +" +
                            (spawnedEncounter.PendingBonusSeconds / 60f).ToString("0.#") +
                            " minutes pending, added if the encounter becomes a fight.");
                    }
                }

                if (VerboseLogging != null && VerboseLogging.Value)
                {
                    Logger.LogInfo("Local pirate encounter group timer reset to " +
                        (newRemaining / 60f).ToString("0.0") +
                        " minutes after an encounter attempt affecting " + group.Count + " ship" +
                        (group.Count == 1 ? "" : "s") +
                        (spawnVictim != null ? " (successful target selected from " + group.Count + " eligible ship" +
                            (group.Count == 1 ? "" : "s") + ")." : "."));
                }
            }
            else
            {
                // A failed placement retries after 60 seconds and keeps no
                // encounter to pause on.
                newRemaining = 60f;
                if (VerboseLogging != null && VerboseLogging.Value)
                {
                    Logger.LogInfo($"Automatic pirate encounter could not be placed after {NaturalPlacementAttempts} attempts for the local sailing group; retrying in 60 seconds.");
                }
            }

            // Every member gets the new time and the same gate object, so any one of them can
            // later settle that encounter.
            for (int i = 0; i < group.Count; i++)
            {
                Ship ship = group[i];
                AutoSpawnShipState state;
                if (ship != null && _autoSpawnShipStates.TryGetValue(ship, out state) && state != null)
                {
                    state.Remaining = newRemaining;
                    state.ActiveEncounter = spawnedEncounter;
                    state.EncounterPausedLastFrame = false;
                    if (naturalSpawned)
                    {
                        // After a successful spawn, a ship that leaves and rejoins the group can
                        // get grace again.
                        state.GraceUsedThisCycle = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the encounter's liveness, recomputed at most once per second and otherwise
        /// served from LastActive. Fought and PlayersWon only ever switch from false to true.
        /// </summary>
        private bool IsAutoSpawnEncounterActive(AutoSpawnEncounterGate encounter)
        {
            if (encounter == null)
                return false;
            if (Time.time < encounter.NextActivityCheck)
                return encounter.LastActive;

            encounter.NextActivityCheck = Time.time + 1f;
            encounter.LastActive = EvaluateAutoSpawnEncounterActive(encounter);

            // The encounter only counts as fought when a ship of it was actually fought, or a player is
            // recovering gear nearby.
            if (!encounter.Fought && WasEncounterFought(encounter))
            {
                encounter.Fought = true;
                LogVerbose("Natural pirate encounter turned into a fight.");
            }

            // Sinking a ship of this natural encounter counts as beating it.
            if (!encounter.PlayersWon && PirateShipController.WasNaturalEncounterShipSunkByPlayers(encounter.EncounterId))
            {
                encounter.PlayersWon = true;
                LogVerbose("Players sank a ship of this natural pirate encounter.");
            }

            return encounter.LastActive;
        }

        /// <summary>
        /// Counts as a fight when the controller reports this encounter id was fought, when the
        /// local player is recovering gear anywhere, or when any player recovering gear is within
        /// 500 m of the group's last known position.
        /// </summary>
        private bool WasEncounterFought(AutoSpawnEncounterGate encounter)
        {
            if (PirateShipController.WasNaturalEncounterFought(encounter.EncounterId))
            {
                return true;
            }

            if (LocalPlayerRecoveringGear())
            {
                return true;
            }

            if (encounter.HasGroupPosition)
            {
                List<Player> players = Player.GetAllPlayers();
                for (int i = 0; players != null && i < players.Count; i++)
                {
                    Player player = players[i];
                    if (player != null && IsPlayerRecoveringGear(player))
                    {
                        // Full 3D distance against 250,000 (500 squared), unlike the flattened
                        // distance used for grouping.
                        if ((player.transform.position - encounter.GroupPosition).sqrMagnitude <= 500f * 500f)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// An encounter is live during its start-up window, while any of its tracked ships is an
        /// active pirate ship with living crew, or while the controller reports its id active.
        /// </summary>
        private bool EvaluateAutoSpawnEncounterActive(AutoSpawnEncounterGate encounter)
        {
            if (encounter.CreatedAtTicks > 0L && ZNet.instance != null)
            {
                long elapsedTicks = ZNet.instance.GetTime().Ticks - encounter.CreatedAtTicks;
                // Network-time ticks are 100 ns, so a 10 s window is 100,000,000 ticks. A
                // CreatedAtTicks of 0 skips this window.
                if (elapsedTicks < (long)(EncounterInitializationSeconds * TimeSpan.TicksPerSecond))
                    return true;
            }

            for (int i = 0; i < encounter.PirateShips.Count; i++)
            {
                Ship ship = encounter.PirateShips[i];
                if (ship == null || ship.gameObject == null || !ship.gameObject.activeInHierarchy || !IsPirateShip(ship))
                    continue;

                PirateShipController controller = ship.GetComponent<PirateShipController>();
                if (controller != null && controller.HasLivingCrewForEncounterTimer())
                    return true;
            }

            return encounter.EncounterId != 0 && PirateShipController.IsNaturalEncounterActive(encounter.EncounterId);
        }

        /// <summary>
        /// Picks the newest timer saved on the ZDO of any player aboard a group ship. A rebuilt
        /// gate has no ship list, so its liveness depends on the start-up window and the id lookup.
        /// PlayersWon, BonusResolved and the group position are not restored.
        /// </summary>
        private bool TryReadPersistedGroupTimer(List<Ship> group, out float remaining,
            out AutoSpawnEncounterGate encounter)
        {
            remaining = 0f;
            encounter = null;
            long newestTicks = 0L;
            int readEncounterId = 0;
            long readEncounterTicks = 0L;
            float readEncounterBonus = 0f;
            bool readEncounterFought = false;
            for (int i = 0; i < _eligiblePlayerShips.Count; i++)
            {
                KeyValuePair<Player, Ship> entry = _eligiblePlayerShips[i];
                if (entry.Key == null || !group.Contains(entry.Value))
                    continue;

                ZNetView view = entry.Key.GetComponent<ZNetView>();
                ZDO zdo = view == null ? null : view.GetZDO();
                long savedTicks = zdo == null ? 0L : zdo.GetLong(GroupTimerSavedTicksKey, 0L);
                // The first save found must have a positive tick count, so players who never saved
                // are passed over.
                if (savedTicks > newestTicks)
                {
                    newestTicks = savedTicks;
                    remaining = Mathf.Max(0f, zdo.GetFloat(GroupTimerRemainingKey, 0f));
                    readEncounterId = zdo.GetInt(GroupTimerEncounterIdKey, 0);
                    readEncounterTicks = zdo.GetLong(GroupTimerEncounterTicksKey, 0L);
                    readEncounterBonus = zdo.GetFloat(GroupTimerEncounterBonusKey, 0f);
                    readEncounterFought = zdo.GetBool(GroupTimerEncounterFoughtKey, false);
                }
            }

            // No saved timer was found, so the caller rolls a new delay.
            if (newestTicks <= 0L)
                return false;

            if (readEncounterId != 0)
            {
                encounter = new AutoSpawnEncounterGate
                {
                    EncounterId = readEncounterId,
                    CreatedAtTicks = readEncounterTicks,
                    PendingBonusSeconds = readEncounterBonus,
                    Fought = readEncounterFought
                };
            }
            return true;
        }

        /// <summary>
        /// Saves only the group containing the local player's ship, and only to the local player's
        /// own ZDO. It writes when the encounter id or fought flag changes, every 10 s as a
        /// heartbeat, or when the timer has moved by at least 1 s and 2 s have passed since the
        /// last write. A drift from 100 s to 99.5 s waits for the heartbeat.
        /// </summary>
        private void PersistGroupTimerIfNeeded(List<Ship> group)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
                return;

            Ship localShip = null;
            for (int i = 0; i < _eligiblePlayerShips.Count; i++)
            {
                if (_eligiblePlayerShips[i].Key == localPlayer)
                {
                    localShip = _eligiblePlayerShips[i].Value;
                    break;
                }
            }

            AutoSpawnShipState state;
            if (localShip == null || !group.Contains(localShip) ||
                !_autoSpawnShipStates.TryGetValue(localShip, out state) || state == null)
                return;

            int encounterId = state.ActiveEncounter == null ? 0 : state.ActiveEncounter.EncounterId;
            bool encounterFought = state.ActiveEncounter != null && state.ActiveEncounter.Fought;
            bool changed = encounterId != _lastPersistedGroupEncounterId ||
                           encounterFought != _lastPersistedGroupEncounterFought;
            bool significant = Mathf.Abs(state.Remaining - _lastPersistedGroupRemaining) >= 1f;
            bool heartbeat = Time.time >= _nextGroupTimerHeartbeat;
            if (!changed && !heartbeat && (!significant || Time.time < _nextGroupTimerPersist))
                return;

            ZNetView view = localPlayer.GetComponent<ZNetView>();
            ZDO zdo = view == null ? null : view.GetZDO();
            // Only the owner may write the ZDO, and the network time is needed for the saved-ticks
            // stamp.
            if (zdo == null || !zdo.IsOwner() || ZNet.instance == null)
                return;

            zdo.Set(GroupTimerRemainingKey, state.Remaining);
            zdo.Set(GroupTimerSavedTicksKey, ZNet.instance.GetTime().Ticks);
            zdo.Set(GroupTimerEncounterIdKey, encounterId);
            zdo.Set(GroupTimerEncounterTicksKey,
                state.ActiveEncounter == null ? 0L : state.ActiveEncounter.CreatedAtTicks);
            zdo.Set(GroupTimerEncounterBonusKey,
                state.ActiveEncounter == null ? 0f : state.ActiveEncounter.PendingBonusSeconds);
            zdo.Set(GroupTimerEncounterFoughtKey, encounterFought);
            _lastPersistedGroupRemaining = state.Remaining;
            _lastPersistedGroupEncounterId = encounterId;
            _lastPersistedGroupEncounterFought = encounterFought;
            _nextGroupTimerPersist = Time.time + 2f;
            _nextGroupTimerHeartbeat = Time.time + 10f;
        }

        /// <summary>
        /// Ends each pass by turning this frame's activity flag into last frame's, which drives the
        /// timer merge and grace checks next frame. Entries whose ship was destroyed or whose state
        /// is null are removed after the loop, because the dictionary cannot change while it is
        /// enumerated.
        /// </summary>
        private void FinalizeAutoSpawnShipFrame()
        {
            _staleSpawnShips.Clear();
            foreach (KeyValuePair<Ship, AutoSpawnShipState> kvp in _autoSpawnShipStates)
            {
                Ship ship = kvp.Key;
                AutoSpawnShipState state = kvp.Value;
                if (ship == null || state == null)
                {
                    _staleSpawnShips.Add(ship);
                    continue;
                }
                state.ActiveLastFrame = state.ActiveThisFrame;
                state.ActiveThisFrame = false;
            }

            for (int i = 0; i < _staleSpawnShips.Count; i++)
            {
                _autoSpawnShipStates.Remove(_staleSpawnShips[i]);
            }
        }
    }
}
