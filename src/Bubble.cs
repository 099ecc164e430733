/*
 * A chat bubble: the text an agent says, with its start and end times.
 */
using UnityEngine;

namespace TacticalSquads
{
    // ===== chatter bubbles ==================================================

    internal struct Bubble
    {
        public Agent agent;
        public string text;
        public float start, until;
    }
}
