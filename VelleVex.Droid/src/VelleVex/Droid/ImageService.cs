using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Provider;

using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

using NativeMedia;

using DalraBex.Mobile.Common;

[assembly: Xamarin.Forms.Dependency(typeof(VelleVex.Droid.ImageService))]

namespace VelleVex.Droid
{
    public class ImageService : IImageService
    {
        /// <summary>
        /// Scales a signature down to maxWidth, keeping the aspect ratio, and returns lossless PNG
        /// bytes. Narrower images are only re-encoded.
        /// </summary>
        public byte[] ResizeSignature(Stream data, double maxWidth)
        {
            byte[] result = null;
            Bitmap original = BitmapFactory.DecodeStream(data);

            if (original.Width > maxWidth)
            {
                // Example: 1200×300 with maxWidth 600 gives 600×150.
                original = Bitmap.CreateScaledBitmap(original, (int)maxWidth, (int)((maxWidth / original.Width) * original.Height), true);
            }

            using (var ms = new MemoryStream())
            {
                original.Compress(Bitmap.CompressFormat.Png, 100, ms);
                original.Recycle();
                result = ms.ToArray();
            }

            return result;
        }

        /// <summary>
        /// Scales a photo to fit within width×height, turns it upright from its EXIF orientation,
        /// and re-encodes until it is at most 200 KB.
        /// </summary>
        public async Task<byte[]> ResizeImageAsync(IMediaFile file, double width, double height)
        {
            byte[] result = null;
            Stream data = await file.OpenReadAsync();

            try
            {
                // Reading EXIF consumes the stream; GetExifOrientation rewinds it so decoding
                // starts at byte 0.
                ExifOrientation orientation = GetExifOrientation(data);

                do
                {
                    Bitmap originalImage = null;

                    try
                    {
                        // Later passes decode the last output, which is already upright, so
                        // rotation is applied only on the first pass.
                        if (result != null) originalImage = BitmapFactory.DecodeStream(new MemoryStream(result));  // Just resize as many times as necessary, remember new size
                        else originalImage = BitmapFactory.DecodeStream(data);  // It's the first time, just try to resize without any changes

                        if (originalImage == default) throw new InvalidOperationException("Selected image is too large or has become corrupted.");

                        // The smaller ratio keeps the whole image inside the box. Example:
                        // 4000×3000 into 1024×1024 gives scale 0.256, so 1024×768.
                        double widthRatio = width / originalImage.Width;
                        double heightRatio = height / originalImage.Height;
                        float scaleFactor = Convert.ToSingle(Math.Min(widthRatio, heightRatio));
                        // The last output already fits, so later passes shrink it by a tenth to
                        // bring its size down.
                        if (result != null) scaleFactor *= 0.9f;

                        // Set resizing
                        Matrix matrix = new Matrix();
                        matrix.PostScale(scaleFactor, scaleFactor);

                        // Position properly
                        if (result == null)
                        {
                            switch (orientation)
                            {
                                case ExifOrientation.East: matrix.PostRotate(90); break;
                                case ExifOrientation.South: matrix.PostRotate(180); break;
                                case ExifOrientation.West: matrix.PostRotate(270); break;
                            }
                        }

                        // Create resized image
                        using (Bitmap resizedImage = Bitmap.CreateBitmap(originalImage, 0, 0, originalImage.Width, originalImage.Height, matrix, true))
                        {
                            using (MemoryStream resizedImageStream = new MemoryStream())
                            {
                                resizedImage.Compress(_imageCompressionFormat, _imageCompressionQuality, resizedImageStream);
                                resizedImage.Recycle();
                                result = resizedImageStream.ToArray();
                            }
                        }
                    }
                    finally
                    {
                        originalImage?.Dispose();
                        originalImage = default;
                    }
                }
                while (result != null && result.Length > App.MAX_ORDER_ATTACHMENT_SIZE_BYTES); // Rinse and repeat, doing further compression if necessary
            }
            finally
            {
                data?.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Returns Undefined when the metadata cannot be read or holds no orientation tag; mirrored
        /// values are returned but not rotated.
        /// </summary>
        private ExifOrientation GetExifOrientation(Stream stream)
        {
            try
            {
                var directories = ImageMetadataReader.ReadMetadata(stream);
                // Rewinds so the caller can decode the image from the same stream.
                stream.Position = 0;

                foreach (var directory in directories)
                {
                    if (directory is ExifIfd0Directory)
                    {
                        foreach (var tag in directory.Tags)
                        {
                            if (tag.Type == ExifIfd0Directory.TagOrientation)
                            {
                                return (ExifOrientation)directory.GetInt32(ExifIfd0Directory.TagOrientation);
                            }
                        }
                    }
                }
            }
            catch (ImageProcessingException) { stream.Position = 0; System.Diagnostics.Debug.WriteLine("MetadataExtractor.ImageProcessingException"); }

            return ExifOrientation.Undefined;
        }

        private int _imageCompressionQuality = 60;
        private Bitmap.CompressFormat _imageCompressionFormat = Bitmap.CompressFormat.Jpeg;

        enum ExifOrientation
        {
            Undefined = 0,          // Value defaults to 0
            North = 1,              // 0th row at top, 0th column at left - the way the image is shown in browsers
            NorthMirrored = 2,      // 0th row at top, 0th column the right - horizontal mirror of #1
            South = 3,              // 0th row at bottom, 0th column to the right - rotated 180 degrees
            SouthMirrored = 4,      // 0th row at bottom, 0th column at left - horizontal mirror of #3
            EastMirrored = 5,       // 0 row at left, 0 column at top - horizontal mirror of #6
            East = 6,               // 0 row at right, 0th column at top - rotated 90 degrees clockwise
            WestMirrored = 7,       // 0 row at right, 0 column at bottom - horizontal reflection of #8
            West = 8,               // 0 row at left, 0 column at bottom - rotated 90 degrees counterclockwise
        }
    }
}
