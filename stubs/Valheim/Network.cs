/*
 * Stand-in for the game's networking (ZNet, ZRoutedRpc, ZPackage, ZSocket, ZRpc, ZNetPeer),
 * written for this plugin: plain TCP on loopback only. A world host listens on
 * 127.0.0.1:ZNet.ListenPort; a client connects, sends its peer info (uid and player name) and
 * waits for the host's reply (the host's uid and whether the client is an admin). Every frame on
 * the wire is [int length][bytes]; the bytes are a ZPackage starting with a message kind.
 * Background threads only accept connections and read frames into queues; everything else,
 * routed-call handlers included, runs on the main thread from ZNet.Update.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using UnityEngine;

/// <summary>
/// SetServer and SetServerHost only set static flags: the role is read in ZNet.Awake, which also
/// creates the ZRoutedRpc singleton, and the join target in Start. So both must run before the ZNet
/// component wakes. A routed call is encoded into a ZPackage, parked in the outbox, and on the next
/// ZNet.Update either handled locally or framed as MsgRouted to peers. Incoming frames go the
/// reverse way, through Dispatch and HandleIncoming to Handle, which reads arguments in the
/// registered order. The server overwrites the sender with the connection's uid and forwards calls
/// addressed to other peers.
/// </summary>
public enum OnlineBackendType { Steamworks, PlayFab, CustomSocket, None }

/// <summary>A growable little-endian byte buffer with one read/write position.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] ReadByteArray()
    {
        int length = ReadInt();
        if (length < 0 || length > m_stream.Length - m_stream.Position)
            throw new EndOfStreamException("ZPackage: byte array runs past the end of the package");
        return m_reader.ReadBytes(length);
    }

    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;
    public void SetPos(int pos) => m_stream.Position = pos;
}

public interface ISocket
{
    string GetHostName();
    bool IsConnected();
    void Send(ZPackage pkg);
    void Close();
}

/// <summary>A TCP connection; a background thread reads whole frames into a queue.</summary>
public class ZSocket : ISocket
{
    private const int MaxFrameSize = 64 * 1024 * 1024;
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly object m_sendLock = new object();
    private readonly ConcurrentQueue<ZPackage> m_received = new ConcurrentQueue<ZPackage>();
    private volatile bool m_connected = true;
    private volatile string m_hostName = "";

    public ZSocket(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        new Thread(ReadLoop) { IsBackground = true, Name = "ZSocket reader" }.Start();
    }

    public string GetHostName() => m_hostName;
    internal void SetHostName(string name) => m_hostName = name ?? "";
    public bool IsConnected() => m_connected;

    public void Send(ZPackage pkg)
    {
        if (!m_connected || pkg == null) return;
        byte[] data = pkg.GetArray();
        var frame = new byte[4 + data.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, data.Length);
        Buffer.BlockCopy(data, 0, frame, 4, data.Length);
        try
        {
            lock (m_sendLock) m_stream.Write(frame, 0, frame.Length);
        }
        catch (Exception)
        {
            Close();
        }
    }

    public bool TryReceive(out ZPackage pkg) => m_received.TryDequeue(out pkg);

    /// <summary>Blocks until a frame arrives, the socket closes, or the timeout passes.</summary>
    internal bool WaitReceive(out ZPackage pkg, int timeoutMs)
    {
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            bool open = m_connected;
            if (m_received.TryDequeue(out pkg)) return true;
            if (!open || DateTime.UtcNow >= deadline) return false;
            Thread.Sleep(5);
        }
    }

    public void Close()
    {
        m_connected = false;
        try { m_client.Close(); } catch (Exception) { }
    }

    private void ReadLoop()
    {
        try
        {
            var header = new byte[4];
            while (m_connected)
            {
                m_stream.ReadExactly(header, 0, 4);
                int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                if (length < 0 || length > MaxFrameSize) break;
                var data = new byte[length];
                m_stream.ReadExactly(data, 0, length);
                m_received.Enqueue(new ZPackage(data));
            }
        }
        catch (Exception)
        {
            // End of stream or the socket was closed.
        }
        // Set only after the last frame is queued, so a reader that sees "closed" and then drains
        // the queue has every frame.
        m_connected = false;
    }
}

public class ZRpc
{
    private readonly ISocket m_socket;
    public ZRpc(ISocket socket) { m_socket = socket; }
    public ISocket GetSocket() => m_socket;
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName;
}

/// <summary>
/// Calls by name between peers. Invoking only queues the call (any thread may invoke); ZNet.Update
/// routes queued and received calls and runs handlers on the main thread.
/// </summary>
public class ZRoutedRpc
{
    private static ZRoutedRpc s_instance;
    public static ZRoutedRpc instance => s_instance;

    private sealed class Handler
    {
        public Type[] m_types;
        public Action<long, object[]> m_call;
    }

    private sealed class Message
    {
        public long m_sender;
        public long m_target;
        public bool m_toServer;
        public string m_method;
        public byte[] m_args;
    }

    private readonly bool m_server;
    private readonly Dictionary<string, Handler> m_handlers = new Dictionary<string, Handler>();
    private readonly ConcurrentQueue<Message> m_outbox = new ConcurrentQueue<Message>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        s_instance = this;
    }

    internal static void ClearInstance() => s_instance = null;

    /// <summary>
    /// Handlers take at most two arguments in this stub; the game's ZRoutedRpc also offers
    /// overloads with three and four.
    /// </summary>
    public void Register(string name, Action<long> f) =>
        Add(name, Type.EmptyTypes, (sender, args) => f(sender));

    public void Register<T>(string name, Action<long, T> f) =>
        Add(name, new[] { typeof(T) }, (sender, args) => f(sender, (T)args[0]));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        Add(name, new[] { typeof(T), typeof(U) }, (sender, args) => f(sender, (T)args[0], (U)args[1]));

    /// <summary>Calls the method on the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        Enqueue(0L, true, methodName, parameters);

    /// <summary>Calls the method on one peer, or on everybody when the target is 0.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        Enqueue(targetPeerID, false, methodName, parameters);

    private void Add(string name, Type[] types, Action<long, object[]> call)
    {
        if (name == null) throw new ArgumentNullException(nameof(name));
        foreach (var t in types)
            if (!IsSupported(t)) throw new ArgumentException("ZRoutedRpc: unsupported parameter type " + t.Name);
        m_handlers[name] = new Handler { m_types = types, m_call = call };
    }

    /// <summary>
    /// Only these six types can be sent or received here; the game's routed calls also carry
    /// Vector3, Quaternion, ZDOID and others, which make Register and InvokeRoutedRPC throw in this
    /// stub.
    /// </summary>
    private static bool IsSupported(Type t) =>
        t == typeof(int) || t == typeof(long) || t == typeof(bool) || t == typeof(float) ||
        t == typeof(string) || t == typeof(ZPackage);

    private void Enqueue(long target, bool toServer, string methodName, object[] parameters)
    {
        if (methodName == null) throw new ArgumentNullException(nameof(methodName));
        var args = new ZPackage();
        foreach (var p in parameters ?? Array.Empty<object>())
        {
            switch (p)
            {
                case int v: args.Write(v); break;
                case long v: args.Write(v); break;
                case bool v: args.Write(v); break;
                case float v: args.Write(v); break;
                case string v: args.Write(v); break;
                case ZPackage v: args.Write(v); break;
                default:
                    throw new ArgumentException("ZRoutedRpc: unsupported argument " + (p == null ? "null" : p.GetType().Name));
            }
        }
        m_outbox.Enqueue(new Message
        {
            m_sender = ZNet.GetUID(), m_target = target, m_toServer = toServer,
            m_method = methodName, m_args = args.GetArray(),
        });
    }

    /// <summary>Routes the calls queued so far (main thread, from ZNet.Update).</summary>
    internal void Update(ZNet net)
    {
        for (int n = m_outbox.Count; n > 0 && m_outbox.TryDequeue(out var msg); n--)
        {
            if (msg.m_toServer)
            {
                msg.m_target = m_server ? ZNet.GetUID() : net.GetServerPeerID();
                if (msg.m_target == 0) continue; // a client that is not connected
            }
            Route(net, msg, null);
        }
    }

    /// <summary>A routed call received from a peer (main thread, from ZNet.Update).</summary>
    internal void HandleIncoming(ZNet net, ZNetPeer from, ZPackage pkg)
    {
        var msg = new Message
        {
            m_sender = pkg.ReadLong(), m_target = pkg.ReadLong(),
            m_method = pkg.ReadString(), m_args = pkg.ReadByteArray(),
        };
        // The server knows who sent it: the peer on that connection.
        if (m_server) msg.m_sender = from.m_uid;
        Route(net, msg, from);
    }

    private void Route(ZNet net, Message msg, ZNetPeer from)
    {
        long self = ZNet.GetUID();
        if (!m_server)
        {
            // From the server, or addressed to this client: handle here.
            if (from != null || msg.m_target == self)
            {
                Handle(msg);
                return;
            }
            if (msg.m_target == 0) Handle(msg);
            // A client's only peer is the server, which routes it further.
            foreach (var peer in net.GetPeers()) Send(peer, msg);
            return;
        }
        if (msg.m_target == 0)
        {
            Handle(msg);
            foreach (var peer in net.GetPeers())
                if (peer != from) Send(peer, msg);
        }
        else if (msg.m_target == self)
        {
            Handle(msg);
        }
        else
        {
            var peer = net.GetPeer(msg.m_target);
            if (peer != null && peer != from) Send(peer, msg);
        }
    }

    private static void Send(ZNetPeer peer, Message msg)
    {
        var pkg = new ZPackage();
        pkg.Write(ZNet.MsgRouted);
        pkg.Write(msg.m_sender);
        pkg.Write(msg.m_target);
        pkg.Write(msg.m_method);
        pkg.Write(msg.m_args);
        peer.m_socket?.Send(pkg);
    }

    private void Handle(Message msg)
    {
        if (!m_handlers.TryGetValue(msg.m_method, out var handler)) return;
        var args = new object[handler.m_types.Length];
        try
        {
            var pkg = new ZPackage(msg.m_args);
            for (int i = 0; i < args.Length; i++)
            {
                Type t = handler.m_types[i];
                if (t == typeof(int)) args[i] = pkg.ReadInt();
                else if (t == typeof(long)) args[i] = pkg.ReadLong();
                else if (t == typeof(bool)) args[i] = pkg.ReadBool();
                else if (t == typeof(float)) args[i] = pkg.ReadSingle();
                else if (t == typeof(string)) args[i] = pkg.ReadString();
                else args[i] = pkg.ReadPackage();
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"ZRoutedRpc: bad arguments for {msg.m_method}: {e.Message}");
            return;
        }
        try
        {
            handler.m_call(msg.m_sender, args);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }
}

/// <summary>The network session of a world: host or client.</summary>
public class ZNet : MonoBehaviour
{
    internal const int MsgPeerInfo = 1;
    internal const int MsgPeerInfoReply = 2;
    internal const int MsgRouted = 3;

    private static ZNet m_instance;
    public static ZNet instance => m_instance;
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.Steamworks;
    /// <summary>The port a server listens on (127.0.0.1 only).</summary>
    public static int ListenPort = 2456;

    private static bool s_startAsServer;
    private static string s_joinHost;
    private static int s_joinPort;

    private bool m_isServer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<ZRpc> m_connections = new List<ZRpc>();
    private readonly ConcurrentQueue<ZSocket> m_accepted = new ConcurrentQueue<ZSocket>();
    private readonly object m_acceptLock = new object();
    private bool m_stopped;
    private TcpListener m_listener;
    private long m_serverUid;
    private bool m_isAdmin;

    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        // Only the server flag is kept; openServer, publicServer, serverName, password and world
        // are ignored in this stub, while the game's ZNet stores them for the session.
        s_startAsServer = server;
    }

    public static void ResetServerHost()
    {
        s_joinHost = null;
        s_joinPort = 0;
    }

    /// <summary>The server a client joins. Setting a join target makes the next session a client.</summary>
    public static void SetServerHost(string host, int port, OnlineBackendType backend)
    {
        s_joinHost = host;
        s_joinPort = port;
        m_onlineBackend = backend;
        s_startAsServer = false;
    }

    private void Awake()
    {
        m_instance = this;
        m_isServer = s_startAsServer;
        new ZDOMan(256);
        new ZRoutedRpc(m_isServer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (m_isServer) StartServer();
        else ConnectToServer();
    }

    private void StartServer()
    {
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, ListenPort);
            listener.Start();
            m_listener = listener;
            new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "ZNet accept" }.Start();
            Debug.Log($"ZNet: listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        }
        catch (Exception e)
        {
            m_listener = null;
            Debug.Log($"ZNet: could not listen on 127.0.0.1:{ListenPort}: {e.Message}");
        }
    }

    // Background thread: only accepts and queues.
    private void AcceptLoop(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var socket = new ZSocket(listener.AcceptTcpClient());
                lock (m_acceptLock)
                {
                    if (m_stopped)
                    {
                        socket.Close();
                        return;
                    }
                    m_accepted.Enqueue(socket);
                }
            }
        }
        catch (Exception)
        {
            // The listener was stopped.
        }
    }

    private void ConnectToServer()
    {
        if (string.IsNullOrEmpty(s_joinHost))
        {
            Debug.Log("ZNet: no server to join; staying unconnected");
            return;
        }
        IPAddress address;
        if (string.Equals(s_joinHost, "localhost", StringComparison.OrdinalIgnoreCase))
            address = IPAddress.Loopback;
        else if (!IPAddress.TryParse(s_joinHost, out address) || address.AddressFamily != AddressFamily.InterNetwork || !IPAddress.IsLoopback(address))
        {
            Debug.Log($"ZNet: could not connect to {s_joinHost}:{s_joinPort}: only 127.0.0.1 is supported");
            return;
        }

        ZSocket socket = null;
        try
        {
            var client = new TcpClient(AddressFamily.InterNetwork);
            client.Connect(address, s_joinPort);
            socket = new ZSocket(client);
            socket.SetHostName(s_joinHost);
            string name = Game.PlayerName ?? "Player";
            var info = new ZPackage();
            info.Write(MsgPeerInfo);
            info.Write(GetUID());
            info.Write(name);
            socket.Send(info);
            if (!socket.WaitReceive(out var reply, 10000))
                throw new TimeoutException("no reply from the server");
            if (reply.ReadInt() != MsgPeerInfoReply)
                throw new InvalidDataException("unexpected first message from the server");
            m_serverUid = reply.ReadLong();
            m_isAdmin = reply.ReadBool();
            var rpc = new ZRpc(socket);
            m_connections.Add(rpc);
            m_peers.Add(new ZNetPeer { m_rpc = rpc, m_socket = socket, m_uid = m_serverUid, m_playerName = s_joinHost });
            Debug.Log($"ZNet: connected to {s_joinHost}:{s_joinPort} as {name} (server {m_serverUid}, admin {m_isAdmin})");
        }
        catch (Exception e)
        {
            socket?.Close();
            m_serverUid = 0;
            m_isAdmin = false;
            Debug.Log($"ZNet: could not connect to {s_joinHost}:{s_joinPort}: {e.Message}");
        }
    }

    private void Update()
    {
        while (m_accepted.TryDequeue(out var accepted)) m_connections.Add(new ZRpc(accepted));

        foreach (var rpc in m_connections.ToArray())
        {
            ISocket socket = rpc.GetSocket();
            bool closed = !socket.IsConnected();
            if (socket is ZSocket zsocket)
                while (zsocket.TryReceive(out var pkg)) Dispatch(rpc, pkg);
            if (closed) Disconnect(rpc);
        }

        ZRoutedRpc.instance?.Update(this);
    }

    private void Dispatch(ZRpc rpc, ZPackage pkg)
    {
        try
        {
            int kind = pkg.ReadInt();
            if (kind == MsgPeerInfo)
            {
                if (m_isServer) RPC_PeerInfo(rpc, pkg);
            }
            else if (kind == MsgRouted)
            {
                var peer = GetPeer(rpc);
                if (peer != null) ZRoutedRpc.instance?.HandleIncoming(this, peer, pkg);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("ZNet: dropped a bad message: " + e.Message);
        }
    }

    private void Disconnect(ZRpc rpc)
    {
        m_connections.Remove(rpc);
        rpc.GetSocket().Close();
        var peer = GetPeer(rpc);
        if (peer == null) return;
        m_peers.Remove(peer);
        if (!m_isServer)
        {
            m_serverUid = 0;
            m_isAdmin = false;
        }
        Debug.Log($"Peer {peer.m_uid} ({peer.m_playerName}) disconnected");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        if (!m_isServer || GetPeer(rpc) != null) return;
        long uid = pkg.ReadLong();
        string name = pkg.ReadString();
        ISocket socket = rpc.GetSocket();
        (socket as ZSocket)?.SetHostName(name);
        m_peers.Add(new ZNetPeer { m_rpc = rpc, m_socket = socket, m_uid = uid, m_playerName = name });
        var reply = new ZPackage();
        reply.Write(MsgPeerInfoReply);
        reply.Write(GetUID());
        reply.Write(IsAdmin(name));
        socket.Send(reply);
        Debug.Log($"Peer {uid} ({name}) connected");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        lock (m_acceptLock) m_stopped = true;
        try { m_listener?.Stop(); } catch (Exception) { }
        m_listener = null;
        while (m_accepted.TryDequeue(out var pending)) pending.Close();
        foreach (var rpc in m_connections) rpc.GetSocket().Close();
        m_connections.Clear();
        m_peers.Clear();
        ZRoutedRpc.ClearInstance();
        ZDOMan.instance?.ShutDown();
        if (ReferenceEquals(m_instance, this)) m_instance = null;
    }

    public bool IsServer() => m_isServer;
    public static long GetUID() => ZDOMan.GetSessionID();
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    private ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);
    /// <summary>
    /// Returns a copy, so callers may add or remove entries without touching the session; the
    /// game's ZNet hands out its own list.
    /// </summary>
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_isAdmin;
    public long GetServerPeerID() => m_isServer ? GetUID() : m_serverUid;

    /// <summary>Whether the name is listed in adminlist.txt in the current directory.</summary>
    public bool IsAdmin(string hostName)
    {
        if (string.IsNullOrWhiteSpace(hostName)) return false;
        // Rereads the file from the current directory on every call and compares trimmed names
        // case-insensitively, so " Viking " matches "viking". The game's ZNet instead checks an
        // admin list it loads from its save folder.
        string path = Path.Combine(Directory.GetCurrentDirectory(), "adminlist.txt");
        try
        {
            if (!File.Exists(path)) return false;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("//")) continue;
                if (string.Equals(line, hostName.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        catch (IOException)
        {
        }
        return false;
    }
}
