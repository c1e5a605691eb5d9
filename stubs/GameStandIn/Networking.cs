// Stand-in for Unity's UNet networking (UnityEngine.Networking), written from the plug-in's calls
// (Game/NetworkBridge.cs) and what the stand-in game needs to drive them: a server and clients over TCP on
// 127.0.0.1, length-prefixed frames (message type + payload), messages serialized by MessageBase through
// NetworkWriter/NetworkReader. Sockets are read on background threads; frames and connect/disconnect events
// are queued and dispatched on the main thread by NetworkLoop.Poll, which runs at the start of every frame.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Each connection looks up its side's handler table when a frame is dispatched, not when the
    /// frame is read. So a handler registered or removed before Poll applies to frames already
    /// queued. A connection closes only once, whichever thread sees the failure, and its lost
    /// action is queued behind the frames already read. The server adds a connection to its live
    /// list and raises onConnect only on the main thread. A connection disconnected locally drops
    /// any frames still waiting in the queue.
    /// </summary>
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public bool Equals(NetworkInstanceId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override string ToString() => Value.ToString();
    }

    public class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream, Encoding.UTF8); }
        // A flag goes first so that null reads back as null.
        public void Write(string value) { writer.Write(value != null); if (value != null) writer.Write(value); }
        public void Write(short value) => writer.Write(value);
        public void Write(ulong value) => writer.Write(value);
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer, false), Encoding.UTF8); }
        public string ReadString() => reader.ReadBoolean() ? reader.ReadString() : null;
        public short ReadInt16() => reader.ReadInt16();
        public ulong ReadUInt64() => reader.ReadUInt64();
    }

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        public T ReadMessage<T>() where T : MessageBase, new() { var m = new T(); m.Deserialize(reader); return m; }
    }

    public class NetworkConnection
    {
        const int MaxFrame = 1 << 20;
        static int nextId;
        readonly TcpClient socket;
        readonly NetworkStream stream;
        readonly object sendLock = new object();
        readonly Func<Dictionary<short, NetworkMessageDelegate>> handlers;
        readonly Action lost;
        int closed;
        volatile bool open = true;
        bool closedLocally;

        public int connectionId { get; }
        public bool isConnected => open;

        // handlers: where this side's frames go; lost: run on the main thread once the connection closes.
        internal NetworkConnection(TcpClient socket, Func<Dictionary<short, NetworkMessageDelegate>> handlers, Action lost)
        {
            this.socket = socket; this.handlers = handlers; this.lost = lost;
            socket.NoDelay = true; stream = socket.GetStream();
            connectionId = Interlocked.Increment(ref nextId);
        }

        internal void StartReading() => new Thread(ReadLoop) { IsBackground = true, Name = "net-read-" + connectionId }.Start();

        void ReadLoop()
        {
            try
            {
                var reader = new BinaryReader(stream);
                while (true)
                {
                    int length = reader.ReadInt32();
                    if (length < 2 || length > MaxFrame) throw new InvalidDataException("Bad frame length " + length);
                    var frame = reader.ReadBytes(length);
                    if (frame.Length < length) throw new EndOfStreamException();
                    var payload = new NetworkReader(frame);
                    short type = payload.ReadInt16();
                    NetworkLoop.Enqueue(() => Dispatch(type, payload));
                }
            }
            catch (Exception) { Close(); }
        }

        void Dispatch(short type, NetworkReader payload)
        {
            if (closedLocally) return;
            var table = handlers();
            if (table == null || !table.TryGetValue(type, out var handler) || handler == null) return;
            handler(new NetworkMessage { msgType = type, conn = this, reader = payload });
        }

        public bool Send(short msgType, MessageBase msg)
        {
            if (!open) return false;
            var w = new NetworkWriter(); w.Write(msgType); msg?.Serialize(w);
            var body = w.ToArray();
            if (body.Length > MaxFrame) return false;
            try
            {
                var frame = new byte[4 + body.Length];
                BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length); Buffer.BlockCopy(body, 0, frame, 4, body.Length);
                lock (sendLock) stream.Write(frame, 0, frame.Length);
                return true;
            }
            catch (Exception) { Close(); return false; }
        }

        public void Disconnect() { closedLocally = true; Close(); }

        // Closes once from any thread; the disconnect is raised on the main thread after frames already queued.
        internal void Close()
        {
            if (Interlocked.Exchange(ref closed, 1) != 0) return;
            open = false;
            try { socket.Close(); } catch (Exception) { }
            NetworkLoop.Enqueue(lost);
        }
    }

    public static class NetworkServer
    {
        static TcpListener listener;
        static readonly List<NetworkConnection> live = new List<NetworkConnection>();
        public static bool active { get; private set; }
        public static Dictionary<short, NetworkMessageDelegate> handlers { get; } = new Dictionary<short, NetworkMessageDelegate>();
        public static event Action<NetworkConnection> onConnect;
        public static event Action<NetworkConnection> onDisconnect;

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static void UnregisterHandler(short msgType) => handlers.Remove(msgType);

        /// <summary>Listens on 127.0.0.1 (port 0 picks a free port, e.g. for a single-player host).</summary>
        public static void Listen(int port)
        {
            if (active) throw new InvalidOperationException("The server is already listening");
            NetworkLoop.Attach();
            // UNet listens on every interface and sends over UDP. This stub accepts only
            // connections from the same machine, and over TCP.
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start(); listener = l; active = true;
            new Thread(() => Accept(l)) { IsBackground = true, Name = "net-accept" }.Start();
        }

        static void Accept(TcpListener l)
        {
            try
            {
                while (true)
                {
                    var socket = l.AcceptTcpClient();
                    NetworkConnection conn = null;
                    conn = new NetworkConnection(socket, () => handlers, () => { if (live.Remove(conn)) onDisconnect?.Invoke(conn); });
                    // The connect is queued before any frame of this connection can be.
                    NetworkLoop.Enqueue(() => { if (!conn.isConnected) return; live.Add(conn); onConnect?.Invoke(conn); });
                    conn.StartReading();
                }
            }
            catch (Exception) { }
        }

        public static void SendToAll(short msgType, MessageBase msg) { foreach (var c in live.ToArray()) c.Send(msgType, msg); }

        /// <summary>Stops listening, closes every connection and clears the handlers.</summary>
        public static void Shutdown()
        {
            if (!active) return;
            active = false;
            try { listener?.Stop(); } catch (Exception) { } listener = null;
            foreach (var c in live.ToArray()) { c.Disconnect(); live.Remove(c); onDisconnect?.Invoke(c); }
            handlers.Clear();
        }
    }

    public class NetworkClient
    {
        public Dictionary<short, NetworkMessageDelegate> handlers { get; } = new Dictionary<short, NetworkMessageDelegate>();
        public NetworkConnection connection { get; private set; }
        public bool isConnected => connection != null && connection.isConnected;
        public event Action<NetworkClient> onDisconnect;

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);

        /// <summary>Connects over TCP (synchronously; a refused connection throws).</summary>
        public void Connect(string host, int port)
        {
            if (isConnected) throw new InvalidOperationException("The client is already connected");
            NetworkLoop.Attach();
            var socket = new TcpClient();
            // UNet's Connect returns at once and reports the outcome later through its connect or
            // disconnect message. Here the caller has the result before Connect returns.
            try { socket.Connect(host, port); } catch { socket.Dispose(); throw; }
            var conn = new NetworkConnection(socket, () => handlers, () => onDisconnect?.Invoke(this));
            connection = conn;
            conn.StartReading();
        }

        public void Disconnect() => connection?.Disconnect();
    }

    /// <summary>Dispatches received frames and connection events on the main thread, at the start of each frame.</summary>
    public static class NetworkLoop
    {
        static readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        static NetworkLoop() { StandIn.Engine.BeforeFrame += Poll; }
        internal static void Attach() { }
        internal static void Enqueue(Action action) => queue.Enqueue(action);

        public static void Poll()
        {
            while (queue.TryDequeue(out var action)) try { action(); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
