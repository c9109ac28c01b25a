/*
 * Builds a bulleted, newline-separated summary of a set of permissions for display, one "• " line
 * per permission kind. Read and write variants of calendar, contacts and storage are merged into
 * one line, and when-in-use location is dropped if always location is also requested. A null or
 * empty input yields "None". The input is enumerated several times, so it must be safe to iterate
 * repeatedly.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using static Xamarin.Essentials.Permissions;

namespace DalraBex.Mobile.Common
{

    public static class BasePermissionExtensions
    {
        /// <summary>
        /// Example: [CalendarWrite, Camera, CalendarRead] gives "• Calendar (Read/Write)\n•
        /// Camera". The CalendarRead is skipped because the first calendar entry already recorded
        /// both calendar types.
        /// </summary>
        public static string ToDisplayText(this IEnumerable<BasePermission> permissions)
        {
            if (permissions == null || permissions.Count() == 0)
            {
                return "None";
            }

            StringBuilder result = new StringBuilder();
            // Holds the types already shown. Only the read/write pair cases add to it, and they
            // add both halves so the partner entry is skipped when it comes up.
            List<BasePermission> permissionList = new List<BasePermission>();

            foreach (BasePermission permission in permissions)
            {
                //Check if the permission type is already added to list
                if (!permissionList.Any(x => x.GetType() == permission.GetType()))
                {
                    // The bullet is written before the case is known, so a case that ends up
                    // showing nothing must take it back off.
                    result.Append("• ");

                    switch (permission)
                    {
                        case LocationWhenInUse location:
                            // LocationAlways covers when-in-use, so only the broader one is
                            // listed.
                            if (!permissions.Any(x => x is LocationAlways))
                                result.Append("Location (When in use)");
                            else
                            {
                                // Removes the two-character "• " just appended. The continue then
                                // skips the newline append, so no blank line is left.
                                result.Remove(result.Length - 2, 2);
                                continue;
                            }
                            break;
                        case LocationAlways location:
                            result.Append("Location (Always)");
                            break;
                        case CalendarRead calendar:
                            var hasWritePermission = permissions.Any(x => x is CalendarWrite);

                            if (hasWritePermission)
                                result.Append("Calendar (Read/Write)");
                            else
                                result.Append("Calendar (Read)");

                            permissionList.AddRange(new BasePermission[] { new CalendarRead(), new CalendarWrite() });
                            break;
                        case CalendarWrite calendar:
                            hasWritePermission = permissions.Any(x => x is CalendarRead);

                            if (hasWritePermission)
                                result.Append("Calendar (Read/Write)");
                            else
                                result.Append("Calendar (Write)");

                            permissionList.AddRange(new BasePermission[] { new CalendarRead(), new CalendarWrite() });
                            break;
                        case ContactsRead contacts:
                            hasWritePermission = permissions.Any(x => x is ContactsWrite);

                            if (hasWritePermission)
                                result.Append("Contacts (Read/Write)");
                            else
                                result.Append("Contacts (Read)");

                            permissionList.AddRange(new BasePermission[] { new ContactsRead(), new ContactsWrite() });
                            break;
                        case ContactsWrite contacts:
                            hasWritePermission = permissions.Any(x => x is ContactsRead);

                            if (hasWritePermission)
                                result.Append("Contacts (Read/Write)");
                            else
                                result.Append("Contacts (Write)");

                            permissionList.AddRange(new BasePermission[] { new ContactsRead(), new ContactsWrite() });
                            break;
                        case StorageRead storage:
                            hasWritePermission = permissions.Any(x => x is StorageWrite);

                            if (hasWritePermission)
                                result.Append("Storage (Read/Write)");
                            else
                                result.Append("Storage (Read)");

                            permissionList.AddRange(new BasePermission[] { new StorageRead(), new StorageWrite() });
                            break;
                        case StorageWrite storage:
                            hasWritePermission = permissions.Any(x => x is StorageRead);

                            if (hasWritePermission)
                                result.Append("Storage (Read/Write)");
                            else
                                result.Append("Storage (Write)");

                            permissionList.AddRange(new BasePermission[] { new StorageRead(), new StorageWrite() });
                            break;
                        case Sms sms:
                            // Shows the type name in capitals, giving "SMS".
                            result.Append(sms.GetType().Name.ToUpper());
                            break;
                        default:
                            // Any other kind shows its class name as is, for example "Camera".
                            result.Append(permission.GetType().Name);
                            break;
                    }

                    result.Append("\n");
                }
            }

            // Strips the newline after the last line. Every non-empty input writes at least one
            // line, because a skipped when-in-use entry implies a LocationAlways line.
            result.Remove(result.Length - 1, 1);

            return result.ToString();
        }
    }
}
