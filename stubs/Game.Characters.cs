// Stand-in for the game's creatures (global namespace): characters with health, levels, factions and a plain
// walk, humanoids with an inventory and weapons, the local player, the creature AI as a plain loop, attacks,
// hits and projectiles, status effects and the networked animation and sound parts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_tolerateWater;
    public bool m_flying;
    public float m_speed = 4f;
    public float m_health = 100f;
    public int m_level = 1;
    public Vector3 m_moveDir;
    public EffectList m_hitEffects = new EffectList();
    internal Vector3 m_lookDir;

    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected Rigidbody m_body;
    protected bool m_dead;
    internal HitData m_lastHit;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_body = GetComponent<Rigidbody>();
        m_nview?.Register<HitData>("RPC_Damage", RPC_Damage);
        ZDO zdo = m_nview == null ? null : m_nview.GetZDO();
        if (zdo != null && zdo.GetFloat("health", -1f) < 0f)
        {
            zdo.Set("health", GetMaxHealth());
        }
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters.Where(c => c != null).ToList();

    protected virtual void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && !m_dead)
        {
            UpdateWalking(Time.fixedDeltaTime);
        }
    }

    /// <summary>Moves the character along its move direction on the water or the deck it stands on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateWalking(float dt)
    {
        Vector3 move = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (move.sqrMagnitude > 1e-4f)
        {
            transform.position += move.normalized * m_speed * dt;
        }
        if (!IsFlying() && m_body != null && !m_body.isKinematic)
        {
            Ship ship = GetStandingOnShip();
            float floor = ship != null ? ship.GetDeckHeight() : ZoneSystem.instance != null ? ZoneSystem.m_waterLevel : transform.position.y;
            Vector3 p = transform.position;
            if (p.y < floor)
            {
                transform.position = new Vector3(p.x, floor, p.z);
                m_body.linearVelocity = new Vector3(m_body.linearVelocity.x, Mathf.Max(0f, m_body.linearVelocity.y), m_body.linearVelocity.z);
            }
        }
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;

    public bool IsDead() => m_dead;

    public bool InWater() => ZoneSystem.instance != null && transform.position.y < ZoneSystem.m_waterLevel - 0.2f;

    public bool IsSwimming() => InWater() && GetStandingOnShip() == null;

    /// <summary>
    /// Ground contact here depends only on the global water level and the flying flag. The game
    /// decides it from how recently the character's body touched the ground.
    /// </summary>
    public bool IsOnGround() => !InWater() && !IsFlying();

    public bool IsFlying() => m_flying;

    public void Land() => m_flying = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeOff() => m_flying = true;

    public virtual bool InAttack() => false;

    public virtual bool IsDrawingBow() => false;

    public ZSyncAnimation GetZAnim() => m_zanim;

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    public void SetLevel(int level) => m_level = level;

    public float GetMaxHealth() => m_health * (1f + (m_level - 1));

    public float GetHealth() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat("health", GetMaxHealth()) : GetMaxHealth();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName() => m_name;

    /// <summary>
    /// The ship whose deck this character stands on: its hull bounds hold the character's feet. Only the peer that
    /// owns a character simulates its ground contact, so for others' characters there is none.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Ship GetStandingOnShip()
    {
        if (m_nview != null && !m_nview.IsOwner())
        {
            return null;
        }
        foreach (Ship ship in Ship.GetAllShips())
        {
            if (ship.IsOnDeck(transform.position))
            {
                return ship;
            }
        }
        return null;
    }

    /// <summary>A hit from any source: sent to the owner of this character, who applies it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Damage", hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || m_nview == null || !m_nview.IsOwner())
        {
            return;
        }
        m_lastHit = hit;
        m_hitEffects.Create(hit.m_point, Quaternion.identity);
        // The hit's summed damage is subtracted directly. The game first applies the character's
        // damage modifiers, blocking and armor.
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f)
        {
            m_dead = true;
            OnDeath();
        }
    }

    /// <summary>Drops the character's loot and removes it from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        GetComponent<CharacterDrop>()?.OnDeath();
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop.ItemData m_unarmedWeapon;

    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected Attack m_currentAttack;
    private float m_attackEnd;
    private bool m_itemsGiven;

    protected virtual void Start() => GiveDefaultItems();

    private void GiveDefaultItems()
    {
        if (m_itemsGiven)
        {
            return;
        }
        m_itemsGiven = true;
        List<GameObject> items = new List<GameObject>(m_defaultItems);
        if (m_randomSets != null && m_randomSets.Length > 0)
        {
            items.AddRange(m_randomSets[Random.Range(0, m_randomSets.Length)].m_items);
        }
        if (m_randomWeapon != null && m_randomWeapon.Length > 0)
        {
            items.Add(m_randomWeapon[Random.Range(0, m_randomWeapon.Length)]);
        }
        if (m_randomShield != null && m_randomShield.Length > 0)
        {
            items.Add(m_randomShield[Random.Range(0, m_randomShield.Length)]);
        }
        foreach (GameObject prefab in items.Where(p => p != null))
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null)
            {
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            m_inventory.AddItem(item);
            if (m_rightItem == null && item.IsWeapon())
            {
                EquipItem(item, false);
            }
        }
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Only weapons can be equipped, and always into the right hand. The game's EquipItem also
    /// handles shields, armor and utility items.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsWeapon())
        {
            return false;
        }
        m_rightItem = item;
        return true;
    }

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_unarmedWeapon;

    public override bool InAttack() => m_currentAttack != null && Time.time < m_attackEnd;

    public override bool IsDrawingBow() => InAttack() && m_currentAttack.m_attackType == Attack.AttackType.Projectile;

    /// <summary>Starts an attack with the current weapon: a melee swing hits what is within reach, a shot launches the weapon's projectile.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null || InAttack() || IsDead())
        {
            return false;
        }
        m_lookDir = target != null ? (target.transform.position + Vector3.up - (transform.position + Vector3.up * 1.5f)).normalized : m_lookDir;
        if (target != null)
        {
            Vector3 toTarget = target.transform.position - transform.position;
            toTarget.y = 0f;
            if (toTarget.sqrMagnitude > 1e-4f)
            {
                transform.rotation = Quaternion.LookRotation(toTarget);
            }
        }
        m_currentAttack = weapon.m_shared.m_attack.Clone();
        // An attack lasts a fixed 0.8 seconds here. In the game, an attack lasts as long as its
        // animation state.
        m_attackEnd = Time.time + 0.8f;
        return m_currentAttack.Start(this, weapon, target);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();

    public string m_playerName = "Sailor";
    public bool m_debugFly;
    internal Ship m_controlledShip;
    private readonly SEMan m_seman = new SEMan();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_nview?.GetZDO()?.Set("playerName", m_playerName);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public static List<Player> GetAllPlayers() => s_players.Where(p => p != null).ToList();

    public string GetPlayerName() => m_playerName;

    /// <summary>How many ships' trigger volumes the player is inside, kept by the ships as the player enters and leaves.</summary>
    public int InNumShipVolumes { get; internal set; }

    public Ship GetControlledShip() => m_controlledShip;

    public SEMan GetSEMan() => m_seman;

    /// <summary>The player falls where it stands; its gear stays behind until it is recovered.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        // The only effect here is marking the player dead. In the game, a player's death also
        // creates a tombstone that holds the inventory.
        m_dead = true;
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public bool m_randomFly;
    public bool m_alerted;
    public bool m_aggravated;

    protected Character m_character;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    protected virtual void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_character != null && !m_character.IsDead())
        {
            UpdateAI(Time.fixedDeltaTime);
        }
    }

    protected virtual bool UpdateAI(float dt) => true;

    public void SetAlerted(bool alert) => m_alerted = alert;

    public void SetAggravated(bool aggro) => m_aggravated = aggro;

    public virtual Character GetTargetCreature() => null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    /// <summary>Characters of different factions are enemies, unless they share a non-empty group.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        if (!string.IsNullOrEmpty(a.m_group) && a.m_group == b.m_group)
        {
            return false;
        }
        return a.m_faction != b.m_faction;
    }
}

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public bool m_attackPlayerObjects = true;
    public bool m_attackPlayerObjectsWhenAlerted = true;
    public float m_minAttackInterval = 2f;

    private float m_lastAttackTime = -100f;

    public void SetTarget(Character target) => m_targetCreature = target;

    public override Character GetTargetCreature() => m_targetCreature;

    /// <summary>One step of the creature's mind: find a target, walk to it, and attack it within the weapon's reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHear, out bool canSee);
        Vector3? goal = m_targetCreature != null ? m_targetCreature.transform.position
            : m_targetStatic != null ? m_targetStatic.transform.position : (Vector3?)null;
        if (goal == null || humanoid == null)
        {
            m_character.SetMoveDir(Vector3.zero);
            return true;
        }
        ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
        float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
        Vector3 delta = goal.Value - transform.position;
        if (delta.magnitude <= range)
        {
            m_character.SetMoveDir(Vector3.zero);
            if (Time.time - m_lastAttackTime >= m_minAttackInterval && humanoid.StartAttack(m_targetCreature, false))
            {
                m_lastAttackTime = Time.time;
            }
        }
        else
        {
            m_character.SetMoveDir(delta.normalized);
        }
        return true;
    }

    /// <summary>Keeps a living target, or takes the nearest enemy within view.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        if (m_targetCreature != null && m_targetCreature.IsDead())
        {
            m_targetCreature = null;
        }
        if (m_targetCreature == null)
        {
            m_targetCreature = Character.GetAllCharacters()
                .Where(c => !c.IsDead() && IsEnemy(c) && Vector3.Distance(c.transform.position, transform.position) <= m_viewRange)
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position))
                .FirstOrDefault();
        }
        canHearTarget = canSeeTarget = m_targetCreature != null;
        if (m_targetCreature != null)
        {
            m_alerted = true;
        }
    }
}

