/*
 * Holds the logged-in user's identity and role, and derives an administrator flag and a display
 * label from free-form role text.
 */
namespace TransportMauiApp.Models;

public sealed class UserSession
{
    public int UserId { get; set; }
    public string Login { get; set; } = string.Empty;
    public int? RoleId { get; set; }
    public string RoleName { get; set; } = string.Empty;

    /// <summary>
    /// Any role name that contains "admin" counts; role id 1 counts only when the name is blank.
    /// </summary>
    public bool IsAdministrator =>
        RoleName.Trim().ToLowerInvariant() is "admin" or "administrator" or "администратор" ||
        RoleName.Contains("admin", StringComparison.OrdinalIgnoreCase) ||
        RoleName.Contains("админ", StringComparison.OrdinalIgnoreCase) ||
        (RoleId == 1 && string.IsNullOrWhiteSpace(RoleName));

    /// <summary>
    /// Administrator is checked first, then manager-like names; a blank name with a null RoleId
    /// prints just "Роль #".
    /// </summary>
    public string DisplayRole => IsAdministrator
        ? "Администратор"
        : RoleName.Trim().ToLowerInvariant() is "manager" or "менеджер" ||
          RoleName.Contains("manager", StringComparison.OrdinalIgnoreCase) ||
          RoleName.Contains("менедж", StringComparison.OrdinalIgnoreCase)
            ? "Менеджер"
            : string.IsNullOrWhiteSpace(RoleName)
                ? $"Роль #{RoleId}"
                : RoleName;
}
