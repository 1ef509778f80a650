/*
 * Serialize writes the server version, then for each plug-in its GUID, its entry count and each
 * entry's section, key and value. It uses BinaryWriter's 32-bit counts and length-prefixed UTF-8
 * strings. Deserialize reads the same order back and rejects negative counts and leftover bytes.
 * Split cuts the resulting bytes into chunks of at most PartSize, which have to be joined in order
 * before they can be deserialized.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ServerConfigSync;

/// <summary>
/// The snapshot's wire form (protocol 1), and its split into parts small enough for one package.
/// </summary>
internal static class Protocol
{
    // Below the 250000 bytes that a client accepts in one part.
    public const int PartSize = 200000;

    public static byte[] Serialize(Snapshot snapshot)
    {
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8))
        {
            // A null version or value is written as an empty string, so it comes back as "" rather
            // than null.
            writer.Write(snapshot.ServerVersion ?? "");
            writer.Write(snapshot.Plugins.Count);
            foreach (var plugin in snapshot.Plugins)
            {
                writer.Write(plugin.Key);
                writer.Write(plugin.Value.Count);
                foreach (var setting in plugin.Value)
                {
                    writer.Write(setting.Section);
                    writer.Write(setting.Key);
                    writer.Write(setting.Value ?? "");
                }
            }
        }
        // Called after the using block, so the writer has flushed. MemoryStream.ToArray still
        // works after disposing the writer has closed the stream.
        return stream.ToArray();
    }

    // Throws on truncated or malformed data.
    public static Snapshot Deserialize(byte[] data)
    {
        using var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
        var snapshot = new Snapshot { ServerVersion = reader.ReadString() };
        for (int plugins = Count(reader); plugins > 0; plugins--)
        {
            var guid = reader.ReadString();
            var settings = new List<SettingValue>();
            for (int count = Count(reader); count > 0; count--)
                settings.Add(new SettingValue { Section = reader.ReadString(), Key = reader.ReadString(), Value = reader.ReadString() });
            // A GUID that appears twice keeps the later list.
            snapshot.Plugins[guid] = settings;
        }
        if (reader.BaseStream.Position != data.Length) throw new InvalidDataException("unexpected data after the settings");
        return snapshot;
    }

    public static List<byte[]> Split(byte[] payload)
    {
        var parts = new List<byte[]>();
        int offset = 0;
        do
        {
            // For 450000 bytes this takes 0..200000, 200000..400000 and 400000..450000. The
            // do-while turns an empty payload into one empty part rather than none.
            var part = payload[offset..System.Math.Min(offset + PartSize, payload.Length)];
            parts.Add(part);
            offset += part.Length;
        } while (offset < payload.Length);
        return parts;
    }

    private static int Count(BinaryReader reader)
    {
        int count = reader.ReadInt32();
        if (count < 0) throw new InvalidDataException($"bad count {count}");
        return count;
    }
}
