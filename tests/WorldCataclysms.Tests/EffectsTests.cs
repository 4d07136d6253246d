using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using WorldCataclysms.Core;
using WorldCataclysms.Events;
using WorldCataclysms.Survival;
using Xunit;

namespace WorldCataclysms.Tests
{
    // What the events do to the world, driven by typed lines.
    public class EffectsTests
    {
        // Lines of the form "[Damage] <who> -<n> (<type>) ..." printed by the game stand-in.
        private static IEnumerable<string> Hits(string output, string who, string type) =>
            output.Split('\n').Where(l => l.StartsWith("[Damage] " + who + " -") && l.Contains("(" + type + ")"));

        // Strike waves around the player land 1.4 s after their warning and hit what is in range.
        [Fact]
        public void ThunderstormStrikesLandOnWhatIsInRange()
        {
            using var host = new ModFixture();
            host.Line("wc start Thunderstorm", "wait 60");
            // The first wave: strikes are queued (with their warning) and none has landed yet.
            string wave = host.Line("wait 5.05");
            Assert.DoesNotContain("(Lightning)", wave);
            string landed = host.Line("wait 1.4");
            Assert.Contains("(Lightning)", landed);
            string storm = landed + host.Line("wait 110");
            Assert.NotEmpty(Hits(storm, "Boar", "Lightning"));
            Assert.NotEmpty(Hits(storm, "Beech1", "Chop"));
        }

        // Air falls to toxic, the player's health falls to its floor, creatures take poison.
        [Fact]
        public void ToxicFogPoisonsCreaturesAndChokesThePlayer()
        {
            using var host = new ModFixture();
            string fog = host.Line("day 300", "wc start ToxicFog", "wait 150");
            Assert.NotEmpty(Hits(fog, "Boar", "Poison"));
            Assert.Empty(Hits(fog, "Player", "Poison")); // the fog's pulses spare players: they choke instead
            string exposure = host.Line("wc exposure");
            Assert.Matches(@"aire=\d%", exposure);
            Assert.Contains("penalización=Aire tóxico", exposure);
            Assert.Equal(18f, host.World.Player.GetHealth(), 2); // 18% of 100 is the exposure floor
        }

        // Comfort, speed, double harvest, tamed creatures healed, retaliation of a hit creature.
        [Fact]
        public void MagicalAuroraDoublesHarvestHealsAndRetaliates()
        {
            using var host = new ModFixture();
            string before = host.Line("harvest");
            string aurora = host.Line("wc start MagicalAurora", "wait 62");
            Assert.Contains("[Heal] Wolf +1.8", aurora);
            Assert.Matches(@"comfort 5 run 1 speed 1\.25", host.Line("player"));
            string after = host.Line("harvest");
            Assert.Contains("[Drop] Flint x1", before);
            Assert.Contains("[Drop] Flint x2", after);
            Assert.Equal(2 * Regex.Matches(before, @"\[Drop\] Wood").Count, Regex.Matches(after, @"\[Drop\] Wood").Count);
            string fight = host.Line("hit", "wait 4");
            Assert.Contains("[Damage] Boar -10 (Slash)", fight);         // no sneak-attack bonus in the aurora
            Assert.Contains("[Damage] Player -4 (Blunt)", fight);        // the enraged creature hits twice as hard
        }

        // A wave puts meteors in flight; each lands 1.15 s after it was sent.
        [Fact]
        public void MeteorShowerImpactsLandAfterTheirFlight()
        {
            using var host = new ModFixture();
            host.Line("wc start MeteorShower", "wait 60");
            while (MeteorImpactSystem.PendingCount == 0) host.World.Frame();
            float sent = Time.time;
            Assert.Matches(@"meteoritos en vuelo=[1-9]", host.Line("wc perf"));
            while (MeteorImpactSystem.PendingCount > 0) host.World.Frame();
            Assert.InRange(Time.time - sent, 1.1f, 1.25f);
        }

