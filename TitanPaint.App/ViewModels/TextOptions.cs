using CommunityToolkit.Mvvm.ComponentModel;
using TitanPaint.App.Services;
using TitanPaint.Core.Text;

namespace TitanPaint.App.ViewModels;

/* The Text tool's state.

   Two kinds of font are offered: the bitmap faces this program ships and the fonts installed
   on the computer.

   The user's choices are remembered in program settings: the face, the size, and whether a
   bundled or a system font is in use. */
public sealed partial class TextOptions : ObservableObject
{
    private readonly AppSettings settings;

    public TextOptions(AppSettings settings)
    {
        this.settings = settings;

        var names = FontLibrary.Names;
        // When the saved face is not bundled, the choice falls to a face named "Computer" in any
        // case, then to the first name in order, then to the empty string when no faces ship. The
        // saved-name match is case-sensitive.
        fontName = names.Contains(settings.TextFont) ? settings.TextFont
            : names.FirstOrDefault(n => n.Equals("Computer", StringComparison.OrdinalIgnoreCase))
              ?? names.FirstOrDefault() ?? "";
        // Settings are written to the fields rather than the properties, so the change handlers do
        // not run and loading never saves. A stored scale of 9 becomes 4.
        scale = Math.Clamp(settings.TextScale, 1, 4);

        // Only the exact text "System", as written by OnSourceChanged, selects system fonts;
        // anything else means bundled.
        source = settings.TextSource == "System" ? TextSource.System : TextSource.Internal;
        systemFontName = settings.TextSystemFont.Length > 0 ? settings.TextSystemFont : "Arial";
        // A stored size of 2 becomes MinSize.
        systemSize = Math.Clamp(settings.TextSystemSize, SystemFontLibrary.MinSize, SystemFontLibrary.MaxSize);
    }

    [ObservableProperty] private string content = ""; //< The text.

    /* The bundled bitmap face, or null when its glyph sheet cannot be loaded. */
    public BitmapFont? Font => FontLibrary.Get(FontName);

    /* Choosing a face from the menu bar also switches to that kind of font. */
    public void UseInternal(string name)
    {
        FontName = name;
        Source = TextSource.Internal;
    }

    public void UseSystem(string name)
    {
        SystemFontName = name;
        Source = TextSource.System;
    }

    /* The properties are observable so that the form tracks the font currently in use. */
    [ObservableProperty] private TextSource source = TextSource.Internal;
    [ObservableProperty] private TextAlign align = TextAlign.Left;

    [ObservableProperty]
    private string fontName;

    [ObservableProperty] private string systemFontName;
    [ObservableProperty] private int scale = 1;
    [ObservableProperty] private int systemSize = 16;

    partial void OnSourceChanged(TextSource value) => Remember(() => settings.TextSource = value.ToString());
    /// <summary>
    /// Font is derived from FontName, so its change is announced as well.
    /// </summary>
    partial void OnFontNameChanged(string value) { Remember(() => settings.TextFont = value); OnPropertyChanged(nameof(Font)); }
    partial void OnSystemFontNameChanged(string value) => Remember(() => settings.TextSystemFont = value);
    partial void OnScaleChanged(int value) => Remember(() => settings.TextScale = value);
    partial void OnSystemSizeChanged(int value) => Remember(() => settings.TextSystemSize = value);

    private void Remember(Action change)
    {
        // The settings field is changed before the save, so every remembered choice rewrites the
        // whole file at once.
        change();
        settings.Save();
    }
}
