/*
 * Decrypts and downsizes image attachments, keeping one shared decode task per API token, file id
 * and key. Load either returns the live task for that key or starts Decode, which holds one of two
 * download slots and gives up if the token changes partway. Freeze turns the decrypted bytes into
 * a frozen bitmap at most 960 pixels on a side. Clear cancels every pending decode through the
 * shared session token and empties the cache.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Image = SixLabors.ImageSharp.Image;
using PixelBgra = SixLabors.ImageSharp.PixelFormats.Bgra32;
using SixLabors.ImageSharp.Processing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using ObroZo.Core;

namespace ObroZo;

/// <summary>Owns bounded, cancellable reads of encrypted image attachments.</summary>
public sealed class AttachmentImages : IDisposable
{
    private Api api;
    private readonly SemaphoreSlim slots = new(2);
    private CancellationTokenSource session = new();
    private readonly Dictionary<string, Task<BitmapSource>> cache = [];
    public AttachmentImages(Api api) { this.api = api; }

    /// <summary>Loads a bounded image for the current connection session.</summary>
    public Task<BitmapSource> Load(JsonObject file)
    {
        string key = Json.Text(file, "key");
        if (key.Length == 0)
            return Task.FromException<BitmapSource>(new IOException("Attachment encryption key unavailable"));
        // The token enters the key only as a SHA-256 hex digest, so an image fetched under one
        // token is never reused under another.
        string cacheKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(api.Token))) + ":" +
            Json.Number(file, "id") + ":" + key;
        if (cache.TryGetValue(cacheKey, out var previous))
        {
            // A faulted or cancelled task is dropped, so the next call retries instead of
            // replaying the failure.
            if (!previous.IsFaulted && !previous.IsCanceled)
                return previous;
            cache.Remove(cacheKey);
        }
        // At 24 entries one completed task is evicted; if every task is still running, nothing is
        // removed.
        if (cache.Count >= 24)
        {
            var stale = cache.FirstOrDefault(pair => pair.Value.IsCompleted);
            if (stale.Key != null)
                cache.Remove(stale.Key);
        }
        // The file record is deep-cloned, so later changes by the caller cannot alter what the
        // running decode downloads.
        return cache[cacheKey] = Decode((JsonObject)file.DeepClone(), key, session.Token);
    }

    private async Task<BitmapSource> Decode(JsonObject file, string key, CancellationToken cancellation)
    {
        string token = api.Token;
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await slots.WaitAsync(cancellation);
        try
        {
            if (api.Token != token)
                throw new OperationCanceledException("Session changed.");
            byte[] encrypted = await api.DownloadFile(file, cancellation);
            cancellation.ThrowIfCancellationRequested();
            if (api.Token != token)
                throw new OperationCanceledException("Session changed.");
            byte[] plain = MessageCrypto.DecryptFile(encrypted, key);
            // With edge 960, a 1920 by 1080 image becomes 960 by 540; the decrypted bytes are
            // zeroed whether decoding succeeds or throws.
            try { return Freeze(plain, edge: 960); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
        }
        finally
        {
            slots.Release();
        }
    }

    public static BitmapSource Freeze(byte[] plain, int edge)
    {
        using var image = Image.Load<PixelBgra>(plain);
        if (image.Width > edge || image.Height > edge)
        {
            // The smaller ratio brings the longer side down to edge and keeps the aspect ratio;
            // Math.Max stops a very thin image from shrinking to zero pixels.
            double scale = Math.Min(edge / (double)image.Width, edge / (double)image.Height);
            int width = Math.Max(1, (int)(image.Width * scale)), height = Math.Max(1, (int)(image.Height * scale));
            image.Mutate(operation => operation.Resize(width, height));
        }
        var pixels = new byte[image.Width * image.Height * 4];
        image.CopyPixelDataTo(pixels);
        var source = BitmapSource.Create(image.Width, image.Height, 96, 96, PixelFormats.Bgra32, null, pixels, image.Width * 4);
        // Freezing makes the bitmap read-only, so threads other than the one that created it can
        // use it.
        source.Freeze();
        return source;
    }

    public void Clear()
    {
        // Cancelling stops queued and running decodes, and the fresh source serves later loads.
        session.Cancel();
        session.Dispose();
        session = new CancellationTokenSource();
        cache.Clear();
    }

    public void Dispose()
    {
        session.Cancel();
        session.Dispose();
        cache.Clear();
    }

}
