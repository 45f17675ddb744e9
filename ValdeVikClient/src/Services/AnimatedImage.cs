/*
 * Turns downloaded image bytes into frozen WPF bitmaps, either as a list of animation frames with
 * per-frame delays or as one still image. TryDecodeGif checks the signature, loads the bytes with
 * GDI+ and reads the delays through ReadDelays. It then renders each frame to PNG and decodes it
 * with DecodeStatic. Any failure along that path returns null, which leaves the bytes to be shown
 * as a still image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace ValdeVik.Client.Services
{
    /// <summary>上游 message 载 GIF 或静态图（共用图片槽位）；<c>DelaysMs</c> 仅 GIF 有值</summary>
    internal sealed class AnimatedFrames
    {
        /// <summary>
        /// TryDecodeGif fills Frames and DelaysMs together with the same number of entries, so
        /// index i in one matches index i in the other.
        /// </summary>
        public IList<BitmapSource> Frames;
        public IList<int> DelaysMs;

        /// <summary>
        /// A null Frames list counts as zero frames instead of throwing.
        /// </summary>
        public int Count => Frames == null ? 0 : Frames.Count;
    }

    /// <summary>
    /// 动图/静图解码：GIF 多帧逐帧提取后转 PNG 再经 WIC 解码；静图走 WIC 流解码。
    /// </summary>
    internal static class AnimatedImage
    {
        /// <summary>GIF 帧延迟属性标识（PropertyTagFrameDelay）。</summary>
        private const int FrameDelayPropertyId = 0x5100;

        /// <summary>GIF 规定 0 延迟按约 100ms 显示；这里取 GDI+ 读到行为一致。</summary>
        internal const int DefaultFrameDelayMs = 100;

        /// <summary>低于此阈值一律回退默认——某些编码器把帧延迟写成 0，不按默认值走动画会过快。</summary>
        private const int MinimumFrameDelayMs = 20;

        /// <summary>探测文件头是否 GIF</summary>
        internal static bool LooksLikeGif(byte[] bytes)
        {
            // Requires at least six bytes but compares only the first four with the GIF signature,
            // so a null, short or non-GIF buffer yields false.
            return bytes != null && bytes.Length >= 6
                && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46
                && bytes[3] == 0x38;
        }

        /// <summary>静图解码——只要字节能解码就接，失败返回 null</summary>
        internal static BitmapSource DecodeStatic(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                using (MemoryStream ms = new MemoryStream(bytes))
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad makes EndInit read the whole stream at once, so the MemoryStream can
                    // be disposed when the using block ends; Freeze then lets the bitmap be used
                    // from other threads.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = ms;
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// GIF → 逐帧推进：按出现顺序收帧，
        /// 每帧读扩展块延迟并封 BitmapSource 冻结。非 GIF / 单帧 / 解码异常一律返回 null
        /// （退静图）。
        /// </summary>
        internal static AnimatedFrames TryDecodeGif(byte[] bytes)
        {
            if (!LooksLikeGif(bytes)) return null;
            try
            {
                using (MemoryStream ms = new MemoryStream(bytes))
                using (Image source = Image.FromStream(ms))
                {
                    Guid[] frameDimensions = source.FrameDimensionsList;
                    // Frames are counted and selected along the first reported dimension; an image
                    // that reports no dimension is treated as not animated.
                    if (frameDimensions == null || frameDimensions.Length == 0) return null;
                    FrameDimension dimension = new FrameDimension(frameDimensions[0]);
                    int frameCount = source.GetFrameCount(dimension);
                    if (frameCount <= 1) return null; // 单帧 GIF 体验等同静图
                    // Delays are read once, up front, from the whole image rather than from each
                    // selected frame.
                    IList<int> delays = ReadDelays(source, frameCount);
                    List<BitmapSource> frames = new List<BitmapSource>(frameCount);
                    for (int i = 0; i < frameCount; i++)
                    {
                        source.SelectActiveFrame(dimension, i);
                        // 选中即渲染当前帧画布——
                        // 直接 Save 到 PNG 流再 WIC 解码，绕开 GDI+ 帧解码/合成路径
                        using (MemoryStream framePng = new MemoryStream())
                        {
                            source.Save(framePng, ImageFormat.Png);
                            frames.Add(DecodeStatic(framePng.ToArray()));
                        }
                    }
                    foreach (BitmapSource frame in frames)
                    {
                        if (frame == null) return null; // 任一帧解码失败即退静图，避免半截动画显形
                    }
                    // Reached only when every frame decoded; frames and delays both hold
                    // frameCount entries.
                    return new AnimatedFrames { Frames = frames, DelaysMs = delays };
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static IList<int> ReadDelays(Image image, int count)
        {
            byte[] raw = ReadDelayBytes(image);
            List<int> delays = new List<int>(count);
            for (int i = 0; i < count; i++)
            {
                int delayMs = DefaultFrameDelayMs;
                // 扩展块是每帧 int32 小端「单位 10ms」
                if (raw != null && raw.Length >= (i + 1) * 4)
                {
                    delayMs = BitConverter.ToInt32(raw, i * 4) * 10;
                }
                // Worked example: a stored value of 5 gives 50 ms. A value of 1 gives 10 ms, which
                // is below the 20 ms minimum and becomes 100 ms. A frame whose four bytes are not
                // present in raw also gets 100 ms.
                if (delayMs < MinimumFrameDelayMs) delayMs = DefaultFrameDelayMs;
                delays.Add(delayMs);
            }
            return delays;
        }

        private static byte[] ReadDelayBytes(Image image)
        {
            try
            {
                // ReadDelays treats a null result as no data, so every frame then gets the default
                // delay.
                PropertyItem item = image.GetPropertyItem(FrameDelayPropertyId);
                return item == null ? null : item.Value;
            }
            catch (Exception)
            {
                // 属性缺失/不可读：交默认值，不让异常外溢成动画崩溃
                return null;
            }
        }
    }
}
