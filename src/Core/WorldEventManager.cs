/*
 * Runs a server-driven scheduler for weather disasters and mirrors its state on every client. On
 * the server, Update starts a weighted random event when the cycle timer is due and the timeline
 * is idle. It also advances the EventTimeline and publishes a state package to all ready peers.
 * The server then applies that same package locally, so host and clients update through one path.
 * Hazards travel as separate numbered packages that StrikeGate filters per session epoch. Progress
 * is kept in PlayerPrefs keyed by world UID, and console commands are sent to the server, limited
 * to one per second per sender and checked for admin rights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WorldCataclysms.Config;
using WorldCataclysms.Events;
using WorldCataclysms.Seasons;
using WorldCataclysms.Survival;
using WorldCataclysms.Visuals;
using Biome = Heightmap.Biome;

namespace WorldCataclysms.Core
{
    /// <summary>
    /// One instance per game, exposed through Instance. Update must see a new ZNet before any peer
    /// RPCs are registered or persisted state is loaded.
    /// </summary>
    public sealed class WorldEventManager : MonoBehaviour
    {
        /// <summary>
        /// Server and clients register handlers under these exact names, so both sides must use the
        /// same strings.
        /// </summary>
        private const string StateRpc = "WC3_State";
        private const string HazardRpc = "WC3_Hazard";
        private const string CommandRpc = "WC3_Command";
        private const string ReplyRpc = "WC3_Reply";
        /// <summary>
        /// Only the server advances this timeline; clients learn the phase only through ApplyState.
        /// </summary>
        private readonly EventTimeline timeline = new EventTimeline();
        private readonly List<WorldEventBase> events = new List<WorldEventBase>();
        /// <summary>
        /// Holds at most three event types, oldest first. It blocks an immediate repeat, lowers the
        /// weight of recent types, and is saved with the world.
        /// </summary>
        private readonly Queue<WorldEventType> recentEvents = new Queue<WorldEventType>();
        /// <summary>
        /// Records which connections already have handlers attached, so each ZRpc is registered
        /// once.
        /// </summary>
        private readonly HashSet<ZRpc> registeredPeers = new HashSet<ZRpc>();
        /// <summary>
        /// Time of the last accepted command from each sender, used for the one-second limit in
        /// ReceiveCommand.
        /// </summary>
        private readonly Dictionary<ZRpc, float> lastCommands = new Dictionary<ZRpc, float>();
        private readonly StrikeGate strikeGate = new StrikeGate();
        private ZNet network;
        private WorldEventBase active;
        /// <summary>
        /// A new random GUID for each session. It is sent in every state and hazard package so
        /// receivers can tell sessions apart.
        /// </summary>
        private string epoch;
        private string receivedEpoch;
        /// <summary>
        /// Goes up by one for each hazard broadcast and is saved, so hazard numbers keep increasing
        /// within a world.
        /// </summary>
        private int strikeSequence;
        /// <summary>
        /// An absolute time on the realtimeSinceStartup clock, not a duration.
        /// </summary>
        private double nextScheduledEvent;
        private double nextSync;
        private float nextPersist;
        /// <summary>
        /// Remaining seconds from the last state package. RemainingSeconds subtracts the time
        /// elapsed since receivedAt: 120 received at 500 s reads as 117 at 503 s.
        /// </summary>
        private float remaining;
        /// <summary>
        /// Also drives the client watchdog in Update, which releases local effects when no package
        /// has arrived for 10 s.
        /// </summary>
        private float receivedAt;
        /// <summary>
        /// Lets GetWeatherOverride log a missing environment only once per environment name.
        /// </summary>
        private bool environmentWarned;
        /// <summary>
        /// True while a manually started event runs. When that event returns to Idle, the automatic
        /// cycle restarts from the end time instead of the start time.
        /// </summary>
        private bool manualScheduleReset;
        public static WorldEventManager Instance { get; private set; }
        public EventPhase Phase { get; private set; }
        public WorldEventType EventType { get; private set; }
        public WorldSeason Season { get; private set; }
        public bool TemperatureEnabled { get; private set; }
        public bool HydrationEnabled { get; private set; }
        public bool AirQualityEnabled { get; private set; }

        /// <summary>
        /// Counts down from nextScheduledEvent and never goes below zero: due at 3000 s and now
        /// 2950 s gives 50.
        /// </summary>
        public float SecondsUntilNextEvent => Mathf.Max(0f, (float)(nextScheduledEvent - Time.realtimeSinceStartup));

        /// <summary>
        /// Segundos restantes del evento vigente (interpolados entre
        /// actualizaciones de red).
        /// </summary>
        public float RemainingSeconds => Mathf.Max(0f,
            remaining - (Time.realtimeSinceStartup - receivedAt));

        /// <summary>
        /// The environment name from the last state package; empty when no event defines one.
        /// </summary>
        public string EnvironmentName { get; private set; } = "";
        /// <summary>
        /// Raised through HookDispatcher when the phase, type or epoch changes, and also when a
        /// session or a silent client is forced back to Idle.
        /// </summary>
        public event Action<WorldCataclysms.Events.WorldEventType, EventPhase> PhaseChanged;

        /// <summary>
        /// The order of this list is the order the weighted pick walks candidates, and the order
        /// events.First searches.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            events.Add(new ThunderstormEvent());
            events.Add(new ToxicFogEvent());
            events.Add(new MagicalAuroraEvent());
            events.Add(new MeteorShowerEvent());
            events.Add(new BlizzardEvent());
            events.Add(new DustStormEvent());
        }

        private void Update()
        {
            // No world is loaded; the session is torn down once, then this branch just returns
            // each frame.
            if (ZNet.instance == null || ZoneSystem.instance == null)
            {
                if ((object)network != null) ResetSession();
                return;
            }
            // A different ZNet instance means a new session. The first event waits 2700 seconds
            // (45 minutes) unless LoadPersistentState restores a saved countdown on the server.
            if (network != ZNet.instance)
            {
                ResetSession();
                network = ZNet.instance;
                epoch = Guid.NewGuid().ToString("N");
                nextScheduledEvent = Time.realtimeSinceStartup + ModConfig.AutomaticEventIntervalSeconds;
                if (network.IsServer()) LoadPersistentState();
            }
            // Runs every frame so peers that join or leave are noticed without a separate
            // connection hook.
            RegisterPeers();

            // The server publishes at least every 2 s, so a client with no package for 10 s treats
            // the server as gone and clears every local effect.
            if (!network.IsServer() && Phase != EventPhase.Idle &&
                Time.realtimeSinceStartup - receivedAt > 10)
            {
                Phase = EventPhase.Idle;
                remaining = 0;
                TemperatureEnabled = HydrationEnabled = AirQualityEnabled = false;
                AuroraVisual.SetState(EventType, EventPhase.Idle);
                HazardVisual.Clear();
                TsunamiSystem.Clear();
                MeteorImpactSystem.Clear();
                LightningImpactSystem.Clear();
                MeteorFireSystem.Clear();
                HookDispatcher.Invoke(PhaseChanged, EventType, Phase);
                Plugin.Log.LogWarning("Sin estado del servidor durante 10s; ambiente local liberado.");
            }
            SurvivalManager.Tick(this);

            // Everything below is scheduling and broadcasting done only by the server.
            if (!ZNet.instance.IsServer()) return;
            var now = Time.realtimeSinceStartup;
            // Apagado en vivo: corta el evento en curso.
            if (!ModConfig.EnableMod.Value && timeline.Stop(now))
            {
                // Stopping restarts the full 2700-second cycle from now and drops any pending
                // manual reset.
                manualScheduleReset = false;
                nextScheduledEvent = now + ModConfig.AutomaticEventIntervalSeconds;
                PublishState();
            }
            // A transition reported by Advance is published at once, rather than waiting for the
            // 2-second heartbeat.
            if (timeline.Advance(now))
            {
                // Moving from Warning to Active is the only point where the event's server logic
                // starts on its own.
                if (timeline.Phase == EventPhase.Active) active?.BeginServer(now);
                else if (timeline.Phase == EventPhase.Idle && manualScheduleReset)
                {
                    nextScheduledEvent = now + ModConfig.AutomaticEventIntervalSeconds;
                    manualScheduleReset = false;
                }
                PublishState();
            }
            // Runs every frame while active. The manager passes itself so the event can call
            // BroadcastHazard.
            if (timeline.Phase == EventPhase.Active) active?.TickServer(now, this);
            // The heartbeat keeps each client's remaining time current and feeds its 10-second
            // watchdog.
            if (now >= nextSync)
            {
                nextSync = now + 2;
                PublishState();
            }
            // A new event is picked only when the cycle is due, the mod is on, and no warning or
            // event is running.
            if (now < nextScheduledEvent || !ModConfig.EnableMod.Value ||
                timeline.Phase != EventPhase.Idle) return;

            WorldSeason season = SeasonalityAdapter.GetCurrentSeason();
            var candidates = events.Where(e => ModConfig.Events[e.Type].Implemented &&
                ModConfig.Events[e.Type].Enabled.Value &&
                ModConfig.Events[e.Type].Weight.Value > 0f && e.IsAllowedInSeason(season)).ToList();

            var activeBiomes = EventTargeting.GetActivePlayerBiomes();
            // If no player biome is reported, the biome filter is skipped. Otherwise an event
            // stays only if it applies in at least one occupied biome.
            if (activeBiomes.Count > 0) candidates = candidates.Where(e => activeBiomes.Any(b => IsBiomeApplicable(e.Type, b))).ToList();

            // The last event is removed unless it is the only candidate: with Blizzard and
            // DustStorm and Blizzard last, only DustStorm remains.
            if (candidates.Count > 1 && recentEvents.Count > 0)
            {
                var previous = recentEvents.Last();
                candidates.RemoveAll(e => e.Type == previous);
            }
            // Retries in 30 s without restarting the long cycle.
            if (candidates.Count == 0) { nextScheduledEvent = now + 30; return; }

            // Roulette pick over effective weights. With weights 1 and 2 and a random value of
            // 0.5, target is 1.5; after the first candidate it is 0.5, after the second it is
            // -1.5, so the second starts.
            float target = UnityEngine.Random.value * candidates.Sum(EffectiveWeight);
            foreach (var c in candidates) { target -= EffectiveWeight(c); if (target <= 0) { StartEvent(c, false); return; } }
        }

        /// <summary>
        /// Clears everything tied to a session: RPC handlers, history, timeline, strike filter,
        /// survival state and visuals. wasActive is read before Phase is cleared, so PhaseChanged
        /// fires only when something was running.
        /// </summary>
        private void ResetSession()
        {
            bool wasActive = Phase != EventPhase.Idle;
            // Handlers are removed before the set is cleared, because the set is the only record
            // of which connections have them.
            foreach (var rpc in registeredPeers)
            {
                UnregisterPeer(rpc);
            }
            registeredPeers.Clear();
            lastCommands.Clear();
            // History is cleared here; on the server, LoadPersistentState refills it from
            // PlayerPrefs for the next world.
            network = null; recentEvents.Clear(); timeline.Reset(); active = null;
            receivedEpoch = null; strikeSequence = 0; strikeGate.Reset(null);
            manualScheduleReset = false;
            Phase = EventPhase.Idle; EnvironmentName = "";
            remaining = 0;
            TemperatureEnabled = HydrationEnabled = AirQualityEnabled = false;
            WorldCataclysms.Survival.SurvivalManager.Reset();
            HazardVisual.Clear();
            AuroraVisual.SetState(EventType, EventPhase.Idle);
            TsunamiSystem.Clear();
            MeteorImpactSystem.Clear();
            LightningImpactSystem.Clear();
            MeteorFireSystem.Clear();
            if (wasActive) HookDispatcher.Invoke(PhaseChanged, EventType, EventPhase.Idle);
        }

        /// <summary>
        /// Builds the set of live connections and attaches handlers only where HashSet.Add reports
        /// a new entry. Replies are printed only on a client, and only when they come from the
        /// server connection.
        /// </summary>
        private void RegisterPeers()
        {
            var live = new HashSet<ZRpc>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                ZRpc rpc = peer.m_rpc; live.Add(rpc);
                if (!registeredPeers.Add(rpc)) continue;
                rpc.Register<ZPackage>(StateRpc, ReceiveState);
                rpc.Register<ZPackage>(HazardRpc, ReceiveHazard);
                rpc.Register<string>(CommandRpc, ReceiveCommand);
                rpc.Register<string>(ReplyRpc, (sender, reply) =>
                { if (!ZNet.instance.IsServer() && ZNet.instance.GetServerRPC() == sender) Print(reply); });
            }
            // Desregistrar los RPCs de los peers que se han ido.
            foreach (ZRpc rpc in registeredPeers.Where(r => !live.Contains(r)).ToList())
            {
                UnregisterPeer(rpc);
                registeredPeers.Remove(rpc);
                lastCommands.Remove(rpc);
            }
        }

        /// <summary>
        /// Removes all four handlers so a reused or departed connection no longer calls into this
        /// manager.
        /// </summary>
        private static void UnregisterPeer(ZRpc rpc)
        {
            rpc.Unregister(CommandRpc);
            rpc.Unregister(ReplyRpc);
            rpc.Unregister(StateRpc);
            rpc.Unregister(HazardRpc);
        }

        /// <summary>
        /// Console entry point; no arguments means "status". The host runs the command locally with
        /// admin rights. A client sends the text to the server and gets the answer back through
        /// ReplyRpc; nothing is sent when there is no server connection.
        /// </summary>
        public void RunCommand(string[] args)
        {
            if (network == null || ZNet.instance == null) { Print("Carga un mundo antes de usar wc."); return; }
            string command = args.Length == 0 ? "status" : string.Join(" ", args);
            if (ZNet.instance.IsServer()) Print(ExecuteCommand(command, true));
            else ZNet.instance.GetServerRPC()?.Invoke(CommandRpc, command);
        }

        /// <summary>
        /// Server side of remote commands. Null or over-long text is dropped, as is a second
        /// command from the same sender within 1 s. Commands at 10.0 s, 10.6 s and 11.1 s: the
        /// middle one gets no reply at all. Admin rights come from the sender socket's host name.
        /// </summary>
        private void ReceiveCommand(ZRpc sender, string command)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || command == null || command.Length > 128) return;
            if (lastCommands.TryGetValue(sender, out float last) && Time.realtimeSinceStartup - last < 1f) return;
            lastCommands[sender] = Time.realtimeSinceStartup;
            bool admin = ZNet.instance.IsAdmin(sender.GetSocket().GetHostName());
            sender.Invoke(ReplyRpc, ExecuteCommand(command, admin));
        }

        /// <summary>
        /// The first word, lowercased, chooses the action. Status and schedule give the same
        /// report; any other word except start and stop returns the usage text. Start and stop need
        /// admin rights.
        /// </summary>
        private string ExecuteCommand(string command, bool admin)
        {
            string[] parts = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string action = parts.Length == 0 ? "status" : parts[0].ToLowerInvariant();
            if (action == "status" || action == "schedule")
                return string.Format("WorldCataclysms {0}: {1} / {2}; fase={3:F0}s; próximo ciclo={4:F0}s; estación={5}; ambiente={6}",
                    Plugin.PluginVersion, timeline.Phase != EventPhase.Idle ? active?.Type.ToString() : "ninguno",
                    timeline.Phase, timeline.Remaining(Time.realtimeSinceStartup), SecondsUntilNextEvent,
                    SeasonalityAdapter.GetCurrentSeason(), EnvironmentFor(active?.Type));
            if (action != "start" && action != "stop") return "Uso: wc status | wc schedule | wc perf | wc start <evento> | wc stop";
            if (!admin) return "Solo el host o un administrador verificado por el servidor puede iniciar/detener eventos.";
            if (action == "stop")
            {
                if (!timeline.Stop(Time.realtimeSinceStartup)) return "No hay evento ni aviso activo.";
                manualScheduleReset = false;
                nextScheduledEvent = Time.realtimeSinceStartup + ModConfig.AutomaticEventIntervalSeconds; PublishState();
                return "Evento detenido; nuevo ciclo automático iniciado.";
            }
            // Stop still works when the mod is disabled; only start is blocked.
            if (!ModConfig.EnableMod.Value) return "EnableMod está desactivado en el servidor.";
            // Parsing ignores case. A numeric string also parses as an enum value, so the
            // ContainsKey check limits it to configured types.
            if (parts.Length != 2 || !Enum.TryParse(parts[1], true, out WorldEventType type) ||
                !ModConfig.Events.ContainsKey(type)) return "Uso: wc start <Thunderstorm|ToxicFog|MagicalAurora|MeteorShower|Blizzard|DustStorm>";
            var settings = ModConfig.Events[type];
            if (!settings.Implemented || type == WorldEventType.Hurricane || type == WorldEventType.Tsunami)
                return $"{type} ha sido retirado definitivamente de WorldCataclysms.";
            if (!settings.Enabled.Value) return $"{type} está desactivado en configuración.";
            if (timeline.Phase != EventPhase.Idle) return $"Espera: {timeline.Phase}, {timeline.Remaining(Time.realtimeSinceStartup):F0}s restantes.";
            // Biome is a flag set, hence the bitwise test. On a host, the host player's own biome
            // decides. Without a local player, Blizzard is refused only when every reported player
            // biome includes Mountain.
            if (type == WorldEventType.Blizzard)
            {
                var biome = Biome.None;
                if (Player.m_localPlayer != null) biome = Player.m_localPlayer.GetCurrentBiome();
                else
                {
                    var biomes = Events.EventTargeting.GetActivePlayerBiomes();
                    if (biomes.Count > 0 && biomes.All(b => (b & Biome.Mountain) != 0)) biome = Biome.Mountain;
                }
                if ((biome & Biome.Mountain) != 0) return "Blizzard no puede iniciarse en Mountain (bioma estrictamente excluido).";
            }
            // StartEvent can still refuse inside timeline.Start; the reply is built from the
            // configured values either way.
            StartEvent(events.First(e => e.Type == type), true);
            float dur = CataclysmDayScaling.GetScaledDuration(type);
            return $"{type}: aviso fijo {ModConfig.WarningSeconds:F0}s, duración {dur:F0}s ({CataclysmDayScaling.GetDayBadge()}).";
        }

        /// <summary>
        /// Does nothing when timeline.Start refuses. On success it restarts the cycle from now,
        /// records the type in a history capped at three, and starts server logic at once if Start
        /// already left the timeline Active.
        /// </summary>
        private void StartEvent(WorldEventBase evt, bool manual)
        {
            float dur = CataclysmDayScaling.GetScaledDuration(evt.Type);
            if (!timeline.Start(Time.realtimeSinceStartup, ModConfig.WarningSeconds, dur)) return;
            nextScheduledEvent = Time.realtimeSinceStartup + ModConfig.AutomaticEventIntervalSeconds; manualScheduleReset = manual;
            active = evt; recentEvents.Enqueue(evt.Type); while (recentEvents.Count > 3) recentEvents.Dequeue();
            if (timeline.Phase == EventPhase.Active) evt.BeginServer(Time.realtimeSinceStartup);
            PublishState();
        }

        /// <summary>
        /// Takes the configured weight, multiplies it by 0.35 if the type is in recent history,
        /// then applies a multiplier for the biome at the first character ZDO's position. With no
        /// character, Meadows is assumed. ToxicFog weight 1, recent, in Swamp: 1 × 0.35 × 1.6 =
        /// 0.56.
        /// </summary>
        private float EffectiveWeight(WorldEventBase evt)
        {
            float weight = ModConfig.Events[evt.Type].Weight.Value;
            if (recentEvents.Contains(evt.Type)) weight *= 0.35f;
            Biome biome = Heightmap.Biome.Meadows;
            var zdos = ZNet.instance != null ? ZNet.instance.GetAllCharacterZDOS() : null;
            if (zdos != null && zdos.Count > 0 && WorldGenerator.instance != null)
            {
                biome = WorldGenerator.instance.GetBiome(zdos[0].GetPosition());
            }
            if (biome == Heightmap.Biome.Meadows) {
                if (evt.Type == WorldEventType.Thunderstorm) weight *= 0.8f;
                if (evt.Type == WorldEventType.ToxicFog || evt.Type == WorldEventType.MagicalAurora) weight *= 1.3f;
            }
            else if (biome == Heightmap.Biome.Swamp) {
                if (evt.Type == WorldEventType.ToxicFog) weight *= 1.6f;
            }
            // Blizzard en Mountain: weight = 0f excluye el bioma por completo
            if (biome == Heightmap.Biome.Mountain) {
                // Setting zero, instead of multiplying, also cancels the recent-history factor for
                // Blizzard.
                if (evt.Type == WorldEventType.Blizzard) weight = 0f;
                if (evt.Type == WorldEventType.MagicalAurora) weight *= 1.5f;
            }
            else if (biome == Heightmap.Biome.Plains) {
                if (evt.Type == WorldEventType.DustStorm || evt.Type == WorldEventType.MeteorShower) {
                    weight *= 1.4f;
                }
            }
            else if (biome == Heightmap.Biome.AshLands) {
                if (evt.Type == WorldEventType.MeteorShower) weight *= 2.0f;
            }
            else if (biome == Heightmap.Biome.DeepNorth) {
                if (evt.Type == WorldEventType.Blizzard || evt.Type == WorldEventType.MagicalAurora) weight *= 1.8f;
            }
            return weight;
        }

        /// <summary>
        /// Writes epoch, phase, type, remaining seconds, season, environment and four flags, in
        /// exactly the order ApplyState reads them. SetPos(0) rewinds the package so the server
        /// applies its own copy. Saving follows, limited to once every 10 s.
        /// </summary>
        private void PublishState()
        {
            var p = new ZPackage();
            p.Write(epoch);
            p.Write((int)timeline.Phase);
            // With no active event, the enum default is sent; the phase shows whether it means
            // anything.
            p.Write((int)(active?.Type ?? default(WorldEventType)));
            p.Write((float)timeline.Remaining(Time.realtimeSinceStartup));
            p.Write((int)SeasonalityAdapter.GetCurrentSeason());
            p.Write(EnvironmentFor(active?.Type));
            p.Write(false);
            p.Write(true);
            p.Write(true);
            p.Write(true);
            SendToClients(StateRpc, p);
            p.SetPos(0);
            ApplyState(p);
            SavePersistentState();
        }

        /// <summary>
        /// Every key is specific to the world: "WC_" plus the world UID plus the suffix, or "none"
        /// when there is no ZNet.
        /// </summary>
        private string PersistenceKey(string suffix)
        {
            return "WC_" + (ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : "none") + "_" + suffix;
        }

        /// <summary>
        /// Runs only on the server and at most once every 10 s. Remaining and NextEvent are stored
        /// as relative seconds, so loading can place them on a fresh realtimeSinceStartup clock.
        /// </summary>
        private void SavePersistentState()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (Time.realtimeSinceStartup < nextPersist) return;
            nextPersist = Time.realtimeSinceStartup + 10f;
            PlayerPrefs.SetInt(PersistenceKey("Phase"), (int)timeline.Phase);
            PlayerPrefs.SetInt(PersistenceKey("Type"), (int)(active?.Type ?? default(WorldEventType)));
            PlayerPrefs.SetFloat(PersistenceKey("Remaining"), (float)timeline.Remaining(Time.realtimeSinceStartup));
            PlayerPrefs.SetFloat(PersistenceKey("Duration"), (float)timeline.Duration);
            PlayerPrefs.SetFloat(PersistenceKey("NextEvent"), SecondsUntilNextEvent);
            PlayerPrefs.SetInt(PersistenceKey("StrikeSequence"), strikeSequence);
            PlayerPrefs.SetInt(PersistenceKey("ManualScheduleReset"), manualScheduleReset ? 1 : 0);
            if (recentEvents.Count > 0)
            {
                PlayerPrefs.SetInt(PersistenceKey("LastEvent"), (int)recentEvents.Last());
                // History is stored as the enum integers joined by commas, oldest first, matching
                // the order the loader enqueues them.
                PlayerPrefs.SetString(PersistenceKey("RecentEvents"), string.Join(",", recentEvents.Select(e => ((int)e).ToString()).ToArray()));
            }
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Called only on the server, right after ResetSession for a new session. It restores
        /// history first, preferring the comma list and falling back to LastEvent, and skips
        /// undefined or retired types. Then it restores the cycle countdown, and finally any event
        /// that was running.
        /// </summary>
        private void LoadPersistentState()
        {
            string recentKey = PersistenceKey("RecentEvents");
            if (PlayerPrefs.HasKey(recentKey))
            {
                foreach (string part in PlayerPrefs.GetString(recentKey, "").Split(','))
                {
                    if (int.TryParse(part, out int value) && Enum.IsDefined(typeof(WorldEventType), value)) {
                        var evt = (WorldEventType)value;
                        if (evt != WorldEventType.Hurricane && evt != WorldEventType.Tsunami) recentEvents.Enqueue(evt);
                    }
                }
                while (recentEvents.Count > 3) recentEvents.Dequeue();
            }
            else
            {
                string lastKey = PersistenceKey("LastEvent");
                if (PlayerPrefs.HasKey(lastKey)) {
                    var evt = (WorldEventType)PlayerPrefs.GetInt(lastKey);
                    if (Enum.IsDefined(typeof(WorldEventType), evt) && evt != WorldEventType.Hurricane && evt != WorldEventType.Tsunami) recentEvents.Enqueue(evt);
                }
            }

            var phase = (EventPhase)PlayerPrefs.GetInt(PersistenceKey("Phase"), 0);
            strikeSequence = Mathf.Max(0, PlayerPrefs.GetInt(PersistenceKey("StrikeSequence"), 0));
            manualScheduleReset = PlayerPrefs.GetInt(PersistenceKey("ManualScheduleReset"), 0) != 0;
            // Without a saved value, the normal 2700-second wait applies.
            nextScheduledEvent = Time.realtimeSinceStartup + PlayerPrefs.GetFloat(PersistenceKey("NextEvent"), ModConfig.AutomaticEventIntervalSeconds);
            // Nothing was running, so the timeline stays as ResetSession left it.
            if (phase == EventPhase.Idle) return;
            var type = (WorldEventType)PlayerPrefs.GetInt(PersistenceKey("Type"), 0);

            // Un evento retirado o desconocido se cancela en lugar de restaurarse
            bool eventExists = events.Any(e => e.Type == type);
            // A retired or unknown type is never restored. The saved phase is set back to Idle at
            // once, so the next load does not find it again.
            if (type == WorldEventType.Hurricane || type == WorldEventType.Tsunami || !eventExists)
            {
                Plugin.Log.LogInfo($"[WorldCataclysms] Partida con evento retirado detectado ({type}, fase {phase}). Cancelando de forma segura y restaurando estado normal.");
                timeline.Reset();
                active = null;
                PlayerPrefs.SetInt(PersistenceKey("Phase"), (int)EventPhase.Idle);
                PlayerPrefs.SetFloat(PersistenceKey("Remaining"), 0);
                PlayerPrefs.Save();
                manualScheduleReset = false;
                nextScheduledEvent = Time.realtimeSinceStartup + ModConfig.AutomaticEventIntervalSeconds;
                PublishState();
                return;
            }

            active = events.FirstOrDefault(e => e.Type == type);
            if (active == null) return;
            var settings = ModConfig.Events[type];
            float duration = PlayerPrefs.GetFloat(PersistenceKey("Duration"), CataclysmDayScaling.GetScaledDuration(type));
            // The saved duration is used, falling back to the current scaled duration. This keeps
            // the event's total length as it was when saved.
            timeline.Restore(phase, Time.realtimeSinceStartup, PlayerPrefs.GetFloat(PersistenceKey("Remaining"), 0), duration);
            // An event saved mid-Active restarts its server logic immediately, since no
            // Warning-to-Active transition will come.
            if (phase == EventPhase.Active) active.BeginServer(Time.realtimeSinceStartup);
            PublishState();
        }

        /// <summary>
        /// Sends only to connected peers that are ready; the server itself is not among them, which
        /// is why callers also apply the package locally.
        /// </summary>
        private void SendToClients(string method, ZPackage p)
        {
            foreach (ZNetPeer peer in network.GetPeers())
                if (peer.IsReady()) peer.m_rpc.Invoke(method, p);
        }

        /// <summary>
        /// True only on a client and only for the server's connection, so peers cannot inject state
        /// or hazards.
        /// </summary>
        private bool FromServer(ZRpc sender)
        {
            return ZNet.instance != null && !ZNet.instance.IsServer() && ZNet.instance.GetServerRPC() == sender;
        }

        private void ReceiveState(ZRpc sender, ZPackage p)
        {
            if (!FromServer(sender)) return;
            ApplyState(p);
        }

        /// <summary>
        /// Reads fields in the order PublishState writes them. changed is computed before any field
        /// is overwritten. Notifications and visuals fire only on a change, so the 2-second
        /// heartbeat does not repeat messages. A new epoch resets strikeGate so hazard sequence
        /// numbers start over.
        /// </summary>
        private void ApplyState(ZPackage p)
        {
            string incomingEpoch = p.ReadString();
            var incomingPhase = (EventPhase)p.ReadInt();
            var type = (WorldEventType)p.ReadInt();
            var secs = p.ReadSingle();
            var season = (WorldSeason)p.ReadInt();
            var env = p.ReadString();
            p.ReadBool();
            p.ReadBool(); p.ReadBool(); p.ReadBool();
            bool changed = Phase != incomingPhase || EventType != type || receivedEpoch != incomingEpoch;
            EventPhase previousPhase = Phase;
            if (receivedEpoch != incomingEpoch) { receivedEpoch = incomingEpoch; strikeGate.Reset(incomingEpoch); }
            Phase = incomingPhase; EventType = type; Season = season; remaining = secs;
            // A different environment name allows the missing-environment warning to be logged
            // again.
            receivedAt = Time.realtimeSinceStartup; if (EnvironmentName != env) environmentWarned = false; EnvironmentName = env;
            TemperatureEnabled = HydrationEnabled = AirQualityEnabled = true;
            if (!changed) return;
            Plugin.Log.LogInfo($"{type}: {incomingPhase} ({secs:F0}s); estación={season}");
            if (incomingPhase == EventPhase.Warning) Notify(WarningMessage(type, secs));
            else if (incomingPhase == EventPhase.Active) Notify(ActiveMessage(type));
            else if (incomingPhase == EventPhase.Idle && previousPhase != EventPhase.Idle) Notify($"{DisplayName(type)} ha terminado.");
            AuroraVisual.SetState(type, incomingPhase);
            HookDispatcher.Invoke(PhaseChanged, type, incomingPhase);
        }

        public static bool IsBiomeApplicable(WorldEventType type, Biome biome) =>
            RegionalEventRules.Applies(type, biome);

        /// <summary>
        /// Returns the environment to force only while an event is Active. The local player must be
        /// outside interiors and the intro, in a biome where the event applies, and the name must
        /// exist in EnvMan's list; otherwise null.
        /// </summary>
        public string GetWeatherOverride()
        {
            if (Phase != EventPhase.Active || EnvMan.instance == null)
            {
                return null;
            }
            if (Player.m_localPlayer != null)
            {
                if (Player.m_localPlayer.InInterior() ||
                    Player.m_localPlayer.InIntro())
                {
                    return null;
                }
            }
            if (Player.m_localPlayer == null ||
                !IsBiomeApplicable(EventType, Player.m_localPlayer.GetCurrentBiome()))
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(EnvironmentName)) return null;
            if (EnvMan.instance.m_environments.Any(e => e.m_name == EnvironmentName)) return EnvironmentName;
            if (!environmentWarned)
            {
                environmentWarned = true;
                Plugin.Log.LogWarning("Ambiente '" + EnvironmentName + "' no registrado. Rayos activos sin forzar clima. Revisa wc environments.");
            }
            return null;
        }

        /// <summary>
        /// Server only. It is ignored unless the given type is the running event, and a local
        /// strike must fall inside the event's region. Each package takes the next strike number;
        /// disabled nature or structure damage is sent as zero. The server then applies its own
        /// copy.
        /// </summary>
        public void BroadcastHazard(WorldEventType type, Vector3 position, Vector3 direction, bool global)
        {
            if (!ZNet.instance.IsServer() || timeline.Phase != EventPhase.Active || active == null || active.Type != type) return;
            if (!global && !RegionalEventRules.At(type, position)) return;
            var settings = ModConfig.Hazards[type];
            var p = new ZPackage();
            p.Write(epoch); p.Write(++strikeSequence);
            p.Write((int)type); p.Write(position); p.Write(direction); p.Write(global);
            p.Write(settings.Radius.Value);
            p.Write(settings.PlayerDamage); p.Write(settings.CreatureDamage);
            p.Write(settings.NatureDamageEnabled.Value ? settings.NatureDamage : 0f);
            p.Write(settings.StructureDamageEnabled.Value ? settings.StructureDamage : 0f);
            p.Write(settings.PushForce.Value); p.Write(settings.ShelterProtects.Value);
            p.Write(false);
            SendToClients(HazardRpc, p);
            p.SetPos(0);
            ApplyHazard(p);
        }

        private void ReceiveHazard(ZRpc sender, ZPackage p)
        {
            if (!FromServer(sender)) return;
            ApplyHazard(p);
        }

        /// <summary>
        /// Reads the whole package before StrikeGate decides, so the read order always matches the
        /// write order. Lightning strikes are scheduled; meteors go to their own system. Other
        /// global hazards hit all characters, with no player damage from ToxicFog or Blizzard, and
        /// everything else hits an area.
        /// </summary>
        private void ApplyHazard(ZPackage p)
        {
            // Holds the sender's session id for the gate check.
            string sessionEpoch = p.ReadString(); int sequence = p.ReadInt();
            var type = (WorldEventType)p.ReadInt();
            Vector3 pos = p.ReadVector3(), dir = p.ReadVector3();
            bool global = p.ReadBool();
            float radius = p.ReadSingle(), playerDamage = p.ReadSingle(), creatureDamage = p.ReadSingle();
            float nature = p.ReadSingle(), structure = p.ReadSingle(), force = p.ReadSingle();
            bool shelterProtects = p.ReadBool();
            p.ReadBool();
            if (!strikeGate.Accept(sessionEpoch, sequence)) return;
            if (type == WorldEventType.Thunderstorm && !global)
            { LightningImpactSystem.Schedule(pos, dir, radius, playerDamage, creatureDamage, nature, structure, force, shelterProtects, sequence); return; }
            if (type == WorldEventType.MeteorShower)
            {
                MeteorImpactSystem.Schedule(pos, dir, radius, playerDamage, creatureDamage, nature, structure, force, shelterProtects);
                // A dedicated server has no local view, so only the damage runs there.
                if (!ZNet.instance.IsDedicated()) HazardVisual.Show(type, pos, dir, sequence);
                return;
            }
            HazardDamageType damageType = DamageType(type);
            if (global)
            {
                bool noPlayerDamage = type == WorldEventType.ToxicFog ||
                               type == WorldEventType.Blizzard;
                StrikeDamage.ApplyGlobalCharacters(dir, damageType,
                    noPlayerDamage ? 0f : playerDamage, creatureDamage, force, shelterProtects);
            }
            else StrikeDamage.ApplyArea(pos, dir, radius, damageType, playerDamage, creatureDamage, nature, structure, force, shelterProtects, null);
            if (!ZNet.instance.IsDedicated()) HazardVisual.Show(type, pos, dir, sequence);
        }

        /// <summary>
        /// Empty when there is no type, no hazard settings for it, or a null configured name.
        /// </summary>
        private static string EnvironmentFor(WorldEventType? type) => type.HasValue && ModConfig.Hazards.ContainsKey(type.Value) ? ModConfig.Hazards[type.Value].Environment.Value ?? "" : "";
        /// <summary>
        /// Any type without its own case, including Thunderstorm and DustStorm, deals Lightning
        /// damage.
        /// </summary>
        private static HazardDamageType DamageType(WorldEventType type)
        {
            switch (type)
            {
                case WorldEventType.ToxicFog: return HazardDamageType.Poison;
                case WorldEventType.MeteorShower: return HazardDamageType.Fire;
                case WorldEventType.Tsunami:
                case WorldEventType.Hurricane: return HazardDamageType.Blunt;
                case WorldEventType.Blizzard: return HazardDamageType.Frost;
                case WorldEventType.MagicalAurora: return HazardDamageType.Spirit;
                default: return HazardDamageType.Lightning;
            }
        }
        /// <summary>
        /// The subject used at the start of every notification sentence.
        /// </summary>
        private static string DisplayName(WorldEventType type)
        {
            switch (type)
            {
                case WorldEventType.Thunderstorm: return "La tormenta eléctrica";
                case WorldEventType.ToxicFog: return "La niebla tóxica";
                case WorldEventType.MagicalAurora: return "La aurora mágica";
                case WorldEventType.MeteorShower: return "La lluvia de meteoritos";
                case WorldEventType.Tsunami: return "El maremoto";
                case WorldEventType.Hurricane: return "El huracán";
                case WorldEventType.Blizzard: return "La ventisca";
                case WorldEventType.DustStorm: return "La tormenta de polvo";
                default: return "El evento";
            }
        }

        /// <summary>
        /// Seconds are rounded for display: Blizzard with 59.6 s reads "La ventisca se aproxima en
        /// 60 segundos." followed by its advice.
        /// </summary>
        private static string WarningMessage(WorldEventType type, float seconds)
        {
            string action;
            switch (type)
            {
                case WorldEventType.DustStorm: action = "Busca techo; el polvo reduce el aire y acelera la sed."; break;
                case WorldEventType.ToxicFog: action = "Entra bajo techo y evita respirar la niebla."; break;
                case WorldEventType.MagicalAurora: action = "¡Recursos x2 activos! Recoge del suelo, mina y tala mientras contemplas el cielo en paz."; break;
                case WorldEventType.MeteorShower: action = "Construye un techo o busca un interior."; break;
                case WorldEventType.Tsunami: action = "Aléjate de la costa y busca terreno elevado."; break;
                case WorldEventType.Hurricane: action = "Construye un techo y busca refugio."; break;
                case WorldEventType.Blizzard: action = "Construye un techo y busca calor."; break;
                default: action = "Construye un techo o busca refugio."; break;
            }
            return $"{DisplayName(type)} se aproxima en {seconds:F0} segundos. {action}";
        }
        private static string ActiveMessage(WorldEventType type)
        {
            switch (type)
            {
                case WorldEventType.DustStorm: return "¡Tormenta de polvo! Busca refugio y mantente hidratado.";
                case WorldEventType.ToxicFog: return "¡Niebla tóxica! Permanece bajo techo.";
                case WorldEventType.MagicalAurora: return "¡Aurora mágica! El cielo se ha transformado y los recursos se duplican.";
                case WorldEventType.MeteorShower: return "¡Lluvia de meteoritos! Busca un techo.";
                case WorldEventType.Tsunami: return "¡Maremoto! Abandona la costa.";
                case WorldEventType.Hurricane: return "¡Huracán! Refúgiate del viento.";
                case WorldEventType.Blizzard: return "¡Ventisca! Busca techo y calor.";
                default: return "¡Tormenta eléctrica! Busca refugio.";
            }
        }

        /// <summary>
        /// Writes to the in-game console when one exists and always to the log, so dedicated
        /// servers still record replies.
        /// </summary>
        public static void Print(string message)
        {
            if (Console.instance != null)
            {
                Console.instance.AddString(message);
            }
            Plugin.Log.LogInfo(message);
        }

        /// <summary>
        /// Shows a centered message; without a MessageHud instance nothing is shown.
        /// </summary>
        private static void Notify(string message)
        {
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, true);
            }
        }

        /// <summary>
        /// Clears the session on destruction and releases Instance only if it still points at this
        /// object.
        /// </summary>
        private void OnDestroy()
        {
            ResetSession();

            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
