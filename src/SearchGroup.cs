/*
 * Holds the data for area searches: a SearchGroup takes its leader and members through blocks in
 * plan order, and each SearchBlock keeps its footprint, sample points and per-team seen flags.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TacticalSquads
{
    internal class SearchGroup
    {
    public int team;
    public Agent leader;
    public readonly List<Agent> members = new List<Agent>();
    public readonly List<int> plan = new List<int>();              // visiting order of the blocks
    /// <summary>
    /// -1 means no entry of plan is current yet.
    /// </summary>
    public int cur = -1;                                           // index in plan
    public float sector;                                          
    public PatrolGroup patrol;                                   
    public float curSince;                                     
    public float halfWidth = 40f;                               
    }

    internal class SearchBlock
    {
        public int id;
        public Vector3 center;
        public float size;
        public float x0, z0, x1, z1;          // footprint in world space
        public Vector3[] pts;               
        /// <summary>
        /// Only the outer array of two is created here, so team must be 0 or 1 and each team's flag
        /// array must be assigned before use.
        /// </summary>
        public readonly bool[][] seen = new bool[2][]; // seen[team][pt]
    }
}
