// Stand-in for the real patch server, which cannot be had here: serves one folder of client files
// over HTTP on 127.0.0.1 in the two forms PatchEngine asks for (patch.json and
// <channel>/patch-state.json.gz), both computed from the folder at each request.
// Usage: PatchServer <folder> [--port 8080] [--build 1] [--channel live] [--no-patch-json]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text.Json;

namespace NeoLauncher;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0 || !Directory.Exists(args[0]))
        {
            Console.Error.WriteLine("Usage: PatchServer <folder> [--port 8080] [--build 1] [--channel live] [--no-patch-json]");
            return 1;
        }
        string root = Path.GetFullPath(args[0]);
        int port = 8080, build = 1;
        string channel = "live";
        bool servePatchJson = true;
        for (int i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[++i]); break;
                case "--build": build = int.Parse(args[++i]); break;
                case "--channel": channel = args[++i]; break;
                case "--no-patch-json": servePatchJson = false; break;
                default: Console.Error.WriteLine("Unknown option: " + args[i]); return 1;
            }
        }

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"Patch server stand-in serving {root} on http://127.0.0.1:{port}/ (build {build}, channel {channel})");

        while (true)
        {
            var ctx = listener.GetContext();
            string path = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath).TrimStart('/');
            byte[]? body = null;
            if (path == "patch.json")
            {
                if (servePatchJson) body = JsonSerializer.SerializeToUtf8Bytes(new PatchManifest { Build = build, Files = ListFiles(root) });
            }
            else if (path == channel + "/patch-state.json.gz")
            {
                body = StateFile(build, ListFiles(root));
            }
            else
            {
                string name = path.StartsWith(channel + "/") ? path.Substring(channel.Length + 1) : path;
                string full = Path.GetFullPath(Path.Combine(root, name));
                if (full.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(full)) body = File.ReadAllBytes(full);
            }

            ctx.Response.StatusCode = body == null ? 404 : 200;
            if (body != null) ctx.Response.OutputStream.Write(body);
            ctx.Response.Close();
            Console.WriteLine($"{ctx.Request.HttpMethod} /{path} -> {ctx.Response.StatusCode}");
        }
    }

    private static List<PatchItem> ListFiles(string root)
    {
        var items = new List<PatchItem>();
        foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
        {
            items.Add(new PatchItem
            {
                Filename = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/'),
                Size = new FileInfo(file).Length,
                Sha256 = PckManager.ComputeSha256(file)
            });
        }
        return items;
    }

    private static byte[] StateFile(int build, List<PatchItem> items)
    {
        var files = new Dictionary<string, object>();
        foreach (var item in items) files[item.Filename] = new { size = item.Size, sha256 = item.Sha256 };
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal))
        {
            JsonSerializer.Serialize(gz, new { build, files });
        }
        return ms.ToArray();
    }
}
