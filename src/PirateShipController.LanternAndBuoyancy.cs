/*
 * Handles collision callbacks for a pirate ship, builds and places a bow lantern, keeps the hull
 * afloat and upright, and publishes attack signals. Collisions go into shared contact state: the
 * obstacle away-direction and time window, and the ship-contact set with its release grace. The
 * lantern comes from a static template copied once from the vanilla hooded lantern's visual
 * components, then instanced under each hull. HoldAfloatWithoutWaterVolume refreshes
 * _noWaterVolume and _lastFloatingY, then calls RescueSubmergedHull, which clears _lastFloatingY
 * after a lift. Attack marks resolve a victim ZDOID and write it to this ship's ZDO, throttled per
 * victim.
 */
using System;
using UnityEngine;

namespace AtlasPirateShips;

internal sealed partial class PirateShipController : MonoBehaviour
{
    /// <summary>
    /// Records contact with static scenery only. Triggers, ships, characters, item drops and
    /// ragdolls are ignored; ship hits are left to RegisterShipCollision. The result is a
    /// horizontal away direction, a contact point, a collider name and an avoidance deadline.
    /// </summary>
    private void RegisterWorldObstacleCollision(Collision collision)
    {
        if (collision == null || collision.collider == null || collision.collider.isTrigger)
        {
            return;
        }

        // Checks the rigidbody's hierarchy as a second try when the collider's own parents carry
        // no Ship component.
        Ship ship = collision.collider.GetComponentInParent<Ship>();
        if (ship == null && collision.rigidbody != null)
        {
            ship = collision.rigidbody.GetComponentInParent<Ship>();
        }

        if (ship != null)
        {
            return;
        }

        if (collision.collider.GetComponentInParent<Character>() != null
            || collision.collider.GetComponentInParent<ItemDrop>() != null
            || collision.collider.GetComponentInParent<Ragdoll>() != null)
        {
            return;
        }

        // A moving, non-kinematic rigidbody is ignored unless it belongs to terrain (Heightmap) or
        // is a leviathan collider. Kinematic bodies and colliders without a rigidbody count as
        // obstacles.
        if (collision.rigidbody != null
            && !collision.rigidbody.isKinematic
            && collision.collider.GetComponentInParent<Heightmap>() == null
            && !IsLeviathanCollider(collision.collider))
        {
            return;
        }

        // Contact normals are summed and contact points averaged over all contacts reported in
        // this callback.
        Vector3 normalSum = Vector3.zero;
        Vector3 pointSum = Vector3.zero;
        int contactCount = collision.contactCount;
        for (int contactIndex = 0; contactIndex < contactCount; contactIndex++)
        {
            ContactPoint contact = collision.GetContact(contactIndex);
            normalSum += contact.normal;
            pointSum += contact.point;
        }

        // Only the horizontal part of the push is kept. For example, a single seabed normal of (0,
        // 1, 0) flattens to zero and falls through to the fallbacks below.
        normalSum.y = 0f;
        // With no contacts, the collider's closest point to the ship's position is used as the
        // contact point.
        _worldObstacleContactPoint = contactCount > 0
            ? pointSum / contactCount
            : SafeClosestPoint(
                collision.collider,
                transform.position);
        // First fallback is the flattened offset from the collider's closest point to the ship. If
        // the ship sits straight above that point, this flattens to zero too, and the second
        // fallback backs the hull off along -forward.
        if (normalSum.sqrMagnitude < 0.01f)
        {
            Vector3 closest = SafeClosestPoint(collision.collider, transform.position);
            normalSum = transform.position - closest;
            normalSum.y = 0f;
        }

        if (normalSum.sqrMagnitude < 0.01f)
        {
            normalSum = -transform.forward;
            normalSum.y = 0f;
        }

        _worldObstacleAwayDirection = normalSum.normalized;
        // Mathf.Max only extends the avoidance window and never shortens one set by an earlier,
        // longer contact. The window is 0.45 s.
        _worldObstacleContactUntil = Mathf.Max(
            _worldObstacleContactUntil,
            Time.time + 0.45f);
        // The name is only read by the warning in RescueSubmergedHull, and only while the
        // avoidance window is still open.
        _worldObstacleContactName = collision.collider.name;
    }

