using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TitanPaint.Core.Codecs;

/// <summary>
/// A single-sided CPC DATA format disc: 40 tracks of nine 512-byte sectors,
/// 1024-byte allocation blocks and 64 directory entries, written out as a
/// CPCEMU disc image (.DSK).
/// </summary>
public sealed class DskImage
{
	public const int Tracks = 40;
	public const int SectorsPerTrack = 9;
	public const int SectorSize = 512;
	public const int BlockSize = 1024;
	public const int DirectoryEntries = 64;
	public const int TotalBlocks = 180;
	public const int DirectoryBlocks = 2;
	/// <summary>
	/// Two blocks are kept for the directory, so 178 blocks × 1024 = 182272 bytes are left for
	/// files.
	/// </summary>
	public const int Capacity = (TotalBlocks - DirectoryBlocks) * BlockSize;

	/// <summary>The disc space a file of this length takes up, in whole blocks.</summary>
	public static int SpaceFor(int length) => (length + BlockSize - 1) / BlockSize * BlockSize;

	private const byte FirstSectorId = 0xC1;
	private const byte Filler = 0xE5;
	/// <summary>A directory records only how many 128-byte records are occupied.</summary>
	private const int RecordSize = 128;
	private const int BlocksPerEntry = 16;

	/// <summary>
	/// The order of the sector IDs within each track, as written to the track header. Sector n of a
	/// track still holds logical sector n.
	/// </summary>
	private static readonly byte[] Interleave = [0xC1, 0xC6, 0xC2, 0xC7, 0xC3, 0xC8, 0xC4, 0xC9, 0xC5];

	private readonly byte[] data = new byte[Tracks * SectorsPerTrack * SectorSize];
	private readonly List<(string Name, string Extension)> files = new();
	/// <summary>
	/// Blocks 0 and 1 hold the directory, so file data starts at block 2. Files are laid out one
	/// after another and are never freed.
	/// </summary>
	private int nextBlock = DirectoryBlocks;
	private int nextEntry;

	public DskImage() => data.AsSpan().Fill(Filler);

	public int FreeBytes => (TotalBlocks - nextBlock) * BlockSize;

	public void AddFile(string? name, string? extension, ReadOnlySpan<byte> content)
	{
		var dosName = AmsdosHeader.NormaliseName(name, 8);
		var dosExtension = AmsdosHeader.NormaliseName(extension, 3);
		if (dosName.Length == 0) throw new ArgumentException("A CPC file needs a name.", nameof(name));
		if (files.Contains((dosName, dosExtension))) throw new InvalidOperationException(dosName + "." + dosExtension + " is already on the disc.");

		// An empty file still uses one block and one directory entry.
		var blocks = Math.Max(1, (content.Length + BlockSize - 1) / BlockSize);
		// Each directory entry maps 16 blocks, so a file of 40 blocks takes 3 entries.
		var entries = Math.Max(1, (blocks + BlocksPerEntry - 1) / BlocksPerEntry);
		if (nextBlock + blocks > TotalBlocks) throw new InvalidOperationException("The disc is full.");
		if (nextEntry + entries > DirectoryEntries) throw new InvalidOperationException("The disc directory is full.");
		// The name is recorded only after the capacity checks pass, so a rejected file leaves no
		// trace.
		files.Add((dosName, dosExtension));

		var records = (content.Length + RecordSize - 1) / RecordSize;
		for (var extent = 0; extent < entries; extent++)
		{
			var entry = new byte[32];
			entry[0] = 0; // user
			for (var i = 0; i < 8; i++) entry[1 + i] = i < dosName.Length ? (byte)dosName[i] : (byte)' ';
			for (var i = 0; i < 3; i++) entry[9 + i] = i < dosExtension.Length ? (byte)dosExtension[i] : (byte)' ';
			entry[12] = (byte)extent;
			// Records left in this extent, capped at 128. For example, 300 records gives 128, 128,
			// then 44.
			entry[15] = (byte)Math.Min(RecordSize, records - extent * RecordSize);
			for (var i = 0; i < BlocksPerEntry; i++)
			{
				var block = extent * BlocksPerEntry + i;
				// Block numbers are stored in one byte, which holds because TotalBlocks is 180.
				entry[16 + i] = block < blocks ? (byte)(nextBlock + block) : (byte)0;
			}
			entry.CopyTo(data, nextEntry * 32);
			nextEntry++;
		}

		// The last record is filled out with EOF; ReadFiles cuts a file at
		// its header's length again.
		content.CopyTo(data.AsSpan(nextBlock * BlockSize));
		var start = nextBlock * BlockSize + content.Length;
		var end = nextBlock * BlockSize + records * RecordSize;
		// The fill runs only to the end of the last record. The rest of the block keeps the &E5
		// filler.
		data.AsSpan(start, end - start).Fill(0x1A);
		nextBlock += blocks;
	}

