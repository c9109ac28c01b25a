/*
 * Log record for session activity. LoggedInNow marks a login entry as opposed to a logout, and
 * TotalTimeInSeconds carries an elapsed duration. UserFullName starts from App.User's first and
 * last names, which is a lone space when no user is signed in.
 */
using SQLite;
using System;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common.Logging
{
    public class ActivityLog : Log
    {
        //Constants
        public const string KEY_LOG_SENT_LOGOUT = nameof(ActivityLog) + ".SentLogout";

        /// <summary>
        /// Each key is the class name plus a suffix, such as "ActivityLog.LastUserID". Using nameof
        /// keeps the prefix matched to the class name.
        /// </summary>
        public const string KEY_LOG_LAST_USER_ID = nameof(ActivityLog) + ".LastUserID";

        public const string KEY_LOG_LAST_USER_NAME = nameof(ActivityLog) + ".LastUserName";

        public const string KEY_LOG_LAST_COMPANY_ID = nameof(ActivityLog) + ".LastCompanyID";

        public const string KEY_LOG_LAST_USER_FULL_NAME = nameof(ActivityLog) + ".LastUserFullName";

        //Properties
        public string UserFullName { get; set; } = $"{App.User?.FirstName} {App.User?.LastName}";

        public bool LoggedInNow { get; set; } = false;

        public uint TotalTimeInSeconds { get; set; } = 0;

        //Constructors
        public ActivityLog()
        {
        }

        public ActivityLog(bool isLogin, uint totaltimeInSeconds = 0)
        {
            LoggedInNow = isLogin;
            TotalTimeInSeconds = totaltimeInSeconds;
        }

        /// <summary>
        /// Overwrites the user and company identity that Log's initializers copied from the current
        /// App session with the values passed in.
        /// </summary>
        public ActivityLog(bool isLogin, uint totaltimeInSeconds, Guid userID, string userName, string userFullName, string companyID)
        {
            LoggedInNow = isLogin;
            TotalTimeInSeconds = totaltimeInSeconds;
            UserID = userID;
            UserName = userName;
            UserFullName = userFullName;
            CompanyID = companyID;
        }
    }
}
