/*
 * Fetches the newest published image in two steps: a small JSON listing read under a 20-second
 * limit, then the image itself streamed under a 2-hour limit into the installer's upload path. The
 * listed version, name and size are checked before they form the download URL. Network, JSON and
 * timeout failures become installer errors, while cancellation by the caller passes through.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

/// Obtains the latest public installation image from the release site.
internal static class OnlineImage
{
    private sealed record PublishedImage(string Version, string FileName, long Bytes);
    /// Set from Installer:ReleaseSite at start.
    internal static Uri Site { get; set; } = new("https://images.example/");
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails the status check. Per-request tokens
    /// replace the client timeout, and the 64 KiB cap limits only buffered bodies such as the
    /// listing.
    /// </summary>
    private static readonly HttpClient Client = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(15),
    })
    {
        Timeout = Timeout.InfiniteTimeSpan,
        MaxResponseContentBufferSize = 64 * 1024,
    };

    /// Downloads the newest image into the upload pipeline without buffering it.
    public static async Task<object> DownloadAsync(Installer installer, CancellationToken ct)
    {
        try
        {
            using var lookup = CancellationTokenSource.CreateLinkedTokenSource(ct);
            lookup.CancelAfter(TimeSpan.FromSeconds(20));
            using var listing = await Client.GetAsync(new Uri(Site, "api/releases/latest-image"), lookup.Token);
            if (listing.StatusCode == HttpStatusCode.NoContent)
                throw new InstallerException("No installation image is currently available from CrumpleOS.");
            listing.EnsureSuccessStatusCode();
            var image = await listing.Content.ReadFromJsonAsync<PublishedImage>(lookup.Token);
            // The version must parse once a leading v is dropped: v2.0.1 becomes 2.0.1 and passes,
            // while a bare 2 fails.
            if (image is null || !Version.TryParse(image.Version?.TrimStart('v', 'V'), out _) ||
                !IsImageName(image.FileName) || image.Bytes <= 0)
                throw new InstallerException("The release server returned invalid image information.");

            using var download = CancellationTokenSource.CreateLinkedTokenSource(ct);
            download.CancelAfter(TimeSpan.FromHours(2));
            var escapedUrl = "downloads/" + Uri.EscapeDataString(image.Version) + "/" +
                Uri.EscapeDataString(image.FileName);
            using var response = await Client.GetAsync(new Uri(Site, escapedUrl),
                HttpCompletionOption.ResponseHeadersRead, download.Token);
            response.EnsureSuccessStatusCode();
            // A missing length header, as with chunked replies, also fails this check.
            if (response.Content.Headers.ContentLength != image.Bytes)
                throw new InstallerException("The release server returned an unexpected image size.");
            await using var stream = await response.Content.ReadAsStreamAsync(download.Token);
            return await installer.UploadAsync(image.FileName, image.Bytes, "", stream, download.Token);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException ||
            e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            throw new InstallerException(
                "Could not download the image from images.example. Check the network connection or upload an image.");
        }
    }

    /// Accepts conventional compressed or uncompressed Pi raw image names.
    internal static bool IsImageName(string? name)
    {
        // Rejects null, empty or over-180-character names and any path separator, colon or control
        // character, so a name like a/b.img fails.
        if (name is null || name.Length is < 1 or > 180 || name.IndexOfAny(['/', '\\', ':']) >= 0 ||
            name.Any(char.IsControl)) return false;
        return name.EndsWith(".img", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".img.gz", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".img.xz", StringComparison.OrdinalIgnoreCase);
    }
}
