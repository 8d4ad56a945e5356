/*
 * Shows a rounded account picture, with the first letter of the name until an image arrives. The
 * picture is fetched only from an https address on the API origin's host and is capped at 8 MiB.
 * It is decoded 168 pixels wide and kept in a static cache keyed by absolute address, which every
 * avatar shares. Any of the caught failures leaves the letter in place.
 */
using System.Net.Http;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using ObroZo.Core;

namespace ObroZo;

/// <summary>Displays a bounded account avatar, falling back to its initial on any failure.</summary>
public sealed partial class Avatar : Border
{
    /// <summary>
    /// Redirects are off, so the origin checks below also hold for the address that is actually
    /// fetched.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(12) };
    private static readonly Dictionary<string, BitmapSource> Cache = [];
    public static void ClearCache() => Cache.Clear();
    public Avatar(string name, string path, Brush accent, double size = 42)
    {
        Width = size; Height = size; Margin = new Thickness(0); CornerRadius = new CornerRadius(size * 0.35); Background = new SolidColorBrush(Color.FromArgb(31, 10, 132, 255)); VerticalAlignment = VerticalAlignment.Center;
        // An empty name, or one of only spaces, shows no letter.
        Child = new TextBlock { Text = name.Trim().Length == 0 ? "" : char.ToUpperInvariant(name.Trim()[0]).ToString(), FontSize = size * .4, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(10, 132, 255)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // A relative path resolves against Api.Origin; any other scheme or host, a non-default
        // port or embedded credentials leave the initial showing.
        if (!Uri.TryCreate(Api.Origin, path, out var uri) || path.Length == 0 || uri.Scheme != "https" || uri.Host != Api.Origin.Host || !uri.IsDefaultPort || uri.UserInfo.Length > 0)
            return;
        if (Cache.TryGetValue(uri.AbsoluteUri, out var cached)) { Show(cached); return; }
        Loaded += async (_, _) =>
        {
            // This checks again because another avatar for the same address may have filled the
            // cache since construction.
            if (Cache.TryGetValue(uri.AbsoluteUri, out var cached)) { Show(cached); return; }
            try
            {
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                using var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
                // A declared length over 8 MiB is refused up front; the copy loop enforces the
                // same cap when no length is sent.
                if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 8 * 1024 * 1024)
                    return;
                using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
                using var output = new MemoryStream();
                var buffer = new byte[16 * 1024];
                int read;
                while ((read = await input.ReadAsync(buffer, deadline.Token)) > 0)
                {
                    if (output.Length + read > 8 * 1024 * 1024)
                        return;
                    output.Write(buffer, 0, read);
                }
                output.Position = 0;
                var image = new BitmapImage();
                // OnLoad decodes the whole stream before EndInit returns, so disposing the
                // MemoryStream afterwards is harmless, and freezing lets every avatar share the
                // cached image.
                image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = 168; image.StreamSource = output; image.EndInit(); image.Freeze();
                // At 256 entries the whole cache is emptied rather than evicting one address.
                if (Cache.Count >= 256)
                    Cache.Clear();
                Cache[uri.AbsoluteUri] = image;
                // The avatar may have left the visual tree during the download; the image stays
                // cached for the next avatar.
                if (IsLoaded)
                    Show(image);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or NotSupportedException or ArgumentException or FormatException) { }
        };
    }
    private void Show(BitmapSource image)
    {
        // Removing the letter lets the image brush on the background fill the rounded border.
        Child = null;
        Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
    }
}
