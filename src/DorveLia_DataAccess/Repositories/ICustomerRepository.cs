/*
 * Customer access for the services. It covers single users by id or mobile number, and customer
 * lists either as entities or as CustomerListDto rows with order figures. It also offers a paged
 * search, email and mobile uniqueness checks, and the approval and OTP steps. An optional
 * salesExecutiveId narrows a list to the customers that executive created, and excludeUserId lets
 * an edit skip the user's own row. Methods that change data only stage the change;
 * SaveChangesAsync writes it.
 */
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;

namespace DorveLia_DataAccess.Repositories;

public interface ICustomerRepository
{
    Task<User?> GetByIdAsync(Guid userId);
    Task<User?> GetUserByIdAsync(Guid userId);
    Task<User?> GetByMobileNumberAsync(string mobileNumber);
    Task<IEnumerable<User>> GetAllAsync();
    Task<IEnumerable<User>> GetActiveCustomersAsync();
    Task<IEnumerable<User>> GetCustomersByRoleAsync(string userRole);
    Task<IEnumerable<User>> GetCustomersByTypeAsync(string customerType);
    Task<IEnumerable<User>> GetDoctorsBySalesExecutiveAsync(Guid salesExecutiveId);
    Task<List<CustomerListDto>> GetCustomersWithOrderStatsAsync();
    Task<List<CustomerListDto>> GetCustomersByRoleWithOrderStatsAsync(string userRole, Guid? salesExecutiveId = null);
    Task<List<CustomerListDto>> GetCustomersByTypeWithOrderStatsAsync(string customerType);
    Task<List<CustomerListDto>> GetPendingApprovalsAsync(Guid? salesExecutiveId = null);
    Task<PaginatedResultDto<CustomerListDto>> GetPaginatedCustomersAsync(CustomerFilterDto filter);
    Task<bool> EmailExistsAsync(string email, Guid? excludeUserId = null);
    Task<bool> MobileNumberExistsAsync(string mobileNumber, Guid? excludeUserId = null);
    Task AddAsync(User user);
    Task UpdateAsync(User user);
    Task SoftDeleteAsync(Guid userId);
    Task<bool> ApproveCustomerAsync(Guid userId, Guid actionBy, string? division);
    Task<bool> RejectCustomerAsync(Guid userId, Guid actionBy, string? remarks);
    Task<bool> UpdateOtpForOrderAsync(Guid customerId, string otpCode, DateTime expiresAt, Guid verificationToken);
    /// <summary>
    /// Returns the user alongside the flag, or null with false.
    /// </summary>
    Task<(bool Verified, User? Customer)> VerifyOtpForOrderAsync(Guid customerId, string otpCode, Guid verificationToken);
    Task SaveChangesAsync();
}
