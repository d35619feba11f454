/*
 * Installs Harmony prefixes, postfixes and finalizers on game classes so that pirate-marked ships,
 * crew, ship storage and loot behave differently from ordinary ones, and it holds the static state
 * those hooks share. Apply looks up each target by reflection and patches it inside a try block,
 * so a missing or changed game method only loses its own feature. CreateObjectPostfix rebuilds
 * pirate components such as PirateShipController and PirateCrewAnchor from ZDO flags like
 * AtlasPirateShip and AtlasPirateCrew, and the other hooks test those markers before changing
 * anything. Damage hooks record who hit pirate crew and hulls, either owner-side in RPC_Damage or,
 * when that patch failed, in Damage. The drop hooks share a depth counter so item drops created
 * inside a pirate death or ragdoll loot call are tagged to float, and the audio hooks share queues
 * and a voice list that throttle pirate sound effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AtlasPirateShips
{
    /// <summary>
    /// Static only: every hook and field is shared by all patched instances, and this state lasts
    /// as long as the process; Apply clears only the audio part.
    /// </summary>
    internal static class PirateHarmonyPatches
    {
        /// <summary>
        /// Covers public and non-public, instance and static members, so lookups find private game
        /// methods and fields as well as this class's own private hook methods.
        /// </summary>
        private const BindingFlags AllFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// Set in Apply to WearNTear's m_healthMax field, or to m_health when that is absent; while
        /// it is null, GetWearNTearMaximumHealth returns 0, which turns off the per-hit damage cap.
        /// </summary>
        private static FieldInfo WearNTearMaxHealthField;
        /// <summary>
        /// Guards RegisterConsoleCommandsPostfix so the commands are created once even though the
        /// postfix runs on every Terminal.InitTerminal call; it is reset to false when registration
        /// throws, so a later call tries again.
        /// </summary>
        private static bool ConsoleCommandsRegistered;
        /// <summary>
        /// True once Character.RPC_Damage is patched; PirateCrewDamagePrefix then stops recording
        /// damage sources itself, so the owner-side prefix records each hit and it is not recorded
        /// twice.
        /// </summary>
        private static bool PirateCrewRpcDamagePatched;
        /// <summary>
        /// The same switch for hulls: with WearNTear.RPC_Damage patched, PirateHullDamagePrefix
        /// leaves source recording to PirateHullRpcDamagePrefix.
        /// </summary>
        private static bool PirateHullRpcDamagePatched;
        /// <summary>
        /// Nesting count of drop contexts opened by the CharacterDrop.OnDeath and Ragdoll.SpawnLoot
        /// prefixes and closed by their finalizers; PirateItemDropAwakePostfix tags each ItemDrop
        /// created while it is above zero.
        /// </summary>
        private static int PirateDropContextDepth;

        /// <summary>
        /// Length of the sliding window for counting pirate sound starts; with the two limits
        /// below, at most 5 pirate sounds, and 1 start of any one sound key, are admitted per 0.35
        /// s.
        /// </summary>
        private const float PirateAudioBurstWindowSeconds = 0.35f;
        private const int PirateAudioGlobalStartsPerWindow = 5;
        private const int PirateAudioSameSoundStartsPerWindow = 1;
        /// <summary>
        /// Caps on pirate voices tracked as playing at once: 10 in total and 2 per sound key.
        /// </summary>
        private const int PirateAudioMaxConcurrentVoices = 10;
        private const int PirateAudioMaxConcurrentSameSound = 2;
        /// <summary>
        /// A voice whose AudioSources were not found counts as finished 2.5 s after it started.
        /// </summary>
        private const float PirateAudioVoiceFallbackLifetimeSeconds = 2.5f;
        /// <summary>
        /// A new pirate sound may replace a playing voice only when it is more than 8 m nearer the
        /// listener than that voice and the voice is at least 0.35 s old; near-equal distances
        /// therefore never cause a swap.
        /// </summary>
        private const float PirateAudioReplacementDistanceBias = 8f;
        private const float PirateAudioMinimumVoiceAgeBeforeReplacement = 0.35f;
        /// <summary>
        /// Radius passed to PirateCrewAnchor.IsDetachedAudioFromPirate when a sound has no
        /// PirateCrewAnchor parent, so an effect spawned unparented close to a pirate still counts
        /// as pirate audio.
        /// </summary>
        private const float PirateDetachedAudioAttributionRadius = 4.5f;
        /// <summary>
        /// Factor applied in PirateProjectileSetupPostfix to the gravity of Fuling spear
        /// projectiles from pirate crew; Warlock projectiles use the configured multiplier instead.
        /// </summary>
        private const float PirateFulingSpearGravityMultiplier = 0.35f;
        /// <summary>
        /// Seconds that GetCachedShipboardMeleeColliders reuses a ship's collider list before
        /// rebuilding it.
        /// </summary>
        private const float ShipboardMeleeColliderCacheSeconds = 8f;

        /// <summary>
        /// Set the first time PirateMonsterAIUpdateTargetPostfix throws; after that the postfix
        /// returns at once for the rest of the session and does not fail on every AI update.
        /// </summary>
        private static bool _hullTargetingBroken;

        /// <summary>
        /// These reflection handles are resolved once when the class loads and any of them may be
        /// null; Apply skips each patch whose handle is missing.
        /// </summary>
        private static readonly FieldInfo ShipSpeedField = AccessTools.Field(typeof(Ship), "m_speed");
        private static readonly FieldInfo AttackCharacterField = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo ProjectileOwnerField = AccessTools.Field(typeof(Projectile), "m_owner");
        /// <summary>
        /// Takes the first float field named m_gravity or m_gravityMultiplier, ignoring case; null
        /// disables gravity tuning in PirateProjectileSetupPostfix.
        /// </summary>
        private static readonly FieldInfo ProjectileGravityField = typeof(Projectile).GetFields(AllFlags)
            .FirstOrDefault(field => field.FieldType == typeof(float)
                && (field.Name.Equals("m_gravity", StringComparison.OrdinalIgnoreCase)
                    || field.Name.Equals("m_gravityMultiplier", StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// Start times of admitted pirate sounds in Time.unscaledTime, oldest first, so expired
        /// entries leave from the front of the queue.
        /// </summary>
        private static readonly Queue<float> PirateAudioStarts = new Queue<float>();
        /// <summary>
        /// Per-sound start queues keyed by prefab name, ignoring case; a key stays once added and
        /// its queue is only trimmed.
        /// </summary>
        private static readonly Dictionary<string, Queue<float>> PirateAudioStartsBySound = new Dictionary<string, Queue<float>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Pirate voices admitted by the ZSFX prefix and recorded by the postfix;
        /// PrunePirateAudioVoices removes them once their sources stop.
        /// </summary>
        private static readonly List<PirateAudioVoice> PirateAudioVoices = new List<PirateAudioVoice>();
        /// <summary>
        /// Collider lists keyed by Ship instance ID; each entry also keeps the Ship reference so a
        /// reused ID is detected.
        /// </summary>
        private static readonly Dictionary<int, ShipboardMeleeColliderCache> ShipboardMeleeColliderCaches = new Dictionary<int, ShipboardMeleeColliderCache>();
        /// <summary>
        /// Accessors for the private m_nview of ShipControlls and Container, used by the helm and
        /// storage request prefixes to check network ownership.
        /// </summary>
        private static readonly AccessTools.FieldRef<ShipControlls, ZNetView> ShipControllsView = AccessTools.FieldRefAccess<ShipControlls, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerView = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

        /// <summary>
        /// True when Apply patched the Interact method of a ship control type, or of Ship itself
        /// when no control type exists; it is exposed so other code can tell whether pirate ships
        /// are locked against use.
        /// </summary>
        internal static bool ControlsBlocked { get; private set; }

        /// <summary>
        /// Set only after the physics prefix and postfix were both attached to
        /// Ship.CustomFixedUpdate.
        /// </summary>
        internal static bool ShipPhysicsPostfixPatched { get; private set; }

        /// <summary>
        /// Call once per Harmony instance. Each target is found by reflection and patched inside a
        /// try block, so a failure logs a warning and the remaining patches still go in. Several
        /// patches set static flags here that change how other hooks behave, such as the two
        /// RPC_Damage flags and ControlsBlocked.
        /// </summary>
        internal static void Apply(Harmony harmony, ManualLogSource log)
        {
            // Builds a HarmonyMethod from a private static method of this class by name; nameof
            // keeps the callers tied to real methods.
            HarmonyMethod Hook(string methodName)
            {
                return new HarmonyMethod(typeof(PirateHarmonyPatches).GetMethod(methodName, AllFlags));
            }

            bool foundControlType = false;
            bool patchedControls = false;
            bool patchedShip = false;
            // Tries the two control type spellings first and Ship last; FindTypeQuietly lets a
            // missing control type be skipped without an error, while Ship is referenced directly.
            foreach (string typeName in new string[] { "ShipControlls", "ShipControls", "Ship" })
            {
                Type type = typeName == "Ship" ? typeof(Ship) : FindTypeQuietly(typeName);
                if (type == null)
                {
                    continue;
                }
                // Only control types count as found, so ControlsBlocked can tell whether a control
                // type exists at all.
                if (typeName != "Ship")
                {
                    foundControlType = true;
                }
                // Every bool-returning Interact overload gets the same prefix, so each overload is
                // blocked on pirate ships.
                foreach (MethodInfo method in GetBoolInteractMethods(type))
                {
                    try
                    {
                        harmony.Patch(method, prefix: Hook(nameof(ShipPartInteractPrefix)));
                        if (typeName == "Ship")
                        {
                            patchedShip = true;
                        }
                        else
                        {
                            patchedControls = true;
                        }
                        log.LogInfo("Blocked pirate interactions at " + typeName + ".Interact.");
                    }
                    catch (Exception ex)
                    {
                        log.LogWarning("Could not patch " + typeName + ".Interact: " + ex.Message);
                    }
                }
            }

            // Ship storage uses the same prefix; ShipPartInteractPrefix looks for a parent pirate
            // Ship, so containers elsewhere open as usual.
            Type containerType = AccessTools.TypeByName("Container");
            if (containerType != null)
            {
                foreach (MethodInfo method in GetBoolInteractMethods(containerType))
                {
                    try
                    {
                        harmony.Patch(method, prefix: Hook(nameof(ShipPartInteractPrefix)));
                    }
                    catch (Exception ex)
                    {
                        log.LogWarning("Could not patch ship storage interaction: " + ex.Message);
                    }
                }
            }

            // When a control type exists, only a patched control Interact counts and a
            // Ship.Interact patch alone does not; with no control type at all, the Ship patch
            // decides.
            ControlsBlocked = foundControlType ? patchedControls : patchedShip;
            if (!ControlsBlocked)
            {
                log.LogWarning("No ship control interaction could be patched. Pirate spawning is disabled to keep ships unusable.");
            }

            // Selects the CreateObject overload that returns a GameObject and takes a ZDO first,
            // matching the __0 parameter of CreateObjectPostfix.
            MethodInfo createObject = typeof(ZNetScene).GetMethods(AllFlags)
                .Where(method => method.Name == "CreateObject" && method.ReturnType == typeof(GameObject))
                .FirstOrDefault(method => method.GetParameters().Length != 0 && method.GetParameters()[0].ParameterType == typeof(ZDO));
            if (createObject != null)
            {
                try
                {
                    harmony.Patch(createObject, postfix: Hook(nameof(CreateObjectPostfix)));
                    log.LogInfo("Patched network object creation for pirate markers.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch ZNetScene.CreateObject: " + ex.Message);
                }
            }

            // Lets the debug-fly postfix hide pirate ships from the local player's standing-ship
            // result.
            MethodInfo standingOnShip = AccessTools.Method(typeof(Character), "GetStandingOnShip", Type.EmptyTypes);
            if (standingOnShip != null)
            {
                try
                {
                    harmony.Patch(standingOnShip, postfix: Hook(nameof(DebugFlyStandingOnPirateShipPostfix)));
                    log.LogInfo("Patched debug-fly standing-ship detection for pirate camera stability.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch debug-fly pirate standing-ship detection: " + ex.Message);
                }
            }

            // Postfix on the ship trigger: any collider carrying a Player that enters reports the
            // ship to PirateReflection.TrackShipOccupancy.
            MethodInfo triggerEnter = AccessTools.Method(typeof(Ship), "OnTriggerEnter", new Type[] { typeof(Collider) });
            if (triggerEnter != null)
            {
                try
                {
                    harmony.Patch(triggerEnter, postfix: Hook(nameof(ShipTriggerEnterPostfix)));
                    log.LogInfo("Patched Ship.OnTriggerEnter for multiplayer ship-occupancy tracking.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch Ship.OnTriggerEnter; remote players' ships may not be detected by the host: " + ex.Message);
                }
            }
            else
            {
                log.LogWarning("Ship.OnTriggerEnter was not found; remote players' ships may not be detected by the host.");
            }

            // The prefix skips Ship.UpdateOwner for pirate ships, so vanilla ownership transfer
            // never runs for them.
            MethodInfo updateOwner = AccessTools.Method(typeof(Ship), "UpdateOwner");
            if (updateOwner != null)
            {
                try
                {
                    harmony.Patch(updateOwner, prefix: Hook(nameof(PirateShipUpdateOwnerPrefix)));
                    log.LogInfo("Patched Ship.UpdateOwner so pirate ships are never handed to a player aboard.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch Ship.UpdateOwner; a player without the mod who boards a pirate ship may take it over: " + ex.Message);
                }
            }

            // Both the method and m_speed are needed, because the sail prefix overwrites m_speed
            // and the postfix writes it back.
            MethodInfo updateSail = AccessTools.Method(typeof(Ship), "UpdateSail", new Type[] { typeof(float) });
            if (updateSail != null && ShipSpeedField != null)
            {
                try
                {
                    harmony.Patch(updateSail, prefix: Hook(nameof(PirateSailVisualPrefix)), postfix: Hook(nameof(PirateSailVisualPostfix)));
                    log.LogInfo("Patched pirate sail visuals to follow AI Slow/Half/Full modes.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch Ship.UpdateSail for pirate sail visuals: " + ex.Message);
                }
            }
            else
            {
                log.LogWarning("Ship.UpdateSail or Ship.m_speed was not found; pirate sails may remain furled.");
            }

            // The UpdateSailSize postfix reapplies pirate sail appearance after each vanilla
            // resize.
            MethodInfo updateSailSize = AccessTools.Method(typeof(Ship), "UpdateSailSize");
            if (updateSailSize != null)
            {
                try
                {
                    harmony.Patch(updateSailSize, postfix: Hook(nameof(PirateSailAppearancePostfix)));
                    log.LogInfo("Patched Ship.UpdateSailSize to keep pirate faction sails applied.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch Ship.UpdateSailSize for pirate faction sails: " + ex.Message);
                }
            }

            // The prefix and postfix bracket vanilla ship physics, so PirateShipController
            // captures state before it and corrects afterwards; ShipPhysicsPostfixPatched is set
            // only when this succeeds.
            MethodInfo customFixedUpdate = AccessTools.Method(typeof(Ship), "CustomFixedUpdate", new Type[] { typeof(float) });
            if (customFixedUpdate != null)
            {
                try
                {
                    harmony.Patch(customFixedUpdate, prefix: Hook(nameof(PirateShipPhysicsPrefix)), postfix: Hook(nameof(PirateShipPhysicsPostfix)));
                    ShipPhysicsPostfixPatched = true;
                    log.LogInfo("Patched Ship.CustomFixedUpdate for pirate post-physics overspeed correction.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch Ship.CustomFixedUpdate overspeed correction; primary controller propulsion remains active: " + ex.Message);
                }
            }
            else
            {
                log.LogWarning("Ship.CustomFixedUpdate(float) was not found; primary controller propulsion remains active without the extra overspeed correction.");
            }

            // Matches the Setup overload whose first two parameters are Character and Vector3,
            // which the prefix receives as owner __0 and velocity __1 by ref.
            MethodInfo projectileSetup = typeof(Projectile).GetMethods(AllFlags)
                .FirstOrDefault(method => method.Name == "Setup" && method.GetParameters().Length >= 2
                    && method.GetParameters()[0].ParameterType == typeof(Character)
                    && method.GetParameters()[1].ParameterType == typeof(Vector3));
            if (projectileSetup != null)
            {
                try
                {
                    harmony.Patch(projectileSetup, prefix: Hook(nameof(PirateProjectileSetupPrefix)), postfix: Hook(nameof(PirateProjectileSetupPostfix)));
                    log.LogInfo("Patched pirate Surtling/Frysling/Warlock projectile tuning.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch Projectile.Setup for pirate projectile velocity: " + ex.Message);
                }
            }

            // The OnHit prefix reads the projectile owner through ProjectileOwnerField, so it is
            // not installed when that field is missing.
            MethodInfo projectileOnHit = typeof(Projectile).GetMethods(AllFlags)
                .FirstOrDefault(method => method.Name == "OnHit" && method.GetParameters().Length >= 1
                    && method.GetParameters()[0].ParameterType == typeof(Collider));
            if (projectileOnHit != null && ProjectileOwnerField != null)
            {
                try
                {
                    harmony.Patch(projectileOnHit, prefix: Hook(nameof(PirateProjectileOnHitPrefix)));
                    log.LogInfo("Patched pirate projectile alliance-aware collision suppression.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch Projectile.OnHit for pirate alliance-aware collision suppression: " + ex.Message);
                }
            }

            // Clearing the shared audio state before patching means a repeated Apply starts with
            // empty queues and no tracked voices.
            MethodInfo zsfxPlay = AccessTools.Method(typeof(ZSFX), "Play");
            if (zsfxPlay != null)
            {
                try
                {
                    PirateAudioStarts.Clear();
                    PirateAudioStartsBySound.Clear();
                    PirateAudioVoices.Clear();
                    harmony.Patch(zsfxPlay, prefix: Hook(nameof(PirateZSFXPlayPrefix)), postfix: Hook(nameof(PirateZSFXPlayPostfix)));
                    log.LogInfo("Patched pirate-local ZSFX start-rate and concurrent-voice limiting for large battles.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch ZSFX.Play for pirate audio burst limiting: " + ex.Message);
                }
            }

            MethodInfo initTerminal = AccessTools.Method(typeof(Terminal), "InitTerminal");
            if (initTerminal != null)
            {
                try
                {
                    harmony.Patch(initTerminal, postfix: Hook(nameof(RegisterConsoleCommandsPostfix)));
                    log.LogInfo("Patched Terminal.InitTerminal for pirate debug commands.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not register pirate debug commands: " + ex.Message);
                }
            }

            // All WearNTear hooks sit under this check; each hook maps a WearNTear piece to its
            // Ship with GetComponentInParent.
            Type wearNTearType = AccessTools.TypeByName("WearNTear");
            if (wearNTearType != null)
            {
                // m_healthMax is tried first and m_health second; the damage cap treats whichever
                // value it reads as the hull's maximum health.
                WearNTearMaxHealthField = wearNTearType.GetField("m_healthMax", AllFlags) ?? wearNTearType.GetField("m_health", AllFlags);

                MethodInfo damage = wearNTearType.GetMethods(AllFlags)
                    .FirstOrDefault(method => method.Name == "Damage" && method.GetParameters().Length == 1
                        && method.GetParameters()[0].ParameterType == typeof(HitData));
                if (damage != null)
                {
                    try
                    {
                        harmony.Patch(damage, prefix: Hook(nameof(PirateHullDamagePrefix)));
                        log.LogInfo("Patched pirate hull alliance-aware friendly-fire protection.");
                    }
                    catch (Exception ex)
                    {
                        log.LogWarning("Could not patch pirate hull alliance-aware friendly-fire protection: " + ex.Message);
                    }
                }
                else
                {
                    log.LogWarning("WearNTear.Damage(HitData) was not found; allied pirate crew friendly fire may affect hulls.");
                }

                // RPC_Damage(long, HitData) is the owner-side handler; once it is patched, hull
                // hit sources are recorded there and not in the Damage prefix.
                MethodInfo rpcDamage = wearNTearType.GetMethods(AllFlags)
                    .FirstOrDefault(method => method.Name == "RPC_Damage" && method.GetParameters().Length == 2
                        && method.GetParameters()[0].ParameterType == typeof(long)
                        && method.GetParameters()[1].ParameterType == typeof(HitData));
                if (rpcDamage != null)
                {
                    try
                    {
                        harmony.Patch(rpcDamage, prefix: Hook(nameof(PirateHullRpcDamagePrefix)));
                        PirateHullRpcDamagePatched = true;
                        log.LogInfo("Patched owner-side WearNTear.RPC_Damage for multiplayer pirate hull kill-credit tracking.");
                    }
                    catch (Exception ex)
                    {
                        log.LogWarning("Could not patch owner-side pirate hull damage attribution; using source-side fallback: " + ex.Message);
                    }
                }
                else
                {
                    log.LogWarning("WearNTear.RPC_Damage(long, HitData) was not found; pirate hull player-credit tracking will use the source-side fallback.");
                }

                // The Destroy overload with a leading HitData is preferred so the controller
                // receives the killing hit; the parameterless overload is patched only when that
                // one is missing, and then passes null.
                MethodInfo destroyWithHit = wearNTearType.GetMethods(AllFlags)
                    .FirstOrDefault(method => method.Name == "Destroy" && method.GetParameters().Length >= 1
                        && method.GetParameters()[0].ParameterType == typeof(HitData));
                MethodInfo destroyWithoutHit = wearNTearType.GetMethods(AllFlags)
                    .FirstOrDefault(method => method.Name == "Destroy" && method.GetParameters().Length == 0);
                if (destroyWithHit != null)
                {
                    try
                    {
                        harmony.Patch(destroyWithHit, prefix: Hook(nameof(PirateHullDestroyWithHitPrefix)));
                        log.LogInfo("Patched WearNTear.Destroy(HitData) so lethal pirate hull damage enters the Atlas wreck sequence.");
                    }
                    catch (Exception ex)
                    {
                        log.LogWarning("Could not patch pirate hull lethal-damage handling: " + ex.Message);
                    }
                }
                else if (destroyWithoutHit != null)
                {
                    try
                    {
                        harmony.Patch(destroyWithoutHit, prefix: Hook(nameof(PirateHullDestroyWithoutHitPrefix)));
                        log.LogInfo("Patched WearNTear.Destroy() fallback so lethal pirate hull damage enters the Atlas wreck sequence.");
                    }
                    catch (Exception ex)
                    {
                        log.LogWarning("Could not patch pirate hull lethal-damage fallback: " + ex.Message);
                    }
                }
                else
                {
                    log.LogWarning("WearNTear.Destroy was not found; lethal pirate hull hits may use vanilla destruction instead of the Atlas wreck sequence.");
                }
            }

            Type baseAIType = AccessTools.TypeByName("BaseAI");
            if (baseAIType != null)
            {
                // Two IsEnemy forms are patched: the instance method, whose AI component gives the
                // first character, and the static two-character form.
                MethodInfo instanceIsEnemy = baseAIType.GetMethods(AllFlags)
                    .FirstOrDefault(method => method.Name == "IsEnemy" && !method.IsStatic && method.ReturnType == typeof(bool)
                        && method.GetParameters().Length == 1
                        && method.GetParameters()[0].ParameterType == typeof(Character));
                if (instanceIsEnemy != null)
                {
                    try
                    {
                        harmony.Patch(instanceIsEnemy, postfix: Hook(nameof(PirateIsEnemyInstancePostfix)));
                        log.LogInfo("Patched pirate crew instance enemy checks.");
                    }
                    catch (Exception ex)
                    {
                        log.LogWarning("Could not patch BaseAI.IsEnemy(Character): " + ex.Message);
                    }
                }

                MethodInfo staticIsEnemy = baseAIType.GetMethods(AllFlags)
                    .FirstOrDefault(method => method.Name == "IsEnemy" && method.IsStatic && method.ReturnType == typeof(bool)
                        && method.GetParameters().Length == 2
                        && method.GetParameters()[0].ParameterType == typeof(Character)
                        && method.GetParameters()[1].ParameterType == typeof(Character));
                if (staticIsEnemy != null)
                {
                    try
                    {
                        harmony.Patch(staticIsEnemy, postfix: Hook(nameof(PirateIsEnemyStaticPostfix)));
                        log.LogInfo("Patched pirate crew static enemy checks.");
                    }
                    catch (Exception ex)
                    {
                        log.LogWarning("Could not patch BaseAI.IsEnemy(Character, Character): " + ex.Message);
                    }
                }
            }

            Type monsterAIType = AccessTools.TypeByName("MonsterAI");
            if (monsterAIType != null)
            {
                // The UpdateTarget postfix is attached only after the UpdateAI prefix succeeds,
                // and a throw from either one ends up in the same catch.
                MethodInfo updateAI = monsterAIType.GetMethods(AllFlags)
                    .FirstOrDefault(method => method.Name == "UpdateAI" && method.ReturnType == typeof(bool)
                        && method.GetParameters().Length == 1
                        && method.GetParameters()[0].ParameterType == typeof(float));
                if (updateAI != null)
                {
                    try
                    {
                        harmony.Patch(updateAI, prefix: Hook(nameof(PirateMonsterAIUpdatePrefix)));
                        log.LogInfo("Patched pirate MonsterAI static-target suppression.");
                        MethodInfo updateTarget = AccessTools.Method(typeof(MonsterAI), "UpdateTarget");
                        if (updateTarget != null)
                        {
                            harmony.Patch(updateTarget, postfix: Hook(nameof(PirateMonsterAIUpdateTargetPostfix)));
                            log.LogInfo("Patched MonsterAI.UpdateTarget so pirates can fire at an abandoned boat.");
                        }
                    }
                    catch (Exception ex)
                    {
                        log.LogWarning("Could not patch pirate MonsterAI target suppression: " + ex.Message);
                    }
                }
            }

            // The prefix disables nearby ship colliders and the finalizer re-enables them, so they
            // come back even when DoMeleeAttack throws.
            MethodInfo meleeAttack = AccessTools.Method(typeof(Attack), "DoMeleeAttack", Type.EmptyTypes);
            if (meleeAttack != null && AttackCharacterField != null)
            {
                try
                {
                    harmony.Patch(meleeAttack, prefix: Hook(nameof(ShipboardPlayerMeleePrefix)), finalizer: Hook(nameof(ShipboardPlayerMeleeFinalizer)));
                    log.LogInfo("Patched player shipboard melee so the occupied ship geometry cannot block nearby pirate hits.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch shipboard player melee geometry bypass: " + ex.Message);
                }
            }
            else
            {
                log.LogWarning("Attack.DoMeleeAttack or Attack.m_character was not found; ship geometry may still obstruct close melee against pirate crew.");
            }

            // Damage(HitData) filters hits between allied pirates and, as the fallback, records
            // damage sources; when RPC_Damage below is patched, recording moves there.
            MethodInfo characterDamage = typeof(Character).GetMethods(AllFlags)
                .FirstOrDefault(method => method.Name == "Damage" && method.GetParameters().Length == 1
                    && method.GetParameters()[0].ParameterType == typeof(HitData));
            if (characterDamage != null)
            {
                try
                {
                    harmony.Patch(characterDamage, prefix: Hook(nameof(PirateCrewDamagePrefix)));
                    log.LogInfo("Patched pirate alliance-aware character damage and source-side fallback tracking.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch pirate crew character damage tracking: " + ex.Message);
                }
            }

            MethodInfo characterRpcDamage = typeof(Character).GetMethods(AllFlags)
                .FirstOrDefault(method => method.Name == "RPC_Damage" && method.GetParameters().Length == 2
                    && method.GetParameters()[0].ParameterType == typeof(long)
                    && method.GetParameters()[1].ParameterType == typeof(HitData));
            if (characterRpcDamage != null)
            {
                try
                {
                    harmony.Patch(characterRpcDamage, prefix: Hook(nameof(PirateCrewRpcDamagePrefix)));
                    PirateCrewRpcDamagePatched = true;
                    log.LogInfo("Patched owner-side Character.RPC_Damage for multiplayer pirate crew kill-credit tracking.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch owner-side pirate crew damage attribution; using source-side fallback: " + ex.Message);
                }
            }
            else
            {
                log.LogWarning("Character.RPC_Damage(long, HitData) was not found; pirate crew player-credit tracking will use the source-side fallback.");
            }

            // The prefix can veto an attack, and the postfix sees the returned success flag and
            // reports only attacks that started.
            MethodInfo startAttack = AccessTools.Method(typeof(Humanoid), "StartAttack", new Type[] { typeof(Character), typeof(bool) });
            if (startAttack != null)
            {
                try
                {
                    harmony.Patch(startAttack, prefix: Hook(nameof(PirateStartAttackPrefix)), postfix: Hook(nameof(PirateStartAttackPostfix)));
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch Humanoid.StartAttack for pirate battle music: " + ex.Message);
                }
            }

            MethodInfo eventMusic = AccessTools.Method(typeof(MusicMan), "HandleEventMusic", new Type[] { typeof(string) });
            if (eventMusic != null)
            {
                try
                {
                    // This hook belongs to PirateBattleMusic rather than this class, so it is
                    // built without the Hook helper.
                    harmony.Patch(eventMusic, prefix: new HarmonyMethod(typeof(PirateBattleMusic).GetMethod("HandleEventMusicPrefix", AllFlags)));
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch MusicMan.HandleEventMusic; pirate battle music is disabled: " + ex.Message);
                }
            }
            else
            {
                log.LogWarning("MusicMan.HandleEventMusic was not found; pirate battle music is disabled.");
            }

            // The prefix receives the first List<ZDO> argument and lets PirateShipController add
            // pirates to it before RemoveObjects acts on the lists.
            MethodInfo removeObjects = AccessTools.Method(typeof(ZNetScene), "RemoveObjects", new Type[] { typeof(List<ZDO>), typeof(List<ZDO>) });
            if (removeObjects != null)
            {
                try
                {
                    harmony.Patch(removeObjects, prefix: Hook(nameof(KeepNearbyPiratesLoadedPrefix)));
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch ZNetScene.RemoveObjects; distant pirates may be cleaned up early: " + ex.Message);
                }
            }
            else
            {
                log.LogWarning("ZNetScene.RemoveObjects was not found; distant pirates may be cleaned up early.");
            }

            // The helm and storage request RPCs are patched so that the owning game refuses
            // requests for pirate ships even when the requester's game lacks the Interact patches.
            MethodInfo requestControl = AccessTools.Method(typeof(ShipControlls), "RPC_RequestControl", new Type[] { typeof(long), typeof(long) });
            if (requestControl != null)
            {
                try
                {
                    harmony.Patch(requestControl, prefix: Hook(nameof(PirateHelmRequestPrefix)));
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch ShipControlls.RPC_RequestControl; players without the mod may steer pirate ships: " + ex.Message);
                }
            }

            MethodInfo requestOpen = AccessTools.Method(typeof(Container), "RPC_RequestOpen", new Type[] { typeof(long), typeof(long) });
            if (requestOpen != null)
            {
                try
                {
                    harmony.Patch(requestOpen, prefix: Hook(nameof(PirateStorageRequestPrefix)));
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch Container.RPC_RequestOpen; players without the mod may open pirate ship storage: " + ex.Message);
                }
            }

            // Runs before ZDOMan removes non-persistent ZDOs whose owner is gone, so
            // PirateOwnership can take over pirate ZDOs first.
            MethodInfo removeOrphans = AccessTools.Method(typeof(ZDOMan), "RemoveOrphanNonPersistentZDOS", Type.EmptyTypes);
            if (removeOrphans != null)
            {
                try
                {
                    harmony.Patch(removeOrphans, prefix: Hook(nameof(AdoptOrphanedPiratesPrefix)));
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch ZDOMan.RemoveOrphanNonPersistentZDOS; pirates will vanish when their player disconnects: " + ex.Message);
                }
            }

            MethodInfo setFloat = AccessTools.Method(typeof(ZSyncAnimation), "SetFloat", new Type[] { typeof(int), typeof(float) });
            if (setFloat != null)
            {
                try
                {
                    harmony.Patch(setFloat, prefix: Hook(nameof(PinnedPirateSpeedParameterPrefix)));
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch ZSyncAnimation.SetFloat; standing pirates may keep a walk animation: " + ex.Message);
                }
            }

            MethodInfo updateWalking = AccessTools.Method(typeof(Character), "UpdateWalking", new Type[] { typeof(float) });
            if (updateWalking != null)
            {
                try
                {
                    harmony.Patch(updateWalking, postfix: Hook(nameof(DeckWalkAnimationPostfix)));
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch Character.UpdateWalking; deck-walking boarders will slide without a walk animation: " + ex.Message);
                }
            }

            MethodInfo hoverName = AccessTools.Method(typeof(Character), "GetHoverName", Type.EmptyTypes);
            if (hoverName != null)
            {
                try
                {
                    harmony.Patch(hoverName, postfix: Hook(nameof(CaptainHoverNamePostfix)));
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch Character.GetHoverName; pirate captains keep their plain name: " + ex.Message);
                }
            }

            // Only the local player's death starts the recovery pause.
            MethodInfo playerOnDeath = AccessTools.Method(typeof(Player), "OnDeath", Type.EmptyTypes);
            if (playerOnDeath != null)
            {
                try
                {
                    harmony.Patch(playerOnDeath, postfix: Hook(nameof(PlayerOnDeathPostfix)));
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch Player.OnDeath for the death recovery pause: " + ex.Message);
                }
            }

            MethodInfo takeOff = AccessTools.Method(typeof(Character), "TakeOff", Type.EmptyTypes);
            if (takeOff != null)
            {
                try
                {
                    harmony.Patch(takeOff, prefix: Hook(nameof(AnchoredPirateTakeOffPrefix)));
                    log.LogInfo("Patched Character.TakeOff so deck-anchored flying pirate crew stay grounded.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch Character.TakeOff; flying pirate crew may jitter on deck: " + ex.Message);
                }
            }

            // The Character.OnDeath prefix writes AtlasPirateKilledByPlayer, which the
            // CharacterDrop.OnDeath and Ragdoll.Setup hooks below read.
            MethodInfo characterOnDeath = AccessTools.Method(typeof(Character), "OnDeath", Type.EmptyTypes);
            if (characterOnDeath != null)
            {
                try
                {
                    harmony.Patch(characterOnDeath, prefix: Hook(nameof(PirateCrewOnDeathPrefix)));
                    log.LogInfo("Patched pirate death-source tracking.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch pirate death/drop eligibility: " + ex.Message);
                }
            }

            // The prefix can skip drop generation entirely; the finalizer closes any drop context
            // the prefix opened, even if OnDeath throws.
            MethodInfo dropOnDeath = AccessTools.Method(typeof(CharacterDrop), "OnDeath", Type.EmptyTypes);
            if (dropOnDeath != null)
            {
                try
                {
                    harmony.Patch(dropOnDeath, prefix: Hook(nameof(PirateCharacterDropOnDeathPrefix)), finalizer: Hook(nameof(PirateCharacterDropOnDeathFinalizer)));
                    log.LogInfo("Patched pirate CharacterDrop.OnDeath for player-kill gating while preserving vanilla/modded drop generation.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch pirate CharacterDrop.OnDeath: " + ex.Message);
                }
            }

            // Any Setup overload with a CharacterDrop parameter is accepted, because the postfix
            // scans __args for it instead of relying on its position.
            MethodInfo ragdollSetup = typeof(Ragdoll).GetMethods(AllFlags)
                .FirstOrDefault(method => method.Name == "Setup"
                    && method.GetParameters().Any(parameter => parameter.ParameterType == typeof(CharacterDrop)));
            if (ragdollSetup != null)
            {
                try
                {
                    harmony.Patch(ragdollSetup, postfix: Hook(nameof(PirateRagdollSetupPostfix)));
                    log.LogInfo("Patched Ragdoll.Setup so player-earned pirate ragdolls retain the floating-loot marker.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch pirate Ragdoll.Setup loot handoff: " + ex.Message);
                }
            }
            else
            {
                log.LogWarning("Ragdoll.Setup(CharacterDrop, ...) was not found; delayed pirate ragdoll loot may not receive flotation.");
            }

            // Takes the first method named SpawnLoot whatever its parameters, since the hooks use
            // only the instance.
            MethodInfo spawnLoot = typeof(Ragdoll).GetMethods(AllFlags).FirstOrDefault(method => method.Name == "SpawnLoot");
            if (spawnLoot != null)
            {
                try
                {
                    harmony.Patch(spawnLoot, prefix: Hook(nameof(PirateRagdollSpawnLootPrefix)), finalizer: Hook(nameof(PirateRagdollSpawnLootFinalizer)));
                    log.LogInfo("Patched Ragdoll.SpawnLoot so delayed pirate creature drops receive flotation at creation time.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch pirate Ragdoll.SpawnLoot flotation context: " + ex.Message);
                }
            }
            else
            {
                log.LogWarning("Ragdoll.SpawnLoot was not found; delayed pirate ragdoll loot may not receive flotation.");
            }

            // ItemDrop.Awake runs for every item drop created; the postfix tags only those created
            // while PirateDropContextDepth is above zero.
            MethodInfo itemDropAwake = AccessTools.Method(typeof(ItemDrop), "Awake", Type.EmptyTypes);
            if (itemDropAwake != null)
            {
                try
                {
                    harmony.Patch(itemDropAwake, postfix: Hook(nameof(PirateItemDropAwakePostfix)));
                    log.LogInfo("Patched ItemDrop.Awake so vanilla/modded pirate death drops receive flotation without replacing CharacterDrop.");
                }
                catch (Exception ex)
                {
                    log.LogWarning("Could not patch ItemDrop.Awake for pirate loot flotation: " + ex.Message);
                }
            }
            else
            {
                log.LogWarning("ItemDrop.Awake was not found; player-earned pirate creature drops will remain vanilla but may not receive Atlas flotation tagging.");
            }
        }

        /// <summary>
        /// Postfix on Character.GetStandingOnShip; it acts only for the local player on a pirate
        /// ship, and the Player cast is needed because IsDebugFlying takes a Player, so every other
        /// case keeps the vanilla result.
        /// </summary>
        private static void DebugFlyStandingOnPirateShipPostfix(Character __instance, ref Ship __result)
        {
            if (__result == null || __instance == null || __instance != Player.m_localPlayer || !AtlasPirateShipsPlugin.IsPirateShip(__result))
            {
                return;
            }
            Player player = __instance as Player;
            if (player != null && AtlasPirateShipsPlugin.IsDebugFlying(player))
            {
                // While debug-flying, a pirate ship is never reported as the platform the player stands on.
                __result = null;
            }
        }

        /// <summary>
        /// Harmony passes OnTriggerEnter's Collider as __0; GetComponent looks only on the
        /// collider's own GameObject, so tracking needs the Player component right there.
        /// </summary>
        private static void ShipTriggerEnterPostfix(Ship __instance, Collider __0)
        {
            if (__instance != null && __0 != null && __0.GetComponent<Player>() != null)
            {
                PirateReflection.TrackShipOccupancy(__instance);
            }
        }

        /// <summary>
        /// Searches every loaded assembly with GetType(name, false), so a missing name gives null
        /// without an exception, and an assembly that throws is skipped. The name is matched as
        /// given, so a type inside a namespace needs its full name.
        /// </summary>
        private static Type FindTypeQuietly(string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) return null;

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    Type type = assemblies[i].GetType(typeName, false);
                    if (type != null) return type;
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Returns every Interact overload that returns bool, matching the ref bool __result of
        /// ShipPartInteractPrefix.
        /// </summary>
        private static IEnumerable<MethodInfo> GetBoolInteractMethods(Type type)
        {
            return type.GetMethods(AllFlags)
                .Where(method => method.Name == "Interact" && method.ReturnType == typeof(bool));
        }

        /// <summary>
        /// For a component whose parent Ship is a pirate ship, it sets the result to false and
        /// returns false, so Harmony skips Interact; anything else, including an instance that is
        /// not a Component, runs the game's code.
        /// </summary>
        private static bool ShipPartInteractPrefix(object __instance, ref bool __result)
        {
            Component component = __instance as Component;
            if (!AtlasPirateShipsPlugin.IsPirateShip(component == null ? null : component.GetComponentInParent<Ship>()))
            {
                return true;
            }

            __result = false;
            return false;
        }

        /// <summary>
        /// Postfix on network object creation, so it runs for each object a game instantiates from
        /// a ZDO, including objects from another owner's data; pirate components and settings are
        /// rebuilt here from ZDO flags.
        /// </summary>
        private static void CreateObjectPostfix(ZDO __0, GameObject __result)
        {
            ZDO zdo = __0;
            if (zdo == null || __result == null)
            {
                return;
            }

            // Runs before any pirate check, so every created object is offered to
            // RegisterSeaSerpentCandidate.
            AtlasPirateShipsPlugin.Instance?.RegisterSeaSerpentCandidate(__result);
            // Pirate ships and crew both get EnsureTransientPirateZdo before their components are
            // set up.
            if (zdo.GetBool("AtlasPirateShip", false) || zdo.GetBool("AtlasPirateCrew", false))
            {
                AtlasPirateShipsPlugin.EnsureTransientPirateZdo(zdo);
            }

            if (zdo.GetBool("AtlasPirateShip", false))
            {
                Ship ship = __result.GetComponent<Ship>();
                if (ship != null)
                {
                    AtlasPirateShipsPlugin.PreparePirateHull(ship);
                    PirateSailAppearance.Ensure(__result);
                    AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
                    // The fade needs the AtlasPirateSpawnFade flag and EnableSpawnFade, and its
                    // length is the config value clamped to 0.75–8 s, so a setting of 20 gives 8
                    // s.
                    if (zdo.GetBool("AtlasPirateSpawnFade", false) && plugin != null && plugin.EnableSpawnFade.Value)
                    {
                        PirateSpawnFade.Begin(__result, Mathf.Clamp(plugin.SpawnFadeDurationSeconds.Value, 0.75f, 8f));
                    }
                    // The controller is added only if missing, so a second call for the same
                    // object does not attach a second one.
                    if (__result.GetComponent<PirateShipController>() == null)
                    {
                        __result.AddComponent<PirateShipController>();
                    }
                }
            }

            if (zdo.GetBool("AtlasPirateCrew", false))
            {
                Character character = __result.GetComponent<Character>();
                if (character != null)
                {
                    // The faction string is normalised before the team is set; a missing key reads
                    // as an empty string.
                    PirateReflection.ConfigurePirateTeam(character, AtlasPirateShipsPlugin.NormalizePirateFaction(zdo.GetString("AtlasPirateFaction", string.Empty)));
                    AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
                    if (zdo.GetBool("AtlasPirateSpawnFade", false) && plugin != null && plugin.EnableSpawnFade.Value)
                    {
                        PirateSpawnFade.BeginCrew(__result, Mathf.Clamp(plugin.SpawnFadeDurationSeconds.Value, 0.75f, 8f));
                    }
                    else if (zdo.IsOwner())
                    {
                        // With no fade, the crew member becomes combat ready at once, and only the
                        // ZDO owner writes these flags.
                        zdo.Set("AtlasPirateSpawnFade", false);
                        zdo.Set("AtlasPirateCombatReady", true);
                    }

                    PirateCrewAnchor anchor = __result.GetComponent<PirateCrewAnchor>();
                    if (anchor == null)
                    {
                        anchor = __result.AddComponent<PirateCrewAnchor>();
                    }
                    // The anchor is initialised from network data each time, whether it was just
                    // added or already there; the slot defaults to 0 and the captain flag to
                    // false.
                    anchor.InitializeFromNetwork(zdo.GetInt("AtlasPirateCrewSlot", 0), zdo.GetBool("AtlasPirateCaptain", false));
                }
            }

            // Reward chest and loot flags are checked separately from the ship and crew flags, so
            // one object can match more than one branch.
            if (zdo.GetBool("AtlasPirateRewardChest", false))
            {
                PirateRewardChest.Configure(__result);
            }
            if (zdo.GetBool("AtlasPirateLoot", false))
            {
                PirateLootFloatMarker.Ensure(__result);
            }
        }

        /// <summary>
        /// Both physics hooks act only on ships with a PirateShipController; the prefix calls
        /// CaptureBeforeVanillaPhysics and the postfix CorrectAfterVanillaPhysics around the same
        /// CustomFixedUpdate call.
        /// </summary>
        private static void PirateShipPhysicsPrefix(Ship __instance)
        {
            PirateShipController controller = __instance == null ? null : __instance.GetComponent<PirateShipController>();
            if (controller is null)
            {
                return;
            }
            controller.CaptureBeforeVanillaPhysics();
        }

        private static void PirateShipPhysicsPostfix(Ship __instance)
        {
            PirateShipController controller = __instance == null ? null : __instance.GetComponent<PirateShipController>();
            if (controller is null)
            {
                return;
            }
            controller.CorrectAfterVanillaPhysics();
        }

        /// <summary>
        /// The flag is set before creation starts and cleared in the catch, so a failed
        /// registration is retried on the next InitTerminal. Each command checks for the plugin
        /// instance, for the local player where it needs one, and then CanUseDebugCommands before
        /// acting.
        /// </summary>
        private static void RegisterConsoleCommandsPostfix()
        {
            if (ConsoleCommandsRegistered)
            {
                return;
            }

            ConsoleCommandsRegistered = true;
            try
            {
                new Terminal.ConsoleCommand(
                    "pirates_spawn",
                    "Expire the local natural pirate encounter timer so the normal spawn system handles the next encounter.",
                    delegate(Terminal.ConsoleEventArgs args)
                    {
                        AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
                        Player player = Player.m_localPlayer;
                        if (plugin == null || player == null)
                        {
                            args.Context.AddString("Atlas Pirate Ships: no local player/world is ready.");
                            return;
                        }
                        if (!plugin.CanUseDebugCommands())
                        {
                            args.Context.AddString("Atlas Pirate Ships: this debug command requires the host or a server admin.");
                            return;
                        }
                        bool pendingRemote;
                        // expired is the number of ship timers affected; pendingRemote means the
                        // timer lives on another game and a request was sent there instead of
                        // being changed here.
                        int expired = plugin.TriggerNaturalSpawnTimerNow(player, out pendingRemote);
                        if (expired <= 0)
                        {
                            args.Context.AddString("Atlas Pirate Ships: no eligible occupied player ship (sail it, or be aboard in Ocean water).");
                            return;
                        }

                        if (pendingRemote)
                        {
                            args.Context.AddString("Atlas Pirate Ships: your sailing group's timer runs on another player's game; asked it to set the timer to 0 for " + expired + " sailing ship" + (expired == 1 ? "" : "s") + ". Normal natural-spawn logic will handle the encounter.");
                            return;
                        }

                        args.Context.AddString("Atlas Pirate Ships: natural encounter timer set to 0 for " + expired + " sailing ship" + (expired == 1 ? "" : "s") + ". Normal natural-spawn logic will handle the encounter.");
                    }, true);

                new Terminal.ConsoleCommand(
                    "pirates_spawn_random",
                    "Force-spawn an Atlas pirate ship using a random tier from 1 to 7.",
                    delegate(Terminal.ConsoleEventArgs args)
                    {
                        AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
                        Player player = Player.m_localPlayer;
                        if (plugin == null || player == null)
                        {
                            args.Context.AddString("Atlas Pirate Ships: no local player/world is ready.");
                            return;
                        }

                        if (!plugin.CanUseDebugCommands())
                        {
                            args.Context.AddString("Atlas Pirate Ships: this debug command requires the host or a server admin.");
                            return;
                        }

                        // Random.Range with int arguments excludes the upper bound, so this yields
                        // tiers 1 to 7.
                        int randomTier = UnityEngine.Random.Range(1, 8);
                        if (!plugin.DebugSpawnTier(player, randomTier, delegate(string message) { args.Context.AddString(message); }))
                        {
                            args.Context.AddString("Atlas Pirate Ships: random tier " + randomTier + " spawn failed. Move into/near Ocean water and try again.");
                        }
                    }, true);

                // Quick-spawn commands for testing each tier individually
                // (Tier 1 Raft, Tier 2 Karve, Tier 3 Longship, Tier 4-7 Drakkar).
                string[] forcedHullPrefabs = new string[] {
                    "Raft", "Karve", "VikingShip", "VikingShip_Ashlands", "VikingShip_Ashlands",
                    "VikingShip_Ashlands", "VikingShip_Ashlands"
                };
                // Display names for the same tiers, index by index; both arrays must keep the same
                // length and order because the loop reads them with one index.
                string[] forcedHulls = new string[] {
                    "Raft", "Karve", "Longship", "Drakkar", "Drakkar", "Drakkar", "Drakkar"
                };

                // forcedTier, the prefab, the display name and commandName are declared inside the
                // loop, so each command's delegate captures its own copies; one loop-wide variable
                // would make every command use the last tier. Index 0 creates pirates_spawn1 and
                // index 6 creates pirates_spawn7.
                for (int forcedTierIndex = 0; forcedTierIndex < forcedHulls.Length; forcedTierIndex++)
                {
                    int forcedTier = forcedTierIndex + 1;
                    string forcedHullPrefab = forcedHullPrefabs[forcedTierIndex];
                    string forcedHullName = forcedHulls[forcedTierIndex];
                    string commandName = "pirates_spawn" + forcedTier.ToString();
                    string commandDescription = "Force-spawn one tier " + forcedTier.ToString() + " Atlas pirate on a " + forcedHullName + ".";

                    new Terminal.ConsoleCommand(
                        commandName,
                        commandDescription,
                        delegate(Terminal.ConsoleEventArgs args)
                        {
                            AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
                            Player player = Player.m_localPlayer;
                            if (plugin == null || player == null)
                            {
                                args.Context.AddString("Atlas Pirate Ships: no local player/world is ready.");
                                return;
                            }

                            if (!plugin.CanUseDebugCommands())
                            {
                                args.Context.AddString("Atlas Pirate Ships: this debug command requires the host or a server admin.");
                                return;
                            }

                            if (!plugin.DebugSpawnExactTierHull(player, forcedTier, forcedHullPrefab, delegate(string message) { args.Context.AddString(message); }))
                            {
                                args.Context.AddString("Atlas Pirate Ships: " + commandName + " failed. Move into/near open Ocean water and try again.");
                                return;
                            }

                            args.Context.AddString("Atlas Pirate Ships: forced tier " + forcedTier + " pirate on " + forcedHullName + ".");
                        }, true);
                }

                new Terminal.ConsoleCommand(
                    "pirates_spawn_boarding",
                    "Force-spawn one Atlas pirate ship using the current progression tier and force its ship AI role to Boarding for debug testing.",
                    delegate(Terminal.ConsoleEventArgs args)
                    {
                        AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
                        Player player = Player.m_localPlayer;
                        if (plugin == null || player == null)
                        {
                            args.Context.AddString("Atlas Pirate Ships: no local player/world is ready.");
                            return;
                        }

                        if (!plugin.CanUseDebugCommands())
                        {
                            args.Context.AddString("Atlas Pirate Ships: this debug command requires the host or a server admin.");
                            return;
                        }

                        // Uses the tier the plugin reports as the current progression, not a
                        // random one.
                        int currentTier = plugin.CurrentTierForDebug();
                        if (!plugin.DebugSpawnBoarding(player, currentTier, delegate(string message) { args.Context.AddString(message); }))
                        {
                            args.Context.AddString("Atlas Pirate Ships: boarding ship spawn failed. Move into/near Ocean water and try again.");
                            return;
                        }

                        args.Context.AddString("Atlas Pirate Ships: spawned a Boarding-role pirate ship for debug testing.");
                    }, true);

                new Terminal.ConsoleCommand(
                    "pirates_spawn_boarding_random",
                    "Force-spawn one Atlas pirate ship using a random tier from 1 to 7 and force its ship AI role to Boarding for debug testing.",
                    delegate(Terminal.ConsoleEventArgs args)
                    {
                        AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
                        Player player = Player.m_localPlayer;
                        if (plugin == null || player == null)
                        {
                            args.Context.AddString("Atlas Pirate Ships: no local player/world is ready.");
                            return;
                        }

                        if (!plugin.CanUseDebugCommands())
                        {
                            args.Context.AddString("Atlas Pirate Ships: this debug command requires the host or a server admin.");
                            return;
                        }

                        int randomTier = UnityEngine.Random.Range(1, 8);
                        if (!plugin.DebugSpawnBoarding(player, randomTier, delegate(string message) { args.Context.AddString(message); }))
                        {
                            args.Context.AddString("Atlas Pirate Ships: random tier " + randomTier + " Boarding-role spawn failed. Move into/near Ocean water and try again.");
                            return;
                        }

                        args.Context.AddString("Atlas Pirate Ships: spawned a random tier " + randomTier + " Boarding-role pirate ship for debug testing.");
                    }, true);

                new Terminal.ConsoleCommand(
                    "pirates_spawn_fleet",
                    "Force-spawn a 2-4 ship Atlas pirate fleet using the current progression tier.",
                    delegate(Terminal.ConsoleEventArgs args)
                    {
                        AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
                        Player player = Player.m_localPlayer;
                        if (plugin == null || player == null)
                        {
                            args.Context.AddString("Atlas Pirate Ships: no local player/world is ready.");
                            return;
                        }

                        if (!plugin.CanUseDebugCommands())
                        {
                            args.Context.AddString("Atlas Pirate Ships: this debug command requires the host or a server admin.");
                            return;
                        }

                        int currentTier = plugin.CurrentTierForDebug();
                        if (!plugin.DebugSpawnFleet(player, currentTier, delegate(string message) { args.Context.AddString(message); }))
                        {
                            args.Context.AddString("Atlas Pirate Ships: fleet spawn failed. Move into open Ocean water and try again.");
                        }
                    }, true);

                new Terminal.ConsoleCommand(
                    "pirates_spawn_fleet_random",
                    "Force-spawn a 2-4 ship Atlas pirate fleet using a random tier from 1 to 7.",
                    delegate(Terminal.ConsoleEventArgs args)
                    {
                        AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
                        Player player = Player.m_localPlayer;
                        if (plugin == null || player == null)
                        {
                            args.Context.AddString("Atlas Pirate Ships: no local player/world is ready.");
                            return;
                        }

                        if (!plugin.CanUseDebugCommands())
                        {
                            args.Context.AddString("Atlas Pirate Ships: this debug command requires the host or a server admin.");
                            return;
                        }

                        int randomTier = UnityEngine.Random.Range(1, 8);
                        if (!plugin.DebugSpawnFleet(player, randomTier, delegate(string message) { args.Context.AddString(message); }))
                        {
                            args.Context.AddString("Atlas Pirate Ships: random fleet spawn failed. Move into open Ocean water and try again.");
                        }
                    }, true);

                new Terminal.ConsoleCommand(
                    "pirates_spawn_battle",
                    "Force-spawn a 2-3 fleet Atlas pirate battle using the current progression tier (tier 2+).",
                    delegate(Terminal.ConsoleEventArgs args)
                    {
                        AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
                        Player player = Player.m_localPlayer;
                        if (plugin == null || player == null)
                        {
                            args.Context.AddString("Atlas Pirate Ships: no local player/world is ready.");
                            return;
                        }

                        if (!plugin.CanUseDebugCommands())
                        {
                            args.Context.AddString("Atlas Pirate Ships: this debug command requires the host or a server admin.");
                            return;
                        }

                        int currentTier = plugin.CurrentTierForDebug();
                        if (!plugin.DebugSpawnBattle(player, currentTier, delegate(string message) { args.Context.AddString(message); }))
                        {
                            args.Context.AddString("Atlas Pirate Ships: pirate battle spawn failed. Battles require tier 2+ and enough open Ocean water.");
                        }
                    }, true);

                new Terminal.ConsoleCommand(
                    "pirates_spawn_battle_random",
                    "Force-spawn a 2-3 fleet Atlas pirate battle using a random tier from 2 to 7.",
                    delegate(Terminal.ConsoleEventArgs args)
                    {
                        AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
                        Player player = Player.m_localPlayer;
                        if (plugin == null || player == null)
                        {
                            args.Context.AddString("Atlas Pirate Ships: no local player/world is ready.");
                            return;
                        }

                        if (!plugin.CanUseDebugCommands())
                        {
                            args.Context.AddString("Atlas Pirate Ships: this debug command requires the host or a server admin.");
                            return;
                        }

                        int randomTier = UnityEngine.Random.Range(2, 8); // Battles require at least Tier 2
                        if (!plugin.DebugSpawnBattle(player, randomTier, delegate(string message) { args.Context.AddString(message); }))
                        {
                            args.Context.AddString("Atlas Pirate Ships: random pirate battle spawn failed. Move into open Ocean water and try again.");
                        }
                    }, true);

                new Terminal.ConsoleCommand(
                    "pirates_spawntimer",
                    "Display Atlas Pirate Ships natural-spawn settings and the authoritative current local sailing-group timer without changing it.",
                    delegate(Terminal.ConsoleEventArgs args)
                    {
                        AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
                        if (plugin == null)
                        {
                            args.Context.AddString("Atlas Pirate Ships: no world is ready.");
                            return;
                        }

                        if (!plugin.CanUseDebugCommands())
                        {
                            args.Context.AddString("Atlas Pirate Ships: this debug command requires the host or a server admin.");
                            return;
                        }

                        // Unlike the spawn commands, this one does not require a local player, so
                        // Player.m_localPlayer may be passed as null.
                        plugin.ReportSpawnTimerStatus(
                            Player.m_localPlayer,
                            delegate(string message) { args.Context.AddString(message); });
                    }, true);

                new Terminal.ConsoleCommand(
                    "pirates_cleanup",
                    "Remove all currently loaded Atlas pirate ships and pirate crew, leave normal vanilla loot alone, and suspend automatic spawning until world reload. Manual console spawn commands remain available. Intended for host/server cleanup before disabling or removing the mod.",
                    delegate(Terminal.ConsoleEventArgs args)
                    {
                        AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
                        if (plugin == null)
                        {
                            args.Context.AddString("Atlas Pirate Ships: no world is ready.");
                            return;
                        }
                        if (!plugin.CanUseDebugCommands())
                        {
                            args.Context.AddString("Atlas Pirate Ships: pirates_cleanup requires the host or a server admin.");
                            return;
                        }
                        // Nothing is printed when CleanupActivePiratesEverywhere returns false.
                        if (plugin.CleanupActivePiratesEverywhere(out int ships, out int crew, out int unloadedZdos))
                        {
                            args.Context.AddString("Atlas Pirate Ships: cleanup removed " + ships + " pirate ship(s), " + crew + " pirate crew member(s) and " + unloadedZdos + " unloaded pirate ZDO(s) on this game, and was sent to every other connected game and the server. Vanilla loot was left untouched; automatic pirate spawning is suspended until world reload. Manual console spawn commands remain available.");
                        }
                    }, true);

                AtlasPirateShipsPlugin.Instance?.LogInfo("Registered console commands: pirates_spawn, pirates_spawn1-pirates_spawn7, pirates_spawn_random, pirates_spawn_boarding, pirates_spawn_boarding_random, pirates_spawn_fleet, pirates_spawn_fleet_random, pirates_spawn_battle, pirates_spawn_battle_random, pirates_spawntimer, pirates_cleanup.");
            }
            catch (Exception ex)
            {
                ConsoleCommandsRegistered = false;
                AtlasPirateShipsPlugin.Instance?.LogWarning("Pirate console command registration failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the drop prefab name of the humanoid's current weapon, or an empty string for a
        /// non-humanoid, no weapon, a weapon without a drop prefab, or any exception during the
        /// lookup.
        /// </summary>
        private static string GetCurrentWeaponPrefabName(Character owner)
        {
            Humanoid humanoid = owner as Humanoid;
            if (humanoid == null)
            {
                return string.Empty;
            }

            try
            {
                ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
                return weapon == null || weapon.m_dropPrefab == null
                    ? string.Empty
                    : weapon.m_dropPrefab.name ?? string.Empty;
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Confirms by case-insensitive substring match that the weapon behind a projectile is the
        /// one the tuning targets. The Fuling check comes first when gravityOnlyFuling is set;
        /// otherwise the owner name selects Surtling, then Frysling, then Charred_Mage, and any
        /// other owner returns false. For example, an owner named Surtling(Clone) passes only with
        /// a weapon name containing imp_fireball_attack.
        /// </summary>
        private static bool CurrentWeaponMatchesProjectileTuning(Character owner, string ownerName, bool gravityOnlyFuling)
        {
            string weaponName = GetCurrentWeaponPrefabName(owner);
            if (string.IsNullOrEmpty(weaponName))
            {
                // A third-party character may not expose equipment in this timing window, so the
                // configured pirate projectile tuning is kept rather than silently disabled.
                return true;
            }

            if (gravityOnlyFuling)
            {
                return weaponName.IndexOf("GoblinSpear", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            if (ownerName.IndexOf("Surtling", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return weaponName.IndexOf("imp_fireball_attack", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            if (ownerName.IndexOf("Frysling", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return weaponName.IndexOf("fireball", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            return ownerName.IndexOf("Charred_Mage", StringComparison.OrdinalIgnoreCase) >= 0
                && weaponName.IndexOf("charred_magestaff_fire", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Prefix on Projectile.Setup: __1 is the launch velocity by ref, so scaling it changes the
        /// speed the projectile starts with. Velocities with a squared length below 0.001 and
        /// owners that are not pirate crew are left alone.
        /// </summary>
        private static void PirateProjectileSetupPrefix(Character __0, ref Vector3 __1)
        {
            Character owner = __0;
            if (owner == null || !AtlasPirateShipsPlugin.IsPirateCrew(owner) || __1.sqrMagnitude < 0.001f)
            {
                return;
            }

            AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
            if (plugin == null)
            {
                return;
            }

            // The creature type is inferred from the GameObject name, so a name containing
            // Surtling selects the Surtling multiplier.
            string ownerName = owner.gameObject != null ? owner.gameObject.name : string.Empty;
            if (!CurrentWeaponMatchesProjectileTuning(owner, ownerName, false))
            {
                return;
            }
            // Multipliers are clamped to 0.5–3.0: a velocity of 20 with a setting of 1.5 becomes
            // 30, while a setting of 5 counts as 3 and gives 60.
            float multiplier;
            if (ownerName.IndexOf("Surtling", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                multiplier = Mathf.Clamp(plugin.SurtlingProjectileSpeedMultiplier.Value, 0.5f, 3.0f);
            }
            else if (ownerName.IndexOf("Frysling", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                multiplier = Mathf.Clamp(plugin.FryslingProjectileSpeedMultiplier.Value, 0.5f, 3.0f);
            }
            else if (ownerName.IndexOf("Charred_Mage", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                multiplier = Mathf.Clamp(plugin.WarlockProjectileSpeedMultiplier.Value, 0.5f, 3.0f);
            }
            else
            {
                return;
            }
            __1 *= multiplier;
        }

        /// <summary>
        /// Postfix that scales gravity after vanilla Setup has stored its own value, so the
        /// multiplier applies to the game's number. Only Warlocks (Charred_Mage) and GoblinArcher
        /// or GoblinDeepNorth owners are handled, and Fulings only with a GoblinSpear weapon.
        /// </summary>
        private static void PirateProjectileSetupPostfix(Projectile __instance, Character __0)
        {
            if (__instance == null || __0 == null || ProjectileGravityField == null || !AtlasPirateShipsPlugin.IsPirateCrew(__0))
            {
                return;
            }

            string ownerName = __0.gameObject != null ? __0.gameObject.name : string.Empty;
            bool isWarlock = ownerName.IndexOf("Charred_Mage", StringComparison.OrdinalIgnoreCase) >= 0;
            // Both Fuling name forms use the same fixed gravity factor.
            bool isFuling = ownerName.IndexOf("GoblinArcher", StringComparison.OrdinalIgnoreCase) >= 0
                         || ownerName.IndexOf("GoblinDeepNorth", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isWarlock && !isFuling)
            {
                return;
            }
            if (!CurrentWeaponMatchesProjectileTuning(__0, ownerName, isFuling))
            {
                return;
            }

            AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
            if (plugin == null)
            {
                return;
            }

            try
            {
                // Example: a Warlock gravity of 5 with a setting of 0.4 becomes 2, and a Fuling
                // spear's 5 becomes 1.75 with the fixed 0.35; Warlock settings are clamped to
                // 0–1.5.
                float gravity = Convert.ToSingle(ProjectileGravityField.GetValue(__instance));
                float multiplier = isWarlock
                    ? Mathf.Clamp(plugin.WarlockProjectileGravityMultiplier.Value, 0f, 1.5f)
                    : PirateFulingSpearGravityMultiplier;
                ProjectileGravityField.SetValue(__instance, gravity * multiplier);
            }
            catch (Exception ex)
            {
                plugin.LogVerbose("Pirate projectile gravity tuning failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Decides whether a pirate sound may start; sounds not attributed to pirates are never
        /// limited. __state tells the postfix to record the voice and is true only when every check
        /// passed and the start was counted.
        /// </summary>
        private static bool PirateZSFXPlayPrefix(ZSFX __instance, ref bool __state)
        {
            __state = false;
            if (__instance == null)
            {
                return true;
            }

            // A sound counts as pirate audio if it sits under a PirateCrewAnchor or, when
            // detached, lies within 4.5 m of a pirate.
            bool pirateSound = __instance.gameObject.GetComponentInParent<PirateCrewAnchor>() != null
                || PirateCrewAnchor.IsDetachedAudioFromPirate(__instance.transform.position, PirateDetachedAudioAttributionRadius);
            if (!pirateSound)
            {
                return true;
            }

            float now = Time.unscaledTime;
            // Pruning first frees slots held by voices that have finished, so the counts below
            // include only sounds still playing.
            PrunePirateAudioVoices(now);

            // The key is the prefab name, then the object name, and last a fixed label.
            string soundKey = Utils.GetPrefabName(__instance.gameObject);
            if (string.IsNullOrEmpty(soundKey))
            {
                soundKey = __instance.gameObject.name ?? "pirate_sfx";
            }

            int sameSoundCount = 0;
            for (int i = 0; i < PirateAudioVoices.Count; i++)
            {
                PirateAudioVoice voice = PirateAudioVoices[i];
                // A ZSFX already tracked as playing is not started again; returning false makes
                // Harmony skip Play.
                if (voice.Effect == __instance)
                {
                    return false;
                }

                if (string.Equals(voice.SoundKey, soundKey, StringComparison.OrdinalIgnoreCase))
                {
                    sameSoundCount++;
                }
            }
            if (sameSoundCount >= PirateAudioMaxConcurrentSameSound)
            {
                // A group of pirate ships can otherwise start several instances of one pooled
                // SFX prefab in the same frame, so identical sounds are capped as well as total voices.
                return false;
            }

            // At 10 concurrent pirate voices, the new sound plays only if a voice more than 8 m
            // farther from the listener, and at least 0.35 s old, can be stopped. Otherwise the
            // new sound is dropped.
            if (PirateAudioVoices.Count >= PirateAudioMaxConcurrentVoices
                && !TryMakeRoomForCloserPirateVoice(__instance.transform.position))
            {
                return false;
            }

            // Start times older than 0.35 s leave both queues. Example: a sound started at 10.0
            // blocks the same key at 10.2 (cutoff 9.85); at 10.4 the cutoff is 10.05, the old
            // entry is dequeued and the sound may start.
            float cutoff = now - PirateAudioBurstWindowSeconds;
            while (PirateAudioStarts.Count > 0 && PirateAudioStarts.Peek() < cutoff)
            {
                PirateAudioStarts.Dequeue();
            }

            Queue<float> sameSound;
            if (!PirateAudioStartsBySound.TryGetValue(soundKey, out sameSound))
            {
                sameSound = new Queue<float>();
                PirateAudioStartsBySound[soundKey] = sameSound;
            }
            while (sameSound.Count > 0 && sameSound.Peek() < cutoff)
            {
                sameSound.Dequeue();
            }

            // A sound is refused when 5 pirate sounds, or 1 of its key, already started within the
            // window.
            if (PirateAudioStarts.Count >= PirateAudioGlobalStartsPerWindow
                || sameSound.Count >= PirateAudioSameSoundStartsPerWindow)
            {
                return false;
            }

            // Starts are queued only after every check has passed, so refused sounds do not use up
            // the rate budget.
            PirateAudioStarts.Enqueue(now);
            sameSound.Enqueue(now);
            __state = true;
            return true;
        }

        /// <summary>
        /// Runs after Play and records the voice only if the prefix admitted it. The AudioSources,
        /// inactive ones included, are captured now so pruning can poll isPlaying; a pooled ZSFX
        /// already in the list has its entry refreshed and no duplicate is added.
        /// </summary>
        private static void PirateZSFXPlayPostfix(ZSFX __instance, bool __state)
        {
            if (!__state || __instance == null)
            {
                return;
            }

            string soundKey = Utils.GetPrefabName(__instance.gameObject);
            if (string.IsNullOrEmpty(soundKey))
            {
                soundKey = __instance.gameObject.name ?? "pirate_sfx";
            }
            AudioSource[] sources = __instance.GetComponentsInChildren<AudioSource>(true);
            for (int i = 0; i < PirateAudioVoices.Count; i++)
            {
                PirateAudioVoice existing = PirateAudioVoices[i];
                if (existing != null && existing.Effect == __instance)
                {
                    existing.Sources = sources;
                    existing.SoundKey = soundKey;
                    existing.StartedAt = Time.unscaledTime;
                    existing.Position = __instance.transform.position;
                    return;
                }
            }

            PirateAudioVoices.Add(new PirateAudioVoice
            {
                Effect = __instance,
                Sources = sources,
                SoundKey = soundKey,
                StartedAt = Time.unscaledTime,
                Position = __instance.transform.position
            });
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt does not skip the following entry; entries whose
        /// ZSFX has been destroyed are removed straight away.
        /// </summary>
        private static void PrunePirateAudioVoices(float now)
        {
            for (int i = PirateAudioVoices.Count - 1; i >= 0; i--)
            {
                PirateAudioVoice voice = PirateAudioVoices[i];
                if (voice == null || voice.Effect == null)
                {
                    PirateAudioVoices.RemoveAt(i);
                    continue;
                }

                // A voice with sources is done as soon as none is playing; without sources, only
                // age can end it.
                bool hasSources = voice.Sources != null && voice.Sources.Length > 0;
                bool active = false;
                if (hasSources)
                {
                    for (int sourceIndex = 0; sourceIndex < voice.Sources.Length; sourceIndex++)
                    {
                        AudioSource source = voice.Sources[sourceIndex];
                        if (source != null && source.isPlaying)
                        {
                            active = true;
                            break;
                        }
                    }
                }

                // Voices without resolved sources expire only after a fallback lifetime;
                // resolved sources use their AudioSource.isPlaying state.
                if ((hasSources && !active)
                    || (!hasSources && now - voice.StartedAt >= PirateAudioVoiceFallbackLifetimeSeconds))
                {
                    PirateAudioVoices.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Finds the voice farthest from the listener among those at least 0.35 s old and stops it
        /// if the new sound is more than 8 m nearer. Example: new sound at 5 m and farthest
        /// eligible voice at 20 m gives 5 + 8 = 13 &lt; 20, so that voice stops and is removed;
        /// with the farthest at 12 m, 13 ≥ 12 and nothing changes.
        /// </summary>
        private static bool TryMakeRoomForCloserPirateVoice(Vector3 newPosition)
        {
            Vector3 listener;
            if (!TryGetAudioListenerPosition(out listener))
            {
                return false;
            }

            float newDistance = Vector3.Distance(listener, newPosition);
            int farthestIndex = -1;
            float farthestDistance = -1f;
            for (int i = 0; i < PirateAudioVoices.Count; i++)
            {
                PirateAudioVoice voice = PirateAudioVoices[i];
                if (voice == null || Time.unscaledTime - voice.StartedAt < PirateAudioMinimumVoiceAgeBeforeReplacement)
                {
                    continue;
                }
                float distance = Vector3.Distance(listener, voice.Position);
                if (distance > farthestDistance)
                {
                    farthestDistance = distance;
                    farthestIndex = i;
                }
            }

            // No eligible voice, or no voice far enough away, means no room is made and the caller
            // drops the new sound.
            if (farthestIndex < 0 || newDistance + PirateAudioReplacementDistanceBias >= farthestDistance)
            {
                return false;
            }

            StopPirateAudioVoice(PirateAudioVoices[farthestIndex]);
            PirateAudioVoices.RemoveAt(farthestIndex);
            return true;
        }

        /// <summary>
        /// Prefers the local player's position and falls back to the main camera; with neither, it
        /// returns false and a zero vector.
        /// </summary>
        private static bool TryGetAudioListenerPosition(out Vector3 position)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null)
            {
                position = localPlayer.transform.position;
                return true;
            }

            Camera main = Camera.main;
            if (main != null)
            {
                position = main.transform.position;
                return true;
            }

            position = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Stops every source of the voice that is still playing; removing the entry from the list
        /// is the caller's job.
        /// </summary>
        private static void StopPirateAudioVoice(PirateAudioVoice voice)
        {
            if (voice == null || voice.Sources == null)
            {
                return;
            }
            for (int i = 0; i < voice.Sources.Length; i++)
            {
                AudioSource source = voice.Sources[i];
                if (source != null && source.isPlaying)
                {
                    source.Stop();
                }
            }
        }

        /// <summary>
        /// Returning false skips OnHit, so a pirate's projectile passes through an allied pirate or
        /// an allied ship. The owner is read by reflection, and a read failure, a non-pirate owner,
        /// or a target that is neither pirate crew nor a pirate ship keeps vanilla handling.
        /// Characters are checked before ships, so a crew collider under a Ship is judged as crew.
        /// </summary>
        private static bool PirateProjectileOnHitPrefix(Projectile __instance, Collider __0)
        {
            if (__instance == null || __0 == null || ProjectileOwnerField == null)
            {
                return true;
            }

            Character attacker = null;
            try
            {
                attacker = ProjectileOwnerField.GetValue(__instance) as Character;
            }
            catch
            {
                return true;
            }

            if (!AtlasPirateShipsPlugin.IsPirateCrew(attacker))
            {
                return true;
            }

            Character targetCharacter = __0.GetComponentInParent<Character>();
            if (AtlasPirateShipsPlugin.IsPirateCrew(targetCharacter))
            {
                return !AtlasPirateShipsPlugin.ArePiratesAllied(attacker, targetCharacter);
            }

            Ship targetShip = __0.GetComponentInParent<Ship>();
            if (AtlasPirateShipsPlugin.IsPirateShip(targetShip))
            {
                return !AtlasPirateShipsPlugin.IsPirateCrewAlliedWithShip(attacker, targetShip);
            }
            return true;
        }

        /// <summary>
        /// Postfix on the instance IsEnemy: the AI component's GameObject gives the first character
        /// and __0 the second. Two pirates are enemies exactly when not allied, a pirate and a
        /// Player are always enemies, and a pirate against any other character keeps the vanilla
        /// answer.
        /// </summary>
        private static void PirateIsEnemyInstancePostfix(object __instance, Character __0, ref bool __result)
        {
            if (__instance == null || __0 == null)
            {
                return;
            }

            Component component = __instance as Component;
            Character first = null;
            bool firstIsPirate = component != null && PirateCrewAnchor.TryGetActivePirate(component.gameObject, out first);
            bool secondIsPirate = PirateCrewAnchor.IsActivePirateCharacter(__0);
            if (!firstIsPirate && !secondIsPirate)
            {
                return;
            }
            // TryGetActivePirate may leave first null for a non-pirate, so the Character is
            // fetched directly to test whether it is a Player.
            if (first == null && component != null)
            {
                first = component.GetComponent<Character>();
            }

            if (firstIsPirate && secondIsPirate)
            {
                __result = !AtlasPirateShipsPlugin.ArePiratesAllied(first, __0);
                return;
            }
            if ((firstIsPirate && __0 is Player) || (secondIsPirate && first is Player))
            {
                __result = true;
            }
        }

        /// <summary>
        /// The same rules as the instance postfix, with both characters passed in.
        /// </summary>
        private static void PirateIsEnemyStaticPostfix(Character __0, Character __1, ref bool __result)
        {
            bool firstIsPirate = PirateCrewAnchor.IsActivePirateCharacter(__0);
            bool secondIsPirate = PirateCrewAnchor.IsActivePirateCharacter(__1);
            if (!firstIsPirate && !secondIsPirate)
            {
                return;
            }
            if (firstIsPirate && secondIsPirate)
            {
                __result = !AtlasPirateShipsPlugin.ArePiratesAllied(__0, __1);
                return;
            }
            if ((firstIsPirate && __1 is Player) || (secondIsPirate && __0 is Player))
            {
                __result = true;
            }
        }

        /// <summary>
        /// Runs after vanilla target selection; when PirateCrewAnchor names a hull for this pirate,
        /// the creature target is cleared and the hull becomes the static target, overriding
        /// vanilla's choice. AnyHullAttackers lets the common case return before any lookup.
        /// </summary>
        private static void PirateMonsterAIUpdateTargetPostfix(MonsterAI __instance)
        {
            if (_hullTargetingBroken || !PirateCrewAnchor.AnyHullAttackers || __instance == null)
            {
                return;
            }

            try
            {
                StaticTarget target = PirateCrewAnchor.GetHullAttackTarget(MonsterAIFields.Character(__instance));
                if (target == null)
                {
                    return;
                }

                // MonsterAIFields are ref accessors, so these assignments write the private fields
                // directly.
                MonsterAIFields.TargetCreature(__instance) = null;
                MonsterAIFields.TargetStatic(__instance) = target;
            }
            catch (Exception ex)
            {
                _hullTargetingBroken = true;
                AtlasPirateShipsPlugin.Instance?.LogWarning("Pirates cannot target abandoned boats in this Valheim version: " + ex.Message);
            }
        }

        /// <summary>
        /// Returning false skips UpdateOwner for any ship carrying a PirateShipController, leaving
        /// ownership where it is; other ships and a null instance run the game's code.
        /// </summary>
        private static bool PirateShipUpdateOwnerPrefix(Ship __instance)
        {
            return __instance == null || __instance.GetComponent<PirateShipController>() == null;
        }

        /// <summary>
        /// Prefix on MonsterAI.UpdateAI: while a pirate is not combat ready, its target and
        /// movement intent are cleared and UpdateAI is skipped, so it neither chases nor attacks.
        /// Once it is ready, and for non-pirates, vanilla AI runs.
        /// </summary>
        private static bool PirateMonsterAIUpdatePrefix(object __instance)
        {
            Component component = __instance as Component;
            Character pirate;
            if (component == null || !PirateCrewAnchor.TryGetActivePirate(component.gameObject, out pirate))
            {
                return true;
            }

            if (pirate != null && !AtlasPirateShipsPlugin.IsPirateCrewCombatReady(pirate))
            {
                PirateReflection.ClearTarget(pirate);
                PirateReflection.ClearMovementIntent(pirate);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Prefix on Character.Damage(HitData), handling two cases in order. A Player hit by pirate
        /// crew reports the landed hit. For an active pirate victim, a hit from an allied pirate is
        /// dropped by returning false, a hit from the local player marks battle engagement for the
        /// pirate's home ship, and the source is recorded here only when the owner-side RPC patch
        /// is absent.
        /// </summary>
        private static bool PirateCrewDamagePrefix(Character __instance, HitData __0)
        {
            if (__instance is Player && __0 != null)
            {
                Character pirateAttacker = __0.GetAttacker();
                if (pirateAttacker != null && AtlasPirateShipsPlugin.IsPirateCrew(pirateAttacker))
                {
                    PirateCrewAnchor.ReportLandedHit(pirateAttacker);
                }
            }

            if (__instance == null || __0 == null || !PirateCrewAnchor.IsActivePirateCharacter(__instance))
            {
                return true;
            }

            try
            {
                Character attacker = __0.GetAttacker();
                // Only crew allied with the victim are filtered; enemy pirate factions still
                // damage each other.
                if (AtlasPirateShipsPlugin.IsPirateCrew(attacker) && AtlasPirateShipsPlugin.ArePiratesAllied(attacker, __instance))
                {
                    return false;
                }

                if (attacker != null && attacker == Player.m_localPlayer)
                {
                    PirateCrewAnchor anchor = __instance.GetComponent<PirateCrewAnchor>();
                    PirateBattleMusic.MarkLocalPlayerEngaged(anchor == null ? null : anchor.HomeShip);
                }

                if (!PirateCrewRpcDamagePatched)
                {
                    RecordPirateCrewDamageSource(__instance, attacker);
                }
            }
            catch (Exception ex)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate crew damage-source lookup failed: " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Only the game that owns the control's network view answers: it sends RequestRespons with
        /// false to the requesting peer __0 and skips the handler, so control is refused.
        /// Non-pirate ships and non-owners run the game's code.
        /// </summary>
        private static bool PirateHelmRequestPrefix(ShipControlls __instance, long __0)
        {
            if (__instance == null || __instance.m_ship == null || !AtlasPirateShipsPlugin.IsPirateShip(__instance.m_ship))
            {
                return true;
            }

            ZNetView view = ShipControllsView(__instance);
            if (view == null || !view.IsOwner())
            {
                return true;
            }

            view.InvokeRPC(__0, "RequestRespons", false);
            return false;
        }

        /// <summary>
        /// The same pattern for ship storage: the owner answers OpenRespons with false for a
        /// container under a pirate ship.
        /// </summary>
        private static bool PirateStorageRequestPrefix(Container __instance, long __0)
        {
            Ship ship = __instance == null ? null : __instance.GetComponentInParent<Ship>();
            if (ship == null || !AtlasPirateShipsPlugin.IsPirateShip(ship))
            {
                return true;
            }

            ZNetView view = ContainerView(__instance);
            if (view == null || !view.IsOwner())
            {
                return true;
            }

            view.InvokeRPC(__0, "OpenRespons", false);
            return false;
        }

        /// <summary>
        /// Exceptions are caught and logged, so ZDOMan's own orphan cleanup still runs after a
        /// failed adoption.
        /// </summary>
        private static void AdoptOrphanedPiratesPrefix(ZDOMan __instance)
        {
            try
            {
                PirateOwnership.AdoptOrphanedPiratesBeforeCleanup(__instance);
            }
            catch (Exception ex)
            {
                AtlasPirateShipsPlugin.Instance?.LogWarning("Pirate orphan adoption failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Passes the first list argument to PirateShipController.AddKeepAlivePirates before
        /// RemoveObjects runs.
        /// </summary>
        private static void KeepNearbyPiratesLoadedPrefix(List<ZDO> __0)
        {
            PirateShipController.AddKeepAlivePirates(__0);
        }

        /// <summary>
        /// The value is passed by ref so PirateCrewAnchor.OverrideSpeedParameter can replace it
        /// before ZSyncAnimation uses it.
        /// </summary>
        private static void PinnedPirateSpeedParameterPrefix(ZSyncAnimation __instance, int __0, ref float __1)
        {
            PirateCrewAnchor.OverrideSpeedParameter(__instance, __0, ref __1);
        }

        private static void DeckWalkAnimationPostfix(Character __instance)
        {
            PirateCrewAnchor.ApplyDeckWalkAnimation(__instance);
        }

        /// <summary>
        /// The hover name is passed by ref so ApplyCaptainTitle can change what is displayed.
        /// </summary>
        private static void CaptainHoverNamePostfix(Character __instance, ref string __result)
        {
            PirateCrewAnchor.ApplyCaptainTitle(__instance, ref __result);
        }

        private static void PlayerOnDeathPostfix(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                AtlasPirateShipsPlugin.Instance?.StartDeathRecoveryPause();
            }
        }

        /// <summary>
        /// While ShouldHoldAttackWhileWalking is true, StartAttack reports false and its body does
        /// not run.
        /// </summary>
        private static bool PirateStartAttackPrefix(Humanoid __instance, ref bool __result)
        {
            if (PirateCrewAnchor.ShouldHoldAttackWhileWalking(__instance))
            {
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reports only attacks actually started by an active pirate. With no target argument, the
        /// AI's current creature target is used, and battle music is fed only when that target is a
        /// Player.
        /// </summary>
        private static void PirateStartAttackPostfix(Humanoid __instance, Character __0, bool __result)
        {
            if (!__result || __instance == null || !PirateCrewAnchor.IsActivePirateCharacter(__instance))
            {
                return;
            }

            PirateCrewAnchor.ReportAttackStarted(__instance);
            Character target = __0;
            if (target == null)
            {
                BaseAI ai = __instance.GetComponent<BaseAI>();
                target = ai == null ? null : ai.GetTargetCreature();
            }

            Player player = target as Player;
            if (player != null)
            {
                PirateBattleMusic.ReportCrewAttack(__instance, player);
            }
        }

        /// <summary>
        /// Prefix on the owner-side Character.RPC_Damage. First, when the local player is hit by
        /// pirate crew and battle music is enabled, the attacker is marked. Then, for an active
        /// pirate victim, only the network owner filters allied hits and records the source; other
        /// games let the game's code run.
        /// </summary>
        private static bool PirateCrewRpcDamagePrefix(Character __instance, long __0, HitData __1)
        {
            if (__instance != null && __1 != null && __instance == Player.m_localPlayer && PirateBattleMusic.IsEnabled)
            {
                Character pirateAttacker = __1.GetAttacker();
                if (pirateAttacker != null && AtlasPirateShipsPlugin.IsPirateCrew(pirateAttacker))
                {
                    PirateBattleMusic.MarkLocalAttack(pirateAttacker);
                }
            }

            if (__instance == null || __1 == null || !PirateCrewAnchor.IsActivePirateCharacter(__instance))
            {
                return true;
            }

            try
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !PirateReflection.IsOwner(view))
                {
                    return true;
                }

                Character attacker = __1.GetAttacker();
                if (AtlasPirateShipsPlugin.IsPirateCrew(attacker) && AtlasPirateShipsPlugin.ArePiratesAllied(attacker, __instance))
                {
                    return false;
                }

                RecordPirateCrewDamageSource(__instance, attacker);
            }
            catch (Exception ex)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Owner-side pirate crew damage-source lookup failed: " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Prefix on Attack.DoMeleeAttack. For a player it acts only when the player controls or
        /// stands on a ship and an active pirate is within the pirate range; for any other attacker
        /// it uses the ship PirateCrewAnchor reports it settled on. It disables the ship's enabled,
        /// solid colliders near the attacker and passes them to the finalizer in __state.
        /// </summary>
        private static void ShipboardPlayerMeleePrefix(Attack __instance, ref ShipboardMeleeState __state)
        {
            __state = null;
            if (__instance == null || AttackCharacterField == null)
            {
                return;
            }

            try
            {
                Character character = AttackCharacterField.GetValue(__instance) as Character;
                Player player = character as Player;
                Ship ship;
                if (player != null)
                {
                    ship = player.GetControlledShip();
                    if (ship == null)
                    {
                        ship = player.GetStandingOnShip();
                    }
                    if (ship == null)
                    {
                        return;
                    }

                    // Example: an attack range of 1.5 gives 2.75 m; a range of 0.5 is raised to
                    // the 2.25 m floor.
                    float pirateRange = Mathf.Max(2.25f, __instance.m_attackRange + 1.25f);
                    if (!PirateCrewAnchor.HasActivePirateWithin(player.transform.position, pirateRange))
                    {
                        return;
                    }
                }
                else
                {
                    ship = PirateCrewAnchor.GetSettledBoardedShip(character);
                    if (ship == null)
                    {
                        return;
                    }
                }

                Vector3 origin = character.transform.position;
                Collider[] colliders = GetCachedShipboardMeleeColliders(ship);
                if (colliders == null || colliders.Length == 0)
                {
                    return;
                }

                // With a range of 1.5, reach is 3.25 m and reachSqr 10.5625; SqrDistance to the
                // bounds is 0 when the attacker is inside them, so colliders enclosing the
                // attacker are always in reach.
                float reach = Mathf.Max(2.75f, __instance.m_attackRange + 1.75f);
                float reachSqr = reach * reach;
                ShipboardMeleeState state = new ShipboardMeleeState();
                for (int i = 0; i < colliders.Length; i++)
                {
                    Collider collider = colliders[i];
                    // Colliders that are already disabled are not collected, so the finalizer
                    // never enables one the prefix did not disable; triggers are left alone.
                    if (collider == null || !collider.enabled || collider.isTrigger)
                    {
                        continue;
                    }
                    if (collider.bounds.SqrDistance(origin) > reachSqr)
                    {
                        continue;
                    }
                    collider.enabled = false;
                    state.DisabledShipColliders.Add(collider);
                }

                // __state stays null when nothing was disabled, leaving the finalizer nothing to
                // restore.
                if (state.DisabledShipColliders.Count > 0)
                {
                    __state = state;
                }
            }
            catch (Exception ex)
            {
                RestoreShipboardMeleeColliders(__state);
                __state = null;
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Shipboard melee geometry bypass failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the ship's colliders, including inactive children, minus any belonging to a
        /// Character, so crew and players on deck are never disabled by the melee bypass. A list is
        /// reused for 8 s, and a missing entry, a different Ship under the same ID, or an expired
        /// entry causes a rebuild.
        /// </summary>
        private static Collider[] GetCachedShipboardMeleeColliders(Ship ship)
        {
            if (ship == null)
            {
                return Array.Empty<Collider>();
            }

            int key = ship.GetInstanceID();
            float now = Time.time;
            ShipboardMeleeColliderCache cache;
            if (ShipboardMeleeColliderCaches.TryGetValue(key, out cache) && cache != null && cache.Ship == ship
                && cache.Colliders != null && now < cache.RefreshAt)
            {
                return cache.Colliders;
            }

            Collider[] all = ship.GetComponentsInChildren<Collider>(true);
            List<Collider> shipColliders = new List<Collider>(all == null ? 0 : all.Length);
            if (all != null)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    Collider collider = all[i];
                    if (collider == null || collider.GetComponentInParent<Character>() != null)
                    {
                        continue;
                    }
                    shipColliders.Add(collider);
                }
            }

            Collider[] result = shipColliders.ToArray();
            ShipboardMeleeColliderCaches[key] = new ShipboardMeleeColliderCache
            {
                Ship = ship,
                Colliders = result,
                RefreshAt = now + ShipboardMeleeColliderCacheSeconds
            };

            // Past 32 entries, those whose ship is gone or that expired more than 30 s ago (38 s
            // after being built) are removed; keys are collected first because a Dictionary cannot
            // change while it is enumerated.
            if (ShipboardMeleeColliderCaches.Count > 32)
            {
                List<int> stale = new List<int>();
                foreach (KeyValuePair<int, ShipboardMeleeColliderCache> entry in ShipboardMeleeColliderCaches)
                {
                    ShipboardMeleeColliderCache value = entry.Value;
                    if (value == null || value.Ship == null || now >= value.RefreshAt + 30f)
                    {
                        stale.Add(entry.Key);
                    }
                }
                for (int i = 0; i < stale.Count; i++)
                {
                    ShipboardMeleeColliderCaches.Remove(stale[i]);
                }
            }

            return result;
        }

        /// <summary>
        /// A finalizer runs whether or not DoMeleeAttack threw; returning the exception unchanged
        /// lets it propagate.
        /// </summary>
        private static Exception ShipboardPlayerMeleeFinalizer(Exception __exception, ShipboardMeleeState __state)
        {
            RestoreShipboardMeleeColliders(__state);
            return __exception;
        }

        /// <summary>
        /// Re-enables each collider the prefix disabled that still exists; a null state does
        /// nothing.
        /// </summary>
        private static void RestoreShipboardMeleeColliders(ShipboardMeleeState state)
        {
            if (state == null)
            {
                return;
            }
            for (int i = 0; i < state.DisabledShipColliders.Count; i++)
            {
                Collider collider = state.DisabledShipColliders[i];
                if (collider != null)
                {
                    collider.enabled = true;
                }
            }
        }

        /// <summary>
        /// Writes AtlasPirateLastDamageByPlayer on the pirate's ZDO and, for a player attacker,
        /// tells the pirate's ship controller about the aggression; a null or non-player attacker
        /// records false.
        /// </summary>
        private static void RecordPirateCrewDamageSource(Character pirate, Character attacker)
        {
            if (pirate == null)
            {
                return;
            }

            ZNetView view = pirate.GetComponent<ZNetView>();
            ZDO zdo = view == null ? null : view.GetZDO();
            bool byPlayer = attacker is Player;
            // Reading with the opposite of the new value as default means a missing key always
            // counts as changed, so the flag is written on the first hit and afterwards only when
            // it flips.
            if (zdo != null && zdo.GetBool("AtlasPirateLastDamageByPlayer", !byPlayer) != byPlayer)
            {
                zdo.Set("AtlasPirateLastDamageByPlayer", byPlayer);
            }

            Player player = attacker as Player;
            if (player == null)
            {
                return;
            }

            PirateCrewAnchor anchor = pirate.GetComponent<PirateCrewAnchor>();
            PirateShipController controller = anchor == null ? null : anchor.GetShipController();
            if (controller is null)
            {
                return;
            }
            // The player's own ship, possibly null, is passed along with the notice.
            controller.NotifyPlayerAggression(player, PirateReflection.GetPlayerShip(player), "player attack on crew");
        }

        /// <summary>
        /// Prefix on CharacterDrop.OnDeath. For pirate crew not killed by a player it returns
        /// false, so that method does not run and generates no drops. For player kills it opens a
        /// drop context and sets __state so the finalizer closes it; non-pirates are untouched.
        /// </summary>
        private static bool PirateCharacterDropOnDeathPrefix(CharacterDrop __instance, ref bool __state)
        {
            __state = false;
            if (__instance == null)
            {
                return true;
            }

            Character character = __instance.GetComponent<Character>();
            if (!AtlasPirateShipsPlugin.IsPirateCrew(character))
            {
                return true;
            }

            ZNetView view = character.GetComponent<ZNetView>();
            // Reads the flag PirateCrewOnDeathPrefix stores on the character's ZDO; a missing view
            // or ZDO counts as not killed by a player.
            bool killedByPlayer = view != null && view.GetZDO() != null && view.GetZDO().GetBool("AtlasPirateKilledByPlayer", false);
            if (!killedByPlayer)
            {
                return false;
            }

            PirateDropContextDepth++;
            __state = true;
            return true;
        }

        /// <summary>
        /// Decrements only when this call's prefix incremented, and never below zero; any exception
        /// is passed on.
        /// </summary>
        private static Exception PirateCharacterDropOnDeathFinalizer(Exception __exception, bool __state)
        {
            if (__state)
            {
                PirateDropContextDepth = Mathf.Max(0, PirateDropContextDepth - 1);
            }
            return __exception;
        }

        /// <summary>
        /// Postfix on Ragdoll.Setup that carries a player kill from the dead pirate's ZDO to the
        /// ragdoll's ZDO as AtlasPirateLoot, so loot the ragdoll spawns later falls inside a
        /// SpawnLoot drop context. The CharacterDrop is the first argument of that type.
        /// </summary>
        private static void PirateRagdollSetupPostfix(Ragdoll __instance, object[] __args)
        {
            if (__instance == null || __args == null)
            {
                return;
            }

            CharacterDrop drop = null;
            for (int i = 0; i < __args.Length; i++)
            {
                drop = __args[i] as CharacterDrop;
                if (drop != null)
                {
                    break;
                }
            }

            Character character = drop == null ? null : drop.GetComponent<Character>();
            if (!AtlasPirateShipsPlugin.IsPirateCrew(character))
            {
                return;
            }

            ZNetView characterView = character.GetComponent<ZNetView>();
            ZDO characterZdo = characterView == null ? null : characterView.GetZDO();
            if (characterZdo == null || !characterZdo.GetBool("AtlasPirateKilledByPlayer", false))
            {
                return;
            }

            ZNetView ragdollView = __instance.GetComponent<ZNetView>();
            ZDO ragdollZdo = ragdollView == null ? null : ragdollView.GetZDO();
            // Written only when not already set, which avoids a redundant ZDO change.
            if (ragdollZdo != null && !ragdollZdo.GetBool("AtlasPirateLoot", false))
            {
                ragdollZdo.Set("AtlasPirateLoot", true);
            }
        }

        /// <summary>
        /// Opens a drop context for the length of SpawnLoot when the ragdoll's ZDO carries
        /// AtlasPirateLoot; __state tells the finalizer to close it.
        /// </summary>
        private static void PirateRagdollSpawnLootPrefix(Ragdoll __instance, ref bool __state)
        {
            __state = false;
            if (__instance == null)
            {
                return;
            }

            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO zdo = view == null ? null : view.GetZDO();
            if (zdo == null || !zdo.GetBool("AtlasPirateLoot", false))
            {
                return;
            }

            PirateDropContextDepth++;
            __state = true;
        }

        private static Exception PirateRagdollSpawnLootFinalizer(Exception __exception, bool __state)
        {
            if (__state)
            {
                PirateDropContextDepth = Mathf.Max(0, PirateDropContextDepth - 1);
            }
            return __exception;
        }

        /// <summary>
        /// Tags each ItemDrop whose Awake runs while a pirate drop context is open, which covers
        /// items created by vanilla or other drop code inside those calls.
        /// </summary>
        private static void PirateItemDropAwakePostfix(ItemDrop __instance)
        {
            if (PirateDropContextDepth <= 0 || __instance == null || __instance.gameObject == null)
            {
                return;
            }
            PirateLootFloatMarker.Ensure(__instance.gameObject);
        }

        /// <summary>
        /// Returning false skips TakeOff for an active pirate whose anchor is deck-anchored;
        /// pirates without an anchor, and all other characters, take off normally.
        /// </summary>
        private static bool AnchoredPirateTakeOffPrefix(Character __instance)
        {
            if (__instance == null || !PirateCrewAnchor.IsActivePirateCharacter(__instance))
            {
                return true;
            }

            PirateCrewAnchor anchor = __instance.GetComponent<PirateCrewAnchor>();
            return anchor == null || !anchor.IsDeckAnchored;
        }

        /// <summary>
        /// Prefix on Character.OnDeath, acting only for pirate crew on the ZDO owner, or when there
        /// is no ZDO. It turns the last-damage flag into AtlasPirateKilledByPlayer, enables or
        /// disables drops to match, then notifies the live ship controller or, without one, the
        /// static fallback with the anchor. A pirate with neither gets only the flag and drop
        /// setting.
        /// </summary>
        private static void PirateCrewOnDeathPrefix(Character __instance)
        {
            if (__instance == null || !AtlasPirateShipsPlugin.IsPirateCrew(__instance))
            {
                return;
            }

            bool killedByPlayer = false;
            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO zdo = view == null ? null : view.GetZDO();
            // Non-owners return before any write, so only one game decides the kill and its drops.
            if (zdo != null && !zdo.IsOwner())
            {
                return;
            }

            if (zdo != null)
            {
                killedByPlayer = zdo.GetBool("AtlasPirateLastDamageByPlayer", false);
                // The same write-on-change check as RecordPirateCrewDamageSource.
                if (zdo.GetBool("AtlasPirateKilledByPlayer", !killedByPlayer) != killedByPlayer)
                {
                    zdo.Set("AtlasPirateKilledByPlayer", killedByPlayer);
                }
            }

            // With no ZDO, killedByPlayer stays false and drops are disabled.
            PirateReflection.SetCharacterDropsEnabled(__instance, killedByPlayer);
            PirateCrewAnchor anchor = __instance.GetComponent<PirateCrewAnchor>();
            PirateShipController controller = anchor == null ? null : anchor.GetShipController();
            if (controller != null)
            {
                controller.NotifyCrewDeath(__instance, killedByPlayer);
                return;
            }

            if (anchor != null)
            {
                PirateShipController.NotifyCrewDeathWithoutLiveSource(__instance, anchor, killedByPlayer);
            }
        }

        /// <summary>
        /// Prefix on WearNTear.Damage; Harmony injects hit by parameter name, so it relies on the
        /// game's parameter being named hit. Only pieces under a Ship count. A local player's hit
        /// on a pirate ship marks battle engagement. A pirate attacker allied with the pirate ship
        /// is blocked; other pirate hits are recorded as non-player (fallback only) and scaled. A
        /// non-pirate hit on a pirate ship records the player or an attacker-less hit when the RPC
        /// patch is absent.
        /// </summary>
        private static bool PirateHullDamagePrefix(object __instance, HitData hit)
        {
            if (__instance == null || hit == null)
            {
                return true;
            }

            Component component = __instance as Component;
            Ship ship = component == null ? null : component.GetComponentInParent<Ship>();
            if (ship == null)
            {
                return true;
            }

            bool targetIsPirateShip = AtlasPirateShipsPlugin.IsPirateShip(ship);
            try
            {
                Character attacker = hit.GetAttacker();
                bool attackerIsPirate = AtlasPirateShipsPlugin.IsPirateCrew(attacker);
                // Only pirate ships have a controller here; for player ships it stays null.
                PirateShipController controller = targetIsPirateShip ? ship.GetComponent<PirateShipController>() : null;
                if (controller != null && attacker != null && attacker == Player.m_localPlayer)
                {
                    PirateBattleMusic.MarkLocalPlayerEngaged(controller);
                }

                // Pirate hits are scaled on any ship, pirate or player, and still return true so
                // the reduced hit is applied.
                if (attackerIsPirate)
                {
                    if (targetIsPirateShip && AtlasPirateShipsPlugin.IsPirateCrewAlliedWithShip(attacker, ship))
                    {
                        return false;
                    }
                    if (!PirateHullRpcDamagePatched)
                    {
                        controller?.RecordHullDamageSource(null, false);
                    }
                    ApplyPirateCrewShipDamageTuning(component, ship, hit, targetIsPirateShip);
                    return true;
                }

                // attacker == null marks a hit with no attacker, as opposed to a non-player
                // attacker, which records a null player with false.
                if (targetIsPirateShip && !PirateHullRpcDamagePatched)
                {
                    controller?.RecordHullDamageSource(attacker as Player, attacker == null);
                }
            }
            catch (Exception ex)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate hull damage tuning/attacker lookup failed: " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Owner-side counterpart of the Damage prefix for pirate ships: only the game owning the
        /// ship's network view blocks allied crew hits and records the source. It does not scale
        /// damage.
        /// </summary>
        private static bool PirateHullRpcDamagePrefix(object __instance, long __0, HitData __1)
        {
            if (__instance == null || __1 == null)
            {
                return true;
            }

            Component component = __instance as Component;
            Ship ship = component == null ? null : component.GetComponentInParent<Ship>();
            if (ship == null || !AtlasPirateShipsPlugin.IsPirateShip(ship))
            {
                return true;
            }

            // Ownership is checked on the Ship's view, not on the damaged piece.
            ZNetView view = ship.GetComponent<ZNetView>();
            if (view == null || !PirateReflection.IsOwner(view))
            {
                return true;
            }

            try
            {
                Character attacker = __1.GetAttacker();
                bool attackerIsPirate = AtlasPirateShipsPlugin.IsPirateCrew(attacker);
                if (attackerIsPirate && AtlasPirateShipsPlugin.IsPirateCrewAlliedWithShip(attacker, ship))
                {
                    return false;
                }

                PirateShipController controller = ship.GetComponent<PirateShipController>();
                if (attackerIsPirate)
                {
                    controller?.RecordHullDamageSource(null, false);
                }
                else
                {
                    controller?.RecordHullDamageSource(attacker as Player, attacker == null);
                }
            }
            catch (Exception ex)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Owner-side pirate hull damage-source lookup failed: " + ex.Message);
            }
            return true;
        }

        private static bool PirateHullDestroyWithHitPrefix(object __instance, HitData __0)
        {
            return HandlePirateHullDestroy(__instance, __0);
        }

        private static bool PirateHullDestroyWithoutHitPrefix(object __instance)
        {
            return HandlePirateHullDestroy(__instance, null);
        }

        /// <summary>
        /// For a pirate ship with a PirateShipController, Destroy is skipped and
        /// NotifyHullDestroyed receives the killing hit, or null from the parameterless overload;
        /// other pieces, and pirate ships without a controller, are destroyed normally.
        /// </summary>
        private static bool HandlePirateHullDestroy(object instance, HitData killingHit)
        {
            Component component = instance as Component;
            Ship ship = component == null ? null : component.GetComponentInParent<Ship>();
            if (ship == null || !AtlasPirateShipsPlugin.IsPirateShip(ship))
            {
                return true;
            }

            PirateShipController controller = ship.GetComponent<PirateShipController>();
            if (controller == null)
            {
                return true;
            }

            controller.NotifyHullDestroyed(killingHit);
            return false;
        }

        /// <summary>
        /// Tiers are clamped to 1–7 and each tier above 3 removes 10%: tiers 1–3 give 1.0, tier 5
        /// gives 0.8, and tier 7 or higher gives 0.6.
        /// </summary>
        private static float GetPlayerShipDamageTierScale(int tier)
        {
            return 1f - 0.1f * Mathf.Max(0, Mathf.Clamp(tier, 1, 7) - 3);
        }

        /// <summary>
        /// Hull ranks 1 to 4 give 0.7, 0.8, 0.9 and 1.0; ranks above 4 count as 4, and 0 or below
        /// gives 1.0.
        /// </summary>
        private static float GetPlayerBoatDamageScale(int hullRank)
        {
            if (hullRank > 0)
            {
                return 0.6f + 0.1f * Mathf.Clamp(hullRank, 1, 4);
            }
            return 1f;
        }

        /// <summary>
        /// Scales a pirate crew hit on a ship hull in place: the configured multiplier for pirate
        /// or player ships, times the tier and boat scales for player ships, then capped at a
        /// configured fraction of the hull's maximum health. Example: raw 100 on a player ship,
        /// multiplier 1.5, tier 5 (0.8), hull rank 2 (0.8) gives 96; with 1000 maximum health and
        /// fraction 0.05 the cap of 50 applies, so every damage type is scaled by 0.5.
        /// </summary>
        private static void ApplyPirateCrewShipDamageTuning(Component wearNTear, Ship targetShip, HitData hit, bool targetIsPirateShip)
        {
            AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
            if (plugin == null || wearNTear == null || targetShip == null || hit == null)
            {
                return;
            }

            float rawDamage = hit.GetTotalDamage();
            if (rawDamage <= 0.001f)
            {
                return;
            }

            // Negative config multipliers count as 0, which removes the hit's damage.
            float multiplier = targetIsPirateShip
                ? Mathf.Max(0f, plugin.PirateCrewPirateShipDamageMultiplier.Value)
                : Mathf.Max(0f, plugin.PirateCrewPlayerShipDamageMultiplier.Value);
            float tierScale = 1f;
            float boatScale = 1f;
            if (!targetIsPirateShip)
            {
                tierScale = GetPlayerShipDamageTierScale(PirateCrewAnchor.GetAttackerTier(hit.GetAttacker()));
                boatScale = GetPlayerBoatDamageScale(PirateDefinitions.GetHullRank(Utils.GetPrefabName(targetShip.gameObject)));
                multiplier *= tierScale * boatScale;
            }

            float maxHitFraction = targetIsPirateShip
                ? Mathf.Clamp01(plugin.PirateCrewPirateShipMaxHitFraction.Value)
                : Mathf.Clamp01(plugin.PirateCrewPlayerShipMaxHitFraction.Value);
            float tunedDamage = rawDamage * multiplier;
            float maxHealth = GetWearNTearMaximumHealth(wearNTear);
            // A maximum health of 0.01 or less, meaning unknown, or a fraction of 0 removes the
            // cap.
            float cap = maxHealth > 0.01f && maxHitFraction > 0f ? maxHealth * maxHitFraction : float.PositiveInfinity;
            tunedDamage = Mathf.Min(tunedDamage, cap);
            // The scale is clamped to 1, so tuning can lower a hit but never raise it above its
            // raw damage.
            float scale = rawDamage > 0.001f ? Mathf.Clamp(tunedDamage / rawDamage, 0f, 1f) : 1f;
            hit.m_damage.Modify(scale);

            // Only hits on player ships that still deal damage count as landed for the attacker.
            if (!targetIsPirateShip && tunedDamage > 0f)
            {
                PirateCrewAnchor.ReportLandedHit(hit.GetAttacker());
            }

            if (plugin.IsVerboseLoggingEnabled)
            {
                plugin.LogVerbose("Pirate crew -> " + (targetIsPirateShip ? "pirate" : "player") + " ship hull damage: raw=" + rawDamage.ToString("0.0")
                    + " tuned=" + tunedDamage.ToString("0.0") + " multiplier=" + multiplier.ToString("0.00")
                    + (targetIsPirateShip ? string.Empty : " (tier x" + tierScale.ToString("0.0") + ", boat x" + boatScale.ToString("0.0") + ")")
                    + " cap=" + (float.IsPositiveInfinity(cap) ? "n/a" : cap.ToString("0.0"))
                    + " maxHull=" + (maxHealth > 0f ? maxHealth.ToString("0") : "unknown"));
            }
        }

        /// <summary>
        /// Reads the field chosen in Apply and converts the boxed value; 0 means unknown, and any
        /// failure is logged and returns 0.
        /// </summary>
        private static float GetWearNTearMaximumHealth(Component wearNTear)
        {
            if (wearNTear == null || WearNTearMaxHealthField == null)
            {
                return 0f;
            }

            try
            {
                object value = WearNTearMaxHealthField.GetValue(wearNTear);
                if (value != null)
                {
                    return Mathf.Max(0f, Convert.ToSingle(value));
                }
            }
            catch (Exception ex)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate ship max-health lookup failed: " + ex.Message);
            }
            return 0f;
        }

        /// <summary>
        /// Prefix on Ship.UpdateSail for pirate ships, skipped on a headless dedicated server. It
        /// saves m_speed in __state and sets it to the controller's DesiredSailMode so vanilla sail
        /// code animates that mode; the postfix restores the saved value.
        /// </summary>
        private static void PirateSailVisualPrefix(Ship __instance, ref SailVisualState __state)
        {
            __state = null;
            AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
            if ((plugin != null && plugin.IsHeadlessDedicatedServer()) || __instance == null || ShipSpeedField == null)
            {
                return;
            }

            PirateShipController controller = __instance.GetComponent<PirateShipController>();
            if (controller == null)
            {
                return;
            }

            // Applied stays false if the conversion or the write throws, so the postfix will not
            // write anything back.
            __state = new SailVisualState();
            try
            {
                __state.PreviousSpeed = ShipSpeedField.GetValue(__instance);
                // DesiredSailMode is converted to the field's type, either its enum or a numeric
                // type.
                object desired = ShipSpeedField.FieldType.IsEnum
                    ? Enum.ToObject(ShipSpeedField.FieldType, controller.DesiredSailMode)
                    : Convert.ChangeType(controller.DesiredSailMode, ShipSpeedField.FieldType);
                ShipSpeedField.SetValue(__instance, desired);
                __state.Applied = true;
            }
            catch (Exception ex)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate sail visual override failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Restores the m_speed saved by the prefix, then refreshes pirate sail appearance after
        /// the vanilla sail update.
        /// </summary>
        private static void PirateSailVisualPostfix(Ship __instance, SailVisualState __state)
        {
            AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
            if ((plugin != null && plugin.IsHeadlessDedicatedServer()) || __instance == null)
            {
                return;
            }

            if (__state != null && __state.Applied && ShipSpeedField != null)
            {
                try
                {
                    ShipSpeedField.SetValue(__instance, __state.PreviousSpeed);
                }
                catch (Exception ex)
                {
                    AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate sail visual restore failed: " + ex.Message);
                }
            }

            if (__instance.GetComponent<PirateShipController>() != null)
            {
                PirateSailAppearance.Refresh(__instance);
            }
        }

        /// <summary>
        /// Reapplies pirate sail appearance after vanilla resizing; skipped on a headless dedicated
        /// server.
        /// </summary>
        private static void PirateSailAppearancePostfix(Ship __instance)
        {
            AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
            if (plugin != null && plugin.IsHeadlessDedicatedServer())
            {
                return;
            }

            if (__instance != null && __instance.GetComponent<PirateShipController>() != null)
            {
                PirateSailAppearance.Refresh(__instance);
            }
        }

        /// <summary>
        /// One tracked pirate sound: its ZSFX, the AudioSources polled for isPlaying, the key it
        /// counts under, and when and where it started, for distance-based replacement.
        /// </summary>
        private sealed class PirateAudioVoice
        {
            internal ZSFX Effect;
            internal AudioSource[] Sources;
            internal string SoundKey;
            internal float StartedAt;
            internal Vector3 Position;
        }

        /// <summary>
        /// Per-call state passed from the melee prefix to its finalizer.
        /// </summary>
        private sealed class ShipboardMeleeState
        {
            internal readonly List<Collider> DisabledShipColliders = new List<Collider>();
        }

        /// <summary>
        /// Cache entry; RefreshAt is in Time.time seconds, while the audio timings use unscaled
        /// time.
        /// </summary>
        private sealed class ShipboardMeleeColliderCache
        {
            internal Ship Ship;
            internal Collider[] Colliders;
            internal float RefreshAt;
        }

        /// <summary>
        /// The saved m_speed and whether the prefix overwrote it.
        /// </summary>
        private sealed class SailVisualState
        {
            internal bool Applied;
            internal object PreviousSpeed;
        }

        /// <summary>
        /// Ref accessors for private AI fields; Character is read through BaseAI, so it works on
        /// any MonsterAI instance.
        /// </summary>
        private static class MonsterAIFields
        {
            internal static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
            internal static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> TargetStatic = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
            internal static readonly AccessTools.FieldRef<BaseAI, Character> Character = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        }
    }
}
