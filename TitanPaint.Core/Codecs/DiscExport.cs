using System;
using System.Collections.Generic;
using System.Linq;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Projects;
namespace TitanPaint.Core.Codecs;
/// <summary>
/// Writes the pages of a project to a CPC disc image: a BASIC loader, the screens,
/// a viewer routine where the format or machine needs one, and optionally the
/// palette as an OCP file.
/// </summary>
public static class DiscExport {
    public const string DefaultName = "TITAN";
    /// <summary>Whether a screen format can be packed: only the standard layout.</summary>
    public static bool CanCompress(ScreenFormat format)
        => format.Layout == ScreenLayout.Standard;
    /// <summary>Only a classic palette can go on the disc as an OCP palette file.</summary>
    public static bool CanIncludePalette(MachineKind machine)
        => machine == MachineKind.Classic;
    /// <summary>
    /// The raw standard screen on a classic machine needs no routine. Overscan always needs one,
    /// and a Plus needs one unless the screens are packed, since each SCP file is started with its
    /// own CALL.
    /// </summary>
    private static bool NeedsRoutine(ScreenFormat format, DiscOptions options, MachineKind machine)
        => format.Layout == ScreenLayout.Overscan
        || (machine == MachineKind.Plus && !options.Compressed);
    /// <summary>The files that Write would generate, in directory order.</summary>
    public static IReadOnlyList<string> FileNames(ScreenFormat format, DiscOptions options, MachineKind machine = MachineKind.Classic)
    {
        // This must follow Write exactly: the same name, sorted distinct pages and the same
        // conditions. Otherwise the list will not match the disc.
        var basic = CpcName(options.Name);
        var names = new List<string> { basic + ".BAS" };
        if (NeedsRoutine(format, options, machine)) names.Add(basic + ".BIN");
        var extension = options.Compressed ? ".SCP" : ".SCR";
        names.AddRange(ScreenNames(basic, options.Pages.Distinct().Order().ToList()).Select(s => s + extension));
        if (options.IncludePalette && CanIncludePalette(machine)) names.Add(basic + ".PAL");
        return names;
    }
    /// <summary>The amount of disc the options take, in bytes. scpSize gives the size
    /// of a page's SCP file; without it a packed page is budgeted at its worst case.</summary>
    public static int SpaceNeeded(ScreenFormat format, DiscOptions options, Func<int, int>? scpSize = null, MachineKind machine = MachineKind.Classic)
    {
        // The screen gets 0x80 for its header, and a packed page is budgeted at its worst case.
        // Example: a 16384-byte screen packed is 16384 + 128 + 512 + 128 = 17152 bytes, or 17
        // blocks.
        var loaded = AmsdosHeader.Size + (options.Compressed ? format.MemorySize + format.MemorySize / 0x80 + 512 : format.MemorySize);
        // 528 and 640 are the budgets for the loader and the routine, one block each. 367 is the
        // 239-byte palette plus its 128-byte header.
        return DskImage.SpaceFor(528)
            + (NeedsRoutine(format, options, machine) ? DskImage.SpaceFor(640) : 0)
            + options.Pages.Distinct().Sum(p => DskImage.SpaceFor(options.Compressed && scpSize != null ? scpSize(p) : loaded))
            + (options.IncludePalette && CanIncludePalette(machine) ? DskImage.SpaceFor(367) : 0);
    }
    /// <summary>The size of the screen file for one page, for space estimates.</summary>
    public static int ScpSize(Project project, int page)
        => ScpFile.Write(project.Pages[page].Image, project.Format, project.Palette, "SCREEN").File.Length;
    /// <summary>The most pages that fit. At least 1.</summary>
    public static int MaxPages(ScreenFormat format, bool includePalette, MachineKind machine = MachineKind.Classic)
    {
        // Pages are counted as raw screens here. Write checks the space again with the actual
        // options.
        int space(int p) => SpaceNeeded(format, new DiscOptions(DefaultName, Enumerable.Range(0, p).ToList(), includePalette, false), machine: machine);
        // 8 is the most Write accepts, since pages must be 0 to 7.
        var pages = Project.PageCount;
        while (pages > 1 && space(pages) > DskImage.Capacity) pages--;
        return pages;
    }
    /// <summary>A name as a CPC file name of at most 8 characters. A name with nothing
    /// left keeps the default.</summary>
    public static string CpcName(string? text)
    {
        var name = AmsdosHeader.NormaliseName(text, 8);
        return name.Length > 0 ? name : DefaultName;
    }
    /// <summary>The names of the screen files: a single screen keeps the name, several
    /// are numbered from 1, and the stem is shortened so that a number always fits.</summary>
    public static IReadOnlyList<string> ScreenNames(string name, IReadOnlyList<int> pages)
    {
        name = CpcName(name);
        if (pages.Count == 1) return new[] { name };
        // With pages 0 to 7 the suffix is one digit, so 7 + 1 gives at most 8 characters. Example:
        // "LONGNAME" with pages 1 and 2 gives "LONGNAM2" and "LONGNAM3".
        var stem = name.Length > 7 ? name[..7] : name;
        return pages.Select(p => stem + (p + 1)).ToList();
    }
    /// <summary>Writes the disc. Pages are in save order.</summary>
    public static DiscResult Write(Project project, DiscOptions options)
    {
        // An empty page list is rejected before anything is built.
        if (options.Pages.Count == 0) throw new ArgumentException("No page to put on the disc.", nameof(options));
        // An OCP palette holds classic colours only, so a Plus disc gets none.
        if (!CanIncludePalette(project.Machine)) options = options with { IncludePalette = false };
        // Duplicates collapse, and the pages go on the disc in ascending order, whatever order
        // they were given in.
        var order = options.Pages.Distinct().Order().ToList();
        if (order.Any(p => p < 0 || p >= Project.PageCount)) throw new ArgumentOutOfRangeException(nameof(options));
        var basic = CpcName(options.Name);
        var screens = ScreenNames(basic, order);
        var format = project.Format;
        var palette = project.Palette;
        int mode = (int)format.Mode;
        // No scpSize is passed, so a packed page is checked at its worst case.
        if (SpaceNeeded(format, options, machine: project.Machine) > DskImage.Capacity)
            throw new ArgumentException($"{order.Count} screens of {format.MemorySize / 1024} KB do not fit on a disc.", nameof(options));
        if (options.Compressed) return WriteCompressed(project, options, basic, order, screens);
        bool overscan = format.Layout == ScreenLayout.Overscan;
        bool plus = project.Machine == MachineKind.Plus;
        var lines = new List<string>
        {
            "10 REM TITAN Paint",
            $"20 MODE {mode}:BORDER {palette.Border.NearestClassic().FirmwareNumber}",
            "30 " + string.Join(":", Enumerable.Range(0, format.InkCount).Select(i => $"INK {i},{palette[i].NearestClassic().FirmwareNumber}")),
        };
        // BASIC line numbers go up in tens.
        int number = 40;
        // The overscan screens load at &1800, so MEMORY has to come down below them.
        if (overscan) { lines.Add($"{number} MEMORY &{OverscanViewer.Himem:X}:LOAD\"{basic}.BIN\",&{OverscanViewer.CodeAddress:X4}"); number += 10; }
        // The Plus viewer at &9800 must not be overwritten by BASIC.
        else if (plus) { lines.Add($"{number} MEMORY &{PlusViewer.Himem:X4}:LOAD\"{basic}.BIN\",&{PlusViewer.CodeAddress:X4}"); number += 10; }
        // This is the first LOAD line, where several screens loop back to.
        int top = number;
        foreach (var s in screens)
        {
            lines.Add(overscan
                ? $"{number} LOAD\"{s}.SCR\",&{OverscanViewer.LoadAddress:X4}:CALL &{OverscanViewer.CodeAddress:X4}"
                : $"{number} LOAD\"{s}.SCR\",&{format.MemoryBase:X4}:CALL &{(plus ? PlusViewer.CodeAddress : 47896):X4}");
            number += 10;
        }
        // One screen ends by restoring mode 1 with fixed inks. Several screens cycle forever
        // through the GOTO.
        lines.Add(screens.Count == 1 ? $"{number} MODE 1:INK 0,1:INK 1,24:INK 2,20:INK 3,6:BORDER 1"
                                     : $"{number} GOTO {top}");
        // The overscan viewer's 2 KB must hold its code and the tokenised loader.
        if (overscan && 368 + BasicProgram.Tokenise(lines).Length + 256 > OverscanViewer.SaveSize)
            throw new InvalidOperationException("The overscan loader is too long for the viewer's save area.");
        var disc = new DskImage();
        var files = new List<string>();
        disc.AddFile(basic, "BAS", BasicProgram.File(basic, lines));
        files.Add(basic + ".BAS");
        // This is the same condition as NeedsRoutine with packing off.
        if (overscan || plus)
        {
            // The Plus viewers are given the palette; the classic overscan viewer none.
            disc.AddFile(basic, "BIN", overscan
                ? OverscanViewer.File(basic, format, plus ? palette : null)
                : PlusViewer.File(basic, format, palette));
            files.Add(basic + ".BIN");
        }
        for (int i = 0; i < order.Count; i++)
        {
            disc.AddFile(screens[i], "SCR", ScrFile.Write(project.Pages[order[i]].Image, format, true, screens[i]));
            files.Add(screens[i] + ".SCR");
        }
        if (options.IncludePalette)
        {
            disc.AddFile(basic, "PAL", OcpPalette.Write(palette, format.Mode, true, basic));
            files.Add(basic + ".PAL");
        }
        // The command to type to start the disc.
        return new DiscResult(disc.ToBytes(), "RUN\"" + basic, files, lines);
    }
    /// <summary>The packed disc: one self-loading SCP per screen, loaded above a
    /// lowered MEMORY and started in a loop.
    /// </summary>
    private static DiscResult WriteCompressed(Project project, DiscOptions options, string name,
        List<int> pages, IReadOnlyList<string> screens)
    {
        var format = project.Format;
        if (!CanCompress(format)) throw new NotSupportedException("Scp.StandardOnly");
        var packed = pages.Select((p, i) => ScpFile.Write(project.Pages[p].Image, format, project.Palette, screens[i])).ToList();
        var lines = new List<string>
        {
            "10 REM TITAN Paint",
            $"20 MEMORY &{packed.Min(s => s.Address) - 1:X4}",
        };
        int number = 30;
        int top = number;
        for (int i = 0; i < packed.Count; i++)
        {
            lines.Add($"{number} LOAD\"{screens[i]}.SCP\":CALL &{packed[i].Address:X4}");
            // When the SCP does not wait for a key itself, an extra CALL line follows, so the
            // numbers step by 20.
            if (ScpFile.WaitsForKey(project.Palette)) number += 10;
            else { lines.Add($"{number + 10} CALL &BB18"); number += 20; }
        }
        // A single screen ends the program instead of looping.
        if (packed.Count > 1) lines.Add($"{number} GOTO {top}");
        var disc = new DskImage();
        var files = new List<string>();
        disc.AddFile(name, "BAS", BasicProgram.File(name, lines));
        files.Add(name + ".BAS");
        for (int i = 0; i < packed.Count; i++)
        {
            disc.AddFile(screens[i], "SCP", packed[i].File);
            files.Add(screens[i] + ".SCP");
        }
        if (options.IncludePalette)
        {
            disc.AddFile(name, "PAL", OcpPalette.Write(project.Palette, format.Mode, true, name));
            files.Add(name + ".PAL");
        }
        return new DiscResult(disc.ToBytes(), "RUN\"" + name, files, lines);
    }
}
