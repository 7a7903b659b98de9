/*
 * Builds Z80 machine code in a byte list that starts at origin, so Here is the address of the next
 * byte. Label records the current address; Call, LdHl, Jp and Jr aimed at a label emit a zero
 * placeholder and log a fixup. ToBytes patches every placeholder from the label table, so a label
 * may be defined after its use but must exist by then.
 */
using System.Buffers.Binary;
using TitanPaint.Core.Hardware;

namespace TitanPaint.Core.Codecs;

/// <summary>A deliberately tiny Z80 assembler: a handful of instructions, with
/// labels and jumps resolved at output time.</summary>
internal sealed class Z80Assembler
{
    private int origin;
    private readonly List<byte> bytes;
    private readonly Dictionary<string, int> labels;
    /// <summary>
    /// At is an index into bytes, not an address; Relative marks a one-byte JR displacement.
    /// </summary>
    private readonly List<(int At, string Label, bool Relative)> fixups;

    public Z80Assembler(int origin)
    {
        this.origin = origin;
        bytes = [];
        labels = [];
        fixups = [];
    }

    public int Here => origin + bytes.Count;

    public void Emit(params int[] values)
    {
        foreach (var value in values) bytes.Add((byte)value);
    }

    public void Emit(ReadOnlySpan<byte> values)
    {
        foreach (var value in values) bytes.Add(value);
    }

    /// <summary>
    /// Dictionary.Add throws on a name defined twice.
    /// </summary>
    public void Label(string name) => labels.Add(name, origin + bytes.Count);

    /// <summary>LDIR with literal addresses.</summary>
    public void Ldir(int from, int to, int count)
    {
        // Operands go low byte first; Emit keeps only the low eight bits of each value.
        Emit(0x21, from & 0xFF, from >> 8);     // LD HL,from
        Emit(0x11, to & 0xFF, to >> 8);         // LD DE,to
        Emit(0x01, count & 0xFF, count >> 8);   // LD BC,count
        Emit(0xED, 0xB0);                       // LDIR
    }

    public void Call(string label) => Absolute(0xCD, label);
    public void Call(int address) => Emit(0xCD, address & 0xFF, address >> 8);
    public void LdHl(string label) => Absolute(0x21, label);
    public void Jp(string label) => Absolute(0xC3, label);

    /// <summary>JR with condition (0x20 = NZ, 0x30 = NC, 0x18 = always) to a label.</summary>
    public void Jr(string label, int sense = 0x18)
    {
        Emit(sense, 0x00);
        fixups.Add((bytes.Count - 1, label, true));
    }

    private void Absolute(int opcode, string label)
    {
        Emit(opcode, 0x00, 0x00);
        fixups.Add((bytes.Count - 2, label, false));
    }

    public byte[] ToBytes()
    {
        foreach (var (at, label, relative) in fixups)
        {
            var target = labels[label];
            if (relative)
            {
                // Example: origin 0x4000, JR opcode at index 0, operand at index 1, target 0x4010:
                // 0x4010 − 0x4002 = 14.
                var offset = target - (origin + at + 1);
                if (offset is < -128 or > 127) throw new InvalidOperationException($"JR to {label} is too far.");
                bytes[at] = (byte)offset;
            }
            else
            {
                bytes[at] = (byte)target;
                bytes[at + 1] = (byte)(target >> 8);
            }
        }
        return bytes.ToArray();
    }
}
