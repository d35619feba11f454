/*
 * Keeps one screen-space icon per loaded pirate ship in step with that ship's replicated alert
 * state, drawn on the enemy HUD canvas. Each LateUpdate re-reads a ship's state at most every 0.1
 * seconds through ApplyState, then UpdateIcon decides visibility from alpha, distance, a look-at
 * hold timer and whether the point is on screen. The icon is built lazily by cloning the base
 * HUD's Aware and Alerted children. Icons whose ship has left LoadedShips are destroyed, and
 * turning the feature off or losing the HUD, camera or player destroys them all.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AtlasPirateShips
{
    // Ship alert icons replace the character alert icon text with a small icon next to the pirate ship.
    internal static class PirateAlertIcons
    {
        /// <summary>
        /// Per-ship icon data; Root, Group, Aware and Alerted stay null until BuildIcon succeeds.
        /// </summary>
        private sealed class Icon
        {
            internal GameObject Root;
            internal CanvasGroup Group;
            internal GameObject Aware;
            internal GameObject Alerted;
            /// <summary>
            /// -1 marks that no state has been read yet, which ApplyState uses to tell a first
            /// reading apart from a real change.
            /// </summary>
            internal int State = -1;
            internal bool AttackFadeAllowed;
            internal float AttackSeenAt = -1f;
            internal float NextStateRead;
            /// <summary>
            /// Starts at -1, so the icon stays hidden until the ship has been looked at at least
            /// once.
            /// </summary>
            internal float LookedAtUntil = -1f;
        }

        private const float ShowDistance = 150f;
        private const float AttackHoldSeconds = 5f;
        private const float FadeSeconds = 1f;
        private const float StateReadInterval = 0.1f;

        /// <summary>
        /// Shared between frames; an entry is created on a ship's first frame and removed once the
        /// ship is gone.
        /// </summary>
        private static readonly Dictionary<PirateShipController, Icon> Icons = new Dictionary<PirateShipController, Icon>();
        /// <summary>
        /// Scratch list reused each frame, because entries can't be removed from Icons while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<PirateShipController> Gone = new List<PirateShipController>();
        /// <summary>
        /// Once set, BuildIcon is never tried again, so the warning is logged only once.
        /// </summary>
        private static bool _iconPartsMissing;

        internal static void LateUpdate(AtlasPirateShipsPlugin plugin)
        {
            var ships = PirateShipController.LoadedShips;
            // Nothing to show and nothing to clean up.
            if (ships.Count == 0 && Icons.Count == 0) return;
            var hud = EnemyHud.instance;
            var camera = Utils.GetMainCamera();
            var player = Player.m_localPlayer;
            bool enabled = plugin != null && plugin.EnableShipAlertIcons != null && plugin.EnableShipAlertIcons.Value;
            // Any missing requirement tears every icon down instead of leaving stale ones on
            // screen.
            if (!enabled || hud == null || hud.m_hudRoot == null || hud.m_baseHud == null || camera == null || player == null)
            {
                ClearAll();
                return;
            }
            var now = Time.time;
            var viewer = player.transform.position;
            foreach (var ship in ships)
            {
                if (ship == null) continue;
                Icons.TryGetValue(ship, out var icon);
                // Replicated state can change on any client; re-read it a few times a second instead of per frame.
                if (icon == null || now >= icon.NextStateRead)
                {
                    // A hidden icon is forced to None, which UpdateIcon treats as alpha 0.
                    var state = ship.AlertIconHidden ? (int)PirateAlertState.None : ship.GetReplicatedAlertState();
                    if (icon == null) { icon = new Icon(); Icons[ship] = icon; }
                    icon.NextStateRead = now + StateReadInterval;
                    ApplyState(icon, state, now);
                }
                UpdateIcon(icon, ship, hud, camera, viewer, now);
            }
            Gone.Clear();
            foreach (var pair in Icons)
            {
                // A destroyed ship still sits in the dictionary but compares equal to null under
                // Unity's rules, so it is collected here too.
                if (pair.Key == null || !ships.Contains(pair.Key)) Gone.Add(pair.Key);
            }
            foreach (var ship in Gone)
            {
                DestroyIcon(Icons[ship]);
                Icons.Remove(ship);
            }
        }

        /// <summary>
        /// Only changes count, so a ship that stays in Attack keeps its original AttackSeenAt and
        /// its fade keeps running.
        /// </summary>
        private static void ApplyState(Icon icon, int state, float now)
        {
            if (state == icon.State) return;
            if (state == (int)PirateAlertState.Attack)
            {
                // A ship first seen already in Attack (State still -1) gets no fade permission, so
                // UpdateIcon gives it alpha 0 and never shows it.
                icon.AttackFadeAllowed = icon.State != -1;
                icon.AttackSeenAt = now;
            }
            icon.State = state;
        }

        private static void UpdateIcon(Icon icon, PirateShipController ship, EnemyHud hud, Camera camera, Vector3 viewer, float now)
        {
            float alpha;
            bool attacking;
            switch (icon.State)
            {
                case (int)PirateAlertState.Suspicious: alpha = 1f; attacking = false; break;
                case (int)PirateAlertState.Threat: alpha = 1f; attacking = true; break;
                case (int)PirateAlertState.Attack:
                    attacking = true;
                    // Attack holds full alpha for 5 s and then fades over 1 s; with AttackSeenAt
                    // 10 and now 15.5, (15.5-10-5)/1 = 0.5 gives alpha 0.5, and from 16 on it is 0
                    // and hidden.
                    alpha = icon.AttackFadeAllowed
                        ? 1f - Mathf.Clamp01((now - icon.AttackSeenAt - AttackHoldSeconds) / FadeSeconds)
                        : 0f;
                    break;
                default: alpha = 0f; attacking = false; break;
            }
            var worldPoint = ship.AlertIconWorldPoint;
            float distance = Vector3.Distance(viewer, worldPoint);
            if (alpha <= 0.001f || distance > ShowDistance)
            {
                SetVisible(icon, false);
                return;
            }
            // Looking at the ship keeps the icon up a while, like the character icons.
            if (IsLookedAt(ship, camera)) icon.LookedAtUntil = now + (hud.m_hoverShowDuration > 0f ? hud.m_hoverShowDuration : 3f);
            if (now > icon.LookedAtUntil)
            {
                SetVisible(icon, false);
                return;
            }
            var screenPoint = Utils.WorldToScreenPointScaled(camera, worldPoint);
            // z <= 0 means the point is behind the camera.
            if (screenPoint.z <= 0f || screenPoint.x < 0f || screenPoint.x > Screen.width || screenPoint.y < 0f || screenPoint.y > Screen.height)
            {
                SetVisible(icon, false);
                return;
            }
            // If the HUD parts were missing there is no Root, so nothing is drawn.
            if (icon.Root == null && (_iconPartsMissing || !BuildIcon(icon, hud))) return;
            icon.Root.transform.position = screenPoint;
            // Shrinks with distance: 20 m or closer gives 1.25, 150 m gives 0.7, and 85 m gives
            // InverseLerp 0.5 and a scale of 0.975.
            float scale = Mathf.Lerp(1.25f, 0.7f, Mathf.InverseLerp(20f, ShowDistance, distance));
            icon.Root.transform.localScale = new Vector3(scale, scale, 1f);
            icon.Group.alpha = alpha;
            // Alerted shows for Threat and Attack, Aware for Suspicious; the activeSelf checks
            // skip redundant SetActive calls.
            if (icon.Alerted.activeSelf != attacking) icon.Alerted.SetActive(attacking);
            if (icon.Aware.activeSelf == attacking) icon.Aware.SetActive(!attacking);
            SetVisible(icon, true);
        }

        /// <summary>
        /// Samples three points from the ship's base to its icon point (t = 0, 0.5, 1) and counts
        /// the ship as looked at if the camera is within 0.5 m of one of them or the view direction
        /// falls within that point's angular radius plus 2°. For example, a radius of 5 at 50 m
        /// gives atan2(5,50) ≈ 5.7°, so the test allows about 7.7°.
        /// </summary>
        private static bool IsLookedAt(PirateShipController ship, Camera camera)
        {
            var cameraTransform = camera.transform;
            var cameraPosition = cameraTransform.position;
            var forward = cameraTransform.forward;
            var low = ship.transform.position;
            var high = ship.AlertIconWorldPoint;
            var halfSize = ship.AlertIconHullRadius;
            for (int line = 0; line < 3; line++)
            {
                Vector3 point = Vector3.Lerp(low, high, line * 0.5f);
                Vector3 delta = point - cameraPosition;
                float distance = delta.magnitude;
                if (distance < 0.5f) return true;
                float halfAngle = Mathf.Atan2(halfSize, distance) * Mathf.Rad2Deg + 2f;
                if (Vector3.Angle(forward, delta) <= halfAngle) return true;
            }
            return false;
        }

        private static bool BuildIcon(Icon icon, EnemyHud hud)
        {
            var aware = hud.m_baseHud.transform.Find("Aware");
            var alerted = hud.m_baseHud.transform.Find("Alerted");
            if (aware == null || alerted == null)
            {
                _iconPartsMissing = true;
                AtlasPirateShipsPlugin.Instance?.LogWarning("Pirate ship alert icons are unavailable: this Valheim version's enemy HUD has no Aware/Alerted icons.");
                return false;
            }
            // The CanvasGroup fades both children together, and the two flags below keep the icon
            // from taking UI clicks.
            var root = new GameObject("AtlasPirateAlertIcon", typeof(RectTransform), typeof(CanvasGroup));
            root.transform.SetParent(hud.m_hudRoot.transform, false);
            var group = root.GetComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;
            icon.Root = root;
            icon.Group = group;
            icon.Aware = CloneIconPart(aware.gameObject, root.transform);
            icon.Alerted = CloneIconPart(alerted.gameObject, root.transform);
            return true;
        }

        private static GameObject CloneIconPart(GameObject source, Transform parent)
        {
            // Clones start inactive; UpdateIcon turns on the one that matches the state.
            var clone = Object.Instantiate(source, parent, false);
            clone.transform.localPosition = Vector3.zero;
            clone.SetActive(false);
            return clone;
        }

        private static void SetVisible(Icon icon, bool visible)
        {
            if (icon.Root != null && icon.Root.activeSelf != visible) icon.Root.SetActive(visible);
        }

        private static void DestroyIcon(Icon icon)
        {
            if (icon != null && icon.Root != null) Object.Destroy(icon.Root);
        }

        private static void ClearAll()
        {
            if (Icons.Count == 0) return;
            foreach (var icon in Icons.Values) DestroyIcon(icon);
            Icons.Clear();
        }
    }
}
