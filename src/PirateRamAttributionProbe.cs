/*
 * Passes every collision enter and stay event on this GameObject to its PirateShipController's
 * RecordPlayerRamCollision. The very early execution order runs Awake ahead of default scripts,
 * and Awake looks up the controller only if Initialize has not already set one.
 */
using UnityEngine;

namespace AtlasPirateShips
{
    // Forwards the ship's collision callbacks to its controller so rams can be attributed.
    [DefaultExecutionOrder(-10000)]
    internal sealed class PirateRamAttributionProbe : MonoBehaviour
    {
        private PirateShipController _controller;

        internal void Initialize(PirateShipController controller)
        {
            _controller = controller;
        }

        private void Awake()
        {
            if (_controller == null) _controller = GetComponent<PirateShipController>();
        }
        private void OnCollisionEnter(Collision collision)
        {
            _controller?.RecordPlayerRamCollision(collision);
        }
        private void OnCollisionStay(Collision collision)
        {
            _controller?.RecordPlayerRamCollision(collision);
        }
    }
}
