using System.Collections.Generic;

namespace ServerConfigSync;

/// <summary>
/// The server's settings as sent: per plugin GUID, each entry's serialized value.
/// </summary>
internal sealed class Snapshot
{
    public string ServerVersion;
    // Sorted, so that the same settings always serialize to the same bytes.
    public SortedDictionary<string, List<SettingValue>> Plugins =
        new SortedDictionary<string, List<SettingValue>>(System.StringComparer.Ordinal);
    // Server side only, logged by ServerSide.Rebuild; not sent.
    public List<string> Summary = new List<string>();
}

internal sealed class SettingValue
{
    public string Section;
    public string Key;
    public string Value;
}
