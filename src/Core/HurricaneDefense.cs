/*
 * Pushes the local player along the horizontal wind direction every physics step while a hurricane
 * is active, unless respawn protection, shelter, apex protection or a non-applicable biome exempts
 * them. ShieldReduction scales the push down when the player blocks with a shield while facing
 * into the wind, and the patch charges stamina for that block. The HUD reads the same reduction to
 * decide whether to show its shield row.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace WorldCataclysms.Core
{
    internal static class HurricaneDefense
    {
        /// <summary>
        /// Looked up once by name. The null-conditional call below yields no blocker if the lookup
        /// failed.
        /// </summary>
        private static readonly MethodInfo GetCurrentBlockerMethod = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

        /// <summary>
        /// Returns the fraction of the push to cancel, between 0 and 0.72. Example: a shield with a
        /// timed-block bonus of 1.5 gives 0.55, and an alignment of 0.55 puts the ramp at 0.5, so
        /// the result is 0.275. At an alignment of 0.85 or more, the full 0.55 applies.
        /// </summary>
        internal static float ShieldReduction(Player player)
        {
            if (player == null || !player.IsBlocking() || EnvMan.instance == null)
            {
                return 0f;
            }

            var blocker = GetCurrentBlockerMethod?.Invoke(player, null) as ItemDrop.ItemData;
            if (blocker == null || blocker.m_shared == null || blocker.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
            {
                return 0f;
            }

            Vector3 wind = EnvMan.instance.GetWindDir();
            wind.y = 0f;
            if (wind.sqrMagnitude < 0.01f)
            {
                return 0f;
            }

            // Alignment is 1 when the player faces straight into the wind and 0 when side-on. A
            // value of 0.25 or less gives no reduction.
            float alignment = Vector3.Dot(player.transform.forward, -wind.normalized);
            if (alignment <= 0.25f)
            {
                return 0f;
            }

            // A lower timed-block bonus gives a higher reduction: 1.1 or less gives 0.72, 1.8 or
            // less gives 0.55, and anything higher gives 0.38.
            float baseReduction = blocker.m_shared.m_timedBlockBonus <= 1.1f ? 0.72f
                : blocker.m_shared.m_timedBlockBonus <= 1.8f ? 0.55f : 0.38f;
            return baseReduction * Mathf.InverseLerp(0.25f, 0.85f, alignment);
        }
    }

    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    internal static class HurricaneWindPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == null
                || __instance != Player.m_localPlayer
                || !ActiveEventRules.Active(Events.WorldEventType.Hurricane)
                || EnvMan.instance == null)
            {
                return;
            }

            if (RespawnProtection.IsProtected(__instance))
            {
                return;
            }

            var exposure = Survival.SurvivalManager.Current;
            if (exposure != null && exposure.Sheltered)
            {
                return;
            }

            bool permanent;
            if (CataclysmItems.HasApexProtection(Events.WorldEventType.Hurricane, __instance, out permanent))
            {
                return;
            }

            if (!WorldEventManager.IsBiomeApplicable(Events.WorldEventType.Hurricane, __instance.GetCurrentBiome()))
            {
                return;
            }

            var wind = EnvMan.instance.GetWindDir();
            wind.y = 0f;
            if (wind.sqrMagnitude < 0.01f)
            {
                return;
            }
            wind.Normalize();

            float shieldReduction = HurricaneDefense.ShieldReduction(__instance);
            float dayIntensity = Core.CataclysmDayScaling.GetDayIntensity();
            var velocity = __instance.GetVelocity();
            // The velocity change per step is 18 × intensity (clamped to 0.65–1.30) × (1 −
            // reduction) × fixed delta. Example: intensity 1, reduction 0.275 and a 0.02 s step
            // add about 0.261 m/s per step.
            velocity += wind * (18f * Mathf.Clamp(dayIntensity, 0.65f, 1.30f)
                                * (1f - shieldReduction) * Time.fixedDeltaTime);
            var horizontal = new Vector3(velocity.x, 0f, velocity.z);
            // Only horizontal speed is capped at 16, and vertical speed is kept as it is.
            if (horizontal.magnitude > 16f)
            {
                horizontal = horizontal.normalized * 16f;
                velocity.x = horizontal.x;
                velocity.z = horizontal.z;
            }
            __instance.SetVelocity(velocity);
            if (shieldReduction > 0f)
            {
                // Blocking costs 2.5 stamina per second, plus up to 2.5 more as the reduction
                // falls. With a reduction of 0.275 that is about 4.31 per second.
                __instance.UseStamina((2.5f + 2.5f * (1f - shieldReduction)) * Time.fixedDeltaTime);
            }
        }
    }
}
