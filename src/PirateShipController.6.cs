using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
namespace AtlasPirateShips;
internal sealed partial class PirateShipController : MonoBehaviour {
    internal void RecordPlayerRamCollision(Collision collision) {
        if (!this._authority || (object)collision == null || (Object)this._body == (Object)null || this._sinking || this._hullDefeated) {
            return;
        }
        Ship ship = null;
        if ((Object)collision.collider != (Object)null) {
            ship = ((Component)collision.collider).GetComponentInParent<Ship>();
        }

        if ((Object)ship == (Object)null && (Object)collision.rigidbody != (Object)null) {
            ship = ((Component)collision.rigidbody).GetComponentInParent<Ship>();
        }

        // Collisions with this ship itself or with another pirate ship never count as player rams.
        if ((Object)ship == (Object)null || (Object)ship == (Object)this._ship || AtlasPirateShipsPlugin.IsPirateShip(ship)) {
            return;
        }

        // A player ship with nobody aboard is ignored, because aggression has to name a player.
        Player val = FindPlayerAboardShip(ship);
        if ((Object)val == (Object)null) {
            return;
        }

        // When the collision carries no rigidbody, the ship's own body supplies the velocity
        // instead.
        Rigidbody val2 = (((Object)collision.rigidbody != (Object)null) ? collision.rigidbody : PirateReflection.GetShipBody(ship));
        if ((Object)val2 == (Object)null) {
            return;
        }

        // The direction is flattened and skipped when the two ship origins sit within 0.1 m
        // horizontally, so Normalize never runs on a near-zero vector.
        Vector3 val3 = ((Component)this).transform.position - ((Component)ship).transform.position;
        val3.y = 0f;
        // A ram counts only when the player hull moves toward this ship faster than
        // RetreatSpeedFactor along the horizontal line between them, and the relative impact speed
        // is at least BoardingTransferExtraDistance; these constants are reused here as
        // thresholds.
        if (!(val3.sqrMagnitude < 0.01f)) {
            val3.Normalize();
            Vector3 val4 = val2.linearVelocity;
            val4.y = 0f;
            Vector3 relativeVelocity = collision.relativeVelocity;
            relativeVelocity.y = 0f;
            if (!(Vector3.Dot(val4, val3) < RetreatSpeedFactor) && !(relativeVelocity.magnitude < BoardingTransferExtraDistance)) {
                this._recentPlayerRamPlayer = val;
                this._recentPlayerRamShip = ship;
                // The ram stays creditable for one second, so hull damage that lands just after
                // the collision can still be attributed through RecordHullDamageSource.
                this._recentPlayerRamUntil = Time.time + 1f;
                if ((this.IsPirateBattleShip() || this.IsSpawnRoaming()) && !this._retreating) {
                    this.NotifyPlayerAggression(val, ship, "player ram");
                }
            }
        }
    }

    private void TryHandlePlayerRam(Collision collision) {
        this.RecordPlayerRamCollision(collision);
    }

    internal void RecordHullDamageSource(Player? directPlayer, bool allowRecentRam = true) {
        if (!this._authority || this._hullDefeated || this._sinking) {
            return;
        }
        Player val = directPlayer;
        Ship val2 = (((Object)directPlayer != (Object)null) ? PirateReflection.GetPlayerShip(directPlayer) : null);
        // With no direct attacker, a still-live ram window gives the credit to the ramming player,
        // unless that player has died since.
        if ((Object)val == (Object)null && allowRecentRam && Time.time <= this._recentPlayerRamUntil && (Object)this._recentPlayerRamPlayer != (Object)null && !((Character)this._recentPlayerRamPlayer).IsDead()) {
            val = this._recentPlayerRamPlayer;
            val2 = this._recentPlayerRamShip;
        }
        // This flag is overwritten on every call, so the hull-defeat credit always reflects the
        // last recorded source.
        this._lastHullDamageCreditedToPlayer = (Object)val != (Object)null;
        this._lastHullDamageSourceAt = Time.time;
        if ((Object)val != (Object)null) {
            this.NotifyPlayerAggression(val, val2, ((Object)directPlayer != (Object)null) ? "player attack on hull" : "player ram damage");
        }
    }

