/*
 * Tracks one event's phase and deadline in time supplied by the caller: Idle, an optional Warning,
 * Active, then Idle again. Start arms it, Advance moves it forward, Stop and Reset end it, and
 * Restore rebuilds it from saved values.
 */
using System;

namespace WorldCataclysms.Core {
  public sealed class EventTimeline {
    public EventPhase Phase { get; private set; }
    public double Deadline { get; private set; }
    public double Duration { get; private set; }

    /// <summary>
    /// Refuses while an event is running. Duration is at least 1. A warning of 0 or less goes
    /// straight to Active, with the deadline set from the duration.
    /// </summary>
    public bool Start(double now, double warning, double duration) {
      if (Phase != EventPhase.Idle) return false;
      Duration = Math.Max(1d, duration);
      bool warned = warning > 0d;
      Phase = warned ? EventPhase.Warning : EventPhase.Active;
      Deadline = now + (warned ? warning : Duration);
      return true;
    }

    public bool Advance(double now) {
      EventPhase before = Phase;
      // Loops so one large time jump can cross several phases, and adding Duration to the old
      // deadline keeps the active window on schedule. Example: Start(100, 30, 60) sets Warning
      // until 130; Advance(200) then turns Active until 190, then Idle, and returns true.
      while (Phase != EventPhase.Idle && now >= Deadline) {
        switch (Phase) {
          case EventPhase.Warning: Phase = EventPhase.Active; Deadline += Duration; break;
          case EventPhase.Active: Phase = EventPhase.Idle; Deadline = 0d; break;
        }
      }
      return before != Phase;
    }

    public bool Stop(double now) {
      if (Phase != EventPhase.Active && Phase != EventPhase.Warning) return false;
      Phase = EventPhase.Idle;
      Deadline = 0d;
      return true;
    }

    public void Reset() {
      Phase = EventPhase.Idle;
      Deadline = Duration = 0d;
    }

    public void Restore(EventPhase phase, double now, double remaining, double duration) {
      // Any phase other than Warning or Active becomes Idle. A negative remaining time is treated
      // as 0, so the next Advance moves on at once.
      Phase = phase == EventPhase.Warning || phase == EventPhase.Active ? phase : EventPhase.Idle;
      Duration = Math.Max(1d, duration);
      Deadline = Phase == EventPhase.Idle ? 0d : now + Math.Max(0d, remaining);
    }

    public double Remaining(double now) {
      return Math.Max(0d, Deadline - now);
    }
  }
}
