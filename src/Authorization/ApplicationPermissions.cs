namespace Braritor.DownloadPortal.Web.Authorization
{
    /// <summary>
    /// The values of the "permission" claims that roles carry.
    /// </summary>
    public static class ApplicationPermissions
    {
        public const string ViewUsers = "users.view";
        public const string ManageUsers = "users.manage";
        public const string ViewRoles = "roles.view";
        public const string ManageRoles = "roles.manage";
    }
}
