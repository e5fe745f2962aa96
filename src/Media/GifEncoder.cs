/*
 * Encodes same-sized BGRA32 frames as a looping animated GIF89a. Write first builds one shared
 * 256-entry palette by median cut over a sampled 15-bit histogram of all frames (BuildPalette and
 * Box). It then maps each dithered pixel to its nearest palette entry through the cached
 * ColorLookup. Each frame's index array is compressed by LzwEncode, which packs variable-width
 * codes into length-prefixed sub-blocks through SubBlockWriter. Every frame is written as a
 * full-canvas image with the same delay and the global palette, into a temporary file that
 * replaces the target only once the stream is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NorlaZa.Borne.Media
{
    public static class GifEncoder
    {
        /// <summary>Écrit les images BGRA32 en GIF 89a (palette globale optimisée, LZW classique).</summary>
        public static void Write(string path, IReadOnlyList<byte[]> framesBgra, int width, int height, int delayMs)
        {
            // An empty list is rejected before any file is created, so no temporary file is left
            // behind in that case.
            if (framesBgra.Count == 0) throw new ArgumentException("Aucune image.", nameof(framesBgra));
            var palette = BuildPalette(framesBgra, width, height);
            var lookup = new ColorLookup(palette);
            // The target path is only overwritten by the move after the whole stream has been
            // written and closed.
            var tmp = path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            using (var w = new BinaryWriter(fs))
            {
                w.Write("GIF89a"u8.ToArray());
                w.Write((ushort)width);
                w.Write((ushort)height);
                // Packed screen descriptor field: global colour table present, 8 bits of colour
                // resolution, and a table size code of 7, meaning 2^(7+1) = 256 entries, which
                // matches the 768-byte palette written below.
                w.Write((byte)0b1111_0111); // palette globale 256 couleurs
                w.Write((byte)0);           // couleur de fond
                w.Write((byte)0);           // pixel aspect
                for (int i = 0; i < 256; i++)
                {
                    w.Write(palette[i * 3]);
                    w.Write(palette[i * 3 + 1]);
                    w.Write(palette[i * 3 + 2]);
                }
                // boucle infinie
                w.Write(new byte[] { 0x21, 0xFF, 0x0B });
                w.Write("NETSCAPE2.0"u8.ToArray());
                w.Write(new byte[] { 0x03, 0x01, 0x00, 0x00, 0x00 });

                // GIF delays are in hundredths of a second. For example, 500 ms becomes 50, while
                // 15 ms becomes 1 and is raised to the floor of 2.
                ushort delay = (ushort)Math.Clamp(delayMs / 10, 2, 65535);
                var indices = new byte[width * height];
                foreach (var frame in framesBgra)
                {
                    // Extension de contrôle
                    w.Write(new byte[] { 0x21, 0xF9, 4, 0x04 });
                    w.Write(delay);
                    w.Write(new byte[] { 0, 0 });
                    // Descripteur d'image plein cadre
                    w.Write((byte)0x2C);
                    w.Write((ushort)0);
                    w.Write((ushort)0);
                    w.Write((ushort)width);
                    w.Write((ushort)height);
                    w.Write((byte)0);
                    // Quantification par la palette + tramage ordonné 4×4 : fonds lisses et images plus légères.
                    for (int y = 0; y < height; y++)
                    {
                        int rowBase = y * width;
                        for (int x = 0; x < width; x++)
                        {
                            int p = (rowBase + x) * 4;
                            // Selects the 4×4 matrix cell row-major from the low two bits of y and
                            // x, giving an offset from -8 to +7 added to all three channels. For
                            // example, x=5 and y=2 give index 9, which holds +3.
                            int noise = Bayer[(y & 3) << 2 | (x & 3)];
                            // The frame bytes are in B-G-R-A order, so offset +2 is red and +0 is
                            // blue.
                            indices[rowBase + x] = lookup.Find(
                                Clamp(frame[p + 2] + noise),
                                Clamp(frame[p + 1] + noise),
                                Clamp(frame[p] + noise));
                        }
                    }
                    // LZW minimum code size of 8 bits, matching the 256 palette indices. LzwEncode
                    // relies on this for its clear code 256 and end code 257.
                    w.Write((byte)8);
                    LzwEncode(w, indices);
                }
                w.Write((byte)0x3B);
            }
            File.Move(tmp, path, overwrite: true);
        }

        private static readonly int[] Bayer = { -8, 0, -6, 2, 4, -4, 6, -2, -5, 3, -7, 1, 7, -1, 5, -3 };

        private static byte Clamp(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);

        // --- Palette --------------------------------------------------------

        /// <summary>Médiane des boîtes sur les couleurs 15 bits présentes (attention : ordre B-G-R en mémoire).</summary>
        private static byte[] BuildPalette(IReadOnlyList<byte[]> frames, int width, int height)
        {
            var hist = new int[32768];
            int pixels = width * height;
            // Samples about 400,000 pixels over all frames. For example, 40 frames of 720×480 give
            // 13,824,000 / 400,000 = 34, so every 34th pixel is counted.
            int step = Math.Max(1, pixels * frames.Count / 400_000);  // échantillonne assez fin
            foreach (var f in frames)
                for (int i = 0; i < pixels; i += step)
                {
                    int p = i * 4;
                    // 15-bit key with red in bits 10–14, green in 5–9 and blue in 0–4, each
                    // keeping the channel's top five bits.
                    hist[(f[p + 2] >> 3) << 10 | (f[p + 1] >> 3) << 5 | (f[p] >> 3)]++;
                }

            var colors = new List<int>();
            for (int i = 0; i < hist.Length; i++) if (hist[i] > 0) colors.Add(i);

            var boxes = new List<Box> { new(colors.ToArray(), hist) };
            // Median cut: repeatedly splits the box with the largest pixel count times longest
            // side. Boxes with a single colour are skipped. The loop stops at 256 boxes or when
            // nothing can be split, and any palette slots left unfilled stay black.
            while (boxes.Count < 256)
            {
                Box? best = null;
                long bestScore = 0;
                foreach (var b in boxes)
                {
                    if (b.Colors.Length < 2) continue;
                    long score = b.Count * b.LongestSide;
                    if (score > bestScore) { bestScore = score; best = b; }
                }
                if (best == null) break;
                boxes.Remove(best);
                var (lower, upper) = best.Split(hist);
                boxes.Add(lower);
                boxes.Add(upper);
            }

            var palette = new byte[768];
            for (int i = 0; i < boxes.Count; i++)
            {
                var (r, g, b) = boxes[i].Average(hist);
                palette[i * 3] = r;
                palette[i * 3 + 1] = g;
                palette[i * 3 + 2] = b;
            }
            return palette;
        }

        private sealed class Box
        {
            public int[] Colors { get; }
            public long Count { get; }
            private readonly int _rMin, _rMax, _gMin, _gMax, _bMin, _bMax;
            public Box(int[] colors, int[] histogram)
            {
                Colors = colors;
                // Minimums start at the top of the 0–31 range and maximums at the bottom, so the
                // first colour sets both.
                _rMin = _gMin = _bMin = 31; _rMax = _gMax = _bMax = 0;
                long c = 0;
                foreach (int k in colors)
                {
                    int r = k >> 10, g = (k >> 5) & 31, b = k & 31;
                    _rMin = Math.Min(_rMin, r); _rMax = Math.Max(_rMax, r);
                    _gMin = Math.Min(_gMin, g); _gMax = Math.Max(_gMax, g);
                    _bMin = Math.Min(_bMin, b); _bMax = Math.Max(_bMax, b);
                    c += histogram[k];
                }
                // Count is at least 1 so that an empty box still yields a non-zero score.
                Count = Math.Max(1, c);
            }

            public int LongestSide => Math.Max(_rMax - _rMin, Math.Max(_gMax - _gMin, _bMax - _bMin)) + 1;

            public (Box, Box) Split(int[] histogram)
            {
                int rr = _rMax - _rMin, gg = _gMax - _gMin, bb = _bMax - _bMin;
                Func<int, int> key;
                // Green is chosen unless another axis is more than 1.2 times wider. Ties between
                // red and blue go to red.
                if (gg * 1.2 >= rr && gg * 1.2 >= bb) key = k => (k >> 5) & 31;
                else if (rr >= bb) key = k => k >> 10;
                else key = k => k & 31;

                var sorted = (int[])Colors.Clone();
                Array.Sort(sorted, (x, y) => key(x).CompareTo(key(y)));

                long half = 0, total = 0;
                foreach (var k in sorted) total += histogram[k];
                // Splits just after the colour where the running pixel count first reaches half.
                // The cut stays between 1 and Length-1, so both halves are non-empty. Weights 1,
                // 1, 10 give cut 2, producing boxes {1,1} and {10}.
                int cut = 1;
                for (int i = 0; i < sorted.Length - 1; i++)
                {
                    half += histogram[sorted[i]];
                    cut = i + 1;
                    if (half * 2 >= total) break;
                }
                return (new Box(sorted[..cut], histogram), new Box(sorted[cut..], histogram));
            }

            public (byte, byte, byte) Average(int[] histogram)
            {
                long r = 0, g = 0, b = 0, c = 0;
                foreach (int k in Colors)
                {
                    long n = histogram[k];
                    // Uses the centre of each 5-bit bin (×8 + 4), weighted by its histogram count.
                    r += ((k >> 10) * 8 + 4) * n;
                    g += (((k >> 5) & 31) * 8 + 4) * n;
                    b += ((k & 31) * 8 + 4) * n;
                    c += n;
                }
                if (c == 0) return (0, 0, 0);
                return ((byte)(r / c), (byte)(g / c), (byte)(b / c));
            }
        }

        private sealed class ColorLookup
        {
            private readonly byte[] _palette;
            /// <summary>
            /// One entry per 15-bit colour; -1 marks a colour not yet matched.
            /// </summary>
            private readonly short[] _cache = new short[32768];
            public ColorLookup(byte[] palette)
            {
                _palette = palette;
                Array.Fill(_cache, (short)-1);
            }

            public byte Find(byte r, byte g, byte b)
            {
                int key = (r >> 3) << 10 | (g >> 3) << 5 | (b >> 3);
                short c = _cache[key];
                if (c >= 0) return (byte)c;

                // Matches the centre of the input's 5-bit bin, so every colour in a bin gets the
                // same cached answer.
                int rr = (r & 0xF8) + 4, gg = (g & 0xF8) + 4, bb = (b & 0xF8) + 4;
                int best = 0, bestDist = int.MaxValue;
                // Linear scan of all 256 entries, including unused black slots. On ties the lowest
                // index wins, because only a strictly smaller distance replaces the best.
                for (int i = 0; i < 256; i++)
                {
                    int dr = _palette[i * 3] - rr, dg = _palette[i * 3 + 1] - gg, db = _palette[i * 3 + 2] - bb;
                    int d = dr * dr * 3 + dg * dg * 4 + db * db * 2;  // pondéré vers la perception
                    if (d < bestDist) { bestDist = d; best = i; }
                }
                _cache[key] = (short)best;
                return (byte)best;
            }
        }

        // --- LZW (écriture GIF) --------------------------------------------

        private sealed class SubBlockWriter
        {
            private readonly BinaryWriter _w;
            private readonly byte[] _block = new byte[255];
            private int _count;
            private int _bitBuffer;
            private int _bitCount;
            public SubBlockWriter(BinaryWriter w) => _w = w;

            /// <summary>
            /// Codes are packed least-significant bit first, as GIF requires. At most 12 code bits
            /// plus 7 leftover bits are held, which fits the int buffer.
            /// </summary>
            public void WriteCode(int code, int size)
            {
                _bitBuffer |= code << _bitCount;
                _bitCount += size;
                while (_bitCount >= 8)
                {
                    AddByte((byte)(_bitBuffer & 0xFF));
                    _bitBuffer >>= 8;
                    _bitCount -= 8;
                }
            }

            private void AddByte(byte b)
            {
                _block[_count++] = b;
                // GIF data sub-blocks hold at most 255 bytes, each preceded by its length byte.
                if (_count == 255) FlushBlock();
            }

            private void FlushBlock()
            {
                if (_count == 0) return;
                _w.Write((byte)_count);
                _w.Write(_block, 0, _count);
                _count = 0;
            }

            public void Flush()
            {
                // Pads the last partial byte with zero bits before the final sub-block is written.
                if (_bitCount > 0) { AddByte((byte)(_bitBuffer & 0xFF)); _bitBuffer = 0; _bitCount = 0; }
                FlushBlock();
            }
        }

        private static void LzwEncode(BinaryWriter w, byte[] indices)
        {
            var sub = new SubBlockWriter(w);
            const int ClearCode = 256, EndCode = 257;
            var table = new Dictionary<int, int>(5003);
            int codeSize = 9, next = 258;
            sub.WriteCode(ClearCode, codeSize);

            // Requires at least one pixel, since the first index seeds the current string.
            int prefix = indices[0];
            for (int i = 1; i < indices.Length; i++)
            {
                int c = indices[i];
                // The key combines the current string's code (up to 4095) with the next index,
                // identifying the string extended by one symbol.
                int key = prefix << 8 | c;
                if (table.TryGetValue(key, out int code))
                {
                    prefix = code;
                    continue;
                }
                sub.WriteCode(prefix, codeSize);
                if (next <= 4095)
                {
                    table[key] = next++;
                    // Widens the code size once the next free code exceeds the current width. For
                    // example, after code 512 is assigned, next becomes 513 and later codes use 10
                    // bits.
                    if (next > (1 << codeSize) && codeSize < 12) codeSize++;
                }
                else
                {
                    // When the 12-bit table is full, a clear code is emitted at the current width
                    // and the dictionary restarts at 9 bits with code 258.
                    sub.WriteCode(ClearCode, codeSize);
                    table.Clear();
                    codeSize = 9;
                    next = 258;
                }
                prefix = c;
            }
            sub.WriteCode(prefix, codeSize);
            sub.WriteCode(EndCode, codeSize);
            sub.Flush();
            // A zero-length sub-block ends the image data for this frame.
            w.Write((byte)0);
        }
    }
}
