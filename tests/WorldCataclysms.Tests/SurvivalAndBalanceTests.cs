/*
 * Tests that drive a ModFixture host through console lines ("wc start", "wait", "player", "hit")
 * and read the results back from the output text, the Player or SurvivalManager.Current. Each live
 * test builds its own fixture and disposes it at the end. The last two tests call the static rule
 * classes directly with fixed inputs, so they need no host.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using WorldCataclysms.Core;
using WorldCataclysms.Events;
using WorldCataclysms.Survival;
using Xunit;

namespace WorldCataclysms.Tests
{
    // The survival values, the event balance, rehydration and ExposureUpdated, then the survival and balance rules they rest on.
    public class SurvivalAndBalanceTests
    {
        /// <summary>
        /// Finds the first occurrence of the key followed by '=' or a space and parses the signed
        /// number after it with the invariant culture, so '.' is the decimal point on any machine.
        /// If the key is missing, the captured group is empty and float.Parse throws, which fails
        /// the test.
        /// </summary>
        private static float Number(string output, string key) =>
            float.Parse(Regex.Match(output, key + @"[= ](-?[\d.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        // The values move toward the event's targets and are saved per world and player when the game closes.
        [Fact]
        public void SurvivalValuesMoveAndAreSaved()
        {
            using var host = new ModFixture();
            // The exposure is read after the event stops, so the asserted values are the ones left
            // once the fog has ended.
            host.Line("wc start ToxicFog", "wait 80", "wc stop", "wait 1.05");
            string exposure = host.Line("wc exposure");
            float air = Number(exposure, "aire"), temperature = Number(exposure, "temperatura");
            Assert.InRange(air, 0f, 30f);
            // The temperature must end up below the Meadows' 55 but stay at 30 or above.
            Assert.InRange(temperature, 30f, 54f);   // the fog's rain cools the Meadows' 55
            // The key is built before Quit, while ZNet.instance and the player still exist.
            string key = "WC_Exposure_" + ZNet.instance.GetWorldUID() + "_" + host.World.Player.GetPlayerID();
            host.World.Quit();
            // A precision of 0 compares the values rounded to whole numbers; the default of -1
            // lies outside both asserted ranges, so a missing saved value fails here.
            Assert.Equal(air, UnityEngine.PlayerPrefs.GetFloat(key + "_Air", -1f), 0);
            Assert.Equal(temperature, UnityEngine.PlayerPrefs.GetFloat(key + "_Temperature", -1f), 0);
        }

        // Maxima, carry weight and speed change during an event; the player's own hits are weaker.
        [Fact]
        public void EventBalanceChangesThePlayer()
        {
            using var host = new ModFixture();
            string calm = host.Line("give CookedMeat", "eat CookedMeat", "player");
            // Eating CookedMeat lifts the maxima from 100 to 130 health and 110 stamina, which is
            // the food's share that the storm later shrinks.
            Assert.Contains("health 100/130 stamina 100/110", calm);
            Assert.Contains("carry 300 comfort 1 run 1 speed 1", calm);
            string storm = host.Line("wc start Thunderstorm", "wait 62", "player");
            // Calm carry weight is 300 and speed 1, so these ranges require a real cut that still
            // stays above a floor.
            Assert.InRange(Number(storm, "carry"), 250f, 295f);
            Assert.InRange(Number(storm, "speed"), 0.5f, 0.95f);
            Assert.InRange(host.World.Player.GetMaxHealth(), 100.1f, 129.9f);   // the food's share shrinks
            Assert.InRange(host.World.Player.GetMaxStamina(), 100.1f, 109.9f);
            // The player's 10-point hit drops to 9 under the thunderstorm's 10% cut.
            Assert.Contains("[Damage] Boar -9 (Slash)", host.Line("hit"));      // 10, less 10% in a thunderstorm
            // Using stamina costs more while exposed.
            float stamina = host.World.Player.GetStamina();
            host.World.Player.UseStamina(10f);
            // Spending 10 stamina must cost between 10.5 and 13, a surcharge of 5% to 30%.
            Assert.InRange(stamina - host.World.Player.GetStamina(), 10.5f, 13f);
        }

        // Eating or drinking gives 15 hydration back.
        [Fact]
        public void EatingRehydrates()
        {
            using var host = new ModFixture();
            host.Line("wc start DustStorm", "wait 100");
            float dry = SurvivalManager.Current.Hydration;
            host.Line("give MeadTasty", "eat MeadTasty", "wait 1.05");
            // The range stops just above 15, since the 1.05 s wait can drain a little of the 15
            // given back.
            Assert.InRange(SurvivalManager.Current.Hydration - dry, 14f, 15.1f);
        }

        // A subscriber to ExposureUpdated hears a sample each second; a throwing one is logged and the others still run.
        [Fact]
        public void ExposureUpdatedReachesSubscribers()
        {
            using var host = new ModFixture();
            var heard = new List<ExposureSample>();
            // The throwing handler is added before the listing one, so the test shows that a
            // failure does not stop later subscribers.
            System.Action<ExposureSample> listen = heard.Add, fail = s => throw new System.InvalidOperationException("boom");
            SurvivalManager.ExposureUpdated += fail;
            SurvivalManager.ExposureUpdated += listen;
            try
            {
                string output = host.Line("wait 3.05");
                // A 3.05 s wait gives three or four one-second samples, depending on where the
                // ticks fall.
                Assert.InRange(heard.Count, 3, 4);
                Assert.Same(host.World.Player, heard[0].Player);
                // Assert.Same compares references, so the event passes the current manager object
                // itself as the sample.
                Assert.Same(SurvivalManager.Current, heard[heard.Count - 1]);
                Assert.Contains("boom", output);
            }
            finally
            {
                // ExposureUpdated is static; removing the handlers keeps them out of later tests.
                SurvivalManager.ExposureUpdated -= fail;
                SurvivalManager.ExposureUpdated -= listen;
            }
        }

        // Survival rules: penalty order, hydration deltas, drains above floors, danger limits.
        [Fact]
        public void SurvivalRuleLimits()
        {
            // Every condition is set here, and hypothermia wins; with the first flag off,
            // dehydration is reported next.
            Assert.Equal("Hipotermia", SurvivalRules.Penalty(true, 10f, true, 10f, true, 10f));
            Assert.Equal("Deshidratación", SurvivalRules.Penalty(false, 10f, true, 10f, true, 10f));
            // Air at 19 counts as toxic, 44 as moderate exposure and 45 as no penalty.
            Assert.Equal("Aire tóxico", SurvivalRules.Penalty(true, 55f, true, 100f, true, 19f));
            Assert.Equal("Exposición moderada", SurvivalRules.Penalty(true, 55f, true, 100f, true, 44f));
            Assert.Equal("Ninguna", SurvivalRules.Penalty(true, 55f, true, 100f, true, 45f));
            Assert.Equal(0.75f, SurvivalRules.MovementMultiplier(true, 55f, true, 100f, true, 0.19f));
            Assert.Equal(0.9f, SurvivalRules.MovementMultiplier(true, 29f, true, 100f, true, 1f));
            Assert.Equal(1f, SurvivalRules.MovementMultiplier(false, 0f, true, 100f, true, 1f));
            Assert.Equal(-0.5f, SurvivalRules.EventHydrationDelta(true, false, true, false, 1f), 4);
            // The delta scales with the last argument: 1 gives -0.5 and 0.6 gives -0.3.
            Assert.Equal(-0.3f, SurvivalRules.EventHydrationDelta(true, false, true, false, 0.6f), 4);
            Assert.Equal(-0.075f, SurvivalRules.EventHydrationDelta(true, true, false, false, 1f), 4);
            Assert.Equal(0.05f, SurvivalRules.EventHydrationDelta(true, true, false, true, 0f), 4);
            Assert.Equal(0f, SurvivalRules.EventHydrationDelta(false, false, true, false, 1f));
            Assert.Equal(5f, SurvivalRules.EnvironmentalDrain(20f, 8f));
            Assert.Equal(0f, SurvivalRules.EnvironmentalDrain(10f, 8f));
            Assert.True(SurvivalRules.IsDangerous(true, 7.9f, true, 100f, true, 100f));
            Assert.False(SurvivalRules.IsDangerous(true, 8f, true, 5f, true, 8f));
            // 3/13 of the 120 to 900 s span is 180 s, which matches DayDurationSeconds(75) = 300
            // in SeasonsAndPersistenceTests.
            Assert.Equal(3f / 13f, SurvivalRules.DayProgressionFraction(75), 4);
            Assert.Equal(1.1875f, SurvivalRules.DayIntensityMultiplier(150), 4);
        }

        // Balance and protection rules: impact caps, effort costs, mitigation factors, shelter.
        [Fact]
        public void BalanceAndProtectionRules()
        {
            // The meteor shower's impact is capped at 50 even though 200 is passed.
            Assert.Equal(50f, EventBalanceRules.Impact(WorldEventType.MeteorShower, 100f, 200f, 1f, 1f), 3);
            Assert.Equal(30f, EventBalanceRules.Impact(WorldEventType.Thunderstorm, 100f, 100f, 2f, 1f), 3);
            Assert.Equal(16f, EventBalanceRules.Impact(WorldEventType.Thunderstorm, 50f, 100f, 0.55f, 1f), 3);   // intensity floor 0.8
            // A last argument of 0 cancels the impact entirely.
            Assert.Equal(0f, EventBalanceRules.Impact(WorldEventType.Thunderstorm, 50f, 100f, 1f, 0f));
            Assert.Equal(1.22f, EventBalanceRules.Cost(WorldEventType.Blizzard, 1f, 1f), 4);
            Assert.Equal(1f, EventBalanceRules.Cost(WorldEventType.MagicalAurora, 2f, 1f));
            Assert.Equal(1.65f, EventBalanceRules.Cost(WorldEventType.DustStorm, 3f, 1f), 4);
            Assert.Equal(0.6875f, EventBalanceRules.Recovery(WorldEventType.Thunderstorm, 2f, 1f), 4);
            Assert.Equal(0.4f, DustEffortRules.Recovery(2f, 1f), 4);
            Assert.Equal(0f, DustEffortRules.RunningFatigue(1f, 1f, false));
            // 40 is 50 less 10; at 5, below 10, the drain is 0.
            Assert.Equal(40f, EventBalanceRules.Drain(50f, 60f, 10f));
            Assert.Equal(0f, EventBalanceRules.Drain(5f, 60f, 10f));
            Assert.Equal(0.6f, ProtectionRules.PartialFactor(true, true), 4);
            Assert.Equal(0.5f, ProtectionRules.PartialFactor(false, true));
            Assert.Equal(1f, ProtectionRules.PartialFactor(false, false));
            // The cases show that with the second and fourth arguments both true, shelter is lost
            // unless the third argument is also true.
            Assert.True(ProtectionRules.Sheltered(true, false, false, true));
            Assert.True(ProtectionRules.Sheltered(false, true, false, false));
            Assert.False(ProtectionRules.Sheltered(false, true, false, true));
            Assert.True(ProtectionRules.Sheltered(false, true, true, true));
            Assert.True(CreatureEventRules.Aggressive(true, false, false, false, false, true, true));
            // Setting either the second or the fourth flag makes the creature no longer
            // aggressive.
            Assert.False(CreatureEventRules.Aggressive(true, true, false, false, false, true, true));
            Assert.False(CreatureEventRules.Aggressive(true, false, false, true, false, true, true));
        }
    }
}
