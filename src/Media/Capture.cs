using System;
using System.Collections.Generic;
using System.IO;

namespace NorlaZa.Borne.Media
{
    /// <summary>Une image du flux live, horodatée en secondes depuis le début de l'enregistrement.</summary>
    public sealed record TimedFrame(byte[] Jpeg, double Seconds);

    /// <summary>Images destinées à la prévisualisation sur l'écran de confirmation.</summary>
    public sealed record PreviewFrames(IReadOnlyList<byte[]> Frames, int Width, int Height, int DelayMs);

    /// <summary>Options du montage : miroir, effet couleur et cadre (PNG transparent) incrusté.</summary>
    public sealed class AnimationOptions
    {
        public int GifDelayMs { get; init; } = 500;   // 2 images/s pour le GIF
        public bool Mirror { get; init; }
        public string? OverlayPath { get; init; }     // PNG transparent dessiné par-dessus
        public NorlaZa.Borne.Imaging.PhotoFilter Filter { get; init; } =
            NorlaZa.Borne.Imaging.PhotoFilter.Couleur;
    }

    public static class AnimationBuilder
    {
        public const int VideoWidth = 1080;    // cadre plein, 3:2 comme l'appareil photo
        public const int VideoHeight = 720;
        public const int Fps = 25;
        private const int VideoBitrate = 5_000_000;
        private const int GifWidth = 720;      // GIF 3:2
        private const int GifHeight = 480;
        private const int BoomerangGifWidth = 540;
        private const int BoomerangGifHeight = 360;

        public static string LastVideoInfo { get; private set; } = "";
        public const double VideoLatencySeconds = 0.15;  // décalage image/son enregistré par la webcam

        /// <summary>GIF des photos + MP4 qui les enchaîne trois fois, au même rythme.</summary>
        public static PreviewFrames BuildGif(IReadOnlyList<byte[]> photos, AnimationOptions o, string gifPath, string mp4Path)
        {
            // GIF
            var preview = new List<byte[]>();
            using (var renderer = new FrameRenderer(GifWidth, GifHeight, o))
            {
                foreach (var p in photos) preview.Add(renderer.Render(p));
            }
            GifEncoder.Write(gifPath, preview, GifWidth, GifHeight, o.GifDelayMs);

            // MP4
            int hold = Math.Max(1, (int)Math.Round(o.GifDelayMs * Fps / 1000.0));
            DeleteOnError(mp4Path, () =>
            {
                using var renderer = new FrameRenderer(VideoWidth, VideoHeight, o);
                var nv12 = new List<byte[]>();
                foreach (var p in photos) nv12.Add(renderer.RenderNv12(p));
                using var video = new Mp4Writer(mp4Path, VideoWidth, VideoHeight, Fps, VideoBitrate);
                for (int cycle = 0; cycle < 3; cycle++)
                    foreach (var frame in nv12)
                        for (int i = 0; i < hold; i++) video.WriteNv12(frame);
                video.Finish();
            });
            return new PreviewFrames(preview, GifWidth, GifHeight, o.GifDelayMs);
        }

        /// <summary>Boomerang : aller-retour des images, vidéo en boucle et GIF d'environ 40 images au plus.</summary>
        public static PreviewFrames BuildBoomerang(IReadOnlyList<TimedFrame> frames, AnimationOptions o, string gifPath, string mp4Path)
        {
            if (frames.Count < 2) throw new InvalidOperationException("Pas assez d'images pour le boomerang.");

            // Reconstituer l'enregistrement au ralenti : avance, puis retour.
            var forward = new List<int>();
            int src = 0;
            var last = frames[^1].Seconds;
            for (int i = 0; ; i++)
            {
                // Samples the recording every 1/(1.5·Fps) seconds and plays one sample per output
                // frame, so playback runs at two-thirds speed. At 25 fps a sample is taken every
                // 0.027 s.
                double target = frames[0].Seconds + i / (1.5 * Fps);
                if (target > last) break;
                while (src + 1 < frames.Count && frames[src + 1].Seconds <= target) src++;
                forward.Add(src);
            }
            // With fewer than two samples the clip is only the first and the last frame, so the
            // back-and-forth loop below still has something to alternate.
            if (forward.Count < 2) forward = new List<int> { 0, frames.Count - 1 };  // caméra trop lente : 2 images
            var order = new List<int>(forward);
            // The return leg skips both ends, so the turning frames are not shown twice in a row
            // when the loop restarts. For forward [0,1,2,3] the order is [0,1,2,3,2,1].
            for (int i = forward.Count - 2; i > 0; i--) order.Add(forward[i]);

            // Vidéo boomerang (boucle en MP4).
            DeleteOnError(mp4Path, () =>
            {
                using var renderer = new FrameRenderer(VideoWidth, VideoHeight, o);
                var cache = new Dictionary<int, byte[]>();
                foreach (var idx in forward)
                    if (!cache.ContainsKey(idx)) cache[idx] = renderer.RenderNv12(frames[idx].Jpeg);
                using var video = new Mp4Writer(mp4Path, VideoWidth, VideoHeight, Fps, VideoBitrate);
                int total = Math.Max(order.Count, 150);    // au moins 6 s, en allers-retours complets
                // Writes until both total is reached and the index lands on a cycle boundary, so
                // the file always ends on a full back-and-forth. With 30 entries in order, 150
                // frames are written (five cycles). With 200 entries, 200 frames are written.
                for (int i = 0; i < total || i % order.Count != 0; i++)
                    video.WriteNv12(cache[order[i % order.Count]]);
                video.Finish();
            });

            // GIF allégé : une image sur gifStep pour rester vers 40 images.
            int gifStep = Math.Max(1, (int)Math.Ceiling(order.Count / 40.0));
            var preview = new List<byte[]>();
            using (var renderer = new FrameRenderer(BoomerangGifWidth, BoomerangGifHeight, o))
            {
                var cache = new Dictionary<int, byte[]>();
                for (int i = 0; i < order.Count; i += gifStep)
                {
                    int idx = order[i];
                    if (!cache.TryGetValue(idx, out var rendered)) cache[idx] = rendered = renderer.Render(frames[idx].Jpeg);
                    preview.Add(rendered);
                }
            }
            // Each GIF frame stands for gifStep video frames of 40 ms, which is one frame at 25
            // fps. With gifStep 2 the delay is 80 ms.
            int gifDelay = 40 * gifStep;       // durée du GIF = durée d'un aller-retour de la vidéo
            GifEncoder.Write(gifPath, preview, BoomerangGifWidth, BoomerangGifHeight, gifDelay);
            return new PreviewFrames(preview, BoomerangGifWidth, BoomerangGifHeight, gifDelay);
        }