	/// <summary>The image as a CPCEMU disc image (.DSK).</summary>
	public byte[] ToBytes()
	{
		// Each track is a 256-byte Track-Info header followed by nine 512-byte sectors.
		const int trackSize = 256 + SectorsPerTrack * SectorSize;
		var image = new byte[256 + Tracks * trackSize];
		Encoding.ASCII.GetBytes("MV - CPCEMU Disk-File\r\nDisk-Info\r\n").CopyTo(image, 0);
		Encoding.ASCII.GetBytes("TITAN Paint").CopyTo(image, 34);
		image[48] = Tracks;
		image[49] = 1;
		image[50] = (byte)(trackSize & 0xFF);
		image[51] = (byte)(trackSize >> 8);
		for (var track = 0; track < Tracks; track++)
		{
			var offset = 256 + track * trackSize;
			Encoding.ASCII.GetBytes("Track-Info\r\n").CopyTo(image, offset);
			image[offset + 16] = (byte)track;
			image[offset + 17] = 0;
			image[offset + 20] = 2;
			image[offset + 21] = SectorsPerTrack;
			image[offset + 22] = 0x4E;
			image[offset + 23] = Filler;
			for (var i = 0; i < SectorsPerTrack; i++)
			{
				var id = Interleave[i];
				var info = offset + 24 + i * 8;
				image[info] = (byte)track;
				image[info + 1] = 0;
				image[info + 2] = id;
				// Size code 2 means 128 << 2 = 512-byte sectors.
				image[info + 3] = 2;
				// Sector IDs start at &C1, so ID &C1 + k maps to logical sector k of the track.
				var sector = track * SectorsPerTrack + (id - FirstSectorId);
				data.AsSpan(sector * SectorSize, SectorSize).CopyTo(image.AsSpan(offset + 256 + i * SectorSize));
			}
		}
		return image;
	}