    /// <summary>
    /// Always returns true, including when this ship has no authority or is already sinking or
    /// defeated; those cases leave the state untouched.
    /// </summary>
    internal bool NotifyHullDestroyed(HitData? killingHit) {
        if (this._sinking) {
            return true;
        }
        if (!this._authority) {
            return true;
        }
        if (this._hullDefeated) {
            return true;
        }
        if (this.AllHomeDefendersDefeated()) {
            return true;
        }
        // A player killer is credited directly. A non-player killer clears player credit with no
        // ram fallback. A hit with no attacker may still fall back to a recent ram.
        if (killingHit != null) {
            try {
                Character? val = killingHit.GetAttacker();
                if (val is Player attacker) {
                    this.RecordHullDamageSource(attacker, allowRecentRam: false);
                } else if ((Object)val != (Object)null) {
                    this.RecordHullDamageSource(null, allowRecentRam: false);
                } else {
                    this.RecordHullDamageSource(null);
                }
            } catch {
            }
        } else if (this._lastHullDamageSourceAt < 0f || Time.time - this._lastHullDamageSourceAt > 0.25f) {
            this.RecordHullDamageSource(null, allowRecentRam: false);
        }

        this._hullDefeated = true;
        this._hullDefeatKilledByPlayer = this._lastHullDamageCreditedToPlayer;
        this._hullDefeatedSince = Time.time;
        this._retreating = false;
        this._battleRetreatReturning = false;
        ZDO? cachedZdo = this.GetCachedZdo();
        if (cachedZdo != null) {
            // The defeat and its player credit are written to the ZDO so other peers and reloads
            // see the same outcome.
            cachedZdo.Set("AtlasPirateHullDefeated", value: true);
            cachedZdo.Set("AtlasPirateHullKilledByPlayer", this._hullDefeatKilledByPlayer);
        }
        if ((Object)this._plugin != (Object)null && this._plugin.IsVerboseLoggingEnabled) {
            this._plugin.LogVerbose("Pirate hull destroyed; playerCredit=" + this._hullDefeatKilledByPlayer);
        }
        return true;
    }

    private void TryResumeBoardingRoleAgainstCurrentTarget() {
        // Boarding resumes only for an active boarding-role ship with a combat target, outside the
        // give-up cooldown, and not already boarding.
        if (!this._authority || this._pilotLost || this._retreating || this._hullDefeated || this._sinking || this._movementMode == PirateMovementMode.Boarding || !this.HasBoardingRole() || (Object)this._targetShip == (Object)null || !this.HasCombatTarget() || Time.time < this._boardingGiveUpUntil) {
            return;
        }
        int availableBoardingPartySize = this.GetAvailableBoardingPartySize(this._targetShip);
        // The reservation is attempted only after capacity is known to be positive, so an empty
        // party never holds the target.
        if (availableBoardingPartySize <= 0 || !this.TryReserveBoardingTarget(this._targetShip)) {
            return;
        }
        this.SetMovementMode(PirateMovementMode.Boarding, true);
        this.SelectClosestParallelSide(this._targetShip);
        this._plugin?.LogVerbose("Boarding-role pirate reacquired its current target for boarding with capacity for " + availableBoardingPartySize + " boarder" + ((availableBoardingPartySize == 1) ? string.Empty : "s") + ".");
    }