public class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
}

public class HitData
{
    public class DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public DamageTypes Clone() => (DamageTypes)MemberwiseClone();
    }

    public DamageTypes m_damage = new DamageTypes();
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker;

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(m_attacker);
        return go == null ? null : go.GetComponent<Character>();
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker == null ? ZDOID.None : attacker.GetZDOID();

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 1f;
    public float m_damage = 20f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 30f;
    public float m_projectileVelMin = 2f;
    public EffectList m_startEffect = new EffectList();

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private Character m_target;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>
    /// This stub never refuses an attack and always returns true. The game's Attack.Start checks
    /// for enough stamina first.
    /// </summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Character target)
    {
        m_character = character;
        m_weapon = weapon;
        m_target = target;
        m_startEffect.Create(character.transform.position, character.transform.rotation, character.transform);
        if (m_attackType == AttackType.Projectile)
        {
            FireProjectile();
        }
        else
        {
            DoMeleeAttack();
        }
        return true;
    }

    private HitData MakeHit(Vector3 point, Vector3 dir)
    {
        HitData hit = new HitData { m_point = point, m_dir = dir };
        // All of the attack's m_damage becomes slash damage here. The game takes the weapon's own
        // damage types instead.
        hit.m_damage.m_slash = m_damage;
        hit.SetAttacker(m_character);
        return hit;
    }

    /// <summary>
    /// Hits the characters and hull pieces whose enabled colliders lie within reach in the swing's direction,
    /// unless another collider stands between.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack()
    {
        Transform t = m_character.transform;
        Vector3 center = t.position + Vector3.up * m_attackHeight;
        Vector3 dir = m_character.m_lookDir.sqrMagnitude > 0f ? m_character.m_lookDir : t.forward;
        HashSet<Component> done = new HashSet<Component>();
        foreach (Collider collider in Physics.OverlapSphere(center, m_attackRange + 0.5f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            Vector3 point = collider.ClosestPoint(center);
            if (collider.transform.IsChildOf(t) || Vector3.Dot((point - center).normalized, dir) < 0.5f || Blocked(center, point, collider))
            {
                continue;
            }
            Character character = collider.GetComponentInParent<Character>();
            WearNTear wear = character == null ? collider.GetComponentInParent<WearNTear>() : null;
            Component target = (Component)character ?? wear;
            if (target != null && done.Add(target))
            {
                HitData hit = MakeHit(point, dir);
                if (character != null)
                {
                    character.Damage(hit);
                }
                else
                {
                    wear.Damage(hit);
                }
            }
        }
    }

    private bool Blocked(Vector3 from, Vector3 to, Collider target)
    {
        Vector3 delta = to - from;
        return Physics.RaycastAll(from, delta, delta.magnitude - 0.05f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
            .Any(hit => hit.collider != target && !hit.collider.transform.IsChildOf(m_character.transform) && hit.distance > 0.01f);
    }

    private void FireProjectile()
    {
        if (m_attackProjectile == null)
        {
            return;
        }
        Vector3 origin = m_character.transform.position + Vector3.up * 1.5f + m_character.transform.forward * 0.5f;
        Vector3 aim = m_target != null ? m_target.transform.position + Vector3.up - origin : m_character.m_lookDir.sqrMagnitude > 0f ? m_character.m_lookDir : m_character.transform.forward;
        GameObject go = Object.Instantiate(m_attackProjectile, origin, Quaternion.LookRotation(aim));
        go.GetComponent<Projectile>()?.Setup(m_character, aim.normalized * Mathf.Max(m_projectileVelMin, m_projectileVel), -1f, MakeHit(origin, aim.normalized), m_weapon);
    }
}

public class Projectile : MonoBehaviour
{
    public float m_gravity;
    public float m_ttl = 4f;
    public EffectList m_hitEffects = new EffectList();

    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon;
    private bool m_didHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData ?? new HitData();
        m_originalHitData.SetAttacker(owner);
        m_weapon = item;
    }

    /// <summary>Flies each fixed step under its gravity and hits the first collider on its path.</summary>
    private void FixedUpdate()
    {
        if (m_didHit)
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 from = transform.position;
        Vector3 step = m_vel * dt;
        foreach (RaycastHit hit in Physics.RaycastAll(from, step, step.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            if (m_owner != null && hit.collider.transform.IsChildOf(m_owner.transform))
            {
                continue;
            }
            OnHit(hit.collider, hit.point, false, hit.normal);
            if (m_didHit)
            {
                return;
            }
        }
        transform.position = from + step;
        if (ZoneSystem.instance != null && transform.position.y < ZoneSystem.m_waterLevel)
        {
            OnHit(null, transform.position, true, Vector3.up);
        }
        if (m_ttl <= 0f && !m_didHit)
        {
            ZNetScene.instance?.Destroy(gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        if (collider != null)
        {
            m_originalHitData.m_point = hitPoint;
            Character character = collider.GetComponentInParent<Character>();
            WearNTear wear = collider.GetComponentInParent<WearNTear>();
            if (character != null)
            {
                character.Damage(m_originalHitData);
            }
            else if (wear != null)
            {
                wear.Damage(m_originalHitData);
            }
        }
        ZNetScene.instance?.Destroy(gameObject);
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";

    public int NameHash() => name.GetStableHashCode();
}

public class SEMan
{
    /// <summary>
    /// Nothing ever adds to this set, so HaveStatusEffect always returns false here. In the game,
    /// the set fills as effects are applied.
    /// </summary>
    private readonly HashSet<int> m_effects = new HashSet<int>();

    public bool HaveStatusEffect(int nameHash) => m_effects.Contains(nameHash);
}

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();

    public static int GetHash(string name) => name.GetStableHashCode();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFloat(int hash, float value) => m_floats[hash] = value;

    /// <summary>
    /// This empty body does nothing. In the game, SetTrigger fires the animator trigger and sends
    /// it to other peers.
    /// </summary>
    public void SetTrigger(string name) { }

    internal float GetFloat(int hash) => m_floats.TryGetValue(hash, out float value) ? value : 0f;
}

/// <summary>
/// This empty component syncs nothing. The game's ZSyncTransform keeps the object's position and
/// rotation in step across peers.
/// </summary>
public class ZSyncTransform : MonoBehaviour
{
}

public class ZSFX : MonoBehaviour
{
    /// <summary>Starts every AudioSource of this sound object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play()
    {
        foreach (AudioSource source in GetComponentsInChildren<AudioSource>())
        {
            source.Play();
        }
    }
}
