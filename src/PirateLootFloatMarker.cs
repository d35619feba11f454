/*
 * Marks a dropped item as pirate loot and keeps it floating. Ensure adds this component, or reuses
 * one already on the item, and tries both steps at once. The component then retries them from
 * Start and every Update until both succeed or four seconds pass. At that point only this helper
 * component is removed.
 */
using UnityEngine;

namespace AtlasPirateShips
{
    internal sealed class PirateLootFloatMarker : MonoBehaviour
    {
        /// <summary>
        /// The retry window is counted from Awake; once Time.time reaches _expireAt, Update removes
        /// the component even if a step is still unfinished.
        /// </summary>
        private const float RetryLifetimeSeconds = 4f;
        private float _expireAt;
        private ZNetView _view;

        internal static void Ensure(GameObject itemObject)
        {
            if (itemObject == null)
                return;
            PirateLootFloatMarker marker = itemObject.GetComponent<PirateLootFloatMarker>();
            if (marker == null)
                marker = itemObject.AddComponent<PirateLootFloatMarker>();
            marker.TryMarkNetworkLoot();
            marker.TryEnsureFloating();
        }

        private void Awake()
        {
            _expireAt = Time.time + RetryLifetimeSeconds;
            _view = GetComponent<ZNetView>();
        }

        private void Start()
        {
            TryFinish();
        }

        private void Update()
        {
            // The rigidbody and the ZDO may only become available after the item is
            // instantiated. Keep retrying for a short time, then remove only this helper
            // component rather than destroying the loot object itself.
            if (TryFinish() || Time.time >= _expireAt)
                Destroy(this);
        }

        private bool TryFinish()
        {
            // Both steps run on every attempt, so the ZDO flag can be set while the rigidbody is
            // still missing or kinematic, and the reverse.
            bool floating = TryEnsureFloating();
            bool networked = TryMarkNetworkLoot();
            return floating && networked;
        }

        private bool TryEnsureFloating()
        {
            Rigidbody body = GetComponent<Rigidbody>();
            // A kinematic body counts as not ready, so floating is tried again on the next frame.
            if (body == null || body.isKinematic)
                return false;
            PirateReflection.EnsureFloating(gameObject);
            return true;
        }

        private bool TryMarkNetworkLoot()
        {
            if (_view == null)
                _view = GetComponent<ZNetView>();
            ZDO zdo = _view == null ? null : _view.GetZDO();
            if (zdo is null)
                return false;
            // The flag is written only when it is unset, so repeated attempts do not write the ZDO
            // again.
            if (!zdo.GetBool("AtlasPirateLoot", false))
                zdo.Set("AtlasPirateLoot", true);
            return true;
        }
    }
}