    /// <summary>
    /// Resolves the hit ship first with the same collider-then-rigidbody lookup. It then runs ram,
    /// ship-contact and obstacle handling before the attack notifications.
    /// </summary>
    private void OnCollisionEnter(Collision collision)
    {
        Ship hitShip = null;
        if (collision != null && collision.collider != null)
        {
            hitShip = collision.collider.GetComponentInParent<Ship>();
            if (hitShip == null && collision.rigidbody != null)
            {
                hitShip = collision.rigidbody.GetComponentInParent<Ship>();
            }
        }

        TryHandlePlayerRam(collision);
        RegisterShipCollision(collision);
        RegisterWorldObstacleCollision(collision);

        // Touching the current target ship counts as the attack starting. A relative speed of at
        // least 2 also counts as a landed hit, so a slow 1.5 m/s scrape only starts the attack.
        if (hitShip != null && hitShip == _targetShip)
        {
            NotifyAttackStarted();
            // A non-null hitShip implies collision was non-null, so relativeVelocity can be read
            // here without a further check.
            if (collision.relativeVelocity.magnitude >= 2f)
            {
                NotifyLandedHit();
            }
        }

        // A hard hit on a non-pirate ship other than this one starts battle music only when the
        // local player is aboard that ship.
        if (hitShip != null && hitShip != _ship
            && collision.relativeVelocity.magnitude >= 2f
            && !AtlasPirateShipsPlugin.IsPirateShip(hitShip))
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null && PirateReflection.GetPlayerShip(localPlayer) == hitShip)
            {
                PirateBattleMusic.MarkLocalPlayerEngaged(this);
            }
        }
    }

    /// <summary>
    /// Runs each physics step while touching. Unlike enter, it calls RecordPlayerRamCollision
    /// instead of TryHandlePlayerRam, and re-registering the obstacle keeps pushing its 0.45 s
    /// window forward for as long as contact lasts.
    /// </summary>
    private void OnCollisionStay(Collision collision)
    {
        RecordPlayerRamCollision(collision);
        RegisterShipCollision(collision);
        RegisterWorldObstacleCollision(collision);
    }

    /// <summary>
    /// Drops the released collider from the ship-contact set. Mathf.Max lets the release grace only
    /// lengthen, so a later exit never cuts short an earlier, longer grace.
    /// </summary>
    private void OnCollisionExit(Collision collision)
    {
        if (collision != null && collision.collider != null)
        {
            _shipContacts.Remove(collision.collider);
        }

        _shipContactReleaseGraceUntil = Mathf.Max(
            _shipContactReleaseGraceUntil,
            Time.time + ShipContactReleaseGraceSeconds);
    }

    /// <summary>
    /// Resets contact, recovery, detour and velocity-capture state so a re-enabled controller
    /// starts clean. Timers set to -1 read as already expired, because Time.time is never negative.
    /// </summary>
    private void OnDisable()
    {
        DropLocalBoardingReservationReference();
        _shipContacts.Clear();
        _shipContactReleaseGraceUntil = 0f;
        _worldObstacleContactUntil = -1f;
        _worldObstacleAwayDirection = Vector3.zero;
        _landRecoveryUntil = -1f;
        _landRecoveryStartedAt = -1f;
        _landRecoveryCooldownUntil = -1f;
        _obstacleDetourUntil = -1f;
        _hasDesiredHorizontalVelocity = false;
        _capturedBeforeVanillaPhysics = false;
    }

    /// <summary>
    /// Defers lantern creation until the network time passes the ready tick stored on the ZDO. A
    /// stored value of 0 means no wait.
    /// </summary>
    private void TryEnsurePirateSideLanternAfterSpawn()
    {
        if (_sideLanternRoot != null || _ship == null || _sinking || _defeatBroken)
        {
            return;
        }

        // Without a ZDO the call returns without creating the lantern, so a later call has to
        // retry.
        ZDO zdo = GetCachedZdo();
        if (zdo == null)
        {
            return;
        }

        // Only wait for the ready tick while it still lies in the future.
        long readyTicks = zdo.GetLong("AtlasPirateLanternReadyTicks", 0L);
        if (readyTicks > 0L && ZNet.instance != null
            && ZNet.instance.GetTime().Ticks < readyTicks)
        {
            return;
        }

        EnsurePirateSideLantern();
    }

    /// <summary>
    /// Instantiates the cached template under this hull at a rank-based local offset, scaled to
    /// 0.78. All copied lights lose shadows, and spot or directional lights are aimed 12° below the
    /// hull's forward. The guard makes repeated calls a no-op once a lantern exists.
    /// </summary>
    private void EnsurePirateSideLantern()
    {
        if (_sideLanternRoot != null || _ship == null || _sinking || _defeatBroken)
        {
            return;
        }

        GameObject template = GetOrCreateSanitizedLanternTemplate();
        if (template == null)
        {
            return;
        }

        // worldPositionStays is false, so the position, rotation and scale set below are relative
        // to the hull.
        _sideLanternRoot = Instantiate(template, transform, false);
        if (_sideLanternRoot == null)
        {
            return;
        }

        // Setting the flags to None keeps the instance from being hidden or excluded from saving
        // the way the template root is.
        _sideLanternRoot.hideFlags = HideFlags.None;
        _sideLanternRoot.name = "AtlasPirateBowHoodedLantern";
        // Held inactive until position, scale and light aim are set, then activated at the end.
        _sideLanternRoot.SetActive(false);
        _sideLanternRoot.transform.localPosition =
            CalculatePirateSideLanternLocalPosition();
        _sideLanternRoot.transform.localRotation = Quaternion.identity;
        _sideLanternRoot.transform.localScale = Vector3.one * 0.78f;

        Light[] copiedLights = _sideLanternRoot.GetComponentsInChildren<Light>(true);
        // Rotating forward by +12° about the hull's right axis tilts it downward, so the beam
        // points slightly ahead and toward the water.
        Vector3 pirateForward = Quaternion.AngleAxis(12f, transform.right)
                                * transform.forward;
        Quaternion lightRotation = Quaternion.LookRotation(
            pirateForward.normalized,
            transform.up);
        foreach (Light light in copiedLights)
        {
            if (light == null)
            {
                continue;
            }

            light.shadows = LightShadows.None;
            if (light.type == LightType.Spot || light.type == LightType.Directional)
            {
                light.transform.rotation = lightRotation;
            }
        }

        _sideLanternRoot.SetActive(true);
    }

    /// <summary>
    /// Builds the visual-only template once per process and caches it in a static field. It returns
    /// null, and retries on a later call, while ZNetScene or the vanilla prefab is unavailable.
    /// Only meshes, lights and particles are copied, so instances carry none of the prefab's other
    /// components.
    /// </summary>
    private static GameObject GetOrCreateSanitizedLanternTemplate()
    {
        if (s_sanitizedLanternTemplate != null)
        {
            return s_sanitizedLanternTemplate;
        }

        if (ZNetScene.instance == null)
        {
            return null;
        }

        GameObject vanillaLantern = ZNetScene.instance.GetPrefab("piece_hoodedlantern");
        if (vanillaLantern == null)
        {
            AtlasPirateShipsPlugin.Instance?.LogVerbose(
                "Pirate bow lantern: vanilla piece_hoodedlantern prefab was unavailable.");
            return null;
        }

        var rootObject = new GameObject("AtlasPirateBowHoodedLanternTemplate");
        // The root is deactivated before copying so the added lights, renderers and particle
        // systems do not render or simulate on the template itself.
        rootObject.SetActive(false);
        CopyLanternVisualHierarchy(vanillaLantern.transform, rootObject.transform, true);
        rootObject.hideFlags = HideFlags.HideAndDontSave;
        s_sanitizedLanternTemplate = rootObject;
        return s_sanitizedLanternTemplate;
    }

    /// <summary>
    /// Copies visuals depth-first. The root's components go onto destinationParent itself. Each
    /// child becomes a new GameObject with the same local transform and activeSelf. A branch whose
    /// name marks it as sound is skipped along with its whole subtree.
    /// </summary>
    private static void CopyLanternVisualHierarchy(
        Transform source,
        Transform destinationParent,
        bool sourceIsRoot)
    {
        if (source == null || destinationParent == null)
        {
            return;
        }

        string sourceName = source.gameObject.name ?? string.Empty;
        if (!sourceIsRoot && IsLanternSfxBranchName(sourceName))
        {
            return;
        }

        Transform destinationTransform = destinationParent;
        if (!sourceIsRoot)
        {
            var copiedObject = new GameObject(sourceName);
            copiedObject.SetActive(source.gameObject.activeSelf);
            destinationTransform = copiedObject.transform;
            destinationTransform.SetParent(destinationParent, false);
            destinationTransform.localPosition = source.localPosition;
            destinationTransform.localRotation = source.localRotation;
            destinationTransform.localScale = source.localScale;
        }

        CopyStaticMeshVisuals(source.gameObject, destinationTransform.gameObject);
        CopyLanternLights(source.gameObject, destinationTransform.gameObject);
        CopyLanternParticleVisual(
            source.gameObject,
            destinationTransform.gameObject);

        for (int childIndex = 0; childIndex < source.childCount; childIndex++)
        {
            CopyLanternVisualHierarchy(
                source.GetChild(childIndex),
                destinationTransform,
                false);
        }
    }

    /// <summary>
    /// Matching ignores case. "sfx", "SFX_fire", "fire_SFX" and "LanternSound" all match, but
    /// "SFXHolder" does not, because it has no underscore and contains neither word.
    /// </summary>
    private static bool IsLanternSfxBranchName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        return name.Equals("SFX", StringComparison.OrdinalIgnoreCase)
               || name.StartsWith("SFX_", StringComparison.OrdinalIgnoreCase)
               || name.EndsWith("_SFX", StringComparison.OrdinalIgnoreCase)
               || name.IndexOf("audio", StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("sound", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// A mesh is copied only when the source has both a MeshFilter and a MeshRenderer with a mesh
    /// set. The mesh and materials are shared asset references, not copies. Skinned renderers are
    /// handled on their own, in addition to any static mesh.
    /// </summary>
    private static void CopyStaticMeshVisuals(GameObject source, GameObject destination)
    {
        if (source == null || destination == null)
        {
            return;
        }

        MeshFilter sourceFilter = source.GetComponent<MeshFilter>();
        MeshRenderer sourceRenderer = source.GetComponent<MeshRenderer>();
        if (sourceFilter != null
            && sourceRenderer != null
            && sourceFilter.sharedMesh != null)
        {
            MeshFilter destinationFilter =
                destination.AddComponent<MeshFilter>();
            destinationFilter.sharedMesh = sourceFilter.sharedMesh;
            MeshRenderer destinationRenderer =
                destination.AddComponent<MeshRenderer>();
            destinationRenderer.sharedMaterials = sourceRenderer.sharedMaterials;
            destinationRenderer.enabled = sourceRenderer.enabled;
            destinationRenderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
            destinationRenderer.receiveShadows = sourceRenderer.receiveShadows;
            destinationRenderer.lightProbeUsage = sourceRenderer.lightProbeUsage;
            destinationRenderer.reflectionProbeUsage = sourceRenderer.reflectionProbeUsage;
            destinationRenderer.sortingLayerID = sourceRenderer.sortingLayerID;
            destinationRenderer.sortingOrder = sourceRenderer.sortingOrder;
        }

        SkinnedMeshRenderer sourceSkinnedRenderer =
            source.GetComponent<SkinnedMeshRenderer>();
        if (sourceSkinnedRenderer != null && sourceSkinnedRenderer.sharedMesh != null)
        {
            SkinnedMeshRenderer destinationSkinnedRenderer =
                destination.AddComponent<SkinnedMeshRenderer>();
            destinationSkinnedRenderer.sharedMesh = sourceSkinnedRenderer.sharedMesh;
            destinationSkinnedRenderer.sharedMaterials = sourceSkinnedRenderer.sharedMaterials;
            destinationSkinnedRenderer.enabled = sourceSkinnedRenderer.enabled;
            destinationSkinnedRenderer.shadowCastingMode = sourceSkinnedRenderer.shadowCastingMode;
            destinationSkinnedRenderer.receiveShadows = sourceSkinnedRenderer.receiveShadows;
            destinationSkinnedRenderer.localBounds = sourceSkinnedRenderer.localBounds;
            destinationSkinnedRenderer.updateWhenOffscreen = sourceSkinnedRenderer.updateWhenOffscreen;
            destinationSkinnedRenderer.sortingLayerID = sourceSkinnedRenderer.sortingLayerID;
            destinationSkinnedRenderer.sortingOrder = sourceSkinnedRenderer.sortingOrder;
        }
    }

    /// <summary>
    /// Adds a Light copying the source light's type, colour, range, cookie, culling and render
    /// settings. Nothing is added when the source has no Light.
    /// </summary>
    private static void CopyLanternLights(GameObject source, GameObject destination)
    {
        if (source == null || destination == null)
        {
            return;
        }

        Light sourceLight = source.GetComponent<Light>();
        if (sourceLight == null)
        {
            return;
        }

        Light destinationLight = destination.AddComponent<Light>();
        destinationLight.type = sourceLight.type;
        destinationLight.color = sourceLight.color;
        destinationLight.intensity = sourceLight.intensity;
        destinationLight.bounceIntensity = sourceLight.bounceIntensity;
        destinationLight.range = sourceLight.range;
        destinationLight.spotAngle = sourceLight.spotAngle;
        destinationLight.cookie = sourceLight.cookie;
        destinationLight.cookieSize = sourceLight.cookieSize;
        destinationLight.cullingMask = sourceLight.cullingMask;
        destinationLight.renderMode = sourceLight.renderMode;
        destinationLight.enabled = sourceLight.enabled;

        // The copied light casts no shadows.
        destinationLight.shadows = LightShadows.None;
    }

    /// <summary>
    /// Rebuilds a particle system by copying the main, emission, shape, colour and size modules
    /// plus renderer settings. Simulation space is forced to Local so particles move with the ship
    /// instead of trailing in world space.
    /// </summary>
    private static void CopyLanternParticleVisual(
        GameObject source,
        GameObject destination)
    {
        if (source == null || destination == null)
        {
            return;
        }

        ParticleSystem sourceParticles = source.GetComponent<ParticleSystem>();
        if (sourceParticles == null)
        {
            return;
        }

        var destinationParticles = destination.AddComponent<ParticleSystem>();
        // Cleared right after creation so the new system starts from an empty state before its
        // settings are copied.
        destinationParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        // Particle module structs act as handles, so assigning to these locals writes straight
        // into the destination system.
        ParticleSystem.MainModule srcMain = sourceParticles.main;
        ParticleSystem.MainModule dstMain = destinationParticles.main;
        dstMain.loop = srcMain.loop;
        dstMain.duration = srcMain.duration;
        dstMain.startLifetime = srcMain.startLifetime;
        dstMain.startSpeed = srcMain.startSpeed;
        dstMain.startSize = srcMain.startSize;
        dstMain.startRotation = srcMain.startRotation;
        dstMain.startColor = srcMain.startColor;
        dstMain.gravityModifier = srcMain.gravityModifier;
        dstMain.simulationSpace = ParticleSystemSimulationSpace.Local;
        dstMain.scalingMode = srcMain.scalingMode;
        dstMain.maxParticles = srcMain.maxParticles;
        dstMain.playOnAwake = srcMain.playOnAwake;

        ParticleSystem.EmissionModule srcEm = sourceParticles.emission;
        ParticleSystem.EmissionModule dstEm = destinationParticles.emission;
        dstEm.enabled = srcEm.enabled;
        dstEm.rateOverTime = srcEm.rateOverTime;
        dstEm.rateOverDistance = srcEm.rateOverDistance;
        // Bursts are copied through an array sized to the source's burst count. They are skipped
        // when there are none.
        if (srcEm.burstCount > 0)
        {
            ParticleSystem.Burst[] bursts = new ParticleSystem.Burst[srcEm.burstCount];
            srcEm.GetBursts(bursts);
            dstEm.SetBursts(bursts);
        }

        ParticleSystem.ShapeModule srcShape = sourceParticles.shape;
        ParticleSystem.ShapeModule dstShape = destinationParticles.shape;
        dstShape.enabled = srcShape.enabled;
        if (srcShape.enabled)
        {
            dstShape.shapeType = srcShape.shapeType;
            dstShape.angle = srcShape.angle;
            dstShape.radius = srcShape.radius;
            dstShape.arc = srcShape.arc;
            dstShape.length = srcShape.length;
            dstShape.position = srcShape.position;
            dstShape.rotation = srcShape.rotation;
            dstShape.scale = srcShape.scale;
        }

        ParticleSystem.ColorOverLifetimeModule srcColor =
            sourceParticles.colorOverLifetime;
        ParticleSystem.ColorOverLifetimeModule dstColor =
            destinationParticles.colorOverLifetime;
        dstColor.enabled = srcColor.enabled;
        if (srcColor.enabled)
        {
            dstColor.color = srcColor.color;
        }

        ParticleSystem.SizeOverLifetimeModule srcSize =
            sourceParticles.sizeOverLifetime;
        ParticleSystem.SizeOverLifetimeModule dstSize =
            destinationParticles.sizeOverLifetime;
        dstSize.enabled = srcSize.enabled;
        if (srcSize.enabled)
        {
            dstSize.size = srcSize.size;
        }

        ParticleSystemRenderer sourceRenderer =
            source.GetComponent<ParticleSystemRenderer>();
        // AddComponent<ParticleSystem> also adds a ParticleSystemRenderer, which this lookup
        // finds.
        ParticleSystemRenderer destinationRenderer =
            destinationParticles.GetComponent<ParticleSystemRenderer>();
        if (sourceRenderer != null && destinationRenderer != null)
        {
            destinationRenderer.sharedMaterials = sourceRenderer.sharedMaterials;
            destinationRenderer.enabled = sourceRenderer.enabled;
            destinationRenderer.renderMode = sourceRenderer.renderMode;
            destinationRenderer.alignment = sourceRenderer.alignment;
            destinationRenderer.sortMode = sourceRenderer.sortMode;
            destinationRenderer.sortingLayerID = sourceRenderer.sortingLayerID;
            destinationRenderer.sortingOrder = sourceRenderer.sortingOrder;
        }

        if (sourceParticles.isPlaying)
        {
            destinationParticles.Play(true);
        }
    }

    /// <summary>
    /// Destroys the static template so the next EnsurePirateSideLantern rebuilds it from the
    /// current ZNetScene. Lantern instances on ships are separate objects and are not touched.
    /// </summary>
    internal static void ClearCachedVisualTemplates()
    {
        if (s_sanitizedLanternTemplate != null)
        {
            Destroy(s_sanitizedLanternTemplate);
            s_sanitizedLanternTemplate = null;
        }
    }

    private Vector3 CalculatePirateSideLanternLocalPosition()
    {
        // Ranks below 1 are treated as rank 1. Ranks above 3 take the default, largest offset.
        int hullRank = Mathf.Max(1, PirateDefinitions.GetHullRank(_hullPrefabName));
        // Offsets are in hull-local space: x sideways, y up, z toward the bow. Rank 2, for
        // example, puts the lantern 4.9 units forward and 1.69 up.
        switch (hullRank)
        {
            case 1:
                return new Vector3(
                    0.12f,
                    0.95f,
                    1.08f);
            case 2:
                return new Vector3(0.2f, 1.69f, 4.9f);
            case 3:
                return new Vector3(0.08f, 2.78f, 10.28f);
            default:
                return new Vector3(-0.2f, 6.3f, 15.45f);
        }
    }

    /// <summary>
    /// Switches off every light and renderer but keeps the object. _sideLanternRoot stays non-null,
    /// so EnsurePirateSideLantern will not create a second lantern.
    /// </summary>
    private void DisablePirateSideLantern()
    {
        if (_sideLanternRoot == null)
        {
            return;
        }

        foreach (Light light in _sideLanternRoot.GetComponentsInChildren<Light>(true))
        {
            if (light != null)
            {
                light.enabled = false;
            }
        }

        foreach (Renderer renderer in _sideLanternRoot.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer != null)
            {
                renderer.enabled = false;
            }
        }
    }

    private void LogSpawnHeightDiagnostic()
    {
        // Logs at most once per second, only until _spawnDiagnosticUntil, and only with verbose
        // logging on.
        if (Time.time >= _spawnDiagnosticUntil || Time.time < _nextSpawnDiagnostic
            || _body == null || _plugin == null || !_plugin.IsVerboseLoggingEnabled)
        {
            return;
        }

        _nextSpawnDiagnostic = Time.time + 1f;
        WaterVolume waterVolume = null;
        // A level below -1000 means no loaded water volume at that spot and is logged as "not
        // loaded".
        float waterLevel = Floating.GetWaterLevel(transform.position, ref waterVolume);
        _plugin.LogVerbose(
            "Pirate spawn height: hull=" + _hullPrefabName
            + " y=" + transform.position.y.ToString("0.00")
            + " seaLevel=" + _plugin.GetWaterLevel(transform.position.y).ToString("0.00")
            + " water=" + (waterLevel < -1000f ? "not loaded" : waterLevel.ToString("0.00"))
            + " velY=" + _body.linearVelocity.y.ToString("0.00")
            + " kinematic=" + _body.isKinematic.ToString()
            + " gravity=" + _body.useGravity.ToString()
            + " holding=" + _noWaterVolume.ToString() + ".");
    }

    /// <summary>
    /// Last-resort rescue for a hull far under the water surface. Sustained
    /// deep immersion triggers one lift back to the surface (vertical
    /// velocity zeroed, upright), rate limited so it is not retriggered at once.
    /// </summary>
    private void RescueSubmergedHull(float seaLevel)
    {
        // A defeated or sinking hull is never lifted, and its immersion timer is reset.
        if (_hullDefeated || _defeatBroken || _sinking)
        {
            _submergedSince = -1f;
            return;
        }

        if (Time.time < _nextSubmergedCheck)
        {
            return;
        }

        // The depth check runs at most every 0.25 s, so the timer below advances in quarter-second
        // steps.
        _nextSubmergedCheck = Time.time + 0.25f;
        float centerWaterLevel = Floating.GetWaterLevel(
            transform.position,
            ref _submergedWaterCache);
        // Where no water volume is loaded, the sea level passed in by HoldAfloatWithoutWaterVolume
        // is used instead.
        bool centerHasWaterVolume = centerWaterLevel > -1000f;
        float effectiveWaterLevel = centerHasWaterVolume
            ? centerWaterLevel
            : seaLevel;
        float centerDepth = effectiveWaterLevel - transform.position.y;
        // Deep immersion must last without a break. Any check at or above the rescue depth, or
        // during the cooldown, restarts the timer.
        if (centerDepth <= SubmergedRescueDepth
            || Time.time < _nextSubmergedRescueAllowed)
        {
            _submergedSince = -1f;
            return;
        }

        // The first deep check only starts the timer. The lift happens on the first later check
        // that is at least SubmergedRescueSeconds past it.
        if (_submergedSince < 0f)
        {
            _submergedSince = Time.time;
            return;
        }

        if (Time.time - _submergedSince < SubmergedRescueSeconds)
        {
            return;
        }

        _plugin?.LogWarning(
            "Pirate ship " + _hullPrefabName
            + " was " + centerDepth.ToString("0.0")
            + " m under the "
            + (centerHasWaterVolume
                ? "water surface (" + centerWaterLevel.ToString("0.0") + ")"
                : "sea level (water not loaded)")
            + ", holding=" + _noWaterVolume.ToString()
            + ", mode=" + _movementMode.ToString()
            + ", recentStaticContact="
            + (Time.time < _worldObstacleContactUntil
                ? _worldObstacleContactName
                : "none")
            + "; lifting it back to the surface.");
        // The cooldown starts before the move, so the lift cannot trigger again straight away.
        _nextSubmergedRescueAllowed = Time.time + SubmergedRescueCooldownSeconds;

        // Keep only the horizontal heading; pitch and roll are dropped.
        Vector3 rescuedForward = transform.forward;
        rescuedForward.y = 0f;
        // A hull pointing straight up or down has no usable heading, and identity rotation is
        // used.
        Quaternion rescuedRotation = rescuedForward.sqrMagnitude > 0.01f
            ? Quaternion.LookRotation(rescuedForward.normalized, Vector3.up)
            : Quaternion.identity;

        // The hull is placed 0.3 m above the water level. Rigidbody and
        // transform are both set, so the move takes effect in the same frame.
        Vector3 rescuedPosition = new Vector3(
            transform.position.x,
            effectiveWaterLevel + 0.3f,
            transform.position.z);
        _body.position = rescuedPosition;
        _body.rotation = rescuedRotation;
        transform.SetPositionAndRotation(rescuedPosition, rescuedRotation);

        // Zero only the vertical part so horizontal drift survives the rescue.
        Vector3 rescueVelocity = _body.linearVelocity;
        _body.linearVelocity = new Vector3(rescueVelocity.x, 0f, rescueVelocity.z);
        _body.angularVelocity = Vector3.zero;
        // Clearing the last floating height makes HoldAfloatWithoutWaterVolume hold at sea level +
        // 0.5 until it records a fresh height in loaded water.
        _lastFloatingY = float.NaN;
        _submergedSince = -1f;
    }

    /// <summary>
    /// True when any hull sample (centre or a hull edge) has no loaded water
    /// volume.
    /// </summary>
    private bool IsAnyHullWaterSampleMissing()
    {
        // The centre sample uses the rigidbody's world centre of mass when there is one, otherwise
        // the transform position.
        if (Floating.GetWaterLevel(
                _body != null ? _body.worldCenterOfMass : transform.position,
                ref _waterVolumeCache) < -1000f)
        {
            return true;
        }

        var hullCollider = PirateReflection.GetShipFloatCollider(_ship)
            as BoxCollider;
        // Without a BoxCollider float collider, a 2 × 1 × 4 hull is assumed.
        Vector3 hull = hullCollider != null
            ? hullCollider.size
            : new Vector3(2.0f, 1.0f, 4.0f);
        // Edge samples sit half a beam to each side and half a length fore and aft of the
        // transform position. For a 4-wide, 12-long box that is 2 m to port and starboard and 6 m
        // to bow and stern. The chain stops at the first missing sample, and each point keeps its
        // own water cache.
        Vector3 position = transform.position;
        Vector3 lengthOffset = transform.forward * (hull.z * 0.5f);
        Vector3 beamOffset = transform.right * (hull.x * 0.5f);
        return Floating.GetWaterLevel(
                   position - beamOffset,
                   ref _waterSampleLeft) < -1000f
               || Floating.GetWaterLevel(
                   position + beamOffset,
                   ref _waterSampleRight) < -1000f
               || Floating.GetWaterLevel(
                   position + lengthOffset,
                   ref _waterSampleForward) < -1000f
               || Floating.GetWaterLevel(
                   position - lengthOffset,
                   ref _waterSampleBack) < -1000f;
    }

    /// <summary>
    /// Runs the water-volume check every 0.2 s and then the submerged rescue. While part of the
    /// hull lacks loaded water, it spring-holds the hull at a fixed height in place of buoyancy.
    /// </summary>
    private void HoldAfloatWithoutWaterVolume()
    {
        if (_body == null || _body.isKinematic || _defeatBroken || _plugin == null)
        {
            return;
        }

        float fallbackWaterLevel = _plugin.GetWaterLevel(transform.position.y);
        if (Time.time >= _nextWaterVolumeCheck)
        {
            _nextWaterVolumeCheck = Time.time + 0.2f;
            bool noWaterVolume = IsAnyHullWaterSampleMissing();
            // A height is remembered only in fully loaded water and within 4 of sea level, so a
            // hull mid-fall or far above the surface does not become the hold height.
            if (!noWaterVolume
                && Mathf.Abs(transform.position.y - fallbackWaterLevel) < 4f)
            {
                // Remember the last floating height while real water is loaded.
                _lastFloatingY = transform.position.y;
            }

            // The log is written only when the state flips, not on every check.
            if (noWaterVolume != _noWaterVolume)
            {
                _plugin.LogVerbose(noWaterVolume
                    ? "Pirate ship is (partly) outside loaded water; holding it at sea level until the zone loads."
                    : "Pirate ship is fully in loaded water; normal buoyancy resumed.");
            }

            _noWaterVolume = noWaterVolume;
        }

        RescueSubmergedHull(fallbackWaterLevel);

        if (!_noWaterVolume)
        {
            return;
        }

        // Vertical speed is 2 × the height error, clamped to ±2. For example, 1.5 below the hold
        // height gives 3, clamped to 2 upward, and 0.5 above gives -1.
        float holdY = float.IsNaN(_lastFloatingY)
            ? fallbackWaterLevel + 0.5f
            : _lastFloatingY;
        Vector3 velocity = _body.linearVelocity;
        velocity.y = Mathf.Clamp(
            (holdY - _body.position.y) * 2.0f,
            -2.0f,
            2.0f);
        _body.linearVelocity = velocity;

        // Roll and pitch rates shrink by 10% on each call while holding. Yaw is left unchanged.
        Vector3 angular = _body.angularVelocity;
        angular.x *= 0.9f;
        angular.z *= 0.9f;
        _body.angularVelocity = angular;
    }

    /// <summary>
    /// Caps the roll and pitch rate on every call. Once the hull tilts past the
    /// CapsizeGuardStartDot threshold, it also adds a righting torque and logs at most every 10 s.
    /// </summary>
    private void KeepHullUpright()
    {
        if (_body == null || _body.isKinematic || _defeatBroken)
        {
            return;
        }

        Vector3 angular = _body.angularVelocity;
        // Yaw stays free for manoeuvring; only the roll and pitch rate is
        // capped, keeping its direction.
        float yawVelocity = angular.y;
        Vector3 tiltAngular = new Vector3(angular.x, 0f, angular.z);
        bool tiltCapped = false;
        if (tiltAngular.sqrMagnitude > MaxPitchRollRate * MaxPitchRollRate)
        {
            tiltAngular = tiltAngular.normalized * MaxPitchRollRate;
            tiltCapped = true;
        }

        // This is the cosine of the tilt from vertical: 1 upright, 0 on its side, -1 capsized.
        float cosTilt = Vector3.Dot(transform.up, Vector3.up);
        if (tiltCapped)
        {
            _body.angularVelocity = new Vector3(tiltAngular.x, yawVelocity, tiltAngular.z);
        }

        if (cosTilt > CapsizeGuardStartDot)
        {
            return;
        }

        // The cross product gives the axis that turns the hull's up toward world up. A hull
        // exactly upside down gives a zero vector, so forward is used as the axis instead.
        Vector3 tiltAxis = Vector3.Cross(transform.up, Vector3.up);
        if (tiltAxis.sqrMagnitude < 0.0001f)
        {
            tiltAxis = transform.forward;
        }

        tiltAxis.Normalize();
        // Clamped before Acos because the dot product can fall slightly outside [-1, 1]. A 60°
        // tilt, about 1.05 rad, gives 6.3, and the cap of 12 is reached at 2 rad, about 115°.
        float tiltAngle = Mathf.Acos(Mathf.Clamp(cosTilt, -1f, 1f));
        // The torque is proportional to the tilt, 6 per radian capped at 12, minus
        // 3 times the tilt rate for damping. The y part is zeroed so yaw is never affected.
        Vector3 correctionTorque =
            tiltAxis * Mathf.Min(tiltAngle * 6f, 12f)
            - tiltAngular * 3f;
        correctionTorque.y = 0f;
        // Acceleration mode applies the torque regardless of the hull's mass or inertia. The
        // damping term uses the already-capped tilt rate.
        _body.AddTorque(correctionTorque, ForceMode.Acceleration);

        if (Time.time >= _nextCapsizeLog)
        {
            _nextCapsizeLog = Time.time + 10f;
            Vector3 velocity = _body.linearVelocity;
            _plugin?.LogVerbose("Pirate hull tipping "
                                + (tiltAngle * Mathf.Rad2Deg).ToString("0")
                                + " deg; righting it (hull=" + _hullPrefabName
                                + " mode=" + _movementMode.ToString()
                                + " speed=" + new Vector3(velocity.x, 0f, velocity.z).magnitude.ToString("0.0")
                                + " contacts=" + _shipContacts.Count.ToString()
                                + " reversing=" + (Time.time < _landRecoveryUntil).ToString()
                                + " breakOff=" + (_breakOffUntil > 0f).ToString()
                                + " leading=" + _battleLeading.ToString()
                                + " captainLost=" + _pilotLost.ToString() + ").");
        }
    }

    /// <summary>
    /// Records the player as the target of an attack by this pirate ship, or
    /// the player's ship when the player is aboard a non-pirate ship.
    /// </summary>
    internal void MarkAttackingPlayer(Player victim)
    {
        if (victim == null)
        {
            return;
        }

        // An attack on a ship's crew counts as an attack on the ship.
        Ship victimShip = PirateReflection.GetPlayerShip(victim);
        if (victimShip != null && !AtlasPirateShipsPlugin.IsPirateShip(victimShip))
        {
            MarkAttackingShip(victimShip);
            return;
        }

        // A player on foot, or aboard a pirate ship, is marked by their own ZDOID.
        WriteAttackSignal(victim.GetZDOID());
    }

    /// <summary>
    /// Marks a non-self ship as the victim. The ship's ZDOID is looked up only when the ship
    /// reference changes and is cached with it. A ship without a ZDO resolves to ZDOID.None, which
    /// WriteAttackSignal ignores.
    /// </summary>
    internal void MarkAttackingShip(Ship victimShip)
    {
        if (victimShip == null || victimShip == _ship)
        {
            return;
        }

        if (victimShip != _attackSignalShipRef)
        {
            _attackSignalShipRef = victimShip;
            ZNetView nview = victimShip.GetComponent<ZNetView>();
            ZDO shipZdo = nview == null ? null : nview.GetZDO();
            _attackSignalShipId = shipZdo == null
                ? ZDOID.None
                : shipZdo.m_uid;
        }

        WriteAttackSignal(_attackSignalShipId);
    }

    /// <summary>
    /// Publishes the attack victim and the time until which the attack
    /// signal holds on this ship's ZDO.
    /// </summary>
    private void WriteAttackSignal(ZDOID victim)
    {
        if (victim == ZDOID.None || ZNet.instance == null)
        {
            return;
        }

        ZDO zdo = GetCachedZdo();
        // Only the owner of this ship's ZDO writes the signal, so two peers never both publish it.
        if (zdo == null || !zdo.IsOwner())
        {
            return;
        }

        // DateTime ticks count 100 ns, so the window is 20 s. For the same victim, a rewrite is
        // skipped while more than 12 s remain, so the ZDO is refreshed at most every 8 s. A new
        // victim is written at once.
        long now = ZNet.instance.GetTime().Ticks;
        const long signalWindow = 200000000L;
        if (victim == _attackSignalVictim
            && _attackSignalUntil - now > signalWindow - 80000000L)
        {
            return;
        }

        _attackSignalVictim = victim;
        _attackSignalUntil = now + signalWindow;
        zdo.Set("AtlasPirateAttackVictimZdo", victim);
        zdo.Set("AtlasPirateAttackUntilTicks", _attackSignalUntil);
    }
}