    private void BeginNewCombatTarget() {
        this._boardingStationFailures = 0;
        this._boardingFallbackCursor = 0;
        this._ramAttackCommitted = false;
        this._ramInterceptSide = 0f;
        this._ramInterceptPhase = "Acquire";
        this._parallelLaneEstablished = false;
        this._parallelInterceptPhase = "Acquire";
        this._pursuitStartedAt = Time.time;
        this._lastEscapeDistance = -1f;
        this._escapeIncreasingSince = -1f;
        // Any reservation from the previous target is dropped before choosing a new mode, so this
        // ship can reserve the new target itself.
        this.ReleaseBoardingTargetReservation();
        int num = ((((Object)this._view != (Object)null && (object)this._view.GetZDO() != null) ? this._view.GetZDO().GetInt("AtlasPiratePlannedMovementMode", 0) : 0));
        PirateMovementMode pirateMovementMode;
        bool flag = this.HasBoardingRole();
        int num2 = (flag ? this.GetAvailableBoardingPartySize(this._targetShip) : 0);
        if (flag && num2 > 0 && Time.time >= this._boardingGiveUpUntil && this.TryReserveBoardingTarget(this._targetShip)) {
            pirateMovementMode = PirateMovementMode.Boarding;
            this._plugin?.LogVerbose("Boarding-role pirate reserved target with capacity for " + num2 + " boarder" + ((num2 == 1) ? string.Empty : "s") + "; captain remains aboard.");
        } else {
            if (flag) {
                if (num2 <= 0) {
                    this._plugin?.LogVerbose("Boarding-role pirate has no eligible non-captain crew/target capacity; using normal combat behavior.");
                } else {
                    this._plugin?.LogVerbose("Boarding-role pirate could not reserve this target because another boarding party owns it or the target is in its post-party safety cooldown; using normal combat behavior.");
                }
            }
            // A planned mode of 1 or 2 is used once and then reset to 0 in the ZDO, so later
            // targets roll randomly again.
            if (num == 1 || num == 2) {
                pirateMovementMode = (PirateMovementMode)num;
                this._view.GetZDO().Set("AtlasPiratePlannedMovementMode", 0);
            } else {
                // This is true only when fighting another pirate with no player target; in that
                // case the pirate-battle ram chance applies instead of the normal one.
                bool num3 = (Object)this._pirateTarget != (Object)null && (Object)this._target == (Object)null;
                float num4 = (num3 ? Mathf.Clamp01(this._plugin.PirateBattleRamBehaviorChance.Value) : Mathf.Clamp01(this._plugin.RamBehaviorChance.Value));
                if (!num3 && this.HasCultistSpecialist()) {
                    // A cultist specialist raises the ram chance to at least RetreatSpeedFactor
                    // against player targets.
                    num4 = Mathf.Max(num4, RetreatSpeedFactor);
                }
                pirateMovementMode = ((!(UnityEngine.Random.value < num4)) ? PirateMovementMode.Parallel : PirateMovementMode.Ram);
            }
        }
        this.SetMovementMode(pirateMovementMode, true);
        if ((pirateMovementMode == PirateMovementMode.Parallel || pirateMovementMode == PirateMovementMode.Boarding) && (Object)this._targetShip != (Object)null) {
            this.SelectClosestParallelSide(this._targetShip);
        }
    }

