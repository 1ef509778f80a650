/*
 * Applies configuration values sent by the connected server to the matching entries of mods
 * installed here, while the player's own values stay in their config files. RegisterPeer sends a
 * hello and hooks OnData, which checks the sender and the protocol, joins the chunks and passes
 * the decoded snapshot to Apply. Apply records each overridden entry's own value in
 * TrackedEntries, sets the server value in memory and subscribes to the owning files' change
 * events. OnSettingChanged and the BeforeSave/AfterSave and BeforeReload/AfterReload pairs then
 * keep server values active while files and user edits keep own values. RestoreAll puts own values
 * back and drops the connection state, and Update shows queued HUD messages once a local player
 * exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ServerConfigSync
{
    internal static class ClientSide
    {
        // Own writes (swap, restore, save) must not be interpreted as user changes;
        // ThreadStatic because other mods may touch config files from
        // asynchronous file watchers as well.
        [ThreadStatic] private static int _busy;
        // Files which are currently reloaded elsewhere.
        [ThreadStatic] private static HashSet<ConfigFile> _reloading;

        /// <summary>
        /// Set by RegisterPeer and cleared by RestoreAll; OnData compares the sending RPC with this
        /// peer's RPC, so data from any other connection is rejected.
        /// </summary>
        private static ZNetPeer _serverPeer;
        /// <summary>
        /// Created fresh for each connection, so chunks from an earlier session cannot be joined
        /// with new ones.
        /// </summary>
        private static ChunkAssembler _assembler;
        /// <summary>
        /// Limits the refusal notice to one log line per connection; RestoreAll resets it.
        /// </summary>
        private static bool _loggedRefusal;

        /// <summary>
        /// Bookkeeping for one overridden entry; it exists only while the server sends a value for
        /// that entry.
        /// </summary>
        private sealed class Tracked
        {
            /// <summary>
            /// GUID of the owning plugin, used to group changed entries per mod for the messages.
            /// </summary>
            public string Guid;
            public string Local;      // own value, as written in the file
            public string Server;     // value sent by the server, currently active
            public string Applied;    // value we last set (restore detection)
        }

        /// <summary>
        /// Guards TrackedEntries and TrackedFiles; Apply, RestoreAll, the change handler and the
        /// save and reload hooks all take it.
        /// </summary>
        private static readonly object Lock = new object();
        private static readonly Dictionary<ConfigEntryBase, Tracked> TrackedEntries = new Dictionary<ConfigEntryBase, Tracked>();
        private static readonly HashSet<ConfigFile> TrackedFiles = new HashSet<ConfigFile>();
        /// <summary>
        /// Reflected _typedValue field per entry type; a null result is cached too, so the lookup
        /// and its warning happen once per type.
        /// </summary>
        private static readonly Dictionary<Type, System.Reflection.FieldInfo> ValueFields = new Dictionary<Type, System.Reflection.FieldInfo>();
        /// <summary>
        /// HUD texts produced by Apply and shown later by Update; it is locked on itself because
        /// Update runs outside Lock.
        /// </summary>
        private static readonly List<string> PendingMessages = new List<string>();

        // Test hook: resolves plugin GUIDs (the Chainloader is not running under tests).
        internal static Func<string, ConfigFile> ResolveConfig = guid =>
            Chainloader.PluginInfos.TryGetValue(guid, out var info) ? info?.Instance?.Config : null;

        // ---------------------------------------------------------- connection

        public static void RegisterPeer(ZNetPeer peer)
        {
            _serverPeer = peer;
            _assembler = new ChunkAssembler();
            // The handler is registered before the hello goes out, so any data that answers the
            // hello already has a receiver.
            peer.m_rpc.Register<ZPackage>("ServerConfigSync_Data", OnData);

            var hello = new ZPackage();
            // Protocol version 1, the same number OnData requires.
            hello.Write(1);
            hello.Write(Plugin.Version);
            peer.m_rpc.Invoke("ServerConfigSync_Hello", hello);
        }

        private static void OnData(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                // Also rejects data when this instance is itself the server or when no peer is
                // registered.
                if (ZNet.instance == null || ZNet.instance.IsServer() || _serverPeer == null || rpc != _serverPeer.m_rpc)
                {
                    // Only ever accept data from the server which we are connected to.
                    Plugin.Log.LogWarning("Ignored config data that did not come from the connected server.");
                    return;
                }
                if (!Plugin.AcceptServerConfig.Value)
                {
                    if (!_loggedRefusal) Plugin.Log.LogInfo("Server sent its settings, but AcceptServerConfig is off. Ignored.");
                    _loggedRefusal = true;
                    return;
                }

                // The header is read in order: protocol version, transfer token, chunk index,
                // chunk count and byte length, and the length then appears a second time.
                int version = pkg.ReadInt();
                if (version != 1)
                {
                    Plugin.Log.LogWarning($"Server uses ServerConfigSync protocol {version}, this client uses 1. Update the mod. Nothing applied.");
                    return;
                }

                int token = pkg.ReadInt();
                int index = pkg.ReadInt();
                int count = pkg.ReadInt();
                int length = pkg.ReadInt();
                // A chunk is capped at 250000 bytes and the repeated length must match, so a
                // corrupt header fails before any payload is read; the throw ends in the catch
                // below.
                if (length < 0 || length > 250000 || pkg.ReadInt() != length)
                {
                    throw new InvalidDataException("bad chunk length");
                }
                byte[] part = pkg.ReadByteArray(length);

                byte[] data = _assembler.Add(token, index, count, part);
                if (data == null) return; // waiting for the remaining chunks

                // Errors from decoding or applying also land in the catch, so a bad snapshot is
                // logged and nothing else is affected.
                Apply(Protocol.Deserialize(data));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Rejected config data from the server: " + e.Message);
            }
        }

        // -------------------------------

        internal static void Apply(Snapshot snapshot)
        {
            // Counters for the summary line: mods not installed here, entries the local file does
            // not define, and entries handed back to own values.
            int missing = 0;
            int skippedUnknown = 0;
            int restored = 0;
            // Maps a GUID to its entries whose active value differs from the own value;
            // QueueMessages reads it.
            var changedMods = new Dictionary<string, List<ConfigEntryBase>>();

            lock (Lock)
            {
                // Raised so that OnSettingChanged ignores the change events fired by the SetValue
                // calls below.
                _busy++;
                try
                {
                    // New set: entry -> (owning mod, server value), mods which
                    // are not present on this client are skipped entirely.
                    var newSet = new Dictionary<ConfigEntryBase, KeyValuePair<string, string>>();
                    // Lets all entries of one file share a single disk read during this Apply
                    // call.
                    var fileCache = new Dictionary<ConfigFile, Dictionary<ConfigDefinition, string>>();
                    foreach (var plugin in snapshot.Plugins)
                    {
                        if (plugin.Key == Plugin.Guid) continue; // own settings are never touched
                        var file = ResolveConfig(plugin.Key);
                        if (file == null)
                        {
                            missing++;
                            continue;
                        }
                        if (Plugin.IsCoreConfig(file)) continue;
                        foreach (var sv in plugin.Value)
                        {
                            ConfigDefinition def;
                            // An invalid section or key makes the ConfigDefinition constructor
                            // throw; such values count as unknown entries.
                            try { def = new ConfigDefinition(sv.Section, sv.Key); }
                            catch { skippedUnknown++; continue; }
                            if (!file.ContainsKey(def))
                            {
                                skippedUnknown++;
                                continue;
                            }
                            // Keyed by the entry object, so if the same key is sent twice the last
                            // value wins.
                            newSet[file[def]] = new KeyValuePair<string, string>(plugin.Key, sv.Value);
                        }
                    }

                    // Entries which the server no longer sends: restore own values.
                    foreach (var entry in TrackedEntries.Keys.ToList())
                    {
                        // Own values are restored before the new values are set; the keys were
                        // copied with ToList because entries are removed inside this loop.
                        if (!newSet.ContainsKey(entry))
                        {
                            SetValue(entry, TrackedEntries[entry].Local);
                            TrackedEntries.Remove(entry);
                            restored++;
                        }
                    }

                    foreach (var item in newSet)
                    {
                        var entry = item.Key;
                        if (!TrackedEntries.TryGetValue(entry, out var tracked))
                        {
                            // First time: the player's own value is the one the file holds.
                            tracked = new Tracked { Guid = item.Value.Key, Local = PlayerValue(entry, fileCache) };
                            TrackedEntries[entry] = tracked;
                        }
                        // On later snapshots Local is kept and only Server changes, so repeated
                        // applies never replace the player's value with a server one.
                        tracked.Server = item.Value.Value;
                        SetValue(entry, tracked.Server);
                        // Applied stores the value as the entry serializes it after parsing, which
                        // can differ in text from what was sent; OnSettingChanged compares against
                        // this form.
                        tracked.Applied = entry.GetSerializedValue();
                        // Entries equal to the own value stay tracked but are not counted as
                        // changed.
                        if (tracked.Applied != tracked.Local)
                        {
                            if (!changedMods.TryGetValue(tracked.Guid, out var list))
                                changedMods[tracked.Guid] = list = new List<ConfigEntryBase>();
                            list.Add(entry);
                            Plugin.Verbose($"  {tracked.Guid} [{entry.Definition.Section}] {entry.Definition.Key}: {tracked.Local} -> {tracked.Applied}");
                        }
                    }

                    // Subscribes to files that now hold tracked entries and unsubscribes from
                    // files that hold none.
                    UpdateFileSubscriptions();
                }
                finally
                {
                    _busy--;
                }
            }

            // Example: two mods with 3 and 1 changed entries give differing 4, while
            // changedMods.Count is 2.
            int differing = changedMods.Values.Sum(l => l.Count);
            // The entry count comes from the final TrackedEntries, so entries carried over from
            // earlier snapshots are included.
            Plugin.Log.LogInfo($"Applied server settings (server mod {snapshot.ServerVersion}): {TrackedEntries.Count} entries from {snapshot.Plugins.Count} mods, " +
                $"{differing} differ from your own values" +
                (restored > 0 ? $", {restored} restored to yours" : "") +
                (missing > 0 ? $", {missing} mods not installed here" : "") +
                (skippedUnknown > 0 ? $", {skippedUnknown} unknown entries ignored" : "") + ".");

            // When nothing differs, no messages are queued and any earlier pending messages
            // remain.
            if (differing > 0) QueueMessages(changedMods, differing);
        }

        // Mods which do NOT listen for setting changes can only take server values
        // at startup. We can not know for sure, report them.
        private static void QueueMessages(Dictionary<string, List<ConfigEntryBase>> differing, int differingCount)
        {
            var names = new List<string>();
            foreach (var mod in differing)
            {
                // A mod is listed only when none of its changed entries has a listener.
                if (!mod.Value.Any(HasListeners)) names.Add(PluginName(mod.Key));
            }
            names.Sort(StringComparer.OrdinalIgnoreCase);

            if (names.Count > 0)
            {
                Plugin.Log.LogInfo("These mods do not listen for setting changes; if a server value seems to have no effect, they may only read it at startup: " + string.Join(", ", names.ToArray()));
            }

            lock (PendingMessages)
            {
                // Cleared first, so Update shows only the summary of the latest Apply.
                PendingMessages.Clear();
                PendingMessages.Add($"Server settings applied: {differingCount} value(s) in {differing.Count} mod(s)");
                // The second message needs ShowStartupWarning, and ListAffectedMods chooses
                // between the names and just the count.
                if (Plugin.ShowStartupWarning.Value && names.Count > 0)
                {
                    PendingMessages.Add(Plugin.ListAffectedMods.Value
                        ? "Some mods may only read these settings at startup: " + string.Join(", ", names.ToArray())
                        : $"{names.Count} mod(s) may only read these settings at startup (see the log)");
                }
            }
        }

        // The value as the player's config file holds it, falling back to the ram value.
        private static string PlayerValue(ConfigEntryBase entry, Dictionary<ConfigFile, Dictionary<ConfigDefinition, string>> cache)
        {
            var file = entry.ConfigFile;
            if (!cache.TryGetValue(file, out var map))
            {
                // ReadFile returns null for a missing or unreadable file; that null is cached as
                // well, so the file is not retried within this Apply.
                map = ReadFile(file.ConfigFilePath);
                cache[file] = map;
            }
            // Falls back to the in-memory serialized value when the file has no line for the
            // entry.
            return map != null && map.TryGetValue(entry.Definition, out var value) ? value : entry.GetSerializedValue();
        }

        // Minimal reader for BepInEx config files: [Section] headers, Key = Value lines.
        private static Dictionary<ConfigDefinition, string> ReadFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var map = new Dictionary<ConfigDefinition, string>();
                string section = string.Empty;
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    // Blank lines also fall through and are dropped later because they contain no
                    // '='.
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                    }
                    else
                    {
                        // Splits at the first '=' only, so values may contain '='; example: "Url =
                        // a=b" gives key "Url" and value "a=b".
                        var parts = line.Split(new[] { '=' }, 2);
                        if (parts.Length == 2)
                        {
                            // A later duplicate key in the same section overwrites the earlier
                            // one.
                            try { map[new ConfigDefinition(section, parts[0].Trim())] = parts[1].Trim(); }
                            catch (ArgumentException) { /* not a valid entry line */ }
                        }
                    }
                }
                return map;
            }
            catch (Exception e)
            {
                // A read error is treated like a missing file, so PlayerValue uses the in-memory
                // value.
                Plugin.Log.LogWarning($"Could not read {Path.GetFileName(path)}: {e.Message}");
                return null;
            }
        }

        /// <summary>Restores all own values and forgets the server connection.</summary>
        public static void RestoreAll(string reason)
        {
            int count;
            lock (Lock)
            {
                // The count is taken before Clear so the log line can report it.
                count = TrackedEntries.Count;
                if (count > 0)
                {
                    _busy++;
                    try
                    {
                        foreach (var item in TrackedEntries)
                        {
                            // Each entry has its own try, so one failing entry does not stop the
                            // rest from being restored.
                            try { SetValue(item.Key, item.Value.Local); }
                            catch (Exception e) { Plugin.Log.LogWarning($"Could not restore {item.Key.Definition}: {e.Message}"); }
                        }
                        TrackedEntries.Clear();
                        // With TrackedEntries empty, this removes every file subscription.
                        UpdateFileSubscriptions();
                    }
                    finally
                    {
                        _busy--;
                    }
                }
            }
            // The connection state is reset even when nothing was tracked, so OnData rejects data
            // until RegisterPeer runs again.
            _serverPeer = null;
            _assembler = null;
            _loggedRefusal = false;
            lock (PendingMessages) PendingMessages.Clear();
            if (count > 0) Plugin.Log.LogInfo($"Restored your own values for {count} entries ({reason}).");
        }

        // -------------------------------

        private static void UpdateFileSubscriptions()
        {
            // The files that still own at least one tracked entry.
            var needed = new HashSet<ConfigFile>(TrackedEntries.Keys.Select(e => e.ConfigFile));

            // Copied with ToList because TrackedFiles is modified inside the loop.
            foreach (var file in TrackedFiles.Where(f => !needed.Contains(f)).ToList())
            {
                file.SettingChanged -= OnSettingChanged;
                TrackedFiles.Remove(file);
            }
            foreach (var file in needed)
            {
                // Add returns false for a file that is already subscribed, so the handler is
                // attached at most once per file.
                if (TrackedFiles.Add(file)) file.SettingChanged += OnSettingChanged;
            }
        }

        // Sets a value without saving the file.
        private static void SetValue(ConfigEntryBase entry, string serialized)
        {
            var file = entry.ConfigFile;
            // Saving is turned off around the set so values are not written to disk, and the
            // finally restores the flag even if parsing throws; the set still fires
            // SettingChanged, so callers raise _busy.
            var saveOnSet = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try { entry.SetSerializedValue(serialized); }
            finally { file.SaveOnConfigSet = saveOnSet; }
        }

        // Sets the value without firing the change event; returns false if
        // this BepInEx version has no such value field.
        private static bool SetSilently(ConfigEntryBase entry, string serialized)
        {
            var type = entry.GetType();
            if (!ValueFields.TryGetValue(type, out var field))
            {
                field = AccessTools.Field(type, "_typedValue");
                ValueFields[type] = field;
                if (field == null) Plugin.Log.LogWarning($"Unsupported BepInEx version: no value field on {type}.");
            }
            if (field == null) return false;
            // The text is converted to the entry's setting type with BepInEx's TomlTypeConverter
            // and stored directly, so no change event fires.
            field.SetValue(entry, TomlTypeConverter.ConvertToValue(serialized, entry.SettingType));
            return true;
        }

        private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Changes made by this class raise _busy and are ignored here.
            if (_busy > 0) return;
            var entry = e.ChangedSetting;
            lock (Lock)
            {
                // Entries the server does not override keep their normal behavior.
                if (!TrackedEntries.TryGetValue(entry, out var tracked)) return;

                var now = entry.GetSerializedValue();
                if (now == tracked.Applied)
                {
                    // The server value was restored (or the entry was reloaded), not a user change.
                    return;
                }

                // A user change: record it, keep the server value in memory and put it back.
                tracked.Local = now;
                _busy++;
                try
                {
                    // _busy is raised, so the event fired by this set returns early.
                    SetValue(entry, tracked.Server);
                    tracked.Applied = entry.GetSerializedValue();
                    // The file is saved only if it normally saves on set; BeforeSave then writes
                    // Local to disk, not the server value.
                    if (entry.ConfigFile.SaveOnConfigSet) entry.ConfigFile.Save();
                }
                finally
                {
                    _busy--;
                }
                Plugin.Log.LogInfo($"[{entry.Definition.Section}] {entry.Definition.Key} changed locally to {now}: saved as your value, the server value stays active until you disconnect.");
            }
        }

        /// <summary>Called before BepInEx writes a file: protects own values. Returns false to cancel the save.</summary>
        public static bool BeforeSave(ConfigFile file, out List<KeyValuePair<ConfigEntryBase, string>> swapped)
        {
            swapped = null;
            lock (Lock)
            {
                // Files that are not tracked save normally, with nothing swapped.
                if (!TrackedFiles.Contains(file)) return true;
                // A save of a file that is being reloaded on this thread is cancelled.
                if (_reloading != null && _reloading.Contains(file)) return false;

                // Each tracked entry of this file is switched silently to its own value, and the
                // active value is remembered; the caller must pass swapped to AfterSave after
                // writing.
                swapped = new List<KeyValuePair<ConfigEntryBase, string>>();
                foreach (var item in TrackedEntries)
                {
                    if (item.Key.ConfigFile != file) continue;
                    string current = item.Key.GetSerializedValue();
                    // Entries that already hold the own value need no swap.
                    if (current == item.Value.Local) continue;
                    // If the value field is missing, the swaps made so far are undone and the save
                    // is cancelled, so a server value is not written.
                    if (!SetSilently(item.Key, item.Value.Local))
                    {
                        AfterSave(swapped);
                        swapped = null;
                        Plugin.Log.LogWarning($"Skipped saving {Path.GetFileName(file.ConfigFilePath)} to protect your own values.");
                        return false;
                    }
                    swapped.Add(new KeyValuePair<ConfigEntryBase, string>(item.Key, current));
                }
                return true;
            }
        }

        public static void AfterSave(List<KeyValuePair<ConfigEntryBase, string>> swapped)
        {
            // Null means nothing was swapped, either because the file is untracked or because the
            // save was cancelled.
            if (swapped == null) return;
            lock (Lock)
            {
                // Set silently, so putting the active values back raises no change event.
                foreach (var item in swapped) SetSilently(item.Key, item.Value);
            }
        }

        /// <summary>Called before BepInEx reloads a file from disk.</summary>
        public static bool BeforeReload(ConfigFile file)
        {
            lock (Lock)
            {
                // For an untracked file nothing is marked, and AfterReload then does nothing.
                if (!TrackedFiles.Contains(file)) return false;

                foreach (var item in TrackedEntries)
                {
                    // Switched silently to own values before the file is read again.
                    if (item.Key.ConfigFile == file) SetSilently(item.Key, item.Value.Local);
                }

                // Readers in other mods (or BepInEx itself) may be invoked by the reload
                // event with a stale configuration object: guard them too.
                _busy++;
                (_reloading ?? (_reloading = new HashSet<ConfigFile>())).Add(file);
                // _busy stays raised and the file stays marked until AfterReload; both fields are
                // ThreadStatic, so the two calls must run on the same thread.
                return true;
            }
        }

        // Called after the reload: the file knows the player's own values now.
        public static void AfterReload(ConfigFile file)
        {
            // Only a file marked by BeforeReload on this thread is handled; removing the mark also
            // lets saves of this file go ahead again.
            if (_reloading == null || !_reloading.Remove(file)) return;
            lock (Lock)
            {
                try
                {
                    foreach (var item in TrackedEntries)
                    {
                        if (item.Key.ConfigFile != file) continue;
                        // The reloaded value becomes the new own value, and then the server value
                        // is applied again.
                        item.Value.Local = item.Key.GetSerializedValue();
                        SetValue(item.Key, item.Value.Server);
                        item.Value.Applied = item.Key.GetSerializedValue();
                    }
                }
                finally
                {
                    // Releases the _busy level taken in BeforeReload.
                    _busy--;
                }
            }
            Plugin.Verbose($"{Path.GetFileName(file.ConfigFilePath)} was reloaded; server values applied again.");
        }

        // -------------------------------

        public static void Update()
        {
            var player = Player.m_localPlayer;
            // Messages stay queued until both a local player and the HUD exist.
            if (player == null || MessageHud.instance == null) return;
            lock (PendingMessages)
            {
                foreach (var text in PendingMessages) ShowMessage(player, text);
                PendingMessages.Clear();
            }
        }

        private static System.Reflection.MethodInfo _messageMethod;

        private static void ShowMessage(Player player, string text)
        {
            try
            {
                // The signature of Character.Message has grown over versions, so the
                // method is looked up once and filled with defaults.
                _messageMethod ??= typeof(Character).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .FirstOrDefault(m => m.GetParameters() is var ps && m.Name == "Message" && ps.Length >= 2 &&
                                         ps[0].ParameterType == typeof(MessageHud.MessageType) &&
                                         ps[1].ParameterType == typeof(string));
                // If no matching overload exists, the message is dropped without notice.
                if (_messageMethod == null) return;
                var parameters = _messageMethod.GetParameters();
                var args = new object[parameters.Length];
                // The first two parameters are the message type and the text, as matched above;
                // each later one gets its declared default, or zero or null when it has none.
                args[0] = MessageHud.MessageType.TopLeft;
                args[1] = text;
                for (int i = 2; i < parameters.Length; i++)
                {
                    var type = parameters[i].ParameterType;
                    args[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue
                        : type.IsValueType ? Activator.CreateInstance(type) : null;
                }
                _messageMethod.Invoke(player, args);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Cannot show message: " + e.Message);
            }
        }

        // Handlers registered by anyone except BepInEx on a config entry or its file.
        private static bool HasListeners(ConfigEntryBase entry)
        {
            // Any reflection failure counts as having listeners, so that mod is not reported.
            try
            {
                // Reads the delegate field behind the entry's SettingChanged event; any handler on
                // the entry counts.
                var eventField = AccessTools.Field(entry.GetType(), "SettingChanged");
                if (eventField?.GetValue(entry) is Delegate entryEvent && entryEvent.GetInvocationList().Length > 0) return true;

                var fileEvent = AccessTools.Field(typeof(ConfigFile), "SettingChanged")?.GetValue(entry.ConfigFile) as Delegate;
                if (fileEvent != null)
                {
                    foreach (var handler in fileEvent.GetInvocationList())
                    {
                        // Handlers on config entries and our own handler do not count.
                        if (handler.Target is ConfigEntryBase) continue;
                        if (handler.Method.DeclaringType?.Assembly == typeof(ClientSide).Assembly) continue;
                        return true;
                    }
                }
            }
            catch { return true; }
            return false;
        }

        private static string PluginName(string guid)
        {
            // Falls back to the GUID when the plugin is not loaded.
            return Chainloader.PluginInfos.TryGetValue(guid, out var info) ? info.Metadata.Name : guid;
        }
    }
}
