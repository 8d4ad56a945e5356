/*
 * Draws a pannable, zoomable map of 256-pixel OpenStreetMap tiles with a pin fixed at the view's
 * centre, and lets mouse drag, wheel and arrow keys change Center and Zoom. Every change goes
 * through Schedule, which suspends tile loading and restarts a short debounce timer. When the
 * timer ticks, loading is allowed again and the next render starts LoadTile for each visible tile
 * missing from the in-memory cache. LoadTile reads a fresh disk copy or downloads and stores the
 * tile, decodes it into the cache and requests another render. The lifetime token is cancelled on
 * Unloaded and renewed on Loaded, which stops loads begun by an earlier showing.
 */
using System.Globalization;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using ObroZo.Core;

namespace ObroZo;

/// <summary>OpenStreetMap renderer.</summary>
public sealed partial class MapView : FrameworkElement
{
    /// <summary>
    /// Raised by drag moves and SetCenter, but not by ChangeZoom.
    /// </summary>
    public event Action? PositionChanged;
    /// <summary>
    /// Receives a user-facing message for each tile load that fails with a network, I/O or format
    /// error.
    /// </summary>
    public event Action<string>? LoadFailed;
    /// <summary>
    /// One client is shared by every instance; redirects and cookies are off and each request times
    /// out after 15 seconds.
    /// </summary>
    private static readonly HttpClient Client = CreateClient();
    /// <summary>
    /// Limits disk reads and downloads of tiles to two at a time across all MapView instances.
    /// </summary>
    private static readonly SemaphoreSlim Requests = new(2);
    /// <summary>
    /// Decoded tiles keyed "zoom-column-row", with the column already wrapped; the whole dictionary
    /// is cleared once it holds more than 256 entries.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> tiles = new();
    /// <summary>
    /// Keys with a LoadTile in flight, so a tile is not requested twice; OnRender keeps this set to
    /// at most 32 keys.
    /// </summary>
    private readonly HashSet<string> pending = new();
    private bool dragging;
    /// <summary>
    /// False while dragging, while the debounce timer runs and after a load failure, so OnRender
    /// then draws only cached tiles.
    /// </summary>
    private bool loadingAllowed = true;
    /// <summary>
    /// Last cursor position in view coordinates, used to turn each mouse move into a pixel delta.
    /// </summary>
    private Point previous;
    private CancellationTokenSource lifetime = new();
    /// <summary>
    /// Loading resumes 180 ms after the last Schedule call, because each call restarts this timer.
    /// </summary>
    private readonly DispatcherTimer refresh = new()
        { Interval = TimeSpan.FromMilliseconds(180) };

    private static HttpClient CreateClient()
    {
        var result = new HttpClient(new HttpClientHandler
            { AllowAutoRedirect = false, UseCookies = false })
        { Timeout = TimeSpan.FromSeconds(15) };
        result.DefaultRequestHeaders.UserAgent.ParseAdd("ObroZo-Windows/0.2 " +
            "(+https://app.example)");
        return result;
    }

    public GeoPoint Center { get; private set; } = new(41.3111, 69.2797);
    public int Zoom { get; private set; } = 15;

