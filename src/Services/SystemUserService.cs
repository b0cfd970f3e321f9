/*
 * Manages staff accounts, meaning users whose role is outside UserRoles.AllowedRoles: it pages
 * them with filters, creates them, updates them in part, toggles their active state, soft-deletes
 * them, fetches one, and checks mobile and email uniqueness. Every lookup starts from
 * SystemUsers(), so the id of a user with an allowed role, or of a soft-deleted user, behaves as
 * not found. Each public method catches its own exceptions, logs them with IErrorLogger under the
 * method's name, and returns a tuple whose Success is false. Uniqueness goes through
 * ICustomerRepository, while writes go straight through the context.
 */
using DorveLia_DataAccess.Data;
using DorveLia_DataAccess.ErrorLogging;
using DorveLia_DataAccess.Repositories;
using DorveLia_Models.Common;
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using Microsoft.EntityFrameworkCore;
using ObneVex.Helpers;
using ObneVex.Interfaces;

namespace ObneVex.Services
{
    public class SystemUserService : ISystemUserService
    {
        private readonly ApplicationDbContext _context;
        /// <summary>
        /// Only the repository's mobile-number and email existence checks are used here.
        /// </summary>
        private readonly ICustomerRepository _customerRepository;
        private readonly IPasswordHasher _passwordHasher;
        private readonly IErrorLogger _errorLogger;

        public SystemUserService(
            ApplicationDbContext context,
            ICustomerRepository customerRepository,
            IPasswordHasher passwordHasher,
            IErrorLogger errorLogger)
        {
            _context = context;
            _customerRepository = customerRepository;
            _passwordHasher = passwordHasher;
            _errorLogger = errorLogger;
        }

        public async Task<(bool Success, string Message, PaginatedResultDto<SystemUserResponseDto>? Data)> GetPaginatedSystemUsersAsync(SystemUserFilterDto filter)
        {
            try
            {
                // A page number or size below 1 is raised to 1, so page 0 or size -5 cannot
                // produce a negative Skip.
                var pageNumber = Math.Max(filter.PageNumber, 1);
                var pageSize = Math.Max(filter.PageSize, 1);
                var query = SystemUsers();

                if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                {
                    // Name and email are lowered on both sides for a case-insensitive substring
                    // match, and the mobile number is matched against the same trimmed, lowered
                    // term.
                    var term = filter.SearchTerm.Trim().ToLower();
                    query = query.Where(u => (u.FullName != null && u.FullName.ToLower().Contains(term))
                        || u.Email.ToLower().Contains(term)
                        || u.MobileNumber.Contains(term));
                }

                if (!string.IsNullOrWhiteSpace(filter.UserRole))
                {
                    // The role must match exactly, not as a substring.
                    query = query.Where(u => u.UserRole == filter.UserRole);
                }

                if (filter.IsActive.HasValue)
                {
                    query = query.Where(u => u.IsActive == filter.IsActive.Value);
                }

                // The count is taken after filtering but before paging, so TotalCount is the
                // number of matches across all pages.
                var totalCount = await query.CountAsync();
                // Newest users come first; page 3 with size 20 skips 40 rows and takes the next
                // 20.
                var users = await query
                    .OrderByDescending(u => u.CreatedAt)
                    .Skip((pageNumber - 1) * pageSize)
                    .Take(pageSize)
                    .ToListAsync();

                // Mapping to DTOs happens in memory after the page has been loaded.
                var result = new PaginatedResultDto<SystemUserResponseDto>
                {
                    Items = users.Select(MapToResponseDto).ToList(),
                    TotalCount = totalCount,
                    PageNumber = pageNumber,
                    PageSize = pageSize
                };
                return (true, "System users retrieved successfully", result);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetPaginatedSystemUsersAsync");
                return (false, "An error occurred while retrieving system users", null);
            }
        }

