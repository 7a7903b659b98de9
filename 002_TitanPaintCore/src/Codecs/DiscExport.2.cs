using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Projects;

namespace TitanPaint.Core.Codecs;

public static class DiscExport
{
	public const string DefaultName = "TITAN";

	public static bool CanCompress(ScreenFormat format) => format.Layout == ScreenLayout.Standard;

	public static bool CanIncludePalette(MachineKind machine) => machine == MachineKind.Classic;

	/// <summary>
	/// The .BIN viewer is needed for every overscan screen, and on a Plus machine for uncompressed
	/// screens only; a compressed screen carries its own loader.
	/// </summary>
	private static bool NeedsRoutine(ScreenFormat format, DiscOptions options, MachineKind machine) =>
		format.Layout == ScreenLayout.Overscan ||
		(machine == MachineKind.Plus && !options.Compressed);

	/// <summary>
	/// Gives the names in the order Write puts the files on the disc, with repeated pages counted
	/// once.
	/// </summary>
	public static IReadOnlyList<string> FileNames(ScreenFormat format, DiscOptions options, MachineKind machine = MachineKind.Classic)
	{
		var name = CpcName(options.Name);
		var files = new List<string> { name + ".BAS" };
		if (NeedsRoutine(format, options, machine)) files.Add(name + ".BIN");
		var extension = options.Compressed ? ".SCP" : ".SCR";
		files.AddRange(ScreenNames(name, options.Pages.Distinct().Order().ToList())
			.Select(s => s + extension));
		if (options.IncludePalette && CanIncludePalette(machine)) files.Add(name + ".PAL");
		return files;
	}

	/// <summary>The disc space a set of screens needs, in bytes.</summary>
	public static int SpaceNeeded(ScreenFormat format, DiscOptions options,
		Func<int, int>? scpSize = null, MachineKind machine = MachineKind.Classic)
	{
		// A compressed screen can grow by a byte per 128 and carries its loader.
		var largest = 128 + (options.Compressed
			? format.MemorySize + format.MemorySize / 128 + 512
			: format.MemorySize);
		// The 400 and 239 are the sizes allowed for the BASIC loader and the palette file, each
		// behind a 128-byte header, and 512 is the size allowed for the viewer.
		return DskImage.SpaceFor(128 + 400) +
			(NeedsRoutine(format, options, machine) ? DskImage.SpaceFor(128 + 512) : 0) +
			options.Pages.Distinct().Sum(p => DskImage.SpaceFor(options.Compressed && scpSize is not null ? scpSize(p) : largest)) +
			(options.IncludePalette && CanIncludePalette(machine) ? DskImage.SpaceFor(128 + 239) : 0);
	}

	/// <summary>The size an exported .SCP of this page actually has.</summary>
	public static int ScpSize(Project project, int page) =>
		ScpFile.Write(project.Pages[page].Image, project.Format, project.Palette, "SCREEN").File.Length;

	/// <summary>How many pages of this format fit on a 180 KB disc.</summary>
	public static int MaxPages(ScreenFormat format, bool includePalette, MachineKind machine = MachineKind.Classic)
	{
		// Counts down from the eight-page limit and never returns fewer than one page, even when
		// one page would not fit.
		var pages = 8;
		while (pages > 1 && SpaceNeeded(format, new DiscOptions(DefaultName,
			Enumerable.Range(0, pages).ToList(), includePalette), null, machine) > DskImage.Capacity)
			pages--;
		return pages;
	}

	public static string CpcName(string? text)
	{
		var upper = AmsdosHeader.NormaliseName(text, 8);
		// A name that normalises to nothing falls back to DefaultName, so a null or blank name
		// still gives a valid file.
		return upper.Length > 0 ? upper : DefaultName;
	}

	/// <summary>What the files of a set of pages are called.</summary>
	public static IReadOnlyList<string> ScreenNames(string? name, IReadOnlyList<int> pages)
	{
		name = CpcName(name);
		// A single page keeps the bare name. Several pages take a one-digit suffix on a stem cut
		// to 7 characters, so "PICTURES" with pages 0 and 2 gives PICTURE1 and PICTURE3.
		if (pages.Count == 1) return [name];
		var stem = name.Length > 7 ? name[..7] : name;
		return pages.Select(p => stem + (p + 1).ToString(CultureInfo.InvariantCulture)).ToList();
	}

