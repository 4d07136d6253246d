/*
 * Keeps a 30-second enraged mark for each creature a player hits during the Aurora. The mark is
 * stored locally in realtime seconds, and in the creature's ZDO in network milliseconds when this
 * peer owns it. EventDamagePatch sets the mark and doubles damage from marked creatures.
 */
using System.Collections.Generic;
using UnityEngine;
using WorldCataclysms.Events;

namespace WorldCataclysms.Core
{
    /// <summary>
    /// Retaliación transitoria por criatura durante la Aurora. La marca se renueva en cada ataque
    /// y caduca sola a los 30 segundos.
    /// </summary>
    internal static class AuroraRetaliation
    {
        private static readonly int EnragedUntilKey = "WC_AuroraEnragedUntil".GetStableHashCode();
        private static readonly Dictionary<Character, float> Enraged = new Dictionary<Character, float>();

        public static void Mark(Character creature)
        {
            // Players, bosses and tamed creatures are never marked.
            if (creature == null || creature is Player || creature.IsBoss() || creature.IsTamed()) return;
            Enraged[creature] = Time.realtimeSinceStartup + 30f;
            ZNetView view = creature.GetComponent<ZNetView>();
            // Only the owner writes the ZDO value. Example: at network time 100 s, the stored
            // value is 130000.
            if (view != null && view.IsValid() && view.IsOwner() && ZNet.instance != null)
                view.GetZDO().Set(EnragedUntilKey, (long)(ZNet.instance.GetTimeSeconds() * 1000 + 30000));
        }

        public static void Clear() { Enraged.Clear(); }

        public static bool IsEnraged(Character creature)
        {
            // Outside an active Aurora affecting the creature, nothing counts as enraged. An
            // expired or missing local entry is removed before falling back to the ZDO value.
            if (!ActiveEventRules.ActiveFor(WorldEventType.MagicalAurora, creature) || creature == null) return false;
            float time;
            if (Enraged.TryGetValue(creature, out time) && Time.realtimeSinceStartup < time) return true;
            Enraged.Remove(creature);
            ZNetView view = creature.GetComponent<ZNetView>();
            return view != null && view.IsValid() && ZNet.instance != null && view.GetZDO().GetLong(EnragedUntilKey, 0L) > ZNet.instance.GetTimeSeconds() * 1000.0;
        }
    }
}
