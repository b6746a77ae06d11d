using System;
using System.Collections.Generic;
using System.IO;
using RemoteDesk.Protocol.Messages;

namespace RemoteDesk.App.Sessions.Files
{
    /// <summary>
    /// Liệt kê nội dung một thư mục để trả tới máy remote — phục vụ chức năng "duyệt
    /// file" trong tab Files (browse mode, khởi tạo bởi máy điều khiển).
    ///
    /// Đường dẫn rỗng (lần đầu mở tab Files) → trả về danh sách "thư mục gốc nhanh" của
    /// thư mục người dùng (Desktop, Downloads, Documents nếu có) + các ổ đĩa đã sẵn sàng,
    /// để máy điều khiển có điểm khởi đầu rõ ràng thay vì phải nhớ đường dẫn.
    /// </summary>
    public static class RemoteDirectoryBrowser
    {
        /// <param name="interactiveUserProfilePath">
        /// Không bắt buộc. Khi host chạy dưới tài khoản dịch vụ, "thư mục gốc nhanh" mặc định
        /// (<c>Environment.SpecialFolder</c>) sẽ tính ra profile của tài khoản đó thay vì
        /// profile người dùng. Truyền đường dẫn profile của người dùng đang nhìn
        /// thấy desktop vào đây để gốc nhanh trả đúng Desktop/Downloads/Documents của họ.
        /// Null/rỗng/không tồn tại → fallback về giá trị mặc định của <see cref="System.Environment"/>.
        /// </param>
        public static FileBrowserListResponseMessage BuildDirectoryListing(string sessionId, string requestId, string? directoryPath, string? interactiveUserProfilePath = null)
        {
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                // Whitespace-only input is treated like no path and returns quick roots.
                return BuildQuickRootsListing(sessionId, requestId, interactiveUserProfilePath);
            }

            string fullPath;
            try
            {
                // A relative path resolves against the process's current directory.
                fullPath = Path.GetFullPath(directoryPath.Trim());
            }
            catch (Exception ex)
            {
                // An unparseable path echoes the raw input with a null parent. The missing-folder
                // case below returns the resolved path with an empty parent instead.
                return new FileBrowserListResponseMessage(sessionId, requestId, directoryPath, null, System.Array.Empty<RemoteFileEntry>(), "Đường dẫn không hợp lệ: " + ex.Message);
            }

            if (!Directory.Exists(fullPath))
            {
                return new FileBrowserListResponseMessage(sessionId, requestId, fullPath, string.Empty, System.Array.Empty<RemoteFileEntry>(), "Thư mục không tồn tại hoặc đã bị di chuyển.");
            }

            var directoryInfo = new DirectoryInfo(fullPath);
            // A drive root has no parent, so it gets an empty string here rather than null.
            var parent = directoryInfo.Parent?.FullName ?? string.Empty;

