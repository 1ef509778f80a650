// Stand-in for the game's network and HUD: peers talk over TCP, each RPC call is one ZPackage.
// It does the game's part of a connection and no more.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

public interface ISocket
{
    string GetHostName();
    void Send(ZPackage pkg);
    void Close();
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);

    // Length first, then the bytes.
    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();

    // Reads count raw bytes; the length that Write(byte[]) put before them is read by the caller.
    public byte[] ReadByteArray(int count)
    {
        var data = m_reader.ReadBytes(count);
        if (data.Length != count) throw new EndOfStreamException();
        return data;
    }
}

public class ZRpc(ISocket socket)
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();

    public ISocket GetSocket() => socket;

    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name] = (rpc, pkg) => f(rpc, (T)Read(pkg, typeof(T)));

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        // The method goes out by name in this stub; the game's ZRpc sends the name's stable hash
        // instead.
        pkg.Write(method);
        foreach (var parameter in parameters)
        {
            switch (parameter)
            {
                case int i: pkg.Write(i); break;
                case string s: pkg.Write(s); break;
                case ZPackage p: pkg.Write(p.GetArray()); break;
                default: throw new ArgumentException($"Cannot send a {parameter?.GetType().Name}");
            }
        }
        socket.Send(pkg);
    }

    // Calls the handler registered under the package's name; unknown names are dropped.
    public void HandlePackage(ZPackage pkg)
    {
        if (m_functions.TryGetValue(pkg.ReadString(), out var f)) f(this, pkg);
    }

    private static object Read(ZPackage pkg, Type type) =>
        type == typeof(int) ? pkg.ReadInt()
        : type == typeof(string) ? pkg.ReadString()
        : new ZPackage(pkg.ReadByteArray(pkg.ReadInt()));
}

public class ZNetPeer(ISocket socket)
{
    public ZRpc m_rpc = new ZRpc(socket);
    public ISocket m_socket = socket;
    public string m_playerName = "";
    internal bool m_ready;

    public bool IsReady() => m_ready;
}

public class ZNet
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected
    }

    public static ZNet instance;

    private readonly bool m_isServer;
    private readonly string m_playerName;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private TcpListener m_listener;

    public ZNet(bool isServer, string playerName)
    {
        m_isServer = isServer;
        m_playerName = playerName;
        instance = this;
    }

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    public void Listen(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        Console.WriteLine($"Server listening on port {port}");
    }

    public void Connect(string host, int port) => AddPeer(new ZSocket(new TcpClient(host, port)));

    public void AddPeer(ISocket socket)
    {
        var peer = new ZNetPeer(socket);
        m_peers.Add(peer);
        OnNewConnection(peer);
    }

    // Accepts new connections, then runs what each peer sent; called once a frame.
    public void Update()
    {
        while (m_listener != null && m_listener.Pending()) AddPeer(new ZSocket(m_listener.AcceptTcpClient()));
        foreach (var peer in m_peers.ToList())
        {
            var socket = (ZSocket)peer.m_socket;
            while (m_peers.Contains(peer) && socket.TryReceive(out var pkg)) peer.m_rpc.HandlePackage(pkg);
            if (socket.IsConnected() || !m_peers.Remove(peer)) continue;
            socket.Close();
            Console.WriteLine(m_isServer ? $"Connection from {socket.GetHostName()} closed" : "Disconnected from the server");
            if (!m_isServer) Shutdown();
        }
    }

    // The game's RPCs; a client asks for the handshake and sends its PeerInfo after the answer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (m_isServer)
        {
            peer.m_rpc.Register<int>("ServerHandshake", (rpc, _) => rpc.Invoke("ClientHandshake", 0));
            return;
        }
        peer.m_rpc.Register<int>("ClientHandshake", (rpc, _) =>
        {
            // PeerInfo here carries only the player name, and the server checks no version or
            // password, unlike the game's PeerInfo exchange.
            var info = new ZPackage();
            info.Write(m_playerName);
            rpc.Invoke("PeerInfo", info);
        });
        peer.m_rpc.Register<int>("Error", RPC_Error);
        peer.m_rpc.Invoke("ServerHandshake", 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        var peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_playerName = pkg.ReadString();
        peer.m_ready = true;
        if (m_isServer)
        {
            Console.WriteLine($"{peer.m_playerName} joined from {peer.m_socket.GetHostName()}");
            var info = new ZPackage();
            info.Write(m_playerName);
            rpc.Invoke("PeerInfo", info);
            return;
        }
        Player.m_localPlayer = new Player();
        MessageHud.instance = new MessageHud();
        Console.WriteLine($"Connected to {peer.m_playerName} at {peer.m_socket.GetHostName()} as {m_playerName}");
    }

    private void RPC_Error(ZRpc rpc, int status)
    {
        Console.WriteLine($"Connection failed: {(ConnectionStatus)status}");
        Shutdown();
    }

    // Closes every connection; on a client this is the way back to the menu.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (var peer in m_peers) peer.m_socket.Close();
        m_peers.Clear();
        m_listener?.Stop();
        if (!m_isServer)
        {
            Player.m_localPlayer = null;
            MessageHud.instance = null;
        }
        if (instance == this) instance = null;
    }
}

// A TCP connection: a reader thread queues each framed package for the game thread.
internal sealed class ZSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly string m_hostName;
    private readonly ConcurrentQueue<ZPackage> m_received = new ConcurrentQueue<ZPackage>();
    private volatile bool m_connected = true;

    public ZSocket(TcpClient client)
    {
        m_client = client;
        m_stream = client.GetStream();
        var address = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
        m_hostName = (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    public string GetHostName() => m_hostName;

    public bool IsConnected() => m_connected || !m_received.IsEmpty;

    public bool TryReceive(out ZPackage pkg) => m_received.TryDequeue(out pkg);

    public void Send(ZPackage pkg)
    {
        var data = pkg.GetArray();
        try
        {
            m_stream.Write(BitConverter.GetBytes(data.Length));
            m_stream.Write(data);
        }
        catch (Exception)
        {
            m_connected = false;
        }
    }

    public void Close() => m_client.Close();

    private void ReadLoop()
    {
        try
        {
            var reader = new BinaryReader(m_stream);
            while (true) m_received.Enqueue(new ZPackage(reader.ReadBytes(reader.ReadInt32())));
        }
        catch (Exception)
        {
            // The connection is closed.
        }
        m_connected = false;
    }
}

public class Character
{
    // Prints the line as the HUD would show it.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0) => Console.WriteLine($"[HUD {type}] {msg}");
}

public class Player : Character
{
    public static Player m_localPlayer;
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;
}
