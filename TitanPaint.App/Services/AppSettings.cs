using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TitanPaint.App.Services;

/// Preferences that survive a restart, kept as a JSON file in the user's application data folder.
public sealed class AppSettings
{
    /// Whether colours are shown as monitor RGB rather than as the hardware shows them.
    public bool MonitorRendering { get; set; }

    /// <summary>
    /// The file lives in the roaming application data folder, under a "TITAN Paint" subfolder.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TITAN Paint", "settings.json");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// The last-opened machine mode.
    public int LastMode { get; set; }

    public string LastLayout { get; set; } = "Standard";
    public string? LastMachine { get; set; } = "Classic";
    /// Recently opened files.
    public List<string> RecentFiles { get; set; } = new();
    /// Grid outline width in pixels.
    public int GridWidth { get; set; } = 8;

    /// Grid outline height in pixels.
    public int GridHeight { get; set; } = 8;
    /// Grid opacity, from 0 to 1.
    public double GridOpacity { get; set; } = 0.55;
    public int GridColour { get; set; }
    /// Whether pages are selected as a group in Page-movement mode.
    public bool MultiSelectPages { get; set; } = true;
    /// Language code (`en`, `fr`).
    public string Language { get; set; } = Loc.DefaultLanguage();
    public int GridOffsetX { get; set; }
    public int GridOffsetY { get; set; }
    public int DitherOffsetX { get; set; }
    /// Vertical offset of the dither matrix, in pixels.
    public int DitherOffsetY { get; set; }
    public bool DitherFillGaps { get; set; }
    public string TextFont { get; set; } = "";
    public int TextScale { get; set; } = 1;
    /// <summary>
    /// Holds TextSource.ToString(); TextOptions reads only "System" back as a system font.
    /// </summary>
    public string TextSource { get; set; } = "Internal";
    public string TextSystemFont { get; set; } = "";
    public int TextSystemSize { get; set; } = 16;
    public string DitherPattern { get; set; } = "Checker";
    public string Theme { get; set; } = "Violet";
    public bool ShowBorder { get; set; } = true;
    public string CanvasCursor { get; set; } = "System";
    /// Sponge width.
    public int SpongeWidth { get; set; } = 9;

    /// Sponge height.
    public int SpongeHeight { get; set; } = 9;
    public int ShadeWidth { get; set; } = 3;
    public int ShadeHeight { get; set; } = 3;
    public int DarkenWidth { get; set; } = 3;
    public int DarkenHeight { get; set; } = 3;
    /// <summary>
    /// Excluded from the file and settable only at creation; an instance made with Persist false
    /// never writes.
    /// </summary>
    [JsonIgnore] public bool Persist { get; init; } = true;

    public static AppSettings Load()
    {
        try
        {
            // A missing file, a file holding JSON null, an unreadable file or malformed JSON all
            // give defaults. Any other exception reaches the caller.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    public void Save()
    {
        if (!Persist) return;
        // A failed write is swallowed, so the change lasts only until the program closes.
        try
        {
            // The folder does not exist before the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