    private void RefreshTarget() {
        if (this._retreating) {
            return;
        }
        List<Player> allPlayers = Player.GetAllPlayers();
        // The sight radius has a floor of 120 m in pirate battles and 50 m otherwise. Pirate
        // targets can be kept out to three times that radius, with a 450 m floor; for example, 200
        // m gives 600 m.
        float num = (this._pirateBattle ? Mathf.Max(120f, this._plugin.PirateBattleAggroRadius.Value) : Mathf.Max(50f, this._plugin.AggroVisionRadius.Value));
        float num2 = Mathf.Max(450f, num * 3f);
        if (this._pirateBattle && !this._provokedByPlayer && this._hasBattleHomePosition) {
            Vector3 val = base.transform.position - this._battleHomePosition;
            val.y = 0f;
            float battleLeashRadius = this.GetBattleLeashRadius();
            // An unprovoked battle ship beyond its leash drops the target and heads home.
            if (val.sqrMagnitude > battleLeashRadius * battleLeashRadius) {
                this._returningToBattleHome = true;
                this.LoseTarget();
                return;
            }

            if (this._returningToBattleHome) {
                // Hysteresis: once returning, the ship resumes targeting only inside 82 % of the
                // leash, for example 82 m for a 100 m leash, which stops flapping at the edge.
                float num3 = battleLeashRadius * 0.82f;
                if (val.sqrMagnitude > num3 * num3) {
                    return;
                }

                this._returningToBattleHome = false;
            }
        }
        Player val2 = null;
        Ship val3 = null;
        float num4 = float.MaxValue;
        bool flag = this.IsSpawnRoaming();
        ZDO cachedZdo = this.GetCachedZdo();
        bool flag2 = cachedZdo != null && cachedZdo.GetBool("AtlasPirateSpawnHunter", false);
        // Hearing is used only by ordinary ships (not battle, hunter or roaming ones), and only
        // while already suspicious or once the suspicion cooldown has expired.
        bool flag3 = !this._pirateBattle && !flag2 && !flag && (this._suspicious || Time.time >= this._suspicionCooldownUntil);
        Ship val4 = null;
        float num5 = float.MaxValue;
        if (allPlayers != null) {
            foreach (Player item in allPlayers) {
                if ((Object)item == (Object)null || ((Character)item).IsDead()) {
                    continue;
                }

                Ship playerShipForOccupancy = GetPlayerShipForOccupancy(item);
                if ((Object)playerShipForOccupancy == (Object)null || AtlasPirateShipsPlugin.IsPirateShip(playerShipForOccupancy)) {
                    continue;
                }

                float num6 = this._plugin.GetPlayerAggroVisionRadius(item);
                if (flag2) {
                    num6 = Mathf.Max(num6, SpawnHunterAcquireRadius);
                }

                Vector3 val5 = ((Component)item).transform.position - base.transform.position;
                float sqrMagnitude = val5.sqrMagnitude;
                if (flag3 && sqrMagnitude < num5) {
                    float hearingRadius = this.GetHearingRadius(playerShipForOccupancy);
                    if (sqrMagnitude <= hearingRadius * hearingRadius) {
                        val4 = playerShipForOccupancy;
                        num5 = sqrMagnitude;
                    }
                }

                if (flag) {
                    float spawnRoamWakeDistance = GetSpawnRoamWakeDistance(playerShipForOccupancy);
                    if (sqrMagnitude > spawnRoamWakeDistance * spawnRoamWakeDistance) {
                        continue;
                    }

                    // The first player inside the wake distance ends roaming. Players checked
                    // earlier in this loop were skipped by the continue above, so only later
                    // players can be selected this pass.
                    this.EndSpawnRoaming("a player came within " + spawnRoamWakeDistance.ToString("0") + " m");
                    flag = false;
                }

                if (sqrMagnitude <= num6 * num6 && sqrMagnitude < num4 && this.IsInsideBattleLeash(((Component)playerShipForOccupancy).transform.position, 0f)) {
                    val2 = item;
                    val3 = playerShipForOccupancy;
                    num4 = sqrMagnitude;
                }
            }
        }

        if ((Object)this._target != (Object)null && !((Character)this._target).IsDead()) {
            Ship playerShipForOccupancy2 = GetPlayerShipForOccupancy(this._target);
            if ((Object)playerShipForOccupancy2 != (Object)null && !AtlasPirateShipsPlugin.IsPirateShip(playerShipForOccupancy2)) {
                float num7 = this._plugin.GetPlayerAggroVisionRadius(this._target);
                // An existing player target is kept out to 2.5 times its sight radius with an 800
                // m floor; for example, 400 m gives 1000 m.
                float num8 = Mathf.Max(800f, num7 * 2.5f);
                if ((((Component)this._target).transform.position - base.transform.position).sqrMagnitude <= num8 * num8 && this.IsInsideBattleLeash(((Component)playerShipForOccupancy2).transform.position, 0f)) {
                    this.EndAbandonedShipHunt(null);
                    this._targetShip = playerShipForOccupancy2;
                    this._targetShipBody = PirateReflection.GetShipBody(playerShipForOccupancy2);
                    this.RefreshPlayerShipEncounterGrace();
                    return;
                }
            } else if ((Object)playerShipForOccupancy2 == (Object)null) {
                if (this.UpdateAbandonedShipHunt(val2)) {
                    return;
                }
            } else if ((Object)this._targetShip != (Object)null && !AtlasPirateShipsPlugin.IsPirateShip(this._targetShip) && this.IsCommittedPlayerShipInEncounterGrace(this._targetShip)) {
                float num9 = this._plugin.GetPlayerAggroVisionRadius(this._target);
                float num10 = Mathf.Max(800f, num9 * 2.5f);
                if ((((Component)this._targetShip).transform.position - base.transform.position).sqrMagnitude <= num10 * num10 && this.IsInsideBattleLeash(((Component)this._targetShip).transform.position, 0f)) {
                    this._targetShipBody = PirateReflection.GetShipBody(this._targetShip);
                    return;
                }
            }
        }

        if (this.IsValidPirateTarget(this._pirateTarget)) {
            float sqrMagnitude2 = (this._pirateTarget.transform.position - base.transform.position).sqrMagnitude;
            if (sqrMagnitude2 <= num2 * num2 && this.IsInsideBattleLeash(this._pirateTarget.transform.position, 0f)) {
                // A player closer than the current pirate target takes priority over it.
                if ((Object)val2 != (Object)null && num4 < sqrMagnitude2) {
                    this.CommitPlayerTarget(val2, val3, num4);
                } else {
                    this._targetShip = this._pirateTarget._ship;
                    this._targetShipBody = this._pirateTarget._body;
                }
                return;
            }
        }

        PirateShipController val6 = null;
        float num11 = num * num;
        foreach (PirateShipController activePirateShip in ActivePirateShips) {
            if (this.IsValidPirateTarget(activePirateShip) && this.IsInsideBattleLeash(activePirateShip.transform.position, 0f)) {
                float sqrMagnitude3 = (activePirateShip.transform.position - base.transform.position).sqrMagnitude;
                if (sqrMagnitude3 < num11) {
                    val6 = activePirateShip;
                    num11 = sqrMagnitude3;
                }
            }
        }

        // When a player and a pirate are at equal distance, the player wins.
        if ((Object)val2 != (Object)null && ((Object)val6 == (Object)null || num4 <= num11)) {
            this.CommitPlayerTarget(val2, val3, num4);
            return;
        }

        if ((Object)val6 != (Object)null) {
            this.CommitPirateTarget(val6, num11);
            return;
        }

        // Patrol fallbacks run in priority order: suspicion, then the lane, then a random turn.
        this.LoseTarget();
        if (this.UpdateSuspicion(val4, num5)) {
            return;
        }

        if (this.UpdateLanePatrol()) {
            return;
        }

        if (Time.time >= this._nextPatrolTurn) {
            // The random turn is taken off the current heading, and a nearby player can then
            // override it.
            float num12 = UnityEngine.Random.Range(-70f, BattleLeadEngageDistance);
            this._patrolDirection = Quaternion.AngleAxis(num12, Vector3.up) * base.transform.forward;
            this._patrolDirection.y = 0f;
            this._patrolDirection.Normalize();
            this.KeepPatrolTowardNearbyPlayer(allPlayers);
            this._nextPatrolTurn = Time.time + UnityEngine.Random.Range(10f, 22f);
        }
    }

