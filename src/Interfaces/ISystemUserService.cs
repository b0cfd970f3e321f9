/*
 * Declares administration of system users: filtered paging, create, update, status toggle, delete
 * and lookup by id. It also declares existence checks for mobile number and email. Each method
 * returns a Success flag and message.
 */
using DorveLia_Models.DTOs;

namespace ObneVex.Interfaces;

public interface ISystemUserService
{
    Task<(bool Success, string Message, PaginatedResultDto<SystemUserResponseDto>? Data)> GetPaginatedSystemUsersAsync(SystemUserFilterDto filter);
    Task<(bool Success, string Message, SystemUserResponseDto? User)> CreateSystemUserAsync(CreateSystemUserDto dto);
    Task<(bool Success, string Message, SystemUserResponseDto? User)> UpdateSystemUserAsync(UpdateSystemUserDto dto);
    Task<(bool Success, string Message)> ToggleUserStatusAsync(Guid userId);
    Task<(bool Success, string Message)> DeleteSystemUserAsync(Guid userId);
    Task<(bool Success, string Message, SystemUserResponseDto? User)> GetUserByIdAsync(Guid userId);
    /// <summary>
    /// Exists is reported separately from Success. An optional excludeUserId names a user to leave
    /// out of the check, such as the one being updated.
    /// </summary>
    Task<(bool Success, string Message, bool Exists)> CheckMobileNumberExistsAsync(string mobileNumber, Guid? excludeUserId = null);
    Task<(bool Success, string Message, bool Exists)> CheckEmailExistsAsync(string email, Guid? excludeUserId = null);
}
