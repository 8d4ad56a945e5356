/*
 * Builds a catalog of interface strings per language code from three JSON files embedded in the
 * assembly, loading it once on first use of the class, and looks up strings by key. Get returns
 * the key itself when the language or the key is missing.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using WinForms = System.Windows.Forms;
using ObroZo.Core;

namespace ObroZo;

public static class Translations
{
    /// <summary>
    /// The languages offered for selection; a code listed here is not guaranteed to have entries in
    /// the catalog.
    /// </summary>
    public static readonly (string Code, string Name)[] Languages =
    {
        ("en", "English"), ("ru", "Русский"), ("uz", "O‘zbekcha"),
        ("kk", "Қазақша"), ("tr", "Türkçe"), ("de", "Deutsch"),
        ("fr", "Français"), ("es", "Español"), ("pt", "Português"),
        ("ar", "العربية"), ("hi", "हिन्दी"), ("zh", "中文")
    };
    private static readonly Dictionary<string, Dictionary<string, string>> Catalog =
        Load();

    /// <summary>
    /// Resources are merged per language in the order listed, so a key in a later file overwrites
    /// the same key from an earlier one; a missing resource, or one that deserializes to null, is
    /// skipped.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        var result = new Dictionary<string, Dictionary<string, string>>();
        foreach (string resource in new[] { "Translations.json",
                 "WindowsTranslations.json", "ProjectsTranslations.json" })
        using (Stream? stream = typeof(Translations).Assembly.GetManifestResourceStream(
            "ObroZo.Assets." + resource))
        {
            Dictionary<string, Dictionary<string, string>>? parsed =
                stream is null ? null : JsonSerializer.Deserialize<
                    Dictionary<string, Dictionary<string, string>>>(stream);
            if (parsed is null) continue;
            foreach ((string language, Dictionary<string, string> values) in parsed)
            {
                if (!result.TryGetValue(language, out Dictionary<string, string>? target))
                    result[language] = target = new Dictionary<string, string>();
                foreach ((string key, string value) in values)
                    target[key] = value;
            }
        }
        return result;
    }

    public static string Get(string key, string language)
    {
        // Falls back to the key: Get("Save", "xx") with no "xx" entry returns "Save".
        return Catalog.TryGetValue(language, out Dictionary<string, string>? values) &&
            values.TryGetValue(key, out string? value) ? value : key;
    }
}
