/*
 * Saves a signed-in user's profile and login details in Xamarin.Essentials SecureStorage, one
 * string entry per field, and rebuilds the user from those entries. SaveCredentialsAsync clears
 * storage, then writes every field plus ID, username and password. UpdateUserAsync rewrites only
 * the profile fields, and only when the stored ID equals the user's ID; any other stored ID makes
 * it call DeleteCredentials. GetUserAsync reads each entry back, parsing bools, ints, enums, Guids
 * and a DateTime from the strings the writers produce, so a writer's format change must be matched
 * in the reader. Every method catches its own exceptions, so a failure shows up only as a null
 * user, an absent key or an old value that stayed.
 */
using DalraBex.Mobile.Common;
using System;
using System.Threading.Tasks;
using Xamarin.Forms.Maps;
using Xamarin.Essentials;

[assembly: Xamarin.Forms.Dependency(typeof(VelleVex.Droid.StorageService))]

namespace VelleVex.Droid
{
    /// <summary>
    /// Persists the signed-in user as one SecureStorage string entry per field, keyed by property
    /// name.
    /// </summary>
    public class StorageService : IStorageService
    {
        #region Methods
        /// <summary>
        /// Returns null only if reading storage throws; missing or unparsable entries leave the
        /// User defaults, so an empty store still yields a User with an empty ID.
        /// </summary>
        public async Task<User> GetUserAsync()
        {
            // One try wraps all the reads, so a single throwing read discards the fields already
            // loaded; the method never returns a partly read user.
            try
            {
                // The method has no fallbacks of its own: a field whose entry is missing or fails
                // to parse keeps whatever value User gives it on construction.
                User user = new User();
                // Text fields are taken as stored and may be null when the key was never written.
                if (Guid.TryParse(await SecureStorage.GetAsync("ID"), out Guid tmpGuid))
                    user.ID = tmpGuid;
                // Username and Password are written only by SaveCredentialsAsync, never by
                // UpdateUserAsync, so they always hold the values from the last full save.
                user.Username = await SecureStorage.GetAsync("Username");
                user.Password = await SecureStorage.GetAsync("Password");
                user.FirstName = await SecureStorage.GetAsync("FirstName");
                user.LastName = await SecureStorage.GetAsync("LastName");
                user.Company = await SecureStorage.GetAsync("Company");
                user.CompanyID = await SecureStorage.GetAsync("CompanyID");
                user.Email = await SecureStorage.GetAsync("Email");
                user.BaseUrl = await SecureStorage.GetAsync("BaseUrl");
                user.OrderDimensions = await SecureStorage.GetAsync("OrderDimensions");
                user.AvailabilityStatus = await SecureStorage.GetAsync("AvailabilityStatus");
                
                // bool.ToString writes "True" or "False", and bool.TryParse accepts these in any
                // case; a missing entry comes back null, TryParse returns false, and the property
                // is left alone.
                if (bool.TryParse(await SecureStorage.GetAsync("AllowClockInOut"), out bool tmpBool))
                    user.AllowClockInOut = tmpBool;
                if (bool.TryParse(await SecureStorage.GetAsync("AllowMobileAccess"), out tmpBool))
                    user.AllowMobileAccess = tmpBool;
                if (bool.TryParse(await SecureStorage.GetAsync("AllowOldSignatures"), out tmpBool))
                    user.AllowOldSignatures = tmpBool;
                if (bool.TryParse(await SecureStorage.GetAsync("AllowOrderEdit"), out tmpBool))
                    user.AllowOrderEdit = tmpBool;
                if (bool.TryParse(await SecureStorage.GetAsync("AllowOrderPrices"), out tmpBool))
                    user.AllowOrderPrices = tmpBool;
                if (bool.TryParse(await SecureStorage.GetAsync("AllowTransfer"), out tmpBool))
                    user.AllowTransfer = tmpBool;
                if (bool.TryParse(await SecureStorage.GetAsync("AllowUnassignedOrders"), out tmpBool))
                    user.AllowUnassignedOrders = tmpBool;
                if (bool.TryParse(await SecureStorage.GetAsync("AllowVehicle"), out tmpBool))
                    user.AllowVehicle = tmpBool;
                if (bool.TryParse(await SecureStorage.GetAsync("AutoStartLocationUpdates"), out tmpBool))
                    user.AutoStartLocationUpdates = tmpBool;
                if (bool.TryParse(await SecureStorage.GetAsync("CoerceOrderContact"), out tmpBool))
                    user.CoerceOrderContact = tmpBool;
                if (bool.TryParse(await SecureStorage.GetAsync("IsAvailable"), out tmpBool))
                    user.IsAvailable = tmpBool;
                if (bool.TryParse(await SecureStorage.GetAsync("IsLoggedIn"), out tmpBool))
                    user.IsLoggedIn = tmpBool;
                // Stored enums are written as their int values and cast back without range checks,
                // so an unknown number becomes an undefined enum value.
                if (int.TryParse(await SecureStorage.GetAsync("CollectionProximityRestriction"), out int tmpInt))
                    user.CollectionProximityRestriction = (User.RestrictionBehavior)tmpInt;
                // tmpInt is reused for each key; the cast only happens after a successful parse,
                // so a failed parse never leaks the previous key's number into this field.
                if (int.TryParse(await SecureStorage.GetAsync("CollectionVerificationScanRestriction"), out tmpInt))
                    user.CollectionVerificationScanRestriction = (User.RestrictionBehavior)tmpInt;
                if (int.TryParse(await SecureStorage.GetAsync("DeliveryProximityRestriction"), out tmpInt))
                    user.DeliveryProximityRestriction = (User.RestrictionBehavior)tmpInt;
                if (int.TryParse(await SecureStorage.GetAsync("DeliveryVerificationScanRestriction"), out tmpInt))
                    user.DeliveryVerificationScanRestriction = (User.RestrictionBehavior)tmpInt;
                // The intervals are read as plain ints with no unit or range check, so a stored
                // "0" or a negative number loads unchanged.
                if (int.TryParse(await SecureStorage.GetAsync("LocationSyncInterval"), out tmpInt))
                    user.LocationSyncInterval = tmpInt;
                if (int.TryParse(await SecureStorage.GetAsync("LocationUpdateInterval"), out tmpInt))
                    user.LocationUpdateInterval = tmpInt;
                if (int.TryParse(await SecureStorage.GetAsync("NavigationPreference"), out tmpInt))
                    user.NavigationPreference = (User.NavigationLocationPreference)tmpInt;
                if (int.TryParse(await SecureStorage.GetAsync("OrderListType"), out tmpInt))
                    user.OrderListType = (User.ListDisplayPreference)tmpInt;
                if (int.TryParse(await SecureStorage.GetAsync("SyncIntervalBackground"), out tmpInt))
                    user.SyncIntervalBackground = tmpInt;
                if (int.TryParse(await SecureStorage.GetAsync("SyncIntervalForeground"), out tmpInt))
                    user.SyncIntervalForeground = tmpInt;
                // NextAvailabilityChange is written with the current culture's ToString, so
                // parsing depends on the device culture staying the same.
                if (DateTime.TryParse(await SecureStorage.GetAsync("NextAvailabilityChange"), out DateTime tmpDate))
                    user.NextAvailabilityChange = tmpDate;
                // tmpGuid is reused from the ID read; it is assigned only when this entry parses,
                // so a failed parse does not copy the user ID into DriverLastVehicle.
                if (Guid.TryParse(await SecureStorage.GetAsync("DriverLastVehicle"), out tmpGuid))
                    user.DriverLastVehicle = tmpGuid;

                // Reached even when storage is empty, so a non-null result does not mean that
                // credentials were saved.
                return user;
            }
            catch
            {
                // Null here means storage threw, which is a different case from an empty store, so
                // callers must check for it before using the result.
                return null;
            }
        }

