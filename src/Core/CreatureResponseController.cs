/*
 * Runs a throttled, round-robin pass over all creature AIs while a world event is active. Every
 * 1.5 seconds it takes up to 32 creatures, starting at a saved cursor, and skips bosses, creatures
 * this client doesn't own and creatures outside the event's region. It then heals tamed animals
 * during an aurora or when they are protected, wears down unprotected tamed animals during toxic
 * fog, blizzard or meteors, and alerts wild MonsterAI creatures. The cursor carries over between
 * passes, so a large population is covered over several ticks; it resets whenever no event is
 * active. Static helpers expose event aggression and size checks, and reflection handles reach
 * non-public BaseAI and MonsterAI members.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using WorldCataclysms.Config;
using WorldCataclysms.Events;

namespace WorldCataclysms.Core
{
    internal sealed class CreatureResponseController : MonoBehaviour
    {
        /// <summary>
        /// Handle to BaseAI's non-public MoveTo. Move invokes it with a fixed 0.75 first argument,
        /// then the target, the stop distance and the run flag.
        /// </summary>
        private static readonly MethodInfo MoveToMethod = AccessTools.Method(typeof(BaseAI), "MoveTo");
        private static readonly MethodInfo SetAlertedMethod = AccessTools.Method(typeof(BaseAI), "SetAlerted");
        /// <summary>
        /// Field handles that ClearTargets uses to null a MonsterAI's current creature target and
        /// static target.
        /// </summary>
        private static readonly FieldInfo CreatureTargetField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly FieldInfo StaticTargetField = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
        /// <summary>
        /// Feeding cooldown for each Tameable: the real-time moment after which ApproachForTaming
        /// may try feeding that animal again.
        /// </summary>
        private readonly Dictionary<Tameable, float> nextFeed = new Dictionary<Tameable, float>();
        private float nextUpdate;
        /// <summary>
        /// Index into BaseAI.GetAllInstances() where the next batch starts. It wraps modulo the
        /// list length.
        /// </summary>
        private int responseCursor;
        /// <summary>
        /// Duration of the last batch in milliseconds, updated only while diagnostics are enabled.
        /// </summary>
        internal static double LastBatchMilliseconds { get; private set; }

        private void Update()
        {
            if (Time.realtimeSinceStartup < nextUpdate) return;
            nextUpdate = Time.realtimeSinceStartup + 1.5f;
            WorldEventManager manager = WorldEventManager.Instance;
            // Outside an active event, restart the round-robin at the first creature and drop any
            // aurora retaliation state.
            if (manager == null || manager.Phase != EventPhase.Active)
            {
                responseCursor = 0;
                AuroraRetaliation.Clear();
                return;
            }
            // Retaliation state only applies to the aurora, so any other active event clears it on
            // every pass.
            if (manager.EventType != WorldEventType.MagicalAurora) AuroraRetaliation.Clear();
            // A start of 0 marks diagnostics as off and skips the timing at the end.
            long start = ModConfig.EnableDiagnostics.Value ? Stopwatch.GetTimestamp() : 0L;
            List<BaseAI> creatures = BaseAI.GetAllInstances();
            // Returning here also avoids a modulo by zero on the cursor.
            if (creatures.Count == 0) return;
            // Example: with 100 creatures and cursor 90, this batch visits indices 90 to 99 and
            // then 0 to 21, and the cursor becomes 22.
            int count = Mathf.Min(32, creatures.Count);
            float intensity = CataclysmDayScaling.GetDayIntensity();
            for (int offset = 0; offset < count; offset++)
            {
                BaseAI ai = creatures[(responseCursor + offset) % creatures.Count];
                if (ai == null) continue;
                Character character = ai.GetComponent<Character>();
                ZNetView netview = ai.GetComponent<ZNetView>();
                // Only the network owner changes health or alert state, so remote copies are
                // skipped; bosses and creatures outside the event region are never touched.
                if (character == null || character.IsBoss() || netview == null || !netview.IsValid() || !netview.IsOwner() ||
                    !RegionalEventRules.Affects(manager.EventType, character)) continue;

                // During an aurora, each affected tamed creature gains 1.8 health per pass, even
                // while asleep. Wild creatures are left alone.
                if (manager.EventType == WorldEventType.MagicalAurora)
                {
                    if (character.IsTamed()) character.Heal(1.8f, false);
                    continue;
                }
                // Sleeping creatures are not healed, drained or alerted.
                if (ai.IsSleeping()) continue;
                if (character.IsTamed())
                {
                    if (CataclysmStatBalance.IsTamedProtected(character, manager.EventType))
                    {
                        if (character.GetHealth() < character.GetMaxHealth()) character.Heal(1.2f, false);
                    }
                    else if ((manager.EventType == WorldEventType.ToxicFog ||
                        manager.EventType == WorldEventType.Blizzard ||
                        manager.EventType == WorldEventType.MeteorShower))
                    {
                        // The drain never pushes health below a quarter of max. Example: with max
                        // 200 and intensity 1.5, the loss is 1.2; health 60 becomes 58.8, while
                        // health 50.5 stops at the floor of 50.
                        float floor = character.GetMaxHealth() * 0.25f;
                        if (character.GetHealth() > floor)
                            character.SetHealth(Mathf.Max(floor, character.GetHealth() - Mathf.Clamp(0.8f * intensity, 0.4f, 2f)));
                    }
                    // During any other event, tamed creatures that reach this point keep their
                    // health.
                    continue;
                }
                // Serpent-movement swimmers and MonsterAI that avoid land are never alerted.
                if (ai.m_serpentMovement) continue;
                MonsterAI monster = ai as MonsterAI;
                if (monster != null && monster.m_avoidLand) continue;
                if (ai is MonsterAI) ai.Alert();
            }
            // Advances by the number of creatures visited, so the next pass continues where this
            // one stopped.
            responseCursor = (responseCursor + count) % creatures.Count;
            // Converts Stopwatch ticks to milliseconds.
            if (start != 0) LastBatchMilliseconds = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Walks the creature toward the nearest player who is not in the intro. Within 3 units, it
        /// tries that player's items on the creature's Tameable, stopping at the first item
        /// accepted. Creatures that are already tamed, have no Tameable, or are more than 35 units
        /// away are ignored.
        /// </summary>
        private void ApproachForTaming(BaseAI ai, Character character)
        {
            Tameable tameable = character.GetComponent<Tameable>();
            Player nearest = null;
            float distance = float.MaxValue;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                if (player.InIntro()) continue;
                // Squared distances are enough to pick the nearest player; the real distance is
                // computed once afterward.
                float d = (player.transform.position - character.transform.position).sqrMagnitude;
                if (d < distance) { distance = d; nearest = player; }
            }
            if (tameable == null || tameable.IsTamed() || nearest == null) return;
            float realDistance = Vector3.Distance(character.transform.position, nearest.transform.position);
            if (realDistance > 35f) return;
            if (realDistance > 3f)
            {
                Move(ai, nearest.transform.position, 2.2f, false);
                return;
            }
            if (nextFeed.TryGetValue(tameable, out float availableAt) && Time.realtimeSinceStartup < availableAt) return;
            // The cooldown is set before any item is tried, so a failed attempt also waits 20
            // seconds.
            nextFeed[tameable] = Time.realtimeSinceStartup + 20f;
            // Iterates a snapshot array, so changes that UseItem makes to the inventory don't
            // disturb the loop.
            foreach (ItemDrop.ItemData item in nearest.GetInventory().GetAllItems().ToArray())
                if (tameable.UseItem(nearest, item)) break;
        }

        private static void Move(BaseAI ai, Vector3 target, float distance, bool run)
        {
            MoveToMethod.Invoke(ai, new object[] { 0.75f, target, distance, run });
        }

        private static void ClearTargets(MonsterAI monster)
        {
            CreatureTargetField.SetValue(monster, null);
            StaticTargetField.SetValue(monster, null);
        }

        internal static bool IsFrightened(Character character) { return false; }
        /// <summary>
        /// True only if an event is active and isn't an aurora, self is a wild, non-boss,
        /// non-player combat creature inside the event's region, and other is a player or a tamed
        /// companion.
        /// </summary>
        internal static bool EventAggressive(Character self, Character other, bool combatAI)
        {
            if (self == null || other == null || !combatAI) return false;
            WorldEventManager manager = WorldEventManager.Instance;
            if (manager == null || !RegionalEventRules.Affects(manager.EventType, self)) return false;
            return CreatureEventRules.Aggressive(manager != null && manager.Phase == EventPhase.Active, manager != null && manager.EventType == WorldEventType.MagicalAurora, self is Player, self.IsTamed(), self.IsBoss(), combatAI, other is Player || other.IsTamed());
        }

        internal static float PhysicalSize(Character character)
        {
            Collider collider = character != null ? character.GetComponentInChildren<Collider>() : null;
            // Diagonal of the first child collider's world bounds, or 2 if there is no collider.
            // Example: bounds of 1×2×2 give 3.
            return collider != null ? collider.bounds.size.magnitude : 2f;
        }
        internal static bool IsSmall(Character character)
        {
            // Small means a bounds diagonal under 3.2 and a base max health under 80.
            return character != null && PhysicalSize(character) < 3.2f && character.GetMaxHealthBase() < 80f;
        }
    }
}