            var entries = new List<RemoteFileEntry>();
            var folders = new List<RemoteFileEntry>();
            var files = new List<RemoteFileEntry>();
            // Directory enumeration is lazy, so access errors surface inside this foreach. Any
            // failure here discards the whole listing. A failure while listing files further down
            // keeps the folders.
            try
            {
                foreach (var subDir in directoryInfo.EnumerateDirectories())
                {
                    try
                    {
                        // LastWriteTimeUtc is a UTC DateTime, so the offset is zero and the result
                        // is milliseconds since the Unix epoch.
                        var modified = new DateTimeOffset(subDir.LastWriteTimeUtc).ToUnixTimeMilliseconds();
                        folders.Add(new RemoteFileEntry(subDir.Name, subDir.FullName, IsDirectory: true, 0L, modified));
                    }
                    catch
                    {
                        // Bỏ qua thư mục lỗi đơn lẻ (symlink hỏng, quyền...) — vẫn trả phần còn lại.
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                return new FileBrowserListResponseMessage(sessionId, requestId, fullPath, parent, System.Array.Empty<RemoteFileEntry>(), "Không đủ quyền truy cập thư mục này.");
            }
            catch (Exception ex)
            {
                return new FileBrowserListResponseMessage(sessionId, requestId, fullPath, parent, System.Array.Empty<RemoteFileEntry>(), "Không thể đọc thư mục: " + ex.Message);
            }

            try
            {
                foreach (var file in directoryInfo.EnumerateFiles())
                {
                    try
                    {
                        var modified = new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeMilliseconds();
                        files.Add(new RemoteFileEntry(file.Name, file.FullName, IsDirectory: false, file.Length, modified));
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                // Liệt kê file lỗi → vẫn hiển thị thư mục con đã đọc được.
            }

            // Folders always precede files regardless of name. Within each group OrdinalIgnoreCase
            // puts "apple" before "Banana" before "cherry".
            folders.Sort(static (a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
            files.Sort(static (a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
            entries.AddRange(folders);
            entries.AddRange(files);

            return new FileBrowserListResponseMessage(sessionId, requestId, fullPath, parent, entries, null);
        }

        /// <summary>
        /// Danh sách điểm khởi đầu khi chưa biết đường dẫn: các thư mục người dùng
        /// thường dùng (Desktop/Downloads/Documents) + mọi ổ đĩa đã sẵn sàng.
        /// Thư mục người dùng ưu tiên <paramref name="interactiveUserProfilePath"/> thay vì
        /// <c>Environment.SpecialFolder.UserProfile</c> của tiến trình đang chạy.
        /// Nếu không có profile hợp lệ nào, dùng Desktop/Documents của
        /// <see cref="System.Environment"/>.
        /// </summary>
        private static FileBrowserListResponseMessage BuildQuickRootsListing(string sessionId, string requestId, string? interactiveUserProfilePath)
        {
            var entries = new List<RemoteFileEntry>();

            // A profile path that is given but does not exist falls back to this process's own
            // profile.
            var profilePath = !string.IsNullOrWhiteSpace(interactiveUserProfilePath) && Directory.Exists(interactiveUserProfilePath)
                ? interactiveUserProfilePath
                : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            if (!string.IsNullOrWhiteSpace(profilePath) && Directory.Exists(profilePath))
            {
                TryAddKnownFolderRoot(entries, "Desktop", System.IO.Path.Combine(profilePath, "Desktop"));
                TryAddKnownFolderRoot(entries, "Downloads", System.IO.Path.Combine(profilePath, "Downloads"));
                TryAddKnownFolderRoot(entries, "Documents", System.IO.Path.Combine(profilePath, "Documents"));
            }
            else
            {
                TryAddKnownFolderRoot(entries, "Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                TryAddKnownFolderRoot(entries, "Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            }

            try
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    try
                    {
                        // VolumeLabel and TotalSize throw on a drive that is not ready, so this
                        // check must come before reading them.
                        if (!drive.IsReady)
                        {
                            continue;
                        }

                        // For the name "C:\" this gives "Data (C:)" when there is a volume label,
                        // or the generic prefix with "(C:)" when there is none.
                        var label = string.IsNullOrWhiteSpace(drive.VolumeLabel)
                            ? "Ổ đĩa (" + drive.Name.TrimEnd('\\') + ")"
                            : drive.VolumeLabel + " (" + drive.Name.TrimEnd('\\') + ")";
                        // For drives the size field carries total capacity and the timestamp is
                        // the current time, not the root's last write time.
                        entries.Add(new RemoteFileEntry(label, drive.RootDirectory.FullName, IsDirectory: true, drive.TotalSize, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                    }
                    catch
                    {
                        // Ổ đĩa lỗi đơn lẻ → bỏ qua, không chặn cả trang gốc nhanh.
                    }
                }
            }
            catch
            {
            }

            // directoryPath rỗng = "chế độ thư mục gốc nhanh" (quick roots), không có thư mục cha.
            return new FileBrowserListResponseMessage(sessionId, requestId, string.Empty, null, entries, null);
        }

        /// <summary>
        /// GetFolderPath can return an empty string. Empty or missing paths are skipped silently,
        /// and any other error also adds nothing.
        /// </summary>
        private static void TryAddKnownFolderRoot(List<RemoteFileEntry> list, string displayName, string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return;
            }

            try
            {
                var info = new DirectoryInfo(path);
                list.Add(new RemoteFileEntry(displayName, info.FullName, IsDirectory: true, 0L, new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds()));
            }
            catch
            {
            }
        }
    }
}