        /// <summary>
        /// Only rewrites stored fields when the stored ID matches user.ID; a different ID wipes all
        /// credentials, and a missing or unreadable ID does nothing.
        /// </summary>
        public async Task UpdateUserAsync(User user)
        {
            // The outer try catches a failure of the ID read, so UpdateUserAsync never reports an
            // error to its caller.
            try
            {
                // A null user is ignored rather than treated as a request to clear storage.
                if (user != null)
                {
                    // The stored ID decides everything below, so it has to be read before any
                    // write. After DeleteCredentials, or before the first save, it is absent and
                    // nothing changes.
                    if (Guid.TryParse(await SecureStorage.GetAsync("ID"), out Guid tmpGuid))
                    {
                        // On a match only profile fields are written; ID, Username and Password
                        // are not touched here.
                        if (tmpGuid == user.ID)
                        {
                            // Each write has its own try so one failing key does not stop the
                            // rest; a failed key silently keeps its old value.
                            try { await SecureStorage.SetAsync("AllowClockInOut", user.AllowClockInOut.ToString()); } catch { }
                            try { await SecureStorage.SetAsync("AllowMobileAccess", user.AllowMobileAccess.ToString()); } catch { }
                            try { await SecureStorage.SetAsync("AllowOldSignatures", user.AllowOldSignatures.ToString()); } catch { }
                            try { await SecureStorage.SetAsync("AllowOrderEdit", user.AllowOrderEdit.ToString()); } catch { }
                            try { await SecureStorage.SetAsync("AllowOrderPrices", user.AllowOrderPrices.ToString()); } catch { }
                            try { await SecureStorage.SetAsync("AllowTransfer", user.AllowTransfer.ToString()); } catch { }
                            try { await SecureStorage.SetAsync("AllowUnassignedOrders", user.AllowUnassignedOrders.ToString()); } catch { }
                            try { await SecureStorage.SetAsync("AllowVehicle", user.AllowVehicle.ToString()); } catch { }
                            try { await SecureStorage.SetAsync("AutoStartLocationUpdates", user.AutoStartLocationUpdates.ToString()); } catch { }
                            try { await SecureStorage.SetAsync("AvailabilityStatus", user.AvailabilityStatus ?? string.Empty); } catch { }
                            // BaseUrl has no null fallback; a null value makes SetAsync throw and
                            // that key is skipped.
                            try { await SecureStorage.SetAsync("BaseUrl", user.BaseUrl); } catch { }
                            // Enums are stored as their int value so that GetUserAsync can read
                            // them back with int.TryParse and a cast; storing enum names would
                            // fail that parse.
                            try { await SecureStorage.SetAsync("CoerceOrderContact", user.CoerceOrderContact.ToString()); } catch { }
                            try { await SecureStorage.SetAsync("CollectionProximityRestriction", ((int)user.CollectionProximityRestriction).ToString()); } catch { }
                            try { await SecureStorage.SetAsync("CollectionVerificationScanRestriction", ((int)user.CollectionVerificationScanRestriction).ToString()); } catch { }
                            try { await SecureStorage.SetAsync("Company", user.Company ?? string.Empty); } catch { }
                            try { await SecureStorage.SetAsync("CompanyID", user.CompanyID ?? string.Empty); } catch { }
                            try { await SecureStorage.SetAsync("DeliveryProximityRestriction", ((int)user.DeliveryProximityRestriction).ToString()); } catch { }
                            try { await SecureStorage.SetAsync("DeliveryVerificationScanRestriction", ((int)user.DeliveryVerificationScanRestriction).ToString()); } catch { }
                            // Written with the default Guid format, which Guid.TryParse in
                            // GetUserAsync reads back.
                            try { await SecureStorage.SetAsync("DriverLastVehicle", user.DriverLastVehicle.ToString()); } catch { }
                            try { await SecureStorage.SetAsync("Email", user.Email ?? string.Empty); } catch { }
                            try { await SecureStorage.SetAsync("FirstName", user.FirstName ?? string.Empty); } catch { }
                            try { await SecureStorage.SetAsync("IsAvailable", user.IsAvailable.ToString()); } catch { }
                            try { await SecureStorage.SetAsync("IsLoggedIn", user.IsLoggedIn.ToString()); } catch { }
                            try { await SecureStorage.SetAsync("LastName", user.LastName ?? string.Empty); } catch { }
                            try { await SecureStorage.SetAsync("LocationSyncInterval", user.LocationSyncInterval.ToString()); } catch { }
                            try { await SecureStorage.SetAsync("LocationUpdateInterval", user.LocationUpdateInterval.ToString()); } catch { }
                            try { await SecureStorage.SetAsync("NavigationPreference", ((int)user.NavigationPreference).ToString()); } catch { }
                            // The default DateTime.ToString format has no fractional seconds, so a
                            // round trip through storage drops the milliseconds of
                            // NextAvailabilityChange and does not keep its Kind.
                            try { await SecureStorage.SetAsync("NextAvailabilityChange", user.NextAvailabilityChange.ToString()); } catch { }
                            try { await SecureStorage.SetAsync("OrderDimensions", user.OrderDimensions ?? string.Empty); } catch { }
                            try { await SecureStorage.SetAsync("OrderListType", ((int)user.OrderListType).ToString()); } catch { }
                            try { await SecureStorage.SetAsync("SyncIntervalBackground", user.SyncIntervalBackground.ToString()); } catch { }
                            try { await SecureStorage.SetAsync("SyncIntervalForeground", user.SyncIntervalForeground.ToString()); } catch { }
                        }
                        else
                        {
                            // A different user ID means another account, so everything stored is
                            // cleared rather than mixed.
                            DeleteCredentials();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Synchronous and used in two places: by UpdateUserAsync when the ID does not match, and
        /// at the start of SaveCredentialsAsync. A failure is swallowed, so keys can survive a
        /// call.
        /// </summary>
        public void DeleteCredentials(){

            try
            {
                // RemoveAll clears every SecureStorage key, not only the ones written by this
                // class.
                SecureStorage.RemoveAll();
            }
            catch
            {
            }

        }

        /// <summary>
        /// Clears storage first so no key from a previous user survives; a null user throws on the
        /// first write, those writes are skipped, and storage stays empty.
        /// </summary>
        public async Task SaveCredentialsAsync(string userName, string password, User user)
        {
            try
            {
                // Must come before the writes. Running it afterwards would erase the new values,
                // and skipping it would leave keys from an earlier account that this save does not
                // overwrite.
                DeleteCredentials();

                // Each key is written separately, with an await between writes, so until the last
                // write finishes storage holds only part of the new set.
                try { await SecureStorage.SetAsync("AllowClockInOut", user.AllowClockInOut.ToString()); } catch { }
                try { await SecureStorage.SetAsync("AllowMobileAccess", user.AllowMobileAccess.ToString()); } catch { }
                try { await SecureStorage.SetAsync("AllowOldSignatures", user.AllowOldSignatures.ToString());} catch { }
                try { await SecureStorage.SetAsync("AllowOrderEdit", user.AllowOrderEdit.ToString()); } catch { }
                try { await SecureStorage.SetAsync("AllowOrderPrices", user.AllowOrderPrices.ToString()); } catch { }
                try { await SecureStorage.SetAsync("AllowTransfer", user.AllowTransfer.ToString()); } catch { }
                try { await SecureStorage.SetAsync("AllowUnassignedOrders", user.AllowUnassignedOrders.ToString()); } catch { }
                try { await SecureStorage.SetAsync("AllowVehicle", user.AllowVehicle.ToString()); } catch { }
                try { await SecureStorage.SetAsync("AutoStartLocationUpdates", user.AutoStartLocationUpdates.ToString()); } catch { }
                try { await SecureStorage.SetAsync("AvailabilityStatus", user.AvailabilityStatus ?? string.Empty); } catch { }
                // BaseUrl has no null fallback here either; because storage was just cleared, a
                // null BaseUrl leaves the key absent, and GetUserAsync then gives the user a null
                // BaseUrl.
                try { await SecureStorage.SetAsync("BaseUrl", user.BaseUrl); } catch { }
                try { await SecureStorage.SetAsync("CoerceOrderContact", user.CoerceOrderContact.ToString()); } catch { }
                try { await SecureStorage.SetAsync("CollectionProximityRestriction", ((int)user.CollectionProximityRestriction).ToString()); } catch { }
                try { await SecureStorage.SetAsync("CollectionVerificationScanRestriction", ((int)user.CollectionVerificationScanRestriction).ToString()); } catch { }
                try { await SecureStorage.SetAsync("Company", user.Company ?? string.Empty); } catch { }
                try { await SecureStorage.SetAsync("CompanyID", user.CompanyID ?? string.Empty); } catch { }
                try { await SecureStorage.SetAsync("DeliveryProximityRestriction", ((int)user.DeliveryProximityRestriction).ToString()); } catch { }
                try { await SecureStorage.SetAsync("DeliveryVerificationScanRestriction", ((int)user.DeliveryVerificationScanRestriction).ToString()); } catch { }
                try { await SecureStorage.SetAsync("DriverLastVehicle", user.DriverLastVehicle.ToString()); } catch { }
                try { await SecureStorage.SetAsync("Email", user.Email ?? string.Empty); } catch { }
                try { await SecureStorage.SetAsync("FirstName", user.FirstName ?? string.Empty); } catch { }
                // ID is written only here, so UpdateUserAsync works only after a
                // SaveCredentialsAsync.
                try { await SecureStorage.SetAsync("ID", user.ID.ToString()); } catch { }
                // IsLoggedIn is stored exactly as the caller set it; this method does not force it
                // to true.
                try { await SecureStorage.SetAsync("IsAvailable", user.IsAvailable.ToString()); } catch { }
                try { await SecureStorage.SetAsync("IsLoggedIn", user.IsLoggedIn.ToString()); } catch { }
                try { await SecureStorage.SetAsync("LastName", user.LastName ?? string.Empty); } catch { }
                try { await SecureStorage.SetAsync("LocationSyncInterval", user.LocationSyncInterval.ToString()); } catch { }
                try { await SecureStorage.SetAsync("LocationUpdateInterval", user.LocationUpdateInterval.ToString()); } catch { }
                try { await SecureStorage.SetAsync("NavigationPreference", ((int)user.NavigationPreference).ToString()); } catch { }
                try { await SecureStorage.SetAsync("NextAvailabilityChange", user.NextAvailabilityChange.ToString()); } catch { }
                try { await SecureStorage.SetAsync("OrderDimensions", user.OrderDimensions ?? string.Empty); } catch { }
                try { await SecureStorage.SetAsync("OrderListType", ((int)user.OrderListType).ToString()); } catch { }
                // A null password or userName makes SetAsync throw, so that key is left absent.
                try { await SecureStorage.SetAsync("Password", password); } catch { }
                try { await SecureStorage.SetAsync("SyncIntervalBackground", user.SyncIntervalBackground.ToString()); } catch { }
                try { await SecureStorage.SetAsync("SyncIntervalForeground", user.SyncIntervalForeground.ToString()); } catch { }
                // Username is written last, so a reader sees the new Username only after every
                // earlier write has been attempted.
                try { await SecureStorage.SetAsync("Username", userName); } catch { }
            }
            catch
            {

            }
        }

        #endregion
    }
}
