/*
 * Declares Brain's private record types, fields only: a lost body with team and time, a Preset of
 * name, hint and kv strings, arc values with an ok flag, a delayed text, a timed popup and a
 * recorded shot. The four structs copy on assignment, so editing a copy leaves the stored entry
 * unchanged.
 */
using UnityEngine;

namespace TacticalSquads
{
    internal partial class Brain : MonoBehaviour
    {
        private class LostBody
        {
            public Agent who;
            public Vector3 pos;
            public int team;
            public float at;
        }

        private class Preset
        {
            public string name, hint;
            public string[] kv;
        }

        // projectile launch math
        private struct Arc
        {
            public bool ok;
            public float g, v0, fc, clamp, pow;
        }

        private struct Delayed
        {
            public Agent a;
            public string text;
            public float at;
        }

        // small floating label above an agent
        private struct Popup
        {
            public Agent agent;
            public string text;
            public float until;
        }

        // raw recorded shot
        private struct RecentShot
        {
            public Agent shooter;
            public Vector3 pos, dir;
            public float at;
        }
    }
}
