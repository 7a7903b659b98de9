/*
 * Record of one file: User number, name, extension and content bytes.
 */
namespace TitanPaint.Core.Codecs;

public sealed record DiscFile(int User, string Name, string Extension, byte[] Content)
{
	/// <summary>
	/// An empty Extension gives the bare Name with no trailing dot.
	/// </summary>
	public string FullName => Extension.Length > 0 ? Name + "." + Extension : Name;
}
