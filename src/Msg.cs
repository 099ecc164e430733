/*
 * Defines the squad message types: MsgType names what is being said, and Msg carries the sender,
 * the agent it concerns, a recipient, side, team and a position.
 */
using UnityEngine;

namespace TacticalSquads
{
    // ===== squad communication: a message bus ===================
    // A squad member announces what he has seen; the rest pick the message up on
    // their own turn.

    internal enum MsgType
    {
        Help,      // signal about a threat - reinforcements/focus
        Focus,     // priority target seen by the leader
        Charge,    // the team is to storm now
        Warn,
        Flank,     // a melee man asks the shield to turn the right way
        Reload,    // marksman out of ammo, breaking off
        CoverMe,   // time to cover under the shieldman's rules
        Medic      // a man is down
    }

    internal class Msg
    {
        public MsgType type;
        /// <summary>
        /// subject is the agent the message is about, kept apart from the agent that sends it.
        /// </summary>
        public Agent sender, subject, recipient;
        public int side, team;
        public Vector3 pos;
    }
}
