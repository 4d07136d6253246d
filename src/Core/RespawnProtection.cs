/*
 * Grants the local player a timed invulnerability window after respawning. A death is flagged
 * either by the OnDeath prefix or by TickPlayerState seeing a dead player. The first later tick
 * with a living player starts the window and resets survival exposure. Times use
 * realtimeSinceStartup, so the window runs on wall-clock time regardless of game time scale.
 */
using HarmonyLib;
using UnityEngine;
using WorldCataclysms.Config;
using WorldCataclysms.Survival;

namespace WorldCataclysms.Core
{
    public static class RespawnProtection
    {
        private static float invulnerableUntil = 0f;
        private static bool localPlayerWasDead = false;
        private static int lastPlayerInstanceId = 0;

        /// <summary>
        /// Falls back to 10 s when the setting is not bound; a value of 0 or less makes Grant do
        /// nothing.
        /// </summary>
        public static float DurationSeconds => ModConfig.PostDeathInvulnerabilitySeconds != null
            ? ModConfig.PostDeathInvulnerabilitySeconds.Value
            : 10f;

        public static bool IsProtected(Character character)
        {
            Player player = character as Player;
            if (character == null || player == null) return false;
            if (player != Player.m_localPlayer) return false;
            // Only the local player can be protected; every other character gets false.
            return Time.realtimeSinceStartup < invulnerableUntil;
        }

        public static float RemainingSeconds(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return 0f;
            // Never negative: it returns 0 once the window has passed.
            return Mathf.Max(0f, invulnerableUntil - Time.realtimeSinceStartup);
        }

        public static void Grant(Player player, string reason = null)
        {
            if (player == null) return;

            float duration = DurationSeconds;
            if (duration <= 0f) return;

            // A new grant replaces the end time rather than adding to it.
            invulnerableUntil = Time.realtimeSinceStartup + duration;
            // A grant clears the death flag, so TickPlayerState only grants when OnRespawn did not.
            localPlayerWasDead = false;
            SurvivalManager.ResetExposureToSafe();

            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    string.Format("🛡\uFE0F Escudo del Renacido: {0:F0}s de Invulnerabilidad Total", duration), 0, null, false, true);
            }
        }

        internal static void MarkLocalDeath()
        {
            localPlayerWasDead = true;
            SurvivalManager.ResetExposureToSafe();
        }

        internal static void TickPlayerState(Player player)
        {
            if (player == null)
            {
                return;
            }

            if (player.IsDead())
            {
                localPlayerWasDead = true;
                return;
            }

            int currentInstanceId = player.GetInstanceID();
            // The flag is cleared before granting, so the shield is given once per death.
            if (localPlayerWasDead)
            {
                localPlayerWasDead = false;
                lastPlayerInstanceId = currentInstanceId;
                Grant(player, "RespawnAfterDeath");
            }
            else if (lastPlayerInstanceId == 0)
            {
                // Records the first living instance seen when no death has been flagged.
                lastPlayerInstanceId = currentInstanceId;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class PlayerDeathTrackerPatch
    {
        private static void Prefix(Character __instance)
        {
            Player player = __instance as Player;
            // Only the local player's death is flagged.
            if (player != null && player == Player.m_localPlayer)
            {
                RespawnProtection.MarkLocalDeath();
            }
        }
    }
}
