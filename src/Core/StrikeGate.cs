/*
 * Accepts strike sequence numbers only for the current session and only when they increase,
 * rejecting stale or foreign ones.
 */
namespace WorldCataclysms.Core;
public sealed class StrikeGate { private string session; private int lastSequence; public void Reset(string currentSession) { session = currentSession; lastSequence = 0; } public bool Accept(string currentSession, int sequence) { if (session == null || currentSession != session || sequence <= lastSequence) return false; lastSequence = sequence; return true; } }