    private bool IsLaneActive() {
        if (this._laneUntilTicks > 0L && (Object)ZNet.instance != (Object)null && ZNet.instance.GetTime().Ticks < this._laneUntilTicks) {
            // The lane stays active only until its server-time deadline, and only while it has a
            // usable back direction.
            return this._laneBack.sqrMagnitude > 0.01f;
        }
        return false;
    }

    private bool UpdateLanePatrol() {
        if (!this.IsLaneActive()) {
            return false;
        }
        Vector3 val = this._laneMeet - base.transform.position;
        val.y = 0f;
        // The ship heads to the meet point until it is within 25 m (625 = 25²), then follows the
        // back direction for the rest of the lane.
        if (!this._laneReached && val.sqrMagnitude > 625f)
            this._patrolDirection = val.normalized;
        else {
            this._laneReached = true;
            this._patrolDirection = this._laneBack.normalized;
        }
        this._nextPatrolTurn = Time.time + 2f;
        return true;
    }

    private void EndLanePatrol() {
        // This returns early when no lane is set, so the ZDO is only written when a lane actually
        // ends.
        if (this._laneUntilTicks <= 0L) {
            return;
        }
        this._laneUntilTicks = 0L;
        ZDO cachedZdo = this.GetCachedZdo();
        if (this._authority && cachedZdo != null) {
            cachedZdo.Set("AtlasPirateLaneUntilTicks", 0L);
        }
    }

    private void KeepPatrolTowardNearbyPlayer(List<Player>? players) {
        if (this._pirateBattle || players == null) {
            return;
        }
        Vector3 zero = Vector3.zero;
        Player val = null;
        // Only players within 300 m horizontally (90000 = 300²) are considered.
        float num = 90000f;
        foreach (Player player in players) {
            if (!((Object)player == (Object)null) && !((Character)player).IsDead()) {
                Vector3 val2 = ((Component)player).transform.position - base.transform.position;
                val2.y = 0f;
                if (val2.sqrMagnitude < num) {
                    num = val2.sqrMagnitude;
                    zero = val2;
                    val = player;
                }
            }
        }

        if (zero.sqrMagnitude < 1f) {
            return;
        }

        zero.Normalize();
        float num2 = Vector3.SignedAngle(zero, this._patrolDirection, Vector3.up);
        // A heading within 90 degrees of the nearest player is kept as is.
        if (Mathf.Abs(num2) <= 90f) {
            return;
        }

        float num3 = GetHullBaseSpeed(Mathf.Max(1, PirateDefinitions.GetHullRank(this._hullPrefabName))) * Mathf.Clamp(this._plugin.ShipSpeedMultiplier.Value, 0.1f, 3f) * 0.42f;
        // The heading is also kept when it already lies within 30 degrees of the player's
        // projected course.
        if (AtlasPirateShipsPlugin.TryGetPlayerCourse(val, num3 + 1f, out var course) && Vector3.Angle(course, this._patrolDirection) <= 30f) {
            return;
        }

        float num4 = ((num2 >= 0f) ? 1f : (-1f));
        // The heading is turned 45 to 90 degrees off the player direction, on the side the patrol
        // already leaned toward, so the ship stays near the player without heading straight at
        // them.
        this._patrolDirection = Quaternion.AngleAxis(num4 * UnityEngine.Random.Range(45f, 90f), Vector3.up) * zero;
        this._patrolDirection.y = 0f;
        this._patrolDirection.Normalize();
    }

