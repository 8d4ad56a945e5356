using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using ObroZo.Core;

namespace ObroZo;

/// <summary>
/// Contact links "ralrotra://user/&lt;username&gt;" (or "ralrotra://user?username=&lt;username&gt;").
/// The starting instance captures the username into a file under the vault root, and the primary
/// instance takes it on its next refresh, whichever process the link started.
/// </summary>
public static class ContactLinks
{
    private const string Scheme = "ralrotra";
    private static string PendingFile => Path.Combine(Vault.Root, "pending-contact.txt");

    /// <summary>
    /// Keeps the username of the first contact link among the arguments. A failed write is logged,
    /// so a bad link never stops the start.
    /// </summary>
    public static void Capture(string[] args)
    {
        string? username = args.Select(Username).FirstOrDefault(name => name is not null);
        if (username is null) return;
        try { Vault.AtomicWrite(PendingFile, Encoding.UTF8.GetBytes(username)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { StartupLog.Write("contact-link-not-captured", error); }
    }

    /// <summary>
    /// Registers this executable as the handler of the ralrotra: scheme for the current user.
    /// </summary>
    public static void Register()
    {
        using RegistryKey scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
        scheme.SetValue("", "URL:RalroTra contact link");
        scheme.SetValue("URL Protocol", "");
        using RegistryKey command = scheme.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
    }

    /// <summary>
    /// The captured username, once: the file is removed as it is read.
    /// </summary>
    public static string? Take()
    {
        try
        {
            if (!File.Exists(PendingFile)) return null;
            string username = File.ReadAllText(PendingFile).Trim();
            File.Delete(PendingFile);
            return username.Length > 0 ? username : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    private static string? Username(string argument)
    {
        if (!Uri.TryCreate(argument, UriKind.Absolute, out Uri? link) || link.Scheme != Scheme || link.Host != "user") return null;
        string username = link.AbsolutePath.Trim('/');
        if (username.Length == 0)
            username = link.Query.TrimStart('?').Split('&').Select(pair => pair.Split('=', 2))
                .Where(pair => pair.Length == 2 && pair[0] == "username").Select(pair => pair[1]).FirstOrDefault() ?? "";
        username = Uri.UnescapeDataString(username).Trim().TrimStart('@');
        return Regex.IsMatch(username, "^[A-Za-z0-9_.]{3,32}$") ? username : null;
    }
}
