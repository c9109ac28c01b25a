/*
 * Builds paths in the app's personal folder and deletes files without ever reporting a failure.
 * CleanTempImages empties the "images" folder under the external pictures directory by passing
 * each file to DeleteFile.
 */
using Android.App;
using Android.OS;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using DalraBex.Mobile.Apps.Droid;
using DalraBex.Mobile.Common;
using Android.Content;
using Xamarin.Essentials;
using Android.Net;
using AndroidX.Core.Content;
using Environment = Android.OS.Environment;
using Android;
using static Android.App.DownloadManager;
using static AndroidX.Core.Content.FileProvider;
using System.Net.Http;

[assembly: Xamarin.Forms.Dependency(typeof(VelleVex.Droid.FileService))]

namespace VelleVex.Droid
{
    public class FileService : IFileService
    {
        public string GetLocalFilePath(string filename)
        {
            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            return Path.Combine(path, filename);
        }

        public void DeleteFile(string path)
        {
            // A missing file is skipped, and any delete exception is swallowed, so callers never
            // learn whether the delete succeeded.
            if (File.Exists(path))
            {
                try // On Google Pixel this can throw an exception for some reason as of Android 7, see bug report:
                {   // https://issuetracker.google.com/issues/37091353
                    File.Delete(path);
                }
                catch (System.Exception)
                {
                }
            }

        }

        public void CleanTempImages()
        {
            string[] files;

            var path = Path.Combine(Android.App.Application.Context.GetExternalFilesDir(Environment.DirectoryPictures).AbsolutePath, "images");

            if (!Directory.Exists(path))
                return;

            // Only top-level files are returned; subdirectories and their contents are left
            // untouched.
            files = Directory.GetFiles(path);

            foreach (var file in files)
            {
                // Directory.GetFiles already returns full paths, and Path.Combine returns an
                // absolute second argument unchanged, so filePath equals file.
                var filePath = Path.Combine(path, file);
                DeleteFile(filePath);
            }

        }
    }
}