    private float GetHearingRadius(Ship playerShip) {
        // The base radius defaults to 120 m when no config is available and is clamped to 0–500 m;
        // 0 turns hearing off.
        float hearingRadius = (((Object)this._plugin == (Object)null || this._plugin.PirateHearingRadius == null) ? 120f : Mathf.Clamp(this._plugin.PirateHearingRadius.Value, 0f, 500f));
        if (hearingRadius <= 0f || (Object)playerShip == (Object)null) {
            return 0f;
        }
        Ship.Speed speedSetting = playerShip.GetSpeedSetting();
        float num;
        switch (speedSetting) {
        case Ship.Speed.Full:
            num = 1f;
            break;
        case Ship.Speed.Half:
            num = BattleLeadSpeedFactor;
            break;
        case Ship.Speed.Back:
        case Ship.Speed.Slow:
            num = BoardingApproachDesiredHullGap;
            break;
        // Any other speed setting, such as stopped, cannot be heard.
        default:
            return 0f;
        }
        int hullRank = PirateDefinitions.GetHullRank(Utils.GetPrefabName(playerShip.gameObject));
        int num2 = Mathf.Max(1, hullRank);
        float num3 = this._plugin.GetHullHearingReduction(hullRank);
        // Each hull rank above 1 adds 10 m before the rank reduction is subtracted. For example,
        // 120 m at rank 3 with a 15 m reduction at Full speed gives 125 m before the difficulty
        // multiplier.
        return Mathf.Max(0f, hearingRadius + (num2 - 1) * 10f - num3) * num * this._plugin.DifficultyDetectionMultiplier;
    }

    private bool UpdateSuspicion(Ship? heardShip, float heardDistanceSqr) {
        float time = Time.time;
        // A new fix is taken at most every 4 seconds.
        if ((Object)heardShip != (Object)null && time >= this._nextHearingFix) {
            Vector3 position = heardShip.transform.position;
            Vector3 val;
            // Velocity is estimated from two fixes at least one second apart when possible,
            // otherwise from the rigidbody.
            if (this._suspicious && (Object)heardShip == (Object)this._heardShip && this._heardAt >= 0f && time - this._heardAt >= 1f) {
                val = (position - this._heardPosition) / (time - this._heardAt);
            } else {
                Rigidbody shipBody = PirateReflection.GetShipBody(heardShip);
                val = ((!((Object)shipBody != (Object)null)) ? Vector3.zero : shipBody.linearVelocity);
            }

            val.y = 0f;
            // The estimated speed is capped at 20 m/s (400 = 20²).
            if (val.sqrMagnitude > 400f) {
                val = val.normalized * 20f;
            }

            if (!this._suspicious) {
                this._plugin?.LogVerbose("Pirate ship heard a player ship " + Mathf.Sqrt(heardDistanceSqr).ToString("0") + " m away (" + heardShip.GetSpeedSetting() + ") and is investigating.");
            }

            this._suspicious = true;
            this._heardShip = heardShip;
            this._heardPosition = position;
            this._heardVelocity = val;
            this._heardAt = time;
            this._nextHearingFix = time + 4f;
        }

        if (!this._suspicious) {
            return false;
        }

        float num = (Object)this._plugin == (Object)null || this._plugin.SuspicionGiveUpSeconds == null ? 50f : Mathf.Clamp(this._plugin.SuspicionGiveUpSeconds.Value, 10f, 300f);
        if (time - this._heardAt > num) {
            this.EndSuspicion("lost the trail after " + num.ToString("0") + " s");
            // After giving up, hearing stays off for 30 s.
            this._suspicionCooldownUntil = time + 30f;
            return false;
        }

        int num2 = Mathf.Max(1, PirateDefinitions.GetHullRank(this._hullPrefabName));
        float num3 = ((!((Object)this._plugin == (Object)null)) ? Mathf.Clamp(this._plugin.ShipSpeedMultiplier.Value, 0.1f, 3f) : 1f);
        float num4 = Mathf.Max(1f, GetHullBaseSpeed(num2) * num3 * SuspiciousSpeedFraction);
        // Extrapolation is capped at 40 s since the last fix, and the intercept is refined twice
        // with travel time capped at 20 s.
        float num5 = Mathf.Min(time - this._heardAt, 40f);
        Vector3 val2 = this._heardPosition + this._heardVelocity * num5;
        for (int i = 0; i < 2; i++) {
            Vector3 val3 = val2 - base.transform.position;
            val3.y = 0f;
            float num6 = Mathf.Min(val3.magnitude / num4, 20f);
            val2 = this._heardPosition + this._heardVelocity * (num5 + num6);
        }

        Vector3 val4 = val2 - base.transform.position;
        val4.y = 0f;
        if (val4.sqrMagnitude > 1f) {
            this._patrolDirection = val4.normalized;
        }

        this._nextPatrolTurn = time + UnityEngine.Random.Range(4f, 8f);
        return true;
    }