        /// <summary>
        /// Vidéo MP4 aux images réellement enregistrées, à la cadence mesurée de la caméra
        /// (entre 10 et 30 img/s). L'audio est aligné sur la durée de la vidéo ; une image est
        /// rendue une seule fois si la caméra livre moins vite que la cadence de sortie.
        /// </summary>
        public static void BuildVideo(IReadOnlyList<TimedFrame> frames, double durationSeconds, byte[]? pcm, AnimationOptions o, string mp4Path)
        {
            DeleteOnError(mp4Path, () => BuildVideoCore(frames, durationSeconds, pcm, o, mp4Path));
        }

        private static void BuildVideoCore(IReadOnlyList<TimedFrame> frames, double durationSeconds, byte[]? pcm, AnimationOptions o, string mp4Path)
        {
            if (frames.Count == 0) throw new InvalidOperationException("Aucune image enregistrée.");

            double recorded = frames[^1].Seconds - frames[0].Seconds;
            // With a single frame, or under 0.2 s of timestamps, the measured rate is unreliable,
            // so Fps is assumed instead.
            double rate = frames.Count > 1 && recorded > 0.2 ? (frames.Count - 1) / recorded : Fps;
            // The 0.05 margin keeps a rate such as 25.03 from rounding up to 26. The output rate
            // is kept between 10 and 30.
            int outFps = Math.Clamp((int)Math.Ceiling(rate - 0.05), 10, 30);
            // Counts all frames, including the span of the last one. Then it is capped to the
            // requested duration plus a 0.5 s margin.
            double videoDuration = frames.Count / rate;     // durée des rushs
            if (durationSeconds > 0) videoDuration = Math.Min(videoDuration, durationSeconds + 0.5);
            LastVideoInfo = $"{frames.Count} images, cadence mesurée {rate:0.0} img/s, vidéo à {outFps} img/s";

            bool hasAudio = pcm != null && pcm.Length > 0;
            using var video = new Mp4Writer(mp4Path, VideoWidth, VideoHeight, outFps, VideoBitrate,
                hasAudio ? 48_000 : 0);
            using var renderer = new FrameRenderer(VideoWidth, VideoHeight, o);
            int totalFrames = Math.Max(1, (int)Math.Round(videoDuration * outFps));

            // Son continu aligné sur la durée exacte de la vidéo.
            byte[]? pcmOut = null;
            if (hasAudio)
            {
                // Byte count for 16-bit stereo: 4 bytes per sample frame. The integer sample count
                // is computed before the multiply, so the total stays a whole number of sample frames.
                int samples = (int)(totalFrames * 48_000L / outFps) * 4;     // stéréo 16 bits
                // Leading silence shifts the sound later by the latency, so it lines up with the
                // image. Any audio past the buffer end is dropped.
                int offset = (int)(VideoLatencySeconds * 48_000) * 4;        // retard anticipé
                pcmOut = new byte[samples];
                if (offset < samples) Buffer.BlockCopy(pcm!, 0, pcmOut, offset, Math.Min(samples - offset, pcm!.Length));
            }

            int si = 0, cachedSi = -1;
            var nv12 = new byte[Mp4Writer.Nv12Size(VideoWidth, VideoHeight)];
            int writtenBytes = 0;
            for (int f = 0; f < totalFrames; f++)
            {
                double t = (double)f / outFps;                 // temps de sortie → temps des rushs
                // Maps output time to the nearest recorded frame at the measured rate, clamped to
                // the last frame.
                si = Math.Min(frames.Count - 1, (int)Math.Round(t * rate));   // plus proche, au flux réel
                // Converts only when the source frame changes, so a repeated frame reuses the
                // previous NV12 buffer.
                if (si != cachedSi) { Mp4Writer.ConvertToNv12(renderer.Render(frames[si].Jpeg), VideoWidth, VideoHeight, nv12); cachedSi = si; }
                video.WriteNv12(nv12);

                if (pcmOut != null)
                {
                    // Cumulative audio target at the end of frame f. Only the difference since the
                    // last write is sent, so rounding never drifts over the whole video.
                    int need = (int)((f + 1) * 48_000L / outFps) * 4;          // stéréo 16 bits
                    need = Math.Min(need, pcmOut.Length);
                    if (need > writtenBytes)
                    {
                        video.WriteAudio(pcmOut, writtenBytes, need - writtenBytes);
                        writtenBytes = need;
                    }
                }
            }
            video.Finish();
        }

