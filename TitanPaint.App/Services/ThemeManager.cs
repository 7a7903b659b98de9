using System.Windows;

namespace TitanPaint.App.Services;

/* The colour themes of the interface.

   Each theme is a dictionary of the `Brush.*` colours at Themes/<name>.xaml; [ThemeManager.Apply]
   swaps it, and everything that shows those colours through DynamicResource follows. */
public static class ThemeManager
{
    /// The themes, the settings' default first; each is named in the interface by "Theme." + name.
    public static IEnumerable<string> Themes { get; } = ["Violet", "Graphite"];

    /// Puts the dictionary of `theme` in place of the one applied before.
    public static void Apply(string theme)
    {
        // An unknown name, say from an older settings file, falls back to the default.
        if (!Themes.Contains(theme)) theme = "Violet";
        var dict = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/TitanPaint;component/Themes/{theme}.xaml")
        };
        var merged = Application.Current.Resources.MergedDictionaries;
        if (current is not null) merged.Remove(current);
        merged.Add(dict);
        current = dict;
    }

    /// <summary>
    /// The dictionary from the last Apply; null before the first call.
    /// </summary>
    private static ResourceDictionary? current;
}
