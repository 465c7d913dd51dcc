/*
 * Streams a remote file to disk in 8 KB chunks and raises OnProgress updates along the way. It
 * then hashes the written file with HashValidator and, when an expected hash is supplied, compares
 * the two. DownloadToTempAsync picks a fresh temp folder and file name, then hands off to
 * DownloadPackageAsync. That method reports failures inside its try as a DownloadResult with
 * ErrorMessage set, deleting any partial file, rather than throwing. A single HttpClient serves
 * every call until Dispose, and the HEAD helpers return -1 or false instead of throwing.
 */
using System.Net.Http;

namespace _cyneTia;

/// <summary>
/// Downloads update packages from remote URLs.
/// </summary>
public class PackageDownloader : IDisposable
{
    /// <summary>
    /// Shared by downloads and HEAD checks alike, so its timeout and headers apply to every request
    /// this instance makes.
    /// </summary>
    private readonly HttpClient _httpClient;
    private bool _disposed;

    /// <summary>
    /// Progress update event.
    /// </summary>
    public event Action<DownloadProgress>? OnProgress;

    public PackageDownloader()
    {
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(30) // Allow long downloads
        };
        // Added once to the default headers, so every GET and HEAD request sends it.
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "cyneTia/1.0");
    }

    /// <summary>
    /// Downloads a package from URL to a local file.
    /// </summary>
    /// <param name="url">Source URL.</param>
    /// <param name="destinationPath">Destination file path.</param>
    /// <param name="expectedHash">Optional expected SHA256 hash for verification.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Download result.</returns>
    public async Task<DownloadResult> DownloadPackageAsync(string url, string destinationPath, string? expectedHash = null, System.Threading.CancellationToken cancellationToken = default)
    {
        // FilePath is set up front so even failed results name the destination; Success stays
        // false unless the method reaches the end of the try.
        var result = new DownloadResult { FilePath = destinationPath };

        try
        {
            ReportProgress(new DownloadProgress { Status = "Connecting..." });

            // ResponseHeadersRead returns once headers arrive, so the body is streamed instead of
            // buffered in memory; a non-2xx status throws HttpRequestException, handled by the
            // network catch below.
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            // -1 marks a missing Content-Length; percentages then stay 0 during the loop, and
            // FormattedProgress shows only the received bytes.
            var totalBytes = response.Content.Headers.ContentLength ?? -1;
            ReportProgress(new DownloadProgress
            {
                Status = "Starting download...",
                TotalBytes = totalBytes
            });

            // Ensure destination directory exists
            string? directory = Path.GetDirectoryName(destinationPath);
            // A bare file name yields an empty directory, so nothing is created and the file lands
            // in the current directory.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // FileMode.Create truncates any existing file, and FileShare.None keeps other openers
            // out until the block ends.
            using (var contentStream = await response.Content.ReadAsStreamAsync())
            using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
            {
                long bytesReceived = 0;
                byte[] buffer = new byte[8192];
                var startTime = DateTime.Now;
                var lastProgressTime = startTime;

                int bytesRead;
                // The loop ends when ReadAsync returns 0 at end of stream; passing the token to
                // both read and write lets cancellation reach the OperationCanceledException
                // catch.
                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    bytesReceived += bytesRead;

                    // Report progress every 100ms
                    if ((DateTime.Now - lastProgressTime).TotalMilliseconds > 100)
                    {
                        // Progress goes out at most about every 100 ms. For example, 5,242,880 of
                        // 10,485,760 bytes after 2 s gives 50% and 2,621,440 B/s, which
                        // FormattedSpeed shows as "2.5 MB/s".
                        lastProgressTime = DateTime.Now;
                        var elapsed = (DateTime.Now - startTime).TotalSeconds;
                        var speed = elapsed > 0 ? bytesReceived / elapsed : 0;
                        // The cast truncates, so 99.9% shows as 99.
                        var progress = totalBytes > 0 ? (int)((double)bytesReceived / totalBytes * 100) : 0;

                        ReportProgress(new DownloadProgress
                        {
                            BytesReceived = bytesReceived,
                            TotalBytes = totalBytes,
                            ProgressPercentage = progress,
                            BytesPerSecond = speed,
                            Status = $"Downloading... {progress}%"
                        });
                    }
                }

                // Counts bytes actually written, which can differ from the advertised
                // Content-Length.
                result.FileSize = bytesReceived;
            }

            // Reports 100% even when TotalBytes is -1, because the stream has ended.
            ReportProgress(new DownloadProgress
            {
                BytesReceived = result.FileSize,
                TotalBytes = totalBytes,
                ProgressPercentage = 100,
                Status = "Download complete. Verifying..."
            });

            // Verify hash if provided
            if (!string.IsNullOrEmpty(expectedHash))
            {
                // Hashing happens after the using block closes the file, so the data is flushed
                // and the FileShare.None lock is released.
                string actualHash = HashValidator.ComputeFileHash(destinationPath);
                // The expected value is normalized first, since manifest hashes may carry a
                // "sha256:" prefix; the comparison ignores case, so upper- and lower-case hex both
                // match.
                string expectedHashClean = HashValidator.ParseHash(expectedHash);

                if (!string.Equals(actualHash, expectedHashClean, StringComparison.OrdinalIgnoreCase))
                {
                    result.ErrorMessage = $"Hash verification failed.\nExpected: {expectedHashClean}\nActual: {actualHash}";
                    // Removing the mismatched file means FilePath never points at content that
                    // failed verification; a failed delete is ignored.
                    try { File.Delete(destinationPath); } catch { }
                    ReportProgress(new DownloadProgress { Status = "Hash verification failed!" });
                    return result;
                }

                result.FileHash = actualHash;
            }
            else
            {
                // Without an expected hash the file is still hashed, so a successful result always
                // carries FileHash.
                result.FileHash = HashValidator.ComputeFileHash(destinationPath);
            }

            result.Success = true;
            ReportProgress(new DownloadProgress
            {
                BytesReceived = result.FileSize,
                TotalBytes = totalBytes,
                ProgressPercentage = 100,
                Status = "Download verified successfully!"
            });

            return result;
        }
        catch (OperationCanceledException)
        {
            // HttpClient timeouts surface as TaskCanceledException, an OperationCanceledException,
            // so they also land here with this message.
            result.ErrorMessage = "Download cancelled by user";
            ReportProgress(new DownloadProgress { Status = "Download cancelled" });
            // The existence check covers failures before the file was created, such as a connect
            // error.
            try { if (File.Exists(destinationPath)) File.Delete(destinationPath); } catch { }
            return result;
        }
        catch (HttpRequestException ex)
        {
            result.ErrorMessage = $"Network error: {ex.Message}";
            ReportProgress(new DownloadProgress { Status = $"Download failed: {ex.Message}" });
            try { if (File.Exists(destinationPath)) File.Delete(destinationPath); } catch { }
            return result;
        }
        catch (Exception ex)
        {
            result.ErrorMessage = $"Download failed: {ex.Message}";
            ReportProgress(new DownloadProgress { Status = $"Error: {ex.Message}" });
            try { if (File.Exists(destinationPath)) File.Delete(destinationPath); } catch { }
            return result;
        }
    }

    /// <summary>
    /// Downloads a package to a temp directory and returns the path.
    /// </summary>
    /// <param name="url">Source URL.</param>
    /// <param name="expectedHash">Optional expected hash.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Download result with temp file path.</returns>
    public async Task<DownloadResult> DownloadToTempAsync(string url, string? expectedHash = null, System.Threading.CancellationToken cancellationToken = default)
    {
        // Extract filename from URL or use default
        string fileName = "update_package.zip";
        try
        {
            var uri = new Uri(url);
            fileName = Path.GetFileName(uri.LocalPath);
            if (string.IsNullOrEmpty(fileName) || !fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                fileName = "update_package.zip";
            }
        }
        catch { }

        // The "N" format gives 32 hex digits with no hyphens, so each call gets its own folder and
        // concurrent downloads never share a path; the folder is not removed here.
        string tempDir = Path.Combine(Path.GetTempPath(), "cyneTia", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);

        string destPath = Path.Combine(tempDir, fileName);
        return await DownloadPackageAsync(url, destPath, expectedHash, cancellationToken);
    }

    /// <summary>
    /// Gets the file size of a remote file without downloading.
    /// </summary>
    /// <param name="url">Remote file URL.</param>
    /// <returns>File size in bytes, or -1 if unknown/error.</returns>
    public async Task<long> GetRemoteFileSizeAsync(string url)
    {
        // Any failure, including a non-success status, returns -1, the same value as a missing
        // length.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            return response.Content.Headers.ContentLength ?? -1;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Checks if a URL is accessible.
    /// </summary>
    /// <param name="url">URL to check.</param>
    /// <returns>True if accessible.</returns>
    public async Task<bool> ValidateUrlAsync(string url)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            // The status is read rather than thrown, so a server that rejects HEAD counts as
            // inaccessible.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private void ReportProgress(DownloadProgress progress)
    {
        // Handlers run synchronously on the downloading thread, so slow handlers slow the
        // transfer.
        OnProgress?.Invoke(progress);
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _httpClient?.Dispose();
            _disposed = true;
        }
    }

    /// <summary>
    /// Download progress information.
    /// </summary>
    public class DownloadProgress
    {
        public long BytesReceived { get; set; }
        public long TotalBytes { get; set; }
        public int ProgressPercentage { get; set; }
        public double BytesPerSecond { get; set; }
        public string? Status { get; set; }

        public string FormattedProgress
        {
            get
            {
                if (TotalBytes > 0)
                {
                    return $"{FormatBytes(BytesReceived)} / {FormatBytes(TotalBytes)}";
                }
                return FormatBytes(BytesReceived);
            }
        }

        /// <summary>
        /// BytesPerSecond is truncated to whole bytes before formatting.
        /// </summary>
        public string FormattedSpeed => FormatBytes((long)BytesPerSecond) + "/s";

        private static string FormatBytes(long bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB" };
            int i = 0;
            double value = bytes;
            // Divides by 1024 until under 1024 or the largest unit is reached: 1536 gives "1.5
            // KB", and 5 TB stays "5120 GB".
            while (value >= 1024 && i < suffix.Length - 1) { value /= 1024; i++; }
            return $"{value:0.##} {suffix[i]}";
        }
    }

    /// <summary>
    /// Download result.
    /// </summary>
    public class DownloadResult
    {
        public bool Success { get; set; }
        public string? FilePath { get; set; }
        public string? ErrorMessage { get; set; }
        public long FileSize { get; set; }
        public string? FileHash { get; set; }
    }
}
