/*
 * System-user DTOs. They cover paging and filtering the user list, creating a user with a plain
 * password, partially updating one, and returning one without any password field.
 */
namespace DorveLia_Models.DTOs;

public class SystemUserFilterDto
{
    /// <summary>
    /// When the caller omits paging values, the defaults select the first page with ten entries.
    /// </summary>
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 10;
    public string? SearchTerm { get; set; }
    public string? UserRole { get; set; }
    /// <summary>
    /// Nullable, so no value given can be told apart from false.
    /// </summary>
    public bool? IsActive { get; set; }
}

public class CreateSystemUserDto
{
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string MobileNumber { get; set; } = string.Empty;
    public string UserRole { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? EmpCode { get; set; }
}

public class UpdateSystemUserDto
{
    public Guid UserId { get; set; }
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? MobileNumber { get; set; }
    public string? UserRole { get; set; }
    public string? Password { get; set; }
    public string? EmpCode { get; set; }
}

/// <summary>
/// Has no password or hash field, so this response shape never carries either.
/// </summary>
public class SystemUserResponseDto
{
    public Guid UserId { get; set; }
    public string? FullName { get; set; }
    public string Email { get; set; } = string.Empty;
    public string MobileNumber { get; set; } = string.Empty;
    public string UserRole { get; set; } = string.Empty;
    public string? EmpCode { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
