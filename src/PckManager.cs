/*
 * Checks whether a file begins with the Godot pack magic constant, hashes files with SHA-256 as
 * lowercase hex, and copies a downloaded patch file into a client folder. Before any directory is
 * created or file copied, the install path is resolved through ResolveInsideDir, so a name that
 * lands outside the client folder raises InvalidDataException. When the name ends in LibreKO.dll,
 * the same download is also copied to two fixed folders under local application data. All members
 * are static and share no state.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace NeoLauncher;

public class PckManager
{
    // Godot Engine 4.x .pck Magic Header: "GDPC" -> Hex: 0x43504447
    private const uint GodotPckMagic = 0x43504447u; // "GDPC" in little-endian ASCII

    /// <summary>
    /// Reads only the first four bytes as a little-endian uint. A file shorter than four bytes
    /// makes ReadUInt32 throw, and the catch turns that, or any open or access error, into false.
    /// </summary>
    public static bool IsValidGodotPck(string filePath)
    {
        if (!File.Exists(filePath)) return false;

        try
        {
            using var fs = File.OpenRead(filePath);
            using var reader = new BinaryReader(fs);
            
            uint magic = reader.ReadUInt32();
            return magic == GodotPckMagic;
        }
        catch
        {
            return false;
        }
    }

    public static string ComputeSha256(string filePath)
    {
        // A missing file gives an empty string instead of a hash or an exception.
        if (!File.Exists(filePath)) return string.Empty;

        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        byte[] hashBytes = sha256.ComputeHash(stream);

        // ToHexString yields uppercase, so it is lowered; the 32-byte digest becomes 64 lowercase
        // hex characters.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    /// <summary>
    /// An empty base means the current directory. Forward slashes become the platform separator. A
    /// trailing separator is appended so that a sibling such as C:\GameOther cannot pass as inside
    /// C:\Game. Example: base C:\Game with "../x.dll" resolves to C:\x.dll, which does not start
    /// with "C:\Game\", so it throws. The prefix test ignores case.
    /// </summary>
    private static string ResolveInsideDir(string baseDir, string relativePath)
    {
        string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        string full = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        string rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Path di luar folder client: " + relativePath);
        }
        return full;
    }

    public static async Task InstallPatchFileAsync(string downloadedFilePath, string targetClientDir, string filename)
    {
        string destPath = ResolveInsideDir(targetClientDir, filename);
        // GetDirectoryName returns null only for a root path, hence the fallback.
        Directory.CreateDirectory(Path.GetDirectoryName(destPath) ?? targetClientDir);

        // Errors from the main copy reach the awaiting caller.
        await Task.Run(() =>
        {
            File.Copy(downloadedFilePath, destPath, overwrite: true);

            // Auto-Update LibreKO.dll: Jika user memperbarui DLL pada launcher folder, sinkronisasikan otomatis di AppData user!
            if (filename.EndsWith("LibreKO.dll", StringComparison.OrdinalIgnoreCase))
            {
                // Errors in the extra application-data copies are swallowed, so they never fail an
                // install whose main copy succeeded.
                try
                {
                    string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string[] appDataPaths = new[]
                    {
                        Path.Combine(appData, "data_LibreKO_windows_x86_64", "LibreKO.dll"),
                        Path.Combine(appData, "data_knightonline_windows_x86_64", "LibreKO.dll")
                    };
                    foreach (var p in appDataPaths)
                    {
                        string dir = Path.GetDirectoryName(p);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        File.Copy(downloadedFilePath, p, overwrite: true);
                    }
                }
                catch { }
            }
        });
    }
}