	public static DiscResult Write(Project project, DiscOptions options)
	{
		if (options.Pages.Count == 0) throw new ArgumentException("No page to put on the disc.", nameof(options));
		// The palette is dropped quietly rather than rejected, so the space check and the file
		// list both leave it out.
		if (!CanIncludePalette(project.Machine)) options = options with { IncludePalette = false };
		var pages = options.Pages.Distinct().Order().ToList();
		// The pages are checked only after duplicates are removed. Numbers outside 0 to 7 would
		// not fit the one-digit names.
		if (pages.Any(p => p < 0 || p >= 8)) throw new ArgumentOutOfRangeException(nameof(options));

		var name = CpcName(options.Name);
		var screens = ScreenNames(name, pages);
		var format = project.Format;
		var palette = project.Palette;
		var mode = (int)format.Mode;
		// Uses the worst-case compressed size, so a set that would only just fit after compression
		// is still refused here.
		if (SpaceNeeded(format, options, machine: project.Machine) > DskImage.Capacity)
			throw new ArgumentException($"{pages.Count} screens of {format.MemorySize / 1024} KB do not fit on a disc.", nameof(options));

		if (options.Compressed) return WriteCompressed(project, options, name, pages, screens);

		var overscan = format.Layout == ScreenLayout.Overscan;
		var plus = project.Machine == MachineKind.Plus;
		var listing = new List<string> { "10 REM TITAN Paint" };
		listing.Add(FormattableString.Invariant(
			$"20 MODE {mode}:BORDER {palette.Border.NearestClassic().FirmwareNumber}"));
		listing.Add("30 " + string.Join(":", Enumerable.Range(0, format.InkCount)
			.Select(i => FormattableString.Invariant($"INK {i},{palette[i].NearestClassic().FirmwareNumber}"))));
		var line = 40;
		if (overscan)
		{
			listing.Add(FormattableString.Invariant(
				$"{line} MEMORY &{0x17FF:X}:LOAD\"{name}.BIN\",&{0x9800:X4}"));
			line += 10;
		}
		else if (plus)
		{
			listing.Add(FormattableString.Invariant(
				$"{line} MEMORY &{0x97FF:X4}:LOAD\"{name}.BIN\",&{0x9800:X4}"));
			line += 10;
		}

		var firstPageLine = line;
		foreach (var screen in screens)
		{
			listing.Add(FormattableString.Invariant(
				$"{line} LOAD\"{screen}.SCR\",&{(overscan ? 0x1800 : format.MemoryBase):X4}:CALL &{(overscan || plus ? 0x9800 : 0xBB18):X4}"));
			line += 10;
		}
		// A single screen ends by going back to a MODE 1 text screen. Several screens loop back to
		// the first LOAD line for as long as the program runs.
		listing.Add(screens.Count == 1
			? FormattableString.Invariant($"{line} MODE 1:INK 0,1:INK 1,24:INK 2,20:INK 3,6:BORDER 1")
			: FormattableString.Invariant($"{line} GOTO {firstPageLine}"));
		// The tokenised loader plus 368 + 256 bytes must fit in the viewer's 2048-byte save area,
		// or the viewer could overwrite it.
		if (overscan && BasicProgram.Tokenise(listing).Length + 368 + 256 > 2048)
			throw new InvalidOperationException("The overscan loader is too long for the viewer's save area.");

		var disc = new DskImage();
		var files = new List<string>();
		disc.AddFile(name, "BAS", BasicProgram.File(name, listing));
		files.Add(name + ".BAS");
		if (overscan || plus)
		{
			disc.AddFile(name, "BIN", overscan ? OverscanViewer.File(name, format, plus ? palette : null) : PlusViewer.File(name, format, palette));
			files.Add(name + ".BIN");
		}
		for (var i = 0; i < pages.Count; i++)
		{
			disc.AddFile(screens[i], "SCR", ScrFile.Write(project.Pages[pages[i]].Image, format, load: true, name: screens[i]));
			files.Add(screens[i] + ".SCR");
		}
		if (options.IncludePalette)
		{
			disc.AddFile(name, "PAL", OcpPalette.Write(palette, format.Mode, load: true, name: name));
			files.Add(name + ".PAL");
		}
		return new DiscResult(disc.ToBytes(), "RUN\"" + name,
			files, listing);
	}

	/// <summary>Every screen as a compressed file under one BASIC loader.</summary>
	private static DiscResult WriteCompressed(Project project, DiscOptions options, string name,
		List<int> pages, IReadOnlyList<string> screens)
	{
		var format = project.Format;
		if (!CanCompress(format)) throw new NotSupportedException("Scp.StandardOnly");
		var scps = pages.Select((p, i) => ScpFile.Write(project.Pages[p].Image, format, project.Palette, screens[i])).ToList();

		var listing = new List<string> { "10 REM TITAN Paint" };
		// MEMORY goes one byte below the lowest load address of any .SCP, so every screen can load
		// without BASIC's workspace in the way.
		listing.Add(FormattableString.Invariant($"20 MEMORY &{scps.Min(s => s.Address) - 1:X4}"));
		var line = 30;
		var firstPageLine = line;
		for (var i = 0; i < scps.Count; i++)
		{
			listing.Add(FormattableString.Invariant($"{line} LOAD\"{screens[i]}.SCP\":CALL &{scps[i].Address:X4}"));
			// When the .SCP waits for a key itself, no &BB18 line follows it, and the line numbers
			// step by 10 rather than 20.
			if (ScpFile.WaitsForKey(project.Palette)) line += 10;
			else
			{
				listing.Add(FormattableString.Invariant($"{line + 10} CALL &BB18"));
				line += 20;
			}
		}
		// A lone compressed screen just ends; there is nothing to cycle through.
		if (scps.Count > 1) listing.Add(FormattableString.Invariant($"{line} GOTO {firstPageLine}"));

		var disc = new DskImage();
		var files = new List<string>();
		disc.AddFile(name, "BAS", BasicProgram.File(name, listing));
		files.Add(name + ".BAS");
		for (var i = 0; i < scps.Count; i++)
		{
			disc.AddFile(screens[i], "SCP", scps[i].File);
			files.Add(screens[i] + ".SCP");
		}
		if (options.IncludePalette)
		{
			disc.AddFile(name, "PAL", OcpPalette.Write(project.Palette, format.Mode, load: true, name: name));
			files.Add(name + ".PAL");
		}
		return new DiscResult(disc.ToBytes(), "RUN\"" + name, files, listing);
	}
}
