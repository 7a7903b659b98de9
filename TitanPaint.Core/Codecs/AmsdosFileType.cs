namespace TitanPaint.Core.Codecs;

/// <summary>The file type an AMSDOS header records.</summary>
public enum AmsdosFileType : byte
{
    /// <summary>
    /// These values are stored as a single byte in the header.
    /// </summary>
    Basic = 0,
    Protected = 1,
    Binary = 2,
}
