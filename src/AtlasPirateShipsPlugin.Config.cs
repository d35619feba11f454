using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AtlasPirateShips
{
    public sealed partial class AtlasPirateShipsPlugin : BaseUnityPlugin
    {
        private void BindConfig()
        {
            DifficultyPreset = Config.Bind(
                SectionGeneral,
                "DifficultyPreset",
                PirateDifficulty.Normal,
                "Overall difficulty. Normal is the standard balance.\n" +
                "Easy: 40% of encounters at your current tier (the rest from older, easier tiers), half the chance of fleets and Pirate Battles, 30% more time between encounters, 15% shorter spotting and hearing range, pirates give up after 45 s without landing a hit.\n" +
                "Hard: 80% of encounters at your current tier, 1.5x the chance of fleets and Pirate Battles, 20% less time between encounters, 15% longer spotting and hearing range, pirates give up after 90 s without a hit.\n" +
                "The preset scales the settings below, so your own values still apply on top of it.");

            EnableAutoSpawns = Config.Bind(
                SectionGeneral,
                "EnableAutoSpawns",
                true,
                "Pirate encounters happen on their own while you sail, once Eikthyr is defeated. Turn off to only get pirates from console commands.");

            SpawnIntervalMinSeconds = BindFloat(
                SectionTimer,
                "SpawnIntervalMinSeconds",
                210f, MinimumTier1TimerSeconds, 86400f,
                "Shortest sailing time between encounters, in seconds (default 3.5 minutes). Each wait is rolled between this and SpawnIntervalSeconds, then scaled by the world tier multipliers below. The timer only counts while you sail and pauses while an encounter is still going.");

            SpawnIntervalSeconds = BindFloat(
                SectionTimer,
                "SpawnIntervalSeconds",
                480f, MinimumTier1TimerSeconds, 86400f,
                "Longest sailing time between encounters, in seconds (default 8 minutes), before the world tier multiplier. Each tier's longest wait is then 2.5 minutes shorter.");

            TimerMultiplierTier1 = BindFloat(
                SectionTimer,
                "TimerMultiplierTier1",
                0.8f, 0.25f, 4f,
                "Timer multiplier at world Tier 1 (only Eikthyr defeated). Below 1 = more often. The shortest wait is then cut by 2 minutes (never below 1 minute) and the longest by 2.5 minutes, so the default 0.8 gives about 1-3.9 minutes.");

            TimerMultiplierTier2To3 = BindFloat(
                SectionTimer,
                "TimerMultiplierTier2To3",
                1f, 0.25f, 4f,
                "Timer multiplier at world Tiers 2-3. The shortest wait is then cut by 1:40 at Tier 2 and 1:20 at Tier 3, and the longest by 2.5 minutes, so the default 1.0 gives about 1.8-5.5 minutes (Tier 2) and 2.2-5.5 minutes (Tier 3).");

            TimerMultiplierTier4To5 = BindFloat(
                SectionTimer,
                "TimerMultiplierTier4To5",
                1.15f, 0.25f, 4f,
                "Timer multiplier at world Tiers 4-5. The shortest wait is then cut by 1:00 at Tier 4 and 0:40 at Tier 5, and the longest by 2.5 minutes, so the default 1.15 gives about 3-6.7 minutes (Tier 4) and 3.4-6.7 minutes (Tier 5).");

            TimerMultiplierTier6To7 = BindFloat(
                SectionTimer,
                "TimerMultiplierTier6To7",
                1.3f, 0.25f, 4f,
                "Timer multiplier at world Tiers 6-7. The shortest wait is then cut by 0:20 at Tier 6 (none at Tier 7), and the longest by 2.5 minutes, so the default 1.3 gives about 4.2-7.9 minutes (Tier 6) and 4.6-7.9 minutes (Tier 7).");

            ClearDayTimerSpeedMultiplier = BindFloat(
                SectionTimer,
                "ClearDayTimerSpeedMultiplier",
                1f, 0.1f, 5f,
                "How fast the timer counts down in clear daytime weather. 1.0 = normal speed.");

            FogTimerSpeedMultiplier = BindFloat(
                SectionTimer,
                "FogTimerSpeedMultiplier",
                1.2f, 0.1f, 5f,
                "How fast the timer counts down in daytime fog or mist. 1.2 = 20% faster.");

            NightTimerSpeedMultiplier = BindFloat(
                SectionTimer,
                "NightTimerSpeedMultiplier",
                1.2f, 0.1f, 5f,
                "How fast the timer counts down at night. 1.2 = 20% faster.");

            NightFogTimerSpeedMultiplier = BindFloat(
                SectionTimer,
                "NightFogTimerSpeedMultiplier",
                1.5f, 0.1f, 5f,
                "How fast the timer counts down in fog at night (used instead of stacking the night and fog values).");

            HeavyRainTimerSpeedMultiplier = BindFloat(
                SectionTimer,
                "HeavyRainTimerSpeedMultiplier",
                1f, 0.1f, 5f,
                "How fast the timer counts down in heavy rain, day or night. 1.0 = normal speed.");

            ThunderstormTimerSpeedMultiplier = BindFloat(
                SectionTimer,
                "ThunderstormTimerSpeedMultiplier",
                0.8f, 0.1f, 5f,
                "How fast the timer counts down in thunderstorms, day or night. 0.8 = 20% slower.");

            HeavyEncounterMinutesPerTier = BindFloat(
                SectionTimer,
                "HeavyEncounterMinutesPerTier",
                0.5f, 0f, 30f,
                "Extra wait before the next encounter after a real fight, per encounter tier above 3 (Tier 4 +0.5 min, Tier 7 +2 min at the default). Encounters you avoided add nothing.");

            FleetExtraMinutesPerShip = BindFloat(
                SectionTimer,
                "FleetExtraMinutesPerShip",
                0.5f, 0f, 30f,
                "After a real fight with a fleet, extra minutes per ship on top of HeavyEncounterMinutesPerTier (a 3-ship fleet adds 1.5).");

            BattleCooldownMultiplier = BindFloat(
                SectionTimer,
                "BattleCooldownMultiplier",
                2f, 0f, 10f,
                "After a real fight in a Pirate Battle, the extra wait for its largest fleet is multiplied by this (2 = doubled).");

            VictoryBonusMinutes = BindFloat(
                SectionTimer,
                "VictoryBonusMinutes",
                1f, 0f, 30f,
                "Extra minutes before the next encounter when players sank at least one of the encounter's pirate ships, at any tier. A reward for winning, on top of any heavy-encounter wait. 0 = off.");

            DeathRecoveryPauseMinutes = BindFloat(
                SectionTimer,
                "DeathRecoveryPauseMinutes",
                10f, 0f, 120f,
                "After you die, the timer pauses for up to this many minutes while you go back for your gear. It ends early once your gear is recovered. 0 = off.");

            OceanEntryGraceSeconds = BindFloat(
                SectionTimer,
                "OceanEntryGraceSeconds",
                20f, 0f, 3600f,
                "A ship that has just started sailing (or just entered the Ocean) can't be picked for an encounter for this many seconds. The timer keeps counting meanwhile.");

            SeaSerpentSuppressionRadius = BindFloat(
                SectionTimer,
                "SeaSerpentSuppressionRadius",
                300f, 25f, 5000f,
                "A living Sea Serpent within this many meters pauses pirate encounters, so serpents get their turn. Only serpents loaded in your game count. When the pause ends the timer restarts with a fresh roll.");

            EnableFleetSpawns = Config.Bind(
                SectionEncounters,
                "EnableFleetSpawns",
                true,
                "Encounters can be fleets of 2-4 pirate ships hunting together.");

            FleetSpawnChance = BindFloat(
                SectionEncounters,
                "FleetSpawnChance",
                0.25f, 0f, 1f,
                "Chance an encounter is a fleet, from Tier 4 on. Lower tiers use less: Tier 1 a fixed 10%, Tiers 2 and 3 72% and 88% of this. Fleet size follows your boat (Raft 2 ships, Karve 2-3, Longship and Drakkar 2-4).");

            EnablePirateBattles = Config.Bind(
                SectionEncounters,
                "EnablePirateBattles",
                true,
                "From Tier 2, encounters can be Pirate Battles: 2-3 rival pirate fleets fighting each other, who turn on you if you join in.");

            PirateBattleChance = BindFloat(
                SectionEncounters,
                "PirateBattleChance",
                0.1f, 0f, 1f,
                "Chance an encounter is a Pirate Battle, from Tier 4 on. Tier 1 never has one; Tiers 2 and 3 use 40% and 80% of this.");

            HigherHullChance = BindFloat(
                SectionEncounters,
                "HigherHullChance",
                0.05f, 0f, 1f,
                "Chance a pirate ship is one boat size bigger than yours (full chance on a Raft, 60% of it on a Karve or Longship, never against a Drakkar).");

            BoardingBehaviorChance = BindFloat(
                SectionEncounters,
                "BoardingBehaviorChance",
                0.35f, 0f, 1f,
                "Chance that one ship in an encounter (or in each Pirate Battle fleet) tries to board you, sending crew leaping onto your deck.");

            MeleeBoarderChance = BindFloat(
                SectionEncounters,
                "MeleeBoarderChance",
                0.5f, 0f, 1f,
                "Chance for each boarder on a boarding ship to be a melee fighter instead of an archer or caster. 0 = boarders are always ranged crew.");

            RamBehaviorChance = BindFloat(
                SectionEncounters,
                "RamBehaviorChance",
                0.6f, 0f, 1f,
                "Chance a pirate ship rams you rather than sailing alongside and shooting (broadside).");

            PirateBattleRamBehaviorChance = BindFloat(
                SectionEncounters,
                "PirateBattleRamBehaviorChance",
                0.25f, 0f, 1f,
                "Chance a pirate ship rams a rival pirate ship in a Pirate Battle rather than fighting broadside.");

            PirateBattleAggroRadius = BindFloat(
                SectionEncounters,
                "PirateBattleAggroRadius",
                220f, 120f, 5000f,
                "How far away, in meters, Pirate Battle ships spot rival pirate ships.");

            PirateBattleLeashRadius = BindFloat(
                SectionEncounters,
                "PirateBattleLeashRadius",
                400f, 100f, 10000f,
                "How far, in meters, Pirate Battle ships roam from where the battle started before turning back.");

            SpawnDistanceMin = BindFloat(
                SectionSpawning,
                "SpawnDistanceMin",
                170f, 70f, 250f,
                "Closest distance from you, in meters, at which new pirates appear. The default is just beyond the range at which they hear a ship under full sail (110-150 m). Pirates more than 300 m away are removed, so keep this well below that.");

            SpawnDistanceMax = BindFloat(
                SectionSpawning,
                "SpawnDistanceMax",
                210f, 80f, 260f,
                "Farthest distance from you, in meters, at which new pirates appear.");

            StrictOceanOnly = Config.Bind(
                SectionSpawning,
                "StrictOceanOnly",
                true,
                "Pirates only appear in Ocean water, and pirates with no target keep to the Ocean.");

            SpawnRoamSeconds = BindFloat(
                SectionSpawning,
                "SpawnRoamSeconds",
                10f, 0f, 120f,
                "New pirates roam for this many seconds before they can target you, and can't hear you meanwhile. Attacking them, or getting within SpawnRoamWakeDistance, ends it early. 0 = off.");

            SpawnRoamWakeDistance = BindFloat(
                SectionSpawning,
                "SpawnRoamWakeDistance",
                50f, 0f, 150f,
                "Distance, in meters, at which a roaming new pirate notices a Raft and ends its roaming early. Each bigger boat adds 10 m (Karve 60, Longship 70, Drakkar 80). 0 = only an attack ends it.");

            EnableSpawnFade = Config.Bind(
                SectionSpawning,
                "EnableSpawnFade",
                true,
                "Pirates appear out of a mist effect instead of popping in.");

            SpawnFadeDurationSeconds = BindFloat(
                SectionSpawning,
                "SpawnFadeDurationSeconds",
                1.5f, 0.75f, 8f,
                "How long, in seconds, the ship and crew take to fade in (the mist before and after is extra).");

            AggroVisionRadius = BindFloat(
                SectionDetection,
                "AggroVisionRadius",
                70f, 50f, 5000f,
                "Distance, in meters, at which pirates spot a Raft and attack. Each bigger boat adds 10 m (Drakkar 100 m). Once they spot you they keep chasing well beyond this.");

            PirateHearingRadius = BindFloat(
                SectionDetection,
                "PirateHearingRadius",
                120f, 0f, 500f,
                "Distance, in meters, at which pirates hear a ship under full sail and come looking, without attacking until they spot you. Each bigger boat adds 10 m, and Rafts and Karves are quieter (Raft 110, Karve 120, Longship 140, Drakkar 150 at the defaults). Half sail is heard from 70% of this, rowing from 35%, a stopped ship not at all. 0 = pirates never hear you.");

            RaftHearingReduction = BindFloat(
                SectionDetection,
                "RaftHearingReduction",
                10f, 0f, 200f,
                "Meters taken off the hearing distance for a Raft, so small boats are easier to sneak past. 0 = off.");

            KarveHearingReduction = BindFloat(
                SectionDetection,
                "KarveHearingReduction",
                10f, 0f, 200f,
                "Meters taken off the hearing distance for a Karve. 0 = off.");

            SuspicionGiveUpSeconds = BindFloat(
                SectionDetection,
                "SuspicionGiveUpSeconds",
                50f, 10f, 300f,
                "How long, in seconds, pirates who heard you keep searching after they last heard you. They then go back to roaming and can't turn suspicious again for 30 s.");

            GiveUpWithoutHitSeconds = BindFloat(
                SectionDetection,
                "GiveUpWithoutHitSeconds",
                60f, 0f, 600f,
                "A pirate ship chasing you gives up and sails off after this many seconds without landing a hit (on you, your ship, or a ram) or getting closer. The clock restarts on every hit and every time it gets 20 m closer than before, so a pirate still gaining on you keeps coming. Scaled by DifficultyPreset (Easy 45 s, Hard 90 s at the default). 0 = never gives up.");

            ShipSpeedMultiplier = BindFloat(
                SectionDetection,
                "ShipSpeedMultiplier",
                1f, 0.1f, 3f,
                "Pirate ship sailing speed. Above 1 makes pirates harder to escape.");

            PirateCrewPlayerShipDamageMultiplier = BindFloat(
                SectionCombat,
                "PirateCrewPlayerShipDamageMultiplier",
                0.5f, 0f, 100f,
                "Damage pirate crew attacks do to your boat. Also scaled by the pirates' tier (x1.0 at Tiers 1-3, then 0.1 less per tier down to x0.6 at Tier 7) and your boat (Raft x0.7, Karve x0.8, Longship x0.9, Drakkar x1.0). Rams are normal collision damage and not affected.");

            PirateCrewPlayerShipMaxHitFraction = BindFloat(
                SectionCombat,
                "PirateCrewPlayerShipMaxHitFraction",
                0.1f, 0f, 1f,
                "Most of your boat's max health one pirate hit can take (0.1 = 10%).");

            PirateCrewPirateShipDamageMultiplier = BindFloat(
                SectionCombat,
                "PirateCrewPirateShipDamageMultiplier",
                0.35f, 0f, 100f,
                "Damage pirate crew attacks do to rival pirate ships in Pirate Battles. Pirates never damage their own or allied ships.");

            PirateCrewPirateShipMaxHitFraction = BindFloat(
                SectionCombat,
                "PirateCrewPirateShipMaxHitFraction",
                0.07f, 0f, 1f,
                "Most of a rival pirate ship's max health one pirate hit can take (0.07 = 7%).");

            PirateRangedAttackRange = BindFloat(
                SectionCombat,
                "PirateRangedAttackRange",
                22f, 6f, 40f,
                "Range, in meters, from which pirate archers and casters are willing to attack. Cultists use their own setting below.");

            PirateCultistFlameReach = BindFloat(
                SectionCombat,
                "PirateCultistFlameReach",
                8f, 4f, 16f,
                "How far, in meters, a pirate Cultist's flame breath reaches. World Cultists are unchanged.");

            PirateCultistAIAttackRange = BindFloat(
                SectionCombat,
                "PirateCultistAIAttackRange",
                10f, 4f, 20f,
                "Farthest distance, in meters, from which pirate Cultists use their flame breath.");

            SurtlingProjectileSpeedMultiplier = BindFloat(
                SectionCombat,
                "SurtlingProjectileSpeedMultiplier",
                1.45f, 0.5f, 3f,
                "Speed of pirate Surtlings' fireballs (1 = vanilla), so they can reach across the water.");

            FryslingProjectileSpeedMultiplier = BindFloat(
                SectionCombat,
                "FryslingProjectileSpeedMultiplier",
                1.35f, 0.5f, 3f,
                "Speed of pirate Fryslings' projectiles (1 = vanilla).");

            WarlockProjectileSpeedMultiplier = BindFloat(
                SectionCombat,
                "WarlockProjectileSpeedMultiplier",
                1.2f, 0.5f, 3f,
                "Speed of pirate Charred Warlocks' projectiles (1 = vanilla).");

            WarlockProjectileGravityMultiplier = BindFloat(
                SectionCombat,
                "WarlockProjectileGravityMultiplier",
                0.3f, 0f, 1.5f,
                "Gravity on pirate Charred Warlocks' projectiles (1 = vanilla). Lower = flatter shots over the water.");

            SinkDurationSeconds = BindFloat(
                SectionCombat,
                "SinkDurationSeconds",
                12f, 2f, 600f,
                "How long, in seconds, a defeated pirate ship takes to sink before it disappears.");

            SinkForce = BindFloat(
                SectionCombat,
                "SinkForce",
                0.85f, 0.05f, 20f,
                "How fast a defeated pirate ship goes under while sinking.");

            EnableFactionSails = Config.Bind(
                SectionVisuals,
                "EnableFactionSails",
                true,
                "Pirate sails are colored by their crew's faction.");

            EnableFactionSailEmblems = Config.Bind(
                SectionVisuals,
                "EnableFactionSailEmblems",
                true,
                "Pirate sails carry their faction's emblem.");

            EnableShipAlertIcons = Config.Bind(
                SectionVisuals,
                "EnableShipAlertIcons",
                true,
                "Show vanilla-style alert icons above pirate ships within 150 m while you look at them: yellow while a ship is searching for a player, red when it has spotted one. The red icon fades 5 s after the pirates start attacking.");

            EnablePirateBattleMusic = Config.Bind(
                SectionVisuals,
                "EnablePirateBattleMusic",
                true,
                "Play pirate battle music once a pirate ship spots you. It keeps playing while pirates are after you, on your deck, or any pirate ship is within 100 m, and ends 5 s after that. Raid music still takes priority.");

            PirateBattleMusicFile = Config.Bind(
                SectionVisuals,
                "PirateBattleMusicFile",
                "treasure_hunter.ogg",
                "Song file in the AtlasPirateShips plugin folder: .ogg (recommended), .wav or .mp3. Replace it to use your own music.");

            PirateBattleMusicVolume = BindFloat(
                SectionVisuals,
                "PirateBattleMusicVolume",
                1f, 0f, 2f,
                "Battle music volume. 1 = the same level as Valheim's boss music; the in-game music volume slider still applies.");

            CustomHullSizes = Config.Bind(
                SectionCompatibility,
                "CustomHullSizes",
                string.Empty,
                "Sizes for ships added by other mods, so pirates treat them like the matching vanilla boat (spotting and hearing distance, encounter size, how many boarders fit). Comma-separated PrefabName:Size pairs, where Size is Raft, Karve, Longship or Drakkar (or 1-4). Example: BigCargoShip:Drakkar, SmallSkiff:Raft. Ship names containing raft, karve, longship, vikingship or ashlands are recognised automatically; any other ship counts as a Raft. The vanilla ships themselves cannot be remapped.");

            PirateDefinitions.SetCustomHullSizes(CustomHullSizes.Value);
            CustomHullSizes.SettingChanged += (_, __) => PirateDefinitions.SetCustomHullSizes(CustomHullSizes.Value);

            VerboseLogging = Config.Bind(
                SectionDiagnostics,
                "VerboseLogging",
                false,
                "Write detailed pirate AI, movement and network information to BepInEx/LogOutput.log. Useful for bug reports; leave off for normal play.");

            MoveSettingsFromOldSections();

            ConfigEntry<int> settingsRevision = Config.Bind(
                "Internal",
                "SettingsRevision",
                0,
                "Internal settings-migration marker. Do not edit.");

            if (settingsRevision.Value < 1)
            {
                if (Mathf.Approximately(SpawnIntervalMinSeconds.Value, 420f))
                {
                    SpawnIntervalMinSeconds.Value = 300f;
                    Logger.LogInfo("Migrated SpawnIntervalMinSeconds from the old 420 s default to the new 300 s default.");
                }

                settingsRevision.Value = 1;
            }

            if (settingsRevision.Value < 2)
            {
                if (Mathf.Approximately(SpawnIntervalSeconds.Value, 1200f))
                {
                    SpawnIntervalSeconds.Value = 720f;
                    Logger.LogInfo("Migrated SpawnIntervalSeconds from the old 1200 s default to the new 720 s default.");
                }

                settingsRevision.Value = 2;
            }

            if (settingsRevision.Value < 3)
            {
                MigrateDefault(SpawnIntervalMinSeconds, 300f, 210f);
                MigrateDefault(SpawnIntervalSeconds, 720f, 480f);
                MigrateDefault(AggroVisionRadius, 120f, 70f);
                MigrateDefault(SpawnRoamWakeDistance, 60f, 50f);
                settingsRevision.Value = 3;
            }

            if (settingsRevision.Value < 4)
            {
                MigrateDefault(FogTimerSpeedMultiplier, 1.5f, 1.2f);
                MigrateDefault(NightFogTimerSpeedMultiplier, 1.75f, 1.5f);
                MigrateDefault(HeavyRainTimerSpeedMultiplier, 0.8f, 1f);
                MigrateDefault(ThunderstormTimerSpeedMultiplier, 0.6f, 0.8f);
                settingsRevision.Value = 4;
            }

            if (settingsRevision.Value < 5)
            {
                MigrateDefault(SeaSerpentSuppressionRadius, 200f, 300f);
                settingsRevision.Value = 5;
            }

            if (settingsRevision.Value < 6)
            {
                MigrateDefault(BoardingBehaviorChance, 0.2f, 0.35f);
                settingsRevision.Value = 6;
            }

            if (settingsRevision.Value < 7)
            {
                MigrateDefault(SpawnDistanceMin, 130f, 170f);
                MigrateDefault(SpawnDistanceMax, 170f, 210f);
                settingsRevision.Value = 7;
            }

            if (settingsRevision.Value < 8)
            {
                MigrateDefault(SpawnRoamSeconds, 15f, 10f);
                settingsRevision.Value = 8;
            }

            if (settingsRevision.Value < 9)
            {
                MigrateDefault(GiveUpWithoutHitSeconds, 30f, 40f);
                settingsRevision.Value = 9;
            }

            if (settingsRevision.Value < 10)
            {
                MigrateDefault(GiveUpWithoutHitSeconds, 40f, 60f);
                settingsRevision.Value = 10;
            }

            if (settingsRevision.Value < 11)
            {
                MigrateDefault(SpawnIntervalSeconds, 480f, 600f);
                settingsRevision.Value = 11;
            }

            if (settingsRevision.Value < 12)
            {
                MigrateDefault(SpawnIntervalSeconds, 600f, 480f);
                settingsRevision.Value = 12;
            }

            NormalizeConfigRelationships();
        }


        // Pulls in any settings that earlier versions kept in config sections of their own, so users keep their values.
        private void MoveSettingsFromOldSections()
        {
            try
            {
                Dictionary<ConfigDefinition, string> orphaned = AccessTools
                    .Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config)
                    as Dictionary<ConfigDefinition, string>;
                if (orphaned is null || orphaned.Count == 0)
                {
                    return;
                }

                Dictionary<string, ConfigEntryBase> current =
                    new Dictionary<string, ConfigEntryBase>();
                foreach (ConfigDefinition definition in Config.Keys)
                {
                    current[definition.Key] = Config[definition];
                }

                int moved = 0;
                int retired = 0;
                foreach (KeyValuePair<ConfigDefinition, string> old in orphaned.ToList())
                {
                    if (OldConfigSections.Contains(old.Key.Section))
                    {
                        if (current.TryGetValue(old.Key.Key, out ConfigEntryBase entry) &&
                            entry.Definition.Section != old.Key.Section)
                        {
                            entry.SetSerializedValue(old.Value);
                            moved++;
                        }
                        else
                        {
                            retired++;
                        }

                        orphaned.Remove(old.Key);
                    }
                }

                if (moved + retired > 0)
                {
                    Config.Save();
                    Logger.LogInfo("Moved " + moved + " settings into the new config sections" +
                                   (retired > 0 ? " and removed " + retired + " retired setting(s)" : "") + ".");
                }
            }
            catch (Exception error)
            {
                Logger.LogWarning("Could not carry settings over from the old config sections (they use defaults instead): " + error.Message);
            }
        }

        private void NormalizeConfigRelationships()
        {
            if (SpawnIntervalSeconds.Value < SpawnIntervalMinSeconds.Value)
            {
                SpawnIntervalSeconds.Value = SpawnIntervalMinSeconds.Value;
                Logger.LogWarning("SpawnIntervalSeconds was below SpawnIntervalMinSeconds and has been raised to match it.");
            }

            float requiredMaximumDistance = Mathf.Min(260f, SpawnDistanceMin.Value + 10f);
            if (SpawnDistanceMax.Value < requiredMaximumDistance)
            {
                SpawnDistanceMax.Value = requiredMaximumDistance;
                Logger.LogWarning("SpawnDistanceMax was too close to SpawnDistanceMin and has been raised to preserve the 10 m placement band.");
            }

            if (PirateBattleLeashRadius.Value < PirateBattleAggroRadius.Value)
            {
                PirateBattleLeashRadius.Value = PirateBattleAggroRadius.Value;
                Logger.LogWarning("PirateBattleLeashRadius was below PirateBattleAggroRadius and has been raised to match it.");
            }

            if (Mathf.Clamp01(PirateBattleChance.Value) + Mathf.Clamp01(FleetSpawnChance.Value) > 1.0001f)
            {
                Logger.LogWarning("PirateBattleChance + FleetSpawnChance exceeds 1.0. Pirate Battles keep their configured chance and the normal-fleet group is naturally truncated by the shared encounter roll.");
            }
        }

        internal bool IsServer()
        {
            return ZNet.instance != null && ZNet.instance.IsServer();
        }

        internal bool IsHeadlessDedicatedServer()
        {
            return Application.isBatchMode && IsServer();
        }

        internal void RegisterSeaSerpentCandidate(GameObject candidate)
        {
            if (candidate == null)
            {
                return;
            }

            string candidateName = candidate.name;
            if (string.IsNullOrEmpty(candidateName) ||
                !candidateName.StartsWith("Serpent", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Character serpent = candidate.GetComponent<Character>();
            if (serpent != null)
            {
                _trackedSeaSerpents.Add(serpent);
            }
        }

        private static bool IsSeaSerpentCharacter(Character character)
        {
            if (character == null)
            {
                return false;
            }

            string name = character.gameObject == null ? string.Empty : character.gameObject.name;
            return !string.IsNullOrEmpty(name) &&
                   name.StartsWith("Serpent", StringComparison.OrdinalIgnoreCase);
        }

        private void RefreshSeaSerpentRegistryFromScene()
        {
            Character[] characters = FindObjectsByType<Character>(FindObjectsSortMode.None);
            foreach (Character character in characters)
            {
                if (IsSeaSerpentCharacter(character))
                {
                    _trackedSeaSerpents.Add(character);
                }
            }

            _serpentRegistryPrimed = true;
            _nextSerpentRegistryFallbackScan = Time.time + 60f;
        }

        private bool IsWorldReady()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || Player.GetAllPlayers() == null)
            {
                if (scene == null)
                {
                    _trackedWorldScene = null;
                    _initialMarkerRepairDone = false;
                    _nextMarkerScan = 0f;
                    ClearAutoSpawnShipStates();
                    _serpentSuppressedPlayers.Clear();
                    _nextSerpentSuppressedPlayers.Clear();
                    _trackedSeaSerpents.Clear();
                    _staleSeaSerpents.Clear();
                    _serpentRegistryPrimed = false;
                    _nextSerpentRegistryFallbackScan = 0f;
                    _manualCleanupBlocksSpawns = false;
                    ResetOceanEnvironmentTimerCache();
                    _shipMotionSamples.Clear();
                }

                if (!_loggedNoWorld && Time.time > 10f)
                {
                    _loggedNoWorld = true;
                    Logger.LogDebug("Waiting for a loaded Valheim world.");
                }

                return false;
            }

            _loggedNoWorld = false;
            if (_trackedWorldScene != scene)
            {
                _trackedWorldScene = scene;
                _initialMarkerRepairDone = false;
                _nextMarkerScan = 0f;
                ClearAutoSpawnShipStates();
                _serpentSuppressedPlayers.Clear();
                _nextSerpentSuppressedPlayers.Clear();
                _trackedSeaSerpents.Clear();
                _staleSeaSerpents.Clear();
                _serpentRegistryPrimed = false;
                _nextSerpentRegistryFallbackScan = 0f;
                _manualCleanupBlocksSpawns = false;
                ResetOceanEnvironmentTimerCache();
                _shipMotionSamples.Clear();
            }
            return true;
        }

        private int GetCorpseRunStatusHash()
        {
            if (_corpseRunStatusHash != 0 || ObjectDB.instance == null)
            {
                return _corpseRunStatusHash;
            }

            foreach (StatusEffect effect in ObjectDB.instance.m_StatusEffects)
            {
                if (effect == null)
                {
                    continue;
                }

                if (effect.name == "CorpseRun" || effect.m_name == "$se_corpserun_name")
                {
                    _corpseRunStatusHash = effect.NameHash();
                    return _corpseRunStatusHash;
                }
            }

            _corpseRunStatusHash = "CorpseRun".GetStableHashCode();
            return _corpseRunStatusHash;
        }

        private bool LocalPlayerHasCorpseRun(Player player)
        {
            int corpseRunHash = GetCorpseRunStatusHash();
            SEMan statusEffects = player == null ? null : player.GetSEMan();
            return corpseRunHash != 0 && statusEffects != null && statusEffects.HaveStatusEffect(corpseRunHash);
        }

        internal void StartDeathRecoveryPause()
        {
            float configuredMinutes = DeathRecoveryPauseMinutes == null
                ? 10f
                : Mathf.Clamp(DeathRecoveryPauseMinutes.Value, 0f, 120f);
            if (configuredMinutes <= 0f || ZNet.instance == null)
            {
                return;
            }

            _recoveryPauseUntilTicks = ZNet.instance.GetTime().Ticks +
                                       (long)(configuredMinutes * 60f * 10000000f);
            _nextRecoveryPublish = 0f;
            LogVerbose("Local player died; pirate timer paused for up to " +
                       configuredMinutes.ToString("0.#") + " minutes or until their gear is recovered.");
        }

        private bool LocalPlayerRecoveringGear()
        {
            if (_recoveryPauseUntilTicks <= 0L ||
                ZNet.instance == null)
            {
                return false;
            }

            return ZNet.instance.GetTime().Ticks < _recoveryPauseUntilTicks;
        }
    }
}
