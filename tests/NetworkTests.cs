using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace BeyondMastery.Tests;

/// <summary>Job 16 (and 12 on a client): two stand-in game programs, host and client, on 127.0.0.1.</summary>
public sealed class NetworkTests
{
    const string Guest = "--steam 76561198000000002";
    const string Outbox = "network.outbox.v1.";

    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }

    /// <summary>The host's ledger as bm_export writes it (hash|base64 of the ledger JSON).</summary>
    static string HostLedger(Play.Session host, Play play, int times)
    {
        var file = Path.Combine(play.Game, "export" + times + ".txt");
        host.Send($"bm_export {file}\nbm_status\n").WaitFor("Profile:", times);
        return Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(file).Trim().Split('|')[1]));
    }

    /// <summary>A program's `wait` runs its frames at once, so each side runs half a second of frames, a moment of
    /// real time apart, until the watched output holds the text: what one program sends reaches the other between waits.</summary>
    static void Pump(Play.Session watched, string lines, string text, params Play.Session[] others)
    {
        for (var i = 0; i < 300 && !watched.Output.Contains(text); i++) { foreach (var o in others) o.Send("wait 0.5\n"); watched.Send("wait 0.5\n" + lines); Thread.Sleep(100); }
        watched.WaitFor(text);
    }

    /// <summary>The client joins (AddPlayer, Welcome), says hello on its next tick, and the host answers.</summary>
    static void Join(Play.Session host, Play.Session client, int port)
    {
        client.Send($"survivor Huntress\njoin {port}\n").WaitFor("Connected to");
        Pump(client, "bm_status\n", "Negotiated authoritative host evidence", host);
    }

    [Fact]
    public void Host_SendsAGrantQueuedWhileTheClientWasAway_ClientCommitsAndAcks_OutboxClears()
    {
        int port = FreePort(), exports = 0;
        var hostPlay = new Play(); var guestPlay = new Play();
        using var host = hostPlay.Open();
        host.Send($"survivor Commando\nhost {port}\n").WaitFor("Hosting on");
        using (var away = guestPlay.Open(Guest))
        {
            Join(host, away, port);
            // The remote player is alive through the fight, then leaves before it ends.
            host.Send("run Monsoon\n" + Play.Mithrix.Replace("state BrotherEncounter EncounterFinished\n", "")).WaitFor("Encounter.BossDeath");
            away.Quit();
        }
        Pump(host, "", "Player left");
        Assert.Contains("bound participants=2; qualifying grants=2", host.Send("state BrotherEncounter EncounterFinished\n").WaitFor("Encounter.EncounterFinished").Output);
        Assert.Contains(Outbox, HostLedger(host, hostPlay, ++exports));

        using var client = guestPlay.Open(Guest);
        Join(host, client, port);
        Pump(client, "", "Achievement unlocked", host);
        client.Send("profile\nbm_matrix\nui\nclick 21\nui\n").WaitFor("Track / Untrack");
        var track = Regex.Match(client.Output, @"\[(\d+)\] Track / Untrack").Groups[1].Value;
        client.Send($"click {track}\nobjectives\n").WaitFor("Final Reckoning");
        // The ack reaches the host, which clears the grant from its outbox.
        for (var i = 0; i < 100 && HostLedger(host, hostPlay, ++exports).Contains(Outbox); i++) { client.Send("wait 0.5\n"); Thread.Sleep(100); host.Send("wait 0.5\n"); }
        Assert.DoesNotContain(Outbox, HostLedger(host, hostPlay, ++exports));
        var output = client.Quit();
        Assert.Equal(1, Play.Count(output, "Achievement unlocked: Beyond Mastery: Huntress / Challenge 1"));
        Assert.Contains("achievement BeyondMastery.achievement.ror2.huntress.mithrix_karma8.v1", output);
        Assert.Contains("Final Reckoning: 1/8", output);
    }

    [Fact]
    public void ClientTracksTheHostRunFromItsStart()
    {
        var port = FreePort();
        using var host = new Play().Open();
        host.Send($"survivor Commando\nhost {port}\n").WaitFor("Hosting on");
        using var client = new Play().Open(Guest);
        Join(host, client, port);
        client.Send("bm_matrix\nui\nclick 21\nui\n").WaitFor("Track / Untrack");
        var track = Regex.Match(client.Output, @"\[(\d+)\] Track / Untrack").Groups[1].Value;
        client.Send($"click {track}\n");
        host.Send("run Monsoon\n").WaitFor("Scene: golemplains");
        Pump(client, "objectives\n", "Final Reckoning: 0/8\nComplete all eight major encounters, then win.", host);
    }

    // ---- A stand-in host speaking the game program's wire (frame: length, message type, payload) ----

    static void Write(Stream s, short type, Action<BinaryWriter> payload)
    {
        var body = new MemoryStream(); var w = new BinaryWriter(body, Encoding.UTF8); w.Write(type); payload(w); w.Flush();
        var frame = new BinaryWriter(s); frame.Write((int)body.Length); frame.Write(body.ToArray()); frame.Flush();
    }

    static (short type, BinaryReader payload) Read(Stream s)
    {
        var r = new BinaryReader(s); var frame = new BinaryReader(new MemoryStream(r.ReadBytes(r.ReadInt32())), Encoding.UTF8);
        return (frame.ReadInt16(), frame);
    }

    /// <summary>One bridge packet (NetworkBridge.Wire: a string of base64 DataContract JSON) on the host-to-client channel.</summary>
    static void Down(Stream s, string kind, string profile, string nonce, long sequence) =>
        Write(s, 24772, w => { w.Write(true); w.Write(Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $"{{\"Kind\":\"{kind}\",\"Nonce\":\"{nonce}\",\"Player\":\"remote.x\",\"Profile\":\"{profile}\",\"Sequence\":{sequence},\"User\":7,\"Version\":1}}"))); });

    /// <summary>The next bridge packet of the kind on the client-to-host channel.</summary>
    static JsonElement Up(Stream s, string kind)
    {
        while (true)
        {
            var (type, p) = Read(s); if (type != 24771 || !p.ReadBoolean()) continue;
            var packet = JsonDocument.Parse(Convert.FromBase64String(p.ReadString())).RootElement;
            if (packet.GetProperty("Kind").GetString() == kind) return packet;
        }
    }

    [Fact]
    public async System.Threading.Tasks.Task Client_DropsPacketsOfAnotherNonceOrProfile()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        using var client = new Play().Open();
        client.Send($"join {((IPEndPoint)listener.LocalEndpoint).Port}\n");
        using var tcp = listener.AcceptTcpClient(); listener.Stop();
        var s = tcp.GetStream(); s.ReadTimeout = 60_000;
        Assert.Equal(1001, Read(s).type);                                  // AddPlayer
        Write(s, 1002, w => { w.Write(false); w.Write(7UL); });            // Welcome: network user 7
        Pump(client, "", "Joined as network user 7");
        client.Send("wait 6\n");
        var profile = Up(s, "hello").GetProperty("Profile").GetString();   // hello
        Down(s, "hello", profile, "n1", 0);
        Down(s, "proof", profile, "n2", 1);
        Down(s, "proof", new string('a', 64), "n1", 2);
        Down(s, "proof", profile, "n1", 3);
        // Acks come in the order packets were read: the first is for the only packet accepted.
        var ack = System.Threading.Tasks.Task.Run(() => Up(s, "ack"));
        for (var i = 0; i < 300 && !ack.IsCompleted; i++) { client.Send("wait 0.5\n"); Thread.Sleep(100); }
        Assert.Equal(3, (await ack).GetProperty("Sequence").GetInt64());
        Assert.Contains("Negotiated authoritative host evidence", client.Send("bm_status\n").WaitFor("Profile:").Output);
    }
}
