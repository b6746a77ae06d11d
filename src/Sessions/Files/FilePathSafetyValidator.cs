using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;

namespace RemoteDesk.App.Sessions.Files;

/// <summary>
/// The file and folder rules both ends of a transfer share: names that arrive from the peer are
/// bare file names Windows can store, files land only inside the chosen folder, and nothing already
/// there is overwritten.
/// </summary>
public static class FilePathSafetyValidator
{
    private const int MaxFileNameLength = 255;

    private static readonly char[] InvalidFileNameChars =
    [
        '"', '<', '>', '|', ':', '*', '?', '\\', '/',
        .. Enumerable.Range(0, 32).Select(c => (char)c),
    ];

    private static readonly HashSet<string> ReservedDeviceNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "CON", "PRN", "AUX", "NUL",
        "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
        "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9",
    };

    /// <summary>
    /// The profile's Downloads\RemoteDesk folder; without a profile path, the current user's.
    /// </summary>
    public static string ResolveDefaultRemoteDeskDownloadsDirectory(string? userProfilePath = null)
    {
        var profile = string.IsNullOrWhiteSpace(userProfilePath)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : userProfilePath.Trim();
        return Path.Combine(profile, "Downloads", "RemoteDesk");
    }

    /// <summary>
    /// Accepts a bare file name, trimmed of surrounding white space. Refused: empty names, "." and
    /// "..", separators, drive colons, wildcards and control characters, a trailing dot, names over
    /// 255 characters and the Windows device names (CON, NUL, COM1, "aux.txt", ...).
    /// </summary>
    public static bool TrySanitizeFileName(string? fileName, [NotNullWhen(true)] out string? safeFileName, out string? error)
    {
        safeFileName = null;
        var name = fileName?.Trim();
        if (string.IsNullOrEmpty(name) || name is "." or "..")
        {
            error = "Tên tệp trống hoặc không hợp lệ.";
            return false;
        }

        if (name.Length > MaxFileNameLength)
        {
            error = $"Tên tệp '{name[..32]}...' quá dài.";
            return false;
        }

        if (name.IndexOfAny(InvalidFileNameChars) >= 0 || name.EndsWith('.'))
        {
            error = $"Tên tệp '{name}' chứa ký tự không hợp lệ.";
            return false;
        }

        var stem = name.Split('.')[0].TrimEnd();
        if (ReservedDeviceNames.Contains(stem))
        {
            error = $"Tên tệp '{name}' là tên thiết bị dành riêng của Windows.";
            return false;
        }

        safeFileName = name;
        error = null;
        return true;
    }

    // Deduplicate filenames across plain-file and zipped directories
    public static string AllocateUniqueSafeFileName(string candidateName, HashSet<string> usedNames)
    {
        if (usedNames.Add(candidateName)) return candidateName;
        var nameWithoutExt = Path.GetFileNameWithoutExtension(candidateName);
        var ext = Path.GetExtension(candidateName);
        for (int k = 2; k < 10000; k++)
        {
            var replacement = $"{nameWithoutExt}_{k}{ext}";
            if (usedNames.Add(replacement)) return replacement;
        }
        var fallback = $"{nameWithoutExt}_{Guid.NewGuid():N}{ext}";
        usedNames.Add(fallback);
        return fallback;
    }

    /// <summary>
    /// Zips the folder's readable files, skipping reparse points, and returns how many went in.
    /// With includeBaseDirectory the entries sit under the folder's own name ("Docs/a.txt"),
    /// otherwise at the archive's root. Compression is the fastest unless useNormalCompression.
    /// </summary>
    public static async Task<int> BuildSharedDirectoryZipAsync(
        DirectoryInfo rootDir,
        string zipFullPath,
        CancellationToken ct,
        bool includeBaseDirectory = true,
        bool useNormalCompression = false)
    {
        var zipRootPrefix = string.IsNullOrWhiteSpace(rootDir.Name)
            ? "Folder"
            : rootDir.Name.TrimEnd('\\', '/');
        int archivedCount = 0;
        await using var zipStream = new FileStream(zipFullPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true);
        using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: true))
        {
            var stack = new Stack<DirectoryInfo>();
            stack.Push(rootDir);

            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var current = stack.Pop();

                FileInfo[] files;
                try { files = current.GetFiles(); } catch { continue; }

                foreach (var file in files)
                {
                    ct.ThrowIfCancellationRequested();
                    if ((file.Attributes & FileAttributes.ReparsePoint) != 0) continue;

                    FileStream? fs = null;
                    try
                    {
                        // Dùng FileShare.Read | Write | Delete để buộc mở được bản sao của tệp "Excel/Word" đang bị chương trình chiếm giữ độc quyền!
                        fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
                    }
                    catch (IOException) { continue; }
                    catch (UnauthorizedAccessException) { continue; }

                    try
                    {
                        var relative = Path.GetRelativePath(rootDir.FullName, file.FullName).Replace('\\', '/');
                        var entryName = includeBaseDirectory ? $"{zipRootPrefix}/{relative}" : relative;
                        var entry = archive.CreateEntry(entryName, useNormalCompression ? CompressionLevel.Optimal : CompressionLevel.Fastest);
                        if (file.LastWriteTimeUtc.Year >= 1980 && file.LastWriteTimeUtc.Year <= 2107)
                        {
                            entry.LastWriteTime = file.LastWriteTime;
                        }

                        await using var entryStream = entry.Open();
                        await fs.CopyToAsync(entryStream, 65536, ct).ConfigureAwait(false);
                        archivedCount++;
                    }
                    finally
                    {
                        if (fs != null) await fs.DisposeAsync().ConfigureAwait(false);
                    }
                }

                DirectoryInfo[] subDirs;
                try { subDirs = current.GetDirectories(); } catch { continue; }

                foreach (var sub in subDirs)
                {
                    if ((sub.Attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        stack.Push(sub);
                    }
                }
            }
        }

        await zipStream.FlushAsync(ct).ConfigureAwait(false);
        return archivedCount;
    }

    /// <summary>
    /// Makes sure the folder exists and returns its full path. Only a fully qualified path is
    /// accepted, so a relative path can never resolve against the process's working folder.
    /// </summary>
    public static string EnsureSafeWriteDirectory(string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath) || !Path.IsPathFullyQualified(directoryPath.Trim()))
        {
            throw new IOException("Thư mục lưu phải là một đường dẫn đầy đủ.");
        }

        var full = Path.GetFullPath(directoryPath.Trim());
        Directory.CreateDirectory(full);
        return full;
    }

    /// <summary>
    /// Moves a finished part file into the folder under its name, or "name_2.ext", "name_3.ext", ...
    /// when that is taken. Returns the final path.
    /// </summary>
    public static string CommitPartFileWithCollisionSuffix(string partFilePath, string directoryPath, string safeFileName)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (true)
        {
            var candidate = Path.Combine(directoryPath, AllocateUniqueSafeFileName(safeFileName, used));
            if (File.Exists(candidate) || Directory.Exists(candidate))
            {
                continue;
            }

            try
            {
                File.Move(partFilePath, candidate, overwrite: false);
                return candidate;
            }
            catch (IOException) when (File.Exists(candidate))
            {
                // Taken between the check and the move; try the next name.
            }
        }
    }

    /// <summary>
    /// Unpacks an archive made by BuildSharedDirectoryZipAsync into the folder, then deletes it.
    /// An entry that would land outside the folder fails the whole extraction. A top-level item
    /// whose name is taken gets a "_2" suffix, like a file. Returns the top-level paths created.
    /// </summary>
    public static IEnumerable<string> ExtractDirectoryArchiveSafely(string zipFilePath, string directoryPath)
    {
        var root = Path.GetFullPath(directoryPath);
        var rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        var topLevel = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using (var archive = ZipFile.OpenRead(zipFilePath))
        {
            foreach (var entry in archive.Entries)
            {
                var relative = entry.FullName.Replace('\\', '/');
                var slash = relative.IndexOf('/');
                var first = slash < 0 ? relative : relative[..slash];
                if (!TrySanitizeFileName(first, out var safeFirst, out var error))
                {
                    throw new IOException(error);
                }

                if (!topLevel.TryGetValue(safeFirst, out var mapped))
                {
                    do
                    {
                        mapped = AllocateUniqueSafeFileName(safeFirst, used);
                    }
                    while (File.Exists(Path.Combine(root, mapped)) || Directory.Exists(Path.Combine(root, mapped)));
                    topLevel[safeFirst] = mapped;
                }

                var destination = Path.GetFullPath(Path.Combine(root, mapped, slash < 0 ? string.Empty : relative[(slash + 1)..]));
                if (!destination.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException($"Mục '{entry.FullName}' trong tệp nén nằm ngoài thư mục đích.");
                }

                if (relative.EndsWith('/'))
                {
                    Directory.CreateDirectory(destination);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                entry.ExtractToFile(destination, overwrite: false);
            }
        }

        File.Delete(zipFilePath);
        return topLevel.Values.Select(name => Path.Combine(root, name)).ToArray();
    }

    public static void TryDeleteDirectorySafe(string? tempDir)
    {
        if (string.IsNullOrWhiteSpace(tempDir)) return;
        try
        {
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true);
        }
        catch { }
    }
}
