/*
 * Answers permission questions from the session's profile slug and permission list. Slugs are
 * normalized before comparison, and an admin or super_admin profile passes every named permission
 * check.
 */
using System;
using System.Linq;

namespace NORRELIX.BackOffice
{
    internal static class BackOfficePermissions
    {
        public static bool CanViewAllStores()
        {
            return HasPermission("stores.view_all") || IsAdmin();
        }

        public static bool HasPermission(string permissionKey)
        {

            // A blank key is denied even for admins, because this check runs before the admin
            // shortcut.
            if (string.IsNullOrWhiteSpace(permissionKey))
                return false;

            if (IsAdmin())
                return true;

            var list = BackOfficeSession.Permissions;
            // Matching ignores case, so "STORES.VIEW" matches a stored "stores.view".
            return list.Contains(permissionKey, StringComparer.OrdinalIgnoreCase);
        }

        public static bool IsAdmin()
        {
            string p = Normalize(BackOfficeSession.CurrentUserProfileSlug);

            return p == "admin" || p == "super_admin";
        }

        public static bool IsCashier()
        {
            string p = Normalize(BackOfficeSession.CurrentUserProfileSlug);
            return p == "cashier";
        }

        public static bool IsSupervisor()
        {
            string p = Normalize(BackOfficeSession.CurrentUserProfileSlug);
            return p == "supervisor";
        }

        /// <summary>
        /// Example: " Super-Admin " becomes "super_admin", so IsAdmin matches it. Null or
        /// whitespace becomes empty and matches no profile.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            return value.Trim()
                .Replace(" ", "_")
                .Replace("-", "_")
                .ToLowerInvariant();
        }
    }
}
