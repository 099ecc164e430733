/*
 * Plain records for group behaviour: PatrolGroup tracks a patrol's members, engagement, help
 * calls, ambush, withdrawal and focus target, while SiegeState, BaitState and DangerZone hold a
 * siege, a bait-and-ambush ploy, and a position with a time and a hit count.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TacticalSquads
{
    internal class PatrolGroup
    {
        public Agent leader;
        public readonly List<Agent> m = new List<Agent>();
        public float lat;                    // signed lateral offset
        public bool engaged;                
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
        public int helpSide;                 
        /// <summary>
        /// -1 means no need is open; any value of 0 or more is the time the need began, and only
        /// then, with engaged set, is Needs true.
        /// </summary>
        public float needSince = -1f;       
        /// <summary>
        /// Starts at -1, outside any valid list index.
        /// </summary>
        public int mover = -1;  
        public bool Needs { get { return engaged && needSince >= 0f; } }
    }

    internal class SiegeState
    {
        public int team;
        public int phase;
        public Agent leader;
        public readonly List<Agent> m = new List<Agent>();
        public Vector3 center;
        public Vector3 threat;
        public float since, until;
        /// <summary>
        /// Starts at -1, below any real game time, until a sighting is stamped.
        /// </summary>
        public float seenSince = -1f;
        public float trigR;
    }
    internal class BaitState
    {
        public Agent bait;
        public Agent amb;
        public Agent enemy;
        public int phase;
        public Vector3 lure, home;
        public float until;
        public float phaseAt;
        public float nextAllowed;
    }

    internal class DangerZone
    {
        public Vector3 pos;
        public float at;
        public int hits;
    }

}
