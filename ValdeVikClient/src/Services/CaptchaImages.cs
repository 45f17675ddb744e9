/*
 * Hands out a random captcha image from the resources embedded in this assembly. The images are
 * named 01.jpg to 20.jpg under assets/captcha. Pool probes each of those names once, under a lock,
 * and caches the ones that exist. Next then picks from that cache, avoiding the previous pick when
 * more than one image exists. It returns a fully loaded, frozen bitmap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValdeVik.Client.Services
{
    internal static class CaptchaImages
    {
        private const int MaxImages = 20;
        private const string Folder = "assets/captcha/";
        /// <summary>
        /// Built from this assembly's own name, so the pack URI resolves inside this assembly.
        /// </summary>
        private static readonly string UriPrefix =
            "pack://application:,,,/" + typeof(CaptchaImages).Assembly.GetName().Name
            + ";component/assets/captcha/";
        private static readonly object Sync = new object();
        private static readonly Random Pick = new Random();
        private static int _lastIndex = -1;
        private static Uri[] _pool;

        public static ImageSource Next()
        {
            var pool = Pool();
            if (pool.Length == 0)
            {
                // Null when no image was found, so callers must handle a missing image.
                return null;
            }
            var index = Pick.Next(pool.Length);
            // A repeat is shifted one place with wrap-around. For example, with 5 images, a last
            // pick of 4 and a draw of 4, the result is 0.
            if (pool.Length > 1 && index == _lastIndex)
            {
                index = (index + 1) % pool.Length;
            }
            _lastIndex = index;
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = pool[index];
            // OnLoad reads the whole image during EndInit, so no stream is held afterwards. Freeze
            // makes the bitmap immutable and usable from other threads.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }

        private static Uri[] Pool()
        {
            lock (Sync)
            {
                if (_pool != null)
                {
                    return _pool;
                }
                var found = new List<Uri>();
                // Numbers that are missing are skipped rather than ending the scan, so 01, 02 and
                // 05 alone still yield three images.
                for (var i = 1; i <= MaxImages; i++)
                {
                    // "00" pads the number to two digits, so 3 becomes "03.jpg".
                    var uri = new Uri(UriPrefix + i.ToString("00") + ".jpg", UriKind.Absolute);
                    if (Exists(uri))
                    {
                        found.Add(uri);
                    }
                }
                // The result is cached even when empty, so the probe never runs again.
                _pool = found.ToArray();
                return _pool;
            }
        }

        private static bool Exists(Uri uri)
        {
            try
            {
                // A missing pack resource throws IOException, which the catch turns into false.
                // The stream is opened only to test that it exists, so it is disposed at once.
                var info = Application.GetResourceStream(uri);
                if (info == null)
                {
                    return false;
                }
                info.Stream.Dispose();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
