using System.IO;
using System.Linq;

namespace ServerConfigSync;

/// <summary>
/// Puts the parts of one transfer together; parts of a newer transfer drop those of an older one.
/// </summary>
internal sealed class ChunkAssembler
{
    // More parts than this would be a payload far beyond any config folder.
    private const int MaxParts = 1000;

    private int _token;
    private byte[][] _parts;

    // Returns null until every part of the token is in, then the whole payload in index order.
    public byte[] Add(int token, int index, int count, byte[] part)
    {
        if (count < 1 || count > MaxParts) throw new InvalidDataException($"bad part count {count}");
        if (index < 0 || index >= count) throw new InvalidDataException($"bad part index {index} of {count}");
        if (_parts == null || token != _token || _parts.Length != count)
        {
            _token = token;
            _parts = new byte[count][];
        }
        _parts[index] = part;
        if (_parts.Any(p => p == null)) return null;

        var whole = _parts.SelectMany(p => p).ToArray();
        _parts = null;
        return whole;
    }
}
