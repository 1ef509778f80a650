/*
 * Tracks which peers announced this mod with a hello RPC and their protocol, and can reject peers
 * that lack protocol 1. Once a peer is ready, it serializes a snapshot of settings and sends it in
 * numbered chunks. The serialized payload is cached with a transfer id that grows only when the
 * bytes change, and each client records the id it last received. A file watcher, started on the
 * first hello, collects changed .cfg paths from its own thread under a lock. Update, polled
 * repeatedly, waits for quiet, reloads the matching plugin configs, rebuilds, and pushes to
 * clients that lack the current id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace ServerConfigSync;

internal static class ServerSide
{
    // One entry per connected client, dropped automatically when the connection goes away.
    private sealed class ClientInfo
    {
        /// <summary>
        /// Only protocol 1 is accepted for enforcement and sending.
        /// </summary>
        public int Protocol;
        public string Version;
        /// <summary>
        /// Compared with _transferId in Update to skip clients that already have the current
        /// payload.
        /// </summary>
        public int SentTransferId;
    }

    private static readonly ConditionalWeakTable<ZRpc, ClientInfo> Clients =
        new ConditionalWeakTable<ZRpc, ClientInfo>();

    /// <summary>
    /// Cached serialized snapshot, its split chunks, and a counter that Rebuild bumps whenever the
    /// bytes differ.
    /// </summary>
    private static byte[] _payload;
    private static List<byte[]> _chunks;
    private static int _transferId;

    /// <summary>
    /// Guards ChangedFiles and _lastChange, which watcher callbacks write and Update reads.
    /// </summary>
    private static readonly object WatcherLock = new object();
    private static readonly HashSet<string> ChangedFiles =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private static FileSystemWatcher _watcher;
    private static DateTime _lastChange;

    // ---- Registration ------------------------------------------------------

    public static void RegisterPeer(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("ServerConfigSync_Hello", OnHello);
    }

    private static void OnHello(ZRpc rpc, ZPackage pkg)
    {
        // The package is read sequentially, so it must carry the int protocol before the version
        // string.
        var info = new ClientInfo { Protocol = pkg.ReadInt(), Version = pkg.ReadString() };
        // ConditionalWeakTable.Add throws on an existing key, so the entry is removed first and a
        // repeated hello replaces it.
        Clients.Remove(rpc);
        Clients.Add(rpc, info);
        Plugin.Log.LogInfo($"Client {Describe(rpc)} has ServerConfigSync {info.Version} (protocol {info.Protocol})");

        // Later calls return early once a watcher exists.
        StartWatcher();
    }

    // ---- Enforcement -------------------------------------------------------

    public static bool AllowPeer(ZRpc rpc)
    {
        if (!Plugin.RequireClientMod.Value) return true;

        // On a miss, info stays null, which the warning below uses to tell "no hello" apart from
        // "wrong protocol".
        if (Clients.TryGetValue(rpc, out var info) && info.Protocol == 1)
            return true;

        Plugin.Log.LogWarning($"Rejecting {Describe(rpc)}: ServerConfigSync is required on this server " +
                              (info == null ? "and the client does not have it." : $"but the client uses protocol {info.Protocol}."));
        // The peer gets an ErrorVersion status, and the false result tells the caller to refuse
        // it.
        rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
        return false;
    }

    public static void OnPeerInfo(ZRpc rpc)
    {
        var peer = FindPeer(rpc);
        if (peer == null || !peer.IsReady()) return;

        if (!Clients.TryGetValue(rpc, out var info))
        {
            Plugin.Log.LogInfo($"{peer.m_playerName} does not have ServerConfigSync, nothing sent.");
            return;
        }
        if (info.Protocol != 1)
        {
            Plugin.Log.LogWarning($"{peer.m_playerName} uses ServerConfigSync protocol {info.Protocol}, " +
                                  "this server uses 1; nothing sent.");
            return;
        }
        if (!Plugin.ServerEnabled.Value) return;

        // Rebuilding before sending gives a newly ready player current settings; unchanged bytes
        // keep the same transfer id.
        Rebuild();
        Send(rpc);
        Plugin.Log.LogInfo($"Sent settings to {peer.m_playerName} ({_payload.Length} bytes, {_chunks.Count} part(s)).");
    }

    // ---- Payload -----------------------------------------------------------

    // Returns true if the payload changed since the last build.
    public static bool Rebuild()
    {
        var snapshot = SnapshotBuilder.Build();
        var payload = Protocol.Serialize(snapshot);

        // An identical payload leaves _transferId unchanged, so Update finds SentTransferId equal
        // and pushes nothing.
        if (_payload != null && _payload.SequenceEqual(payload)) return false;

        _payload = payload;
        _chunks = Protocol.Split(payload);
        _transferId++;

        foreach (var line in snapshot.Summary)
            Plugin.Log.LogInfo(line);
        return true;
    }

    /// <summary>
    /// Each chunk carries protocol 1, transfer id, index, total count, length and bytes; three
    /// chunks go out as indices 0, 1 and 2 with count 3.
    /// </summary>
    private static void Send(ZRpc rpc)
    {
        for (var i = 0; i < _chunks.Count; i++)
        {
            var pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(_transferId);
            pkg.Write(i);
            pkg.Write(_chunks.Count);
            pkg.Write(_chunks[i].Length);
            pkg.Write(_chunks[i]);
            rpc.Invoke("ServerConfigSync_Data", pkg);
        }
        // Recorded only after every chunk is invoked, and only for peers that sent a hello.
        if (Clients.TryGetValue(rpc, out var info)) info.SentTransferId = _transferId;
    }

    private static ZNetPeer FindPeer(ZRpc rpc)
    {
        var znet = ZNet.instance;
        if (znet == null) return null;
        return znet.GetPeers().FirstOrDefault(p => p.m_rpc == rpc);
    }

    private static string Describe(ZRpc rpc)
    {
        // Host name lookup may throw, and logging falls back to "?".
        try { return rpc.GetSocket().GetHostName(); }
        catch { return "?"; }
    }

    // ---- Live updates ------------------------------------------------------

    private static void StartWatcher()
    {
        // Returns when already watching or when live updates are off.
        if (_watcher != null || !Plugin.LiveUpdates.Value) return;
        try
        {
            // Only .cfg files directly in the config folder are watched.
            _watcher = new FileSystemWatcher(Paths.ConfigPath, "*.cfg")
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
            };
            _watcher.Changed += OnFileEvent;
            _watcher.Created += OnFileEvent;
            _watcher.Renamed += OnFileEvent;
            _watcher.EnableRaisingEvents = true;
            Plugin.Log.LogInfo($"Watching {Paths.ConfigPath} for config changes.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Live updates disabled, cannot watch the config folder: {e.Message}");
            // Disposed and cleared so a later hello can try again.
            _watcher?.Dispose();
            _watcher = null;
        }
    }

    public static void StopWatcher()
    {
        if (_watcher == null) return;
        // Events are switched off before disposal so no callback fires mid-teardown.
        _watcher.EnableRaisingEvents = false;
        _watcher.Dispose();
        _watcher = null;
    }

    /// <summary>
    /// Clearing _payload makes the next Rebuild treat any snapshot as new; _transferId is kept, so
    /// ids keep increasing.
    /// </summary>
    public static void Reset()
    {
        StopWatcher();
        _payload = null;
        _chunks = null;
    }

    private static void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        lock (WatcherLock)
        {
            // The normalized full path matches the paths Update computes from each ConfigFile.
            ChangedFiles.Add(Path.GetFullPath(e.FullPath));
            // Each event pushes the quiet period back.
            _lastChange = DateTime.UtcNow;
        }
    }

    // Debounced so a save done in several writes counts once.
    public static void Update()
    {
        // Events at 0s and 1.5s make an Update at 3s return, since only 1.5s has passed; an Update
        // at 3.6s proceeds. The set is copied and cleared under the lock, and the slow work runs
        // outside it.
        List<string> files;
        lock (WatcherLock)
        {
            if (ChangedFiles.Count == 0) return;
            if (DateTime.UtcNow - _lastChange < TimeSpan.FromSeconds(2)) return;
            files = ChangedFiles.ToList();
            ChangedFiles.Clear();
        }

        // Collected changes are already cleared, so on a non-server they are dropped.
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

        var changed = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
        // A ConfigFile shared by several plugins is reloaded once.
        var reloaded = new HashSet<ConfigFile>();

        foreach (var info in Chainloader.PluginInfos.Values)
        {
            var config = info?.Instance?.Config;
            if (config == null || reloaded.Contains(config) || Plugin.IsCoreConfig(config)) continue;

            string path;
            // A plugin whose path cannot be resolved is skipped.
            try { path = Path.GetFullPath(config.ConfigFilePath); }
            catch { continue; }
            // A file deleted since the event is skipped.
            if (!changed.Contains(path) || !File.Exists(path)) continue;

            try
            {
                config.Reload();
                reloaded.Add(config);
                Plugin.Log.LogInfo($"Reloaded {Path.GetFileName(path)}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not reload {Path.GetFileName(path)}: {e.Message}");
            }
        }

        if (reloaded.Count == 0) return; // changed files we do not know, or the core config itself
        // Players that already have the current payload get nothing, so a reload that leaves it
        // identical pushes nothing.
        Rebuild();
        // The payload is rebuilt even when sending is disabled, so it stays current.
        if (!Plugin.ServerEnabled.Value) return;

        var pushed = 0;
        foreach (var peer in ZNet.instance.GetPeers())
        {
            // Only players that finished connecting, speak protocol 1 and lack this payload receive
            // the push.
            if (peer.IsReady() && Clients.TryGetValue(peer.m_rpc, out var info) && info.Protocol == 1 &&
                info.SentTransferId != _transferId)
            {
                Send(peer.m_rpc);
                pushed++;
            }
        }
        if (pushed > 0)
            Plugin.Log.LogInfo($"Pushed updated settings to {pushed} player(s).");
    }
}
