using TitanPaint.Core.Hardware;
using TitanPaint.Core.Imaging;

namespace TitanPaint.Core.Projects;

/// <summary>
/// One page of a project.
/// </summary>
public sealed class Page
{
    /// <summary>
    /// Internal, so pages are only made inside this assembly.
    /// </summary>
    internal Page(IndexedImage image) => Image = image;

    /// <summary>The indexed pixels of this page.</summary>
    public IndexedImage Image { get; }
}
