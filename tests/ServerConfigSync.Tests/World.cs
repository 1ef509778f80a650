/*
 * Builds one process-wide test world: two small test mods, emitted mods that carry sync marker
 * types, and an in-memory wire that joins a server ZNet to a client ZNet. The static constructor
 * loads the plug-in and the server copies of the mods through the Chainloader. The client copies
 * are woken directly, and ClientSide.ResolveConfig is pointed at their config files. Fresh resets
 * connections, settings and known values before each test. Link delivers queued packages in turn,
 * setting ZNet.instance to the receiving side each time, because the code under test reads that
 * global.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServerConfigSync.Tests;

[BepInPlugin("test.listening", "Listening", "1.0")]
public class ListeningTestMod : BaseUnityPlugin
{
    public ConfigEntry<int> Level, AdminLevel;
    public ConfigEntry<string> Motto;
    public ConfigEntry<KeyCode> Hotkey;

    private void Awake()
    {
        Level = Config.Bind("General", "Level", 1, "");
        Motto = Config.Bind("General", "Motto", "", "");
        AdminLevel = Config.Bind("General", "AdminLevel", 1, new ConfigDescription("", World.JotunnTag(true)));
        Hotkey = Config.Bind("Keys", "Open", KeyCode.F1, "");
        // The empty handler exists only so the mod counts as listening for changes.
        Config.SettingChanged += (_, _) => { };
    }
}

[BepInPlugin("test.startup", "Startup", "1.0")]
public class StartupTestMod : BaseUnityPlugin
{
    public ConfigEntry<float> Speed;
    public ConfigEntry<string> Webhook;

    private void Awake()
    {
        Speed = Config.Bind("General", "Speed", 1f, "");
        Webhook = Config.Bind("Notify", "Webhook", "", "");
    }
}

// The plug-in and the test mods loaded once, as the host loads them; the client's copies of the
// mods have their own files in another folder.
internal static class World
{
    /// <summary>
    /// A fresh folder per run keeps config files from earlier runs out of the tests.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "scs-" + Guid.NewGuid().ToString("N"));
    public static readonly ListeningTestMod ServerListening, ClientListening;
    public static readonly StartupTestMod ServerStartup, ClientStartup;
    public static readonly BaseUnityPlugin SyncPlugin;
    /// <summary>
    /// Console output is captured here so tests can search the plug-in's log lines.
    /// </summary>
    private static readonly StringWriter Output = new StringWriter();
    /// <summary>
    /// The emitted tag type is cached so every tag shares one type.
    /// </summary>
    private static Type _jotunnTag;

    static World()
    {
        Console.SetOut(Output);
        // The client copies are woken before the second Initialize, so they are made while the
        // client folder is current. They are never loaded through the Chainloader.
        Chainloader.Initialize(Path.Combine(Root, "client"));
        ClientListening = Wake<ListeningTestMod>();
        ClientStartup = Wake<StartupTestMod>();
        Chainloader.Initialize(Path.Combine(Root, "server"));
        Chainloader.Load(typeof(Plugin).Assembly);
        // Loading the test assembly creates the server copies of both test mods.
        Chainloader.Load(typeof(World).Assembly);
        Chainloader.Load(EmitMod("test.serversync", "ServerSync.ConfigSync"));
        Chainloader.Load(EmitMod("test.ownsync", "MyConfigSyncer"));
        SyncPlugin = Chainloader.PluginInfos["Pelvotix.ServerConfigSync"].Instance;
        ServerListening = (ListeningTestMod)Chainloader.PluginInfos["test.listening"].Instance;
        ServerStartup = (StartupTestMod)Chainloader.PluginInfos["test.startup"].Instance;
        // Any other GUID resolves to null.
        ClientSide.ResolveConfig = guid => guid == "test.listening" ? ClientListening.Config
            : guid == "test.startup" ? ClientStartup.Config : null;
    }

    // Every test starts disconnected, with the default settings and known own and server values.
    public static void Fresh()
    {
        // Making and shutting down a ZNet of each role leaves neither side connected.
        new ZNet(false, "").Shutdown();
        new ZNet(true, "").Shutdown();
        Plugin.ServerEnabled.Value = Plugin.AcceptServerConfig.Value = true;
        Plugin.RequireClientMod.Value = Plugin.LiveUpdates.Value = false;
        Plugin.Mode.Value = SyncMode.All;
        Plugin.PluginList.Value = "";
        Set(ServerListening, 5, "server", KeyCode.F2);
        Set(ClientListening, 1, "mine", KeyCode.F1);
        (ServerStartup.Speed.Value, ServerStartup.Webhook.Value) = (2f, "https://hooks.example.invalid/server");
        (ClientStartup.Speed.Value, ClientStartup.Webhook.Value) = (1f, "https://hooks.example.invalid/mine");
        // Reset output is discarded so each test reads only its own lines.
        TakeOutput();
    }

    public static string TakeOutput()
    {
        var text = Output.ToString();
        // The buffer is cleared after reading, so each call returns only output since the previous
        // call.
        Output.GetStringBuilder().Clear();
        return text;
    }

    public static string FileValue(ConfigFile file, string key) =>
        File.ReadAllLines(file.ConfigFilePath).First(l => l.StartsWith(key + " =")).Split('=', 2)[1].Trim();

    public static object JotunnTag(bool adminOnly)
    {
        if (_jotunnTag == null)
        {
            var type = Module("Jotunn").DefineType("ConfigurationManagerAttributes", TypeAttributes.Public);
            type.DefineField("IsAdminOnly", typeof(bool), FieldAttributes.Public);
            _jotunnTag = type.CreateType();
        }
        var tag = Activator.CreateInstance(_jotunnTag);
        _jotunnTag.GetField("IsAdminOnly").SetValue(tag, adminOnly);
        return tag;
    }

    // A mod in an assembly of its own that also holds a type of the given name.
    public static Assembly EmitMod(string guid, string typeName)
    {
        var module = Module(guid);
        module.DefineType(typeName, TypeAttributes.Public).CreateType();
        var plugin = module.DefineType("Mod", TypeAttributes.Public, typeof(BaseUnityPlugin));
        // The first BepInPlugin constructor is assumed to take GUID, name and version, so the GUID
        // doubles as the name.
        plugin.SetCustomAttribute(new CustomAttributeBuilder(typeof(BepInPlugin).GetConstructors()[0], new object[] { guid, guid, "1.0" }));
        // A public default constructor lets the loader create the mod.
        plugin.DefineDefaultConstructor(MethodAttributes.Public);
        plugin.CreateType();
        return module.Assembly;
    }

    private static ModuleBuilder Module(string name) =>
        AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Run).DefineDynamicModule(name);

    private static T Wake<T>() where T : BaseUnityPlugin
    {
        var mod = Activator.CreateInstance<T>();
        // The mod is not loaded by the Chainloader, so Awake is sent by hand to bind its entries.
        mod.SendMessage("Awake");
        return mod;
    }

    private static void Set(ListeningTestMod mod, int level, string motto, KeyCode hotkey) =>
        (mod.Level.Value, mod.AdminLevel.Value, mod.Motto.Value, mod.Hotkey.Value) = (level, level, motto, hotkey);
}

// A connection that carries each package as the TCP one does, delivered when Pump is called.
internal sealed class Wire : ISocket
{
    /// <summary>
    /// Each package is kept as raw bytes until it is delivered.
    /// </summary>
    public readonly Queue<byte[]> Sent = new Queue<byte[]>();

    public string GetHostName() => "test peer";
    public void Send(ZPackage pkg) => Sent.Enqueue(pkg.GetArray());
    public void Close() { }

    /// <summary>
    /// Reads the first string of each queued package.
    /// </summary>
    public List<string> Names() => Sent.Select(d => new ZPackage(d).ReadString()).ToList();

    // Runs one call on the receiving side as if it came over a connection.
    public static void Call(ZRpc to, string method, params object[] args)
    {
        // A throwaway wire captures the encoded call, which is then handed straight to the
        // receiver.
        var wire = new Wire();
        new ZRpc(wire).Invoke(method, args);
        to.HandlePackage(new ZPackage(wire.Sent.Dequeue()));
    }
}

// A server and a client in one process, each ZNet.instance in its turn, as on two machines.
internal sealed class Link
{
    public readonly ZNet Server = new ZNet(true, "Server");
    public readonly ZNet Client = new ZNet(false, "Tester");
    public readonly Wire ToClient = new Wire(), ToServer = new Wire();

    public Link()
    {
        // ToClient carries what the server sends and ToServer what the client sends.
        Server.AddPeer(ToClient);
        Client.AddPeer(ToServer);
        Pump();
    }

    public void Pump()
    {
        // Handling a package may queue replies in either direction, so this loops until both
        // queues are empty.
        while (ToServer.Sent.Count + ToClient.Sent.Count > 0)
        {
            Deliver(ToServer, Server);
            Deliver(ToClient, Client);
        }
    }

    // Runs the server's frames until it has handled a changed .cfg, then delivers what it sent.
    public string RunServerUntilReloaded()
    {
        ZNet.instance = Server;
        var output = "";
        // The server notices the changed file only after some time passes, so Update is polled
        // every 100 ms for at most 15 seconds, collecting output until "Reloaded" appears.
        for (var deadline = DateTime.UtcNow.AddSeconds(15); !output.Contains("Reloaded") && DateTime.UtcNow < deadline; Thread.Sleep(100))
        {
            World.SyncPlugin.SendMessage("Update");
            output += World.TakeOutput();
        }
        Pump();
        return output;
    }

    private static void Deliver(Wire wire, ZNet to)
    {
        // The receiver becomes ZNet.instance before handling, and every package goes to its first
        // peer.
        ZNet.instance = to;
        while (wire.Sent.Count > 0 && to.GetPeers().Count > 0)
            to.GetPeers()[0].m_rpc.HandlePackage(new ZPackage(wire.Sent.Dequeue()));
    }
}
