/*
 * Fields-only record of one squad's team, melee and ranged counts, threat, centres, front, nearest
 * enemy distance, closest member, leader and advance flag.
 */
using UnityEngine;

namespace TacticalSquads
{
    // per squad numbers
    internal class Squad
    {
        public int team;
        public int count;
        public int melee;
        public int ranged;
        public int rangedThreat;
        public Vector3 center;
        public Vector3 meleeCenter;
        public Vector3 front;
        public float nearestEnemyDist;
        public Agent closestMember;
        public Agent leader;
        public bool advancing;
    }
}
