/*
 * Checks the plug-in's rules through its public static helpers and types: which plug-ins and
 * entries are synced, how a snapshot is encoded, how split packages are joined and how the client
 * guards its own files. Filter tests bind throwaway entries in one shared rules file and set the
 * plug-in's settings before each call. The client-guard tests build a live server and client pair
 * with Link and read the captured console output. Each class that touches shared settings calls
 * World.Fresh in its constructor, because xUnit makes a new instance for every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ServerConfigSync.Tests;

public class EntryFilterTests
{
    /// <summary>
    /// Shared by every test in the class and shadows System.IO.File here, so each test binds
    /// section and key pairs of its own.
    /// </summary>
    private static readonly ConfigFile File = new ConfigFile(Path.Combine(World.Root, "rules.cfg"));

    public EntryFilterTests() => World.Fresh();

    /// <summary>
    /// The first row shows the list being split on commas, trimmed, compared without case and
    /// tolerant of a trailing empty item. The Blacklist rows show a listed GUID being dropped, and
    /// All selects everything whatever the list holds.
    /// </summary>
    [Theory]
    [InlineData(SyncMode.Whitelist, "a.one, B.Two,", "b.two", true)]
    [InlineData(SyncMode.Whitelist, "a.one", "b.two", false)]
    [InlineData(SyncMode.Blacklist, "A.ONE", "a.one", false)]
    [InlineData(SyncMode.Blacklist, "a.one", "b.two", true)]
    [InlineData(SyncMode.All, "a.one", "a.one", true)]
    public void PluginSelection(SyncMode mode, string list, string guid, bool selected)
    {
        Plugin.Mode.Value = mode;
        Plugin.PluginList.Value = list;
        Assert.Equal(selected, EntryFilter.IsPluginSelected(guid));
    }

    [Fact]
    public void Keybinds()
    {
        // An entry counts as a keybind either by its KeyCode type or, for a string entry, by a key
        // name such as "Toggle Hotkey". A plain int with another name does not.
        Assert.True(EntryFilter.IsKeybind(File.Bind("Input", "Open", KeyCode.F3, "")));
        Assert.True(EntryFilter.IsKeybind(File.Bind("Input", "Toggle Hotkey", "F3", "")));
        Assert.False(EntryFilter.IsKeybind(File.Bind("Input", "Sensitivity", 3, "")));
    }

    /// <summary>
    /// An entry is treated as secret by its key name (ApiKey), by its section (Auth) or by a value
    /// that carries a URL scheme. An ordinary word in an ordinary key is not.
    /// </summary>
    [Theory]
    [InlineData("General", "ApiKey", "x", true)]
    [InlineData("Auth", "Name", "x", true)]
    [InlineData("General", "Destination", "ftp://host/x", true)]
    [InlineData("General", "Direction", "north", false)]
    public void Secrets(string section, string key, string value, bool secret)
    {
        var entry = File.Bind(section, key, value, "");
        Assert.Equal(secret, EntryFilter.LooksSecret(entry, entry.GetSerializedValue()));
    }

    [Fact]
    public void OwnSync()
    {
        string how = null;
        // The emitted assembly of test.serversync holds a type named ServerSync.ConfigSync and is
        // reported as "ServerSync". The one for test.ownsync holds MyConfigSyncer and is reported
        // as "own sync code".
        Assert.Equal((true, "ServerSync"), (EntryFilter.SyncsItself(Chainloader.PluginInfos["test.serversync"], out how), how));
        Assert.Equal((true, "own sync code"), (EntryFilter.SyncsItself(Chainloader.PluginInfos["test.ownsync"], out how), how));
        Assert.False(EntryFilter.SyncsItself(Chainloader.PluginInfos["test.startup"], out _));
    }

    [Fact]
    public void JotunnAdminOnly()
    {
        // The tag is an emitted object with an IsAdminOnly field, so the check must read it by
        // name rather than by a compiled type.
        Assert.True(EntryFilter.IsJotunnAdminOnly(File.Bind("Admin", "A", 1, new ConfigDescription("", World.JotunnTag(true)))));
        Assert.False(EntryFilter.IsJotunnAdminOnly(File.Bind("Admin", "B", 1, new ConfigDescription("", World.JotunnTag(false)))));
    }
}

public class ProtocolTests
{
    /// <summary>
    /// Plug-ins are added as b then a, and b's value holds its own " = ", to test both ordering and
    /// escaping.
    /// </summary>
    private static Snapshot Sample()
    {
        var snapshot = new Snapshot { ServerVersion = "0.1.3" };
        snapshot.Plugins["b"] = new List<SettingValue> { new SettingValue { Section = "S", Key = "K", Value = "v = 1" } };
        snapshot.Plugins["a"] = new List<SettingValue>();
        return snapshot;
    }

    [Fact]
    public void RoundTrip()
    {
        var data = Protocol.Serialize(Sample());
        var back = Protocol.Deserialize(data);
        Assert.Equal("0.1.3", back.ServerVersion);
        // The keys come back as a then b, not in the order they were added.
        Assert.Equal(new[] { "a", "b" }, back.Plugins.Keys);
        Assert.Equal(("S", "K", "v = 1"), (back.Plugins["b"][0].Section, back.Plugins["b"][0].Key, back.Plugins["b"][0].Value));
        // Encoding the decoded snapshot again must give identical bytes, so the encoding has no
        // order or padding that varies.
        Assert.Equal(data, Protocol.Serialize(back));
    }

    [Fact]
    public void MalformedDataThrows()
    {
        var data = Protocol.Serialize(Sample());
        // Both one byte short and one byte extra must fail, so the decoder rejects trailing data
        // as well as truncation.
        Assert.ThrowsAny<Exception>(() => Protocol.Deserialize(data[..^1]));
        Assert.ThrowsAny<Exception>(() => Protocol.Deserialize([.. data, 0]));
        var negative = (byte[])data.Clone();
        // Offset 6 assumes the version string is written as one length byte plus its five
        // characters. Since -1 is four 0xFF bytes, byte order does not matter.
        BitConverter.GetBytes(-1).CopyTo(negative, 6); // the plug-in count, after "0.1.3"
        Assert.ThrowsAny<Exception>(() => Protocol.Deserialize(negative));
    }
}

public class ChunkAssemblerTests
{
    [Fact]
    public void PartsOutOfOrderAndNewToken()
    {
        var assembler = new ChunkAssembler();
        // Add takes token, part index, part count and data, and returns null until every part of
        // that token is present. Parts are joined by index, so part 1 arriving first still yields
        // 1, 2, 3, 4.
        Assert.Null(assembler.Add(1, 1, 2, [3, 4]));
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, assembler.Add(1, 0, 2, [1, 2]));
        Assert.Null(assembler.Add(2, 0, 2, [5]));
        // Token 2 never completes, and token 3's result holds only its own parts, without the 5.
        Assert.Null(assembler.Add(3, 1, 2, [7]));
        Assert.Equal(new byte[] { 6, 7 }, assembler.Add(3, 0, 2, [6]));
    }

    /// <summary>
    /// The rows cover an index equal to the count, a negative index and a zero count.
    /// </summary>
    [Theory]
    [InlineData(2, 2)]
    [InlineData(-1, 2)]
    [InlineData(0, 0)]
    public void IndexOrCountOutOfRangeThrows(int index, int count)
    {
        Assert.Throws<InvalidDataException>(() => new ChunkAssembler().Add(1, index, count, [1]));
    }
}

public class ClientGuardTests
{
    /// <summary>
    /// This is the client's copy of the listening mod, whose file lives in the client folder.
    /// </summary>
    private static readonly ListeningTestMod Own = World.ClientListening;

    public ClientGuardTests() => World.Fresh();

    [Fact]
    public void SaveDuringReloadIsCancelled()
    {
        new Link();
        var path = Own.Config.ConfigFilePath;
        // The leading newline makes only the Level line match, since "AdminLevel = 1" has "Admin"
        // before "Level".
        File.WriteAllText(path, File.ReadAllText(path).Replace("\nLevel = 1", "\nLevel = 9"));
        // A mod that saves when it sees the value that the reload sets.
        EventHandler<SettingChangedEventArgs> save = (_, _) =>
        {
            if (Own.Level.Value == 9) Own.Config.Save();
        };
        Own.Config.SettingChanged += save;
        try { Own.Config.Reload(); }
        finally { Own.Config.SettingChanged -= save; }
        // The file must keep the 9 written to it, which is the result when the save made inside
        // the reload is cancelled.
        Assert.Equal("9", World.FileValue(Own.Config, "Level"));
    }

    [Fact]
    public void StartupWarningNamesOnlyModsWithoutListeners()
    {
        new Link();
        var warning = World.TakeOutput().Split('\n').Single(l => l.Contains("may only read it at startup"));
        // Only Startup is named, because the listening mod subscribes an empty SettingChanged
        // handler in Awake.
        Assert.EndsWith(": Startup", warning.TrimEnd());
    }
}
