/*
 * Fetches the settings for the advertisement behind the top ⋯ button and manages its cached image.
 * FetchAsync turns the GET response into an AppAd. Every image helper goes through HelpImage under
 * the same slot name, so renaming it means changing each call to keep the cache consistent.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValdeVik.Client.Services
{
    /// <summary>
    /// 顶部 ⋯ 按钮的广告条目。
    ///
    /// 拉取链：GET /api/v1/app-ad（返回启用状态/图片网址/链接网址）。
    ///
    /// 绝不影响 ⋯ 按钮/菜单的启动与 UI 能力：该接口不存在/无数据/网络坏/开关关
    /// ⇒ 一律按「无广告」静默处理，不弹异常界面、不阻塞、不影响菜单弹出。
    /// </summary>
    internal sealed class AppAd
    {
        public bool Enabled;
        public string ImageUrl = string.Empty;
        public string LinkUrl = string.Empty;

        /// <summary>
        /// Hidden leaves Enabled false and both URLs empty, so HasImage and Clickable are both
        /// false.
        /// </summary>
        public static AppAd Hidden() { return new AppAd(); }

        /// <summary>本条有可显图像（开关/URL 都满足）</summary>
        public bool HasImage => Enabled && !String.IsNullOrEmpty(ImageUrl);

        /// <summary>有目标链接（可点开）</summary>
        public bool Clickable => !String.IsNullOrEmpty(LinkUrl);
    }

    internal static class AppAdService
    {
        /// <summary>取广告（GET /api/v1/app-ad）；失败或无数据返回 null。</summary>
        public static async Task<AppAd> FetchAsync(string accessToken)
        {
            ApiResponse resp = await ApiClient.GetAsync("/api/v1/app-ad", accessToken).ConfigureAwait(false);
            // A failed or unreachable request, or a success without a data object, gives null.
            if (!resp.Ok) return null;
            Dictionary<string, object> data = resp.Data;
            if (data == null) return null;
            return new AppAd
            {
                Enabled = ReadBool(data, "enabled"),
                ImageUrl = (ApiResponse.Text(data, "image_url") ?? String.Empty).Trim(),
                LinkUrl = (ApiResponse.Text(data, "link_url") ?? String.Empty).Trim(),
            };
        }

        /// <summary>下载图片字节（字节级缓存由 HelpImage 落盘）。</summary>
        public static Task<byte[]> LoadImageAsync(string imageUrl)
        {
            return HelpImage.LoadAsync("help-ad", imageUrl, false);
        }

        /// <summary>读取上一版缓存的广告图网址。</summary>
        public static string ReadCachedUrl()
        {
            return HelpImage.TryReadLastUrl("help-ad");
        }

        /// <summary>开关只改可见性：关闭不得删图，重开直接回显，避免无谓再取。</summary>
        public static byte[] TryLoadCached(string imageUrl)
        {
            if (String.IsNullOrEmpty(imageUrl)) return null;
            return HelpImage.TryReadCache("help-ad", imageUrl);
        }

        /// <summary>真什么也没下到时的最小兜底：文件夹里最近一版缓存。</summary>
        public static byte[] TryLoadNewestCached()
        {
            return HelpImage.TryReadNewestCache("help-ad");
        }

        /// <summary>清空广告槽位的图片缓存。</summary>
        public static void ForgetCachedImages()
        {
            HelpImage.ClearSlotCache("help-ad");
        }

        private static bool ReadBool(Dictionary<string, object> source, string key)
        {
            object raw = ApiResponse.Value(source, key);
            if (raw is bool) return (bool)raw;
            // Accepts a real boolean, the text true in any letter case, or 1; everything else
            // reads as false, including a missing key, whose Convert.ToString result is empty. For
            // example, the number 1 gives true and yes gives false.
            return String.Equals(Convert.ToString(raw), "true", StringComparison.OrdinalIgnoreCase)
                || String.Equals(Convert.ToString(raw), "1", StringComparison.Ordinal);
        }
    }
}
