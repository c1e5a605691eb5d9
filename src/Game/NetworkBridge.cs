/*
 * Carries progression evidence between a host and remote clients over two custom Unity message
 * channels: clients send hello and ack packets up, and the host sends hello replies and proof
 * packets down. A client's hello registers a peer keyed by a hash of its network user id and a
 * 64-digit hex profile key, and the host answers with a per-peer nonce that every later proof
 * repeats alongside a rising sequence number. The host keeps each unacknowledged proof in the
 * peer's pending map and Tick resends it every five seconds until an ack removes it. Grants are
 * also held in a durable outbox on the host ledger until acknowledged. Clients commit translated
 * grants and keep a per-profile run snapshot that View exposes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using BeyondMastery.Core;
using BeyondMastery.Persistence;
using UnityEngine;
using UnityEngine.Networking;

namespace BeyondMastery.Game;

internal sealed class NetworkBridge : IDisposable
{
    /// <summary>
    /// Up carries client-to-host packets and Down carries host-to-client packets; Protocol is
    /// stamped into every Packet and Read rejects any other value.
    /// </summary>
    private const short Up = 24771, Down = 24772; private const int Protocol = 1;
    private readonly Plugin plugin;
    /// <summary>
    /// peers is host-side state keyed by remote player key; nonces, lastSnapshot, clientRuns and
    /// received are client-side state keyed by profile key or packet fingerprint, and Stopped
    /// clears those four.
    /// </summary>
    private readonly HashSet<NetworkClient> clients = new(); private readonly Dictionary<string,Peer> peers = new(); private readonly Dictionary<string,string> nonces = new();
    private readonly Dictionary<string,long> lastSnapshot = new(); private readonly Dictionary<string,RunState> clientRuns = new(); private readonly HashSet<string> received = new();
    /// <summary>
    /// next is the unscaled time of the next Tick pass; helloAttempts caps how many Tick passes
    /// send hellos, and it is reset when a client starts or stops.
    /// </summary>
    private bool serverRegistered; private float next; private int helloAttempts;
    /// <summary>
    /// Returns the last accepted host snapshot for a local profile, or null when none has arrived
    /// or the profile is null.
    /// </summary>
    internal RunState View(string profile) => profile != null && clientRuns.TryGetValue(profile, out var run) ? run : null;
    internal NetworkBridge(Plugin p)
    {
        plugin = p; RoR2.Networking.NetworkManagerSystem.onStartServerGlobal += Server;
        RoR2.Networking.NetworkManagerSystem.onStartClientGlobal += Client;
        RoR2.Networking.NetworkManagerSystem.onStopClientGlobal += Stopped;
    }
    /// <summary>
    /// Encodes with Codec and sends the bytes as Base64 text; packets over 21000 bytes are dropped
    /// with a warning instead of sent. 21000 bytes become 28000 Base64 characters, which stays
    /// inside the 30000-character limit Wire enforces on receipt.
    /// </summary>
    private void Send(NetworkConnection connection, short channel, Packet p)
    {
        var bytes = Codec.Encode(p);
        if (bytes.Length > 21000)
        {
            plugin.Warn("Beyond Mastery evidence packet exceeds bound; export required");
            return;
        }
        connection.Send(channel, new Wire { Json = Convert.ToBase64String(bytes) });
    }
    /// <summary>
    /// Reverses Send, going from Base64 text to bytes to Packet, and throws on a version mismatch
    /// so the caller's catch logs and drops the packet.
    /// </summary>
    private Packet Read(NetworkMessage msg) { var p = Codec.Decode<Packet>(Convert.FromBase64String(msg.ReadMessage<Wire>().Json)); if (p.Version != Protocol) throw new InvalidOperationException("Protocol mismatch"); return p; }
    private void Server()
    {
        // Refuses to take over a channel another handler already owns; serverRegistered then stays
        // false, so Dispose will not unregister that other handler.
        if (NetworkServer.handlers.ContainsKey(Up)) { plugin.Warn("Beyond Mastery network channel already occupied; remote awards disabled"); return; }
        NetworkServer.RegisterHandler(Up, ServerMessage); serverRegistered = true;
    }
    private void Client(NetworkClient client)
    {
        if (client.handlers.ContainsKey(Down)) { plugin.Warn("Beyond Mastery client channel already occupied; remote awards disabled"); return; }
        // Only clients whose handler was registered here are tracked, and ClientMessage accepts
        // packets solely from those connections.
        client.RegisterHandler(Down, ClientMessage); clients.Add(client); helloAttempts=0;
    }
    private void Stopped() { nonces.Clear(); received.Clear(); lastSnapshot.Clear(); clientRuns.Clear(); helloAttempts=0; }
    /// <summary>
    /// Maps a connected network user back to its remote player key by scanning peers; returns null
    /// when no peer holds that user.
    /// </summary>
    internal string PlayerKey(RoR2.NetworkUser user) => peers.Values.FirstOrDefault(p => p.User == user)?.Key;
    private void ServerMessage(NetworkMessage msg)
    {
        try
        {
            // The claimed network user must belong to this connection, otherwise the packet is
            // ignored.
            var p = Read(msg); var user = RoR2.Networking.NetworkManagerSystem.GetConnectionNetworkUsers(msg.conn).FirstOrDefault(u => u.netId.Value == p.User);
            if (user == null) return;
            if (p.Kind == "hello")
            {
                // Profile keys must be exactly 64 hex digits.
                if (p.Profile is not { Length: 64 } || p.Profile.Any(c => !Uri.IsHexDigit(c))) return;
                // The player key mixes the platform user id parts with the profile key. The same
                // account with two profiles therefore yields two peers, and a reconnect with the
                // same identity reuses the existing peer and nonce.
                string key = "remote."+Codec.Key(user.id.value + ":" + user.id.strValue + ":" + user.id.subId + ":" + p.Profile);
                if (!peers.TryGetValue(key, out var peer))
                {
                    // New peers are capped at 64; further new identities are ignored without a
                    // reply.
                    if (peers.Count >= 64) return;
                    peer = new(){Key=key,Nonce=Guid.NewGuid().ToString("N"),Profile=p.Profile};
                    peers.Add(key, peer);
                }
                // Connection and user are refreshed on every hello, so acks arriving from an
                // earlier connection no longer match.
                peer.User = user; peer.Connection = msg.conn;
                Send(msg.conn, Down, new Packet{Kind="hello",Profile=p.Profile,Player=key,Nonce=peer.Nonce,User=p.User});
                plugin.BindPlayers();
                // Sends a snapshot-only proof first. It then re-queues each grant still in the
                // durable outbox for this player, so grants left unacknowledged before a
                // disconnect are delivered again.
                QueueState(peer, null);
                var ledger = HostLedger();
                if (ledger is not null)
                    foreach (var queued in DurableOutbox.ForPlayer(ledger, key)) QueueState(peer, queued);
            }
            else if (p.Kind == "ack" && peers.TryGetValue(p.Player ?? "", out var peer) && peer.Connection == msg.conn && peer.User == user && peer.Nonce == p.Nonce)
            {
                // A grant is removed from the durable outbox only when the acked sequence carried
                // one; if no host ledger is available, the method returns early and the pending
                // entry stays for resending.
                if (peer.Pending.TryGetValue(p.Sequence, out var delivered) && delivered.Grant is not null) { var ledger = HostLedger(); if (ledger is null) return; DurableOutbox.Acknowledge(ledger, delivered.Grant); }
                peer.Pending.Remove(p.Sequence);
            }
        }
        catch (Exception e) { plugin.Warn("Network evidence rejected: " + e.GetType().Name); }
    }
    private void ClientMessage(NetworkMessage msg)
    {
        try
        {
            // Hosts ignore Down packets, as do clients on connections that were not registered in
            // Client.
            if (NetworkServer.active || !clients.Any(c=>c is not null&&ReferenceEquals(c.connection,msg.conn))) return;
            var p=Read(msg);
            // The packet must target a local user with the same network id and profile key.
            if (RoR2.LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(u => u.currentNetworkUser && u.currentNetworkUser.netId.Value == p.User && plugin.ProfileKeyFor(u) == p.Profile) is null) return;
            // A hello reply stores the nonce for that profile, and proofs carrying any other nonce
            // are then dropped.
            if (p.Kind == "hello"){nonces[p.Profile]=p.Nonce; plugin.Status="Negotiated authoritative host evidence"; return;}
            if (p.Kind!="proof" || !nonces.TryGetValue(p.Profile,out var nonce) || nonce!=p.Nonce) return;
            // Profile, nonce and sequence identify a proof. A repeat is not processed again but is
            // still acked below, so the host stops resending it.
            string fingerprint=p.Profile+":"+p.Nonce+":"+p.Sequence;
            if (!received.Contains(fingerprint))
            {
                if (p.Grant is not null)
                {
                    // Grants are accepted only when they are for this packet's player, come from
                    // encounter provenance and follow the current catalogue rules.
                    if (p.Grant.Player != p.Player || p.Grant.Provenance!="encounter" || p.Grant.Rules!=Catalogue.Rules) return;
                    var local=Translate(p.Grant,p.Player,p.Profile);
                    // If the commit fails, nothing is recorded or acked, so the host will resend
                    // the proof.
                    if (!plugin.Commit(local)) return;
                }
                if (p.Run is not null)
                {
                    // Out-of-order snapshots are skipped; for example, sequence 7 arriving after 9
                    // was seen is not fresh.
                    bool fresh=!lastSnapshot.TryGetValue(p.Profile,out var seen)||p.Sequence>seen;
                    // An invalid snapshot is ignored, but the packet is still recorded and acked
                    // so a grant committed above is not sent and committed again.
                    if (fresh && p.Run.Schema==1 && p.Run.Players.Count==1 && p.Run.Players[0].Player==p.Player && p.Run.Evidence.Count<=512)
                    {
                        // The copy is rewritten from the host's remote player key to the local
                        // profile key so that local lookups match.
                        var copy=Codec.Copy(p.Run);
                        copy.Players[0].Player=p.Profile;
                        foreach (var e in copy.Evidence) e.Participants=e.Participants.Select(x=>x==p.Player?p.Profile:x).ToArray();
                        clientRuns[p.Profile]=copy;
                        lastSnapshot[p.Profile]=p.Sequence;
                    }
                }
                // The fingerprint set is cleared entirely once it exceeds 2048 entries, which
                // bounds its memory.
                if (received.Count>2048) received.Clear(); received.Add(fingerprint);
            }
            Send(msg.conn,Up,new Packet{Kind="ack",User=p.User,Player=p.Player,Profile=p.Profile,Nonce=p.Nonce,Sequence=p.Sequence});
        }
        catch (Exception e) { plugin.Warn("Authoritative packet rejected: " + e.GetType().Name); }
    }
    /// <summary>
    /// Copies a grant onto another player; each proof's participant list keeps only entries equal
    /// to from, and each kept entry is renamed to to.
    /// </summary>
    private static Grant Translate(Grant grant,string from,string to)
    { var g=Codec.Copy(grant); g.Player=to; foreach (var e in g.Proof) e.Participants=e.Participants.Where(p=>p==from).Select(_=>to).ToArray(); return g; }
    /// <summary>
    /// Builds a host run view for one peer and returns null if the peer is not in the current run.
    /// Otherwise it keeps that player and, for each challenge, the first qualifying evidence or
    /// else the last one, with participants reduced to the peer.
    /// </summary>
    private RunState Snapshot(Peer peer)
    {
        var source=plugin.Current; if (source is null || !source.Players.Any(p=>p.Player==peer.Key)) return null;
        var r=Codec.Copy(source);
        r.Players=r.Players.Where(p=>p.Player==peer.Key).ToList();
        r.Evidence=r.Evidence.Where(e=>e.Participants.Contains(peer.Key)).GroupBy(e=>e.Challenge).Select(g=>g.FirstOrDefault(r.Qualifies)??g.Last()).ToList();
        foreach (var e in r.Evidence) e.Participants=new[]{peer.Key};
        return r;
    }
    /// <summary>
    /// The host ledger belongs to the first local user.
    /// </summary>
    private Ledger HostLedger() => plugin.GetLedger(RoR2.LocalUserManager.GetFirstLocalUser());
    private void QueueState(Peer peer, Grant grant=null)
    {
        // At 128 pending packets new state is dropped with a warning; grants still stay in the
        // durable outbox for the next hello.
        if (peer.Pending.Count>=128) { plugin.Warn("Remote progression queue full; reconnect/export required"); return; }
        // Sequence is pre-incremented, so a peer's first proof is numbered 1, and each packet
        // carries a fresh snapshot.
        var packet=new Packet{Kind="proof",User=peer.User.netId.Value,Player=peer.Key,Profile=peer.Profile,Nonce=peer.Nonce,Sequence=++peer.Sequence,Grant=grant,Run=Snapshot(peer)};
        peer.Pending.Add(packet.Sequence,packet);
        Send(peer.Connection,Down,packet);
    }
    /// <summary>
    /// Stores the grant on the host ledger first, then sends it if the owning peer is connected. It
    /// returns false only when no ledger exists.
    /// </summary>
    internal bool Queue(Grant g)
    {
        var ledger=HostLedger();
        if (ledger is null) return false;
        DurableOutbox.Enqueue(ledger, g);
        if (peers.TryGetValue(g.Player,out var peer)&&peer.User) QueueState(peer,Codec.Copy(g));
        return true;
    }
    /// <summary>
    /// Sends a fresh snapshot-only proof to every connected peer.
    /// </summary>
    internal void BroadcastState() { foreach (var peer in peers.Values.Where(p=>p.User&&p.Connection!=null)) QueueState(peer,null); }
    internal void Tick()
    {
        // Runs at most once every five seconds of unscaled time.
        if (Time.unscaledTime<next) return; next=Time.unscaledTime+5f;
        // On the host, every pending proof is resent until acked. On a client, hellos go out for
        // each local user still lacking a nonce, for at most six passes, which is about thirty
        // seconds.
        if (NetworkServer.active) foreach (var peer in peers.Values.Where(p=>p.User&&p.Connection!=null)) foreach (var packet in peer.Pending.Values) Send(peer.Connection,Down,packet);
        else if (helloAttempts++<6) foreach (var client in clients.Where(c=>c is not null&&c.isConnected)) foreach (var user in RoR2.LocalUserManager.readOnlyLocalUsersList)
        {
            var key=plugin.ProfileKeyFor(user);
            if (user.currentNetworkUser&&key!=null&&!nonces.ContainsKey(key)) Send(client.connection,Up,new Packet{Kind="hello",User=user.currentNetworkUser.netId.Value,Profile=key});
        }
    }
    public void Dispose()
    {
        // Unsubscribes the events and removes only the handlers this bridge registered.
        RoR2.Networking.NetworkManagerSystem.onStartServerGlobal -= Server; RoR2.Networking.NetworkManagerSystem.onStartClientGlobal -= Client; RoR2.Networking.NetworkManagerSystem.onStopClientGlobal -= Stopped;
        if (serverRegistered) NetworkServer.UnregisterHandler(Up);
        foreach (var c in clients) c?.UnregisterHandler(Down); clients.Clear(); peers.Clear();
    }
    /// <summary>
    /// Pending maps each sequence number to the sent packet until that packet is acked.
    /// </summary>
    private sealed class Peer { public NetworkConnection Connection; public RoR2.NetworkUser User; public string Key, Profile, Nonce; public long Sequence; public Dictionary<long,Packet> Pending=new(); }
    [DataContract] internal sealed class Packet
    {
        [DataMember] public string Kind, Profile, Player, Nonce;
        [DataMember] public uint User;
        [DataMember] public long Sequence;
        [DataMember] public Grant Grant;
        [DataMember] public RunState Run;
        [DataMember] public int Version=Protocol;
    }
    /// <summary>
    /// Rejects null payloads and payloads over 30000 characters before they are decoded.
    /// </summary>
    private sealed class Wire : MessageBase { public string Json; public override void Serialize(NetworkWriter writer) => writer.Write(Json); public override void Deserialize(NetworkReader reader) { Json = reader.ReadString(); if (Json is null || Json.Length > 30000) throw new InvalidOperationException("Beyond Mastery packet too large"); } }
}
