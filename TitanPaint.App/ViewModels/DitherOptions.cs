/*
 * Keeps the dither tool's pattern choice, x and y offsets and gap-fill flag, loading them from the
 * app settings and writing each change back and saving it at once.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TitanPaint.App.Services;
using TitanPaint.Core.Tools;

namespace TitanPaint.App.ViewModels;

public sealed partial class DitherOptions : ObservableObject
{
    public const int MaxOffset = 3;

    private readonly AppSettings settings;

    [ObservableProperty] int patternIndex;
    [ObservableProperty] int offsetX;
    [ObservableProperty] int offsetY;
    [ObservableProperty] bool fillGaps;

    public DitherOptions(AppSettings settings)
    {
        this.settings = settings;
        // The backing fields are set directly, so the change handlers and their saves do not run
        // while loading.
        patternIndex = DitherPattern.IndexOf(settings.DitherPattern);
        offsetX = Math.Clamp(settings.DitherOffsetX, 0, MaxOffset);
        offsetY = Math.Clamp(settings.DitherOffsetY, 0, MaxOffset);
        fillGaps = settings.DitherFillGaps;
    }

    public DitherPattern Pattern => DitherPattern.Preset(PatternIndex);

    public void Step(int delta)
    {
        int count = DitherPattern.Presets.Count;
        // Wraps in both directions, so stepping back from index 0 lands on the last preset.
        PatternIndex = ((PatternIndex + delta) % count + count) % count;
    }

    public void ShiftX(int delta) => OffsetX = Wrap(OffsetX + delta);

    public void ShiftY(int delta) => OffsetY = Wrap(OffsetY + delta);

    /// <summary>
    /// Maps any integer into 0..3; for example -1 gives ((-1 % 4) + 4) % 4 = 3.
    /// </summary>
    static int Wrap(int value) => ((value % 4) + 4) % 4;

    partial void OnPatternIndexChanged(int value)
    {
        settings.DitherPattern = Pattern.Key;
        settings.Save();
        // Pattern is computed from the index, so its change is raised by hand.
        OnPropertyChanged(nameof(Pattern));
    }

    partial void OnOffsetXChanged(int value)
    {
        settings.DitherOffsetX = value;
        settings.Save();
    }

    partial void OnOffsetYChanged(int value)
    {
        settings.DitherOffsetY = value;
        settings.Save();
    }

    partial void OnFillGapsChanged(bool value)
    {
        settings.DitherFillGaps = value;
        settings.Save();
    }
}
