/*
 * Runs a phase timer that goes from Idle to Warning or Active and back to Idle, using only
 * timestamps the caller passes in. Start opens a phase, Advance moves through any deadlines that
 * have passed, and Stop, Reset and Restore set the state directly. HookDispatcher calls each
 * subscriber of a delegate on its own, so a handler that throws is logged and the remaining
 * handlers still run.
 */
using System;

namespace WorldCataclysms.Core
{
    // Estado temporal determinista del catálogo: sin reloj global ni avance automático.
    public sealed class EventTimeline
    {
        public EventPhase Phase { get; private set; }
        public double Deadline { get; private set; }
        public double Duration { get; private set; }

        /// <summary>
        /// Works only from Idle. Duration is at least 1. With now 100, warning 30 and duration 60,
        /// the phase becomes Warning with deadline 130. With warning 0 it becomes Active with
        /// deadline 160.
        /// </summary>
        public bool Start(double now, double warning, double duration)
        {
            if (Phase != EventPhase.Idle) return false;
            Duration = Math.Max(1, duration); Phase = warning > 0 ? EventPhase.Warning : EventPhase.Active; Deadline = now + (warning > 0 ? warning : Duration); return true;
        }
        public bool Advance(double now)
        {
            EventPhase start = Phase;
            // One call can pass through several phases. With Warning ending at 130, duration 60
            // and now 200, the phase becomes Active ending at 190, then Idle in the same call. The
            // Active deadline counts from the old deadline, not from now, so a late call does not
            // lengthen the event.
            while (Phase != EventPhase.Idle && now >= Deadline)
            {
                if (Phase == EventPhase.Warning) { Phase = EventPhase.Active; Deadline += Duration; }
                else if (Phase == EventPhase.Active) { Phase = EventPhase.Idle; Deadline = 0; }
            }
            // Returns true when the phase at the end differs from the phase at the start.
            return start != Phase;
        }
        /// <summary>
        /// Returns false when already Idle. Unlike Reset, it keeps Duration.
        /// </summary>
        public bool Stop(double now) { if (Phase != EventPhase.Active && Phase != EventPhase.Warning) return false; Phase = EventPhase.Idle; Deadline = 0; return true; }
        public void Reset() { Phase = EventPhase.Idle; Deadline = Duration = 0; }
        public void Restore(EventPhase phase, double now, double remaining, double duration)
        {
            // Any phase other than Warning or Active is restored as Idle. A negative remaining
            // time becomes 0, so an expired phase moves on at the next Advance.
            Phase = phase == EventPhase.Warning || phase == EventPhase.Active ? phase : EventPhase.Idle;
            Duration = Math.Max(1, duration); Deadline = Phase == EventPhase.Idle ? 0 : now + Math.Max(0, remaining);
        }
        /// <summary>
        /// Returns 0 once the deadline has passed.
        /// </summary>
        public double Remaining(double now) => Math.Max(0, Deadline - now);
    }

    // Aísla los hooks públicos de terceros: un plugin externo que lance excepción no puede
    // interrumpir la secuencia central de Harmony/Valheim cuando se notifica un evento.
    internal static class HookDispatcher
    {
        public static void Invoke<T, U>(Action<T, U> hook, T first, U second)
        {
            if (hook == null) return;
            // Calls each subscriber separately, so one exception does not skip the handlers after
            // it.
            foreach (Action<T, U> handler in hook.GetInvocationList())
            {
                try { handler(first, second); }
                catch (Exception e) { Plugin.Log.LogError("Hook externo falló: " + e); }
            }
        }

        public static void Invoke<T>(Action<T> hook, T value)
        {
            if (hook == null) return;
            foreach (Action<T> handler in hook.GetInvocationList())
            {
                try { handler(value); }
                catch (Exception e) { Plugin.Log.LogError("Hook externo falló: " + e); }
            }
        }
    }
}
