/*
 * Holds the mutable state of one squad group as plain public fields, with no logic besides Needs,
 * so other code reads and writes it directly.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TacticalSquads
{
    // Squad group bookkeeping.
    internal class PatrolGroup
    {
        public Agent leader;
        public readonly List<Agent> m = new List<Agent>();
        public float lat;
        public bool engaged;
        public float needSince = -1f;
        /// <summary>
        /// True only while engaged and needSince has been set to zero or more; its default of -1
        /// means no need is recorded.
        /// </summary>
        public bool Needs => engaged && needSince >= 0f;
        public int mover = -1;
        public Vector3 center;
        public PatrolGroup helping;
        public float helpUntil;
        public float nextCall;
        public int enemiesNear;
        public bool ambush;
        public bool ambushFire;
        public float ambushUntil;
        public float moveUntil;
        public Vector3 moveGoal;
        public PatrolGroup withdrawTo;
        public float withdrawUntil;
        public Agent focus;
        public float nextTalk;
        public float nextFocusSay;
        public int downSeen;
        public int helpSide = 0;
    }
}
