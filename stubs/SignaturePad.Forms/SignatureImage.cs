// Stand-in for SignaturePad.Forms (not served by the package registry): renders the strokes as a PNG.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    static class SignatureImage
    {
        /// <summary>Draws the strokes as round-capped lines on an RGBA canvas; an empty area means "crop to the strokes".</summary>
        public static Stream DrawPng(List<List<Point>> strokes, Rectangle area, float strokeWidth, Color strokeColor, Color fillColor)
        {
            double r = Math.Max(strokeWidth, 1) / 2;
            var all = strokes.SelectMany(s => s).ToList();
            if (area.IsEmpty)
                area = new Rectangle(all.Min(p => p.X) - r - 1, all.Min(p => p.Y) - r - 1, all.Max(p => p.X) - all.Min(p => p.X) + 2 * r + 2, all.Max(p => p.Y) - all.Min(p => p.Y) + 2 * r + 2);
            int w = Math.Max(1, (int)Math.Ceiling(area.Width)), h = Math.Max(1, (int)Math.Ceiling(area.Height));
            byte[] fill = ToRgba(fillColor), ink = ToRgba(strokeColor), pixels = new byte[w * h * 4];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = fill[i % 4];
            foreach (var stroke in strokes.Where(s => s.Count > 0))
                for (int i = 0; i < Math.Max(1, stroke.Count - 1); i++)
                {
                    Point a = stroke[i] - new Size(area.X, area.Y), b = stroke[Math.Min(i + 1, stroke.Count - 1)] - new Size(area.X, area.Y);
                    for (int y = Math.Max(0, (int)(Math.Min(a.Y, b.Y) - r)); y < Math.Min(h, Math.Max(a.Y, b.Y) + r + 1); y++)
                        for (int x = Math.Max(0, (int)(Math.Min(a.X, b.X) - r)); x < Math.Min(w, Math.Max(a.X, b.X) + r + 1); x++)
                            if (Distance(new Point(x + 0.5, y + 0.5), a, b) <= r)
                                Array.Copy(ink, 0, pixels, (y * w + x) * 4, 4);
                }
            return EncodePng(pixels, w, h);
        }

        static double Distance(Point p, Point a, Point b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, len = dx * dx + dy * dy;
            double t = len == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len));
            return p.Distance(new Point(a.X + t * dx, a.Y + t * dy));
        }

        static byte[] ToRgba(Color c) => new[] { c.R, c.G, c.B, c.A }.Select(v => (byte)Math.Round(Math.Max(0, Math.Min(1, v)) * 255)).ToArray();

        static Stream EncodePng(byte[] pixels, int w, int h)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < h; y++)
            {
                raw.WriteByte(0); // filter: none
                raw.Write(pixels, y * w * 4, w * 4);
            }
            byte[] data = raw.ToArray();
            var zlib = new MemoryStream();
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x9C);
            using (var deflate = new DeflateStream(zlib, CompressionLevel.Optimal, true))
                deflate.Write(data, 0, data.Length);
            uint s1 = 1, s2 = 0;
            foreach (byte d in data)
            {
                s1 = (s1 + d) % 65521;
                s2 = (s2 + s1) % 65521;
            }
            WriteUInt(zlib, (s2 << 16) | s1);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new MemoryStream();
            WriteUInt(header, (uint)w);
            WriteUInt(header, (uint)h);
            header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5); // 8-bit RGBA
            WriteChunk(png, "IHDR", header.ToArray());
            WriteChunk(png, "IDAT", zlib.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            png.Position = 0;
            return png;
        }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            WriteUInt(s, (uint)data.Length);
            byte[] body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            WriteUInt(s, ~crc);
        }

        static void WriteUInt(Stream s, uint v) => s.Write(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }, 0, 4);
    }
}
