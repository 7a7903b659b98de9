/*
 * Builds a single-sided DATA disc in memory and reads files back from any CPCEMU image. AddFile
 * only appends: each file's directory entries take the next free slots in the first two blocks,
 * and its bytes take the next free blocks, so every file is contiguous. ToBytes cuts the flat
 * block array into 512-byte sectors and stores each track's sectors in interleaved order.
 * ReadFiles reverses this: ReadSectors indexes the side-0 sectors by track and ID, blocks are
 * rebuilt from pairs of logical sectors, and directory extents are joined by user, name and
 * extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace TitanPaint.Core.Codecs;
/// <summary>
/// A CPCEMU disc image (.DSK) with an AMSDOS/CP/M file system.
/// </summary>
/// <remarks>
/// A single-sided DATA format disc: 40 tracks of 9 sectors of 512 bytes numbered
/// from &amp;C1, used in blocks of 1 KB, with 64 directory entries in the first 2
/// blocks.
/// </remarks>
public sealed class DskImage
{
    public const int Tracks = 40, SectorsPerTrack = 9, SectorSize = 512, BlockSize = 1024;
    public const int DirectoryEntries = 64, TotalBlocks = 180, DirectoryBlocks = 2;
    /// <summary>The bytes outside the 2 directory blocks.</summary>
    public const int Capacity = (TotalBlocks - DirectoryBlocks) * BlockSize;
    /// <summary>
    /// nextBlock starts after the directory, so an empty disc reports Capacity, (180 - 2) * 1024 =
    /// 182272 bytes.
    /// </summary>
    public int FreeBytes => (TotalBlocks - nextBlock) * BlockSize;
    /// <summary>The bytes that a file of that length takes on the disc, in whole blocks.</summary>
    public static int SpaceFor(int length) => (length + BlockSize - 1) / BlockSize * BlockSize;
    /// <summary>
    /// Only the physical order inside a track changes; ToBytes maps each ID back to its logical
    /// slot, so the block layout is unaffected.
    /// </summary>
    private static readonly byte[] Interleave = { 0xC1, 0xC6, 0xC2, 0xC7, 0xC3, 0xC8, 0xC4, 0xC9, 0xC5 };
    private const byte FirstSectorId = 0xC1, Filler = 0xE5;
    private const int RecordSize = 128, BlocksPerEntry = 16;
    private readonly List<(string Name, string Extension)> files = new();
    /// <summary>
    /// Logical sector n lives at n * 512 and block b at b * 1024. The E5 fill makes unused
    /// directory entries read as deleted, because ReadFiles skips any entry whose first byte is
    /// above 15.
    /// </summary>
    private readonly byte[] data = new byte[TotalBlocks * BlockSize];
    private int nextEntry;
    private int nextBlock = DirectoryBlocks;
    public DskImage() => data.AsSpan().Fill(Filler);
    /// <summary>Adds a file to the image.</summary>
    /// <param name="content">The file's bytes as they go on the disc.</param>
    public void AddFile(string name, string extension, ReadOnlySpan<byte> content)
    {
        var baseName = AmsdosHeader.NormaliseName(name, 8);
        var ext = AmsdosHeader.NormaliseName(extension, 3);
        if (baseName.Length == 0) throw new ArgumentException("A CPC file needs a name.", nameof(name));
        // Names are compared after normalisation, so two names that normalise to the same text
        // clash.
        if (files.Contains((baseName, ext))) throw new InvalidOperationException($"{baseName}.{ext} is already on the disc.");
        // An empty file still takes one block and one entry. A 17000-byte file needs 17 blocks and
        // so 2 entries, as one entry lists at most 16 blocks.
        int blocks = Math.Max(1, (content.Length + BlockSize - 1) / BlockSize);
        int entries = Math.Max(1, (blocks + BlocksPerEntry - 1) / BlocksPerEntry);
        // Both limits are checked before any state changes, so a failed call leaves the image as
        // it was.
        if (nextBlock + blocks > TotalBlocks) throw new InvalidOperationException("The disc is full.");
        if (nextEntry + entries > DirectoryEntries) throw new InvalidOperationException("The disc directory is full.");
        files.Add((baseName, ext));
        int records = (content.Length + RecordSize - 1) / RecordSize;
        for (int e = 0; e < entries; e++)
        {
            var entry = new byte[32];
            entry[0] = 0;   // the user
            for (int i = 0; i < 8; i++) entry[1 + i] = i < baseName.Length ? (byte)baseName[i] : (byte)' ';
            for (int i = 0; i < 3; i++) entry[9 + i] = i < ext.Length ? (byte)ext[i] : (byte)' ';
            entry[12] = (byte)e;
            // An entry covers at most 16 KB, which is 128 records. For 17000 bytes there are 133
            // records: extent 0 gets 128 and extent 1 gets 5.
            entry[15] = (byte)Math.Min(RecordSize, records - e * RecordSize);
            for (int i = 0; i < BlocksPerEntry; i++)
            {
                int block = e * BlocksPerEntry + i;
                // Block numbers are absolute. A 0 in an unused slot is where ReadFiles stops
                // reading the entry.
                entry[16 + i] = block < blocks ? (byte)(nextBlock + block) : (byte)0;
            }
            entry.CopyTo(data, nextEntry * 32);
            nextEntry++;
        }
        content.CopyTo(data.AsSpan(nextBlock * BlockSize));
        int padStart = nextBlock * BlockSize + content.Length;
        // The pad runs only to the end of the last record. For 17000 bytes it ends at 133 * 128 =
        // 17024, which leaves 24 bytes of ^Z; the rest of the block keeps E5.
        int padEnd = nextBlock * BlockSize + records * RecordSize;
        data.AsSpan(padStart, padEnd - padStart).Fill(0x1A);   // ^Z, as CP/M often writes
        nextBlock += blocks;
    }
    /// <summary>Serialises the image: the CPCEMU headers and the fixed geometry.</summary>
    public byte[] ToBytes()
    {
        // 256 bytes of track info plus 9 sectors of 512 bytes.
        const int trackSize = 0x1300;
        var image = new byte[256 + Tracks * trackSize];
        Encoding.ASCII.GetBytes("MV - CPCEMU Disk-File\r\nDisk-Info\r\n").CopyTo(image, 0);
        Encoding.ASCII.GetBytes("TITAN Paint").CopyTo(image, 0x22);
        image[0x30] = Tracks;
        image[0x31] = 1;
        image[0x32] = 0;
        image[0x33] = 19;   // the track size, 0x1300
        for (int track = 0; track < Tracks; track++)
        {
            int t = 256 + track * trackSize;
            Encoding.ASCII.GetBytes("Track-Info\r\n").CopyTo(image, t);
            image[t + 0x10] = (byte)track;
            image[t + 0x11] = 0;
            // Size code 2 means 128 << 2 = 512-byte sectors, the same rule ReadSectors applies to
            // a standard image. 0x4E is the gap length and E5 the format filler.
            image[t + 0x14] = 2;
            image[t + 0x15] = SectorsPerTrack;
            image[t + 0x16] = 0x4E;
            image[t + 0x17] = Filler;
            for (int i = 0; i < SectorsPerTrack; i++)
            {
                byte id = Interleave[i];
                int info = t + 0x18 + i * 8;
                image[info] = (byte)track;
                image[info + 1] = 0;
                image[info + 2] = id;
                image[info + 3] = 2;
                // For example, track 1 with ID &C6 gives 9 + 5 = 14, so the sector's data comes
                // from offset 14 * 512.
                int logical = track * SectorsPerTrack + (id - FirstSectorId);
                data.AsSpan(logical * SectorSize, SectorSize).CopyTo(image.AsSpan(t + 0x100 + i * SectorSize, SectorSize));
            }
        }
        return image;
    }
    /// <summary>
    /// The files on a DSK image, reassembled from its sectors.
    /// </summary>
    public static IReadOnlyList<DiscFile> ReadFiles(ReadOnlySpan<byte> dsk)
    {
        var sectors = ReadSectors(dsk);
        // Block n is logical sectors 2n and 2n + 1, found by track and &C1-based ID; a disc with
        // other sector IDs fails here.
        byte[] Block(int n)
        {
            var block = new byte[BlockSize];
            for (int s = 0; s < BlockSize / SectorSize; s++)
            {
                int logical = n * 2 + s;
                if (!sectors.TryGetValue((logical / SectorsPerTrack, (byte)(FirstSectorId + logical % SectorsPerTrack)), out var source))
                    throw new InvalidDataException("This is not a DATA format disc.");
                source.CopyTo(block, s * SectorSize);
            }
            return block;
        }
        // 2 KB of directory, which is 64 entries of 32 bytes.
        var directory = Block(0).Concat(Block(1)).ToArray();
        var parts = new Dictionary<(int User, string Name, string Extension), List<(int Number, int Records, byte[] Blocks)>>();
        for (int e = 0; e < DirectoryEntries; e++)
        {
            var entry = directory.AsSpan(e * 32, 32);
            if (entry[0] > 15) continue;   // unused or deleted
            // The top bit of each character is masked off, so attribute flags kept there do not
            // change the name.
            var name = Encoding.ASCII.GetString(entry.Slice(1, 8).ToArray().Select(b => (byte)(b & 0x7F)).ToArray()).TrimEnd();
            var ext = Encoding.ASCII.GetString(entry.Slice(9, 3).ToArray().Select(b => (byte)(b & 0x7F)).ToArray()).TrimEnd();
            var key = (entry[0], name, ext);
            if (!parts.TryGetValue(key, out var list)) parts[key] = list = new();
            list.Add((entry[12], entry[15], entry.Slice(16, 16).ToArray()));
        }
        var files = new List<DiscFile>();
        foreach (var ((user, name, ext), list) in parts)
        {
            using var file = new MemoryStream();
            foreach (var (_, records, blocks) in list.OrderBy(x => x.Number))
            {
                // The entry's record count limits the bytes taken, so before any header trim a
                // file is a whole number of 128-byte records.
                int left = records * RecordSize;
                foreach (var n in blocks)
                {
                    if (left <= 0 || n == 0) break;
                    if (n >= TotalBlocks) throw new InvalidDataException("The disc directory is damaged.");
                    int take = Math.Min(BlockSize, left);
                    file.Write(Block(n), 0, take);
                    left -= take;
                }
            }
            var bytes = file.ToArray();
            // A file with an AMSDOS header is cut to the length the header gives.
            var hdr = AmsdosHeader.TryParse(bytes);
            // If the header's length does not fit in the bytes read, the record-padded length is
            // kept.
            if (hdr != null && AmsdosHeader.Size + hdr.Length <= bytes.Length) bytes = bytes[..(AmsdosHeader.Size + hdr.Length)];
            files.Add(new DiscFile(user, name, ext, bytes));
        }
        return files;
    }
    private static Dictionary<(int Track, byte Sector), byte[]> ReadSectors(ReadOnlySpan<byte> dsk)
    {
        // Anything shorter than the 256-byte disc header is rejected as having no magic.
        string magic = dsk.Length >= 256 ? Encoding.ASCII.GetString(dsk[..8]) : "";
        bool extended = magic == "EXTENDED";
        if (!extended && magic != "MV - CPC") throw new InvalidDataException("This is not a CPC disc image (.DSK).");
        int tracks = dsk[0x30], sides = dsk[0x31];
        // This is the little-endian fixed track size that ToBytes writes. Extended images instead
        // list each track's size in 256-byte units from offset 0x34, and a 0 there marks an
        // unformatted track, which is skipped.
        int fixedSize = dsk[0x32] | (dsk[0x33] << 8);
        var result = new Dictionary<(int, byte), byte[]>();
        int position = 256;
        for (int track = 0; track < tracks * sides; track++)
        {
            int size = extended ? dsk[0x34 + track] * 256 : fixedSize;
            if (size == 0) continue;
            if (position + size > dsk.Length) throw new InvalidDataException("The disc image is truncated.");
            var ti = dsk.Slice(position, size);
            int sectors = ti[0x15];
            int side = ti[0x11];
            int offset = 0x100;
            for (int s = 0; s < sectors; s++)
            {
                var info = ti.Slice(0x18 + s * 8, 8);
                // A standard image takes the sector length from the size code, 128 << N with N
                // capped at 6. An extended image uses the stored length and falls back to the code
                // when that length is 0.
                int len = extended ? info[6] | (info[7] << 8) : RecordSize << Math.Min(6, (int)info[3]);
                if (len == 0) len = RecordSize << Math.Min(6, (int)info[3]);
                // Only side 0 is kept, and only the first 512 bytes of each sector. Sectors are
                // keyed by the track and ID in their own info, so a repeated key overwrites the
                // earlier sector.
                if (side == 0 && offset + Math.Min(len, SectorSize) <= ti.Length)
                    result[(info[0], info[2])] = ti.Slice(offset, Math.Min(len, SectorSize)).ToArray();
                offset += len;
            }
            position += size;
        }
        return result;
    }
}
