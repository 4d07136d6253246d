/*
 * Pure threshold and curve functions for the survival code: penalty and danger checks, hydration
 * deltas, and day-based curves for day length, intensity and thunderstorm strikes. Day length and
 * strike counts use breakpoints at days 50, 100 and 200, scaled when the final day differs from
 * 300; intensity uses those breakpoints unscaled.
 */
using System;

namespace WorldCataclysms.Survival
{
    internal static class SurvivalRules
    {
        /// <summary>
        /// Air is a 0 to 1 fraction here; severe checks come first, so one severe value gives 0.75
        /// even when the others are only moderate.
        /// </summary>
        public static float MovementMultiplier(bool temperatureEnabled,float temperature,bool hydrationEnabled,float hydration,
            bool airEnabled,float air)
        {
            bool severe=hydrationEnabled && hydration<15f || temperatureEnabled && (temperature<15f || temperature>90f) ||
                airEnabled && air<0.2f;
            bool moderate=hydrationEnabled && hydration<35f || temperatureEnabled && (temperature<30f || temperature>80f) ||
                airEnabled && air<0.45f;
            return severe?0.75f:moderate?0.9f:1f;
        }

        /// <summary>
        /// Shelter gives 0.05 even during an event, no active event gives 0, and meteor showers
        /// drain 0.075 instead of 0.035.
        /// </summary>
        public static float HydrationDelta(bool enabled,bool active,bool meteorShower,bool sheltered)
            => !enabled?0f:sheltered?0.05f:active&&meteorShower?-0.075f:active?-0.035f:0f;

        /// <summary>Delta de hidratación de un evento con su mitigación aplicada;
        /// sheltered no se multiplica por ella.</summary>
        public static float EventHydrationDelta(bool active,bool meteor,bool dust,bool sheltered,float mitigation)
        {
            // Enabled is passed as true because Tick only calls this while hydration is enabled.
            float delta=HydrationDelta(true,active,meteor,sheltered);
            // Shelter and inactive events return the plain delta, without mitigation.
            if(!active||sheltered)return delta;
            // Dust adds 0.465, so an exposed dust storm totals 0.5 before the mitigation, which is
            // clamped to 0 to 1.
            if(dust)delta-=0.465f;
            return delta*Math.Max(0f,Math.Min(1f,mitigation));
        }

        /// <summary>
        /// Takes only what lies above 15: at 20 stamina a request of 8 yields 5, and negative
        /// requests yield 0.
        /// </summary>
        public static float EnvironmentalDrain(float current,float requested)
            => Math.Min(Math.Max(0f,current-15f),Math.Max(0f,requested));

        /// <summary>
        /// Danger thresholds are stricter than the penalty ones, and air is on the 0 to 100 scale
        /// here, unlike MovementMultiplier.
        /// </summary>
        public static bool IsDangerous(bool temperatureEnabled,float temperature,bool hydrationEnabled,float hydration,
            bool airEnabled,float air)=>temperatureEnabled && (temperature<8f || temperature>92f) ||
            hydrationEnabled && hydration<5f || airEnabled && air<8f;

        /// <summary>
        /// Returns the first matching label, so cold outranks heat, heat outranks thirst and thirst
        /// outranks air; air is on the 0 to 100 scale.
        /// </summary>
        public static string Penalty(bool temperatureEnabled,float temperature,bool hydrationEnabled,float hydration,
            bool airEnabled,float air)=>
            temperatureEnabled && temperature<15f ?"Hipotermia":
            temperatureEnabled && temperature>85f ?"Sobrecalentamiento":
            hydrationEnabled && hydration<15f ?"Deshidratación":airEnabled && air<20f ?"Aire tóxico":
            temperatureEnabled && temperature<30f || hydrationEnabled && hydration<35f ||
            airEnabled && air<45f ?"Exposición moderada":"Ninguna";

        public static float DayProgressionFraction(int worldDay)=>DayProgressionFraction(worldDay,300);
        /// <summary>
        /// Maps a day to 0 to 1 in four bands that add 2/13, 2/13, 4/13 and 5/13; with a final day
        /// of 300, day 75 is halfway through the second band and gives 3/13.
        /// </summary>
        public static float DayProgressionFraction(int worldDay,int maxProgressionDay)
        {
            if(worldDay<=1)return 0f;
            if(worldDay>=maxProgressionDay)return 1f;
            float scale=maxProgressionDay/300f;
            float earlyEnd=50f*scale;
            float softEnd=100f*scale;
            float hardEnd=200f*scale;
            float day=worldDay;
            // Math.Max keeps each divisor at least 1 when a small final day shrinks the bands.
            if(day<=earlyEnd)return (day-1f)/Math.Max(1f,earlyEnd-1f)*(2f/13f);
            if(day<=softEnd)
            {
                float t=(day-earlyEnd)/Math.Max(1f,softEnd-earlyEnd);
                return 2f/13f+t*(2f/13f);
            }
            if(day<=hardEnd)
            {
                float t=(day-softEnd)/Math.Max(1f,hardEnd-softEnd);
                return 4f/13f+t*(4f/13f);
            }
            float progress=(day-hardEnd)/Math.Max(1f,maxProgressionDay-hardEnd);
            return 8f/13f+progress*(5f/13f);
        }