	/// <summary>Read the files out of a CPC disc image (.DSK).</summary>
	public static IReadOnlyList<DiscFile> ReadFiles(ReadOnlySpan<byte> dsk)
	{
		var sectors = ReadSectors(dsk);

		byte[] Block(int block)
		{
			var bytes = new byte[BlockSize];
			for (var half = 0; half < 2; half++)
			{
				// A 1024-byte block is two consecutive 512-byte logical sectors, and a block can
				// cross into the next track.
				var sector = block * 2 + half;
				if (!sectors.TryGetValue((sector / SectorsPerTrack, (byte)(FirstSectorId + sector % SectorsPerTrack)), out var content))
					throw new InvalidDataException("This is not a DATA format disc.");
				content.CopyTo(bytes, half * SectorSize);
			}
			return bytes;
		}

		var directory = Block(0).Concat(Block(1)).ToArray();
		var extents = new Dictionary<(int User, string Name, string Extension), List<(int Extent, int Records, byte[] Blocks)>>();
		for (var i = 0; i < DirectoryEntries; i++)
		{
			var entry = directory.AsSpan(i * 32, 32);
			// User numbers above 15 cover erased entries (&E5) and unused slots, so those are
			// skipped.
			if (entry[0] > 15) continue;
			// Bit 7 of the name bytes carries attribute flags such as read-only, so it is masked
			// off before decoding.
			var name = Encoding.ASCII.GetString(entry.Slice(1, 8).ToArray().Select(b => (byte)(b & 0x7F)).ToArray()).TrimEnd();
			var extension = Encoding.ASCII.GetString(entry.Slice(9, 3).ToArray().Select(b => (byte)(b & 0x7F)).ToArray()).TrimEnd();
			var key = ((int)entry[0], name, extension);
			if (!extents.TryGetValue(key, out var list)) extents[key] = list = new();
			list.Add((entry[12], entry[15], entry.Slice(16, 16).ToArray()));
		}

		var result = new List<DiscFile>();
		foreach (var ((user, name, extension), parts) in extents)
		{
			using var stream = new MemoryStream();
			foreach (var (_, records, blocks) in parts.OrderBy(p => p.Extent))
			{
				var left = records * RecordSize;
				foreach (var block in blocks)
				{
					// A zero block number marks the end of an extent's block list. Block 0 is
					// always directory space, so it never holds file data.
					if (left <= 0 || block == 0) break;
					if (block >= TotalBlocks) throw new InvalidDataException("The disc directory is damaged.");
					var count = Math.Min(BlockSize, left);
					stream.Write(Block(block), 0, count);
					left -= count;
				}
			}
			var content = stream.ToArray();
			var header = AmsdosHeader.TryParse(content);
			// If there is a valid AMSDOS header, the EOF padding is cut off using the length it
			// records. A headerless file keeps its whole last record.
			if (header is not null && RecordSize + header.Length <= content.Length)
				content = content[..(RecordSize + header.Length)];
			result.Add(new DiscFile(user, name, extension, content));
		}
		return result;
	}

	private static Dictionary<(int Track, byte Sector), byte[]> ReadSectors(ReadOnlySpan<byte> dsk)
	{
		var signature = dsk.Length >= 256 ? Encoding.ASCII.GetString(dsk[..8]) : "";
		var extended = signature == "EXTENDED";
		if (!extended && signature != "MV - CPC") throw new InvalidDataException("This is not a CPC disc image (.DSK).");

		int tracks = dsk[48], sides = dsk[49];
		var trackSize = dsk[50] | dsk[51] << 8;
		var sectors = new Dictionary<(int Track, byte Sector), byte[]>();
		var offset = 256;
		for (var i = 0; i < tracks * sides; i++)
		{
			// In the EXTENDED format each track's size comes from a table of high bytes, and a
			// zero entry means the track is unformatted.
			var size = extended ? dsk[52 + i] * 256 : trackSize;
			if (size == 0) continue;
			if (offset + size > dsk.Length) throw new InvalidDataException("The disc image is truncated.");
			var track = dsk.Slice(offset, size);
			int count = track[21], side = track[17];
			var position = 256;
			for (var s = 0; s < count; s++)
			{
				var info = track.Slice(24 + s * 8, 8);
				// In the standard format, sector length follows the size code, capped at code 6
				// (8192 bytes). Only the first 512 bytes are kept.
				var length = extended ? info[6] | info[7] << 8 : RecordSize << Math.Min(6, (int)info[3]);
				if (length == 0) length = RecordSize << Math.Min(6, (int)info[3]);
				// Only side 0 is read. Sectors are keyed by the track and sector ID stored in
				// their own info block.
				if (side == 0 && position + Math.Min(length, SectorSize) <= track.Length)
					sectors[(info[0], info[2])] = track.Slice(position, Math.Min(length, SectorSize)).ToArray();
				position += length;
			}
			offset += size;
		}
		return sectors;
	}
}
