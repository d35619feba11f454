// Stand-in for the game's world start (global namespace): the prefabs the plug-in looks up by name, each a plain
// GameObject with the components the code reads, and a world of ocean with this peer as server and host and
// its local player aboard a karve under half sail. The host and the tests start the same world here.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class GameWorld
{
    private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();
    private static Terminal s_console;

    public const long LocalSessionID = 1001L;

    /// <summary>The game's console: it exists before any world, as in the main menu.</summary>
    public static Terminal Console
    {
        get
        {
            if (s_console == null)
            {
                GameObject go = new GameObject("Console");
                Object.DontDestroyOnLoad(go);
                s_console = go.AddComponent<Terminal>();
            }
            return s_console;
        }
    }

    public static GameObject Prefab(string name) => s_prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

    /// <summary>Starts a new world with the given global keys (world progress) and returns the local player.</summary>
    public static Player Start(IEnumerable<string> globalKeys)
    {
        Stop();
        BuildPrefabs();
        new ZDOMan(LocalSessionID);
        new ZRoutedRpc();
        WorldGenerator.instance = new WorldGenerator();
        GameObject main = new GameObject("_GameMain");
        ZNet net = main.AddComponent<ZNet>();
        ZNetScene scene = main.AddComponent<ZNetScene>();
        foreach (GameObject prefab in s_prefabs.Values)
        {
            scene.AddPrefab(prefab);
        }
        ZoneSystem zone = main.AddComponent<ZoneSystem>();
        foreach (string key in globalKeys ?? Enumerable.Empty<string>())
        {
            zone.SetGlobalKey(key);
        }
        main.AddComponent<EnvMan>();
        ObjectDB db = main.AddComponent<ObjectDB>();
        db.m_items.AddRange(s_prefabs.Values.Where(p => p.GetComponent<ItemDrop>() != null));
        StatusEffect corpseRun = new StatusEffect { name = "CorpseRun", m_name = "$se_corpserun_name" };
        db.m_StatusEffects.Add(corpseRun);
        main.AddComponent<RandEventSystem>();
        main.AddComponent<MusicMan>();
        BuildHud(main);
        EngineLoop.FixedStep += dt =>
        {
            foreach (Ship ship in Ship.GetAllShips())
            {
                ship.CustomFixedUpdate(dt);
            }
        };

        Ship karve = Object.Instantiate(Prefab("Karve"), new Vector3(0f, ZoneSystem.m_waterLevel, 0f), Quaternion.identity).GetComponent<Ship>();
        karve.SetSpeed(Ship.Speed.Half);
        // The player stands at the helm, at the stern, as one who has just set sail.
        Vector3 helm = karve.GetComponentInChildren<ShipControlls>().transform.position;
        Player player = Object.Instantiate(Prefab("Player"), new Vector3(helm.x, karve.GetDeckHeight(), helm.z), Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        player.transform.SetParent(karve.transform, true);
        // The host's own player goes into the peer list here as peer LocalSessionID, with no
        // socket. In the game, ZNet's peer list holds only connections to other peers, and the
        // host's player is not one of them.
        net.m_peers.Add(new ZNetPeer { m_uid = LocalSessionID, m_characterID = player.GetZDOID(), m_refPos = player.transform.position });
        GameObject cameraObject = new GameObject("Main Camera");
        cameraObject.AddComponent<Camera>();
        cameraObject.AddComponent<GameCamera>();
        return player;
    }

    /// <summary>Ends the world: every scene object goes, the console and the loaded plug-ins stay.</summary>
    public static void Stop()
    {
        EngineLoop.Reset();
        Player.m_localPlayer = null;
        WorldGenerator.instance = null;
    }

    /// <summary>Another player joins from a peer of its own, standing at the position; modded peers run this plug-in too.</summary>
    public static Player AddPeer(long uid, Vector3 position, bool modded)
    {
        // The remote player's object is that peer's own: created there, it carries its id.
        ZDO zdo = ZDOMan.instance.CreateNewZDO(uid, position, "Player".GetStableHashCode());
        Player player = ZNetScene.instance.CreateObject(zdo).GetComponent<Player>();
        zdo.Set("AtlasPirateShipsInstalled", modded);
        ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = uid, m_socket = new PeerSocket(uid), m_characterID = zdo.m_uid, m_refPos = position });
        return player;
    }

    /// <summary>A peer leaves: its player goes with it, its other objects stay until the server removes the orphans.</summary>
    public static void RemovePeer(long uid)
    {
        ZNetPeer peer = ZNet.instance.GetPeer(uid);
        if (peer == null)
        {
            return;
        }
        ZNet.instance.m_peers.Remove(peer);
        GameObject player = ZNetScene.instance.FindInstance(peer.m_characterID);
        if (player != null)
        {
            ZNetScene.instance.Destroy(player);
        }
    }

    /// <summary>The player takes the helm and sets the sail, as with the game's keys: stop, back, slow, half or full.</summary>
    public static bool SetSail(string setting)
    {
        if (!Enum.TryParse(setting, true, out Ship.Speed speed))
        {
            return false;
        }
        Ship ship = TakeHelm();
        ship?.SetSpeed(speed);
        return ship != null;
    }

    /// <summary>The player at the helm turns the ship by the given degrees.</summary>
    public static bool Turn(float degrees)
    {
        Ship ship = TakeHelm();
        if (ship == null)
        {
            return false;
        }
        // The turn takes effect at once, because the hull and its velocity are both rotated by the
        // same angle about the vertical. A ship moving north at 5 m/s that turns 90 degrees is
        // moving east at 5 m/s in the same step. In the game a ship turns gradually under its
        // rudder as it sails.
        ship.transform.rotation = Quaternion.AngleAxis(degrees, Vector3.up) * ship.transform.rotation;
        Rigidbody body = ship.GetComponent<Rigidbody>();
        body.linearVelocity = Quaternion.AngleAxis(degrees, Vector3.up) * body.linearVelocity;
        return true;
    }

    /// <summary>The local player takes the helm of the ship under him; null when there is none.</summary>
    private static Ship TakeHelm()
    {
        Player player = Player.m_localPlayer;
        Ship ship = player == null ? null : player.GetStandingOnShip();
        if (ship != null)
        {
            player.m_controlledShip = ship;
        }
        return ship;
    }

    /// <summary>
    /// The player's attack, as a click: at the nearest enemy creature within 40 m, or at the nearest other ship's
    /// hull within 40 m when there is no such enemy or <paramref name="hullOnly"/> is set; with the axe when it is
    /// within reach and otherwise a shot of the bow. False when there is nothing to attack.
    /// </summary>
    public static bool PlayerAttack(bool hullOnly = false)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead())
        {
            return false;
        }
        Vector3 eye = player.transform.position + Vector3.up * 1.5f;
        Ship own = player.GetStandingOnShip();
        Character creature = Character.GetAllCharacters()
            .Where(c => !hullOnly && c != player && !c.IsDead() && BaseAI.IsEnemy(player, c) && Vector3.Distance(c.transform.position, eye) <= 40f)
            .OrderBy(c => Vector3.Distance(c.transform.position, eye)).FirstOrDefault();
        // A disabled WearNTear still takes the hits that reach its hull, so hulls are found through their ships.
        Ship hull = creature != null ? null : Ship.GetAllShips()
            .Where(s => s != own && s.GetComponent<WearNTear>() != null && Vector3.Distance(s.transform.position, eye) <= 40f)
            .OrderBy(s => Vector3.Distance(s.transform.position, eye)).FirstOrDefault();
        Vector3 aim;
        if (creature != null)
        {
            aim = creature.transform.position + Vector3.up;
        }
        else if (hull != null)
        {
            aim = new Vector3(hull.transform.position.x, hull.GetDeckHeight() - 0.3f, hull.transform.position.z);
        }
        else
        {
            return false;
        }
        string weapon = Vector3.Distance(aim, eye) <= 3f ? "AxeBronze" : "Bow";
        player.EquipItem(player.GetInventory().GetAllItems().FirstOrDefault(item => item.m_dropPrefab != null && item.m_dropPrefab.name == weapon));
        player.m_lookDir = (aim - eye).normalized;
        return player.StartAttack(creature, false);
    }

    private static void BuildHud(GameObject main)
    {
        EnemyHud hud = main.AddComponent<EnemyHud>();
        hud.m_hudRoot = new GameObject("HudRoot");
        GameObject baseHud = new GameObject("BaseHud");
        baseHud.transform.SetParent(hud.m_hudRoot.transform, false);
        foreach (string part in new[] { "Aware", "Alerted" })
        {
            GameObject icon = new GameObject(part, typeof(RectTransform));
            icon.transform.SetParent(baseHud.transform, false);
        }
        baseHud.SetActive(false);
        hud.m_baseHud = baseHud;
    }

    private static GameObject NewPrefab(string name, params Type[] components)
    {
        GameObject prefab = new GameObject(name, components);
        s_prefabs[name] = prefab;
        return prefab;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition, params Type[] components)
    {
        GameObject child = new GameObject(name, components);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child;
    }

    private static Material NewMaterial(string name, Color color, int textureWidth, int textureHeight)
    {
        // Unity has no public Shader constructor: its shaders come from Shader.Find or from loaded
        // assets. Here one is built from a name and the two property names that the material sets
        // below.
        Material material = new Material(new Shader("Custom/Standard", "_MainTex", "_Color")) { name = name };
        Texture2D texture = new Texture2D(textureWidth, textureHeight, TextureFormat.RGBA32, false) { name = name + "_tex" };
        Color32[] pixels = new Color32[textureWidth * textureHeight];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = new Color32(230, 220, 200, 255);
        }
        texture.SetPixels32(pixels);
        texture.Apply();
        material.SetTexture("_MainTex", texture);
        material.SetColor("_Color", color);
        return material;
    }

    private static void BuildPrefabs()
    {
        if (s_prefabs.Count > 0)
        {
            return;
        }
        bool assets = EngineLoop.CreatingAssets;
        EngineLoop.CreatingAssets = true;
        try
        {
            BuildSounds();
            BuildItems();
            BuildHulls();
            BuildCreatures();
            BuildOthers();
        }
        finally
        {
            EngineLoop.CreatingAssets = assets;
        }
    }

    private static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, int maxStack)
    {
        GameObject prefab = NewPrefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider), typeof(ItemDrop), typeof(Floating));
        prefab.GetComponent<ZNetView>().m_persistent = true;
        prefab.GetComponent<BoxCollider>().size = new Vector3(0.4f, 0.3f, 0.4f);
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_maxStackSize = maxStack };
        return drop.m_itemData;
    }

    private static void Weapon(string name, Skills.SkillType skill, float range, float damage, string projectile = null, float velocity = 0f)
    {
        ItemDrop.ItemData item = Item(name, skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows ? ItemDrop.ItemData.ItemType.Bow : ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        item.m_shared.m_skillType = skill;
        item.m_shared.m_aiAttackRange = range;
        item.m_shared.m_attack = new Attack
        {
            m_attackType = projectile == null ? Attack.AttackType.Horizontal : Attack.AttackType.Projectile,
            m_attackRange = projectile == null ? range : 1.5f,
            m_damage = damage,
            m_attackProjectile = projectile == null ? null : Prefab(projectile),
            m_projectileVel = velocity,
            m_startEffect = Effect("sfx_swing"),
        };
    }

    private static EffectList Effect(string sfx)
    {
        return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab(sfx) } } };
    }

    private static void BuildSounds()
    {
        foreach (string name in new[] { "sfx_arrow_hit", "sfx_blade_hit", "sfx_fire_hit", "sfx_ice_hit", "sfx_wood_hit", "sfx_swing" })
        {
            GameObject sfx = NewPrefab(name, typeof(ZSFX), typeof(AudioSource));
            sfx.GetComponent<AudioSource>().clip = AudioClip.Create(name, 22050, 1, 22050, false);
            sfx.GetComponent<AudioSource>().playOnAwake = false;
        }
    }

    private static void BuildItems()
    {
        string[] materials =
        {
            "Wood", "Coins", "Amber", "AmberPearl", "Ruby", "Resin", "LeatherScraps", "Flint", "FineWood", "Feathers", "BronzeNails", "RoundLog",
            "CoreWood", "SurtlingCore", "IronNails", "IronScrap", "ScrapIron", "Chain", "ElderBark", "AncientBark", "Obsidian", "BlackMetalScrap",
            "Tar", "LinenThread", "Needle", "Barley", "Cloudberry", "LoxMeat", "Onion", "MushroomJotunPuffs", "MushroomMagecap", "YggdrasilWood",
            "BlackMarble", "Softtissue", "SoftTissue", "Sap", "Carapace", "Eitr", "Mandible", "MorgenSinew", "AskHide", "Blackwood", "CeramicPlate",
            "CharredBone", "FlametalOreNew", "ProustitePowder", "SulfurStone", "TrophySkeleton", "BoneFragments",
        };
        foreach (string name in materials)
        {
            Item(name, ItemDrop.ItemData.ItemType.Material, 50);
        }
        foreach (string name in new[] { "ArrowWood", "ArrowFlint", "ArrowBronze", "ArrowFire", "ArrowFrost", "ArrowNeedle", "ArrowCarapace", "ArrowCharred", "BoltBlackmetal", "BoltCarapace", "BoltCharred" })
        {
            Item(name, ItemDrop.ItemData.ItemType.Ammo, 100);
        }
        foreach ((string name, float gravity) in new[] { ("bow_projectile", 2f), ("bolt_projectile", 1f), ("spear_projectile", 5f), ("surtling_fireball", 0f), ("frysling_iceball", 0f), ("charred_fireball", 2f), ("staff_fireball", 0f) })
        {
            GameObject projectile = NewPrefab(name, typeof(ZNetView), typeof(Projectile));
            projectile.GetComponent<ZNetView>().m_persistent = false;
            projectile.GetComponent<Projectile>().m_gravity = gravity;
            projectile.GetComponent<Projectile>().m_hitEffects = Effect(name.Contains("ice") ? "sfx_ice_hit" : name.Contains("fire") ? "sfx_fire_hit" : "sfx_arrow_hit");
        }
        Weapon("AxeBronze", Skills.SkillType.Axes, 2.5f, 35f);
        Weapon("Bow", Skills.SkillType.Bows, 40f, 25f, "bow_projectile", 50f);
        Weapon("skeleton_bow", Skills.SkillType.Bows, 30f, 12f, "bow_projectile", 40f);
        Weapon("skeleton_sword", Skills.SkillType.Swords, 2f, 15f);
        Weapon("draugr_bow", Skills.SkillType.Bows, 30f, 20f, "bow_projectile", 40f);
        Weapon("draugr_axe", Skills.SkillType.Axes, 2f, 30f);
        Weapon("imp_fireball_attack", Skills.SkillType.ElementalMagic, 25f, 25f, "surtling_fireball", 15f);
        Weapon("GoblinSpear", Skills.SkillType.Spears, 25f, 30f, "spear_projectile", 25f);
        Weapon("GoblinSpearDeepNorth", Skills.SkillType.Spears, 25f, 40f, "spear_projectile", 25f);
        Weapon("GoblinSword", Skills.SkillType.Swords, 2f, 40f);
        Weapon("goblin_fireball", Skills.SkillType.ElementalMagic, 25f, 30f, "staff_fireball", 20f);
        Weapon("DvergerArbalest_shoot", Skills.SkillType.Crossbows, 35f, 45f, "bolt_projectile", 60f);
        Weapon("DvergerArbalest_shootAshlands", Skills.SkillType.Crossbows, 35f, 60f, "bolt_projectile", 60f);
        Weapon("DvergerArbalest_shootDeepNorth", Skills.SkillType.Crossbows, 35f, 70f, "bolt_projectile", 60f);
        Weapon("DvergerStaffFire", Skills.SkillType.ElementalMagic, 25f, 50f, "staff_fireball", 20f);
        Weapon("DvergerStaffIce", Skills.SkillType.ElementalMagic, 25f, 50f, "frysling_iceball", 20f);
        Weapon("charred_bow", Skills.SkillType.Bows, 35f, 60f, "bow_projectile", 45f);
        Weapon("charred_magestaff_fire", Skills.SkillType.ElementalMagic, 30f, 70f, "charred_fireball", 20f);
        Weapon("charred_sword", Skills.SkillType.Swords, 2.5f, 70f);
        Weapon("Fenring_attack_flames", Skills.SkillType.ElementalMagic, 6f, 60f);
        Weapon("fenring_claw", Skills.SkillType.Unarmed, 2.5f, 60f);
        Weapon("frysling_fireball_attack", Skills.SkillType.ElementalMagic, 25f, 60f, "frysling_iceball", 15f);
        Weapon("jotunwitch_attack", Skills.SkillType.ElementalMagic, 25f, 80f, "frysling_iceball", 20f);
    }

    private static void BuildHulls()
    {
        foreach ((string name, Vector3 size, float health) in new[]
        {
            ("Raft", new Vector3(2.5f, 1.15f, 4f), 300f),
            ("Karve", new Vector3(3f, 1.35f, 9f), 1000f),
            ("VikingShip", new Vector3(4.5f, 1.7f, 18f), 1500f),
            ("VikingShip_Ashlands", new Vector3(6f, 2f, 24f), 2500f),
        })
        {
            GameObject hull = NewPrefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(Ship), typeof(WearNTear), typeof(Piece));
            hull.GetComponent<Rigidbody>().mass = 500f * size.z;
            hull.GetComponent<WearNTear>().m_health = health;
            hull.GetComponent<Piece>().m_name = "$ship_" + name.ToLowerInvariant();
            Ship ship = hull.GetComponent<Ship>();
            GameObject floatObject = Child(hull, "FloatCollider", Vector3.zero, typeof(BoxCollider));
            ship.m_floatCollider = floatObject.GetComponent<BoxCollider>();
            ship.m_floatCollider.size = size;
            ship.m_floatCollider.center = new Vector3(0f, size.y * 0.5f, 0f);
            BoxCollider onboard = Child(hull, "OnboardTrigger", Vector3.zero, typeof(BoxCollider)).GetComponent<BoxCollider>();
            onboard.isTrigger = true;
            onboard.size = size + new Vector3(0f, 3f, 0f);
            onboard.center = new Vector3(0f, size.y + 1.5f, 0f);
            Child(hull, "hull", Vector3.zero, typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterial = NewMaterial(name + "_hull", Color.white, 8, 8);
            ShipControlls controls = Child(hull, "rudder", new Vector3(0f, size.y, -size.z * 0.4f), typeof(ShipControlls)).GetComponent<ShipControlls>();
            controls.m_ship = ship;
            Child(hull, "piece_chest", new Vector3(0f, size.y, size.z * 0.3f), typeof(Container)).GetComponent<Container>().m_name = "$ship_storage";
            ship.m_sailObject = Child(hull, "Sail", new Vector3(0f, size.y + 3f, 0f));
            Child(ship.m_sailObject, "sail_cloth", Vector3.zero, typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterial = NewMaterial(name + "_sail", Color.white, 64, 32);
            ship.m_sailForceFactor = 1.5f + size.z * 0.12f;
        }
        GameObject crate = NewPrefab("CargoCrate", typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider), typeof(Container), typeof(WearNTear), typeof(Piece), typeof(Floating));
        crate.GetComponent<Container>().m_name = "$piece_cargocrate";
        crate.GetComponent<Container>().m_width = 6;
        crate.GetComponent<Container>().m_height = 3;
        crate.GetComponent<WearNTear>().m_health = 100f;
    }

    private static void BuildCreatures()
    {
        foreach ((string name, Character.Faction faction, float health, string weapon, bool flying) in new[]
        {
            ("Skeleton", Character.Faction.Undead, 40f, "skeleton_sword", false),
            ("Skeleton_Poison", Character.Faction.Undead, 100f, "skeleton_sword", false),
            ("Draugr", Character.Faction.Undead, 100f, "draugr_axe", false),
            ("Draugr_Ranged", Character.Faction.Undead, 100f, "draugr_bow", false),
            ("Draugr_Elite", Character.Faction.Undead, 200f, "draugr_axe", false),
            ("Surtling", Character.Faction.Demon, 20f, "imp_fireball_attack", true),
            ("Goblin", Character.Faction.PlainsMonsters, 175f, "GoblinSword", false),
            ("GoblinArcher", Character.Faction.PlainsMonsters, 175f, "GoblinSpear", false),
            ("GoblinShaman", Character.Faction.PlainsMonsters, 100f, "goblin_fireball", false),
            ("GoblinDeepNorth", Character.Faction.PlainsMonsters, 300f, "GoblinSpearDeepNorth", false),
            ("Fenring", Character.Faction.MountainMonsters, 250f, "fenring_claw", false),
            ("Fenring_Cultist", Character.Faction.MountainMonsters, 400f, "Fenring_attack_flames", false),
            ("Dverger", Character.Faction.Dverger, 400f, "DvergerArbalest_shoot", false),
            ("DvergerMageFire", Character.Faction.Dverger, 400f, "DvergerStaffFire", false),
            ("DvergerMageIce", Character.Faction.Dverger, 400f, "DvergerStaffIce", false),
            ("DvergerAshlands", Character.Faction.Dverger, 600f, "DvergerArbalest_shootAshlands", false),
            ("DvergerDeepNorth", Character.Faction.Dverger, 700f, "DvergerArbalest_shootDeepNorth", false),
            ("Charred_Melee", Character.Faction.Demon, 600f, "charred_sword", false),
            ("Charred_Archer", Character.Faction.Demon, 500f, "charred_bow", false),
            ("Charred_Mage", Character.Faction.Demon, 500f, "charred_magestaff_fire", false),
            ("Charred_Twitcher", Character.Faction.Demon, 250f, "charred_sword", false),
            ("Frysling", Character.Faction.MountainMonsters, 200f, "frysling_fireball_attack", true),
            ("JotunWitch", Character.Faction.MountainMonsters, 800f, "jotunwitch_attack", false),
        })
        {
            GameObject creature = NewPrefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Humanoid), typeof(MonsterAI), typeof(CharacterDrop), typeof(ZSyncAnimation));
            creature.GetComponent<ZNetView>().m_persistent = false;
            creature.GetComponent<CapsuleCollider>().center = new Vector3(0f, 0.9f, 0f);
            creature.GetComponent<CapsuleCollider>().radius = 0.4f;
            creature.GetComponent<CapsuleCollider>().height = 1.8f;
            Humanoid humanoid = creature.GetComponent<Humanoid>();
            humanoid.m_name = "$enemy_" + name.ToLowerInvariant();
            humanoid.m_faction = faction;
            humanoid.m_health = health;
            humanoid.m_flying = flying;
            humanoid.m_randomWeapon = new[] { Prefab(weapon) };
            humanoid.m_hitEffects = Effect("sfx_blade_hit");
            CharacterDrop drop = creature.GetComponent<CharacterDrop>();
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = Prefab("Coins"), m_amountMin = 5, m_amountMax = 15 });
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = Prefab("BoneFragments"), m_amountMin = 1, m_amountMax = 3 });
            Child(creature, "Visual", Vector3.zero, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>().sharedMaterial = NewMaterial(name + "_mat", Color.white, 4, 4);
        }
        GameObject serpent = NewPrefab("Serpent", typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Character), typeof(MonsterAI));
        serpent.GetComponent<Character>().m_name = "$enemy_serpent";
        serpent.GetComponent<Character>().m_faction = Character.Faction.SeaMonsters;
        serpent.GetComponent<Character>().m_health = 800f;
        GameObject player = NewPrefab("Player", typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Player), typeof(ZSyncAnimation));
        player.GetComponent<Rigidbody>().isKinematic = true;
        player.GetComponent<CapsuleCollider>().center = new Vector3(0f, 0.9f, 0f);
        player.GetComponent<CapsuleCollider>().height = 1.8f;
        Player playerCharacter = player.GetComponent<Player>();
        playerCharacter.m_name = "Sailor";
        playerCharacter.m_faction = Character.Faction.Players;
        playerCharacter.m_health = 300f;
        playerCharacter.m_defaultItems = new[] { Prefab("AxeBronze"), Prefab("Bow"), Prefab("ArrowWood") };
    }

    private static void BuildOthers()
    {
        GameObject lantern = NewPrefab("piece_hoodedlantern", typeof(ZNetView), typeof(Piece));
        Child(lantern, "lantern", Vector3.zero, typeof(MeshFilter), typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterial = NewMaterial("lantern", Color.white, 4, 4);
        Light light = Child(lantern, "Point light", new Vector3(0f, 0.3f, 0f), typeof(Light)).GetComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.75f, 0.4f, 1f);
        light.range = 8f;
        Child(lantern, "flare", new Vector3(0f, 0.3f, 0f), typeof(ParticleSystem));
        foreach (string vfx in new[] { "vfx_Smoked", "vfx_ground_fog", "vfx_spawn", "vfx_spawn_large", "vfx_swamp_mist" })
        {
            GameObject effect = NewPrefab(vfx, typeof(ParticleSystem));
            effect.GetComponent<ParticleSystemRenderer>().sharedMaterial = NewMaterial(vfx + "_mat", Color.white, 4, 4);
        }
    }
}

/// <summary>The player's view: it follows the local player, looking where the player looks.</summary>
public class GameCamera : MonoBehaviour
{
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            // Each frame the camera copies the player's rotation and sits 2 m above and 4 m behind
            // him. The game's camera, unlike this stub, is turned and zoomed by the player with
            // the mouse.
            transform.rotation = player.transform.rotation;
            transform.position = player.transform.position + Vector3.up * 2f - player.transform.forward * 4f;
        }
    }
}
