/*
 * Saves a project as a tagged-chunk file and loads it back. Write emits the magic, a version word,
 * then INFO, PALT, one PAGE per page and END, each framed by Chunk as tag, length and data. Read
 * walks the frames, checks each length against the bytes left and keeps the palette and page
 * payloads. On END it hands them to Finish, which inflates the pages and applies the inks. INFO
 * must arrive before END; PALT and PAGE may sit anywhere before END.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Projects;

namespace TitanPaint.Core.Codecs;

/// <summary>The .TTP project: a magic, a version and tagged chunks. The eight pages
/// travel as deflate-compressed index planes, one chunk each.
/// v2 adds the sprite layout; v1 files still open.</summary>
public static class TtpFile
{
    public const ushort Version = 2; // what this build writes: v2 carries the sprite layout

    private static ReadOnlySpan<byte> Magic => "TTP\x1A"u8;

    public static byte[] Write(Project project)
    {
        using var output = new MemoryStream();
        using (var writer = new BinaryWriter(output, Encoding.ASCII, leaveOpen: true))
        {
            writer.Write(Magic);
            // Only a sprite layout is stamped 2; every other project is stamped 1, and Read
            // accepts any version up to Version.
            writer.Write(project.Format.IsSprites ? (ushort)2 : (ushort)1);
            // Machine flag (1 for Plus), mode, layout, active page and page count; Read decodes
            // the first four and clamps the page index in Finish.
            Chunk(writer, "INFO", [
                project.Machine == MachineKind.Plus ? (byte)1 : (byte)0,
                (byte)project.Format.Mode, (byte)project.Format.Layout,
                (byte)project.ActivePageIndex, Project.PageCount]);
            // The 17 inks as GA words (firmware numbers on a classic machine).
            var paletteBytes = new byte[34];
            for (var ink = 0; ink <= Palette.BorderPen; ink++)
            {
                var color = project.Palette[ink];
                // A classic ink is stored as its firmware number in a 16-bit slot, so both
                // machines share the 34-byte layout that Finish decodes.
                var word = color.Machine == MachineKind.Plus ? color.AsicWord : (ushort)color.FirmwareNumber;
                paletteBytes[2 * ink] = (byte)word;
                paletteBytes[2 * ink + 1] = (byte)(word >> 8);
            }
            Chunk(writer, "PALT", paletteBytes);
            for (var index = 0; index < Project.PageCount; index++)
            {
                using var packed = new MemoryStream();
                packed.WriteByte((byte)index);
                // Disposing the deflate stream before ToArray writes its final block, and
                // leaveOpen keeps the MemoryStream usable; each payload is the page index byte
                // followed by raw deflate data.
                using (var deflate = new DeflateStream(packed, CompressionLevel.SmallestSize, leaveOpen: true))
                    deflate.Write(project.Pages[index].Image.Pixels);
                Chunk(writer, "PAGE", packed.ToArray());
            }
            Chunk(writer, "END ", []);
            writer.Flush();
            return output.ToArray();
        }
    }

    public static Project Read(ReadOnlySpan<byte> file)
    {
        if (file.Length < 6 || !file[..4].SequenceEqual(Magic))
            throw new InvalidDataException("This is not a TITAN Paint project (.TTP).");
        var version = BinaryPrimitives.ReadUInt16LittleEndian(file[4..]);
        if (version > Version)
            throw new InvalidDataException($"This project was saved by a newer TITAN Paint (format {version}).");

        Project? project = null;
        var activePage = 0;
        byte[]? paletteData = null;
        var pages = new List<(int Index, byte[] Data)>();
        var position = 6;
        while (true)
        {
            if (position + 8 > file.Length)
                throw new InvalidDataException("The project file is truncated.");
            var tag = Encoding.ASCII.GetString(file.Slice(position, 4));
            var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(file[(position + 4)..]);
            position += 8;
            // A length of 2^31 or more becomes negative after the cast, and is caught here
            // together with overruns, which are measured against what is left so no sum overflows.
            if (length < 0 || length > file.Length - position)
                throw new InvalidDataException("The project file is truncated.");
            var data = file.Slice(position, length);
            position += length;
            switch (tag)
            {
                case "INFO":
                    if (length < 5) throw new InvalidDataException("Damaged project header.");
                    // Values above 2 are rejected before they are cast to ScreenMode and
                    // ScreenLayout.
                    if (data[1] > 2)
                        throw new InvalidDataException("Unknown screen mode in the project.");
                    if (data[2] > 2)
                        throw new InvalidDataException("Unknown screen layout in the project.");
                    var machine = data[0] == 1 ? MachineKind.Plus : MachineKind.Classic;
                    var format = ScreenFormat.Create((ScreenMode)data[1], (ScreenLayout)data[2]);
                    if (format.IsSprites && machine != MachineKind.Plus)
                        throw new InvalidDataException("Hardware sprites need an Amstrad Plus project.");
                    project = new Project(machine, format);
                    activePage = data[3];
                    break;
                case "PALT":
                    paletteData = data.ToArray();
                    break;
                case "PAGE":
                    if (length < 1) throw new InvalidDataException("Damaged page.");
                    // Indices are kept as read; a repeated index is decoded twice in Finish and
                    // the last one wins.
                    pages.Add((data[0], data[1..].ToArray()));
                    break;
                case "END ":
                    return Finish(project, activePage, paletteData, pages);
                default:
                    // The header and payload were already stepped over, so an unknown tag is
                    // simply passed by.
                    continue; // a chunk from a newer version: skipped
            }
        }
    }

    private static Project Finish(Project? project, int activePage, byte[]? paletteData,
        List<(int Index, byte[] Data)> pages)
    {
        if (project is null) throw new InvalidDataException("The project header is missing.");
        // Shorter palette data is ignored and the project keeps the inks it was built with; bytes
        // past 34 are not read.
        if (paletteData is { Length: >= 34 })
            for (var ink = 0; ink <= Palette.BorderPen; ink++)
            {
                // Example: bytes 0x34, 0x12 give 0x1234, passed on as nibbles 3, 2 and 4; a
                // classic value above 26 falls back to 0.
                var word = paletteData[2 * ink] | paletteData[2 * ink + 1] << 8;
                project.Palette[ink] = project.Machine == MachineKind.Plus
                    ? HardwareColor.Plus((word >> 4) & 15, (word >> 8) & 15, word & 15)
                    : HardwareColor.Classic(word <= 26 ? word : 0);
            }
        foreach (var (index, data) in pages)
        {
            if (index >= Project.PageCount) continue;
            var target = project.Pages[index].Image;
            var pixels = new byte[target.Width * target.Height];
            using (var deflate = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
                deflate.ReadExactly(pixels);
            // Checked before Restore, so the image is only handed inks below InkCount.
            foreach (var pixel in pixels)
                if (pixel >= target.InkCount)
                    throw new InvalidDataException("A page holds an ink the screen mode does not have.");
            target.Restore(pixels);
        }
        project.ActivePageIndex = activePage < Project.PageCount ? activePage : 0;
        return project;
    }

    private static void Chunk(BinaryWriter writer, string tag, byte[] data)
    {
        writer.Write(Encoding.ASCII.GetBytes(tag));
        // BinaryWriter writes the length little-endian, matching ReadUInt32LittleEndian in Read;
        // the tag must be four ASCII characters to keep the frames aligned.
        writer.Write((uint)data.Length);
        writer.Write(data);
    }
}
