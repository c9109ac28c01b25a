namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Abstracts platform storage locations.
    /// </summary>
    public interface IFileService
    {
        /// <summary>
        /// Generates a device-specific path for the given file name.
        /// </summary>
        /// <param name="filename">File name</param>
        /// <returns>Device-specific file path</returns>
        string GetLocalFilePath(string filename);

        /// <summary>
        /// Deletes a file from storage.
        /// </summary>
        /// <param name="path">Storage path for the file</param>
        void DeleteFile(string path);

        /// <summary>
        /// Cleans any temporary images from local storage.
        /// </summary>
        void CleanTempImages();
    }
}
