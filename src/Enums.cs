/*
 * Defines the shared enums for combat roles, team tactics, formation phases, player orders and
 * maneuver stages.
 */
namespace TacticalSquads
{
    internal enum Role { Melee, Shield, Ranged, Cavalry, Support };
    internal enum Tactic { Advance, Assault, Anvil, Defend };
    internal enum OrgPhase { FormUp, Advance, Hold, Charge, Brawl };
    internal enum PlayerOrder { None, Follow, Hold, HealPlayer };
    internal enum ManPhase { None, Move, Strike };
}
