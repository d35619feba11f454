/*
 * Makes a ship or crew object appear gradually. It hides the object's mesh renderers, ramps up a
 * mist particle cloud, and then re-enables the meshes from lowest to highest over a set duration.
 * Afterwards it restores their original enabled states, clears the fade keys in the network object
 * and removes itself. The whole timeline is measured from start ticks stored on the ZDO, so every
 * client that reads them sees the same progress; without them, local time is used. A headless
 * dedicated server skips all visuals and only waits out the timeline. Crew objects also start
 * later, have their own particles and auxiliary renderers hidden, and are flagged combat-ready
 * once revealed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AtlasPirateShips
{
    internal sealed class PirateSpawnFade : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance and built at most once per process. A failed lookup is not
        /// cached, so a later call tries again.
        /// </summary>
        private static Material s_particleMaterial;
        /// <summary>
        /// Seconds the mist builds up before the first mesh reappears; also part of the crew start
        /// delay and the lantern timing.
        /// </summary>
        private const float MistPreRollSeconds = 3f;
        /// <summary>
        /// Seconds the sequence keeps running after the reveal is complete, while the remaining
        /// mist drifts away.
        /// </summary>
        private const float MistLingerSeconds = 5f;

        /// <summary>
        /// Filled by CaptureRenderers and sorted by height. RestoreRenderers empties it, so any
        /// later restore does nothing.
        /// </summary>
        private readonly List<RendererState> _rendererStates = new List<RendererState>();
        private readonly List<CrewParticleState> _crewParticleStates = new List<CrewParticleState>();
        private readonly List<AuxiliaryRendererState> _crewAuxiliaryRenderers = new List<AuxiliaryRendererState>();
        /// <summary>
        /// Only a default; StartMaterialization always overwrites it with a value clamped to
        /// 0.75..8 seconds.
        /// </summary>
        private float _duration = 1.5f;
        private float _startDelay;
        private bool _isCrew;
        /// <summary>
        /// Set while the coroutine is active, so repeated Begin calls on the same object are
        /// ignored rather than restarting the fade.
        /// </summary>
        private bool _running;
        private ZNetView _view;
        private GameObject _particleObject;
        private ParticleSystem _particles;
        /// <summary>
        /// Emission rate reached at full intensity; SetMistEmissionIntensity scales it by the eased
        /// 0..1 value.
        /// </summary>
        private float _mistTargetEmissionRate;
        private GameObject _lowerParticleObject;
        private ParticleSystem _lowerParticles;
        private float _lowerMistTargetEmissionRate;
        /// <summary>
        /// Network clock ticks read from the ZDO when the fade started; 0 means none were stored
        /// and local Time.time is used instead.
        /// </summary>
        private long _networkStartTicks;
        private float _localStartTime;

        internal static void Begin(GameObject targetObject, float duration)
        {
            // A plain spawn has no start delay, so the mist begins at once and meshes start
            // revealing after the 3 second pre-roll.
            BeginInternal(targetObject, duration, 0f, false);
        }

        internal static void BeginCrew(GameObject targetObject, float duration)
        {
            // The crew delay equals pre-roll plus boarding time. For example, 10 clamps to 8,
            // giving a delay of 11: mist starts at 11 s, reveal at 14 s, ready at 22 s, finish at
            // 27 s.
            float boardingDuration = Mathf.Clamp(duration, 0.75f, 8f);
            BeginInternal(targetObject, boardingDuration, MistPreRollSeconds + boardingDuration, true);
        }

        internal static double GetLanternReadySequenceSeconds(float duration)
        {
            float boardedDuration = Mathf.Clamp(duration, 0.75f, 8f);
            // For example, a duration of 2 gives 3 + 2 + 0.3 = 5.3 s, which is 0.3 s after a crew
            // fade with the same duration starts its mist.
            return MistPreRollSeconds + boardedDuration + 0.3;
        }

        private static void BeginInternal(GameObject targetObject, float duration, float startDelay, bool isCrew)
        {
            if (targetObject == null)
            {
                return;
            }

            // An existing component is reused, so a second call while it is running reaches the
            // _running guard and does nothing.
            PirateSpawnFade fade = targetObject.GetComponent<PirateSpawnFade>();
            if (fade == null)
            {
                fade = targetObject.AddComponent<PirateSpawnFade>();
            }

            fade.StartMaterialization(duration, startDelay, isCrew);
        }

        private void StartMaterialization(float duration, float startDelay, bool isCrew)
        {
            if (_running)
            {
                return;
            }

            // The clamp is repeated here because BeginCrew has already clamped its value but Begin
            // has not.
            _duration = Mathf.Clamp(duration, 0.75f, 8f);
            _startDelay = Mathf.Max(0f, startDelay);
            _isCrew = isCrew;
            _view = GetComponent<ZNetView>();
            // The key is read only when a view and ZDO exist. A missing key yields 0, which makes
            // GetSequenceElapsedSeconds fall back to local time.
            _networkStartTicks = _view != null && _view.GetZDO() != null
                ? _view.GetZDO().GetLong("AtlasPirateSpawnFadeStartTicks", 0L)
                : 0L;
            // Recorded even when network ticks exist, because it is the fallback if ZNet.instance
            // is gone later.
            _localStartTime = Time.time;
            _running = true;
            StartCoroutine(MaterializeRoutine());
        }

        /// <summary>
        /// Returns seconds since the fade began, never negative. Every timeline comparison in
        /// MaterializeRoutine goes through this method, so a client that joins late lands partway
        /// through the sequence.
        /// </summary>
        private double GetSequenceElapsedSeconds()
        {
            if (_networkStartTicks > 0L && ZNet.instance != null)
            {
                long currentTicks = ZNet.instance.GetTime().Ticks;
                // Ticks are converted to seconds, and the result is clamped at 0 in case the
                // current network time is behind the stored start.
                return Math.Max(0d, (currentTicks - _networkStartTicks) / (double)TimeSpan.TicksPerSecond);
            }

            return Math.Max(0d, Time.time - _localStartTime);
        }

        private IEnumerator MaterializeRoutine()
        {
            // The timeline is cumulative. With no delay and a 2 s duration, mist starts at 0 s,
            // reveal at 3 s, ready at 5 s and finish at 10 s.
            double mistStartAt = _startDelay;
            double revealStartAt = mistStartAt + MistPreRollSeconds;
            double revealReadyAt = revealStartAt + _duration;
            double finishAt = revealReadyAt + MistLingerSeconds;

            AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
            // A headless server has nothing to draw, but it still keeps the same timing so that
            // the crew combat-ready flag and the final cleanup happen at the same points.
            if (plugin != null && plugin.IsHeadlessDedicatedServer())
            {
                while (GetSequenceElapsedSeconds() < revealReadyAt)
                {
                    yield return null;
                }

                if (_isCrew)
                {
                    MarkCrewCombatReady();
                }

                while (GetSequenceElapsedSeconds() < finishAt)
                {
                    yield return null;
                }

                FinishMaterialization();
                yield break;
            }

            Bounds visualBounds;
            CaptureRenderers(out visualBounds);
            // With no mesh or skinned renderers there is nothing to reveal, so the sequence ends
            // at once; for crew, that also marks it combat-ready immediately.
            if (_rendererStates.Count == 0)
            {
                FinishMaterialization();
                yield break;
            }

            // Meshes are hidden first so nothing shows during the start delay or the mist
            // pre-roll.
            SetAllCapturedRenderers(false);
            if (_isCrew)
            {
                CaptureAndSuppressCrewEffects();
            }

            // If this client sees the object only after the whole sequence has passed, it puts
            // everything back without showing mist.
            if (GetSequenceElapsedSeconds() >= finishAt)
            {
                RestoreRenderers();
                if (_isCrew)
                {
                    RestoreCrewEffects();
                    MarkCrewCombatReady();
                }

                FinishMaterialization();
                yield break;
            }

            while (GetSequenceElapsedSeconds() < mistStartAt)
            {
                yield return null;
            }

            // Mist is created only if the reveal is not already finished; a client joining
            // mid-reveal still gets it, and SetMistEmissionIntensity does nothing when no mist
            // exists.
            if (GetSequenceElapsedSeconds() < revealReadyAt)
            {
                CreateMistParticles(visualBounds);
            }

            int revealedCount = 0;
            // Only renderers that were enabled at capture count, so originally hidden parts stay
            // hidden during the reveal.
            int totalRevealable = CountOriginallyEnabledRenderers();
            while (GetSequenceElapsedSeconds() < revealStartAt)
            {
                float mistRaw = Mathf.Clamp01((float)((GetSequenceElapsedSeconds() - mistStartAt) / MistPreRollSeconds));
                // Smoothstep easing: raw 0.25 gives 0.0625 * 2.5 = 0.156, and raw 0.5 gives 0.5,
                // so emission starts slowly and levels off.
                float mistEase = mistRaw * mistRaw * (3f - 2f * mistRaw);
                SetMistEmissionIntensity(mistEase);
                yield return null;
            }

            SetMistEmissionIntensity(1f);
            while (true)
            {
                float raw = Mathf.Clamp01((float)((GetSequenceElapsedSeconds() - revealStartAt) / _duration));
                float eased = raw * raw * (3f - 2f * raw);
                // For example, 10 renderers at eased 0.156 gives ceil(1.56) = 2. Because the value
                // is rounded up, any progress above zero shows at least one mesh.
                int targetRevealed = Mathf.Clamp(Mathf.CeilToInt(totalRevealable * eased), 0, totalRevealable);
                // Several meshes can be revealed in one frame when the frame rate is low or the
                // client is catching up on elapsed time.
                while (revealedCount < targetRevealed)
                {
                    RevealNextRenderer(ref revealedCount);
                }

                // The check comes after the reveal, so the last frame shows every counted mesh
                // before the loop ends.
                if (raw >= 1f)
                {
                    break;
                }

                yield return null;
            }

            // Also re-applies the original states of any renderers skipped by the counted reveal,
            // and empties the list so later restores do nothing.
            RestoreRenderers();
            if (_isCrew)
            {
                RestoreCrewEffects();
                MarkCrewCombatReady();
            }

            // This is the time left until finish. For example, with finish at 10 s and now at 5.02
            // s, the mist object is destroyed 4.98 + 0.25 = 5.23 s from now.
            float finalLingerSeconds = Mathf.Max(0f, (float)(finishAt - GetSequenceElapsedSeconds()));
            StopMistParticles(finalLingerSeconds + 0.25f);
            while (GetSequenceElapsedSeconds() < finishAt)
            {
                yield return null;
            }

            FinishMaterialization();
        }

        /// <summary>
        /// Collects every mesh and skinned mesh renderer under the object, inactive children
        /// included, and records its enabled state and height. It also merges their world bounds,
        /// which size and place the mist.
        /// </summary>
        private void CaptureRenderers(out Bounds combinedBounds)
        {
            _rendererStates.Clear();
            // A placeholder only; it is replaced by the first renderer's bounds, or by a 2-unit
            // cube if no renderer is found.
            combinedBounds = new Bounds(transform.position, Vector3.one);
            bool initialized = false;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }

                MeshRenderer meshRenderer = renderer as MeshRenderer;
                SkinnedMeshRenderer skinnedRenderer = renderer as SkinnedMeshRenderer;
                if (meshRenderer == null && skinnedRenderer == null)
                {
                    // Only reveal actual ship meshes. Particle systems, trail renderers,
                    // and other helper VFX should not become opaque "renderers".
                    continue;
                }

                Bounds rendererBounds = renderer.bounds;
                if (!initialized)
                {
                    combinedBounds = rendererBounds;
                    initialized = true;
                }
                else
                {
                    combinedBounds.Encapsulate(rendererBounds);
                }

                _rendererStates.Add(new RendererState
                {
                    Renderer = renderer,
                    OriginalEnabled = renderer.enabled,
                    SortHeight = rendererBounds.center.y,
                    StableOrder = renderer.GetInstanceID()
                });
            }

            // Lower mesh centers reveal first.
            _rendererStates.Sort(delegate(RendererState a, RendererState b)
            {
                int byHeight = a.SortHeight.CompareTo(b.SortHeight);
                if (byHeight != 0)
                {
                    return byHeight;
                }

                return a.StableOrder.CompareTo(b.StableOrder);
            });

            if (!initialized)
            {
                // A 2-unit cube at the object's position gives the mist a minimal volume when no
                // mesh exists.
                combinedBounds = new Bounds(transform.position, Vector3.one * 2f);
            }
        }

        /// <summary>
        /// Gives the number of reveal steps; destroyed renderers and renderers that started
        /// disabled are left out.
        /// </summary>
        private int CountOriginallyEnabledRenderers()
        {
            int count = 0;
            foreach (RendererState state in _rendererStates)
            {
                if (state != null && state.Renderer != null && state.OriginalEnabled)
                {
                    count++;
                }
            }

            return count;
        }

        private void SetAllCapturedRenderers(bool enabled)
        {
            foreach (RendererState state in _rendererStates)
            {
                if (state == null || state.Renderer == null)
                {
                    continue;
                }

                // Passing true restores only renderers that were originally enabled; passing false
                // hides all of them.
                state.Renderer.enabled = enabled && state.OriginalEnabled;
            }
        }

        /// <summary>
        /// Enables the eligible renderer whose position among originally enabled, still-existing
        /// entries equals revealedCount. For example, a count of 2 enables the third one. Each call
        /// scans from the start of the sorted list.
        /// </summary>
        private void RevealNextRenderer(ref int revealedCount)
        {
            int seenOriginallyEnabled = 0;
            foreach (RendererState state in _rendererStates)
            {
                if (state == null || state.Renderer == null || !state.OriginalEnabled)
                {
                    continue;
                }

                if (seenOriginallyEnabled == revealedCount)
                {
                    state.Renderer.enabled = true;
                    revealedCount++;
                    return;
                }

                seenOriginallyEnabled++;
            }
        }

        /// <summary>
        /// Records and switches off the crew's own effects so they stay invisible while the body is
        /// hidden. Particle systems are stopped and cleared; other renderer types that are neither
        /// meshes nor particles, such as trail or line renderers, are disabled.
        /// </summary>
        private void CaptureAndSuppressCrewEffects()
        {
            _crewParticleStates.Clear();
            _crewAuxiliaryRenderers.Clear();

            foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true))
            {
                // The fade's own mist systems are excluded so that suppressing crew effects never
                // stops the materialization mist.
                if (system == null || system == _particles || system == _lowerParticles)
                {
                    continue;
                }

                ParticleSystemRenderer systemRenderer = system.GetComponent<ParticleSystemRenderer>();
                _crewParticleStates.Add(new CrewParticleState
                {
                    System = system,
                    Renderer = systemRenderer,
                    OriginalRendererEnabled = systemRenderer != null && systemRenderer.enabled,
                    WasPlaying = system.isPlaying
                });

                if (systemRenderer != null)
                {
                    systemRenderer.enabled = false;
                }

                // Clearing as well as stopping removes particles already alive, so nothing floats
                // where the hidden body is.
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null ||
                    renderer is MeshRenderer ||
                    renderer is SkinnedMeshRenderer ||
                    renderer is ParticleSystemRenderer)
                {
                    continue;
                }

                _crewAuxiliaryRenderers.Add(new AuxiliaryRendererState
                {
                    Renderer = renderer,
                    OriginalEnabled = renderer.enabled
                });
                renderer.enabled = false;
            }
        }

        /// <summary>
        /// Undoes CaptureAndSuppressCrewEffects. Both lists are emptied afterwards, so the repeated
        /// calls from the routine, FinishMaterialization and OnDestroy apply the restore only once.
        /// </summary>
        private void RestoreCrewEffects()
        {
            foreach (CrewParticleState state in _crewParticleStates)
            {
                if (state == null || state.System == null)
                {
                    continue;
                }

                // A system that was playing before, or that something restarted while it was
                // hidden, is played again.
                bool shouldPlay = state.WasPlaying || state.System.isPlaying;
                // Particles are cleared before the renderer is re-enabled, so anything emitted
                // while hidden does not appear all at once.
                state.System.Clear(true);
                if (state.Renderer != null)
                {
                    state.Renderer.enabled = state.OriginalRendererEnabled;
                }

                if (shouldPlay)
                {
                    state.System.Play(true);
                }
            }

            _crewParticleStates.Clear();

            foreach (AuxiliaryRendererState state in _crewAuxiliaryRenderers)
            {
                if (state != null && state.Renderer != null)
                {
                    state.Renderer.enabled = state.OriginalEnabled;
                }
            }

            _crewAuxiliaryRenderers.Clear();
        }

        /// <summary>
        /// Builds the main mist cloud around the combined mesh bounds. It starts at zero emission;
        /// SetMistEmissionIntensity raises the rate during the pre-roll and StopMistParticles ends
        /// it. Without a usable material the reveal still runs with no mist.
        /// </summary>
        private void CreateMistParticles(Bounds visualBounds)
        {
            Material material = GetParticleMaterial();
            if (material == null)
            {
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Spawn materialization: no compatible particle shader found; using progressive renderer reveal only.");
                return;
            }

            _particleObject = new GameObject("AtlasPirateMaterializationMist");
            Vector3 visualSize = visualBounds.size;
            float largest = Mathf.Max(visualSize.x, Mathf.Max(visualSize.y, visualSize.z));
            // Objects larger than 8 units in any dimension get the denser large curtain, with
            // more, bigger and longer-lived particles.
            bool useLargeMistCurtain = largest > 8f;
            // For a large object 10 units tall the cloud drops by 0.55; the drop is clamped to
            // 0.35..0.9, and small objects are not lowered.
            float lift = useLargeMistCurtain
                ? Mathf.Clamp(visualSize.y * 0.055f, 0.35f, 0.9f)
                : 0f;
            _particleObject.transform.position = visualBounds.center - Vector3.up * lift;
            _particleObject.transform.rotation = Quaternion.identity;
            // It is parented with its world position kept, so the mist stays with the object while
            // it is alive.
            _particleObject.transform.SetParent(transform, true);

            _particles = _particleObject.AddComponent<ParticleSystem>();
            ParticleSystemRenderer particleRenderer = _particleObject.GetComponent<ParticleSystemRenderer>();
            particleRenderer.sharedMaterial = material;
            particleRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            particleRenderer.sortingFudge = 1f;

            ParticleSystem.MainModule main = _particles.main;
            main.loop = true;
            main.duration = Mathf.Max(1f, _duration);
            // In world simulation space, particles already emitted stay where they spawned, even
            // if the parent moves or the mist is later detached.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;
            main.maxParticles = useLargeMistCurtain ? 900 : 180;
            main.startLifetime = new ParticleSystem.MinMaxCurve(useLargeMistCurtain ? 3.6f : 1.8f, useLargeMistCurtain ? 5f : 2.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, useLargeMistCurtain ? 0.85f : 0.35f);
            // For example, a largest dimension of 20 gives a large-curtain size of 3.6 (clamped to
            // 1.8..6.5), and 3 gives a small-cloud size of 1.2 (clamped to 0.85..2).
            float particleSize = useLargeMistCurtain
                ? Mathf.Clamp(largest * 0.18f, 1.8f, 6.5f)
                : Mathf.Clamp(largest * 0.4f, 0.85f, 2f);
            main.startSize = new ParticleSystem.MinMaxCurve(particleSize * 0.85f, particleSize * 1.55f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.68f, 0.76f, 0.78f, 0.52f),
                new Color(0.92f, 0.95f, 0.93f, 0.78f));

            ParticleSystem.ShapeModule shape = _particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The emission box is somewhat wider and taller than the meshes, with a minimum size
            // so small objects still get a visible cloud.
            shape.scale = new Vector3(
                Mathf.Max(1.5f, visualSize.x * 1.14f),
                Mathf.Max(1.75f, visualSize.y * 1.22f),
                Mathf.Max(1.5f, visualSize.z * 1.14f));

            ParticleSystem.EmissionModule emission = _particles.emission;
            emission.enabled = true;
            _mistTargetEmissionRate = useLargeMistCurtain ? 240f : 55f;
            // The cloud starts with no emission; the target rate is only reached through
            // SetMistEmissionIntensity.
            emission.rateOverTime = 0f;

            ParticleSystem.VelocityOverLifetimeModule velocity = _particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.08f, useLargeMistCurtain ? 0.42f : 0.2f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            ParticleSystem.NoiseModule noise = _particles.noise;
            noise.enabled = true;
            noise.strength = useLargeMistCurtain ? 0.7f : 0.28f;
            noise.frequency = useLargeMistCurtain ? 0.16f : 0.26f;
            noise.scrollSpeed = 0.12f;

            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = _particles.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient alphaGradient = new Gradient();
            // Each particle becomes fully opaque at 8% of its lifetime, eases to 0.78 by 72%, and
            // fades to zero at the end, so it never pops in or out.
            alphaGradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0.65f, 0f),
                    new GradientAlphaKey(1f, 0.08f),
                    new GradientAlphaKey(0.78f, 0.72f),
                    new GradientAlphaKey(0f, 1f)
                });
            colorOverLifetime.color = alphaGradient;

            _particles.Play(true);

            // The extra low slab is only added for large non-crew objects.
            if (useLargeMistCurtain && !_isCrew)
            {
                CreateLowerHullMist(material, visualBounds, largest);
            }
        }

        /// <summary>
        /// Adds a second, flatter mist layer at the base of the bounds with a fixed target rate. It
        /// follows the main cloud's emission ramp and is stopped along with it.
        /// </summary>
        private void CreateLowerHullMist(Material material, Bounds visualBounds, float largest)
        {
            Vector3 size = visualBounds.size;
            float slabHeight = Mathf.Clamp(size.y * 0.3f, 1.35f, 3.5f);
            // The slab center sits 30% of its height above the bounds minimum, so part of it
            // reaches below the lowest mesh. For example, a height of 10 gives a 3-unit slab
            // spanning from 0.6 below the bottom to 2.4 above it.
            float slabCenterY = visualBounds.min.y + slabHeight * 0.3f;

            _lowerParticleObject = new GameObject("AtlasPirateMaterializationLowerHullMist");
            _lowerParticleObject.transform.position = new Vector3(visualBounds.center.x, slabCenterY, visualBounds.center.z);
            _lowerParticleObject.transform.rotation = Quaternion.identity;
            _lowerParticleObject.transform.SetParent(transform, true);

            _lowerParticles = _lowerParticleObject.AddComponent<ParticleSystem>();
            ParticleSystemRenderer lowerRenderer = _lowerParticleObject.GetComponent<ParticleSystemRenderer>();
            lowerRenderer.sharedMaterial = material;
            lowerRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            lowerRenderer.sortingFudge = 1.15f;

            ParticleSystem.MainModule main = _lowerParticles.main;
            main.loop = true;
            main.duration = Mathf.Max(1f, _duration);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;
            main.maxParticles = 560;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3.8f, 5.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.24f);
            float particleSize = Mathf.Clamp(largest * 0.2f, 2.2f, 7f);
            main.startSize = new ParticleSystem.MinMaxCurve(particleSize * 0.95f, particleSize * 1.65f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.68f, 0.76f, 0.78f, 0.58f),
                new Color(0.92f, 0.95f, 0.93f, 0.82f));

            ParticleSystem.ShapeModule shape = _lowerParticles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(
                Mathf.Max(2f, size.x * 1.22f),
                slabHeight,
                Mathf.Max(2f, size.z * 1.22f));

            ParticleSystem.EmissionModule emission = _lowerParticles.emission;
            emission.enabled = true;
            _lowerMistTargetEmissionRate = 108f;
            emission.rateOverTime = 0f;

            ParticleSystem.VelocityOverLifetimeModule velocity = _lowerParticles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.y = new ParticleSystem.MinMaxCurve(0f, 0.12f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            ParticleSystem.NoiseModule noise = _lowerParticles.noise;
            noise.enabled = true;
            noise.strength = 0.52f;
            noise.frequency = 0.13f;
            noise.scrollSpeed = 0.1f;

            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = _lowerParticles.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient alphaGradient = new Gradient();
            alphaGradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0.72f, 0f),
                    new GradientAlphaKey(1f, 0.08f),
                    new GradientAlphaKey(0.82f, 0.74f),
                    new GradientAlphaKey(0f, 1f)
                });
            colorOverLifetime.color = alphaGradient;

            _lowerParticles.Play(true);
        }

        /// <summary>
        /// Scales both mist layers by the given value, clamped to 0..1. For example, the large
        /// curtain at 0.5 emits 120 particles per second.
        /// </summary>
        private void SetMistEmissionIntensity(float normalized)
        {
            if (_particles == null)
            {
                return;
            }

            float intensity = Mathf.Clamp01(normalized);
            ParticleSystem.EmissionModule emission = _particles.emission;
            // Emission is switched off entirely when the value is near zero, not just set to a
            // zero rate.
            emission.enabled = intensity > 0.001f;
            emission.rateOverTime = Mathf.Max(0f, _mistTargetEmissionRate * intensity);

            if (_lowerParticles != null)
            {
                ParticleSystem.EmissionModule lowerEmission = _lowerParticles.emission;
                lowerEmission.enabled = intensity > 0.001f;
                lowerEmission.rateOverTime = Mathf.Max(0f, _lowerMistTargetEmissionRate * intensity);
            }
        }

        /// <summary>
        /// Borrows a particle material from the game so the mist looks native. It first tries the
        /// listed prefabs in order, then any loaded particle renderer, preferring one whose
        /// renderer or material name suggests mist, fog or smoke. The result is copied and cached.
        /// </summary>
        internal static Material GetParticleMaterial()
        {
            if (s_particleMaterial != null)
            {
                return s_particleMaterial;
            }

            string[] preferredPrefabNames =
            {
                "vfx_swamp_mist",
                "vfx_ground_fog",
                "vfx_spawn_large",
                "vfx_spawn"
            };

            if (ZNetScene.instance != null)
            {
                foreach (string prefabName in preferredPrefabNames)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                    if (prefab == null)
                    {
                        continue;
                    }

                    foreach (ParticleSystemRenderer renderer in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        if (renderer == null || renderer.sharedMaterial == null)
                        {
                            continue;
                        }

                        // A new copy is made so changes never affect the prefab's shared material,
                        // and HideAndDontSave keeps the copy out of the hierarchy and from being
                        // unloaded with the scene.
                        s_particleMaterial = new Material(renderer.sharedMaterial)
                        {
                            name = "AtlasPirateMaterializationMist_" + prefabName,
                            hideFlags = HideFlags.HideAndDontSave,
                            renderQueue = renderer.sharedMaterial.renderQueue
                        };
                        AtlasPirateShipsPlugin.Instance?.LogVerbose("Spawn materialization: using Valheim VFX material from " + prefabName + ".");
                        return s_particleMaterial;
                    }
                }
            }

            // FindObjectsOfTypeAll also returns renderers on inactive objects and loaded assets,
            // not just those in the active scene.
            ParticleSystemRenderer[] renderers = Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>();
            Material fallback = null;
            foreach (ParticleSystemRenderer renderer in renderers)
            {
                if (renderer == null || renderer.sharedMaterial == null || renderer.sharedMaterial.shader == null)
                {
                    continue;
                }

                Material material = renderer.sharedMaterial;
                if (fallback == null)
                {
                    // The first usable material is kept in case no name matches; a name match
                    // replaces it and ends the search.
                    fallback = material;
                }

                string rendererName = renderer.name != null ? renderer.name.ToLowerInvariant() : string.Empty;
                string materialName = material.name != null ? material.name.ToLowerInvariant() : string.Empty;
                if (rendererName.Contains("mist") || rendererName.Contains("fog") || rendererName.Contains("smoke") ||
                    materialName.Contains("mist") || materialName.Contains("fog") || materialName.Contains("smoke"))
                {
                    fallback = material;
                    break;
                }
            }

            if (fallback != null)
            {
                s_particleMaterial = new Material(fallback)
                {
                    name = "AtlasPirateMaterializationMist_Fallback",
                    hideFlags = HideFlags.HideAndDontSave,
                    renderQueue = fallback.renderQueue
                };
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Spawn materialization: using fallback loaded Valheim particle material " + fallback.name + ".");
                return s_particleMaterial;
            }

            return null;
        }

        /// <summary>
        /// Stops new emission but lets particles already alive finish. Each mist object is detached
        /// and destroyed after at least 0.25 s, and its fields are cleared, so a second call does
        /// nothing.
        /// </summary>
        private void StopMistParticles(float destroyDelay = 0.25f)
        {
            if (_particles != null)
            {
                ParticleSystem.EmissionModule emission = _particles.emission;
                emission.enabled = false;
                _particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            if (_particleObject != null)
            {
                // Detaching keeps the fading mist from being removed along with the object or
                // carried by it.
                _particleObject.transform.SetParent(null, true);
                Destroy(_particleObject, Mathf.Max(0.25f, destroyDelay));
                _particleObject = null;
                _particles = null;
            }

            if (_lowerParticles != null)
            {
                ParticleSystem.EmissionModule lowerEmission = _lowerParticles.emission;
                lowerEmission.enabled = false;
                _lowerParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            if (_lowerParticleObject != null)
            {
                _lowerParticleObject.transform.SetParent(null, true);
                Destroy(_lowerParticleObject, Mathf.Max(0.25f, destroyDelay));
                _lowerParticleObject = null;
                _lowerParticles = null;
            }
        }

        /// <summary>
        /// Final step on every path: it restores visuals and crew effects, marks the crew ready,
        /// clears the fade keys and then removes this component, which runs OnDestroy.
        /// </summary>
        private void FinishMaterialization()
        {
            RestoreRenderers();
            if (_isCrew)
            {
                RestoreCrewEffects();
                MarkCrewCombatReady();
            }

            // The ZDO keys are written only when PirateOwnership.IsOwner reports this client as
            // owner; the start ticks are reset to 0, the value StartMaterialization treats as
            // absent.
            if (PirateOwnership.IsOwner(_view))
            {
                _view.GetZDO().Set("AtlasPirateSpawnFade", false);
                _view.GetZDO().Set("AtlasPirateSpawnFadeStartTicks", 0L);
            }

            _running = false;
            Destroy(this);
        }

        /// <summary>
        /// Sets the crew combat-ready key only on the client that owns the ZDO. The routine can
        /// call it more than once, but each call just writes true again.
        /// </summary>
        private void MarkCrewCombatReady()
        {
            if (!_isCrew)
            {
                return;
            }

            ZDO zdo = _view == null ? null : _view.GetZDO();
            if (zdo != null && zdo.IsOwner())
            {
                zdo.Set("AtlasPirateCombatReady", true);
            }
        }

        private void RestoreRenderers()
        {
            foreach (RendererState state in _rendererStates)
            {
                if (state == null || state.Renderer == null)
                {
                    continue;
                }

                state.Renderer.enabled = state.OriginalEnabled;
            }

            _rendererStates.Clear();
        }

        /// <summary>
        /// Runs after FinishMaterialization, and also if the component or its object is destroyed
        /// mid-sequence. The restores do nothing when their lists are already empty, and mist is
        /// detached so it fades on its own. The combat-ready key is not set here.
        /// </summary>
        private void OnDestroy()
        {
            RestoreRenderers();
            if (_isCrew)
            {
                RestoreCrewEffects();
            }

            StopMistParticles(0.25f);
        }

        /// <summary>
        /// Per-mesh record used both to order the reveal and to put each renderer back the way it
        /// was.
        /// </summary>
        private sealed class RendererState
        {
            internal Renderer Renderer;
            internal bool OriginalEnabled;
            /// <summary>
            /// World-space y of the renderer's bounds center at capture time; lower values are
            /// revealed first.
            /// </summary>
            internal float SortHeight;
            internal int StableOrder;
        }

        /// <summary>
        /// Records what suppression changed on one crew particle system, so RestoreCrewEffects can
        /// undo it.
        /// </summary>
        private sealed class CrewParticleState
        {
            internal ParticleSystem System;
            internal ParticleSystemRenderer Renderer;
            internal bool OriginalRendererEnabled;
            internal bool WasPlaying;
        }

        private sealed class AuxiliaryRendererState
        {
            internal Renderer Renderer;
            internal bool OriginalEnabled;
        }
    }

    /// <summary>
    /// The explicit values fix the integer each level maps to, so reordering the members does not
    /// change stored or converted numbers.
    /// </summary>
    public enum PirateDifficulty
    {
        Easy = 0,
        Normal = 1,
        Hard = 2
    }
}
