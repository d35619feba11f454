/*
 * Recolors a ship's sail, cloth and flag renderers to show a pirate faction, except on a headless
 * dedicated server, where the component is removed or never added. Ensure and Refresh attach,
 * refresh or strip the component, and Update then reapplies the look on a timer, reading the
 * pirate flag and faction from the ship's ZDO. Each matched renderer gets its own clone of its
 * original material. The clone is either tinted with a faction color or given a generated texture,
 * which is the source texture read back through a render texture, recolored by luminance and
 * stamped with an emblem, then cached statically per source texture and faction. Original
 * materials are kept so the stock look can be put back when the feature is off or the component is
 * destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AtlasPirateShips
{
    internal sealed class PirateSailAppearance : MonoBehaviour
    {
        /// <summary>
        /// Ship, view and ZDO are looked up in Awake, and ApplyAppearance fetches them again while
        /// they are still null, so a ZDO that is not ready at Awake is picked up later.
        /// </summary>
        private Ship _ship;
        private ZNetView _view;
        private ZDO _zdo;
        /// <summary>
        /// Time.time at which Update next calls ApplyAppearance; RefreshSoon can only pull it
        /// earlier.
        /// </summary>
        private float _nextRefreshTime;
        /// <summary>
        /// Limits the "no renderer found" message to one log until a pass finds renderers again.
        /// </summary>
        private bool _loggedMissingRenderer;
        /// <summary>
        /// Set by CacheSailRenderers and cleared when a cached renderer has been destroyed, so the
        /// next pass rescans the hierarchy.
        /// </summary>
        private bool _sailRenderersCached;
        /// <summary>
        /// Faction last applied to at least one renderer; compared case-insensitively only to
        /// decide whether to log, and emptied on restore.
        /// </summary>
        private string _appliedFaction = string.Empty;
        private readonly List<SailRendererState> _sailRenderers = new List<SailRendererState>();
        /// <summary>
        /// Shared by every ship. The key is the source texture's instance id, a bar, and the
        /// faction, e.g. "12345|draugr", so ships using the same sail texture and faction share one
        /// generated texture.
        /// </summary>
        private static readonly Dictionary<string, CachedTexture> TextureCache = new Dictionary<string, CachedTexture>(StringComparer.Ordinal);
        /// <summary>
        /// Keys whose generation threw; they return null at once and are retried only after
        /// ClearTextureCache empties this set.
        /// </summary>
        private static readonly HashSet<string> FailedTextureKeys = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Entry of TextureCache holding a generated texture and what it was built from.
        /// </summary>
        private sealed class CachedTexture
        {
            internal Texture2D Texture;
            internal string Faction;
            internal int SourceId;
        }

        /// <summary>
        /// Pairs a renderer with the material it had when scanned and the clone made for it; the
        /// clone belongs to this component and is destroyed by it.
        /// </summary>
        private sealed class SailRendererState
        {
            internal Renderer Renderer;
            internal Material OriginalMaterial;
            internal Material PirateMaterial;
        }

        /// <summary>
        /// Returns null for a null object, and also on a headless server after removing any
        /// existing component, since nothing is drawn there. Otherwise it reuses or adds the
        /// component and schedules an early refresh.
        /// </summary>
        internal static PirateSailAppearance Ensure(GameObject shipObject)
        {
            if (shipObject == null)
            {
                return null;
            }

            AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
            if (plugin != null && plugin.IsHeadlessDedicatedServer())
            {
                PirateSailAppearance headlessExisting = shipObject.GetComponent<PirateSailAppearance>();
                if (headlessExisting != null)
                {
                    UnityEngine.Object.Destroy(headlessExisting);
                }

                return null;
            }

            PirateSailAppearance existing = shipObject.GetComponent<PirateSailAppearance>();
            if (existing == null)
            {
                existing = shipObject.AddComponent<PirateSailAppearance>();
            }

            existing.RefreshSoon();
            return existing;
        }

        /// <summary>
        /// Uses the presence of PirateShipController to decide. A non-pirate ship is restored
        /// first, so the stock look returns at once rather than when the deferred Destroy runs. A
        /// pirate ship gets the component if needed and an immediate apply instead of waiting for
        /// the Update timer.
        /// </summary>
        internal static void Refresh(Ship ship)
        {
            if (ship == null)
            {
                return;
            }

            AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
            if (plugin != null && plugin.IsHeadlessDedicatedServer())
            {
                return;
            }

            bool isPirate = ship.GetComponent<PirateShipController>() != null;
            PirateSailAppearance appearance = ship.GetComponent<PirateSailAppearance>();
            if (!isPirate)
            {
                if (appearance != null)
                {
                    appearance.RestoreOriginalAppearance();
                    UnityEngine.Object.Destroy(appearance);
                }

                return;
            }

            PirateSailAppearance target = appearance ?? Ensure(ship.gameObject);
            if (target == null)
            {
                return;
            }

            target.ApplyAppearance(false);
        }

        /// <summary>
        /// Destroys every generated texture and empties both collections, so failed keys are tried
        /// again on the next generation request.
        /// </summary>
        internal static void ClearTextureCache()
        {
            foreach (KeyValuePair<string, CachedTexture> entry in TextureCache)
            {
                CachedTexture cached = entry.Value;
                if (cached != null && cached.Texture != null)
                {
                    UnityEngine.Object.Destroy(cached.Texture);
                }
            }

            TextureCache.Clear();
            FailedTextureKeys.Clear();
        }

        private void Awake()
        {
            _ship = GetComponent<Ship>();
            _view = GetComponent<ZNetView>();
            _zdo = _view == null ? null : _view.GetZDO();
            // Delays the first apply by 0.15 s; OnEnable's RefreshSoon then pulls this to 0.10 s
            // from now.
            _nextRefreshTime = UnityEngine.Time.time + 0.15f;
        }

        private void OnEnable()
        {
            RefreshSoon();
        }

        private void OnDestroy()
        {
            RestoreOriginalAppearance();
            _sailRenderers.Clear();
        }

        /// <summary>
        /// Puts the original back only where the renderer still shows this component's clone,
        /// leaving alone a material that other code swapped in. The clone is destroyed either way.
        /// States stay in the list, so the next apply makes a fresh clone from the same renderer
        /// and original.
        /// </summary>
        private void RestoreOriginalAppearance()
        {
            for (int index = 0; index < _sailRenderers.Count; index++)
            {
                SailRendererState state = _sailRenderers[index];
                if (state == null)
                {
                    continue;
                }

                if (state.Renderer != null && state.OriginalMaterial != null && state.Renderer.sharedMaterial == state.PirateMaterial)
                {
                    state.Renderer.sharedMaterial = state.OriginalMaterial;
                }

                if (state.PirateMaterial != null)
                {
                    UnityEngine.Object.Destroy(state.PirateMaterial);
                    state.PirateMaterial = null;
                }
            }

            _appliedFaction = string.Empty;
        }

        /// <summary>
        /// After the first due time, applies at most once every 1.5 s.
        /// </summary>
        private void Update()
        {
            if (UnityEngine.Time.time < _nextRefreshTime)
            {
                return;
            }

            _nextRefreshTime = UnityEngine.Time.time + 1.5f;
            ApplyAppearance(false);
        }

        /// <summary>
        /// Moves the due time to no later than 0.10 s from now. Example: at time 20 with a due time
        /// of 21.3 it becomes 20.1, while a due time of 20.05 stays. A value of 0 or below becomes
        /// now, so the next Update applies.
        /// </summary>
        private void RefreshSoon()
        {
            _nextRefreshTime = UnityEngine.Mathf.Min(_nextRefreshTime <= 0f ? UnityEngine.Time.time : _nextRefreshTime, UnityEngine.Time.time + 0.10f);
        }

        /// <summary>
        /// The force argument only triggers a rescan of renderers. Passes that return early before
        /// the loop leave current materials as they are, and the timer retries them.
        /// </summary>
        private void ApplyAppearance(bool force)
        {
            AtlasPirateShipsPlugin plugin = AtlasPirateShipsPlugin.Instance;
            // With the feature missing or turned off, the ship goes back to its original
            // materials.
            if (plugin == null || plugin.EnableFactionSails == null || !plugin.EnableFactionSails.Value)
            {
                RestoreOriginalAppearance();
                return;
            }

            if (_ship == null)
            {
                _ship = GetComponent<Ship>();
            }

            if (_view == null)
            {
                _view = GetComponent<ZNetView>();
            }

            if (_zdo == null && _view != null)
            {
                _zdo = _view.GetZDO();
            }

            // Waits silently until the ZDO marks this ship as a pirate ship.
            if (_ship == null || _view == null || _zdo == null || !_zdo.GetBool("AtlasPirateShip", false))
            {
                return;
            }

            string faction = AtlasPirateShipsPlugin.NormalizePirateFaction(_zdo.GetString("AtlasPirateFaction", string.Empty));
            // An empty faction after normalization leaves the sails untouched.
            if (string.IsNullOrEmpty(faction))
            {
                return;
            }

            bool factionChanged = !string.Equals(faction, _appliedFaction, StringComparison.OrdinalIgnoreCase);
            // Rescans on the first pass, after a destroyed renderer was found, or while the list
            // is empty, so sail renderers that appear later are still picked up.
            if (force || !_sailRenderersCached || _sailRenderers.Count == 0)
            {
                CacheSailRenderers();
            }

            int appliedRenderers = 0;
            int emblemsApplied = 0;
            bool needsRecache = false;
            Color factionColor = GetFactionColor(faction);
            bool emblemsEnabled = plugin.EnableFactionSailEmblems != null && plugin.EnableFactionSailEmblems.Value;

            for (int index = 0; index < _sailRenderers.Count; index++)
            {
                SailRendererState state = _sailRenderers[index];
                // A destroyed renderer compares equal to null in Unity. It is skipped this pass
                // and causes a rescan on the next.
                if (state == null || state.Renderer == null)
                {
                    needsRecache = true;
                    continue;
                }

                appliedRenderers++;
                if (ApplyRendererAppearance(state, faction, factionColor, emblemsEnabled))
                {
                    emblemsApplied++;
                }
            }

            if (needsRecache)
            {
                _sailRenderersCached = false;
            }

            // The applied faction changes only when something was drawn, so the change log fires
            // once, on the first successful pass for a new faction.
            if (appliedRenderers > 0)
            {
                _appliedFaction = faction;
                _loggedMissingRenderer = false;
                if (factionChanged)
                {
                    plugin.LogVerbose("Pirate faction sail applied: faction=" + faction + " renderers=" + appliedRenderers + " emblems=" + emblemsApplied + ".");
                }
            }
            else if (!_loggedMissingRenderer)
            {
                _loggedMissingRenderer = true;
                plugin.LogVerbose("Pirate faction sail: no sail/cloth/flag renderer found yet on " + gameObject.name + "; will retry.");
            }
        }

        /// <summary>
        /// Undoes and destroys earlier clones the same way RestoreOriginalAppearance does, then
        /// rebuilds the list. An empty result is rescanned next pass, because ApplyAppearance also
        /// checks the count.
        /// </summary>
        private void CacheSailRenderers()
        {
            for (int index = 0; index < _sailRenderers.Count; index++)
            {
                SailRendererState state = _sailRenderers[index];
                if (state == null)
                {
                    continue;
                }

                if (state.Renderer != null && state.OriginalMaterial != null && state.Renderer.sharedMaterial == state.PirateMaterial)
                {
                    state.Renderer.sharedMaterial = state.OriginalMaterial;
                }

                if (state.PirateMaterial != null)
                {
                    UnityEngine.Object.Destroy(state.PirateMaterial);
                    state.PirateMaterial = null;
                }
            }

            _sailRenderers.Clear();
            _sailRenderersCached = true;

            if (_ship == null)
            {
                return;
            }

            // Passing true includes inactive children, so sails that are hidden now are still
            // tracked.
            Renderer[] renderers = _ship.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer renderer = renderers[index];
                // A renderer with no shared material is skipped, since there is nothing to clone
                // or restore.
                if (!IsSailRenderer(renderer) || renderer.sharedMaterial == null)
                {
                    continue;
                }

                _sailRenderers.Add(new SailRendererState
                {
                    Renderer = renderer,
                    OriginalMaterial = renderer.sharedMaterial
                });
            }
        }

        /// <summary>
        /// Matches names without regard to case by substring. "MainSail_01" becomes "mainsail_01"
        /// and matches "sail", and any name containing "flag" or "cloth" also matches.
        /// </summary>
        private static bool IsSailRenderer(Renderer renderer)
        {
            if (renderer == null || renderer.gameObject == null)
            {
                return false;
            }

            string name = renderer.gameObject.name ?? string.Empty;
            name = name.ToLowerInvariant();
            return name.Contains("sail") || name.Contains("cloth") || name.Contains("flag");
        }

        /// <summary>
        /// Returns true only when the emblem texture was used. A false return means the clone got
        /// the plain faction tint, or, when no original material exists, nothing was changed.
        /// </summary>
        private static bool ApplyRendererAppearance(SailRendererState state, string faction, Color factionColor, bool enableEmblem)
        {
            if (state == null || state.Renderer == null)
            {
                return false;
            }

            Material original = state.OriginalMaterial;
            if (original == null)
            {
                original = state.Renderer.sharedMaterial;
                state.OriginalMaterial = original;
            }

            if (original == null)
            {
                return false;
            }

            // _MainTex is preferred, and _BaseMap is used when _MainTex is absent or empty.
            // textureProperty records which one held the texture used as the emblem source.
            Texture originalTexture = null;
            string textureProperty = null;
            if (original.HasProperty("_MainTex"))
            {
                originalTexture = original.GetTexture("_MainTex");
                textureProperty = "_MainTex";
            }

            if (originalTexture == null && original.HasProperty("_BaseMap"))
            {
                originalTexture = original.GetTexture("_BaseMap");
                textureProperty = "_BaseMap";
            }

            // The clone is made once per state and reused on later passes, so repeated applies do
            // not allocate materials.
            if (state.PirateMaterial == null)
            {
                state.PirateMaterial = new Material(original);
                state.PirateMaterial.name = original.name + "_AtlasPirate";
            }

            Material pirateMaterial = state.PirateMaterial;
            // Textures are reset from the original on every pass, so a clone that held an emblem
            // texture reverts when emblems are switched off.
            if (pirateMaterial.HasProperty("_MainTex") && original.HasProperty("_MainTex"))
            {
                pirateMaterial.SetTexture("_MainTex", original.GetTexture("_MainTex"));
            }

            if (pirateMaterial.HasProperty("_BaseMap") && original.HasProperty("_BaseMap"))
            {
                pirateMaterial.SetTexture("_BaseMap", original.GetTexture("_BaseMap"));
            }

            bool emblemApplied = false;
            if (enableEmblem && originalTexture != null && !string.IsNullOrEmpty(textureProperty))
            {
                Texture2D texture = GetOrCreateFactionTexture(originalTexture, faction, factionColor);
                if (texture != null)
                {
                    if (pirateMaterial.HasProperty(textureProperty))
                    {
                        pirateMaterial.SetTexture(textureProperty, texture);
                    }

                    // The generated texture goes into both slots the shader has, so it shows
                    // whichever one the shader samples.
                    if (pirateMaterial.HasProperty("_MainTex"))
                    {
                        pirateMaterial.SetTexture("_MainTex", texture);
                    }

                    if (pirateMaterial.HasProperty("_BaseMap"))
                    {
                        pirateMaterial.SetTexture("_BaseMap", texture);
                    }

                    // Color is set to white so the faction tint already baked into the texture is
                    // not multiplied in a second time.
                    if (pirateMaterial.HasProperty("_Color"))
                    {
                        pirateMaterial.SetColor("_Color", Color.white);
                    }

                    if (pirateMaterial.HasProperty("_BaseColor"))
                    {
                        pirateMaterial.SetColor("_BaseColor", Color.white);
                    }

                    emblemApplied = true;
                }
            }

            // Tint-only path: the untouched original texture is multiplied by the faction color
            // through _Color or _BaseColor.
            if (!emblemApplied)
            {
                if (pirateMaterial.HasProperty("_Color"))
                {
                    pirateMaterial.SetColor("_Color", factionColor);
                }

                if (pirateMaterial.HasProperty("_BaseColor"))
                {
                    pirateMaterial.SetColor("_BaseColor", factionColor);
                }
            }

            // Assigns only on a change, so a pass that finds the clone already in place leaves the
            // renderer alone.
            if (state.Renderer.sharedMaterial != pirateMaterial)
            {
                state.Renderer.sharedMaterial = pirateMaterial;
            }

            return emblemApplied;
        }

        /// <summary>
        /// Serves from the cache, returns null for keys that failed before, and otherwise builds a
        /// texture. The build copies the source, recolors it, draws an emblem, caches it under the
        /// key and returns it.
        /// </summary>
        private static Texture2D GetOrCreateFactionTexture(Texture source, string faction, Color factionColor)
        {
            if (source == null)
            {
            return null;
            }

            int sourceId = source.GetInstanceID();
            string key = sourceId.ToString() + "|" + faction;
            CachedTexture cached;
            if (TextureCache.TryGetValue(key, out cached) && cached != null && cached.Texture != null)
            {
                return cached.Texture;
            }

            if (FailedTextureKeys.Contains(key))
            {
                return null;
            }

            Texture2D generated = null;
            try
            {
                generated = CopyTextureReadable(source);
                if (generated == null)
                {
                    return null;
                }

                Color32[] pixels = generated.GetPixels32();
                Color32 tint = factionColor;
                for (int index = 0; index < pixels.Length; index++)
                {
                    Color32 pixel = pixels[index];
                    // Fully transparent pixels are left alone, and every pixel keeps its own
                    // alpha, so the sail's cutout shape is preserved.
                    if (pixel.a == 0)
                    {
                        continue;
                    }

                    // Rec. 601 luma weights scale the result. Luminance 0 gives factor 0.32 and
                    // luminance 1 gives 1.18, so the faction color keeps the texture's light and
                    // dark pattern. Example: a tint channel of 200 at luminance 0.5 gives factor
                    // 0.75, so 150. A tint of 255 at full luminance gives 301, which is clamped to
                    // 255.
                    float luminance = ((pixel.r * 0.299f) + (pixel.g * 0.587f) + (pixel.b * 0.114f)) / 255f;
                    float weave = UnityEngine.Mathf.Lerp(0.32f, 1.18f, luminance);
                    pixels[index] = new Color32(
                        (byte)UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(tint.r * weave), 0, 255),
                        (byte)UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(tint.g * weave), 0, 255),
                        (byte)UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(tint.b * weave), 0, 255),
                        pixel.a);
                }

                // The mask emblem is tried first. The drawn fallback is used when no mask exists
                // for the faction or the texture is smaller than 32 pixels on a side.
                if (!DrawEmbeddedFactionEmblem(pixels, generated.width, generated.height, faction))
                {
                    DrawFallbackEmblem(pixels, generated.width, generated.height);
                }

                generated.SetPixels32(pixels);
                generated.Apply(false, false);
                // Copies the sampler settings from the source so the new texture tiles and filters
                // the same way.
                generated.name = "AtlasPirateSail_" + faction + "_" + sourceId;
                generated.wrapMode = source.wrapMode;
                generated.filterMode = source.filterMode;
                generated.anisoLevel = source.anisoLevel;

                TextureCache[key] = new CachedTexture
                {
                    Texture = generated,
                    Faction = faction,
                    SourceId = sourceId
                };

                return generated;
            }
            catch (Exception exception)
            {
                if (generated != null)
                {
                    UnityEngine.Object.Destroy(generated);
                }

                FailedTextureKeys.Add(key);
                AtlasPirateShipsPlugin.Instance?.LogVerbose("Pirate faction emblem texture generation failed; using sail tint only: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Copies through a GPU blit into a temporary render texture and reads it back, which works
        /// even when the source is not CPU-readable. Each side is first at least 8, then scaled so
        /// the longer side is at most 1024, then raised to at least 64. Example: 2048x512 gives
        /// 1024x256, and 4096x32 gives 1024x64.
        /// </summary>
        private static Texture2D CopyTextureReadable(Texture source)
        {
            int originalWidth = UnityEngine.Mathf.Max(8, source.width);
            int originalHeight = UnityEngine.Mathf.Max(8, source.height);
            float scale = UnityEngine.Mathf.Min(1f, 1024f / UnityEngine.Mathf.Max(originalWidth, originalHeight));
            int width = UnityEngine.Mathf.Max(64, UnityEngine.Mathf.RoundToInt(originalWidth * scale));
            int height = UnityEngine.Mathf.Max(64, UnityEngine.Mathf.RoundToInt(originalHeight * scale));

            // The previous active render texture is restored in finally, so other rendering code
            // is not left reading from the temporary one.
            RenderTexture previous = RenderTexture.active;
            RenderTexture temporary = null;
            try
            {
                temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(source, temporary);
                RenderTexture.active = temporary;
                Texture2D copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                copy.Apply(false, false);
                return copy;
            }
            finally
            {
                RenderTexture.active = previous;
                if (temporary != null)
                {
                    RenderTexture.ReleaseTemporary(temporary);
                }
            }
        }

        /// <summary>
        /// Listed factions get fixed colors, matched without regard to case. Any other name gets a
        /// hue derived from its hash at saturation 0.62 and value 0.78, so the same name always
        /// gets the same color.
        /// </summary>
        private static Color GetFactionColor(string faction)
        {
            string normalized = (faction ?? string.Empty).ToLowerInvariant();
            switch (normalized)
            {
                case "skeleton":
                    return new Color(0.23f, 0.22f, 0.21f, 1f);
                case "draugr":
                    return new Color(0.31f, 0.35f, 0.25f, 1f);
                case "surtling":
                    return new Color(0.79f, 0.25f, 0.17f, 1f);
                case "fuling":
                    return new Color(0.89f, 0.65f, 0.24f, 1f);
                case "dvergr":
                    return new Color(0.28f, 0.35f, 0.41f, 1f);
                case "charred":
                    return new Color(0.43f, 0.21f, 0.13f, 1f);
                case "fenring":
                    return new Color(0.28f, 0.18f, 0.34f, 1f);
                case "frysling":
                    return new Color(0.69f, 0.79f, 0.85f, 1f);
                case "jotun":
                    return new Color(0.16f, 0.29f, 0.36f, 1f);
                default:
                    // The hash modulo 1000, divided by 1000, gives a hue between 0 and 0.999.
                    return Color.HSVToRGB((StableHash(faction ?? "pirate") % 1000u) / 1000f, 0.62f, 0.78f);
            }
        }

        /// <summary>
        /// 32-bit FNV-1a over lowercased characters, wrapping in unchecked arithmetic. Unlike
        /// string.GetHashCode, it gives the same value on every run and machine.
        /// </summary>
        private static uint StableHash(string value)
        {
            unchecked
            {
                uint hash = 2166136261;
                for (int index = 0; index < value.Length; index++)
                {
                    char ch = char.ToLowerInvariant(value[index]);
                    hash ^= ch;
                    hash *= 16777619;
                }

                return hash;
            }
        }

        /// <summary>
        /// Needs a pixel array that matches the dimensions and at least 32 pixels on each side. The
        /// square emblem is 52% of the shorter side, at least 24, and centered. Example: 256x128
        /// gives a size of 67, with left at 94 and bottom at 30.
        /// </summary>
        private static bool DrawEmbeddedFactionEmblem(Color32[] pixels, int width, int height, string faction)
        {
            if (pixels == null || pixels.Length != width * height || width < 32 || height < 32)
            {
                return false;
            }

            byte[] mask;
            if (!PirateFactionEmblems.TryGet(faction, out mask) || mask == null)
            {
                return false;
            }

            int emblemSize = UnityEngine.Mathf.Max(24, UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Min(width, height) * 0.52f));
            int left = (width - emblemSize) / 2;
            int bottom = (height - emblemSize) / 2;
            Color32 backing = new Color32(12, 11, 10, 245);
            Color32 sigil = new Color32(244, 238, 218, 250);

            for (int y = 0; y < emblemSize; y++)
            {
                int py = bottom + y;
                if (py < 0 || py >= height)
                {
                    continue;
                }

                // Nearest-neighbour sampling maps each emblem pixel's center onto the mask grid,
                // clamped to that grid.
                int my = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.FloorToInt((y + 0.5f) / emblemSize * PirateFactionEmblems.Size), 0, PirateFactionEmblems.Size - 1);
                // Texture rows run bottom-up, so the mask row is flipped vertically.
                int maskRow = PirateFactionEmblems.Size - 1 - my;
                for (int x = 0; x < emblemSize; x++)
                {
                    int px = left + x;
                    if (px < 0 || px >= width)
                    {
                        continue;
                    }

                    int mx = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.FloorToInt((x + 0.5f) / emblemSize * PirateFactionEmblems.Size), 0, PirateFactionEmblems.Size - 1);
                    int state = PirateFactionEmblems.GetPixelState(mask, mx, maskRow);
                    // State 1 paints the dark backing and state 2 the light sigil. Any other state
                    // leaves the recolored sail showing through.
                    if (state == 1)
                    {
                        SetPixel(pixels, width, height, px, py, backing);
                    }
                    else if (state == 2)
                    {
                        SetPixel(pixels, width, height, px, py, sigil);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Fallback emblem, 48% of the shorter side and at least 18, with stroke thickness a tenth
        /// of that and at least 4. Example: a 1024 square gives size 492 and thickness 49.
        /// </summary>
        private static void DrawFallbackEmblem(Color32[] pixels, int width, int height)
        {
            int emblemSize = UnityEngine.Mathf.Max(18, UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Min(width, height) * 0.48f));
            int cx = width / 2;
            int cy = height / 2;
            int thickness = UnityEngine.Mathf.Max(4, emblemSize / 10);
            Color32 dark = new Color32(16, 14, 12, 245);
            Color32 bone = new Color32(242, 232, 202, 250);
            DrawCrossedAxes(pixels, width, height, cx, cy, emblemSize, thickness, dark, bone);
        }

        /// <summary>
        /// Two long strokes cross at the center, spanning two thirds of the size in width and the
        /// full size in height. Two short strokes sit near the ends with the larger row index,
        /// which is the top half because rows run bottom-up.
        /// </summary>
        private static void DrawCrossedAxes(Color32[] p, int w, int h, int cx, int cy, int size, int thickness, Color32 outline, Color32 fill)
        {
            DrawLineLayered(p, w, h, cx - size / 3, cy - size / 2, cx + size / 3, cy + size / 2, thickness, outline, fill);
            DrawLineLayered(p, w, h, cx + size / 3, cy - size / 2, cx - size / 3, cy + size / 2, thickness, outline, fill);
            DrawLineLayered(p, w, h, cx - size / 2, cy + size / 3, cx - size / 4, cy + size / 2, thickness, outline, fill);
            DrawLineLayered(p, w, h, cx + size / 2, cy + size / 3, cx + size / 4, cy + size / 2, thickness, outline, fill);
        }

        /// <summary>
        /// The outline is drawn three times as thick first and the fill is drawn over it, leaving a
        /// dark border about one thickness wide on each side.
        /// </summary>
        private static void DrawLineLayered(Color32[] p, int w, int h, int x0, int y0, int x1, int y1, int thickness, Color32 outline, Color32 fill)
        {
            DrawLine(p, w, h, x0, y0, x1, y1, thickness * 3, outline);
            DrawLine(p, w, h, x0, y0, x1, y1, thickness, fill);
        }

        /// <summary>
        /// Integer Bresenham stepping from start to end, inclusive, that stamps a disc at each
        /// point, so the line is about thickness pixels wide.
        /// </summary>
        private static void DrawLine(Color32[] p, int w, int h, int x0, int y0, int x1, int y1, int thickness, Color32 color)
        {
            int dx = Mathf.Abs(x1 - x0);
            int sx = x0 < x1 ? 1 : -1;
            int dy = -Mathf.Abs(y1 - y0);
            int sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;
            int radius = Mathf.Max(1, thickness / 2);

            while (true)
            {
                DrawDisc(p, w, h, x0, y0, radius, color);
                if (x0 == x1 && y0 == y1)
                {
                    break;
                }

                int e2 = 2 * err;
                if (e2 >= dy)
                {
                    err += dy;
                    x0 += sx;
                }

                if (e2 <= dx)
                {
                    err += dx;
                    y0 += sy;
                }
            }
        }

        /// <summary>
        /// Scans the bounding square and keeps only the points within the radius, so the stamp is
        /// round.
        /// </summary>
        private static void DrawDisc(Color32[] p, int w, int h, int cx, int cy, int radius, Color32 color)
        {
            int r = Mathf.Max(1, radius);
            int rr = r * r;
            for (int y = -r; y <= r; y++)
            {
                for (int x = -r; x <= r; x++)
                {
                    if (x * x + y * y <= rr)
                    {
                        SetPixel(p, w, h, cx + x, cy + y, color);
                    }
                }
            }
        }

        /// <summary>
        /// Clips points off the texture, then blends the color over the existing pixel by the
        /// color's alpha, keeping the existing alpha. Example: alpha 245 over a channel of 200 with
        /// source 12 gives about 19.
        /// </summary>
        private static void SetPixel(Color32[] p, int w, int h, int x, int y, Color32 color)
        {
            if (x < 0 || x >= w || y < 0 || y >= h)
            {
                return;
            }

            int index = y * w + x;
            Color32 dst = p[index];
            float alpha = color.a / 255f;
            float inv = 1f - alpha;
            p[index] = new Color32(
                (byte)Mathf.Clamp(Mathf.RoundToInt(color.r * alpha + dst.r * inv), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(color.g * alpha + dst.g * inv), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(color.b * alpha + dst.b * inv), 0, 255),
                dst.a);
        }
    }
}
