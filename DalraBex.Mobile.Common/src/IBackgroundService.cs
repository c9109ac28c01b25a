namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Implemented per platform. Start and Stop calls control the sync and location services
    /// separately.
    /// </summary>
    public interface IBackgroundService
    {
        /// <summary>
        /// Indicates whether foreground location permissions have been granted.
        /// </summary>
        bool IsLocationAuthorizedWhenInUse { get; }

        /// <summary>
        /// Indicates whether background location permissions have been granted.
        /// </summary>
        bool IsLocationAuthorizedAlways { get; }

        /// <summary>
        /// Indicates whether GPS signal is available.
        /// </summary>
        bool IsLocationAvailable { get; }

        /// <summary>
        /// Start the synchronization service.
        /// </summary>
        void StartSynchronizing();

        /// <summary>
        /// Start the location service.
        /// </summary>
        void StartLocationUpdates();

        /// <summary>
        /// Stop the synchronization service.
        /// </summary>
        void StopSynchronizing();

        /// <summary>
        /// Stop the location service.
        /// </summary>
        void StopLocationUpdates();
    }
}