    public MapView()
    {
        ClipToBounds = true;
        Focusable = true;
        MinHeight = 300;
        Cursor = Cursors.Hand;
        // Ticks once: it stops itself, allows loading and redraws, so OnRender fetches the tiles
        // now in view.
        refresh.Tick += (_, _) =>
        {
            refresh.Stop();
            loadingAllowed = true;
            InvalidateVisual();
        };
        // A cancelled token source cannot be reset, so it is replaced; otherwise every LoadTile
        // after a reopen would be cancelled at once.
        Loaded += (_, _) =>
        {
            // The view can be reopened during the same process lifetime.
            if (lifetime.IsCancellationRequested)
            {
                lifetime.Dispose();
                lifetime = new CancellationTokenSource();
            }
            InvalidateVisual();
        };
        Unloaded += (_, _) =>
        {
            // In-flight loads then end quietly and skip the redraw of a view that is no longer
            // shown.
            lifetime.Cancel();
            refresh.Stop();
            ReleaseMouseCapture();
        };
        MouseLeftButtonDown += (_, args) =>
        {
            Focus();
            previous = args.GetPosition(this);
            dragging = true;
            // Tile fetching stays suspended for the whole drag, so tiles that only pass by are not
            // requested.
            loadingAllowed = false;
            CaptureMouse();
            args.Handled = true;
        };
        MouseMove += (_, args) =>
        {
            if (!dragging) return;
            var point = args.GetPosition(this);
            (double x, double y) = Center.ToPixel(Zoom);
            // Working in world pixels moves the map exactly as far as the cursor: a cursor moving
            // 30 px right lowers the centre's pixel x by 30, so the content follows the pointer.
            Center = GeoPoint.FromPixel(x - point.X + previous.X,
                y - point.Y + previous.Y, Zoom);
            previous = point;
            PositionChanged?.Invoke();
            InvalidateVisual();
        };
        MouseLeftButtonUp += (_, args) =>
        {
            dragging = false;
            ReleaseMouseCapture();
            Schedule();
            args.Handled = true;
        };
        // Ends a drag whose capture was lost without a button-up, so dragging does not stick and
        // loading is rescheduled.
        LostMouseCapture += (_, _) =>
        {
            dragging = false;
            Schedule();
        };
        MouseWheel += (_, args) =>
        {
            // Each wheel event moves exactly one zoom level whatever its Delta; a Delta of 0 zooms
            // out.
            ChangeZoom(args.Delta > 0 ? 1 : -1);
            args.Handled = true;
        };
        KeyDown += (_, args) =>
        {
            (double x, double y) = Center.ToPixel(Zoom);
            (int dx, int dy) = args.Key switch
            {
                Key.Left => (-80, 0),
                Key.Right => (80, 0),
                Key.Up => (0, -80),
                Key.Down => (0, 80),
                _ => (0, 0)
            };
            // Keys other than the arrows stay unhandled and pass on; arrows move the centre 80
            // pixels at the current zoom.
            if (dx == 0 && dy == 0) return;
            SetCenter(GeoPoint.FromPixel(x + dx, y + dy, Zoom));
            args.Handled = true;
        };
    }

    /// <summary>
    /// Blocks new loads, restarts the timer so that rapid changes keep postponing loading, and
    /// redraws at once from cached tiles.
    /// </summary>
    private void Schedule()
    {
        loadingAllowed = false;
        refresh.Stop();
        refresh.Start();
        InvalidateVisual();
    }

    public void SetCenter(GeoPoint point)
    {
        // Points whose IsValid is false are rejected before any state changes.
        if (!point.IsValid) throw new ArgumentOutOfRangeException(nameof(point));
        Center = point;
        PositionChanged?.Invoke();
        Schedule();
    }