        public static float DayDurationSeconds(int worldDay)=>DayDurationSeconds(worldDay,120f,900f,300);
        /// <summary>
        /// Interpolates between the two limits; with defaults day 75 gives 120 plus 780 times 3/13,
        /// or 300 seconds.
        /// </summary>
        public static float DayDurationSeconds(int worldDay,float minSeconds,float maxSeconds,int maxProgressionDay)
        {
            float fraction=DayProgressionFraction(worldDay,maxProgressionDay);
            return minSeconds+(maxSeconds-minSeconds)*fraction;
        }
        /// <summary>
        /// Divides by 300, so day 75 returns exactly 1.
        /// </summary>
        public static float DayDurationMultiplier(int worldDay)=>DayDurationSeconds(worldDay)/300f;

        public static float DayIntensityMultiplier(int worldDay)=>DayIntensityMultiplier(worldDay,1.75f);
        /// <summary>
        /// The breakpoints are fixed days and only the final value is configurable; day 150 gives 1
        /// plus 0.375 times 0.5, or 1.1875.
        /// </summary>
        public static float DayIntensityMultiplier(int worldDay,float maxMultiplier)
        {
            if(worldDay<=1)return 0.55f;
            if(worldDay>=300)return maxMultiplier;
            float day=worldDay;
            if(day<=50f)return 0.55f+(0.75f-0.55f)*((day-1f)/49f);
            if(day<=100f)return 0.75f+0.25f*((day-50f)/50f);
            if(day<=200f)return 1.0f+0.375f*((day-100f)/100f);
            float progress=(day-200f)/100f;
            return 1.375f+(maxMultiplier-1.375f)*progress;
        }

        public static void ThunderstormStrikeRange(int worldDay,out int minStrikes,out int maxStrikes)
            =>ThunderstormStrikeRange(worldDay,2,10,300,out minStrikes,out maxStrikes);

        /// <summary>
        /// Computes visible counts on the default 2 to 10 scale, then maps them into the configured
        /// range; day 1 gives baseMin to baseMin plus 1 and the final day gives baseMax minus 3 to
        /// baseMax.
        /// </summary>
        public static void ThunderstormStrikeRange(int worldDay,int configMin,int configMax,int maxProgressionDay,
            out int minStrikes,out int maxStrikes)
        {
            int baseMin=Math.Max(1,configMin);
            int baseMax=Math.Max(baseMin,configMax);
            if(worldDay<=1){minStrikes=baseMin;maxStrikes=Math.Min(baseMax,baseMin+1);return;}
            if(worldDay>=maxProgressionDay){maxStrikes=baseMax;minStrikes=Math.Max(baseMin,baseMax-3);return;}
            float scale=maxProgressionDay/300f;
            float earlyEnd=50f*scale;
            float softEnd=100f*scale,hardEnd=200f*scale;
            float day=worldDay;
            float visibleMin,visibleMax;
            if(day<=earlyEnd)
            {
                float p=(day-1f)/Math.Max(1f,earlyEnd-1f);
                visibleMin=2f+p;visibleMax=3f+p;
            }
            else if(day<=softEnd)
            {
                float p=(day-earlyEnd)/Math.Max(1f,softEnd-earlyEnd);visibleMin=3f+p;visibleMax=4f+p;
            }
            else if(day<=hardEnd)
            {
                float p=(day-softEnd)/Math.Max(1f,hardEnd-softEnd);visibleMin=4f+p;visibleMax=5f+2f*p;
            }
            else
            {
                float p=(day-hardEnd)/Math.Max(1f,maxProgressionDay-hardEnd);visibleMin=5f+2f*p;visibleMax=7f+3f*p;
            }
            // Con la config predeterminada (Min=2, Max=10) el factor es exactamente 1.
            float visibleFactor=(baseMax-baseMin)/8f;
            // Rounding is half away from zero; with defaults day 150 gives visible 4.5 and 6, so 5
            // to 6 strikes, and the maximum is never below the minimum.
            minStrikes=Math.Max(baseMin,Math.Min(baseMax,(int)Math.Round(baseMin+(visibleMin-2f)*visibleFactor,MidpointRounding.AwayFromZero)));
            maxStrikes=Math.Max(minStrikes,Math.Min(baseMax,(int)Math.Round(baseMin+(visibleMax-2f)*visibleFactor,MidpointRounding.AwayFromZero)));
        }
    }
}
