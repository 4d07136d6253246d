/*
 * Drives how non-boss creatures owned by this client react while a world event is active, working
 * through the shared BaseAI instance list in slices of at most 32 every 1.5 real seconds. During a
 * magical aurora, tamed creatures heal, enraged ones are alerted, and the rest calm down and walk
 * to the nearest player to be fed from that player's inventory. During other events, tamed
 * creatures are healed or drained, large or sturdy creatures are alerted, and small ones are
 * calmed and recorded in a shared map with a short expiry. Other code reads that map through
 * IsFrightened, while IsSmall and PhysicalSize expose the same size tests.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using WorldCataclysms.Survival;

namespace WorldCataclysms.Core
{
    internal sealed class CreatureResponseController : MonoBehaviour
    {
        /// <summary>
        /// Duration of the last processed slice in milliseconds. It is only written when
        /// diagnostics are enabled, and passes that return early leave it unchanged.
        /// </summary>
        internal static double LastBatchMilliseconds { get; private set; }
        /// <summary>
        /// Each member is looked up by name once. Move, Update and ClearTargets then invoke or set
        /// it through the MethodInfo or FieldInfo.
        /// </summary>
        private static readonly MethodInfo MoveToMethod = AccessTools.Method(typeof(BaseAI), "MoveTo");
        private static readonly MethodInfo SetAlertedMethod = AccessTools.Method(typeof(BaseAI), "SetAlerted");
        private static readonly FieldInfo CreatureTargetField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly FieldInfo StaticTargetField = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
        /// <summary>
        /// For each tameable creature, the real time before which another feeding attempt is
        /// skipped (see ApproachForTaming).
        /// </summary>
        private readonly Dictionary<Tameable, float> nextFeed = new Dictionary<Tameable, float>();
        /// <summary>
        /// Static, so Update and static callers share it. Update writes an expiry two seconds ahead
        /// for each calmed small creature, IsFrightened reads it and removes expired entries, and
        /// the whole map is cleared whenever no event is active.
        /// </summary>
        private static readonly Dictionary<Character, float> Frightened = new Dictionary<Character, float>();
        private float nextUpdate;
        /// <summary>
        /// Index into the BaseAI list where the next slice starts, so that successive passes walk
        /// the whole list round-robin.
        /// </summary>
        private int responseCursor;

        private void Update()
        {
            // Throttled on real time rather than game time, so a pass runs at most every 1.5
            // seconds.
            if (Time.realtimeSinceStartup < nextUpdate)
            {
                return;
            }

            nextUpdate = Time.realtimeSinceStartup + 1.5f;
            var manager = WorldEventManager.Instance;
            // Outside an active event, forget all fear entries, restart the cursor and reset the
            // aurora retaliation state.
            if (manager == null || manager.Phase != EventPhase.Active)
            {
                Frightened.Clear();
                responseCursor = 0;
                AuroraRetaliation.Clear();
                return;
            }

            // Retaliation state only matters during an aurora, so it is dropped for any other
            // event type.
            if (manager.EventType != Events.WorldEventType.MagicalAurora)
            {
                AuroraRetaliation.Clear();
            }

            // Zero marks diagnostics as off, and the timing step at the end is skipped in that
            // case.
            var startTicks = Config.ModConfig.EnableDiagnostics.Value ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
            var allAI = BaseAI.GetAllInstances();
            if (allAI.Count == 0)
            {
                return;
            }

            // Example: with 50 AI instances and a cursor of 40, this pass visits indices 40 to 49
            // and then 0 to 21, and leaves the cursor at 22. With fewer than 32 instances, each
            // one is visited once per pass.
            int maxPerPass = Mathf.Min(32, allAI.Count);
            float dayIntensity = CataclysmDayScaling.GetDayIntensity();
            for (int offset = 0; offset < maxPerPass; offset++)
            {
                var ai = allAI[(responseCursor + offset) % allAI.Count];
                if (ai == null)
                {
                    continue;
                }

                var character = ai.GetComponent<Character>();
                var znv = ai.GetComponent<ZNetView>();
                // Bosses are excluded, and a creature is only acted on by the client that owns its
                // network object.
                if (character == null || character.IsBoss() || znv == null || !znv.IsValid() || !znv.IsOwner())
                {
                    continue;
                }

                // The aurora branch runs before the sleep check, so sleeping creatures are handled
                // here as well.
                if (manager.EventType == Events.WorldEventType.MagicalAurora)
                {
                    if (character.IsTamed())
                    {
                        character.Heal(1.8f, false);
                    }
                    else if (AuroraRetaliation.IsEnraged(character))
                    {
                        ai.Alert();
                    }
                    else
                    {
                        // Calm path: drop the alert state and current targets, then steer toward
                        // the nearest player for taming.
                        SetAlertedMethod.Invoke(ai, new object[] { false });
                        if (ai is MonsterAI aurora)
                        {
                            ClearTargets(aurora);
                        }
                        ApproachForTaming(ai, character);
                    }
                    continue;
                }

                if (ai.IsSleeping())
                {
                    continue;
                }

                // Tamed creatures never reach the fear and alert logic below.
                if (character.IsTamed())
                {
                    if (CataclysmStatBalance.IsTamedProtected(character, manager.EventType))
                    {
                        if (character.GetHealth() < character.GetMaxHealth())
                        {
                            character.Heal(1.2f, false);
                        }
                    }
                    else if (manager.EventType == Events.WorldEventType.ToxicFog
                             || manager.EventType == Events.WorldEventType.Blizzard
                             || manager.EventType == Events.WorldEventType.MeteorShower)
                    {
                        // Drains toward a floor of a quarter of max health. Example: max 200,
                        // health 52 and day intensity 1 give a loss of 0.8 per pass, so health
                        // goes 51.2, then 50.4, then is clamped to 50, where the drain stops. The
                        // loss per pass stays between 0.4 and 2 whatever the intensity.
                        float floor = character.GetMaxHealth() * 0.25f;
                        if (character.GetHealth() > floor)
                        {
                            character.SetHealth(Mathf.Max(floor,
                                character.GetHealth() - Mathf.Clamp(0.8f * dayIntensity, 0.4f, 2f)));
                        }
                    }
                    continue;
                }

                // Creatures using serpent movement and monsters flagged to avoid land are left
                // unchanged.
                if (ai.m_serpentMovement || ai is MonsterAI monster && monster.m_avoidLand)
                {
                    continue;
                }

                var collider = character.GetComponentInChildren<Collider>();
                // Size is the diagonal length of the collider's world bounding box. When there is
                // no collider, 2 is used, which is below the 3.2 threshold on its own.
                float physicalSize = collider != null ? collider.bounds.size.magnitude : 2f;
                // A creature counts as dangerous when it is big (diagonal of 3.2 or more) or
                // sturdy (base max health of 80 or more). For untamed creatures, IsSmall is the
                // exact complement of this test.
                bool dangerous = !character.IsTamed()
                    && (physicalSize >= 3.2f || character.GetMaxHealthBase() >= 80f);
                if (dangerous)
                {
                    // Dangerous creatures lose any fear entry and are alerted instead.
                    Frightened.Remove(character);
                    ai.Alert();
                    continue;
                }

                // The entry lasts 2 s of real time. IsFrightened removes it once that time has
                // passed.
                Frightened[character] = Time.realtimeSinceStartup + 2f;
                SetAlertedMethod.Invoke(ai, new object[] { false });
                if (ai is MonsterAI monsterFear)
                {
                    ClearTargets(monsterFear);
                }
            }

            // Advance past the slice just handled, wrapping at the list size.
            responseCursor = (responseCursor + maxPerPass) % allAI.Count;
            if (startTicks != 0)
            {
                // Stopwatch ticks are converted to milliseconds using the timer frequency.
                LastBatchMilliseconds = (System.Diagnostics.Stopwatch.GetTimestamp() - startTicks) * 1000d / System.Diagnostics.Stopwatch.Frequency;
            }
        }

        /// <summary>
        /// Moves an untamed tameable creature toward the nearest player who is not in the intro.
        /// Beyond 35 m nothing happens, between 3 and 35 m the creature walks to the player, and
        /// within 3 m a feed attempt runs at most once every 20 s per creature.
        /// </summary>
        private void ApproachForTaming(BaseAI ai, Character character)
        {
            var tameable = character.GetComponent<Tameable>();
            Player best = null;
            float bestDistance = float.MaxValue;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.InIntro())
                {
                    continue;
                }

                // Squared distance is enough to pick the closest player and avoids a square root.
                float distance = (player.transform.position - character.transform.position).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = player;
                }
            }

            if (tameable == null || tameable.IsTamed() || best == null)
            {
                return;
            }

            float remaining = Vector3.Distance(character.transform.position, best.transform.position);
            if (remaining > 35f)
            {
                return;
            }

            if (remaining > 3f)
            {
                Move(ai, best.transform.position, 2.2f, false);
                return;
            }

            if (nextFeed.TryGetValue(tameable, out float earliest) && Time.realtimeSinceStartup < earliest)
            {
                return;
            }

            // The cooldown is stamped before any item is tried, so a visit where no item is
            // accepted also waits 20 s.
            nextFeed[tameable] = Time.realtimeSinceStartup + 20f;
            // Loops over a copied array, so changes to the inventory do not affect the loop. It
            // stops at the first item the tameable accepts.
            foreach (var item in best.GetInventory().GetAllItems().ToArray())
            {
                if (tameable.UseItem(best, item))
                {
                    break;
                }
            }
        }

        private static void Move(BaseAI ai, Vector3 target, float distance, bool run)
        {
            // Arguments are passed positionally to the reflected method, and a wrong count or type
            // makes Invoke throw.
            MoveToMethod.Invoke(ai, new object[] { 0.75f, target, distance, run });
        }

        private static void ClearTargets(MonsterAI monster)
        {
            // Used together with clearing the alerted flag, so a calmed monster is left with
            // neither a creature target nor a static target.
            CreatureTargetField.SetValue(monster, null);
            StaticTargetField.SetValue(monster, null);
        }

        /// <summary>
        /// Returns true for untamed, non-boss creatures that are small while a non-aurora event is
        /// active. It also returns true for those that still hold an unexpired entry from the fear
        /// map written by Update. An expired entry is removed when read.
        /// </summary>
        internal static bool IsFrightened(Character character)
        {
            if (character == null || character.IsBoss() || character.IsTamed())
            {
                return false;
            }

            var manager = WorldEventManager.Instance;
            if (manager != null && manager.Phase == EventPhase.Active && manager.EventType != Events.WorldEventType.MagicalAurora && IsSmall(character))
            {
                return true;
            }

            if (!Frightened.TryGetValue(character, out float expiresAt))
            {
                return false;
            }

            if (Time.realtimeSinceStartup <= expiresAt)
            {
                return true;
            }

            Frightened.Remove(character);
            return false;
        }

        /// <summary>
        /// Diagonal of the bounds of the collider found on the character or its children, or 2 when
        /// the character or collider is missing.
        /// </summary>
        internal static float PhysicalSize(Character character)
        {
            var collider = character != null ? character.GetComponentInChildren<Collider>() : null;
            return collider != null ? collider.bounds.size.magnitude : 2f;
        }

        /// <summary>
        /// A null character counts as not small.
        /// </summary>
        internal static bool IsSmall(Character character)
        {
            return character != null && PhysicalSize(character) < 3.2f && character.GetMaxHealthBase() < 80f;
        }
    }
}
