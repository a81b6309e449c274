/*
 * Tests PatchEngine against a local HttpListener that serves byte arrays from a dictionary keyed
 * by URL path and records every path it is asked for. Each test instance gets its own temporary
 * client folder, whose launcher.cfg points the engine at that listener. A test fills _served, may
 * seed client files, then runs CheckAndApplyPatchesAsync through RunAsync. It then checks the
 * result, CurrentBuild, the files on disk, the last progress status and the exact request list.
 * The last test checks PckManager's header check directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace NeoLauncher;

public class PatchEngineTests : IDisposable
{
    private readonly string _clientDir = Directory.CreateTempSubdirectory("neolauncher-client-").FullName;
    private readonly Dictionary<string, byte[]> _served = new();
    private readonly List<string> _requested = new();
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Holds only the most recent progress status, so tests can assert on the final message.
    /// </summary>
    private string _lastStatus = "";

    public PatchEngineTests()
    {
        // Answers GET requests on 127.0.0.1 from _served, 404 for anything else.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 lets the OS choose a free port; the probe is then stopped so the
        // HttpListener can claim that same port.
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The engine finds the server through this url line; the state-file test appends a channel
        // line after it.
        File.WriteAllText(Path.Combine(_clientDir, "launcher.cfg"), $"url = \"http://127.0.0.1:{port}/\"\n");
        // The serving loop runs in the background for the whole test and stops once Dispose or a
        // test stops the listener; _requested is appended under a lock because the loop runs on
        // another thread.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                string path = ctx.Request.Url!.AbsolutePath;
                lock (_requested) _requested.Add(path);
                // Any path with no entry gets 404, so a test that serves no /patch.json makes the
                // engine see that file as absent.
                if (_served.TryGetValue(path, out var body))
                    await ctx.Response.OutputStream.WriteAsync(body);
                else
                    ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        _listener.Close();
        // Deletes the temporary client folder recursively, including anything the engine
        // downloaded.
        Directory.Delete(_clientDir, true);
    }

    /// <summary>
    /// Gives lowercase hex, the form the manifests below carry.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Sizes come from the data, but the hash is passed separately, so a test can declare a hash
    /// that does not match the bytes it serves.
    /// </summary>
    private void ServeManifest(int build, params (string Name, byte[] Data, string Sha)[] files)
    {
        var items = new List<PatchItem>();
        foreach (var f in files) items.Add(new PatchItem { Filename = f.Name, Size = f.Data.Length, Sha256 = f.Sha });
        _served["/patch.json"] = JsonSerializer.SerializeToUtf8Bytes(new PatchManifest { Build = build, Files = items });
    }

    private async Task<(bool Ok, PatchEngine Engine)> RunAsync()
    {
        // The channel argument is "live", yet the state-file test expects requests under /beta/,
        // so a channel set in launcher.cfg is expected to take precedence.
        var engine = new PatchEngine(_clientDir, null, "live");
        engine.ProgressChanged += (_, _, status, _) => _lastStatus = status;
        bool ok = await engine.CheckAndApplyPatchesAsync();
        return (ok, engine);
    }

    /// <summary>
    /// Turns a manifest name with '/' separators into a path inside the client folder.
    /// </summary>
    private string ClientFile(string name) => Path.Combine(_clientDir, name.Replace('/', Path.DirectorySeparatorChar));

    [Fact]
    public async Task PatchJson_DownloadsMissingAndChangedFiles_AndSkipsMatchingOnes()
    {
        byte[] pck = Encoding.ASCII.GetBytes("GDPC new pack");
        byte[] dll = Encoding.ASCII.GetBytes("new dll");
        byte[] same = Encoding.ASCII.GetBytes("unchanged");
        _served["/data/main.pck"] = pck;
        _served["/game.dll"] = dll;
        _served["/same.txt"] = same;
        // Build 77 with one missing file in a subfolder, one present file with different bytes,
        // and one file already matching its hash.
        ServeManifest(77, ("data/main.pck", pck, Sha(pck)), ("game.dll", dll, Sha(dll)), ("same.txt", same, Sha(same)));
        File.WriteAllText(ClientFile("game.dll"), "old dll");
        File.WriteAllBytes(ClientFile("same.txt"), same);

        var (ok, engine) = await RunAsync();

        Assert.True(ok);
        Assert.Equal(77, engine.CurrentBuild);
        Assert.Equal(pck, File.ReadAllBytes(ClientFile("data/main.pck")));
        Assert.Equal(dll, File.ReadAllBytes(ClientFile("game.dll")));
        // A file whose local hash already matches is never requested.
        Assert.DoesNotContain("/same.txt", _requested);
        Assert.False(Directory.Exists(ClientFile(".patch_temp")));
    }

    [Fact]
    public async Task StateFile_IsUsedWithoutPatchJson_FromTheConfiguredChannel()
    {
        // With channel "beta", the state file and every download are expected under /beta/.
        File.AppendAllText(ClientFile("launcher.cfg"), "channel = \"beta\"\n");
        File.WriteAllText(ClientFile("settings.cfg"), "width=1280");
        byte[] a = Encoding.ASCII.GetBytes("file a");
        byte[] b = Encoding.ASCII.GetBytes("file b");
        File.WriteAllText(ClientFile("b.bin"), "file x"); // same size, other bytes: only contentSha256 tells
        // Launcher executables and the two .cfg files are served too, so the assertions can show
        // the engine skips them rather than failing to find them.
        foreach (var name in new[] { "a.bin", "b.bin", "Launcher.exe", "NeoLauncher.exe", "settings.cfg", "launcher.cfg" })
            _served["/beta/" + name] = name == "b.bin" ? b : a;
        string state = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["build"] = 9,
            ["files"] = new Dictionary<string, object>
            {
                ["a.bin"] = new { size = a.Length, sha256 = Sha(a) },
                ["b.bin"] = new { size = b.Length, contentSha256 = Sha(b) },
                ["Launcher.exe"] = new { size = a.Length, sha256 = Sha(a) },
                ["NeoLauncher.exe"] = new { size = a.Length, sha256 = Sha(a) },
                ["settings.cfg"] = new { size = a.Length, sha256 = Sha(a) },
                ["launcher.cfg"] = new { size = a.Length, sha256 = Sha(a) },
            },
        });
        using (var ms = new MemoryStream())
        {
            // The inner using disposes the GZipStream before ToArray, so the compressed data and
            // gzip footer are flushed into ms.
            using (var gz = new GZipStream(ms, CompressionLevel.Fastest)) gz.Write(Encoding.UTF8.GetBytes(state));
            _served["/beta/patch-state.json.gz"] = ms.ToArray();
        }

        var (ok, engine) = await RunAsync();

        Assert.True(ok);
        Assert.Equal(9, engine.CurrentBuild);
        Assert.Equal(a, File.ReadAllBytes(ClientFile("a.bin")));
        Assert.Equal(b, File.ReadAllBytes(ClientFile("b.bin")));
        Assert.Equal("width=1280", File.ReadAllText(ClientFile("settings.cfg")));
        Assert.False(File.Exists(ClientFile("Launcher.exe")));
        Assert.False(File.Exists(ClientFile("NeoLauncher.exe")));
        // The exact order shows patch.json is tried first and answered with 404, the state file is
        // fetched next, and only a.bin and b.bin are downloaded.
        Assert.Equal(new[] { "/patch.json", "/beta/patch-state.json.gz", "/beta/a.bin", "/beta/b.bin" }, _requested);
    }

    [Fact]
    public async Task DownloadWithWrongHash_FailsWithInfoStatus_AndInstallsNothing()
    {
        byte[] served = Encoding.ASCII.GetBytes("tampered");
        _served["/game.dll"] = served;
        // The declared hash is that of "expected" while the served bytes are "tampered", so
        // verification must fail.
        ServeManifest(5, ("game.dll", served, Sha(Encoding.ASCII.GetBytes("expected"))));

        var (ok, _) = await RunAsync();

        Assert.False(ok);
        Assert.StartsWith("Info: ", _lastStatus);
        Assert.False(File.Exists(ClientFile("game.dll")));
    }

    /// <summary>
    /// Three failure sources: the listener is stopped, patch.json gives build as a string and a
    /// file without size or hash, and the state file is sent as plain JSON instead of gzip.
    /// </summary>
    [Theory]
    [InlineData(null, "")] // server unreachable
    [InlineData("/patch.json", "{\"build\":\"57\",\"files\":[{\"filename\":\"game.dll\"}]}")]
    [InlineData("/live/patch-state.json.gz", "{\"build\":57,\"files\":{}}")] // not gzipped
    public async Task UnreachableServerOrMalformedList_FailsInsteadOfUpToDate(string? path, string body)
    {
        // Stopping the listener leaves nothing answering on the configured url.
        if (path == null) _listener.Stop();
        else _served[path] = Encoding.UTF8.GetBytes(body);

        var (ok, _) = await RunAsync();

        Assert.False(ok);
        // Each case must end in failure with an "Info: " status rather than being treated as up to
        // date.
        Assert.StartsWith("Info: ", _lastStatus);
    }

    [Fact]
    public async Task FilenameOutsideTheClientFolder_IsRefused()
    {
        byte[] evil = Encoding.ASCII.GetBytes("evil");
        // The target sits beside the client folder in its parent, named after it plus "-evil.txt",
        // so the manifest name "../<that name>" resolves to it.
        string outside = Path.Combine(Path.GetDirectoryName(_clientDir)!, Path.GetFileName(_clientDir) + "-evil.txt");
        _served["/" + Path.GetFileName(outside)] = evil;
        ServeManifest(5, ("../" + Path.GetFileName(outside), evil, Sha(evil)));

        var (ok, _) = await RunAsync();

        Assert.False(ok);
        Assert.False(File.Exists(outside));
    }

    /// <summary>
    /// Nothing is served here, so both lists get 404 and the run still succeeds, unlike the
    /// unreachable case. 42 is the build the engine ends with when .patch_build does not give a
    /// positive number, as shown for "0" and "abc".
    /// </summary>
    [Theory]
    [InlineData("57", 57)]
    [InlineData("0", 42)]
    [InlineData("abc", 42)]
    public async Task PatchBuildFile_SetsCurrentBuildOnlyWhenPositive(string content, int expected)
    {
        File.WriteAllText(ClientFile(".patch_build"), content + "\n");

        var (ok, engine) = await RunAsync();

        Assert.True(ok);
        Assert.Equal(expected, engine.CurrentBuild);
    }

    [Fact]
    public void IsValidGodotPck_ChecksTheMagicHeader()
    {
        // The good file starts with the ASCII letters GDPC, while the bad one starts with a zip
        // local-file signature.
        File.WriteAllText(ClientFile("good.pck"), "GDPC\u0002\0\0\0");
        File.WriteAllText(ClientFile("bad.pck"), "PK\u0003\u0004zip");

        Assert.True(PckManager.IsValidGodotPck(ClientFile("good.pck")));
        Assert.False(PckManager.IsValidGodotPck(ClientFile("bad.pck")));
    }
}
