/*
 * Binds every setting in the plug-in's own config file and installs all Harmony patches found in
 * this assembly. The rest of the plug-in reads those settings through the static ConfigEntry
 * fields. The fields stay null until Awake has run, so Verbose, or anything else that reads them
 * earlier, throws a NullReferenceException. After start-up, the only work driven from here is the
 * per-frame call into ClientSide and then ServerSide.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ServerConfigSync;

/// <summary>
/// What BepInEx starts: binds the settings, patches the game and BepInEx, and runs both sides
/// every frame.
/// </summary>
[BepInPlugin(Guid, "ServerConfigSync", Version)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The GUID also names the Harmony instance. SnapshotBuilder skips the plug-in with this GUID,
    /// so this plug-in's own settings are never sent. Version goes into every snapshot as
    /// ServerVersion.
    /// </summary>
    internal const string Guid = "Pelvotix.ServerConfigSync";
    internal const string Version = "0.1.3";

    internal static ManualLogSource Log;

    internal static ConfigEntry<bool> ServerEnabled;
    internal static ConfigEntry<SyncMode> Mode;
    internal static ConfigEntry<string> PluginList;
    internal static ConfigEntry<bool> RequireClientMod;
    internal static ConfigEntry<bool> LiveUpdates;
    internal static ConfigEntry<bool> AcceptServerConfig;
    internal static ConfigEntry<bool> ShowStartupWarning;
    internal static ConfigEntry<bool> ListAffectedMods;
    internal static ConfigEntry<bool> VerboseLogging;

    private void Awake()
    {
        Log = Logger;
        ServerEnabled = Config.Bind("Server", nameof(ServerEnabled), true,
            "Share the settings of this server's mods with players who have ServerConfigSync.");
        Mode = Config.Bind("Server", nameof(Mode), SyncMode.All,
            "All: every mod; Whitelist: only the mods in PluginList; Blacklist: every mod except those.");
        PluginList = Config.Bind("Server", nameof(PluginList), "",
            "Comma-separated plugin GUIDs for Whitelist or Blacklist.");
        RequireClientMod = Config.Bind("Server", nameof(RequireClientMod), false,
            "Turn away players who do not have ServerConfigSync.");
        LiveUpdates = Config.Bind("Server", nameof(LiveUpdates), true,
            "Send changed config files to connected players.");
        AcceptServerConfig = Config.Bind("Client", nameof(AcceptServerConfig), true,
            "Use the server's settings while connected; your own stay in your files.");
        ShowStartupWarning = Config.Bind("Client", nameof(ShowStartupWarning), true,
            "Show on screen which mods may only read their settings at startup.");
        ListAffectedMods = Config.Bind("Client", nameof(ListAffectedMods), true,
            "Name those mods on screen, not only their number.");
        VerboseLogging = Config.Bind("General", nameof(VerboseLogging), false,
            "Log every value that is applied.");

        // Patching comes after the binds, so any saves that binding triggers run before a patch on
        // ConfigFile.Save is in place.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
    }

    private void Update()
    {
        ClientSide.Update();
        ServerSide.Update();
    }

    /// <summary>
    /// Both paths are made absolute before the ordinal comparison, so a relative and an absolute
    /// spelling of BepInEx.cfg still match; a difference in letter case does not.
    /// </summary>
    internal static bool IsCoreConfig(ConfigFile file) =>
        Path.GetFullPath(file.ConfigFilePath) == Path.GetFullPath(Paths.BepInExConfigPath);

    internal static void Verbose(string message)
    {
        if (VerboseLogging.Value) Log.LogInfo(message);
    }
}
