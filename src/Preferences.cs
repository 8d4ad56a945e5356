/*
 * Keeps the user's settings in a JSON file under the vault root. Load reads and parses that file,
 * and falls back to defaults when the file can't be read or holds bad JSON. Parse and Save both
 * pass the values through Normalize, so language and appearance always end up as known values.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using ObroZo.Core;

namespace ObroZo;

public sealed class Preferences
{
    private static readonly string FilePath = Path.Combine(Vault.Root,
        "preferences.json");
    public string Language { get; set; } = DefaultLanguage();
    public string Appearance { get; set; } = "system";
    public bool DesktopNotifications { get; set; } = true;
    public bool NotificationSound { get; set; }
    public bool CloseToTray { get; set; }
    public HashSet<string> ArchivedChats { get; set; } = new();

    private static string DefaultLanguage()
    {
        string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return Translations.Languages.Any(item => item.Code == language) ? language : "en";
    }

    public static Preferences Load()
    {
        // A missing file raises FileNotFoundException, which is an IOException, so a first run
        // gets the defaults.
        try
        {
            return Parse(File.ReadAllText(FilePath));
        }
        catch (Exception error) when (error is IOException or
                                      UnauthorizedAccessException)
        {
            return new Preferences();
        }
    }

    public static Preferences Parse(string json)
    {
        try
        {
            return (JsonSerializer.Deserialize<Preferences>(json) ??
                    new Preferences()).Normalize();
        }
        catch (JsonException)
        {
            return new Preferences();
        }
    }

    private Preferences Normalize()
    {
        // A JSON null for the set deserializes to null, and this puts an empty set back.
        ArchivedChats ??= new HashSet<string>();
        // Region suffixes are dropped, so "en_US" becomes "en-us" and then "en". A null language
        // falls back to the UI culture.
        Language = Language?.Trim().ToLowerInvariant()
            .Replace('_', '-').Split('-')[0] ?? DefaultLanguage();
        if (!Translations.Languages.Any(item => item.Code == Language))
            Language = DefaultLanguage();
        Appearance = Appearance?.Trim().ToLowerInvariant() ?? "system";
        if (Appearance is not ("system" or "light" or "dark"))
            Appearance = "system";
        return this;
    }

    public void Save()
    {
        // Saving passes through Normalize too, so the file only ever holds accepted values.
        Vault.AtomicWrite(FilePath, JsonSerializer.SerializeToUtf8Bytes(
            Normalize()));
    }
}
