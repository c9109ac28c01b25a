using System.Threading.Tasks;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Secure-storage access to the signed-in user.
    /// </summary>
    public interface IStorageService
    {
        /// <summary>
        /// Asynchronously retrieves secure storage user.
        /// </summary>
        /// <returns>User stored on secured device storage.</returns>
        /// <exception cref="System.Security.Cryptography.CryptographicException">Could not decrypt secure storage data.</exception>
        Task<User> GetUserAsync();

        /// <summary>
        /// Saves specified user object to secured device storage.
        /// </summary>
        /// <param name="user">User object to save.</param>
        Task UpdateUserAsync(User user);

        /// <summary>
        /// Used for logout.  Deletes user object, token and encryption key from secured device storage and updates logged in status on user and session state properties.
        /// </summary>
        void DeleteCredentials();

        /// <summary>
        /// Saves credentials to secure storage and updates session properties.
        /// </summary>
        /// <param name="userName">Current user name.</param>
        /// <param name="password">Current user password.</param>
        /// <param name="user">Current user.</param>
        Task SaveCredentialsAsync(string userName, string password, User user);
    }
}
