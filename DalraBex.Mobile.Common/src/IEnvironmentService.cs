namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Platform operations that depend on the operating system.
    /// </summary>
    public interface IEnvironmentService
    {
        /// <summary>
        /// Uses platform specific methods to determine the specified version of the current operating system.
        /// </summary>
        /// <param name="major">OS major version number.</param>
        /// <param name="minor">OS minor version number.</param>
        /// <returns>Bool indicating the given version of the operating system has been exceeded.</returns>
        bool CheckVersion(int major, int minor);

        /// <summary>
        /// Use platform specific methods to perform a clean system shutdown.
        /// </summary>
        void Exit();
    }
}