    private void EndSuspicion(string reason) {
        if (this._suspicious) {
            this._suspicious = false;
            this._heardShip = null;
            this._heardAt = -1f;
            this._nextHearingFix = 0f;
            this._plugin?.LogVerbose("Pirate ship stopped investigating: " + reason + ".");
        }
    }

    private void LoseTarget() {
        if (this._retreating) {
            return;
        }
        if (this.HasCombatTarget() || this._movementMode != PirateMovementMode.Search) {
            this._plugin?.LogVerbose("Pirate ship lost its combat target and returned to Search mode.");
        }
        this.ReleaseBoardingTargetReservation();
        this.EndAbandonedShipHunt(null);
        // A ship that lost a player (not a pirate) lingers in search for 5 s.
        if ((Object)this._target != (Object)null && (Object)this._pirateTarget == (Object)null) {
            this._searchLingerUntil = Time.time + 5f;
        }
        this._attackStartedAt = -1f;
        this._lastLandedHitAt = -1f;
        this._giveUpClosestDistance = -1f;
        this._target = null;
        this._playerShipEncounterGraceUntil = -1f;
        this._pirateTarget = null;
        this._provokedByPlayer = false;
        this._targetShip = null;
        this._targetShipBody = null;
        this._pursuitStartedAt = -1f;
        this._lastEscapeDistance = -1f;
        this._escapeIncreasingSince = -1f;
        this.SetMovementMode(PirateMovementMode.Search, false);
    }

