// A stand-in of another mod (assembly TABSCinematicOverhaul), for testing the plug-in's bridge to its
// callouts: only what the bridge reaches for - the commander's Say(unit, team, text), the unit wrapper's
// `unit` field and static string[] line pools named Say*. Say writes the callout to the engine's log.
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

namespace CinematicOverhaul
{
    public class OverhaulUnit
    {
        public Unit unit;
    }

    public static class SquadCommander
    {
        public static string[] SayKill = { "Got one!", "Enemy down!" };
        public static string[] SayPain = { "Argh, I'm hit!", "That hurts!" };

        /// <summary>Shows the callout over the unit's head (here: logs it).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Say(OverhaulUnit who, int team, string text) => Debug.Log("callout " + (who != null && who.unit != null ? who.unit.name : "?") + ": " + text);
    }
}
