// Stand-in for Xamarin.MediaGallery, namespace NativeMedia (not served by the package registry): only the
// cross-platform members this app uses. The Android entry point NativeMedia.Platform is in stubs/Android.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace NativeMedia
{
    public enum MediaFileType { Image, Video }

    public interface IMediaFile : IDisposable
    {
        Task<Stream> OpenReadAsync();
    }

    public class MediaPickResult
    {
        public MediaPickResult(IEnumerable<IMediaFile> files) => Files = files;

        public IEnumerable<IMediaFile> Files { get; }
    }

    public static class MediaGallery
    {
        /// <summary>Whether the device has a camera; true unless a test sets it.</summary>
        public static bool CameraAvailable { get; set; } = true;

        /// <summary>
        /// What the device's user takes or picks next: the image's bytes, or null when the user cancels.
        /// Used by the next CapturePhotoAsync or PickAsync, then cleared.
        /// </summary>
        public static byte[] NextResult { get; set; }

        public static bool CheckCapturePhotoSupport() => CameraAvailable;

        public static Task<IMediaFile> CapturePhotoAsync(CancellationToken token = default)
            => Task.FromResult(TakeNext());

        public static Task<MediaPickResult> PickAsync(int selectionLimit = 1, params MediaFileType[] types)
        {
            var file = TakeNext();
            return Task.FromResult(new MediaPickResult(file == null ? new IMediaFile[0] : new[] { file }));
        }

        static IMediaFile TakeNext()
        {
            var data = NextResult;
            NextResult = null;
            return data == null ? null : new MediaFile(data);
        }

        class MediaFile : IMediaFile
        {
            readonly byte[] data;

            public MediaFile(byte[] data) => this.data = data;

            public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(new MemoryStream(data, false));

            public void Dispose() { }
        }
    }
}

namespace NativeMedia.Logging
{
    // Only so that `using NativeMedia.Logging;` in the Android head resolves; deliberately not public.
    static class NamespaceAnchor { }
}