    public void ChangeZoom(int delta)
    {
        // Zoom stays within 1 to 19: 19 + 1 stays 19, and 1 - 1 stays 1.
        Zoom = Math.Clamp(Zoom + delta, 1, 19);
        Schedule();
    }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        // The background stays visible wherever a tile is missing or still loading.
        drawing.DrawRectangle(new SolidColorBrush(Color.FromRgb(224, 233, 237)),
            null, new Rect(RenderSize));
        // Nothing is fetched until the view is loaded and has a size, so no load starts with a
        // zero-size view or with the token from a previous showing.
        if (!IsLoaded || RenderSize.Width < 1 || RenderSize.Height < 1) return;
        (double centerX, double centerY) = Center.ToPixel(Zoom);
        // World-pixel coordinates of the view's top-left corner.
        double originX = centerX - ActualWidth / 2, originY = centerY - ActualHeight / 2;
        int tileCount = 1 << Zoom;
        // Visits every 256-pixel tile that overlaps the view: with originX 1000 and width 800,
        // columns run from floor(1000/256) = 3 to floor(1800/256) = 7.
        for (int horizontalIndex =
                 (int)Math.Floor(originX / 256);
             horizontalIndex <=
                 (int)Math.Floor((originX + ActualWidth) / 256); horizontalIndex++)
        for (int verticalIndex =
                 (int)Math.Floor(originY / 256);
             verticalIndex <=
                 (int)Math.Floor((originY + ActualHeight) / 256); verticalIndex++)
        {
            // Rows above or below the world are skipped, while columns wrap around instead.
            if (verticalIndex < 0 || verticalIndex >= tileCount) continue;
            // Wraps any column, including negative ones, into 0..tileCount-1: at zoom 2 tileCount
            // is 4, so column -1 becomes ((-1 % 4) + 4) % 4 = 3.
            int horizontal = ((horizontalIndex % tileCount) + tileCount) % tileCount;
            string key = $"{Zoom}-{horizontal}-{verticalIndex}";
            // Tiles are drawn at the unwrapped column, so repeated copies of the world sit side by
            // side and share one bitmap; pending.Add returning false skips a tile that is already
            // loading.
            if (tiles.TryGetValue(key, out BitmapSource? image))
                drawing.DrawImage(image, new Rect(horizontalIndex * 256 - originX,
                    verticalIndex * 256 - originY, 256, 256));
            else if (loadingAllowed && pending.Count < 32 && pending.Add(key))
                _ = LoadTile(key, Zoom, horizontal, verticalIndex, lifetime.Token);
        }
        var marker = new Point(ActualWidth / 2, ActualHeight / 2);
        drawing.DrawEllipse(Brushes.White, new Pen(Brushes.White, 4), marker, 9, 9);
        drawing.DrawEllipse(Brushes.Crimson, null, marker, 7, 7);
        drawing.DrawLine(new Pen(Brushes.Crimson, 2), new Point(marker.X, marker.Y + 8),
            new Point(marker.X, marker.Y + 20));
    }

    /// <summary>
    /// Awaits here do not use ConfigureAwait(false), so after starting from OnRender each
    /// continuation resumes on the dispatcher thread; tiles, pending and loadingAllowed are
    /// therefore only touched there.
    /// </summary>
    private async Task LoadTile(string key, int zoom, int horizontal, int vertical,
        CancellationToken cancellation)
    {
        try
        {
            await Requests.WaitAsync(cancellation);
            byte[] bytes;
            try
            {
                // The disk copy is named after the key, for example 15-100-200.png, and a copy
                // younger than seven days is read instead of downloaded.
                string path = Path.Combine(Vault.Root, "MapTiles", key + ".png");
                if (File.Exists(path) && DateTime.UtcNow -
                    File.GetLastWriteTimeUtc(path) < TimeSpan.FromDays(7))
                    bytes = await File.ReadAllBytesAsync(path, cancellation);
                else
                {
                    using HttpResponseMessage response = await Client.GetAsync(
                        $"https://tile.openstreetmap.org/{zoom}/{horizontal}/{vertical}.png",
                        HttpCompletionOption.ResponseHeadersRead, cancellation);
                    // Any non-2xx status throws HttpRequestException, including redirects, because
                    // they are not followed.
                    response.EnsureSuccessStatusCode();
                    // A declared length over 1 MiB is rejected before the body is read; a missing
                    // length compares as false and is bounded by the loop below.
                    if (response.Content.Headers.ContentLength > 1024 * 1024)
                        throw new IOException("Invalid map tile size");
                    using Stream input = await response.Content.ReadAsStreamAsync(cancellation);
                    using var output = new MemoryStream();
                    var buffer = new byte[16 * 1024];
                    int read;
                    while ((read = await input.ReadAsync(buffer, cancellation)) > 0)
                    {
                        // The actual byte count is checked, so a body that omits or understates
                        // its length still stops at 1 MiB.
                        if (output.Length + read > 1024 * 1024)
                            throw new IOException("Invalid map tile size");
                        output.Write(buffer, 0, read);
                    }
                    bytes = output.ToArray();
                    // The file is written only after the whole body has been read within the
                    // limit.
                    Vault.AtomicWrite(path, bytes);
                }
            }
            finally { Requests.Release(); }
            // Catches a cancellation that arrived after the last await and before decoding.
            cancellation.ThrowIfCancellationRequested();
            using var stream = new MemoryStream(bytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes fully in EndInit, so the memory stream can be disposed when the
            // method returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 256;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            // When the cache is dropped, visible tiles are loaded again on later renders, from
            // disk while the copy is fresh.
            if (tiles.Count > 256) tiles.Clear();
            tiles[key] = bitmap;
        }
        catch (OperationCanceledException) { return; }
        catch (Exception error) when (error is HttpRequestException or IOException
                                      or FormatException or NotSupportedException
                                      or ArgumentException)
        {
            // Blocks new loads until the next Schedule tick allows them again; exception types not
            // listed here are not caught.
            loadingAllowed = false;
            LoadFailed?.Invoke("Map unavailable. Coordinates can still be entered " +
                "manually.");
        }
        finally
        {
            // Removing the key lets a later render retry a failed tile; the redraw is skipped once
            // the view has been unloaded.
            pending.Remove(key);
            if (!cancellation.IsCancellationRequested) InvalidateVisual();
        }
    }
}
