/*
 * Fetches an update manifest and then its package over plain HTTP GET, resolving both names
 * against layout.Trust.FeedUrl. FetchAsync reads manifest.json into memory under a 15-second
 * budget and a 64 KiB cap, hands the bytes to EvtarelUpdateProtocol.ParseManifest, and returns the
 * parsed manifest together with the raw bytes as a RemoteOffer. DownloadAsync takes that offer,
 * streams the package named by PackageName into a uniquely named temp file in layout.Feed while
 * hashing it, and compares size and SHA-256 with the manifest. It then parses the kept envelope
 * again and moves the temp file over package.zip. Both paths share NewClient and OpenAsync, which
 * reject any status other than 200 and any content encoding.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace EVTAREL.Updates;

/// <summary>
/// The raw envelope travels with the parsed manifest so DownloadAsync can run ParseManifest on the
/// same bytes again just before replacing package.zip.
/// </summary>
internal sealed record RemoteOffer(UpdateManifest Manifest, byte[] Envelope);

internal static class EvtarelRemoteFeed
{
    /// <summary>
    /// The package name embeds both version and hash, for example Version "1.2.0" with Sha256
    /// "AB12" gives "EVTAREL-1.2.0-AB12.zip".
    /// </summary>
    internal static string PackageName(UpdateManifest m) => "EVTAREL-" + m.Version + "-" + m.Sha256 + ".zip";

    /// <summary>
    /// The client has no timeout of its own (infinite), so each caller bounds time through its
    /// linked cancellation tokens; redirects, decompression, cookies and default credentials are
    /// all off.
    /// </summary>
    private static HttpClient NewClient() => new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None,
        UseCookies = false,
        UseDefaultCredentials = false
    }) { Timeout = Timeout.InfiniteTimeSpan };

    private static async Task<HttpResponseMessage> OpenAsync(
        HttpClient client,
        UpdateLayout layout,
        string name,
        CancellationToken token)
    {
        // Standard relative Uri resolution applies: name replaces the last path segment of FeedUrl
        // unless that URL ends with a slash, so the feed URL's trailing slash decides which folder
        // is queried.
        var uri = new Uri(layout.Trust.FeedUrl, name);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        // ResponseHeadersRead returns as soon as headers arrive, letting the callers check
        // Content-Length and then stream and cap the body themselves.
        var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK)
        {
            // The response is disposed here because it never reaches the caller on this path; the
            // status code is kept for the exception text.
            var status = (int)response.StatusCode;
            response.Dispose();
            throw new HttpRequestException("Update server HTTP " + status);
        }
        // Any Content-Encoding is refused because decompression is off and the callers measure and
        // hash the raw body bytes against manifest values.
        if (response.Content.Headers.ContentEncoding.Count != 0)
        {
            response.Dispose();
            throw new InvalidDataException("Unexpected HTTP content encoding.");
        }
        return response;
    }

    internal static async Task<RemoteOffer> FetchAsync(UpdateLayout layout, CancellationToken cancellation)
    {
        // One linked source covers connect, headers and body: it fires on the caller's
        // cancellation or after 15 seconds in total.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        using var client = NewClient();
        using var response = await OpenAsync(client, layout, "manifest.json", timeout.Token).ConfigureAwait(false);
        // A missing Content-Length is null, so this comparison is false and the read loop below
        // enforces the same 64 KiB cap.
        if (response.Content.Headers.ContentLength > 64 * 1024)
            throw new InvalidDataException("Manifest too large.");
        using var input = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        using var output = new MemoryStream();
        byte[] buffer = new byte[4096];
        int count;
        while ((count = await input.ReadAsync(buffer.AsMemory(), timeout.Token).ConfigureAwait(false)) != 0)
        {
            // The cap is checked before writing, for example 63 KiB already buffered plus a
            // 4096-byte read gives 66,560 bytes, over 65,536, and throws.
            if (output.Length + count > 64 * 1024) throw new InvalidDataException("Manifest too large.");
            output.Write(buffer, 0, count);
        }
        byte[] envelope = output.ToArray();
        UpdateManifest manifest = EvtarelUpdateProtocol.ParseManifest(layout, envelope);
        return new RemoteOffer(manifest, envelope);
    }

    internal static async Task DownloadAsync(
        UpdateLayout layout,
        RemoteOffer offer,
        Action<long, long> progress,
        CancellationToken cancellation,
        Func<HttpClient>? verificationClient = null)
    {
        cancellation.ThrowIfCancellationRequested();
        UpdateManifest manifest = offer.Manifest;
        // Free space must cover the package, its unpacked size and a 64 MiB margin, for example
        // 100 MiB plus 300 MiB needs 464 MiB available on the drive holding layout.Root.
        var drive = new DriveInfo(Path.GetPathRoot(layout.Root)!);
        if (drive.AvailableFreeSpace < manifest.Size + manifest.UnpackedSize + 64 * 1024 * 1024)
            throw new IOException("Not enough disk space for the update.");

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(30));
        // An optional client factory replaces NewClient; whichever client is used is disposed when
        // this method ends.
        using var client = verificationClient?.Invoke() ?? NewClient();
        // A fresh GUID name keeps concurrent or leftover downloads apart; FileMode.CreateNew below
        // throws instead of reusing an existing file.
        string tmp = Path.Combine(layout.Feed, "download-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token))
            {
                // Connect plus headers get 30 seconds; the next line lifts that limit so the body
                // is bounded only by the 30-minute total and the per-read idle window.
                connect.CancelAfter(TimeSpan.FromSeconds(30));
                using var response = await OpenAsync(client, layout, PackageName(manifest), connect.Token).ConfigureAwait(false);
                connect.CancelAfter(Timeout.InfiniteTimeSpan);
                // A declared length must equal manifest.Size exactly; when no length is declared
                // the loop's running total does the check.
                if (response.Content.Headers.ContentLength is { } length && length != manifest.Size)
                    throw new InvalidDataException("Remote package size mismatch.");
                using var input = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
                using var output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    81920, true);
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] buffer = new byte[81920];
                long total = 0;
                // Starting at -1000 makes the first chunk always pass the 100 ms test, so progress
                // is reported after the first read and then at most about every 100 ms, plus once
                // at completion.
                long last = -1000;
                progress(0, manifest.Size);
                while (true)
                {
                    int count;
                    // Each read gets its own 45-second window, so a stalled connection is
                    // cancelled even though the overall 30-minute budget remains.
                    using (var idle = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token))
                    {
                        idle.CancelAfter(TimeSpan.FromSeconds(45));
                        count = await input.ReadAsync(buffer.AsMemory(), idle.Token).ConfigureAwait(false);
                    }
                    if (count == 0) break;
                    total += count;
                    // Reading stops as soon as more bytes arrive than the manifest allows, before
                    // they are written to disk.
                    if (total > manifest.Size) throw new InvalidDataException("Remote package exceeds signed size.");
                    await output.WriteAsync(buffer.AsMemory(0, count), timeout.Token).ConfigureAwait(false);
                    sha.AppendData(buffer, 0, count);
                    if (Environment.TickCount64 - last >= 100 || total == manifest.Size)
                    {
                        progress(total, manifest.Size);
                        last = Environment.TickCount64;
                    }
                }
                // Convert.ToHexString yields uppercase hex, hence the case-insensitive comparison
                // with manifest.Sha256.
                if (total != manifest.Size || !string.Equals(Convert.ToHexString(sha.GetHashAndReset()), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Remote package SHA-256 or size mismatch.");
                // Flush(true) pushes the data to disk before the stream closes and the file is
                // moved into place.
                output.Flush(true);
            }
            // Cancellation is checked once more after the stream is closed, so a late cancel still
            // prevents replacing package.zip.
            timeout.Token.ThrowIfCancellationRequested();
            // If the stored envelope no longer parses, the exception skips the move and the
            // finally block removes the temp file.
            EvtarelUpdateProtocol.ParseManifest(layout, offer.Envelope);
            string path = Path.Combine(layout.Feed, "package.zip");
            // An existing package.zip is passed to CheckFile before being overwritten; if that
            // throws, the old file stays and the download is discarded.
            if (File.Exists(path)) EvtarelUpdateProtocol.CheckFile(path);
            File.Move(tmp, path, true);
        }
        finally
        {
            // After a successful move the temp path no longer exists; on any failure the partial
            // download is removed here.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }
}
