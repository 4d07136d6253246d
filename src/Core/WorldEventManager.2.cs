/*
 * Runs a networked cataclysm scheduler. The server chooses, times and ends world events, then
 * broadcasts phase snapshots and hazard strikes over named RPCs that every peer applies locally.
 * Update detects session changes and installs per-peer RPC handlers each frame. On the server it
 * advances the EventTimeline, ticks the running event and, once the 30-minute countdown expires
 * while idle, makes a weighted random pick. PublishState and BroadcastHazard write fixed-order
 * packages that ApplyState and ApplyHazard read back in the same order, on clients and on the
 * server itself. State is also saved, throttled, to PlayerPrefs under keys scoped to the world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using WorldCataclysms.Config;
using WorldCataclysms.Events;
using WorldCataclysms.Seasons;
using WorldCataclysms.Survival;
using WorldCataclysms.Visuals;

namespace WorldCataclysms.Core
{
    public sealed class WorldEventManager : MonoBehaviour
    {
        /// <summary>
        /// These RPC names are registered and invoked by string on both server and clients, so both
        /// sides must use identical values.
        /// </summary>
        private const string StateRpc = "WC3_State";
        private const string HazardRpc = "WC3_Hazard";
        private const string CommandRpc = "WC3_Command";
        private const string ReplyRpc = "WC3_Reply";
        private ZNet network;
        private readonly EventTimeline timeline = new EventTimeline();
        private readonly List<WorldEventBase> events = new List<WorldEventBase>();
        /// <summary>
        /// Holds at most the last three started event types, trimmed in StartEvent and
        /// LoadPersistentState, with the newest at the tail; it blocks immediate repeats and lowers
        /// weights in EffectiveWeight.
        /// </summary>
        private readonly Queue<WorldEventType> recentEvents = new Queue<WorldEventType>();
        /// <summary>
        /// Connections that already have handlers installed, so RegisterPeers registers each one
        /// once and unregisters those that have gone.
        /// </summary>
        private readonly HashSet<ZRpc> registeredPeers = new HashSet<ZRpc>();
        /// <summary>
        /// Time of each sender's last accepted command, used by ReceiveCommand to drop commands
        /// that arrive less than one second apart.
        /// </summary>
        private readonly Dictionary<ZRpc, float> lastCommands = new Dictionary<ZRpc, float>();
        private readonly StrikeGate strikeGate = new StrikeGate();
        /// <summary>
        /// The event the server picked; it stays set after the timeline returns to Idle, so readers
        /// check the timeline phase before trusting it.
        /// </summary>
        private WorldEventBase active;
        /// <summary>
        /// A fresh id for each session, written first into every state and hazard package so
        /// receivers can spot a new session and reset the strike gate.
        /// </summary>
        private string epoch;
        private string receivedEpoch;
        /// <summary>
        /// Pre-incremented for each hazard broadcast and persisted, so a restored server continues
        /// numbering instead of restarting at zero.
        /// </summary>
        private int strikeSequence;
        private double nextScheduledEvent;
        /// <summary>
        /// Server clock time for the next heartbeat publish, which is sent every 2 seconds.
        /// </summary>
        private double nextSync;
        private float nextPersist;
        /// <summary>
        /// Phase seconds left in the last snapshot, paired with receivedAt, the local time it
        /// arrived; RemainingSeconds extrapolates from the two.
        /// </summary>
        private float remaining;
        private float receivedAt;
        /// <summary>
        /// Limits the unknown-environment warning in GetWeatherOverride to one log line until
        /// ApplyState sees a different environment name.
        /// </summary>
        private bool environmentWarned;
        /// <summary>
        /// Set when an event was started by command; when that event later returns to Idle, Update
        /// restarts the 30-minute countdown from that moment.
        /// </summary>
        private bool manualScheduleReset;
        public static WorldEventManager Instance { get; private set; }
        public EventPhase Phase { get; private set; }
        public WorldEventType EventType { get; private set; }
        public WorldSeason Season { get; private set; }
        public string EnvironmentName { get; private set; } = "";
        public bool TemperatureEnabled { get; private set; }
        public bool HydrationEnabled { get; private set; }
        public bool AirQualityEnabled { get; private set; }
        /// <summary>
        /// Example: with the next event due at 1800 and the clock at 1500, this gives 300; a past
        /// due time clamps to 0.
        /// </summary>
        public float SecondsUntilNextEvent => Mathf.Max(0f, (float)(nextScheduledEvent - Time.realtimeSinceStartup));
        /// <summary>
        /// Example: 45 seconds received at time 100 and read at time 110 gives 35; it never goes
        /// below 0.
        /// </summary>
        public float RemainingSeconds => Mathf.Max(0f, remaining - (Time.realtimeSinceStartup - receivedAt));
        public event Action<WorldEventType, EventPhase> PhaseChanged;

        /// <summary>
        /// Registers the singleton and the event instances. List order sets the order of the
        /// weighted roll, and lookups by Type take the first match.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            events.Add(new ThunderstormEvent());
            events.Add(new ToxicFogEvent());
            events.Add(new MagicalAuroraEvent());
            events.Add(new MeteorShowerEvent());
            events.Add(new TsunamiEvent());
            events.Add(new HurricaneEvent());
            events.Add(new BlizzardEvent());
        }

        /// <summary>
        /// Runs every frame on all peers: session tracking, peer registration, the client timeout
        /// and the survival tick. Everything after the IsServer check is the server's scheduler.
        /// </summary>
        private void Update()
        {
            if (ZNet.instance == null || ZoneSystem.instance == null)
            {
                // Leaving a world tears down once; ResetSession nulls network, so this branch does
                // not repeat on later frames.
                if (network != null) ResetSession();
                return;
            }

            // A different ZNet instance means a new session: clear old state, mint a new epoch and
            // start the first countdown.
            if (network != ZNet.instance)
            {
                ResetSession();
                network = ZNet.instance;
                epoch = Guid.NewGuid().ToString("N");
                // The first automatic event comes no sooner than 30 minutes; LoadPersistentState
                // then replaces this with the saved countdown on the server.
                nextScheduledEvent = Time.realtimeSinceStartup + 30 * 60;
                if (network.IsServer()) LoadPersistentState();
            }

            // Called every frame so newly connected peers get handlers and disconnected ones are
            // dropped promptly.
            RegisterPeers();

            // The server publishes every 2 seconds. If a client hears nothing for 10 seconds
            // during an event, it releases the local environment, visuals and hooks instead of
            // staying stuck.
            if (!network.IsServer() && Phase != EventPhase.Idle && Time.realtimeSinceStartup - receivedAt > 10f)
            {
                Phase = EventPhase.Idle;
                remaining = 0f;
                TemperatureEnabled = HydrationEnabled = AirQualityEnabled = false;
                AuroraVisual.SetState(EventType, EventPhase.Idle);
                HazardVisual.Clear();
                TsunamiSystem.Clear();
                MeteorImpactSystem.Clear();
                MeteorFireSystem.Clear();
                HookDispatcher.Invoke(PhaseChanged, EventType, Phase);
                Plugin.Log.LogWarning("Sin estado del servidor durante 10s; ambiente local liberado.");
            }

            // Survival effects tick on every peer, using the flags copied from the latest
            // snapshot.
            SurvivalManager.Tick(this);
            if (!ZNet.instance.IsServer()) return;
            double now = Time.realtimeSinceStartup;
            // Turning the mod off ends any warning or running event. Stop reports true only when
            // it stopped something, so this block runs once and not every frame.
            if (!ModConfig.EnableMod.Value && timeline.Stop(now))
            {
                manualScheduleReset = false;
                nextScheduledEvent = now + 30 * 60.0;
                PublishState();
            }

            // Advance reports a phase change. Entering Active starts the event's server logic. A
            // manual event that has returned to Idle restarts the countdown.
            if (timeline.Advance(now))
            {
                if (timeline.Phase == EventPhase.Active) active?.BeginServer(now);
                else if (timeline.Phase == EventPhase.Idle && manualScheduleReset) { nextScheduledEvent = now + 30 * 60.0; manualScheduleReset = false; }
                PublishState();
            }

            if (timeline.Phase == EventPhase.Active) active?.TickServer(now, this);
            // This heartbeat keeps clients within their 10-second timeout. It is also the regular
            // chance for the throttled save to run.
            if (now >= nextSync) { nextSync = now + 2.0; PublishState(); }
            // Automatic selection happens only when the countdown has passed, the mod is enabled
            // and nothing is in warning or active.
            if (now < nextScheduledEvent || !ModConfig.EnableMod.Value || timeline.Phase != EventPhase.Idle) return;

            WorldSeason season = SeasonalityAdapter.GetCurrentSeason();
            // A candidate must be implemented, enabled, have positive weight and be allowed in the
            // current season.
            List<WorldEventBase> allowed = events.Where(e =>
                ModConfig.Events[e.Type].Implemented && ModConfig.Events[e.Type].Enabled.Value &&
                ModConfig.Events[e.Type].Weight.Value > 0f && e.IsAllowedInSeason(season)).ToList();
            // Tsunami is removed when no player is on a coast, before any regional narrowing.
            if (!EventTargeting.HasCoastalPlayer()) allowed.RemoveAll(e => e.Type == WorldEventType.Tsunami);

            List<Heightmap.Biome> activeBiomes = EventTargeting.GetActivePlayerBiomes();
            // The regional filter replaces the list only if at least one candidate fits some
            // player's biome; otherwise the season-filtered list is kept.
            if (activeBiomes.Count > 0)
            {
                var regional = allowed.Where(e => activeBiomes.Any(b => IsBiomeApplicable(e.Type, b))).ToList();
                if (regional.Count > 0) allowed = regional;
            }

            // The previous event is excluded only when another candidate remains. For example, if
            // only Blizzard is allowed and it ran last, Blizzard stays.
            if (allowed.Count > 1 && recentEvents.Count > 0)
            {
                WorldEventType previous = recentEvents.Last();
                allowed.RemoveAll(e => e.Type == previous);
            }
            // With nothing eligible, selection retries in 30 seconds rather than waiting a full
            // cycle.
            if (allowed.Count == 0) { nextScheduledEvent = now + 30; return; }

            // Weighted roll. Example: weights 1, 0.35 and 2 sum to 3.35. A roll of 1.2 leaves 0.2
            // after the first candidate and -0.15 after the second, so the second starts.
            float roll = UnityEngine.Random.value * allowed.Sum(EffectiveWeight);
            foreach (WorldEventBase candidate in allowed)
            {
                roll -= EffectiveWeight(candidate);
                if (roll <= 0f) { StartEvent(candidate, false); break; }
            }
        }

        /// <summary>
        /// Returns everything to a no-session state. wasActive is captured before Phase is cleared,
        /// so listeners get one Idle notice only if something was running. EventType is kept, so
        /// the aurora reset and the hook receive the last type.
        /// </summary>
        private void ResetSession()
        {
            bool wasActive = Phase != EventPhase.Idle;
            foreach (ZRpc rpc in registeredPeers) UnregisterPeer(rpc);
            registeredPeers.Clear(); lastCommands.Clear(); network = null; recentEvents.Clear();
            timeline.Reset(); active = null; receivedEpoch = null; strikeSequence = 0;
            strikeGate.Reset(null); manualScheduleReset = false;
            Phase = EventPhase.Idle; EnvironmentName = ""; remaining = 0f;
            TemperatureEnabled = HydrationEnabled = AirQualityEnabled = false;
            SurvivalManager.Reset(); HazardVisual.Clear(); AuroraVisual.SetState(EventType, EventPhase.Idle);
            TsunamiSystem.Clear(); MeteorImpactSystem.Clear(); MeteorFireSystem.Clear();
            if (wasActive) HookDispatcher.Invoke(PhaseChanged, EventType, EventPhase.Idle);
        }

        private void RegisterPeers()
        {
            HashSet<ZRpc> live = new HashSet<ZRpc>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                ZRpc rpc = peer.m_rpc;
                live.Add(rpc);
                // HashSet.Add returns false for a connection already handled, which skips
                // re-registration.
                if (!registeredPeers.Add(rpc)) continue;
                rpc.Register<ZPackage>(StateRpc, ReceiveState);
                rpc.Register<ZPackage>(HazardRpc, ReceiveHazard);
                rpc.Register<string>(CommandRpc, ReceiveCommand);
                // Replies are printed only on a client, and only when they come from the server
                // connection.
                rpc.Register<string>(ReplyRpc, (sender, reply) => { if (!ZNet.instance.IsServer() && ZNet.instance.GetServerRPC() == sender) Print(reply); });
            }
            // ToList takes a snapshot first, because registeredPeers is modified inside the loop.
            foreach (ZRpc rpc in registeredPeers.Where(r => !live.Contains(r)).ToList()) { UnregisterPeer(rpc); registeredPeers.Remove(rpc); lastCommands.Remove(rpc); }
        }

        private static void UnregisterPeer(ZRpc rpc) { rpc.Unregister(CommandRpc); rpc.Unregister(ReplyRpc); rpc.Unregister(StateRpc); rpc.Unregister(HazardRpc); }

        /// <summary>
        /// With no arguments this means status. The host runs the command directly with admin
        /// rights. A client sends the joined text to the server and gets the answer back through
        /// ReplyRpc.
        /// </summary>
        public void RunCommand(string[] args)
        {
            if (network == null || ZNet.instance == null) { Print("Carga un mundo antes de usar wc."); return; }
            string command = args.Length == 0 ? "status" : string.Join(" ", args);
            if (ZNet.instance.IsServer()) Print(ExecuteCommand(command, true));
            else ZNet.instance.GetServerRPC()?.Invoke(CommandRpc, new object[] { command });
        }

        private void ReceiveCommand(ZRpc sender, string command)
        {
            // Only the server acts. Null input and input over 128 characters are dropped without a
            // reply.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || command == null || command.Length > 128) return;
            // A command within one second of the last accepted one is dropped silently and does
            // not refresh the stored time.
            if (lastCommands.TryGetValue(sender, out float last) && Time.realtimeSinceStartup - last < 1f) return;
            lastCommands[sender] = Time.realtimeSinceStartup;
            // Admin rights come from the server's own check of the sender's host name, not from
            // anything the client sends.
            bool admin = ZNet.instance.IsAdmin(sender.GetSocket().GetHostName());
            sender.Invoke(ReplyRpc, new object[] { ExecuteCommand(command, admin) });
        }

        /// <summary>
        /// Builds the text reply. Status and schedule are open to everyone, while start and stop
        /// need admin. Stop is handled before the EnableMod check, so it still works with the mod
        /// disabled.
        /// </summary>
        private string ExecuteCommand(string command, bool admin)
        {
            string[] parts = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string sub = parts.Length == 0 ? "status" : parts[0].ToLowerInvariant();
            // The event type is shown only outside Idle, while the environment is looked up from
            // active even when idle.
            if (sub == "status" || sub == "schedule") return $"WorldCataclysms 1.3.3: {(timeline.Phase != EventPhase.Idle ? active?.Type.ToString() : "ninguno")} / {timeline.Phase}; fase={timeline.Remaining(Time.realtimeSinceStartup):F0}s; próximo ciclo={SecondsUntilNextEvent:F0}s; estación={SeasonalityAdapter.GetCurrentSeason()}; ambiente={EnvironmentFor(active?.Type)}";
            if (sub != "start" && sub != "stop") return "Uso: wc status | wc schedule | wc perf | wc start <evento> | wc stop";
            if (!admin) return "Solo el host o un administrador verificado por el servidor puede iniciar/detener eventos.";
            if (sub == "stop")
            {
                if (!timeline.Stop(Time.realtimeSinceStartup)) return "No hay evento ni aviso activo.";
                manualScheduleReset = false;
                nextScheduledEvent = Time.realtimeSinceStartup + 30 * 60;
                PublishState();
                return "Evento detenido; nuevo ciclo automático iniciado.";
            }
            if (!ModConfig.EnableMod.Value) return "EnableMod está desactivado en el servidor.";
            // Start needs exactly two tokens; the type name is matched case-insensitively and must
            // have configured settings.
            if (parts.Length != 2 || !Enum.TryParse(parts[1], true, out WorldEventType type) || !ModConfig.Events.ContainsKey(type))
                return "Uso: wc start <Thunderstorm|ToxicFog|MagicalAurora|MeteorShower|Tsunami|Hurricane|Blizzard>";
            EventSettings settings = ModConfig.Events[type];
            if (!settings.Implemented) return $"{type} aún no está implementado.";
            if (!settings.Enabled.Value) return $"{type} está desactivado en configuración.";
            // Only one warning or event can run at a time; the reply reports what is blocking and
            // its time left.
            if (timeline.Phase != EventPhase.Idle) return $"Espera: {timeline.Phase}, {timeline.Remaining(Time.realtimeSinceStartup):F0}s restantes.";
            StartEvent(events.First(e => e.Type == type), true);
            float duration = CataclysmDayScaling.GetScaledDuration(type);
            // The reported 60-second warning is the same fixed warning StartEvent passes to the
            // timeline.
            return $"{type}: aviso fijo {60f:F0}s, duración {duration:F0}s ({CataclysmDayScaling.GetDayBadge()}).";
        }

        /// <summary>
        /// Starts a 60-second warning followed by the scaled duration. If the timeline refuses,
        /// nothing else changes. On success the countdown restarts 30 minutes from now.
        /// </summary>
        private void StartEvent(WorldEventBase evt, bool manual)
        {
            float duration = CataclysmDayScaling.GetScaledDuration(evt.Type);
            if (!timeline.Start(Time.realtimeSinceStartup, 60.0, duration)) return;
            nextScheduledEvent = Time.realtimeSinceStartup + 30 * 60;
            manualScheduleReset = manual;
            // Records the type and trims the history to the three newest entries.
            active = evt; recentEvents.Enqueue(evt.Type); while (recentEvents.Count > 3) recentEvents.Dequeue();
            // BeginServer runs here only if Start already left the timeline Active; otherwise
            // Update calls it when Advance reaches Active.
            if (timeline.Phase == EventPhase.Active) evt.BeginServer(Time.realtimeSinceStartup);
            PublishState();
        }

        /// <summary>
        /// Starts from the configured weight, multiplies by 0.35 if the type is among the last
        /// three, then applies a biome factor. The biome comes from the first character ZDO's
        /// position, or Meadows when there is none. Example: Blizzard with weight 1, run recently,
        /// first player in Mountain gives 1 × 0.35 × 2 = 0.7.
        /// </summary>
        private float EffectiveWeight(WorldEventBase evt)
        {
            float weight = ModConfig.Events[evt.Type].Weight.Value;
            if (recentEvents.Contains(evt.Type)) weight *= 0.35f;
            Heightmap.Biome biome = Heightmap.Biome.Meadows;
            var players = ZNet.instance != null ? ZNet.instance.GetAllCharacterZDOS() : null;
            if (players != null && players.Count > 0 && WorldGenerator.instance != null)
                biome = WorldGenerator.instance.GetBiome(players[0].GetPosition());
            
            // Biomes are compared with ==, so only a single exact biome value picks up a factor;
            // any other biome keeps the weight unchanged.
            if (biome == Heightmap.Biome.Meadows) { 
                if (evt.Type == WorldEventType.Thunderstorm) weight *= 0.8f; 
                if (evt.Type == WorldEventType.ToxicFog || evt.Type == WorldEventType.MagicalAurora) weight *= 1.3f; 
            }
            else if (biome == Heightmap.Biome.Swamp && evt.Type == WorldEventType.ToxicFog) weight *= 1.6f;
            else if (biome == Heightmap.Biome.Mountain) { if (evt.Type == WorldEventType.Blizzard) weight *= 2.0f; if (evt.Type == WorldEventType.MagicalAurora) weight *= 1.5f; }
            else if (biome == Heightmap.Biome.Plains) { if (evt.Type == WorldEventType.Hurricane || evt.Type == WorldEventType.MeteorShower) weight *= 1.4f; }
            else if (biome == Heightmap.Biome.AshLands && evt.Type == WorldEventType.MeteorShower) weight *= 2.0f;
            else if (biome == Heightmap.Biome.DeepNorth) { if (evt.Type == WorldEventType.Blizzard || evt.Type == WorldEventType.MagicalAurora) weight *= 1.8f; }
            
            return weight;
        }

        /// <summary>
        /// Writes the snapshot in the exact field order ApplyState reads; the lone false is read
        /// and ignored. After sending, SetPos(0) rewinds the package so the server applies the same
        /// bytes and stays in step with clients.
        /// </summary>
        private void PublishState()
        {
            ZPackage p = new ZPackage();
            p.Write(epoch); p.Write((int)timeline.Phase); p.Write((int)(active?.Type ?? 0));
            p.Write((float)timeline.Remaining(Time.realtimeSinceStartup));
            p.Write((int)SeasonalityAdapter.GetCurrentSeason()); p.Write(EnvironmentFor(active?.Type)); p.Write(false);
            p.Write(ModConfig.EnableTemperature.Value); p.Write(ModConfig.EnableHydration.Value); p.Write(ModConfig.EnableAirQuality.Value);
            SendToClients(StateRpc, p); p.SetPos(0); ApplyState(p);
            // Every publish asks for a save, and SavePersistentState throttles the writes itself.
            SavePersistentState();
        }

        /// <summary>
        /// Keys include the world UID, so each world keeps its own saved schedule and event; "none"
        /// is used without a network.
        /// </summary>
        private string PersistenceKey(string suffix) => "WC_" + (ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : "none") + "_" + suffix;
        private void SavePersistentState()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Saves happen at most every 10 seconds; a change inside that window is written by a
            // later heartbeat publish.
            if (Time.realtimeSinceStartup < nextPersist) return;
            nextPersist = Time.realtimeSinceStartup + 10f;
            PlayerPrefs.SetInt(PersistenceKey("Phase"), (int)timeline.Phase);
            PlayerPrefs.SetInt(PersistenceKey("Type"), (int)(active?.Type ?? 0));
            PlayerPrefs.SetFloat(PersistenceKey("Remaining"), (float)timeline.Remaining(Time.realtimeSinceStartup));
            // Stores the countdown as relative seconds, because realtimeSinceStartup starts over
            // with each run.
            PlayerPrefs.SetFloat(PersistenceKey("NextEvent"), SecondsUntilNextEvent);
            PlayerPrefs.SetInt(PersistenceKey("StrikeSequence"), strikeSequence);
            PlayerPrefs.SetInt(PersistenceKey("ManualScheduleReset"), manualScheduleReset ? 1 : 0);
            // The history keys are written only when there is history, so earlier values remain
            // otherwise.
            if (recentEvents.Count > 0)
            {
                PlayerPrefs.SetInt(PersistenceKey("LastEvent"), (int)recentEvents.Last());
                PlayerPrefs.SetString(PersistenceKey("RecentEvents"), string.Join(",", recentEvents.Select(e => ((int)e).ToString()).ToArray()));
            }
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Runs once per server session, right after ResetSession has emptied the history and
        /// timeline.
        /// </summary>
        private void LoadPersistentState()
        {
            string recentKey = PersistenceKey("RecentEvents");
            // The comma list is preferred; the single LastEvent key is a fallback when no list
            // exists. Entries that fail to parse or are not defined enum values are skipped.
            if (PlayerPrefs.HasKey(recentKey))
            {
                foreach (string value in PlayerPrefs.GetString(recentKey, "").Split(','))
                    if (int.TryParse(value, out int parsed) && Enum.IsDefined(typeof(WorldEventType), parsed)) recentEvents.Enqueue((WorldEventType)parsed);
                while (recentEvents.Count > 3) recentEvents.Dequeue();
            }
            else
            {
                string old = PersistenceKey("LastEvent");
                if (PlayerPrefs.HasKey(old)) { var t = (WorldEventType)PlayerPrefs.GetInt(old); if (Enum.IsDefined(typeof(WorldEventType), t)) recentEvents.Enqueue(t); }
            }
            var phase = (EventPhase)PlayerPrefs.GetInt(PersistenceKey("Phase"), (int)EventPhase.Idle);
            strikeSequence = Mathf.Max(0, PlayerPrefs.GetInt(PersistenceKey("StrikeSequence"), 0));
            manualScheduleReset = PlayerPrefs.GetInt(PersistenceKey("ManualScheduleReset"), 0) != 0;
            // Puts the saved relative countdown back onto the current clock, defaulting to 30
            // minutes.
            nextScheduledEvent = Time.realtimeSinceStartup + PlayerPrefs.GetFloat(PersistenceKey("NextEvent"), 30 * 60);
            if (phase == EventPhase.Idle) return;
            var type = (WorldEventType)PlayerPrefs.GetInt(PersistenceKey("Type"), 0);
            active = events.FirstOrDefault(e => e.Type == type);
            // If the saved type has no event instance, the timeline stays Idle and nothing is
            // resumed.
            if (active == null) return;
            EventSettings settings = ModConfig.Events[type];
            // Resumes the saved phase with its saved remaining seconds and the current scaled
            // duration for that type.
            timeline.Restore(phase, Time.realtimeSinceStartup, PlayerPrefs.GetFloat(PersistenceKey("Remaining"), 0f), CataclysmDayScaling.GetScaledDuration(type));
            if (phase == EventPhase.Active) active.BeginServer(Time.realtimeSinceStartup);
            PublishState();
        }

        /// <summary>
        /// Sends only to ready peers; the server never sends to itself, so callers apply the
        /// package locally.
        /// </summary>
        private void SendToClients(string method, ZPackage p)
        { foreach (ZNetPeer peer in network.GetPeers()) if (peer.IsReady()) peer.m_rpc.Invoke(method, p); }

        /// <summary>
        /// Accepts packages only on a client, and only from the server's connection, so other
        /// clients cannot inject state or hazards.
        /// </summary>
        private bool FromServer(ZRpc sender) => ZNet.instance != null && !ZNet.instance.IsServer() && ZNet.instance.GetServerRPC() == sender;
        private void ReceiveState(ZRpc sender, ZPackage p) { if (FromServer(sender)) ApplyState(p); }
        /// <summary>
        /// Reads a snapshot in PublishState's order. It runs on clients and on the server itself.
        /// </summary>
        private void ApplyState(ZPackage p)
        {
            string sessionEpoch = p.ReadString(); EventPhase phase = (EventPhase)p.ReadInt(); var type = (WorldEventType)p.ReadInt();
            float seconds = p.ReadSingle();
            WorldSeason season = (WorldSeason)p.ReadInt(); string env = p.ReadString(); p.ReadBool(); bool temperature = p.ReadBool(); bool hydration = p.ReadBool(); bool airQuality = p.ReadBool();
            EventPhase previousPhase = Phase;
            // A change means a different phase, type or epoch. A new epoch also resets the strike
            // gate, so the new session's sequence numbers are accepted.
            bool changed = Phase != phase || EventType != type || receivedEpoch != sessionEpoch;
            if (receivedEpoch != sessionEpoch) { receivedEpoch = sessionEpoch; strikeGate.Reset(sessionEpoch); }
            Phase = phase; EventType = type; Season = season; remaining = seconds; receivedAt = Time.realtimeSinceStartup; if (EnvironmentName != env) environmentWarned = false; EnvironmentName = env;
            TemperatureEnabled = temperature; HydrationEnabled = hydration; AirQualityEnabled = airQuality;
            // Unchanged snapshots only refresh the countdown and flags; messages, visuals and
            // hooks fire once per transition.
            if (!changed) return;
            Plugin.Log.LogInfo($"{type}: {phase} ({seconds:F0}s); estación={season}");
            // The end message appears only when coming from a non-Idle phase, so the first Idle
            // snapshot after joining is silent.
            if (phase == EventPhase.Warning) Notify(WarningMessage(type, seconds));
            else if (phase == EventPhase.Active) Notify(ActiveMessage(type));
            else if (phase == EventPhase.Idle && previousPhase != EventPhase.Idle) Notify($"{DisplayName(type)} ha terminado.");
            AuroraVisual.SetState(type, phase);
            HookDispatcher.Invoke(PhaseChanged, type, phase);
        }

        /// <summary>
        /// When the regional setting exists and is off, every event fits every biome. Bitwise tests
        /// let a combined biome mask match if any bit fits. Unlisted types always fit.
        /// </summary>
        public static bool IsBiomeApplicable(WorldEventType type, Heightmap.Biome biome)
        {
            if (ModConfig.EnableRegionalCataclysmsOnly != null && !ModConfig.EnableRegionalCataclysmsOnly.Value) return true;
            switch (type) {
                case WorldEventType.Thunderstorm: return (biome & (Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest)) != 0;
                case WorldEventType.ToxicFog: return (biome & Heightmap.Biome.Swamp) != 0;
                case WorldEventType.Blizzard: return (biome & (Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth)) != 0;
                case WorldEventType.Hurricane: return (biome & (Heightmap.Biome.BlackForest | Heightmap.Biome.Plains)) != 0;
                case WorldEventType.MeteorShower: return (biome & (Heightmap.Biome.Plains | Heightmap.Biome.AshLands)) != 0;
                case WorldEventType.MagicalAurora: return (biome & Heightmap.Biome.Mistlands) != 0;
                case WorldEventType.Tsunami: return (biome & Heightmap.Biome.Ocean) != 0;
                default: return true;
            }
        }

        /// <summary>
        /// Returns the event's environment name during Warning or Active, outdoors, when it is
        /// non-empty and registered with EnvMan; null means no weather override.
        /// </summary>
        public string GetWeatherOverride()
        {
            if ((Phase != EventPhase.Active && Phase != EventPhase.Warning) || EnvMan.instance == null) return null;
            if (Player.m_localPlayer != null && (Player.m_localPlayer.InInterior() || Player.m_localPlayer.InIntro())) return null;
            if (string.IsNullOrWhiteSpace(EnvironmentName)) return null;
            if (EnvMan.instance.m_environments.Any(e => e.m_name == EnvironmentName)) return EnvironmentName;
            if (!environmentWarned) { environmentWarned = true; Plugin.Log.LogWarning($"Ambiente '{EnvironmentName}' no registrado. Rayos activos sin forzar clima. Revisa wc environments."); }
            return null;
        }

        /// <summary>
        /// Server only, and only while the matching event is Active; other calls are ignored.
        /// Sequence numbers start at 1. Nature and structure damage are written as 0 when disabled,
        /// so receivers need no config. The trailing false is ignored, and the server applies the
        /// same package after rewinding.
        /// </summary>
        public void BroadcastHazard(WorldEventType type, Vector3 position, Vector3 direction, bool global)
        {
            if (!ZNet.instance.IsServer() || timeline.Phase != EventPhase.Active || active == null || active.Type != type) return;
            var s = ModConfig.Hazards[type];
            ZPackage p = new ZPackage();
            p.Write(epoch); p.Write(++strikeSequence); p.Write((int)type); p.Write(position); p.Write(direction); p.Write(global); p.Write(s.Radius.Value);
            p.Write(s.PlayerDamage); p.Write(s.CreatureDamage); p.Write(s.NatureDamageEnabled.Value ? s.NatureDamage : 0f); p.Write(s.StructureDamageEnabled.Value ? s.StructureDamage : 0f);
            p.Write(s.PushForce.Value); p.Write(s.ShelterProtects.Value);
            p.Write(false);
            SendToClients(HazardRpc, p);
            p.SetPos(0); ApplyHazard(p);
        }

        private void ReceiveHazard(ZRpc sender, ZPackage p) { if (FromServer(sender)) ApplyHazard(p); }
        /// <summary>
        /// Reads in BroadcastHazard's order and drops any strike the gate refuses for its epoch and
        /// sequence.
        /// </summary>
        private void ApplyHazard(ZPackage p)
        {
            string sessionEpoch = p.ReadString(); int sequence = p.ReadInt(); var type = (WorldEventType)p.ReadInt(); Vector3 position = p.ReadVector3(), direction = p.ReadVector3(); bool global = p.ReadBool();
            float radius = p.ReadSingle(), playerDamage = p.ReadSingle(), creatureDamage = p.ReadSingle(), natureDamage = p.ReadSingle(), structureDamage = p.ReadSingle(), push = p.ReadSingle();
            bool shelterProtects = p.ReadBool(); p.ReadBool();
            if (!strikeGate.Accept(sessionEpoch, sequence)) return;
            // A tsunami adds its wave and then goes on through the normal damage path below.
            if (type == WorldEventType.Tsunami) TsunamiSystem.Add(position, direction);
            // Meteors pass all their values to the impact scheduler and return early, so no
            // immediate area damage is applied; visuals are shown only on non-dedicated peers.
            if (type == WorldEventType.MeteorShower) { MeteorImpactSystem.Schedule(position, direction, radius, playerDamage, creatureDamage, natureDamage, structureDamage, push, shelterProtects); if (!ZNet.instance.IsDedicated()) HazardVisual.Show(type, position, direction, sequence); return; }
            HazardDamageType damageType = DamageType(type);
            // Global strikes hit all characters. Fog, hurricane and blizzard deal no player damage
            // here, and the hurricane pushes no characters. Instead it damages nature and
            // structures and pushes within 24 units of each player, with no shelter check.
            if (global)
            {
                bool noRadius = type == WorldEventType.ToxicFog || type == WorldEventType.Hurricane || type == WorldEventType.Blizzard;
                StrikeDamage.ApplyGlobalCharacters(direction, damageType, noRadius ? 0f : playerDamage, creatureDamage, type == WorldEventType.Hurricane ? 0f : push, shelterProtects);
                if (type == WorldEventType.Hurricane) foreach (Player player in Player.GetAllPlayers()) if (player != null) StrikeDamage.ApplyArea(player.transform.position, direction, 24, damageType, 0, 0, natureDamage, structureDamage, push, false);
            }
            else StrikeDamage.ApplyArea(position, direction, radius, damageType, playerDamage, creatureDamage, natureDamage, structureDamage, push, shelterProtects);
            // Dedicated servers apply damage but show no visuals.
            if (!ZNet.instance.IsDedicated()) HazardVisual.Show(type, position, direction, sequence);
        }

        /// <summary>
        /// Returns the configured environment name, or an empty string for no type, no hazard
        /// settings or a null config value.
        /// </summary>
        private static string EnvironmentFor(WorldEventType? type) => type.HasValue && ModConfig.Hazards.ContainsKey(type.Value) ? ModConfig.Hazards[type.Value].Environment.Value ?? "" : "";
        /// <summary>
        /// Thunderstorm and any unlisted type deal lightning damage.
        /// </summary>
        private static HazardDamageType DamageType(WorldEventType type)
        {
            switch (type) { case WorldEventType.ToxicFog: return HazardDamageType.Poison; case WorldEventType.MeteorShower: return HazardDamageType.Fire; case WorldEventType.Tsunami: case WorldEventType.Hurricane: return HazardDamageType.Blunt; case WorldEventType.Blizzard: return HazardDamageType.Frost; case WorldEventType.MagicalAurora: return HazardDamageType.Spirit; default: return HazardDamageType.Lightning; }
        }
        /// <summary>
        /// Display name used as the subject in warning and end messages; unlisted types get a
        /// generic name.
        /// </summary>
        private static string DisplayName(WorldEventType type)
        { switch (type) { case WorldEventType.Thunderstorm: return "La tormenta eléctrica"; case WorldEventType.ToxicFog: return "La niebla tóxica"; case WorldEventType.MagicalAurora: return "La aurora mágica"; case WorldEventType.MeteorShower: return "La lluvia de meteoritos"; case WorldEventType.Tsunami: return "El maremoto"; case WorldEventType.Hurricane: return "El huracán"; case WorldEventType.Blizzard: return "La ventisca"; default: return "El evento"; } }
        /// <summary>
        /// The seconds shown are those in the snapshot that caused the warning.
        /// </summary>
        private static string WarningMessage(WorldEventType type, float seconds)
        { string advice; switch (type) { case WorldEventType.ToxicFog: advice = "Entra bajo techo y evita respirar la niebla."; break; case WorldEventType.MagicalAurora: advice = "Mira el cielo y no ataques a las criaturas pacíficas."; break; case WorldEventType.MeteorShower: advice = "Construye un techo o busca un interior."; break; case WorldEventType.Tsunami: advice = "Aléjate de la costa y busca terreno elevado."; break; case WorldEventType.Hurricane: advice = "Construye un techo y busca refugio."; break; case WorldEventType.Blizzard: advice = "Construye un techo y busca calor."; break; default: advice = "Construye un techo o busca refugio."; break; } return $"{DisplayName(type)} se aproxima en {seconds:F0} segundos. {advice}"; }
        private static string ActiveMessage(WorldEventType type)
        { switch (type) { case WorldEventType.ToxicFog: return "¡Niebla tóxica! Permanece bajo techo."; case WorldEventType.MagicalAurora: return "¡Aurora mágica! El cielo se ha transformado."; case WorldEventType.MeteorShower: return "¡Lluvia de meteoritos! Busca un techo."; case WorldEventType.Tsunami: return "¡Maremoto! Abandona la costa."; case WorldEventType.Hurricane: return "¡Huracán! Refúgiate del viento."; case WorldEventType.Blizzard: return "¡Ventisca! Busca techo y calor."; default: return "¡Tormenta eléctrica! Busca refugio."; } }

        /// <summary>
        /// Writes to the in-game console when it exists and always to the log.
        /// </summary>
        public static void Print(string message) { if (Console.instance != null) Console.instance.AddString(message); Plugin.Log.LogInfo(message); }
        /// <summary>
        /// Shows a center-screen message; without a MessageHud, such as on a dedicated server,
        /// nothing is shown.
        /// </summary>
        private static void Notify(string message) { if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, true); }
        /// <summary>
        /// Clears Instance only if it still points here, so a newer manager is not nulled.
        /// </summary>
        private void OnDestroy() { ResetSession(); if (Instance == this) Instance = null; }
    }
}
