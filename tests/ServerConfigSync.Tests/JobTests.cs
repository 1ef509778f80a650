/*
 * xUnit creates a new JobTests for each test, so the constructor's World.Fresh() runs before every
 * test. Each test then plays a server, a client or both through ZNet, Wire and Link, and checks
 * setting values, log output and the names of what was sent. Together they pin down the join
 * handshake, which settings travel, live pushes after a reload and splitting into parts. They also
 * cover how the client's own values stay on disk and come back on leaving.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ServerConfigSync.Tests;

public class JobTests
{
    /// <summary>
    /// Read once for the whole class, not once per test.
    /// </summary>
    private static readonly ListeningTestMod Own = World.ClientListening;

    public JobTests() => World.Fresh();

    [Fact]
    public void Start_BindsSettingsInItsOwnFileAndPatches()
    {
        var file = File.ReadAllText(Path.Combine(Paths.ConfigPath, "Pelvotix.ServerConfigSync.cfg"));
        Assert.Contains("AcceptServerConfig = true", file);
        Assert.Contains("Mode = All", file);
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        // Sorted by name, so the order in which Harmony reports the patched methods does not
        // matter.
        Assert.Equal(new[] { "ConfigFile.Reload", "ConfigFile.Save", "ZNet.OnNewConnection", "ZNet.RPC_PeerInfo", "ZNet.Shutdown" },
            patched.OrderBy(n => n));
    }

    [Fact]
    public void Server_RecordsHello()
    {
        var server = new ZNet(true, "Server");
        server.AddPeer(new Wire());
        var hello = new ZPackage();
        // A hello is a protocol number followed by the client's version string.
        hello.Write(1);
        hello.Write("9.9");
        Wire.Call(server.GetPeers()[0].m_rpc, "ServerConfigSync_Hello", hello);
        Assert.Contains("test peer has ServerConfigSync 9.9 (protocol 1)", World.TakeOutput());
    }

    /// <summary>
    /// A peer is refused only when RequireClientMod is on and no hello with protocol 1 arrived. No
    /// hello or protocol 2 is refused and protocol 1 is admitted; with the option off, even a peer
    /// with no hello gets in.
    /// </summary>
    [Theory]
    [InlineData(0, true, false)]
    [InlineData(2, true, false)]
    [InlineData(1, true, true)]
    [InlineData(0, false, true)]
    public void Server_RequireClientMod_TurnsAwayWithoutHello(int helloProtocol, bool required, bool admitted)
    {
        Plugin.RequireClientMod.Value = required;
        var server = new ZNet(true, "Server");
        var wire = new Wire();
        server.AddPeer(wire);
        var peer = server.GetPeers()[0];
        if (helloProtocol > 0)
        {
            var hello = new ZPackage();
            hello.Write(helloProtocol);
            hello.Write("0.1.3");
            Wire.Call(peer.m_rpc, "ServerConfigSync_Hello", hello);
        }
        var info = new ZPackage();
        info.Write("Bob");
        Wire.Call(peer.m_rpc, "PeerInfo", info);

        Assert.Equal(admitted, peer.IsReady());
        Assert.Equal(admitted, !wire.Names().Contains("Error"));
        if (!admitted)
        {
            // The refusal is the last package sent: its method name, then the status.
            var error = new ZPackage(wire.Sent.Last());
            error.ReadString();
            Assert.Equal((int)ZNet.ConnectionStatus.ErrorVersion, error.ReadInt());
        }
    }

    [Fact]
    public void Server_SendsSelectedSettingsOnJoin()
    {
        new Link();
        var log = World.TakeOutput();
        Assert.Contains("3 entries from 2 mods", log); // not this plug-in, nor the two mods that sync themselves
        Assert.Contains("test.serversync: syncs its settings itself (ServerSync)", log);
        Assert.Contains("test.ownsync: syncs its settings itself (own sync code)", log);
        // Level takes the server's 5 over the client's own 1. The keybind, the admin-only entry
        // and the secret webhook keep the client's values.
        Assert.Equal(5, Own.Level.Value);
        Assert.Equal((KeyCode.F1, 1), (Own.Hotkey.Value, Own.AdminLevel.Value));
        Assert.Equal("https://hooks.example.invalid/mine", World.ClientStartup.Webhook.Value);

        World.Fresh();
        Plugin.ServerEnabled.Value = false;
        Assert.DoesNotContain("ServerConfigSync_Data", new Link().ToClient.Names());
        Assert.Equal(1, Own.Level.Value);
    }

    [Fact]
    public void Server_PushesReloadedFileOnlyWhenThePayloadChanged()
    {
        Plugin.LiveUpdates.Value = true;
        var link = new Link();
        var path = World.ServerListening.Config.ConfigFilePath;
        // The leading newline makes the replacement hit only the Level line, not a key that merely
        // ends in Level.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\nLevel = 5", "\nLevel = 7"));
        Assert.Contains("Pushed updated settings to 1 player(s)", link.RunServerUntilReloaded());
        Assert.Equal(7, Own.Level.Value);

        // Writing the same text back still makes the server reload, but the payload is unchanged,
        // so nothing is pushed.
        File.WriteAllText(path, File.ReadAllText(path));
        var log = link.RunServerUntilReloaded();
        Assert.Contains("Reloaded", log);
        Assert.DoesNotContain("Pushed", log);
    }

    [Fact]
    public void Client_AssemblesPartsAndApplies()
    {
        // A value longer than PartSize forces the payload into at least two parts.
        World.ServerListening.Motto.Value = new string('m', Protocol.PartSize + 10);
        var link = new Link();
        Assert.Equal(World.ServerListening.Motto.Value, Own.Motto.Value);
        Assert.Contains("3 differ from your own values", World.TakeOutput());
        World.SyncPlugin.SendMessage("Update");
        Assert.Contains("[HUD TopLeft] Server settings applied: 3 value(s) in 2 mod(s)", World.TakeOutput());
    }

    /// <summary>
    /// Only the clean case applies the server's 5. A second peer, protocol 2, a declared length one
    /// short of the part, or AcceptServerConfig switched off all leave the client's own 1.
    /// </summary>
    [Theory]
    [InlineData("none", 5)]
    [InlineData("other peer", 1)]
    [InlineData("protocol", 1)]
    [InlineData("length", 1)]
    [InlineData("refused", 1)]
    public void Client_AppliesOnlyDataFromItsServer(string fault, int level)
    {
        Plugin.AcceptServerConfig.Value = fault != "refused";
        var client = new ZNet(false, "Tester");
        client.AddPeer(new Wire());
        var rpc = client.GetPeers()[0].m_rpc;
        if (fault == "other peer") client.AddPeer(new Wire());
        var part = Protocol.Serialize(SnapshotBuilder.Build());
        var pkg = new ZPackage();
        pkg.Write(fault == "protocol" ? 2 : 1);
        pkg.Write(1);
        pkg.Write(0);
        pkg.Write(1);
        // The part's length is written here and again by Write(byte[]) just below, so the length
        // fault makes the two disagree.
        pkg.Write(fault == "length" ? part.Length - 1 : part.Length);
        pkg.Write(part);
        Wire.Call(rpc, "ServerConfigSync_Data", pkg);
        Assert.Equal(level, Own.Level.Value);
    }

    [Fact]
    public void Client_KeepsOwnValuesOnDisk()
    {
        new Link();
        Own.Config.Save();
        // After the server's values were applied, the file still holds the client's own 1.
        Assert.Equal("1", World.FileValue(Own.Config, "Level"));

        Own.Level.Value = 8;
        // While connected, a local change goes to disk at once but memory keeps the server's 5;
        // the 8 takes over on leaving.
        Assert.Equal((5, "8"), (Own.Level.Value, World.FileValue(Own.Config, "Level")));
        new ZNet(false, "").Shutdown();
        Assert.Equal(8, Own.Level.Value);
    }

    [Fact]
    public void Client_ReloadTakesFileValuesAsOwn()
    {
        new Link();
        var path = Own.Config.ConfigFilePath;
        // Level becomes the server's own value, so reloading it changes nothing in memory.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\nLevel = 1", "\nLevel = 5").Replace("Motto = mine", "Motto = edited"));
        Own.Config.Reload();
        Assert.Equal("server", Own.Motto.Value);
        new ZNet(false, "").Shutdown();
        Assert.Equal((5, "edited"), (Own.Level.Value, Own.Motto.Value));
    }

    [Fact]
    public void Client_NewerSnapshotRestoresWhatIsNoLongerSent()
    {
        Plugin.LiveUpdates.Value = true;
        var link = new Link();
        Assert.Equal(2f, World.ClientStartup.Speed.Value);
        Plugin.PluginList.Value = "test.listening";
        Plugin.Mode.Value = SyncMode.Whitelist;
        link.RunServerUntilReloaded();
        // With the whitelist, only test.listening is sent, so ClientStartup's Speed returns to the
        // client's own 1 while Level keeps the server's 5.
        Assert.Equal((5, 1f), (Own.Level.Value, World.ClientStartup.Speed.Value));
    }

    [Fact]
    public void Client_LeavingRestoresOwnValues()
    {
        var link = new Link();
        link.Client.Shutdown();
        Assert.Equal((1, "mine", 1f), (Own.Level.Value, Own.Motto.Value, World.ClientStartup.Speed.Value));
    }
}
