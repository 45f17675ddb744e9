using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace ValdeVik.Client.Services
{
    /// <summary>
    /// Per-slot byte cache of runtime images (the help page's ad, the help QR) under
    /// ~/.Token超充站/help-images/SLOT/: one file per image URL plus the last URL loaded, so the
    /// page can paint the last image at once and still has one when the server is gone.
    /// Every failure reads as "no image" (null), never an exception.
    /// </summary>
    internal static class HelpImage
    {
        private const int MaxBytes = 5 * 1024 * 1024;
        private const string LastUrlFile = "last-url.txt";
        private const string ImageSuffix = ".img";
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
        private static readonly object Gate = new object();

        /// <summary>
        /// The cached bytes of url unless forceRefresh; else downloads them through ApiClient and
        /// caches them. Null when nothing could be downloaded.
        /// </summary>
        public static async Task<byte[]> LoadAsync(string slot, string url, bool forceRefresh)
        {
            Uri uri;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return null;
            }
            byte[] cached = forceRefresh ? null : TryReadCache(slot, url);
            if (cached != null)
            {
                Remember(slot, url, null);
                return cached;
            }
            byte[] bytes = await ApiClient.DownloadBytesAsync(uri, MaxBytes, Timeout).ConfigureAwait(false);
            if (bytes != null)
            {
                Remember(slot, url, bytes);
            }
            return bytes;
        }

        /// <summary>The URL of the image last loaded into the slot; null when there is none.</summary>
        public static string TryReadLastUrl(string slot)
        {
            try
            {
                string path = Path.Combine(SlotFolder(slot), LastUrlFile);
                string url = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8).Trim() : null;
                return string.IsNullOrEmpty(url) ? null : url;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static byte[] TryReadCache(string slot, string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            return TryRead(Path.Combine(SlotFolder(slot), FileName(url)));
        }

        /// <summary>The most recently written image of the slot, whatever its URL.</summary>
        public static byte[] TryReadNewestCache(string slot)
        {
            try
            {
                DirectoryInfo folder = new DirectoryInfo(SlotFolder(slot));
                if (!folder.Exists) return null;
                FileInfo newest = folder.GetFiles("*" + ImageSuffix)
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault();
                return newest == null ? null : TryRead(newest.FullName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Drops the slot's images and its last URL.</summary>
        public static void ClearSlotCache(string slot)
        {
            lock (Gate)
            {
                try
                {
                    string folder = SlotFolder(slot);
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                }
                catch (Exception) { }
            }
        }

        /// <summary>Records url as the slot's last image, storing bytes under it when given.</summary>
        private static void Remember(string slot, string url, byte[] bytes)
        {
            lock (Gate)
            {
                try
                {
                    if (!AppPaths.EnsureRoot()) return;
                    string folder = SlotFolder(slot);
                    Directory.CreateDirectory(folder);
                    if (bytes != null)
                    {
                        // Written aside and moved in, so a reader never sees half an image.
                        string target = Path.Combine(folder, FileName(url));
                        string temp = target + ".tmp";
                        File.WriteAllBytes(temp, bytes);
                        if (File.Exists(target)) File.Delete(target);
                        File.Move(temp, target);
                    }
                    File.WriteAllText(Path.Combine(folder, LastUrlFile), url, new UTF8Encoding(false));
                }
                catch (Exception) { }
            }
        }

        private static byte[] TryRead(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string SlotFolder(string slot)
        {
            return Path.Combine(AppPaths.Root, "help-images", slot);
        }

        /// <summary>The URL's SHA-256 in hex, so any URL makes a safe, fixed-length file name.</summary>
        private static string FileName(string url)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(url));
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant() + ImageSuffix;
            }
        }
    }
}
