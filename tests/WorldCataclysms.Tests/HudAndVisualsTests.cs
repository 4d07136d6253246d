using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace WorldCataclysms.Tests
{
    public class HudAndVisualsTests
    {
        // Waits in quarter seconds (at most max seconds) until `scene` shows the pattern; returns that scene.
        private static string SceneUntil(ModFixture host, string pattern, float max)
        {
            for (float t = 0f; t < max; t += 0.25f)
            {
                string scene = host.Line("wait 0.25", "scene");
                if (Regex.IsMatch(scene, pattern, RegexOptions.Multiline)) return scene;
            }
            Assert.Fail("scene never showed " + pattern);
            return null;
        }

        private static int PerfVisuals(ModFixture host) =>
            int.Parse(Regex.Match(host.Line("wc perf"), @"visuales=(\d+)").Groups[1].Value);

        // The event's status icon counts down (warning, then mm:ss) with its tooltip; a debuff row
        // shows under it once the player's air crosses its limit; both go when the event stops.
        [Fact]
        public void StatusIconCountsDownWithTooltipAndDebuffRows()
        {
            using var host = new ModFixture();
            string warning = host.Line("wc start DustStorm", "hud");
            Assert.Contains("[HUD] Tormenta de polvo | ! 60s | ", warning);
            Assert.Contains("Alerta previa", warning);
            var effects = new List<StatusEffect>();
            host.World.Player.GetSEMan().GetHUDStatusEffects(effects);
            Assert.Equal("WC_Icon_Event_DustStorm", effects.Single(e => e.name == "WC_SE_ActiveCataclysm").m_icon.texture.name);

            string active = host.Line("wait 61", "hud");
            Assert.Contains("[HUD] Tormenta de polvo | 01:59 | ", active);
            Assert.Contains("Cataclismo activo", active);
            Assert.DoesNotContain("[HUD] Label:", active);
            string later = host.Line("wait 30", "hud");
            Assert.Contains("[HUD] Label: Aire viciado", later);
            Assert.Contains("Aire viciado: ", later); // the tooltip names the debuff and its countermeasure

            Assert.DoesNotContain("[HUD]", host.Line("wc stop", "wait 1", "hud"));
        }

        // The compact status list stays hidden by default and shows its rows (counted by `wc perf`)
        // once `[HUD] Visible = true` is in the config file.
        [Fact]
        public void CompactHudListShowsWhenVisibleInConfig()
        {
            using var host = new ModFixture();
            string hidden = host.Line("wc start Thunderstorm", "wait 61", "hud", "wc perf");
            Assert.DoesNotContain("[HUD] Status0", hidden);
            Assert.Contains("filas HUD=0", hidden);

            host.Line("wc stop");
            File.WriteAllText(host.ConfigFile, File.ReadAllText(host.ConfigFile).Replace("Visible = false", "Visible = true"));
            host.Restart();
            string shown = host.Line("wc start Thunderstorm", "wait 61", "hud", "wc perf");
            Assert.Contains("[HUD] Status0: ◆ Activo: Tormenta eléctrica [Bioma compatible · Día 1]  ", shown);
            Assert.Contains("[HUD] Status1: ! EXPUESTO · ", shown);
            Assert.Matches(@"filas HUD=[1-9]", shown);

            Assert.DoesNotContain("[HUD] Status", host.Line("wc stop", "wait 1", "hud"));
        }

        // Warning rings then bolts in a thunderstorm, meteors (inert copies of the game's projectile),
        // the aurora's two bands, and the dust particles in Plains (not in Mountain); `wc perf` counts
        // the live bolts and meteors.
        [Fact]
        public void VisualsAppearInSceneAndPerfCountsThem()
        {
            using var host = new ModFixture();
            host.Line("wc start Thunderstorm", "wait 60");
            SceneUntil(host, @"^\[Scene\] WC_LightningWarning$", 10f);
            SceneUntil(host, @"^\[Scene\] WC_Lightning$", 3f);
            Assert.True(PerfVisuals(host) > 0);

            host.Line("wc stop", "wait 5", "wc start MeteorShower", "wait 60");
            SceneUntil(host, @"^\[Scene\]   projectile_meteor", 10f);
            Assert.True(PerfVisuals(host) > 0);
            GameObject meteor = EngineLoop.Objects.First(o => o.name == "WC_Meteor");
            Assert.Empty(meteor.GetComponentsInChildren<Projectile>(true));
            Assert.Empty(meteor.GetComponentsInChildren<Collider>(true));

            host.Line("wc stop", "wait 15", "wc start MagicalAurora", "wait 60");
            string aurora = SceneUntil(host, @"^\[Scene\] WC_Aurora$", 2f);
            Assert.Contains("[Scene]   AuroraGreen", aurora);
            Assert.Contains("[Scene]   AuroraViolet", aurora);
            Assert.DoesNotContain("WC_Aurora", host.Line("wc stop", "wait 1", "scene"));

            host.Line("biome Plains", "wc start DustStorm", "wait 60");
            Assert.Contains("[Scene]     FineDust", SceneUntil(host, @"^\[Scene\] +WC_PlainsDust_Local$", 2f));
            Assert.Contains("WC_PlainsDust_Local (inactive)", host.Line("biome Mountain", "wait 1", "scene"));
        }
    }
}
