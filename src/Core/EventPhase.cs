namespace WorldCataclysms.Core { public enum EventPhase{Idle,Warning,Active} }
