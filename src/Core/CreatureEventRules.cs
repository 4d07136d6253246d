/*
 * Pure boolean rules over flags supplied by the caller: Aggressive needs an active non-aurora
 * event, a wild, non-boss, non-player combat creature and a target that is a player or companion,
 * while PreventSurprise holds during an active aurora for wild non-boss creatures.
 */
using WorldCataclysms.Events;

namespace WorldCataclysms.Core
{
    internal static class CreatureEventRules
    {
        internal static bool Aggressive(bool active, bool aurora, bool player, bool tamed, bool boss,
            bool combatAI, bool playerOrCompanionTarget)
        {
            return active && !aurora && !player && !tamed && !boss && combatAI && playerOrCompanionTarget;
        }
        internal static bool PreventSurprise(bool activeAurora, bool player, bool tamed, bool boss)
        {
            return activeAurora && !player && !tamed && !boss;
        }
    }
}