        /// <summary>
        /// Removes a partly written output when building fails, then rethrows the original
        /// exception. A failure while deleting is ignored so it cannot hide that exception.
        /// </summary>
        private static void DeleteOnError(string path, Action build)
        {
            try { build(); }
            catch
            {
                try { if (File.Exists(path)) File.Delete(path); } catch { }
                throw;
            }
        }

        /// <summary>Applique le miroir, l'effet couleur et le cadre au rendu BGRA des images.</summary>
        private sealed class FrameRenderer : IDisposable
        {
            private readonly int _w, _h;
            private readonly bool _mirror;
            private readonly NorlaZa.Borne.Imaging.PhotoFilter _filter;
            private readonly System.Drawing.Bitmap _canvas, _overlay;
            private readonly System.Drawing.Graphics _g;

            public FrameRenderer(int w, int h, AnimationOptions o)
            {
                _w = w; _h = h; _mirror = o.Mirror; _filter = o.Filter;
                _canvas = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                _g = System.Drawing.Graphics.FromImage(_canvas);
                _g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                _g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                _g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                // A missing overlay file is skipped without error. It is scaled once to the output
                // size and reused for every frame.
                if (o.OverlayPath != null && File.Exists(o.OverlayPath))
                {
                    using var src = Imaging.Compositor.LoadImage(File.ReadAllBytes(o.OverlayPath));
                    _overlay = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                    using var og = System.Drawing.Graphics.FromImage(_overlay);
                    og.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    og.DrawImage(src, new System.Drawing.Rectangle(0, 0, w, h));
                }
            }

            /// <summary>Retourne le contenu BGRA 32 bits du cadre rendu.</summary>
            public byte[] Render(byte[] jpeg)
            {
                using (var src = Imaging.Compositor.LoadImage(jpeg))
                {
                    // Flips the decoded source before drawing, so the crop below is taken from the
                    // mirrored image.
                    if (_mirror) src.RotateFlip(System.Drawing.RotateFlipType.RotateNoneFlipX);
                    _g.Clear(System.Drawing.Color.Black);
                    _g.DrawImage(src, new System.Drawing.RectangleF(0, 0, _w, _h),
                        Imaging.Compositor.CoverSource(src.Width, src.Height, _w, _h), System.Drawing.GraphicsUnit.Pixel);
                }
                // The filter runs before the overlay, so the frame artwork keeps its own colours.
                if (!_filter.IsNone) Imaging.Filters.Apply(_canvas, _filter);
                if (_overlay != null) _g.DrawImage(_overlay, new System.Drawing.Rectangle(0, 0, _w, _h));
                var data = _canvas.LockBits(new System.Drawing.Rectangle(0, 0, _w, _h),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    // Copies row by row because Stride can exceed the row width. The result is
                    // tightly packed with 4 bytes per pixel.
                    var bytes = new byte[_w * _h * 4];
                    for (int y = 0; y < _h; y++) System.Runtime.InteropServices.Marshal.Copy(
                        data.Scan0 + y * data.Stride, bytes, y * _w * 4, _w * 4);
                    return bytes;
                }
                finally { _canvas.UnlockBits(data); }
            }

            public byte[] RenderNv12(byte[] jpeg)
            {
                var bgra = Render(jpeg);
                var nv12 = new byte[Mp4Writer.Nv12Size(_w, _h)];
                Mp4Writer.ConvertToNv12(bgra, _w, _h, nv12);
                return nv12;
            }

            public void Dispose() { _g.Dispose(); _canvas.Dispose(); _overlay?.Dispose(); }
        }
    }
}
