using System.Buffers.Binary;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Projects;
namespace TitanPaint.Core.Codecs;

/// <summary>What to put on a disc.</summary>
/// <param name="Name">The name the files get on the disc.</param>
/// <param name="Pages">Which screens go on the disc, in slideshow order.</param>
/// <param name="IncludePalette">Add the palette as an OCP palette file.</param>
/// <param name="Compressed">Pack each screen instead of storing it raw.</param>
public sealed record DiscOptions(
    string Name,
    IReadOnlyList<int> Pages,
    bool IncludePalette = true,
    bool Compressed = false);

/// <summary>An AMSDOS disc image full of slideshows, ready for an emulator or a floppy.</summary>
/// <param name="Dsk">The .DSK file.</param>
/// <param name="RunCommand">The line to type at BASIC to start it — <c>RUN"name"</c> — or null when there is none.</param>
/// <param name="Files">What went on the disc, as the files will be named there.</param>
/// <param name="Listing">The BASIC loader, for showing to a person.</param>
public sealed record DiscResult(
    byte[] Dsk,
    string? RunCommand,
    IReadOnlyList<string> Files,
    IReadOnlyList<string> Listing);
