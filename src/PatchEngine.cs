/*
 * Brings client files in line with a server-side file list. CheckAndApplyPatchesAsync fetches the
 * list (patch.json at the base URL, otherwise a gzipped state file in the channel folder) and
 * flags each file that is missing, has the wrong size or has the wrong SHA-256. Flagged files are
 * downloaded into .patch_temp under random names, hash-checked and handed to
 * PckManager.InstallPatchFileAsync. Progress is reported through ProgressChanged. CurrentBuild
 * starts from .patch_build and is overwritten by the server's build. Cancellation and errors are
 * reported through the event and returned as false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace NeoLauncher;

/// <summary>
/// Item representing a single client file to be patched / validated.
/// </summary>
public class PatchItem
{
    /// <summary>
    /// Relative to the client folder; '/' separators are converted when the local path is resolved.
    /// </summary>
    [JsonPropertyName("filename")]
    public string Filename { get; set; } = string.Empty;

    /// <summary>
    /// Zero means no size was given, which skips the local size check.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }

    /// <summary>
    /// An empty URL in patch.json is filled in as base URL plus filename by
    /// FetchServerPatchListAsync.
    /// </summary>
    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// Empty skips both the local hash check and the post-download verification; comparisons ignore
    /// case.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; set; } = "file";
}

/// <summary>
/// Patch manifest configuration containing build identifiers, latest version, and full file list.
/// </summary>
public class PatchManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "1.0.0";

    /// <summary>
    /// If patch.json omits "build", this default of 42 is what CurrentBuild becomes.
    /// </summary>
    [JsonPropertyName("build")]
    public int Build { get; set; } = 42;

    [JsonPropertyName("news")]
    public string News { get; set; } = string.Empty;

    [JsonPropertyName("files")]
    public List<PatchItem> Files { get; set; } = new List<PatchItem>();
}

public class PatchEngine
{
    private readonly string _clientDir;
    /// <summary>
    /// Always ends with exactly one '/', because the constructor trims trailing slashes and then
    /// appends one.
    /// </summary>
    private readonly string _baseUrl;
    private readonly string _channel;
    /// <summary>
    /// Static, so every engine instance shares one client with a 60 s per-request timeout.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    private void Log(string msg) {
        try {
            File.AppendAllText(Path.Combine(_clientDir, "launcher_debug.log"), $"[{DateTime.Now:HH:mm:ss.fff}] [PatchEngine] {msg}\n");
        } catch { }
    }

    /// <summary>
    /// Raised on whatever thread runs the check (the thread pool when started through Task.Run), so
    /// subscribers must marshal to their own thread.
    /// </summary>
    public event Action<double, double, string, string> ProgressChanged; // (filePct, totalPct, statusStr, speedStr)
    /// <summary>
    /// 42 survives only when .patch_build is missing or invalid and the server supplies no build.
    /// </summary>
    public int CurrentBuild { get; private set; } = 42; // Default fallback to 42

    public PatchEngine(string clientDir, string customBaseUrl = null, string channel = "live")
    {
        _clientDir = clientDir;
        _channel = channel;

        // Read current build from .patch_build
        string buildPath = Path.Combine(clientDir, ".patch_build");
        // Only positive integers are accepted: a file holding "0" or non-numeric text leaves 42 in
        // place.
        if (File.Exists(buildPath) && int.TryParse(File.ReadAllText(buildPath).Trim(), out int b) && b > 0)
        {
            CurrentBuild = b;
        }

        // Read custom base URL from launcher.cfg if exists
        string cfgPath = Path.Combine(clientDir, "launcher.cfg");
        // launcher.cfg is read only when no URL is passed in, so its channel overrides the
        // constructor argument only in that case. A line such as channel = "beta" sets _channel to
        // beta.
        if (string.IsNullOrEmpty(customBaseUrl) && File.Exists(cfgPath))
        {
            string content = File.ReadAllText(cfgPath);
            var urlMatch = System.Text.RegularExpressions.Regex.Match(content, @"url\s*=\s*""([^""]+)""");
            var chanMatch = System.Text.RegularExpressions.Regex.Match(content, @"channel\s*=\s*""([^""]+)""");
            if (urlMatch.Success) customBaseUrl = urlMatch.Groups[1].Value.Trim();
            if (chanMatch.Success) _channel = chanMatch.Groups[1].Value.Trim();
        }

        // Normalizes the ending: a URL ending in "patch", "patch/" or "patch//" becomes one ending
        // in "patch/".
        _baseUrl = (customBaseUrl ?? "https://patch-server.example/patch/").TrimEnd('/') + "/";
    }

    public async Task<bool> CheckAndApplyPatchesAsync(CancellationToken ct = default)
    {
        try
        {
            Log("CheckAndApplyPatchesAsync starting");
            ProgressChanged?.Invoke(0, 0, "Mengecek pembaruan patch ke server...", "");

            // 1. Fetch remote patch list
            List<PatchItem> items = await FetchServerPatchListAsync(ct);
            Log($"FetchServerPatchListAsync returned {items.Count} items");

            // An empty list, for example when patch.json has no files and the channel state
            // request returns a non-success status, counts as up to date, so launching is not
            // blocked.
            if (items.Count == 0)
            {
                Log("No files in patch list. Returning up to date.");
                ProgressChanged?.Invoke(100, 100, "Client siap dimainkan (Up to date).", "");
                return true;
            }

            // 2. Check local file checksums and create download queue
            ProgressChanged?.Invoke(0, 5, $"Memeriksa {items.Count} file client...", "");
            var toDownload = new List<PatchItem>();

            int checkedCount = 0;
            foreach (var item in items)
            {
                ct.ThrowIfCancellationRequested();
                checkedCount++;

                // Throws for paths that resolve outside the client folder, which aborts the whole
                // run through the general catch below.
                string localPath = ResolveClientPath(item.Filename);
                
                if (!File.Exists(localPath))
                {
                    Log("File missing locally: " + item.Filename);
                    toDownload.Add(item);
                    continue;
                }

                // Fast check: Size check first (high speed)
                if (item.Size > 0)
                {
                    var localInfo = new FileInfo(localPath);
                    if (localInfo.Length != item.Size)
                    {
                        Log($"File size mismatch: {item.Filename} (local: {localInfo.Length}, remote: {item.Size})");
                        toDownload.Add(item);
                        continue;
                    }
                }

                // Full hash validation (slower, CPU heavy)
                if (!string.IsNullOrEmpty(item.Sha256))
                {
                    string localSha = PckManager.ComputeSha256(localPath);
                    if (!string.Equals(localSha, item.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        Log("File hash mismatch: " + item.Filename);
                        toDownload.Add(item);
                        continue;
                    }
                }
            }
            
            Log($"Total files to download: {toDownload.Count}");

            if (toDownload.Count == 0)
            {
                Log("All files match! Returning up to date.");
                ProgressChanged?.Invoke(100, 100, "Semua file game terverifikasi lengkap.", "");
                return true;
            }

            // 3. Update files
            string tempDir = Path.Combine(_clientDir, ".patch_temp");
            Directory.CreateDirectory(tempDir);
            
            int total = toDownload.Count;
            int current = 0;

            foreach (var item in toDownload)
            {
                ct.ThrowIfCancellationRequested();
                current++;

                // A random name keeps temp files from colliding and keeps server-supplied names
                // out of the temp path.
                string downloadFilename = Guid.NewGuid().ToString("N");
                string tempFile = Path.Combine(tempDir, downloadFilename);
                string displayName = Path.GetFileName(item.Filename);

                // Each file owns 100/total of the total bar. With 4 files, file 2 starts at 25; at
                // 50% of that file the total is 25 + 50/4 = 37.5.
                double totalBasePct = ((current - 1) * 100.0) / total;
                Log($"Starting download {current}/{total}: {item.Url} -> {tempFile}");
                ProgressChanged?.Invoke(0, totalBasePct, $"Mengunduh ({current}/{total}): {displayName}", "");

                // Download with speed & progress report
                await DownloadFileWithProgressAsync(item.Url, tempFile, (filePct, speed) => {
                    // File progress is 0-100 for this individual file. Total progress adds base and scales.
                    double totalPct = totalBasePct + filePct / total;
                    ProgressChanged?.Invoke(filePct, totalPct, $"Mengunduh ({current}/{total}): {displayName}", speed);
                }, ct);

                // Verify hash of downloaded temp file
                if (!string.IsNullOrEmpty(item.Sha256))
                {
                    string downloadedSha = PckManager.ComputeSha256(tempFile);
                    Log($"Verifying hash of {item.Filename}: got {downloadedSha}, expected {item.Sha256}");
                    // A mismatch deletes the temp file and throws, ending the run; files installed
                    // earlier in this loop stay installed.
                    if (!string.Equals(downloadedSha, item.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        // Attempt cleanup
                        try { File.Delete(tempFile); } catch { }
                        throw new InvalidDataException("Checksum mismatch pada " + item.Filename);
                    }
                }

                // Install update
                ProgressChanged?.Invoke(100, ((current) * 100.0) / total, "Memasang: " + displayName, "");
                Log($"Installing {item.Filename} to {_clientDir}...");
                // The install target is given as the client folder plus the list's relative
                // filename.
                await PckManager.InstallPatchFileAsync(tempFile, _clientDir, item.Filename);
                Log("Install of " + item.Filename + " successful!");
                
                // Cleanup temp file
                try { File.Delete(tempFile); } catch { }
            }

            // Cleanup altogether
            try { Directory.Delete(tempDir, true); } catch { }

            Log("Patch cycle completely finished. Returning true.");
            ProgressChanged?.Invoke(100, 100, "Pembaruan berhasil dipasang. Selamat bermain!", "");

            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation resets both bars to 0 and returns false so the UI offers a retry.
            Log("Patch operation was cancelled.");
            ProgressChanged?.Invoke(0, 0, "Pembaruan dibatalkan.", "");
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure, including a hash mismatch or a path outside the folder, puts the
            // exception message into the status text with full bars.
            Log($"EXCEPTION in CheckAndApplyPatchesAsync: {ex}");
            // Instead of crashing, report graceful error and let user open offline
            ProgressChanged?.Invoke(100, 100, "Info: " + ex.Message, "");
            return false;
        }
    }

    private string ResolveClientPath(string relativePath)
    {
        // Returns the absolute path for a list entry, or throws if it falls outside the client
        // folder. With root C:\Game, "../x.dll" becomes C:\x.dll, which does not start with
        // "C:\Game\", so it throws. The appended separator stops "C:\GameOld\a" from passing as
        // inside "C:\Game".
        string root = Path.GetFullPath(string.IsNullOrEmpty(_clientDir) ? "." : _clientDir);
        string full = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        string rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Path di luar folder client: " + relativePath);
        }
        return full;
    }

    /// <summary>
    /// Returns the first source that yields files: patch.json at the base URL, then the gzipped
    /// channel state. An empty list means neither did.
    /// </summary>
    private async Task<List<PatchItem>> FetchServerPatchListAsync(CancellationToken ct)
    {
        var items = new List<PatchItem>();

        // 1. Try fetching custom patch.json directly (New Patch Server format)
        string customPatchJsonUrl = _baseUrl + "patch.json";
        try
        {
            // Only HttpRequestException is caught here. JSON errors, and HttpClient timeouts
            // (raised as TaskCanceledException), reach CheckAndApplyPatchesAsync, which treats the
            // timeout as a cancellation.
            using var resp = await Http.GetAsync(customPatchJsonUrl, ct);
            if (resp.IsSuccessStatusCode)
            {
                string json = await resp.Content.ReadAsStringAsync(ct);
                var manifest = JsonSerializer.Deserialize<PatchManifest>(json);
                // A manifest with no files falls through to the channel source instead of meaning
                // up to date.
                if (manifest?.Files != null && manifest.Files.Count > 0)
                {
                    // The build is taken as soon as patch.json is accepted, before any file is
                    // checked or downloaded.
                    this.CurrentBuild = manifest.Build;
                    foreach (var m in manifest.Files)
                    {
                        if (string.IsNullOrEmpty(m.Url))
                        {
                            // A filename of "/data/a.pck" gives base URL + "data/a.pck".
                            m.Url = _baseUrl + m.Filename.TrimStart('/');
                        }
                        items.Add(m);
                    }
                    return items;
                }
            }
        }
        catch (HttpRequestException) { }

        // 2. Try fetching patch-state.json.gz from the specified channel folder
        string url = _baseUrl + _channel + "/patch-state.json.gz";
        {
            // This request has no local catch: a network failure propagates to the caller, while a
            // non-success status just returns the empty list.
            using var resp = await Http.GetAsync(url, ct);
            if (resp.IsSuccessStatusCode)
            {
                await using var gzStream = await resp.Content.ReadAsStreamAsync(ct);
                await using var decompressed = new System.IO.Compression.GZipStream(gzStream, System.IO.Compression.CompressionMode.Decompress);
                using var doc = await JsonDocument.ParseAsync(decompressed, cancellationToken: ct);

                if (doc.RootElement.TryGetProperty("build", out var bEl))
                {
                    CurrentBuild = bEl.GetInt32();
                }

                if (doc.RootElement.TryGetProperty("files", out var fEl))
                {
                    // "files" is an object keyed by relative filename; each value may carry size,
                    // sha256 or contentSha256.
                    foreach (var prop in fEl.EnumerateObject())
                    {
                        string filename = prop.Name;
                        long size = 0;
                        string sha = string.Empty;

                        if (prop.Value.TryGetProperty("size", out var sEl))
                        {
                            size = sEl.GetInt64();
                        }

                        if (prop.Value.TryGetProperty("sha256", out var sha256El))
                        {
                            sha = sha256El.GetString() ?? "";
                        }

                        // contentSha256 is used only when sha256 is absent or empty.
                        if (string.IsNullOrEmpty(sha) && prop.Value.TryGetProperty("contentSha256", out var contentShaEl))
                        {
                            sha = contentShaEl.GetString() ?? "";
                        }

                        // Skip the launcher executables and the user's config files
                        if (!string.Equals(filename, "Launcher.exe", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(filename, "NeoLauncher.exe", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(filename, "settings.cfg", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(filename, "launcher.cfg", StringComparison.OrdinalIgnoreCase))
                        {
                            // The download URL mirrors the key under the channel folder: key
                            // "data/a.pck" on channel "live" gives base URL + "live/data/a.pck".
                            items.Add(new PatchItem
                            {
                                Filename = filename,
                                Url = _baseUrl + _channel + "/" + filename, // Relative download link
                                Size = size,
                                Sha256 = sha,
                                Type = filename.EndsWith(".pck", StringComparison.OrdinalIgnoreCase) ? "pck" : "file"
                            });
                        }
                    }
                }
            }
        }

        return items;
    }

    /// <summary>
    /// Streams the body straight to disk, reading headers first so the file is not buffered in
    /// memory. Non-success statuses throw, and progress is reported at most every 80 ms, so the
    /// last chunk may go unreported.
    /// </summary>
    private async Task DownloadFileWithProgressAsync(string url, string targetPath, Action<double, string> onProgress, CancellationToken ct)
    {
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        var totalBytes = response.Content.Headers.ContentLength;
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        // FileMode.Create truncates any existing file; the stream is opened for async writes and
        // shared with no other handle.
        using var fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 16384, true);

        var buffer = new byte[32768]; // 32KB buffer
        long totalRead = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long lastReportMs = 0;

        int bytesRead;
        while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
        {
            await fileStream.WriteAsync(buffer, 0, bytesRead, ct);
            totalRead += bytesRead;

            // Throttle UI updates (every 80ms) to keep UI smooth (avoids freezing)
            long currentMs = sw.ElapsedMilliseconds;
            if (currentMs - lastReportMs >= 80)
            {
                lastReportMs = currentMs;
                // Without a Content-Length, file progress stays fixed at 50.
                double filePct = totalBytes.HasValue && totalBytes.Value > 0
                    ? (totalRead * 100.0) / totalBytes.Value
                    : 50.0; // Indeterminate fallback

                // Calculate Speed in MB/s
                double speedMb = (totalRead / 1024.0 / 1024.0) / Math.Max(0.1, currentMs / 1000.0);
                string speedStr = $"{speedMb:F2} MB/s";

                onProgress(filePct, speedStr);
            }
        }
    }
}
