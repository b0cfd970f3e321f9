namespace DorveLia_Models.Common;

/// <summary>
/// The roles of the portal's users. Customers (doctors and retailers) hold the allowed roles;
/// the other roles belong to the staff that runs the portal.
/// </summary>
public static class UserRoles
{
    public const string Doctor = "Doctor";
    public const string Retailer = "Retailer";
    public const string Admin = "Admin";
    public const string SalesExecutive = "SalesExecutive";

    public static readonly string[] AllowedRoles = { Doctor, Retailer };

    public static bool IsAllowedRole(string? role)
    {
        return !string.IsNullOrWhiteSpace(role) && AllowedRoles.Contains(role);
    }

    public static string GetAllowedRolesString()
    {
        return string.Join(", ", AllowedRoles);
    }
}
