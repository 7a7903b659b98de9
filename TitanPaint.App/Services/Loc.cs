using System.Globalization;
using System.Windows;

namespace TitanPaint.App.Services;

/* Interface strings in the two tongues the program knows.

   The XAML addresses strings by key via DynamicResource; [Loc.Apply] swaps the dictionary so
   XAML bindings and code behind both see the new language. */
public static class Loc
{
    /// Supported UI language codes.
    public static readonly string[] Languages = ["fr", "en"];

    /* The language in use. */
    public static string Language { get; private set; } = "fr";

    /// Raised when the UI language changes (the string resources were replaced).
    public static event EventHandler? LanguageChanged;

    /// <summary>
    /// Any UI culture other than French gives English.
    /// </summary>
    public static string DefaultLanguage() =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? "fr" : "en";

    /// Loads the dictionary for `language`, which takes precedence over the fallback (the shipped English strings).
    public static void Apply(string language)
    {
        // An unknown code falls back to English instead of failing.
        if (!Languages.Contains(language)) language = "en";
        var dict = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/TitanPaint;component/Localization/Strings.{language}.xaml")
        };
        var merged = Application.Current.Resources.MergedDictionaries;
        // Only the dictionary this class added last is removed; other merged dictionaries stay in
        // place.
        if (current is not null) merged.Remove(current);
        merged.Add(dict); // appended → takes precedence over the shipped English strings
        current = dict;
        Language = language;
        // Raised after Language is updated, so handlers read the new code.
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    /// The string bound to `key`, or the key itself when the active dictionaries lack it.
    public static string Get(string key) =>
        (Application.Current.TryFindResource(key) as string) ?? key;

    /// Formats the string bound to `key` with the current culture.
    public static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);

    /* A colour's name: on the classic machine its firmware colour name and number, otherwise
       its red, green and blue levels in hexadecimal. */
    public static string ColorName(Core.Hardware.HardwareColor color) => color.Machine == Core.Hardware.MachineKind.Classic
        ? $"{Get("Color." + color.FirmwareNumber)} ({color.FirmwareNumber})"
        : $"{Get("Picker.Red")[0]}{color.Red:X} {Get("Picker.Green")[0]}{color.Green:X} {Get("Picker.Blue")[0]}{color.Blue:X}";

    /// Name of a displayed page, from its 0-based index.
    public static string PageName(int page, bool longName = true) => Format("Page.Name", page + 1);

    /// <summary>
    /// The dictionary from the last Apply; null before the first call.
    /// </summary>
    private static ResourceDictionary? current;
}
