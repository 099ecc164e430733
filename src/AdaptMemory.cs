namespace TacticalSquads
{
    // Adaptive-AI counters describing the player's observed tactics.
    internal class AdaptMemory
    {
        public float fire, blast, charge, flank;     // history counters (count observations)
        public bool vsFire, vsBlast, vsCharge, vsFlank; // computed "current adaptations"
        public float nextSay;                         // throttle for voice triggers

        /// <summary>
        /// After this, Any is false.
        /// </summary>
        public void Reset() { fire = blast = charge = flank = 0; vsFire = vsBlast = vsCharge = vsFlank = false; nextSay = 0f; }
        /// <summary>
        /// Reads only the vs flags, so history counts alone never make this true.
        /// </summary>
        public bool Any { get { return vsFire || vsBlast || vsCharge || vsFlank; } }
    }
}
