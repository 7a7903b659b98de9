/*
 * Holds the overlay grid's cell size, offset, opacity, colour choice and visibility, seeded from
 * AppSettings with each value clamped into range. After construction, every property change
 * notification writes the six layout values back to the same settings object and saves it, so
 * edits persist without an explicit save call.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TitanPaint.App.Services;

namespace TitanPaint.App.ViewModels;

/// <summary>
/// Screen overlay grid settings.
/// </summary>
public sealed partial class GridOptions : ObservableObject
{
    public const int MaxCell = 64;

    // 0 = violet, 1 = white, 2 = black, 3 = yellow.
    public static readonly string[] Colours = [ "#FFA875FF", "#FFFFFFFF", "#FF000000", "#FFFFE040" ];

    private readonly AppSettings settings;

    [ObservableProperty] private bool isVisible;
    [ObservableProperty] private int cellWidth;
    [ObservableProperty] private int cellHeight;
    [ObservableProperty] private int offsetX;
    [ObservableProperty] private int offsetY;
    [ObservableProperty] private double opacity;
    [ObservableProperty] private int colourIndex;

    public GridOptions(AppSettings settings)
    {
        this.settings = settings;
        // Backing fields are set directly so loading raises no notifications; a stored width of 0
        // becomes 1 and 100 becomes 64.
        cellWidth = Math.Clamp(settings.GridWidth, 1, MaxCell);
        cellHeight = Math.Clamp(settings.GridHeight, 1, MaxCell);
        offsetX = Math.Clamp(settings.GridOffsetX, 0, MaxCell - 1);
        offsetY = Math.Clamp(settings.GridOffsetY, 0, MaxCell - 1);
        // A stored opacity of 0 loads as 0.1, so the grid never starts fully transparent.
        opacity = Math.Clamp(settings.GridOpacity, 0.1, 1.0);
        colourIndex = Math.Clamp(settings.GridColour, 0, Colours.Length - 1);

        // Subscribed last so the clamped loads above don't trigger a save.
        PropertyChanged += (_, _) => Persist();
    }

    /// <summary>Human-readable cell size for the ribbon's label.</summary>
    public string SizeText => $"{CellWidth} × {CellHeight}";

    /// <summary>
    /// SizeText's notification also reaches Persist, so a width change saves twice.
    /// </summary>
    partial void OnCellWidthChanged(int value) => OnPropertyChanged(nameof(SizeText));
    partial void OnCellHeightChanged(int value) => OnPropertyChanged(nameof(SizeText));

    /// <summary>Sets the cell size, resets the offset and shows the grid.</summary>
    public void SetCell(int width, int height)
    {
        CellWidth = Math.Clamp(width, 1, MaxCell);
        CellHeight = Math.Clamp(height, 1, MaxCell);
        OffsetX = OffsetY = 0;
        IsVisible = true;
    }

    private void Persist()
    {
        settings.GridWidth = CellWidth;
        settings.GridHeight = CellHeight;
        settings.GridOffsetX = OffsetX;
        settings.GridOffsetY = OffsetY;
        settings.GridOpacity = Opacity;
        settings.GridColour = ColourIndex;
        settings.Save();
    }
}
