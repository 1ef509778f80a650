/*
 * Classifies plugins and config entries with independent static checks. IsPluginSelected applies a
 * whitelist or blacklist from Plugin.PluginList. IsKeybind, LooksSecret and IsJotunnAdminOnly
 * judge a single entry by its setting type, key or section name, value or description tags.
 * SyncsItself looks for sync code in a plugin's assembly, and its ServerSync result is cached per
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ServerConfigSync
{
    internal static class EntryFilter
    {

        public static bool IsPluginSelected(string guid)
        {
            switch (Plugin.Mode.Value)
            {
                // The match ignores case because SplitList builds an OrdinalIgnoreCase set; any
                // other mode selects every plugin.
                case SyncMode.Whitelist: return SplitList(Plugin.PluginList.Value).Contains(guid);
                case SyncMode.Blacklist: return !SplitList(Plugin.PluginList.Value).Contains(guid);
                default: return true;
            }
        }

        // Keys, buttons and triggers: both single keys and key combinations
        // are recognized by type, other bindings by name.
        private static readonly Regex KeybindName = new Regex(
            @"hotkey|keybind|key\s*bind|shortcut|keycode|modifier\s*key", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        public static bool IsKeybind(ConfigEntryBase entry)
        {
            // Example: a string entry named "Toggle Hotkey" matches by name, and a KeyCode entry
            // matches by type whatever its name.
            return entry.SettingType == typeof(KeyboardShortcut) ||
                   entry.SettingType == typeof(KeyCode) ||
                   // Covers custom button/trigger types by their name.
                   KeybindName.IsMatch(entry.Definition.Key);
        }

        /// <summary>
        /// Matches anywhere inside the key or section name, ignoring case, except "uri", which must
        /// be a whole word; example: "ServerPassword" matches through "passw".
        /// </summary>
        private static readonly Regex SecretName = new Regex(
            @"webhook|token|passw|pwd|secret|api[\s_\-]?key|auth|credential|private[\s_\-]?key|url|\buri\b|endpoint|connection[\s_\-]?string",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        private static readonly Regex SecretValue = new Regex(
            @"^\s*[a-z][a-z0-9+.\-]*://|discord(app)?\.com/api/webhooks", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        public static bool LooksSecret(ConfigEntryBase entry, string serializedValue)
        {
            // A match in the key, the section or the value is enough; empty values are not tested.
            return SecretName.IsMatch(entry.Definition.Key) ||
                   SecretName.IsMatch(entry.Definition.Section) ||
                   (!string.IsNullOrEmpty(serializedValue) && SecretValue.IsMatch(serializedValue));
        }

        // Mods with their own sync (ServerSync or similar code) transfer their
        // settings themselves.
        private static readonly Dictionary<System.Reflection.Assembly, bool> ServerSyncCache = new Dictionary<System.Reflection.Assembly, bool>();
        private static readonly Regex OwnSyncTypeName = new Regex(@"ServerSync|ConfigSync", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        public static bool SyncsItself(BepInEx.PluginInfo info, out string how)
        {
            // The cached ServerSync check runs first; the type scan below runs again on every
            // call.
            var assembly = info.Instance.GetType().Assembly;
            if (UsesServerSync(assembly))
            {
                how = "ServerSync";
                return true;
            }
            how = null;
            try
            {
                foreach (var type in AccessTools.GetTypesFromAssembly(assembly))
                {
                    // Types in the ServerSync namespace are skipped, since UsesServerSync decides
                    // that case.
                    if (type.Namespace == "ServerSync") continue;
                    if (OwnSyncTypeName.IsMatch(type.Name)) { how = "own sync code"; return true; }
                }
            }
            catch (Exception e)
            {
                // A failed scan counts as having no sync code of its own.
                Plugin.Log.LogDebug($"Could not inspect {info.Metadata.GUID}: {e.Message}");
            }
            return false;
        }

        private static bool UsesServerSync(System.Reflection.Assembly assembly)
        {
            // Results are cached per assembly, false included.
            if (ServerSyncCache.TryGetValue(assembly, out bool cached)) return cached;
            bool result = false;
            // Looks the type up by full name and returns null instead of throwing.
            var type = assembly.GetType("ServerSync.ConfigSync", false);
            if (type != null)
            {
                // Finding the type counts as sync unless its static registry can be read.
                result = true;
                try
                {
                    var listField = AccessTools.Field(type, "configSyncs");
                    var countField = AccessTools.Field(type, "allConfigs");
                    // Example: two registered instances, one with an empty allConfigs and one with
                    // entries, give true.
                    if (listField?.GetValue(null) is System.Collections.IEnumerable syncs && countField != null)
                    {
                        // Instances may stay registered without configs: only one
                        // that holds configs counts.
                        result = false;
                        foreach (var s in syncs)
                        {
                            if (countField.GetValue(s) is System.Collections.IEnumerable configs &&
                                configs.GetEnumerator().MoveNext()) { result = true; break; }
                        }
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogDebug($"Could not inspect ServerSync in {assembly.GetName().Name}: {e.Message}");
                }
            }
            ServerSyncCache[assembly] = result;
            return result;
        }

        // A ConfigurationManager-style "admin only" entry (Jotunn): the mod itself treats it
        // as a server setting that clients must not override. Recognition by name and value
        // type: Jotunn is not a compile dependency of this plugin.
        public static bool IsJotunnAdminOnly(ConfigEntryBase entry)
        {
            // Tags come from the entry description; IsAdminOnly can be either a property or a
            // field.
            if (entry.Description?.Tags is IEnumerable<object> tags)
                foreach (var tag in tags)
                {
                    if (tag == null) continue;
                    var type = tag.GetType();
                    // Both the type name and the assembly name must match.
                    if (type.Name != "ConfigurationManagerAttributes" || type.Assembly.GetName().Name != "Jotunn") continue;
                    var value = AccessTools.Property(type, "IsAdminOnly")?.GetValue(tag, null)
                                ?? AccessTools.Field(type, "IsAdminOnly")?.GetValue(tag);
                    if (value is bool b && b) return true;
                }
            return false;
        }

        public static HashSet<string> SplitList(string value)
        {
            // Example: " a.b , ,A.B" yields a single GUID "a.b", because empty parts are dropped
            // and case is ignored.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(value)) return result;
            foreach (var part in value.Split(','))
            {
                var guid = part.Trim();
                if (guid.Length > 0) result.Add(guid);
            }
            return result;
        }
    }
}
