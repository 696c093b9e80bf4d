using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;

namespace DorraVan.Services;

/// <summary>
/// Looks up interface text by key. Every language, English included, is a JSON table embedded in the application.
///
/// Anything missing in a language file falls back to English, and a key missing from English itself is shown verbatim, which
/// makes an untranslated string obvious on screen instead of silently blank.
/// </summary>
public static class Loc
{
    public const string English = "en";
    public const string Arabic = "ar";

    /// <summary>The languages offered in the selector, code → label shown to the user.</summary>
    public static readonly (string Code, string Native, string English)[] Available =
    {
        (English, "English", "English"),
        (Arabic, "العربية", "Arabic"),
    };

    private static readonly Dictionary<string, Dictionary<string, string>> Tables =
        new(StringComparer.OrdinalIgnoreCase);
    private static Dictionary<string, string> _fallback = new(StringComparer.Ordinal);
    private static Dictionary<string, string> _current = new(StringComparer.Ordinal);
    private static string _language = English;

    public static event Action? LanguageChanged;

    /// <summary>One-way binding source for XAML: {Binding [key], Source={x:Static loc:Loc.Proxy}}.</summary>
    public static LocProxy Proxy { get; } = new();

    /// <summary>Current language code: en or ar.</summary>
    public static string Language
    {
        get => _language;
        set
        {
            var code = Normalise(value);
            // Re-setting the same language is a no-op only once a table is loaded, so the first
            // assignment always loads and notifies.
            if (code == _language && _current.Count > 0) return;
            _language = code;
            _current = Table(code);
            Proxy.Refresh();
            LanguageChanged?.Invoke();
        }
    }

    public static bool IsRightToLeft => _language == Arabic;

    public static FlowDirection Flow => IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>Native display name of the current language.</summary>
    public static string LanguageNative =>
        Available.FirstOrDefault(a => a.Code == _language).Native ?? "English";

    /// <summary>Loads the English table and applies the saved language choice.</summary>
    public static void Initialise(string code)
    {
        // English must be loaded as the fallback before Language is set, because T consults it for
        // every key the chosen language lacks.
        _fallback = Table(English);
        Language = Normalise(code);
    }

    /// <summary>Text for a key in the current language, English if missing there, the key itself if missing everywhere.</summary>
    public static string T(string key)
    {
        if (string.IsNullOrEmpty(key)) return "";
        return _current.TryGetValue(key, out var value) ? value
            : _fallback.TryGetValue(key, out value) ? value
            : key;
    }

    /// <summary>Formatted text: F("StreamArguments", port) fills {0} in whichever language is active. Literal braces in
    /// output that is not meant as a placeholder are safest left out of translations.</summary>
    public static string F(string key, params object[] args)
    {
        // A translation with a bad placeholder or stray brace shows its raw text instead of
        // throwing into the UI.
        try { return string.Format(T(key), args); }
        catch (FormatException) { return T(key); }
    }

    private static string Normalise(string code)
    {
        code = (code ?? "").Trim().ToLowerInvariant();
        // Only the first two letters count, so "en-GB" or "AR-eg" still select English or Arabic;
        // anything unknown becomes English.
        if (code.Length > 2) code = code[..2];
        return Available.Any(a => a.Code == code) ? code : English;
    }

    /// <summary>The table for a language, merged from every embedded JSON resource for it; empty if there is none.</summary>
    private static Dictionary<string, string> Table(string code)
    {
        if (Tables.TryGetValue(code, out var cached)) return cached;

        var table = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            var suffix = $".lang.{code}.";
            foreach (var name in asm.GetManifestResourceNames())
            {
                // Every resource whose name contains ".lang.<code>." is merged, so a language may
                // be split across several JSON files; later files overwrite earlier keys.
                if (name.IndexOf(suffix, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (!name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    using var stream = asm.GetManifestResourceStream(name);
                    if (stream == null) continue;
                    using var reader = new StreamReader(stream);
                    var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
                    if (parsed != null)
                        foreach (var kv in parsed) table[kv.Key] = kv.Value;
                }
                catch (Exception ex)
                {
                    LaunchLog.Write($"language file {name} could not be read: {ex.Message}");
                }
            }
        }
        catch
        {
            // A broken table set leaves English in place rather than blocking start-up.
        }

        // An empty table is cached too, so a language with no resources is not rescanned on every
        // switch.
        Tables[code] = table;
        return table;
    }
}

/// <summary>
/// Source for XAML bindings: Source={x:Static loc:Loc.Proxy}, Path=[Key]. Refresh makes every indexer binding re-evaluate, so
/// a language switch rewrites labels live.
/// </summary>
public sealed class LocProxy : INotifyPropertyChanged
{
    public string this[string key] => Loc.T(key);

    public int Revision { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void Refresh()
    {
        Revision++;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Revision)));
        // "Item[]" is the property name WPF watches for indexer bindings; without it labels bound
        // to [key] would not update.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }
}
