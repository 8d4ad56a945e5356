/*
 * Appends UTC-timestamped startup stages and exception chains to a log under the Diagnostics
 * folder of Vault.Root. Writes go through one lock, and Initialize picks the file and records the
 * assembly version first.
 */
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;

namespace ObroZo.Core;

public static class StartupLog
{
    private static readonly object Gate = new();
    /// <summary>
    /// Stays startup.log until Initialize runs, which switches to startup-check.log for diagnostic
    /// runs.
    /// </summary>
    public static string FilePath { get; private set; } = Path.Combine(DirectoryPath, "startup.log");
    public static string DirectoryPath => Path.Combine(Vault.Root, "Diagnostics");
    public static void Initialize(bool diagnostic)
    {
        FilePath = Path.Combine(DirectoryPath, diagnostic ? "startup-check.log" : "startup.log");
        Write("version=" + typeof(StartupLog).Assembly.GetName().Version);
    }
    /// <summary>
    /// Recurses through inner exceptions, giving each one's type, HRESULT as eight hex digits and
    /// stack trace.
    /// </summary>
    public static string DescribeFailure(Exception error) =>
        $"{error.GetType().FullName} HRESULT=0x{error.HResult.ToString("X8", CultureInfo.InvariantCulture)}{Environment.NewLine}{error.StackTrace}" +
        (error.InnerException is null ? "" : Environment.NewLine + DescribeFailure(error.InnerException));
    public static void Write(string stage, Exception? error = null)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(DirectoryPath);
                // Past 131072 bytes the log moves to a .previous file, replacing any older one, so
                // each name keeps one earlier copy.
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 131072L)
                    File.Move(FilePath, FilePath + ".previous", overwrite: true);
                File.AppendAllText(FilePath,
                    $"{DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)} {stage}{(error is null ? "" : Environment.NewLine + DescribeFailure(error))}{Environment.NewLine}",
                    Encoding.UTF8);
            }
            catch (Exception diagnosticFailure) when (diagnosticFailure is IOException or UnauthorizedAccessException or SecurityException)
            {
            }
        }
    }
}