        public async Task<(bool Success, string Message, SystemUserResponseDto? User)> CreateSystemUserAsync(CreateSystemUserDto dto)
        {
            try
            {
                // The role must be present and must not be one that UserRoles allows, because
                // SystemUsers() hides users with those roles and a user created with one could not
                // be reached through this service.
                if (string.IsNullOrWhiteSpace(dto.UserRole) || UserRoles.IsAllowedRole(dto.UserRole))
                {
                    return (false, "Invalid role for a system user", null);
                }

                // Mobile is checked before email, so when both are taken the message names the
                // mobile number.
                if (await _customerRepository.MobileNumberExistsAsync(dto.MobileNumber))
                {
                    return (false, "Mobile number already exists", null);
                }

                if (await _customerRepository.EmailExistsAsync(dto.Email))
                {
                    return (false, "Email already exists", null);
                }

                // A new user starts active, with a fresh id and a UTC creation time, and only the
                // hash of the password is kept.
                var user = new User
                {
                    UserId = Guid.NewGuid(),
                    FullName = dto.FullName,
                    Email = dto.Email,
                    MobileNumber = dto.MobileNumber,
                    UserRole = dto.UserRole,
                    PasswordHash = _passwordHasher.HashPassword(dto.Password),
                    EmpCode = dto.EmpCode,
                    IsActive = true,
                    CreatedAt = DateTime.UtcNow
                };

                // Nothing is written until SaveChangesAsync; the response is mapped from the
                // in-memory entity afterwards.
                await _context.Users.AddAsync(user);
                await _context.SaveChangesAsync();

                return (true, "System user created successfully", MapToResponseDto(user));
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "CreateSystemUserAsync");
                return (false, "An error occurred while creating the system user", null);
            }
        }

