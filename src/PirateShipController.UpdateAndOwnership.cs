/*
 * Runs the frame-by-frame life of a networked pirate ship. Update fires on every peer: it loads
 * ship settings from the ship's ZDO once the pirate flag appears, then at a load-scaled cadence
 * mirrors the broken, sinking and sail-mode values. FixedUpdate keeps the cached `_authority` flag
 * in step with network ownership and balances ownership between peers. On the owner it then runs,
 * in order, restored-crew adoption, the hull-defeat and crew-wipe timelines, targeting, morale,
 * steering and boarding. CaptureBeforeVanillaPhysics must run before CorrectAfterVanillaPhysics in
 * the same step, because the correction reads the captured velocity and clears its flag. Crew
 * lifecycle counters are written back to the ship ZDO, and only changed values are written.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AtlasPirateShips;

internal sealed partial class PirateShipController : MonoBehaviour
{
    /// <summary>
    /// Clears authority along with every cached target, desired velocity, pending restore adoption
    /// and physics capture, so a peer that stops simulating keeps no stale steering or adoption
    /// state.
    /// </summary>
    private void LoseAuthority()
    {
        _authority = false;
        DropLocalBoardingReservationReference();
        _restoredCrewAdoptionPending = false;
        _target = null;
        _pirateTarget = null;
        _targetShip = null;
        _targetShipBody = null;
        _hasDesiredHorizontalVelocity = false;
        _capturedBeforeVanillaPhysics = false;
        _plugin?.LogVerbose(
            "Pirate ship simulation moved to another peer (ship id " +
            _shipId + ").");
    }

    private void UpdateOwnershipBalance()
    {
        // Throttled to one check per second.
        if (Time.time < _nextOwnershipCheck)
        {
            return;
        }

        // The next check is scheduled before the ZDO and view checks, so an invalid view also
        // waits a full second before the next try.
        _nextOwnershipCheck = Time.time + 1f;
        ZDO zdo = GetCachedZdo();
        if (zdo is null || _view == null || !_view.IsValid())
        {
            return;
        }

        if (_authority)
        {
            // The owner asks for a better simulating peer; a result of 0 is treated as no
            // candidate.
            long candidate = PirateOwnership.FindHandoffTarget(
                transform.position);
            if (candidate != 0L)
            {
                HandOffSimulation(candidate);
            }
        }
        else if (PirateOwnership.ShouldAdoptOrphan(zdo, transform.position))
        {
            // Only the network owner changes here; `_authority` becomes true on a later
            // FixedUpdate, when IsOwner reports the new owner and GainAuthorityFromNetwork runs.
            _view.ClaimOwnership();
            _plugin?.LogVerbose(
                "Took over pirate ship " + _shipId +
                " (its owner disconnected or does not have the mod).");
        }
    }

    /// <summary>
    /// Moves each living crew member's view to the new owner first, then the ship's view. After
    /// that it drops local authority at once, without waiting for the network to report the change.
    /// </summary>
    private void HandOffSimulation(long newOwner)
    {
        // Only this simulator owns the pirate ZDOs, so finish moving the
        // rest of the encounter before giving up the ship ownership.
        for (int index = 0; index < _crew.Count; index++)
        {
            Character member = _crew[index];
            if (member == null || member.IsDead())
            {
                continue;
            }

            PirateOwnership.TransferOwnership(
                member.GetComponent<ZNetView>(), newOwner);
        }

        PirateOwnership.TransferOwnership(_view, newOwner);
        LoseAuthority();
    }

    private void Update()
    {
        ZDO zdo = GetCachedZdo();
        if (!_initialized &&
            zdo != null &&
            zdo.GetBool("AtlasPirateShip", false))
        {
            // One-time setup that runs on the first frame the ZDO carries the pirate flag; until
            // then `_initialized` stays false and FixedUpdate does nothing.
            _initialized = true;
            _plugin = AtlasPirateShipsPlugin.Instance;
            // The stored tier is clamped to 1 through 7: a stored 9 becomes 7, and a missing key
            // gives 1.
            _tier = Mathf.Clamp(
                zdo.GetInt("AtlasPirateTier", 1),
                1,
                7);
            _hullPrefabName = zdo.GetString(
                "AtlasPirateHull",
                _hullPrefabName);
            _fleetId = zdo.GetInt(
                "AtlasPirateFleetId",
                _fleetId);
            // Runs after the fleet id is read, so the registry sees the stored fleet rather than
            // the field's earlier value.
            RefreshFleetRegistryMembership();
            _shipId = zdo.GetInt(
                "AtlasPirateShipId",
                _shipId);
            _pirateFaction = AtlasPirateShipsPlugin.NormalizePirateFaction(
                zdo.GetString(
                    "AtlasPirateFaction",
                    _pirateFaction));
            LoadEncounterNetworkState(zdo);
            // The stored int is clamped to 0 through 4 before the cast, so a stored 9 becomes 4.
            _movementMode = (PirateMovementMode)Mathf.Clamp(
                zdo.GetInt("AtlasPirateMovementMode", 0),
                0,
                4);
            _retreating = _movementMode == PirateMovementMode.Retreat;
            // An already positive retreat start time is kept; otherwise the retreat clock starts
            // now.
            if (_retreating && _retreatStartedAt <= 0f)
            {
                _retreatStartedAt = Time.time;
            }

            SeedRuntimeCadenceTimers();
            // Falls back to the hull's forward direction flattened onto the water plane. If the
            // hull points nearly straight up or down, that flattened vector is near zero and world
            // forward is used instead.
            if (_patrolDirection.sqrMagnitude < 0.01f)
            {
                _patrolDirection = transform.forward;
                _patrolDirection.y = 0f;
                _patrolDirection = _patrolDirection.sqrMagnitude < 0.01f
                    ? Vector3.forward
                    : _patrolDirection.normalized;
            }
        }

        if (_initialized &&
            !_defeatBroken &&
            !_sinking &&
            _sideLanternRoot == null)
        {
            // Collider-less or despawned hulls may not have started their
            // lifecycle coroutine yet; keep the lantern visual self-healing.
            TryEnsurePirateSideLanternAfterSpawn();
        }

        // After setup, the rest of Update runs only every ~0.10 s (load-scaled). Before setup, the
        // flag mirroring below runs every frame.
        if (_initialized)
        {
            if (Time.time < _nextNetworkStateRefresh)
            {
                return;
            }

            _nextNetworkStateRefresh = Time.time +
                GetLoadScaledShipCadence(0.10f);
        }

        // The broken and sinking flags only act in one direction: a true flag is applied locally
        // once, and a false flag never undoes it.
        if (zdo != null &&
            zdo.GetBool("AtlasPirateBroken", false))
        {
            if (!_defeatBroken)
            {
                // Passes false here, unlike the owner's hull-defeat path, which passes true.
                ApplyDefeatedHullBreakVisuals(false);
            }
        }

        if (zdo != null &&
            zdo.GetBool("AtlasPirateSinking", false))
        {
            if (!_sinking)
            {
                BeginSinking(true);
            }
        }

        if (zdo != null)
        {
            // Read on each refresh so non-owning peers follow the owner's sail mode. The current
            // value is the default when the key is absent.
            _desiredSailMode = NormalizeSailMode(
                zdo.GetInt(
                    "AtlasPirateSailMode",
                    _desiredSailMode));
        }
    }

    private void FixedUpdate()
    {
        if (_plugin == null || !_initialized)
        {
            return;
        }

        // Ownership transitions are detected by comparing network ownership with the cached flag,
        // so Gain or Lose runs once for each change.
        bool ownsSimulation = PirateOwnership.IsOwner(_view);
        if (ownsSimulation != _authority)
        {
            if (ownsSimulation)
            {
                GainAuthorityFromNetwork();
            }
            else
            {
                LoseAuthority();
            }
        }

        UpdateOwnershipBalance();
        // Non-owners and sinking ships stop here, after ownership balancing has already had its
        // chance to run.
        if (!_authority || _sinking)
        {
            return;
        }

        KeepHullUpright();
        HoldAfloatWithoutWaterVolume();
        LogSpawnHeightDiagnostic();

        // While the restore adoption window is open, the ship only drifts; targeting and crew
        // logic wait until adoption settles.
        if (_restoredCrewAdoptionPending)
        {
            ProcessRestoredCrewAdoption();
            if (_restoredCrewAdoptionPending)
            {
                // Keep the ship sailing while restored crew use their
                // short adoption grace; a replacement only spawns after that.
                ApplyDrift();
                return;
            }
        }

        if (Time.time >= _nextCaptainStateCheck)
        {
            // Captain state is refreshed only every ~0.5 s (load-scaled), not on every physics
            // step.
            _nextCaptainStateCheck = Time.time + GetLoadScaledShipCadence(0.50f);
            RefreshCaptainState();
        }

        UpdateHullHealthSample();
        UpdateAlertState();

        // Hull-defeat timeline: the start time is stored once, using -1 as the unset value. For
        // example, defeated at t=100: crew released and hull broken at t=102, sinking begins at
        // t=105, drifting in between.
        if (_hullDefeated)
        {
            if (_hullDefeatedSince < 0f)
            {
                _hullDefeatedSince = Time.time;
            }

            float hullDefeatElapsed = Time.time - _hullDefeatedSince;

            if (!_defeatBroken && hullDefeatElapsed >= 2f)
            {
                ReleaseLivingCrewFromShip();
                ApplyDefeatedHullBreakVisuals(true);
            }

            if (hullDefeatElapsed >= 5f)
            {
                BeginSinking(false);
                return;
            }

            ApplyDrift();
            return;
        }

        // Crew-wipe timeline, using the same once-stored start time pattern: hull break after
        // FinalCrewBreakDelaySeconds, sinking after FinalCrewDefeatDelaySeconds.
        if (AllHomeDefendersDefeated())
        {
            if (_allCrewDeadSince < 0f)
            {
                _allCrewDeadSince = Time.time;
                _plugin?.LogVerbose(
                    "Pirate ship has no crew left aboard; it breaks apart " +
                    "and sinks in " + FinalCrewDefeatDelaySeconds.ToString("0") + " s.");
            }

            float allCrewDeadElapsed = Time.time - _allCrewDeadSince;
            if (!_defeatBroken && allCrewDeadElapsed >= FinalCrewBreakDelaySeconds)
            {
                ApplyDefeatedHullBreakVisuals(true);
            }

            if (allCrewDeadElapsed >= FinalCrewDefeatDelaySeconds)
            {
                BeginSinking(false);
                return;
            }

            ApplyDrift();
            return;
        }

        // Reset whenever any defender remains, so a later wipe starts a fresh countdown.
        _allCrewDeadSince = -1f;

        // A retreating ship neither rescans targets nor resumes boarding.
        if (!_retreating && Time.time >= _nextTargetScan)
        {
            _nextTargetScan = Time.time + GetLoadScaledShipCadence(0.75f);
            RefreshTarget();
            TryResumeBoardingRoleAgainstCurrentTarget();
        }

        // The target ship is published on every owner physics step, independent of the scan
        // cadence.
        PublishTargetShip();

        if (Time.time >= _nextAggroUpdate)
        {
            _nextAggroUpdate = Time.time + GetLoadScaledShipCadence(0.75f);
            UpdateCrewTargets();
        }

        if (!_retreating)
        {
            // Morale and escape are evaluated only while not yet retreating; once retreating,
            // TryCleanupRetreat runs after steering instead.
            UpdateMoraleAndEscape();
        }

        DriveBoat();
        UpdateBoardingTransfer();
        if (_retreating)
        {
            TryCleanupRetreat();
        }
    }

    internal void CaptureBeforeVanillaPhysics()
    {
        // If any precondition fails, the flag is cleared so the correction step cannot reuse
        // velocity captured on an earlier step.
        if (!_authority ||
            _plugin == null ||
            !_initialized ||
            _sinking ||
            _body == null)
        {
            _capturedBeforeVanillaPhysics = false;
            return;
        }

        _velocityBeforeVanillaPhysics = _body.linearVelocity;
        _yawBeforeVanillaPhysics = _body.angularVelocity.y;
        _capturedBeforeVanillaPhysics = true;
    }

    /// <summary>
    /// Splits a horizontal velocity into hull-forward and sideways parts and clamps each one.
    /// Forward is limited to the larger of 3 and the requested contact speed plus
    /// ContactForwardMargin; sideways is limited to ContactMaxLateralSpeed. If the hull's flattened
    /// forward is near zero, the input is returned unchanged.
    /// </summary>
    private Vector3 LimitContactVelocity(Vector3 horizontal)
    {
        Vector3 forward = new(
            transform.forward.x,
            0f,
            transform.forward.z);
        if (forward.sqrMagnitude < 0.01f)
        {
            return horizontal;
        }

        forward.Normalize();
        // With Unity's left-handed axes, up crossed with forward gives the hull's horizontal
        // right-hand direction.
        Vector3 sideways = Vector3.Cross(Vector3.up, forward);
        float maximumForward = Mathf.Max(
            3f,
            _contactRequestedForwardSpeed + ContactForwardMargin);
        float forwardSpeed = Mathf.Clamp(
            Vector3.Dot(horizontal, forward),
            -maximumForward,
            maximumForward);
        float sidewaysSpeed = Mathf.Clamp(
            Vector3.Dot(horizontal, sideways),
            -ContactMaxLateralSpeed,
            ContactMaxLateralSpeed);
        return forward * forwardSpeed + sideways * sidewaysSpeed;
    }

    /// <summary>
    /// Overrides the result of the game's physics step. While ships touch or the release grace is
    /// active, the pre-step horizontal velocity is restored, clamped by LimitContactVelocity.
    /// Otherwise the ship's own desired velocity wins. The vertical velocity from the physics step
    /// is kept in both cases so buoyancy still acts.
    /// </summary>
    internal void CorrectAfterVanillaPhysics()
    {
        if (!_authority ||
            _plugin == null ||
            !_initialized ||
            _sinking ||
            _body == null ||
            _body.isKinematic)
        {
            return;
        }

        // Both branches clear the capture flag, so each capture is used at most once.
        if (HasShipContactOrReleaseGrace())
        {
            if (_capturedBeforeVanillaPhysics)
            {
                Vector3 postVanilla = _body.linearVelocity;
                Vector3 vanillaVelocity = _velocityBeforeVanillaPhysics;
                Vector3 horizontal = LimitContactVelocity(new Vector3(
                    vanillaVelocity.x,
                    0f,
                    vanillaVelocity.z));
                _body.linearVelocity = new Vector3(
                    horizontal.x,
                    postVanilla.y,
                    horizontal.z);

                if (_plugin.IsVerboseLoggingEnabled &&
                    Time.time >= _nextContactVanillaLog)
                {
                    _nextContactVanillaLog = Time.time + 0.40f;
                    float beforeHorizontal = new Vector3(
                        vanillaVelocity.x,
                        0f,
                        vanillaVelocity.z).magnitude;
                    float afterHorizontal = new Vector3(
                        postVanilla.x,
                        0f,
                        postVanilla.z).magnitude;
                    _plugin.LogVerbose(
                        "Pirate contact physics: vanillaHorizontal " +
                        beforeHorizontal.ToString("0.00") + " -> " +
                        afterHorizontal.ToString("0.00") +
                        " restoredPreVanilla=True contacts=" +
                        _shipContacts.Count);
                }
            }

            _capturedBeforeVanillaPhysics = false;
            return;
        }

        bool hasVanillaState = _capturedBeforeVanillaPhysics;
        _capturedBeforeVanillaPhysics = false;

        Vector3 velocity = _body.linearVelocity;
        Vector3 desiredHorizontal = new(velocity.x, 0f, velocity.z);
        if (_hasDesiredHorizontalVelocity)
        {
            // The deterministic desired velocity remains authoritative,
            // including when sideways joint pushback changed this frame.
            desiredHorizontal = _lastDesiredHorizontalVelocity;
            // The cap is the last desired speed plus 0.25, but never below 0.5. For example, with
            // a desired speed of 4 the cap is 4.25, and a stored vector of length 5 is scaled down
            // to 4.25.
            float cap = Mathf.Max(
                0.5f,
                _lastDesiredHorizontalSpeed + 0.25f);
            if (desiredHorizontal.magnitude > cap)
            {
                desiredHorizontal = desiredHorizontal.normalized * cap;
            }
        }
        else if (hasVanillaState)
        {
            Vector3 vanilla = _velocityBeforeVanillaPhysics;
            desiredHorizontal = new Vector3(vanilla.x, 0f, vanilla.z);
        }

        _body.linearVelocity = new Vector3(
            desiredHorizontal.x,
            velocity.y,
            desiredHorizontal.z);

        Vector3 angular = _body.angularVelocity;
        // Pre-step yaw is restored only when the ship is steering itself and a capture exists.
        if (_hasDesiredHorizontalVelocity && hasVanillaState)
        {
            angular.y = _yawBeforeVanillaPhysics;
        }

        // The turn-rate cap (rad/s) depends on the mode: Anchored 0.5, Parallel or Boarding 0.75,
        // boarding or ram contact 0.55, otherwise 0.95. For example, a yaw of 1.2 while sailing
        // freely is clamped to 0.95.
        float maximumTurn =
            _movementMode == PirateMovementMode.Anchored
                ? 0.5f
                : _movementMode == PirateMovementMode.Parallel ||
                  _movementMode == PirateMovementMode.Boarding
                    ? 0.75f
                : _boardingContactMode || _ramContactMode
                    ? 0.55f
                : 0.95f;
        angular.y = Mathf.Clamp(
            angular.y,
            -maximumTurn,
            maximumTurn);
        _body.angularVelocity = angular;
    }

    /// <summary>
    /// The tier's crew count, capped by the number of deck slots, so extra crew never lack a slot.
    /// </summary>
    private int GetPlannedCrewCount()
    {
        Vector3[] slots = GetDeckSlots();
        return Mathf.Min(PirateDefinitions.GetCrewCount(_tier), slots.Length);
    }

    /// <summary>
    /// Only the owner writes. Counters are floored at 0 and captain stars clamped to 0 through 2
    /// before each change-only write.
    /// </summary>
    private void PersistCrewLifecycleState()
    {
        if (!_authority)
        {
            return;
        }

        ZDO zdo = GetCachedZdo();
        if (zdo is null)
        {
            return;
        }

        SetZdoIntIfChanged(
            zdo,
            "AtlasPirateExpectedCrew",
            Mathf.Max(0, _expectedCrewCount));
        SetZdoIntIfChanged(
            zdo,
            "AtlasPirateCrewDeaths",
            Mathf.Max(0, _historicalCrewDeaths));
        SetZdoIntIfChanged(
            zdo,
            "AtlasPirateCrewGeneration",
            Mathf.Max(0, _crewGeneration));
        SetZdoBoolIfChanged(
            zdo,
            "AtlasPirateLastCrewKilledByPlayer",
            _lastCrewDeathKilledByPlayer);
        SetZdoBoolIfChanged(
            zdo,
            "AtlasPirateHullDefeated",
            _hullDefeated);
        SetZdoBoolIfChanged(
            zdo,
            "AtlasPirateHullKilledByPlayer",
            _hullDefeatKilledByPlayer);
        SetZdoIntIfChanged(
            zdo,
            "AtlasPirateRewardCaptainStars",
            Mathf.Clamp(_captainRewardStars, 0, 2));
        SetZdoBoolIfChanged(
            zdo,
            "AtlasPirateRewardChestSpawned",
            _lootSpawned);
    }

    /// <summary>
    /// Reads with int.MinValue as the default, so a missing key differs from any value the callers
    /// pass, since they always pass non-negative values. The key is therefore written, while an
    /// equal stored value causes no write.
    /// </summary>
    private static void SetZdoIntIfChanged(ZDO zdo, string key, int value)
    {
        if (zdo is null || zdo.GetInt(key, int.MinValue) == value)
        {
            return;
        }

        zdo.Set(key, value);
    }

    /// <summary>
    /// Using the opposite of the value as the default makes a missing key compare unequal, so it is
    /// always written the first time.
    /// </summary>
    private static void SetZdoBoolIfChanged(ZDO zdo, string key, bool value)
    {
        if (zdo is null || zdo.GetBool(key, !value) == value)
        {
            return;
        }

        zdo.Set(key, value);
    }

    /// <summary>
    /// Rejects null or dead characters and any crew generation other than the current one. A
    /// character is added to `_crew` at most once. When deaths were inferred, each new arrival
    /// recomputes them, for example 6 expected and 4 registered gives 2 deaths. The captain's
    /// stored reward stars can only raise `_captainRewardStars`, never lower it.
    /// </summary>
    private bool RegisterCrewReference(
        Character character,
        bool captain,
        int crewGeneration)
    {
        if (character == null ||
            character.IsDead() ||
            crewGeneration != GetCrewGeneration())
        {
            return false;
        }

        if (!_crew.Contains(character))
        {
            _crew.Add(character);
            if (_crewDeathsWereInferred && _expectedCrewCount > 0)
            {
                _historicalCrewDeaths = Mathf.Max(
                    0,
                    _expectedCrewCount - _crew.Count);
                PersistCrewLifecycleState();
            }
        }

        if (captain)
        {
            _captain = character;
            ZNetView view = character.GetComponent<ZNetView>();
            ZDO zdo = view == null ? null : view.GetZDO();
            if (zdo is not null)
            {
                int storedRewardStars = Mathf.Clamp(
                    zdo.GetInt("AtlasPirateCaptainStars", 0),
                    0,
                    2);
                if (storedRewardStars > _captainRewardStars)
                {
                    _captainRewardStars = storedRewardStars;
                    PersistCrewLifecycleState();
                }
            }
        }

        string prefabName = Utils.GetPrefabName(character.gameObject);
        if (!string.IsNullOrEmpty(prefabName) &&
            prefabName.Equals(
                "Fenring_Cultist",
                System.StringComparison.OrdinalIgnoreCase))
        {
            _cultistSpecialist = character;
        }

        return true;
    }

    /// <summary>
    /// Accepts only characters whose ZDO names this ship id and is not marked released; the captain
    /// role comes from that ZDO.
    /// </summary>
    internal bool TryRegisterNetworkCrew(
        Character character,
        int crewGeneration)
    {
        if (character == null)
        {
            return false;
        }

        ZNetView view = character.GetComponent<ZNetView>();
        ZDO zdo = view == null ? null : view.GetZDO();
        if (zdo is null ||
            zdo.GetInt("AtlasPirateShipId", 0) != _shipId ||
            zdo.GetBool("AtlasPirateCrewReleased", false))
        {
            return false;
        }

        bool captain = zdo.GetBool("AtlasPirateCaptain", false);
        return RegisterCrewReference(character, captain, crewGeneration);
    }

    /// <summary>
    /// Gathers this ship's crew for the current generation through their anchors, with an optional
    /// full scene scan. It filters and sorts the candidates, then registers and anchors each one.
    /// Returns true when `_crew` holds anyone, including members registered before this call.
    /// </summary>
    private bool TryAdoptExistingCrew(bool allowFullSceneFallback = false)
    {
        if (_shipId <= 0)
        {
            return false;
        }

        List<Character> foundCrew = new();

        // Prefer durable anchor persistence. Restore order is not assumed.
        PirateCrewAnchor.CollectActiveCrewForShip(
            _shipId,
            _crewGeneration,
            foundCrew);

        // Scans every loaded Character, skipping dead ones, non-pirates and those already found,
        // then applies the same ship, release and generation checks as the anchor path.
        if (allowFullSceneFallback)
        {
            // Fall back to the runtime ZDO assignment only at restore
            // finalization. Keeping this scene scan out of the normal
            // ownership-wait path prevents repeated full character scans.
            Character[] loadedCharacters =
                Object.FindObjectsByType<Character>(
                    FindObjectsSortMode.None);
            foreach (Character candidate in loadedCharacters)
            {
                if (candidate == null ||
                    candidate.IsDead() ||
                    !AtlasPirateShipsPlugin.IsPirateCrew(candidate) ||
                    foundCrew.Contains(candidate))
                {
                    continue;
                }

                ZNetView candidateView =
                    candidate.GetComponent<ZNetView>();
                ZDO candidateZdo = candidateView == null
                    ? null
                    : candidateView.GetZDO();
                if (candidateZdo is null ||
                    candidateZdo.GetInt("AtlasPirateShipId", 0) !=
                        _shipId ||
                    candidateZdo.GetBool(
                        "AtlasPirateCrewReleased",
                        false) ||
                    candidateZdo.GetInt(
                        "AtlasPirateCrewGeneration",
                        0) != _crewGeneration)
                {
                    continue;
                }

                foundCrew.Add(candidate);
            }
        }

        // Iterates backwards so RemoveAt does not skip the element that shifts into the removed
        // index.
        for (int index = foundCrew.Count - 1; index >= 0; index--)
        {
            Character candidate = foundCrew[index];
            if (candidate == null ||
                candidate.IsDead() ||
                _crew.Contains(candidate))
            {
                foundCrew.RemoveAt(index);
                continue;
            }

            ZNetView view = candidate.GetComponent<ZNetView>();
            ZDO zdo = view == null ? null : view.GetZDO();
            if (zdo is null ||
                zdo.GetInt("AtlasPirateShipId", 0) != _shipId ||
                zdo.GetBool("AtlasPirateCrewReleased", false) ||
                zdo.GetInt(
                    "AtlasPirateCrewGeneration",
                    0) != _crewGeneration)
            {
                foundCrew.RemoveAt(index);
                continue;
            }

            // Crew attached to a hull of the current encounter must never
            // be a world-save entity; that would duplicate them after a
            // server restore. This repairs crew spawned by earlier builds.
            AtlasPirateShipsPlugin.EnsureTransientPirateZdo(zdo);
        }

        // Sorts by stored slot, counting a missing view or ZDO as slot 0, so registration follows
        // slot order whatever order the candidates were collected in.
        foundCrew.Sort((first, second) =>
        {
            ZNetView firstView = first == null
                ? null
                : first.GetComponent<ZNetView>();
            ZNetView secondView = second == null
                ? null
                : second.GetComponent<ZNetView>();
            int firstSlot = firstView == null || firstView.GetZDO() is null
                ? 0
                : firstView.GetZDO().GetInt("AtlasPirateCrewSlot", 0);
            int secondSlot = secondView == null ||
                secondView.GetZDO() is null
                    ? 0
                    : secondView.GetZDO().GetInt("AtlasPirateCrewSlot", 0);
            return firstSlot.CompareTo(secondSlot);
        });

        int adopted = 0;
        foreach (Character candidate in foundCrew)
        {
            ZNetView view = candidate.GetComponent<ZNetView>();
            ZDO zdo = view == null ? null : view.GetZDO();
            if (zdo is null)
            {
                continue;
            }

            int slot = Mathf.Max(
                0,
                zdo.GetInt("AtlasPirateCrewSlot", 0));
            bool captain = zdo.GetBool("AtlasPirateCaptain", false);
            int crewGeneration = zdo.GetInt(
                "AtlasPirateCrewGeneration",
                0);
            if (!RegisterCrewReference(
                candidate,
                captain,
                crewGeneration))
            {
                continue;
            }

            PirateCrewAnchor anchor = candidate.GetComponent<
                PirateCrewAnchor>();
            if (anchor == null)
            {
                anchor = candidate.gameObject.AddComponent<
                    PirateCrewAnchor>();
            }

            // Adds an anchor if the character lacks one, then binds it to this ship with the
            // stored slot and captain role.
            anchor.Initialize(this, slot, captain);
            adopted++;
        }

        if (adopted > 0)
        {
            _plugin.LogWarning(
                "Recovered " + adopted +
                " existing pirate crew member(s) for ship id " +
                _shipId + "; deferred replacement spawning to prevent " +
                "duplicate NPCs.");
        }

        return _crew.Count > 0;
    }

    /// <summary>
    /// Fills in an expected crew count if none is stored, using the larger of the planned count and
    /// the recovered count. Deaths are inferred from the shortfall only if still unset (negative),
    /// and marked as inferred so later registrations recompute them.
    /// </summary>
    private void FinalizeRecoveredCrewState()
    {
        if (_expectedCrewCount <= 0)
        {
            _expectedCrewCount = Mathf.Max(
                GetPlannedCrewCount(),
                _crew.Count);
        }

        if (_historicalCrewDeaths < 0)
        {
            _historicalCrewDeaths = Mathf.Max(
                0,
                _expectedCrewCount - _crew.Count);
            _crewDeathsWereInferred = true;
        }

        PersistCrewLifecycleState();
    }

    /// <summary>
    /// Polls the anchors every 0.25 s until the adoption deadline, then does one final pass with
    /// the scene scan and ends the pending state. From there it keeps recovered crew, accepts a
    /// fully defeated crew, or starts a new crew generation.
    /// </summary>
    private void ProcessRestoredCrewAdoption()
    {
        if (!_restoredCrewAdoptionPending)
        {
            return;
        }

        if (Time.time >= _nextRestoredCrewAdoptionCheck)
        {
            _nextRestoredCrewAdoptionCheck = Time.time + 0.25f;
            TryAdoptExistingCrew();
        }

        if (Time.time < _restoredCrewAdoptionUntil)
        {
            return;
        }

        TryAdoptExistingCrew(true);
        _restoredCrewAdoptionPending = false;

        if (_crew.Count > 0)
        {
            FinalizeRecoveredCrewState();
            return;
        }

        // Every expected member already died, so no replacement is spawned; only the state is
        // saved.
        if (_expectedCrewCount > 0 &&
            _historicalCrewDeaths >= _expectedCrewCount)
        {
            PersistCrewLifecycleState();
            return;
        }

        // A new generation of at least 1 (0 becomes 1, 3 becomes 4) makes any leftover crew from
        // the previous generation fail the generation checks. Counters and the captain-killed flag
        // are reset and saved before the replacement crew spawns.
        _crewGeneration = Mathf.Max(1, _crewGeneration + 1);
        _expectedCrewCount = 0;
        _historicalCrewDeaths = 0;
        _crewDeathsWereInferred = false;
        if (_captainKilled && _view != null &&
            _view.GetZDO() is not null)
        {
            _view.GetZDO().Set("AtlasPirateCaptainKilled", false);
        }
        _captainKilled = false;
        _lastCrewDeathKilledByPlayer = false;
        PersistCrewLifecycleState();
        SpawnCrew(true);
    }
}
