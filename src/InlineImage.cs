/*
 * Shows placeholder text and replaces it with a bitmap from the supplied loader, starting the load
 * when the element is loaded or clicked. The requested flag keeps one load in flight. A failure
 * clears the flag and shows the error message, so a click or a later Loaded event retries. Once
 * Picture is set, it is shown again whenever the element is loaded.
 */
using System.Net.Http;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using ObroZo.Core;

namespace ObroZo;

/// <summary>Displays a single lazily loaded inline image attachment.</summary>
public sealed class InlineImage : Border
{
    private readonly Func<Task<BitmapSource>> load;
    private readonly string failure, loading;
    /// <summary>
    /// True while a load is running, and stays true after one succeeds.
    /// </summary>
    private bool requested;
    public BitmapSource? Picture { get; private set; }
    public InlineImage(Func<Task<BitmapSource>> load, string loading, string failure)
    {
        this.load = load;
        this.failure = failure;
        this.loading = loading;
        Background = new SolidColorBrush(Color.FromArgb(18, 100, 130, 160));
        CornerRadius = new CornerRadius(12);
        Child = new TextBlock { Text = loading, TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8) };
        // A picture fetched while the element was out of the tree is shown when it returns.
        Loaded += async (_, _) => { if (Picture != null) Child = new Image { Source = Picture, Stretch = Stretch.Uniform }; else await LoadImage(); };
        // Clicks are handled only while no picture exists, which is how a failed load is retried.
        MouseLeftButtonUp += async (_, args) => { if (Picture != null) return; args.Handled = true; await LoadImage(); };
    }
    private async Task LoadImage()
    {
        if (requested) return;
        requested = true;
        Child = new TextBlock { Text = loading, Margin = new Thickness(10), TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        try
        {
            Picture = await load();
            // Picture is kept even when the element has been unloaded.
            if (IsLoaded) Child = new Image { Source = Picture, Stretch = Stretch.Uniform };
        }
        catch (Exception e) when (e is IOException or HttpRequestException or OperationCanceledException
            or CryptographicException or FormatException or NotSupportedException or ArgumentException or ApiException
            or SixLabors.ImageSharp.UnknownImageFormatException or SixLabors.ImageSharp.InvalidImageContentException)
        {
            // Cleared so the next click or Loaded event can try again.
            requested = false;
            if (IsLoaded) Child = new TextBlock { Text = failure + "\n" + e.Message, Margin = new Thickness(10), TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
    }
}