        // The temperature falls; a roof alone is no shelter from a blizzard, a fire under it is.
        [Fact]
        public void BlizzardChillsAndNeedsRoofAndFire()
        {
            using var host = new ModFixture();
            string storm = host.Line("wc start Blizzard", "wait 80");
            Assert.NotEmpty(Hits(storm, "Boar", "Frost"));
            Assert.InRange(SurvivalManager.Current.Temperature, 0f, 45f);
            Assert.Contains("Refugio=False", host.Line("roof on", "wait 2", "wc exposure"));
            Assert.Contains("Refugio=True", host.Line("fire on", "wait 2", "wc exposure"));
        }

        // Thirst and bad air in the dust; a Demister mitigates without sheltering.
        [Fact]
        public void DustStormDriesAndWispMitigates()
        {
            using var host = new ModFixture();
            host.Line("wc start DustStorm", "wait 90");
            Assert.InRange(SurvivalManager.Current.Hydration, 0f, 90f);   // 0.5 a second, ten times the usual loss
            Assert.InRange(SurvivalManager.Current.AirQuality, 0f, 0.5f);
            float stamina = host.World.Player.GetStamina();
            host.Line("run on", "wait 1", "run off");
            Assert.True(stamina - host.World.Player.GetStamina() > 10f); // running drain plus the dust's fatigue
            string wisp = host.Line("give Demister", "equip Demister", "wait 2", "wc exposure");
            Assert.Contains("Refugio=False", wisp);
            Assert.Contains("protección=MITIGADO (WISP)", wisp);
        }

        // Tamed creatures drained down to a quarter, wild ones alerted and hostile to the player.
        [Fact]
        public void CreaturesRespondToTheEvent()
        {
            using var host = new ModFixture();
            Character wild = host.World.Wild, tame = host.World.Tame;
            Assert.False(BaseAI.IsEnemy(wild, host.World.Player));
            string fog = host.Line("wc start ToxicFog", "wait 62");
            Assert.Contains("[AI] Boar alerted", fog);
            Assert.True(wild.GetBaseAI().IsEnemy(host.World.Player));
            Assert.False(tame.GetBaseAI().IsEnemy(host.World.Player));
            host.Line("wait 200");
            Assert.Equal(25f, tame.GetHealth(), 1);
        }

        // Death during an event gives the protection message and no event damage for its seconds.
        [Fact]
        public void RespawnProtectionBlocksEventDamage()
        {
            using var host = new ModFixture();
            host.Line("wc start Thunderstorm", "wait 61");
            string died = host.Line("die", "wait 1.05");
            Assert.Single(Regex.Matches(died, "Escudo del Renacido: 10s"));   // one death, one grant
            Assert.Contains("protección=RENACIDO (INMUNE)", host.Line("wc exposure"));
            Player p = host.World.Player;
            string hit = Capture(host, () => StrikeDamage.ApplyArea(p.transform.position, Vector3.forward, 3f, HazardDamageType.Lightning, 50f, 50f, 0f, 0f, 0f, true));
            Assert.Empty(Hits(hit, "Player", "Lightning"));
            host.Line("wait 10");
            hit = Capture(host, () => StrikeDamage.ApplyArea(p.transform.position, Vector3.forward, 3f, HazardDamageType.Lightning, 50f, 50f, 0f, 0f, 0f, true));
            Assert.NotEmpty(Hits(hit, "Player", "Lightning"));
        }

        // What the action printed.
        private static string Capture(ModFixture host, System.Action action)
        {
            int start = host.Output.Length;
            action();
            return host.Output.Substring(start);
        }

