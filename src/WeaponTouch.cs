/*
 * Records the game time whenever its object's collider meets a solid, non-trigger collider that is
 * static or kinematic, so other code can read how recently the weapon was blocked.
 */
using UnityEngine;

namespace TacticalSquads
{
    // a weapon that touches something solid swings the wrong way for a moment - the agent knows it too
    internal class WeaponTouch : MonoBehaviour
    {
        /// <summary>
        /// Starts ten seconds in the past, so before any contact Time.time minus lastAt is at least
        /// ten.
        /// </summary>
        public float lastAt = -10f;

        void OnCollisionEnter(Collision c) { Note(c); }
        void OnCollisionStay(Collision c) { Note(c); }

        void Note(Collision c)
        {
            var col = c.collider;
            if (col == null || col.isTrigger)
            {
                return;
            }
            // loose physics bodies are ignored; static and kinematic ones throw the weapon off line
            var rb = col.attachedRigidbody;
            if (rb != null && !rb.isKinematic)
            {
                return;
            }
            lastAt = Time.time;
        }
    }
}
