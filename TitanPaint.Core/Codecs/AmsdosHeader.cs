namespace TitanPaint.Core.Codecs;

/// <summary>The 128-byte header AMSDOS puts in front of binary files.</summary>
public sealed record AmsdosHeader(
    string Name,
    string Extension,
    AmsdosFileType Type,
    int LoadAddress,
    int Length,
    int EntryAddress)
{
    public const int Size = 128;

    /// <summary>Builds the header with a valid checksum.</summary>
    public byte[] ToBytes()
    {
        var h = new byte[Size];
        WriteName(h.AsSpan(1, 8), Name);
        WriteName(h.AsSpan(9, 3), Extension);
        h[18] = (byte)Type;
        // Length is written at offsets 19 and 24 and again as a 24-bit value at 64, which is where
        // TryParse reads it back.
        Word(h, 19, Length);
        Word(h, 21, LoadAddress);
        // Bytes outside the written fields stay zero.
        h[23] = 0xFF;
        Word(h, 24, Length);
        Word(h, 26, EntryAddress);
        h[64] = (byte)Length;
        h[65] = (byte)(Length >> 8);
        h[66] = (byte)(Length >> 16);
        // The checksum covers bytes 0-66 and is written after them, so it must come last.
        Word(h, 67, Checksum(h));
        return h;
    }

    /// <summary>The header at the start of <paramref name="data"/>, or null if there is none or it is corrupt.</summary>
    public static AmsdosHeader? TryParse(ReadOnlySpan<byte> data)
    {
        if (data.Length < Size) return null;
        var stored = data[67] | data[68] << 8;
        // A zero sum is rejected as well, so a block of zeros is never taken for a header.
        if (stored != Checksum(data) || stored == 0) return null;
        var name = System.Text.Encoding.ASCII.GetString(data.Slice(1, 8)).TrimEnd();
        var extension = System.Text.Encoding.ASCII.GetString(data.Slice(9, 3)).TrimEnd();
        var length = data[64] | data[65] << 8 | data[66] << 16;
        return new AmsdosHeader(name, extension, (AmsdosFileType)data[18],
            data[21] | data[22] << 8, length, data[26] | data[27] << 8);
    }

    /// <summary>
    /// Keeps the characters AMSDOS filenames allow, uppercased. Low-level tools can
    /// smuggle other bytes into headers, so the names a loader or DIR shows must not
    /// be arbitrary.
    /// </summary>
    public static string NormaliseName(string name, int maxLength)
    {
        var result = new System.Text.StringBuilder();
        var upper = name.ToUpperInvariant();
        for (var i = 0; i < upper.Length && result.Length < maxLength; i++)
        {
            var c = upper[i];
            // The test runs after uppercasing, so lowercase letters are kept as capitals and
            // everything else is dropped, not replaced.
            if (c is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_' or '$' or '@' or '#' or '-')
                result.Append(c);
        }
        return result.ToString();
    }

    private static void WriteName(Span<byte> target, string text)
    {
        // Names are space-padded to the field width, which TryParse removes with TrimEnd.
        target.Fill((byte)' ');
        var safe = NormaliseName(text, target.Length);
        for (var i = 0; i < safe.Length; i++)
            target[i] = (byte)safe[i];
    }

    private static int Checksum(ReadOnlySpan<byte> h)
    {
        var sum = 0;
        // Sum of bytes 0-66 kept to 16 bits.
        for (var i = 0; i <= 66; i++) sum += h[i];
        return sum & 0xFFFF;
    }

    private static void Word(byte[] h, int offset, int value)
    {
        h[offset] = (byte)value;
        h[offset + 1] = (byte)(value >> 8);
    }
}
