/*
 * Loads a flat key-to-string table for either English or Russian. Load first normalises the
 * requested code. A JSON file in the Localization folder next to the executable takes priority
 * over the embedded resource of the same name. A missing embedded resource throws. Lookups of
 * unknown keys return the key itself, so missing translations show as their key rather than
 * failing. Format fills placeholders in the looked-up string.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace GaldaDex.Services;

public sealed class LocalizationService
{
    public const string EnglishLanguageCode = "en";
    public const string RussianLanguageCode = "ru";

    private Dictionary<string, string> _strings = new();

    /// <summary>
    /// Before Load is called, the code reads "ru" and the table is empty, so every lookup returns
    /// its key.
    /// </summary>
    public string CurrentLanguageCode { get; private set; } = RussianLanguageCode;

    public string this[string key]
    {
        get
        {
            return _strings.TryGetValue(key, out var value) ? value : key;
        }
    }

    public void Load(string? languageCode = null)
    {
        CurrentLanguageCode = NormalizeLanguageCode(languageCode);
        var externalFile = Path.Combine(AppContext.BaseDirectory, "Localization",
            CurrentLanguageCode + ".json");
        if (File.Exists(externalFile))
        {
            _strings = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(externalFile))
                       ?? new Dictionary<string, string>();
            return;
        }

        var assembly = typeof(LocalizationService).Assembly;
        using var stream = assembly.GetManifestResourceStream("GaldaDex.Localization." + CurrentLanguageCode
            + ".json") ?? throw new FileNotFoundException("Embedded localization was not found: "
                + CurrentLanguageCode);
        _strings = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
                   ?? new Dictionary<string, string>();
    }

    /// <summary>
    /// Any value other than "ru" becomes "en". " RU " trims to "RU" and maps to "ru", "de" maps to
    /// "en", and null uses the UI culture, so a Russian system gives "ru".
    /// </summary>
    public static string NormalizeLanguageCode(string? languageCode)
    {
        var value = string.IsNullOrWhiteSpace(languageCode)
            ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
            : languageCode.Trim();
        return value.Equals(RussianLanguageCode, StringComparison.OrdinalIgnoreCase)
            ? RussianLanguageCode
            : EnglishLanguageCode;
    }

    public string Format(string key, params object[] values)
    {
        return string.Format(this[key], values);
    }
}
