using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace RalreDex.Agent;

/// <summary>
/// Turns the clinic's logo into the tray icon. Only a PNG or ICO of at most 1 MB, fetched over
/// HTTPS (or plain HTTP on loopback) within 10 seconds, is used; anything else gives null, so the
/// tray keeps the application icon.
/// </summary>
internal sealed class BrandingIconLoader : IDisposable
{
    private const int MaximumBytes = 1024 * 1024;
    private const int IconSize = 32;
    // Redirects are not followed, so the address rule above cannot be bypassed by a 3xx answer.
    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(10),
        MaxResponseContentBufferSize = MaximumBytes
    };
    private bool _disposed;

    public async Task<Icon?> TryLoadAsync(string? logoUrl)
    {
        if (_disposed ||
            !Uri.TryCreate(logoUrl?.Trim(), UriKind.Absolute, out var uri) ||
            !(uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            return null;
        try
        {
            // A body over the buffer limit makes GetByteArrayAsync throw, so the size is capped
            // even when the server sends no Content-Length.
            var bytes = await _http.GetByteArrayAsync(uri);
            return bytes.Length is > 0 and <= MaximumBytes ? CreateIcon(bytes) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The format is told by its signature, not by the address or the content type. An ICO is
    /// used as it is; a PNG is scaled into a 32×32 icon.
    /// </summary>
    private static Icon? CreateIcon(byte[] bytes)
    {
        if (bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == (byte)'P' && bytes[2] == (byte)'N' && bytes[3] == (byte)'G')
        {
            using var source = new MemoryStream(bytes);
            using var image = Image.FromStream(source);
            return IconFromImage(image);
        }
        if (bytes.Length > 6 && bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 1 && bytes[3] == 0)
        {
            using var source = new MemoryStream(bytes);
            return new Icon(source, IconSize, IconSize);
        }
        return null;
    }

    /// <summary>
    /// Writes a one-image ICO (32-bit BGRA, bottom-up rows, empty AND mask) and loads it, which
    /// works without native icon handles and so needs no DestroyIcon.
    /// </summary>
    private static Icon IconFromImage(Image image)
    {
        using var bitmap = new Bitmap(IconSize, IconSize, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.Clear(Color.Transparent);
            // The logo keeps its proportions and is centred in the square.
            var scale = Math.Min((float)IconSize / image.Width, (float)IconSize / image.Height);
            var width = image.Width * scale;
            var height = image.Height * scale;
            graphics.DrawImage(image, (IconSize - width) / 2, (IconSize - height) / 2, width, height);
        }
        const int maskBytes = IconSize * IconSize / 8;
        const int imageBytes = 40 + IconSize * IconSize * 4 + maskBytes;
        using var icon = new MemoryStream();
        using (var writer = new BinaryWriter(icon, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            writer.Write((short)0);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write((byte)IconSize);
            writer.Write((byte)IconSize);
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(imageBytes);
            writer.Write(6 + 16);
            writer.Write(40);
            writer.Write(IconSize);
            writer.Write(IconSize * 2);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(0);
            writer.Write(IconSize * IconSize * 4 + maskBytes);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            for (var y = IconSize - 1; y >= 0; y--)
            {
                for (var x = 0; x < IconSize; x++)
                {
                    var pixel = bitmap.GetPixel(x, y);
                    writer.Write(pixel.B);
                    writer.Write(pixel.G);
                    writer.Write(pixel.R);
                    writer.Write(pixel.A);
                }
            }
            writer.Write(new byte[maskBytes]);
        }
        icon.Position = 0;
        return new Icon(icon);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _http.Dispose();
    }
}
