/*
 * Holds one seen and one heard position, each time starting at -999.
 */
using UnityEngine;

namespace TacticalSquads
{
    internal class Sighting
    {
        public Vector3 pos;
        public Vector3 look;
        public float at = -999f;
        public Agent by;
        public Vector3 heardPos;
        public float heardAt = -999f;
    }
}
