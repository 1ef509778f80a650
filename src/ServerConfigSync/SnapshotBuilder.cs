/*
 * Walks every plug-in Chainloader has registered, skipping this one, any without a config and any
 * whose file is BepInEx.cfg. For each of the rest it either records why nothing goes out or copies
 * each entry's serialized value. Each plug-in it gets that far with also leaves one line in
 * Summary.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;

namespace ServerConfigSync;

/// <summary>
/// Collects the settings of the other loaded mods that EntryFilter lets through.
/// </summary>
internal static class SnapshotBuilder
{
    public static Snapshot Build()
    {
        var snapshot = new Snapshot { ServerVersion = Plugin.Version };
        foreach (var info in Chainloader.PluginInfos.Values)
        {
            var guid = info.Metadata.GUID;
            var config = info.Instance?.Config;
            if (guid == Plugin.Guid || config == null || Plugin.IsCoreConfig(config)) continue;
            if (!EntryFilter.IsPluginSelected(guid))
            {
                snapshot.Summary.Add($"{guid}: not selected, nothing sent");
                continue;
            }
            if (EntryFilter.SyncsItself(info, out var how))
            {
                snapshot.Summary.Add($"{guid}: syncs its settings itself ({how}), nothing sent");
                continue;
            }

            var settings = new List<SettingValue>();
            int keybinds = 0, secrets = 0, adminOnly = 0;
            foreach (var pair in config)
            {
                var entry = pair.Value;
                var value = entry.GetSerializedValue();
                // The checks run in this order, so every entry lands in exactly one bucket; a
                // keybind that also looks secret counts only as a keybind.
                if (EntryFilter.IsKeybind(entry)) keybinds++;
                else if (EntryFilter.LooksSecret(entry, value)) secrets++;
                else if (EntryFilter.IsJotunnAdminOnly(entry)) adminOnly++;
                else settings.Add(new SettingValue { Section = entry.Definition.Section, Key = entry.Definition.Key, Value = value });
            }
            // Stored even when every entry was left out, so the plug-in still travels with an
            // empty list.
            snapshot.Plugins[guid] = settings;
            // For 4 sent and 1 keybind this reads "guid: 4 setting(s) sent, 1 keybind(s) left
            // out".
            snapshot.Summary.Add($"{guid}: {settings.Count} setting(s) sent" +
                                 (keybinds > 0 ? $", {keybinds} keybind(s) left out" : "") +
                                 (secrets > 0 ? $", {secrets} secret(s) left out" : "") +
                                 (adminOnly > 0 ? $", {adminOnly} admin-only left out (Jotunn sends those)" : ""));
        }
        return snapshot;
    }
}
