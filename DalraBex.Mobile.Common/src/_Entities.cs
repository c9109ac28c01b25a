using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Records that a user was at a location at a given time.
    /// </summary>
    public class UserLocation
    {
        #region Constructors

        public UserLocation()
        {
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Starts false on every new instance; setting it marks the record as edited locally so it
        /// is picked up for the next sync.
        /// </summary>
        private bool _clientChanged = false;
        /// <summary>
        /// Used to track local changes to an item in order to resynch
        /// </summary>
        public bool ClientChanged { get => _clientChanged; set { _clientChanged = value; } }

        /// <summary>
        /// Gets or sets the ID.
        /// </summary>
        /// <value>
        /// The ID.
        /// </value>
        [SQLite.PrimaryKey]
        [SQLite.Unique]
        [SQLite.NotNull]
        public Guid ID { get; set; }

        /// <summary>
        /// Backing field is non-nullable, so assigning null stores Guid.Empty and the getter then
        /// returns Guid.Empty, never null; a null user cannot be told apart from an empty ID after
        /// a round trip.
        /// </summary>
        private Guid _UserID;
        /// <summary>
        /// Gets or sets the user ID.
        /// </summary>
        /// <value>
        /// The user ID.
        /// </value>
        public Guid? UserID { get => _UserID; set { _UserID = value.HasValue ? value.Value : Guid.Empty; } }

        /// <summary>
        /// Same rule as UserID: a null location is stored and read back as Guid.Empty, so callers
        /// checking HasValue always see true.
        /// </summary>
        private Guid _LocationID;
        /// <summary>
        /// Gets or sets the location ID.
        /// </summary>
        /// <value>
        /// The location ID.
        /// </value>
        public Guid? LocationID { get => _LocationID; set { _LocationID = value.HasValue ? value.Value : Guid.Empty; } }

        /// <summary>
        /// Gets or sets the timestamp.
        /// </summary>
        /// <value>
        /// The timestamp.
        /// </value>
        public DateTime Timestamp { get; set; }

        #endregion Properties
    }

    public class Vehicle
    {
        #region Constructors

        public Vehicle()
        {
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Both records use a Guid key with no default, so an unset ID is Guid.Empty and a second
        /// such insert collides on the unique key.
        /// </summary>
        [SQLite.PrimaryKey]
        [SQLite.Unique]
        [SQLite.NotNull]
        public Guid ID { get; set; }

        /// <summary>
        /// The ID from your organization that this asset is known by (typically Vehicle Number or UPS Road Number)
        /// </summary>
        [SQLite.MaxLength(50)]
        public string FleetID { get; set; }

        /// <summary>
        /// The odometer reading for this vehicle from the last time the driver logged in
        /// </summary>
        public int Odometer { get; set; }

        public Guid? LastModifiedBy { get; set; }

        public long SyncVersion { get; set; }

        /// <summary>
        /// Used to track local changes to an item in order to resynch
        /// </summary>
        public bool ClientChanged { get; set; }

        public bool Archived { get; set; }

        #endregion Properties
    }
}
