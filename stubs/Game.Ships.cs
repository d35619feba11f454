// Stand-in for the game's ships and building pieces (global namespace): a hull that floats at the water
// level and sails under its sail setting, its helm, its wear and tear, and floating items.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    private static readonly List<Ship> s_ships = new List<Ship>();

    public BoxCollider m_floatCollider;
    public GameObject m_sailObject;
    public float m_sailForceFactor = 2f;
    public float m_backwardForce = 1f;
    public float m_angularDamping = 0.3f;
    public float m_waterLevelOffset = 0.6f;
    public float m_waterDrag = 0.4f;

    private Speed m_speed = Speed.Stop;
    private float m_sailSize;
    private Rigidbody m_body;
    private ZNetView m_nview;
    private readonly List<Player> m_players = new List<Player>();

    private void Awake()
    {
        s_ships.Add(this);
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
        if (m_body != null)
        {
            m_body.useGravity = false;
        }
    }

    private void OnDestroy() => s_ships.Remove(this);

    internal static List<Ship> GetAllShips() => s_ships.Where(s => s != null && s.isActiveAndEnabled).ToList();

    public Speed GetSpeedSetting() => m_speed;

    internal void SetSpeed(Speed speed) => m_speed = speed;

    /// <summary>The top of the hull's float collider, where the deck is.</summary>
    internal float GetDeckHeight() => m_floatCollider != null ? m_floatCollider.bounds.max.y : transform.position.y;

    internal bool IsOnDeck(Vector3 point)
    {
        if (m_floatCollider == null)
        {
            return false;
        }
        Vector3 local = m_floatCollider.transform.InverseTransformPoint(point) - m_floatCollider.center;
        Vector3 half = m_floatCollider.size * 0.5f;
        return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.z) <= half.z && local.y >= -half.y && local.y <= half.y + 2.5f;
    }

    public bool IsPlayerInBoat(Player player) => player != null && (m_players.Contains(player) || IsOnDeck(player.transform.position));

    public bool IsPlayerInBoat(long playerID) => Player.GetAllPlayers().Any(p => p.GetZDOID().UserID == playerID && IsPlayerInBoat(p));

    public bool HaveControllingPlayer() => Player.GetAllPlayers().Any(p => p.GetControlledShip() == this);

    /// <summary>One physics step of the hull: it floats at the water level, the sail pushes it along its heading.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_body == null || m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        UpdateOwner();
        UpdateSail(fixedDeltaTime);
        UpdateSailSize();
        if (!m_nview.IsOwner())
        {
            return;
        }
        // The hull is held to one flat water height with no waves. In the game, the sea surface
        // rises and falls with the waves.
        float water = ZoneSystem.m_waterLevel - m_waterLevelOffset;
        Vector3 p = transform.position;
        Vector3 v = m_body.linearVelocity;
        v.y = (water - p.y) * 2f;
        Vector3 forward = transform.forward;
        // The push here depends only on the speed setting and the hull's heading. The game's ships
        // also weigh the wind's direction against the sail, and this stub never reads the wind.
        float push = m_speed switch
        {
            Speed.Back => -m_backwardForce,
            Speed.Slow => 0.25f * m_sailForceFactor,
            Speed.Half => 0.5f * m_sailForceFactor,
            Speed.Full => m_sailForceFactor,
            _ => 0f,
        };
        Vector3 flat = new Vector3(v.x, 0f, v.z);
        Vector3 along = forward * Vector3.Dot(flat, forward);
        flat = Vector3.MoveTowards(flat, along, flat.magnitude * 2f * fixedDeltaTime);
        flat += forward * push * fixedDeltaTime;
        flat *= Mathf.Clamp01(1f - m_waterDrag * fixedDeltaTime);
        m_body.linearVelocity = new Vector3(flat.x, v.y, flat.z);
        // The hull stays upright, and any turn dies away with the angular damping.
        m_body.angularVelocity = new Vector3(0f, Mathf.Lerp(m_body.angularVelocity.y, 0f, Mathf.Clamp01(m_angularDamping * 10f * fixedDeltaTime)), 0f);
    }

    /// <summary>The owner of a ship is the player who steers it, or else a player aboard.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateOwner()
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        Player pilot = Player.GetAllPlayers().FirstOrDefault(p => p.GetControlledShip() == this) ?? Player.GetAllPlayers().FirstOrDefault(IsPlayerInBoat);
        long owner = pilot == null ? 0L : pilot.GetZDOID().UserID;
        if (owner != 0L && owner != m_nview.GetZDO().GetOwner())
        {
            m_nview.GetZDO().SetOwner(owner);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSail(float dt)
    {
        float target = m_speed switch
        {
            Speed.Slow => 0.1f,
            Speed.Half => 0.5f,
            Speed.Full => 1f,
            _ => 0f,
        };
        m_sailSize = Mathf.MoveTowards(m_sailSize, target, dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSailSize()
    {
        if (m_sailObject != null)
        {
            m_sailObject.transform.localScale = new Vector3(1f, Mathf.Max(0.05f, m_sailSize), 1f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider collider)
    {
        Player player = collider.GetComponent<Player>();
        if (player != null && !m_players.Contains(player))
        {
            m_players.Add(player);
            player.InNumShipVolumes++;
        }
    }

    private void OnTriggerExit(Collider collider)
    {
        Player player = collider.GetComponent<Player>();
        if (player != null && m_players.Remove(player))
        {
            player.InNumShipVolumes--;
        }
    }
}

public class ShipControlls : MonoBehaviour
{
    public Ship m_ship;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_nview?.Register<long>("RequestControl", RPC_RequestControl);
        m_nview?.Register<bool>("RequestRespons", RPC_RequestRespons);
    }

    /// <summary>A player asks the ship's owner for the helm; the answer comes back as RequestRespons.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player) || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        m_pendingPlayer = player;
        m_nview.InvokeRPC("RequestControl", player.GetZDOID().UserID);
        return true;
    }

    private Player m_pendingPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestControl(long sender, long playerID)
    {
        // The playerID argument is ignored, so any asker gets the helm while no one is steering.
        // The game's ship controls also check that the asking player is aboard.
        bool free = !m_ship.HaveControllingPlayer();
        m_nview.InvokeRPC(sender, "RequestRespons", free);
    }

    private void RPC_RequestRespons(long sender, bool granted)
    {
        if (granted && m_pendingPlayer != null)
        {
            m_pendingPlayer.m_controlledShip = m_ship;
        }
        m_pendingPlayer = null;
    }
}

public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    /// <summary>How long an effect object lives before it removes itself.</summary>
    private const float EffectLifetime = 3f;

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Spawns each enabled effect prefab at the position; their sound objects play.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null))
        {
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot, baseParent);
            go.GetComponent<ZSFX>()?.Play();
            Object.Destroy(go, EffectLifetime);
            created.Add(go);
        }
        return created.ToArray();
    }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 1000f;
    public EffectList m_destroyedEffect = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview?.Register<HitData>("RPC_Damage", RPC_Damage);
        ZDO zdo = m_nview == null ? null : m_nview.GetZDO();
        if (zdo != null && zdo.GetFloat("health", -1f) < 0f)
        {
            zdo.Set("health", m_health);
        }
    }

    public float GetHealthPercentage() => m_nview == null || m_nview.GetZDO() == null ? 1f : Mathf.Clamp01(m_nview.GetZDO().GetFloat("health", m_health) / m_health);

    /// <summary>A hit on this piece from any source: sent to the piece's owner, who applies it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_Damage", hit);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner())
        {
            return;
        }
        float health = m_nview.GetZDO().GetFloat("health", m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f)
        {
            Destroy(hit, false);
        }
    }

    /// <summary>Breaks the piece: its effect plays and the object is removed with its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_canBeRemoved = true;
}

public class WaterVolume : MonoBehaviour
{
}

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
    public float m_forceDistance = 1f;
    public float m_force = 0.5f;
    public float m_balanceForceFraction = 0.02f;
    public float m_damping = 0.05f;

    private Rigidbody m_body;

    private void Awake() => m_body = GetComponent<Rigidbody>();

    /// <summary>The sea's surface height: the world is ocean everywhere, so every point has water.</summary>
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut) => ZoneSystem.m_waterLevel;

    /// <summary>Pushes the body up while it is below the water, damped, so it bobs at the surface.</summary>
    private void FixedUpdate()
    {
        if (m_body == null || m_body.isKinematic)
        {
            return;
        }
        float depth = ZoneSystem.m_waterLevel + m_waterLevelOffset - transform.position.y;
        if (depth > 0f)
        {
            float lift = Mathf.Clamp01(depth / Mathf.Max(0.01f, m_forceDistance)) * m_force * 20f;
            m_body.AddForce(Vector3.up * lift, ForceMode.VelocityChange);
            m_body.linearVelocity *= 1f - Mathf.Clamp01(m_damping * 20f * Time.fixedDeltaTime);
        }
    }
}