        // Strike damage rules: cover, frost needs fire, tamed floor, piece floor, owned objects only.
        [Fact]
        public void StrikeDamageRules()
        {
            using var host = new ModFixture();
            host.Line("wc start Blizzard", "wait 61");
            Player p = host.World.Player;
            void Strike(Vector3 at, HazardDamageType type, float damage, float structure = 0f) =>
                StrikeDamage.ApplyArea(at, Vector3.forward, 2f, type, damage, damage, damage, structure, 0f, true);

            // Cover blocks lightning, but frost only with a fire near the player.
            host.Line("roof on");
            Assert.Empty(Hits(Capture(host, () => Strike(p.transform.position, HazardDamageType.Lightning, 50f)), "Player", "Lightning"));
            Assert.NotEmpty(Hits(Capture(host, () => Strike(p.transform.position, HazardDamageType.Frost, 50f)), "Player", "Frost"));
            host.Line("fire on", "wait 0.1");
            Assert.Empty(Hits(Capture(host, () => Strike(p.transform.position, HazardDamageType.Frost, 50f)), "Player", "Frost"));
            host.Line("fire off", "roof off", "wait 0.5"); // a fire near the player would also shield the tamed creature
            // The player's hit is 40% of nominal at least intensity 0.8, capped at 30% of max health: 100 -> 30.
            Assert.Contains("[Damage] Player -30 (Lightning)", Capture(host, () => Strike(p.transform.position, HazardDamageType.Lightning, 100f)));

            // A tamed creature takes a quarter of the day-scaled hit (x1.08 when exposed) and never drops below a quarter of its health.
            Character tame = host.World.Tame;
            Assert.Contains("[Damage] Wolf -11.9 (Lightning)", Capture(host, () => Strike(tame.transform.position, HazardDamageType.Lightning, 80f)));
            for (int i = 0; i < 20; i++) Strike(tame.transform.position, HazardDamageType.Lightning, 400f);
            Assert.InRange(tame.GetHealth(), 24f, 25.5f);   // the floor is cut before the x1.08, so the last hit may dip a little

            // Player-built pieces never fall below 30% from strikes; the tree takes chop damage.
            Vector3 wall = host.World.Built.transform.position;
            for (int i = 0; i < 5; i++) Strike(wall, HazardDamageType.Lightning, 0f, 50f);
            Assert.Equal(0.3f, host.World.Built.GetComponent<WearNTear>().GetHealthPercentage(), 3);
            Assert.Contains("[Damage] Beech1 -40 (Chop)", Capture(host, () => Strike(host.World.Tree.transform.position, HazardDamageType.Lightning, 40f)));
        }

        // Strike targeting: the wave's strike count by day, the distance bands, grounded targets.
        [Fact]
        public void StrikeTargetingRules()
        {
            SurvivalRules.ThunderstormStrikeRange(1, 2, 10, 300, out int min, out int max);
            Assert.Equal((2, 3), (min, max));
            SurvivalRules.ThunderstormStrikeRange(150, 2, 10, 300, out min, out max);
            Assert.Equal((5, 6), (min, max));
            SurvivalRules.ThunderstormStrikeRange(400, 2, 10, 300, out min, out max);
            Assert.Equal((7, 10), (min, max));
            SurvivalRules.ThunderstormStrikeRange(1, 4, 4, 300, out min, out max);
            Assert.Equal((4, 4), (min, max));

            using var host = new ModFixture();
            Vector3 center = new Vector3(100f, 0f, 50f);
            for (int i = 0; i < 50; i++)
            {
                float first = Vector3.Distance(center, EventTargeting.DistributedStrikeTarget(center, 0, 5, 9f));
                float middle = Vector3.Distance(center, EventTargeting.DistributedStrikeTarget(center, 2, 5, 9f));
                float last = Vector3.Distance(center, EventTargeting.DistributedStrikeTarget(center, 4, 5, 9f));
                Assert.InRange(first, 4.5f, 14.4f);
                Assert.InRange(middle, 12f, 28.8f);
                Assert.InRange(last, 24f, 52.2f);
                Assert.InRange(Vector3.Distance(center, EventTargeting.GroundTarget(center, 36f)), 0f, 36f);
            }
            Assert.Equal(0f, EventTargeting.DistributedStrikeTarget(center, 1, 3, 7f).y);
        }
    }
}