    private void CacheHullWearNTear() {
        if ((Object)this._hullWearNTear != (Object)null) {
            return;
        }
        Component[] componentsInChildren = ((Component)this).GetComponentsInChildren<Component>(true);
        foreach (Component val in componentsInChildren) {
            // WearNTear is matched by type name and read through reflection; the method and fields
            // may be null when absent.
            if (!((Object)val == (Object)null) && !(val.GetType().Name != "WearNTear")) {
                this._hullWearNTear = val;
                Type type = val.GetType();
                this._wearHealthPercentageMethod = type.GetMethod("GetHealthPercentage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                this._wearCurrentHealthField = type.GetField("m_health", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                this._wearMaxHealthField = type.GetField("m_healthMax", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                break;
            }
        }
    }

    private void UpdateHullHealthSample() {
        if (!(Time.time < this._nextHullHealthSample)) {
            this._nextHullHealthSample = Time.time + this.GetLoadScaledShipCadence(0.25f);
            this.CacheHullWearNTear();
            if ((Object)this._hullWearNTear == (Object)null) {
                this._cachedHullHealthFraction = 1f;
                return;
            }

            try {
                if (this._wearHealthPercentageMethod != null) {
                    object obj = this._wearHealthPercentageMethod.Invoke(this._hullWearNTear, null);
                    if (obj is float) {
                        float num = (float)obj;
                        this._cachedHullHealthFraction = Mathf.Clamp01(num);
                        return;
                    }

                    if (obj != null) {
                        this._cachedHullHealthFraction = Mathf.Clamp01(Convert.ToSingle(obj));
                        return;
                    }
                }

                // This fallback is used when the method is absent or returned null. A max health
                // of 0.001 or less leaves the previous fraction unchanged.
                if (this._wearCurrentHealthField != null && this._wearMaxHealthField != null) {
                    float num2 = Convert.ToSingle(this._wearCurrentHealthField.GetValue(this._hullWearNTear));
                    float num3 = Convert.ToSingle(this._wearMaxHealthField.GetValue(this._hullWearNTear));
                    if (num3 > 0.001f) {
                        this._cachedHullHealthFraction = Mathf.Clamp01(num2 / num3);
                    }
                }
            } catch (Exception ex) {
                // On any failure the hull is treated as full health.
                this._cachedHullHealthFraction = 1f;
                this._plugin?.LogVerbose("Pirate hull health lookup failed: " + ex.Message);
            }
        }
    }

    private void RefreshFleetPeakState() {
        if (this._fleetId <= 0) {
            return;
        }
        HashSet<PirateShipController> fleetMembers = PirateShipController.GetFleetMembers(this._fleetId);
        if (fleetMembers == null || fleetMembers.Count == 0) {
            return;
        }
        int num = 0;
        int num2 = 0;
        foreach (PirateShipController item in fleetMembers) {
            if (!((Object)item == (Object)null) && !item._sinking) {
                num++;
                num2 = Mathf.Max(num2, Mathf.Max(1, PirateDefinitions.GetHullRank(item._hullPrefabName)));
            }
        }

        // Peak membership and peak hull rank only ever increase for a fleet.
        if (!PirateShipController.FleetPeakMembers.TryGetValue(this._fleetId, out var value) || num > value) {
            PirateShipController.FleetPeakMembers[this._fleetId] = num;
        }

        if (!PirateShipController.FleetPeakHullRank.TryGetValue(this._fleetId, out var value2) || num2 > value2) {
            PirateShipController.FleetPeakHullRank[this._fleetId] = num2;
        }
    }

    private void ReportFleetShipLost() {
        if (this._fleetLossReported || this._fleetId <= 0) {
            return;
        }
        // Each ship reports its loss at most once.
        this._fleetLossReported = true;
        this.RefreshFleetPeakState();
        PirateShipController.FleetLostMembers.TryGetValue(this._fleetId, out var value);
        PirateShipController.FleetLostMembers[this._fleetId] = value + 1;
        int num = Mathf.Max(1, PirateDefinitions.GetHullRank(this._hullPrefabName));
        PirateShipController.FleetPeakHullRank.TryGetValue(this._fleetId, out var value2);
        // Only losing a ship of peak rank, with no other active ship of that rank left, marks the
        // strongest ship as lost.
        if (num < value2) {
            return;
        }
        bool flag = false;
        HashSet<PirateShipController> fleetMembers = PirateShipController.GetFleetMembers(this._fleetId);
        if (fleetMembers != null) {
            foreach (PirateShipController item in fleetMembers) {
                if (!((Object)item == (Object)null) && !((Object)item == (Object)this) && !item._sinking && !item._retreating && Mathf.Max(1, PirateDefinitions.GetHullRank(item._hullPrefabName)) >= value2) {
                    flag = true;
                    break;
                }
            }
        }

        if (!flag) {
            PirateShipController.FleetStrongestShipLost.Add(this._fleetId);
        }
    }

    /// <summary>
    /// Morale starts at BattleRetreatRejoinRadius and loses points for low hull, a lost captain,
    /// crew deaths, fleet losses and a lost flagship; the result is clamped between 0 and that
    /// start value.
    /// </summary>
    private float CalculateMorale() {
        float num = BattleRetreatRejoinRadius;
        float num2 = Mathf.Clamp01(this._cachedHullHealthFraction);
        if (num2 <= RetreatSpeedFactor) {
            num -= 10f;
        }
        if (num2 <= 0.5f) {
            num -= 15f;
        }
        if (this._captainKilled || (Object)this._captain == (Object)null || ((Character)this._captain).IsDead()) {
            num -= 20f;
        }
        int num3 = ((this._expectedCrewCount > 0) ? this._expectedCrewCount : this._crew.Count);
        int num4 = Mathf.Clamp(this._historicalCrewDeaths, 0, Mathf.Max(0, num3));
        if (num3 > 0) {
            // Crew deaths cost up to 60 points in proportion; for example, 2 of 8 dead costs 15.
            num -= 60f * (float)num4 / (float)num3;
        }
        if (this._fleetId > 0) {
            this.RefreshFleetPeakState();
            PirateShipController.FleetLostMembers.TryGetValue(this._fleetId, out var value);
            num -= (float)value * 20f;
            if (PirateShipController.FleetStrongestShipLost.Contains(this._fleetId)) {
                num -= 30f;
            }

            PirateShipController.FleetPeakMembers.TryGetValue(this._fleetId, out var value2);
            // Outside pirate battles, losing at least half of the peak fleet costs 25 more points;
            // for example, 2 lost of a peak of 4.
            if (!this._pirateBattle && value2 >= 2 && value * 2 >= value2) {
                num -= 25f;
            }
        }

        return Mathf.Clamp(num, 0f, BattleRetreatRejoinRadius);
    }
}
