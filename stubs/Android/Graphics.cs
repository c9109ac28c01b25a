// Stand-in for Android.Graphics (Mono.Android; there is no Android device here): only the members this app uses.
// Bitmaps are real, decoded, scaled, rotated and encoded with SkiaSharp.
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
	public struct Color
	{
		readonly int _argb;

		Color(int argb) => _argb = argb;

		public static Color Argb(int alpha, int red, int green, int blue) => new Color(alpha << 24 | red << 16 | green << 8 | blue);

		public static implicit operator int(Color color) => color._argb;
	}

	public class Rect : Java.Lang.Object
	{
		public int Left, Top, Right, Bottom;

		public int Width() => Right - Left;
	}

	public class Paint : Java.Lang.Object
	{
		public float TextSize { get; set; }

		/// <summary>Measured with the machine's default font (all zero when it has none).</summary>
		public void GetTextBounds(string text, int start, int end, Rect bounds)
		{
			using (var paint = new SKPaint { TextSize = TextSize })
			{
				var rect = new SKRect();
				paint.MeasureText(text.Substring(start, end - start), ref rect);
				bounds.Left = (int)Math.Floor(rect.Left);
				bounds.Top = (int)Math.Floor(rect.Top);
				bounds.Right = (int)Math.Ceiling(rect.Right);
				bounds.Bottom = (int)Math.Ceiling(rect.Bottom);
			}
		}
	}

	public class Matrix : Java.Lang.Object
	{
		internal SKMatrix Value = SKMatrix.Identity;

		public bool PostScale(float sx, float sy)
		{
			Value = Value.PostConcat(SKMatrix.CreateScale(sx, sy));
			return true;
		}

		/// <summary>Rotates clockwise by the degrees about (0, 0), after the transforms before.</summary>
		public bool PostRotate(float degrees)
		{
			Value = Value.PostConcat(SKMatrix.CreateRotationDegrees(degrees));
			return true;
		}
	}

	public sealed class Bitmap : Java.Lang.Object
	{
		public enum CompressFormat { Jpeg, Png }

		internal readonly SKBitmap Pixels;

		internal Bitmap(SKBitmap pixels) => Pixels = pixels;

		public int Width => Pixels.Width;
		public int Height => Pixels.Height;

		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			using (var image = SKImage.FromBitmap(Pixels))
			using (var data = image.Encode(format == CompressFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, quality))
			{
				if (data == null) return false;
				data.SaveTo(stream);
				return true;
			}
		}

		public void Recycle() => Pixels.Dispose();

		protected override void Dispose(bool disposing) => Pixels.Dispose();

		public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
			=> new Bitmap(src.Pixels.Resize(new SKImageInfo(dstWidth, dstHeight), filter ? SKFilterQuality.High : SKFilterQuality.None));

		/// <summary>The region (x, y, width, height) of the source transformed by the matrix, moved to start at (0, 0).</summary>
		public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
		{
			var matrix = m?.Value ?? SKMatrix.Identity;
			var bounds = matrix.MapRect(SKRect.Create(width, height));
			var result = new SKBitmap((int)Math.Round(bounds.Width), (int)Math.Round(bounds.Height));
			using (var canvas = new SKCanvas(result))
			using (var paint = new SKPaint { FilterQuality = filter ? SKFilterQuality.High : SKFilterQuality.None, IsAntialias = filter })
			{
				canvas.Clear(SKColors.Transparent);
				canvas.Translate(-bounds.Left, -bounds.Top);
				canvas.Concat(ref matrix);
				canvas.DrawBitmap(source.Pixels, SKRect.Create(x, y, width, height), SKRect.Create(width, height), paint);
			}
			return new Bitmap(result);
		}
	}

	public static class BitmapFactory
	{
		/// <summary>Null when the stream holds no image it can decode, as on Android.</summary>
		public static Bitmap DecodeStream(Stream stream)
		{
			var pixels = SKBitmap.Decode(stream);
			return pixels == null ? null : new Bitmap(pixels);
		}

		/// <summary>App resources are not packaged here: every drawable decodes to a blank 96 x 96 image.</summary>
		public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id) => new Bitmap(new SKBitmap(96, 96));
	}
}
