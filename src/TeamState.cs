/*
 * TeamState gathers what one team's commander tracks: the chosen tactic and its evaluation timing,
 * strength and ranged figures, formation geometry and route, line bounding, and the state of
 * maneuvers such as feints and strikes, pincers, raids and the hedgehog. Holding tells whether the
 * team should stand its ground at a given time. Reset returns the tactical parts to their opening
 * values and leaves the measured figures alone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TacticalSquads
{
    internal class TeamState
    {
        public Tactic tactic;
        public float strength, ratio;
        public float rangedShare;
        public Vector3 rangedCenter;
        public int count, rangedCount;
        public Vector3 center;
        public Squad main;
        public float holdTime, forceAdvanceUntil;
        public float nextEval, lastEval;
        public bool announced;
        public OrgPhase phase = OrgPhase.FormUp;
        public float phaseSince;
        public float cohesion, noShotTime;
        public float rangedRange, rangedDepth, halfWidth;
        public Vector3 front = Vector3.forward;
        public Vector3 anchor;
        public bool anchorInit;
        public bool maneuver;
        public Vector3 facing = Vector3.forward;      
        public readonly List<Vector3> route = new List<Vector3>();
        public int routeIdx;
        public int rangedSee;                 
        public float nextRoute;               
        /// <summary>
        /// Defaults of ten per row and a street width of 99, which Reset leaves untouched.
        /// </summary>
        public int rowWidth = 10;           
        public float streetWidth = 99f;    
        public float holdLockUntil;          
        public Vector3 layoutAnchor;         
        public bool contact;                 
        public bool pushing;              
        public float nextOrder;
        public float tacticSince;             // game time the current tactic began
        public float maneuverSince;         
        public string lastOrder;              // what was last told, for his line chatter
        public float lastOrderTime;
        public float lastSeen;                // last sighting of the enemy, for the report
        public float nextChatter;           
        /// <summary>
        /// Two entries, both zeroed by Reset.
        /// </summary>
        public readonly float[] lineOff = new float[2]; 
        public bool bounding;               
        public int movingTeam;              
        public float boundSince;             

        public ManPhase man;
        public float manSince;              
        public float nextManCheck;            
        public Vector3 manFront = Vector3.forward;
        public Vector3 manEnemy;
        public float feintEngagedAt;           
        public float nextTaunt;              
        public float manSpread;             
        public int feintSide;               
        public int feintN, strikeN;           
        public bool strikeReadySaid;
        public bool strikeSpotted;           
        public float strikeNotice;

        public bool pincer;
        public bool raid;                     
        public float raidSince;
        public float nextRaid;
        public int raidSide;                 

        public bool hedgehog;
        public float hedgeSince;
        public float nextHedgeCheck;
        public float hedgeR;                  
        public Vector3 hedgeCenter;
        public float spottedAt;

        /// <summary>
        /// True only for Defend or Anvil once forceAdvanceUntil has passed; with forceAdvanceUntil
        /// at 30, a Defend team is not holding at 25 but is holding at 30.
        /// </summary>
        public bool Holding(float now)
        {
            return (tactic == Tactic.Defend || tactic == Tactic.Anvil) && now >= forceAdvanceUntil;
        }

        /// <summary>
        /// Clears the tactic, phase, route, maneuver, pincer, raid and hedgehog state and their
        /// timers. Strength, counts, centers, widths, lastOrder, tacticSince, lastSeen and the
        /// other fields not named here keep their values.
        /// </summary>
        public void Reset()
        {
            tactic = Tactic.Advance;
            holdTime = 0f;
            forceAdvanceUntil = 0f;
            // Zeroing nextEval and the other next* timers sets their due time to the start of game
            // time.
            nextEval = 0f;
            lastEval = 0f;
            announced = false;
            main = null;
            phase = OrgPhase.FormUp;
            anchorInit = false;
            maneuver = false;
            facing = Vector3.forward;
            route.Clear(); routeIdx = 0; nextRoute = 0f; holdLockUntil = 0f;
            contact = false; nextChatter = 0f; bounding = false; lineOff[0] = lineOff[1] = 0f;
            man = ManPhase.None; nextManCheck = 0f; strikeReadySaid = false;
            strikeSpotted = false; strikeNotice = 0f;
            pincer = false; raid = false; nextRaid = 0f;
            hedgehog = false; nextHedgeCheck = 0f;
        }
    }
}
