/*
 * Drives a server world (a ModFixture given --port) against clients of two kinds: child GameHost
 * processes stepped with Until and Pump, and raw sockets built by Join that write and read frames
 * by hand with Call and Read. The tests cover a client following server state and hazards until
 * its watchdog releases it, admin gating and rate limiting of remote commands, refusal at join of
 * a mismatched mod list, the field order of the WC3_State and WC3_Hazard packages, and StrikeGate
 * on its own. The server world runs on the test thread and advances only when the test calls Wait,
 * Frame or Line, so every waiting loop must advance it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using WorldCataclysms.Core;
using WorldCataclysms.Events;
using Xunit;

namespace WorldCataclysms.Tests
{
    // Multiplayer between two hosts on this machine (127.0.0.1 only): the test's own world is the server, a
    // client is a second host run as a child process (or a raw TCP client speaking the same framing).
    public class MultiplayerTests
    {
        private static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port; the listener is stopped straight away
            // so the server can bind that number.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // A second host (GameHost.dll beside the tests) fed through standard input.
        private sealed class Client : IDisposable
        {
            private readonly Process process;
            private readonly StringBuilder output = new StringBuilder();
            /// <summary>
            /// Each client gets its own temp data folder, which Dispose deletes.
            /// </summary>
            private readonly string data = Path.Combine(Path.GetTempPath(), "wc-tests-" + Guid.NewGuid().ToString("N"));
            /// <summary>
            /// Counts the marks sent so far, so each Send waits for its own mark and never stops at
            /// an earlier one's reply.
            /// </summary>
            private int marks;

            public Client(int port, string name)
            {
                // Standard input and output can only be redirected with UseShellExecute set to
                // false.
                var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
                foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "GameHost.dll"), "--data", data, "--connect", "127.0.0.1:" + port, "--name", name })
                    info.ArgumentList.Add(a);
                process = Process.Start(info);
                // Output lines arrive on another thread, so every append and every read of the
                // builder takes the same lock.
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
            }

            public string Output { get { lock (output) return output.ToString(); } }

            // Types the lines, then a mark, and returns what was printed until the console rejects the mark.
            public string Send(params string[] lines)
            {
                // Only text printed after this point is returned, so earlier output never counts
                // toward this Send.
                int start = Output.Length;
                string mark = "mark" + ++marks;
                foreach (string line in lines.Append(mark)) process.StandardInput.WriteLine(line);
                var clock = Stopwatch.StartNew();
                // An unknown line such as "mark3" makes the console print "Unknown command:
                // mark3", and this loop treats that reply as the end of the lines typed before it.
                while (!Output.Contains("Unknown command: " + mark, StringComparison.Ordinal))
                {
                    // Fails after 60 seconds or as soon as the child exits, with the output so far
                    // in the message.
                    Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60) && !process.HasExited, "client stalled:\n" + Output);
                    Thread.Sleep(10);
                }
                return Output.Substring(start);
            }

            public void Dispose()
            {
                if (!process.HasExited) process.StandardInput.WriteLine("quit");
                // Gives the child 10 seconds to quit, then kills it together with any processes it
                // started.
                if (!process.WaitForExit(10000)) process.Kill(true);
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
        }

        // Both sides pass time together, half a second at a time, until every text is printed by the client.
        private static void Until(ModFixture server, Client client, params string[] texts)
        {
            // At most 200 steps of half a second, which is 100 seconds on each side, and it stops
            // early once all texts have appeared.
            for (int i = 0; i < 200 && !texts.All(t => client.Output.Contains(t, StringComparison.Ordinal)); i++) Pump(server, client, 1);
            foreach (string t in texts) Assert.True(client.Output.Contains(t, StringComparison.Ordinal), "missing " + t + " in:\n" + client.Output);
        }

        private static void Pump(ModFixture server, Client client, int halfSeconds)
        {
            // The server waits first, then Send blocks until the client has run its own wait, so
            // both clocks gain 0.5 seconds per step.
            for (int i = 0; i < halfSeconds; i++) { server.World.Wait(0.5f); client.Send("wait 0.5"); }
        }

        /// <summary>
        /// Counts the lines that begin with the given text, such as the status replies in the
        /// rate-limit test.
        /// </summary>
        private static int Replies(string output, string start) => output.Split('\n').Count(l => l.StartsWith(start, StringComparison.Ordinal));

        [Fact]
        public void ClientFollowsServerStateAndHazardsThenWatchdogReleasesIt()
        {
            int port = FreePort();
            using var server = new ModFixture("--port", port.ToString());
            using var bob = new Client(port, "Bob");
            Until(server, bob, "[ZNet] joined the server of Player");
            Assert.Contains("[ZNet] Bob joined", server.Output);
            Until(server, bob, "Thunderstorm: Idle (0s)");
            Assert.DoesNotContain("ha terminado", bob.Output);   // joining ends nothing
            server.Line("wc start ToxicFog");
            Until(server, bob, "La niebla tóxica se aproxima en 60 segundos.");
            // Only the server waits here, carrying it through the 60-second warning; the Until
            // that follows pumps both sides while the client catches up.
            server.World.Wait(60f);
            Until(server, bob, "¡Niebla tóxica! Permanece bajo techo.", "[EnvMan] environment: Clear -> WC_ToxicFog", "[Damage] Boar -1.7 (Poison)");

            // Quitting the server drops the connection, and the client's 11-second wait then
            // outlasts its 10-second watchdog for missing server state.
            server.World.Quit();
            string after = bob.Send("wait 11");
            Assert.Contains("[ZNet] disconnected from the server", after);
            Assert.Contains("Sin estado del servidor durante 10s; ambiente local liberado.", after);
            Assert.Contains("[EnvMan] environment: WC_ToxicFog -> Clear", after);
            // Five more seconds with no Poison lines shows the hazards stopped along with the
            // environment.
            Assert.DoesNotContain("(Poison)", bob.Send("wait 5"));
        }

        [Fact]
        public void RemoteCommandsNeedAdminForStartAndOnePerSecond()
        {
            int port = FreePort();
            // Only Bob is given admin rights, so Eve's start must be refused while Bob's goes
            // through.
            using var server = new ModFixture("--port", port.ToString(), "--admin", "Bob");
            using var eve = new Client(port, "Eve");
            using var bob = new Client(port, "Bob");
            Until(server, eve, "[ZNet] joined");
            Until(server, bob, "[ZNet] joined");

            eve.Send("wc start ToxicFog");
            Until(server, eve, "Solo el host o un administrador verificado por el servidor puede iniciar/detener eventos.");
            // Three half-seconds, 1.5 seconds, pass before the status pair, so the refused start
            // no longer falls within the same second.
            Pump(server, eve, 3);
            int before = eve.Output.Length;
            eve.Send("wc status", "wc status");
            // Both status commands reach the server before its next frame, so they fall within one
            // second and only one reply may come back.
            Thread.Sleep(300); // both commands reach the server before its next frame
            Until(server, eve, "WorldCataclysms 1.3.50: ninguno / Idle");
            Pump(server, eve, 4);
            // Counts only the output after the status pair was sent, checking that the second
            // status got no reply.
            Assert.Equal(1, Replies(eve.Output.Substring(before), "WorldCataclysms 1.3.50:"));

            bob.Send("wc start ToxicFog");
            Until(server, bob, "ToxicFog: aviso fijo 60s", "La niebla tóxica se aproxima en 60 segundos.");
            Assert.Contains("ToxicFog: Warning", server.Output);
        }

        // The raw client's side of the framing: method name, then the length and bytes of the arguments.
        private static void Call(BinaryWriter w, string method, ZPackage arg)
        {
            // The argument is nested as a package inside another package, which is why the readers
            // below call ReadPackage first.
            var args = new ZPackage();
            args.Write(arg);
            byte[] bytes = args.GetArray();
            w.Write(method);
            w.Write(bytes.Length);
            w.Write(bytes);
            w.Flush();
        }

        /// <summary>
        /// Mirrors Call: a length-prefixed string for the method, an Int32 byte count, then exactly
        /// that many bytes wrapped as a ZPackage.
        /// </summary>
        private static (string method, ZPackage args) Read(BinaryReader r) => (r.ReadString(), new ZPackage(r.ReadBytes(r.ReadInt32())));

        private static TcpClient Join(ModFixture server, string name, params (string guid, string version)[] mods)
        {
            // The 10-second receive timeout makes a blocking read fail instead of hanging when the
            // server sends nothing.
            var tcp = new TcpClient("127.0.0.1", server.World.Port) { ReceiveTimeout = 10000 };
            var info = new ZPackage();
            info.Write(name);
            info.Write(77L);
            info.Write(UnityEngine.Vector3.zero);
            var list = new ZPackage();
            list.Write(mods.Length);
            // Each mod entry holds its GUID, its version and two integers, after a leading count
            // of entries.
            foreach (var m in mods) { list.Write(m.guid); list.Write(m.version); list.Write(1); list.Write(3); }
            info.Write(list);
            Call(new BinaryWriter(tcp.GetStream()), "PeerInfo", info);
            var clock = Stopwatch.StartNew();
            // A single entry at version 1.3.50 should make the server print "joined", and any
            // other list should make it print "refused". The loop runs server frames itself
            // because nothing else advances the server.
            while (!server.Output.Contains("[ZNet] " + (mods.Length == 1 && mods[0].version == "1.3.50" ? name + " joined" : "refused " + name)))
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "no answer to " + name);
                server.World.Frame();
                Thread.Sleep(5);
            }
            return tcp;
        }

        [Fact]
        public void JoinRefusesAClientWithoutThePluginOrWithAnotherVersion()
        {
            using var server = new ModFixture("--port", FreePort().ToString());
            foreach (var (name, mods, reason) in new[] {
                ("Old", new[] { ("solrerex.worldcataclysms", "1.3.49") }, "solrerex.worldcataclysms is 1.3.49 on the client, 1.3.50 on the server"),
                ("Bare", new (string, string)[0], "solrerex.worldcataclysms 1.3.50 is missing on the client") })
            {
                using TcpClient tcp = Join(server, name, mods);
                // A refused client gets exactly one frame, an Error whose nested package holds the
                // reason text.
                var (method, args) = Read(new BinaryReader(tcp.GetStream()));
                Assert.Equal("Error", method);
                Assert.Equal("incompatible mods: " + reason, args.ReadString());
                // A read that returns 0 bytes marks the end of the stream.
                Assert.Equal(0, tcp.GetStream().Read(new byte[1], 0, 1)); // then the server closes the connection
            }
            // Neither refused client stays in the peer list.
            Assert.Empty(ZNet.instance.GetPeers());
            using TcpClient ok = Join(server, "New", ("solrerex.worldcataclysms", "1.3.50"));
            Assert.Single(ZNet.instance.GetPeers());
        }

        // What the server sends is what the client reads: state (epoch, phase, type, remaining, season,
        // environment, four flags) and hazards numbered 1, 2, 3... in the state's epoch.
        [Fact]
        public void StateAndHazardPackagesKeepTheirOrderAndNumbering()
        {
            using var server = new ModFixture("--port", FreePort().ToString());
            using TcpClient tcp = Join(server, "Raw", ("solrerex.worldcataclysms", "1.3.50"));
            // The 75 seconds run past the warning into the active phase, and the socket buffers
            // every frame sent meanwhile for the loop below to read in order.
            server.Line("wc start Thunderstorm", "wait 75");
            var reader = new BinaryReader(tcp.GetStream());
            var phases = new List<int>();
            var sequences = new List<int>();
            string epoch = null;
            while (sequences.Count < 3)
            {
                var (method, args) = Read(reader);
                // The server's own PeerInfo frame carries no state or hazard, so it is skipped.
                if (method == "PeerInfo") continue;
                ZPackage p = args.ReadPackage();
                if (method == "WC3_State")
                {
                    epoch = p.ReadString();
                    phases.Add(p.ReadInt());
                    // An Idle state carries no further fields to check, so the position jumps to
                    // the end and the check below still passes.
                    if (phases.Last() == (int)EventPhase.Idle) { p.SetPos(p.Size()); continue; }
                    Assert.Equal((int)WorldEventType.Thunderstorm, p.ReadInt());
                    Assert.InRange(p.ReadSingle(), 0f, 1000f);
                    // The season is read without checking, only to move past it.
                    p.ReadInt();
                    Assert.Equal("WC_Thunderstorm", p.ReadString());
                    Assert.Equal(new[] { false, true, true, true }, new[] { p.ReadBool(), p.ReadBool(), p.ReadBool(), p.ReadBool() });
                }
                else
                {
                    Assert.Equal("WC3_Hazard", method);
                    // A hazard must carry the epoch of the latest state read, so a hazard arriving
                    // before any state fails here because epoch is still null.
                    Assert.Equal(epoch, p.ReadString());
                    sequences.Add(p.ReadInt());
                    Assert.Equal((int)WorldEventType.Thunderstorm, p.ReadInt());
                    p.ReadVector3(); p.ReadVector3();
                    Assert.False(p.ReadBool());
                    Assert.True(p.ReadSingle() > 0f); // radius
                    // These fields are read only to move past them, so the end-of-package check
                    // stays exact.
                    for (int i = 0; i < 5; i++) p.ReadSingle();
                    p.ReadBool(); p.ReadBool();
                }
                // Every package must be read exactly to its end, so adding or removing a field on
                // either side fails this check.
                Assert.Equal(p.Size(), p.GetPos());
            }
            // The first three hazards of the epoch must be numbered 1, 2 and 3 with no gaps.
            Assert.Equal(new[] { 1, 2, 3 }, sequences);
            Assert.Contains((int)EventPhase.Warning, phases);
            Assert.Contains((int)EventPhase.Active, phases);
        }

        [Fact]
        public void StrikeGateAcceptsOnlyRisingNumbersOfTheCurrentSession()
        {
            // Accept returns true only for a number above the last accepted one in the session set
            // by the latest Reset. A Reset to a new session starts the count over, and nothing is
            // accepted before the first Reset.
            var gate = new StrikeGate();
            Assert.False(gate.Accept(null, 1)); // no session yet
            gate.Reset("a");
            Assert.True(gate.Accept("a", 1));
            Assert.False(gate.Accept("a", 1)); // repeated
            Assert.True(gate.Accept("a", 3));  // a gap is fine
            Assert.False(gate.Accept("a", 2)); // stale
            Assert.False(gate.Accept("b", 4)); // foreign session
            gate.Reset("b");
            Assert.True(gate.Accept("b", 1));  // a new session starts over
        }
    }
}
