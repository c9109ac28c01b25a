using System.IO;
using System.Threading.Tasks;
using NM = NativeMedia;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Image resizing is done natively per platform.
    /// </summary>
    public interface IImageService
    {
        /// <summary>
        /// Resizes a signature image to specified height and width while maintaining aspect ratio.
        /// </summary>
        /// <param name="data">Stream of byte[] data representing a valid .png or .bmp image.</param>
        /// <param name="maxWidth">Desired maximum width for the image.</param>
        /// <returns>Resized image.</returns>
        byte[] ResizeSignature(Stream data, double maxWidth);

        /// <summary>
        /// Resizes a media file to the specified height and width while maintaining aspect ratio.
        /// </summary>
        /// <param name="file">The media file to be resized.</param>
        /// <param name="width">Desired maximum width.</param>
        /// <param name="height">Desired maximum height.</param>
        /// <returns>Resized image.</returns>
        Task<byte[]> ResizeImageAsync(NM.IMediaFile file, double width, double height);
    }
}
