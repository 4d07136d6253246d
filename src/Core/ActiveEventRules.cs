/*
 * Event gates for the patches: Active needs a manager in the Active phase running the given type,
 * and ActiveFor also needs RegionalEventRules to count the subject as affected.
 */
using UnityEngine;
using WorldCataclysms.Config;
using WorldCataclysms.Events;

namespace WorldCataclysms.Core
{
    internal static class ActiveEventRules
    {
        public static bool Active(WorldEventType type) { return WorldEventManager.Instance != null && WorldEventManager.Instance.Phase == EventPhase.Active && WorldEventManager.Instance.EventType == type; }
        public static bool ActiveFor(WorldEventType type, Character subject) { return Active(type) && RegionalEventRules.Affects(type, subject); }
    }
}
