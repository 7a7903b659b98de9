/*
 * Holds one animation page slot: a one-based label, a localised name, and selected and current
 * flags that are set from outside.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TitanPaint.App.Services;

namespace TitanPaint.App.ViewModels;

/// <summary>One of the 8 page slots of the animation preview.</summary>
public sealed partial class AnimationFrame : ObservableObject
{
    [ObservableProperty] bool isSelected;
    [ObservableProperty] bool isCurrent;

    public AnimationFrame(int index)
    {
        Index = index;
        // Raises Name again after a language switch so bindings fetch the new text.
        Loc.LanguageChanged += (_, _) => OnPropertyChanged(nameof(Name));
    }

    public int Index { get; }
    public string Label => (Index + 1).ToString();
    public string Name => Loc.PageName(Index, true);
}
