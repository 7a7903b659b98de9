using System.Text;
namespace TitanPaint.Core.Codecs;

/// <summary>Tokenises a BASIC program so it can be put on a disc.</summary>
/// <remarks>
/// A program line is a length, the line number, tokenised text and a zero; the program ends with two
/// zero bytes.
/// </remarks>
public static class BasicProgram
{
    /// <summary>Where a tokenised program loads.</summary>
    public const int LoadAddress = 0x170;

    private static readonly Dictionary<string, byte> Keywords = new()
    {
        ["BORDER"] = 0x82, ["CALL"] = 0x83, ["CLS"] = 0x8a, ["END"] = 0x98,
        ["GOTO"] = 0xa0, ["INK"] = 0xa2, ["LOAD"] = 0xa8, ["MEMORY"] = 0xaa,
        ["MODE"] = 0xad, ["REM"] = 0xc5,
    };

    /// <summary>Turns BASIC source — one line per element — into a tokenised program.</summary>
    public static byte[] Tokenise(IEnumerable<string> lines)
    {
        var program = new List<byte>();
        int previous = 0;
        foreach (var text in lines)
        {
            int separator = text.IndexOf(' ');
            if (separator <= 0 || !int.TryParse(text.AsSpan(0, separator), out int number)
                || number <= previous || number > 65535)
            {
                throw new ArgumentException($"Bad BASIC line: {text}");
            }
            previous = number;
            var body = TokeniseStatements(text[(separator + 1)..]);
            int length = 4 + body.Count + 1;
            if (length > 255) { throw new ArgumentException($"BASIC line {number} is too long."); }
            program.AddRange([(byte)length, 0, (byte)number, (byte)(number >> 8), ..body]);
            program.Add(0);
        }
        program.AddRange([0, 0]); // End of program.
        return program.ToArray();
    }

    /// <summary>A tokenised program with its AMSDOS header.</summary>
    public static byte[] File(string name, IEnumerable<string> lines)
    {
        var data = Tokenise(lines);
        var header = new AmsdosHeader(name, "BAS", AmsdosFileType.Basic,
            LoadAddress, data.Length, 0);
        return [.. header.ToBytes(), .. data];
    }

    private static List<byte> TokeniseStatements(string text)
    {
        var result = new List<byte>();
        // After GOTO a number is a line number.
        bool afterGoto = false;
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c == '"')
            {
                int end = text.IndexOf('"', i + 1);
                end = end < 0 ? text.Length : end + 1;
                result.AddRange(Encoding.ASCII.GetBytes(text[i..end]));
                i = end;
            }
            else if (c == ':')
            {
                result.Add(0x01);
                i++;
            }
            else if (char.IsAsciiLetter(c))
            {
                // A word must be a keyword.
                int end = i;
                while (end < text.Length && char.IsAsciiLetterOrDigit(text[end])) { end++; }
                string word = text[i..end].ToUpperInvariant();
                if (!Keywords.TryGetValue(word, out byte token))
                {
                    throw new ArgumentException($"Unknown BASIC keyword: {word}");
                }
                result.Add(token);
                i = end;
                afterGoto = token == 0xa0;
                if (token == 0xc5) // REM takes the rest of the line, not tokens.
                {
                    result.AddRange(Encoding.ASCII.GetBytes(text[i..]));
                    break;
                }
                continue;
            }
            else if (c == '&')
            {
                // &hhhh is a two-byte number.
                int end = i + 1;
                while (end < text.Length && Uri.IsHexDigit(text[end])) { end++; }
                int value = Convert.ToInt32(text[(i + 1)..end], 16);
                result.AddRange([0x1c, (byte)value, (byte)(value >> 8)]);
                i = end;
            }
            else if (char.IsAsciiDigit(c))
            {
                int end = i;
                while (end < text.Length && char.IsAsciiDigit(text[end])) { end++; }
                int value = int.Parse(text[i..end]);
                if (afterGoto)
                {
                    // A line number follows GOTO.
                    result.AddRange([0x1e, (byte)value, (byte)(value >> 8)]);
                }
                else if (value <= 9)
                {
                    result.Add((byte)(0x0e + value)); // 0 to 9 each have a token.
                }
                else if (value <= 255)
                {
                    result.AddRange([0x19, (byte)value]);
                }
                else if (value <= 32767)
                {
                    result.AddRange([0x1a, (byte)value, (byte)(value >> 8)]);
                }
                else
                {
                    throw new ArgumentException($"Number too large for this tokeniser: {value}");
                }
                i = end;
            }
            else
            {
                result.Add((byte)c);
                i++;
            }
            if (c != ' ') { afterGoto = false; }
        }
        return result;
    }
}
