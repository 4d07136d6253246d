/*
 * Calls each subscriber of a multicast action in turn and catches and logs each exception, so one
 * failing subscriber neither stops the others nor reaches the caller. A null hook does nothing.
 */
using System;

namespace WorldCataclysms.Core {
  internal static class HookDispatcher {
    public static void Invoke<T, U>(Action<T, U> hook, T first, U second) {
      if (hook == null) return;
      foreach (Action<T, U> subscriber in hook.GetInvocationList()) {
        try {
          subscriber(first, second);
        } catch (Exception error) {
          Plugin.Log.LogError("Hook externo falló: " + error);
        }
      }
    }

    public static void Invoke<T>(Action<T> hook, T value) {
      if (hook == null) return;
      foreach (Action<T> subscriber in hook.GetInvocationList()) {
        try {
          subscriber(value);
        } catch (Exception error) {
          Plugin.Log.LogError("Hook externo falló: " + error);
        }
      }
    }
  }
}
