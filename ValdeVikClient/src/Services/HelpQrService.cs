using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValdeVik.Client.Services
{
    /// <summary>The help page's contact QR image (GET /api/v1/help-qr).</summary>
    internal sealed class HelpQr
    {
        /// <summary>The server offers an image and gave its URL.</summary>
        public bool HasImage;
        public string ImageUrl = string.Empty;
    }

    /// <summary>
    /// Fetches the help QR and keeps its image in HelpImage's "help-qr" slot. Like AppAdService,
    /// a missing interface, bad network or no data reads as null, never an error screen.
    /// </summary>
    internal static class HelpQrService
    {
        private const string Slot = "help-qr";

        /// <summary>Null when the request fails or has no data.</summary>
        public static async Task<HelpQr> FetchAsync(string token)
        {
            ApiResponse response = await ApiClient.GetAsync("/api/v1/help-qr", token).ConfigureAwait(false);
            if (!response.Ok || response.Data == null) return null;
            Dictionary<string, object> data = response.Data;
            string url = (ApiResponse.Text(data, "image_url") ?? string.Empty).Trim();
            object raw = ApiResponse.Value(data, "has_image");
            bool hasImage = raw is bool ? (bool)raw : string.Equals(Convert.ToString(raw), "true", StringComparison.OrdinalIgnoreCase);
            return new HelpQr { HasImage = hasImage && url.Length > 0, ImageUrl = url };
        }

        /// <summary>
        /// The server has no QR now: forgets the cached one entirely, so no stale QR is painted
        /// from the cache on the next visit.
        /// </summary>
        public static void ForgetCachedUrl()
        {
            HelpImage.ClearSlotCache(Slot);
        }

        public static Task<byte[]> LoadImageAsync(string url, bool refresh)
        {
            return HelpImage.LoadAsync(Slot, url, refresh);
        }

        public static string ReadCachedUrl()
        {
            return HelpImage.TryReadLastUrl(Slot);
        }

        public static byte[] TryLoadCached(string url)
        {
            return HelpImage.TryReadCache(Slot, url);
        }

        public static byte[] TryLoadNewestCached()
        {
            return HelpImage.TryReadNewestCache(Slot);
        }
    }
}
