/*
 * Lists five user roles numbered 0 to 4, so an unset role defaults to Admin.
 */
namespace Terminal.Entities
{
    /// <summary>
    /// Роль пользователя
    /// </summary>
    public enum UserRole
    {
        Admin = 0,
        Cashier = 1,
        Incassator = 2,
        Technician = 3,
        Developer = 4
    }
}