        public async Task<(bool Success, string Message, SystemUserResponseDto? User)> UpdateSystemUserAsync(UpdateSystemUserDto dto)
        {
            try
            {
                // The id of a user with an allowed role, or of a soft-deleted user, gives "User
                // not found".
                var user = await SystemUsers().FirstOrDefaultAsync(u => u.UserId == dto.UserId);
                if (user == null)
                {
                    return (false, "User not found", null);
                }

                // A blank role keeps the current one, and a given role gets the same check as on
                // create.
                if (!string.IsNullOrWhiteSpace(dto.UserRole) && UserRoles.IsAllowedRole(dto.UserRole))
                {
                    return (false, "Invalid role for a system user", null);
                }

                // Passing the user's own id leaves their record out of the check, so resending an
                // unchanged mobile number or email is not reported as taken.
                if (!string.IsNullOrWhiteSpace(dto.MobileNumber) && await _customerRepository.MobileNumberExistsAsync(dto.MobileNumber, user.UserId))
                {
                    return (false, "Mobile number already exists", null);
                }

                if (!string.IsNullOrWhiteSpace(dto.Email) && await _customerRepository.EmailExistsAsync(dto.Email, user.UserId))
                {
                    return (false, "Email already exists", null);
                }

                // Update only provided fields
                if (!string.IsNullOrWhiteSpace(dto.FullName))
                {
                    user.FullName = dto.FullName;
                }

                if (!string.IsNullOrWhiteSpace(dto.Email))
                {
                    user.Email = dto.Email;
                }

                if (!string.IsNullOrWhiteSpace(dto.MobileNumber))
                {
                    user.MobileNumber = dto.MobileNumber;
                }

                if (!string.IsNullOrWhiteSpace(dto.UserRole))
                {
                    user.UserRole = dto.UserRole;
                }

                // A blank password leaves the current hash untouched.
                if (!string.IsNullOrWhiteSpace(dto.Password))
                {
                    user.PasswordHash = _passwordHasher.HashPassword(dto.Password);
                }

                // EmpCode works differently from the fields above: only null keeps the stored
                // value, so an empty string does replace it.
                if (dto.EmpCode != null)
                {
                    user.EmpCode = dto.EmpCode;
                }

                // UpdatedAt is set even when no field changed.
                user.UpdatedAt = DateTime.UtcNow;
                // The user was loaded as a tracked entity, so the changed properties are saved
                // without calling Update.
                await _context.SaveChangesAsync();

                return (true, "System user updated successfully", MapToResponseDto(user));
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "UpdateSystemUserAsync");
                return (false, "An error occurred while updating the system user", null);
            }
        }

        public async Task<(bool Success, string Message)> ToggleUserStatusAsync(Guid userId)
        {
            try
            {
                var user = await SystemUsers().FirstOrDefaultAsync(u => u.UserId == userId);
                if (user == null)
                {
                    return (false, "User not found");
                }

                // Each call flips the flag, so two calls restore the original state; the message
                // reports the new state.
                user.IsActive = !user.IsActive;
                user.UpdatedAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();

                return (true, user.IsActive ? "User activated successfully" : "User deactivated successfully");
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "ToggleUserStatusAsync");
                return (false, "An error occurred while changing the user status");
            }
        }

        public async Task<(bool Success, string Message)> DeleteSystemUserAsync(Guid userId)
        {
            try
            {
                var user = await SystemUsers().FirstOrDefaultAsync(u => u.UserId == userId);
                if (user == null)
                {
                    return (false, "User not found");
                }

                // This is a soft delete: the row stays with IsDeleted set, and from then on
                // SystemUsers() hides it, so later calls with this id return "User not found".
                user.IsDeleted = true;
                user.UpdatedAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();

                return (true, "System user deleted successfully");
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "DeleteSystemUserAsync");
                return (false, "An error occurred while deleting the system user");
            }
        }

        public async Task<(bool Success, string Message, SystemUserResponseDto? User)> GetUserByIdAsync(Guid userId)
        {
            try
            {
                var user = await SystemUsers().FirstOrDefaultAsync(u => u.UserId == userId);
                if (user == null)
                {
                    return (false, "User not found", null);
                }

                return (true, "System user retrieved successfully", MapToResponseDto(user));
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetUserByIdAsync");
                return (false, "An error occurred while retrieving the system user", null);
            }
        }

        public async Task<(bool Success, string Message, bool Exists)> CheckMobileNumberExistsAsync(string mobileNumber, Guid? excludeUserId = null)
        {
            try
            {
                var exists = await _customerRepository.MobileNumberExistsAsync(mobileNumber, excludeUserId);
                // Success reports whether the check ran and Exists holds the answer; excludeUserId
                // leaves one user out of the check, as when an edit keeps that user's own number.
                return (true, exists ? "Mobile number already exists" : "Mobile number is available", exists);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "CheckMobileNumberExistsAsync");
                // On error Exists is false, so a caller must check Success before treating the
                // value as available.
                return (false, "An error occurred while checking the mobile number", false);
            }
        }

        public async Task<(bool Success, string Message, bool Exists)> CheckEmailExistsAsync(string email, Guid? excludeUserId = null)
        {
            try
            {
                var exists = await _customerRepository.EmailExistsAsync(email, excludeUserId);
                return (true, exists ? "Email already exists" : "Email is available", exists);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "CheckEmailExistsAsync");
                return (false, "An error occurred while checking the email", false);
            }
        }

        // Users who hold no customer role, soft-deleted ones left out.
        private IQueryable<User> SystemUsers()
        {
            // Both conditions become part of every query built on this one.
            return _context.Users.Where(u => !u.IsDeleted && !UserRoles.AllowedRoles.Contains(u.UserRole));
        }

        private SystemUserResponseDto MapToResponseDto(User user)
        {
            // PasswordHash is not copied, so the response never carries it.
            return new SystemUserResponseDto
            {
                UserId = user.UserId,
                FullName = user.FullName,
                Email = user.Email,
                MobileNumber = user.MobileNumber,
                UserRole = user.UserRole,
                EmpCode = user.EmpCode,
                IsActive = user.IsActive,
                CreatedAt = user.CreatedAt,
                UpdatedAt = user.UpdatedAt
            };
        }
    }
}
