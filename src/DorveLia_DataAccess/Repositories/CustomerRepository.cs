/*
 * Reads and changes users, most of them through the Customers query: users that are not deleted
 * and whose role is in UserRoles.AllowedRoles, loaded with their sales executive and addresses.
 * List methods narrow that query by role, type, approval status or sales executive. WithOrderStats
 * turns the result into CustomerListDto rows whose order counts and sums are subqueries of the
 * same SQL statement. The approval, soft delete and OTP methods only change tracked entities;
 * nothing reaches the database until SaveChangesAsync is called on the same context.
 */
using DorveLia_DataAccess.Data;
using DorveLia_Models.Common;
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using Microsoft.EntityFrameworkCore;
using ObneVex.Services;

namespace DorveLia_DataAccess.Repositories;

public class CustomerRepository : ICustomerRepository
{
    /// <summary>
    /// Approval statuses are stored as ints; these constants let the queries compare against plain
    /// numbers that translate to SQL.
    /// </summary>
    private const int Pending = (int)ApprovalStatusEnum.Pending, Approved = (int)ApprovalStatusEnum.Approved, Rejected = (int)ApprovalStatusEnum.Rejected;
    private readonly ApplicationDbContext _context;

    public CustomerRepository(ApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>Users with their executive and addresses.</summary>
    private IQueryable<User> UsersWithDetails => _context.Users
        .Include(u => u.CreatedBySalesExecutive)
        .Include(u => u.ShippingAddresses);

    /// <summary>Users that hold a customer role and are not deleted, with their executive and addresses.</summary>
    private IQueryable<User> Customers => UsersWithDetails
        .Where(u => !u.IsDeleted && UserRoles.AllowedRoles.Contains(u.UserRole));

    public async Task<User?> GetByIdAsync(Guid userId)
    {
        // Goes through UsersWithDetails, not Customers, so a non-deleted user of any role is
        // found.
        return await UsersWithDetails.FirstOrDefaultAsync(u => u.UserId == userId && !u.IsDeleted);
    }

    public Task<User?> GetUserByIdAsync(Guid userId) => GetByIdAsync(userId);

    public async Task<User?> GetByMobileNumberAsync(string mobileNumber)
    {
        // Any role is found and no related data is loaded; deleted users are skipped.
        return await _context.Users.FirstOrDefaultAsync(u => u.MobileNumber == mobileNumber && !u.IsDeleted);
    }

    public async Task<IEnumerable<User>> GetAllAsync()
    {
        return await Customers.OrderByDescending(u => u.CreatedAt).ToListAsync();
    }

    public async Task<IEnumerable<User>> GetActiveCustomersAsync()
    {
        return await Customers.Where(u => u.IsActive).OrderByDescending(u => u.CreatedAt).ToListAsync();
    }

    public async Task<IEnumerable<User>> GetCustomersByRoleAsync(string userRole)
    {
        return await Customers.Where(u => u.UserRole == userRole).OrderByDescending(u => u.CreatedAt).ToListAsync();
    }

    public async Task<IEnumerable<User>> GetCustomersByTypeAsync(string customerType)
    {
        return await Customers.Where(u => u.CustomerType == customerType).OrderByDescending(u => u.CreatedAt).ToListAsync();
    }

    public async Task<IEnumerable<User>> GetDoctorsBySalesExecutiveAsync(Guid salesExecutiveId)
    {
        // Only approved doctors created by this executive, sorted by name rather than by date.
        return await Customers
            .Where(u => u.CreatedBySalesExecutiveId == salesExecutiveId && u.UserRole == UserRoles.Doctor && u.ApprovalStatus == Approved)
            .OrderBy(u => u.FullName)
            .ToListAsync();
    }

    public async Task<List<CustomerListDto>> GetCustomersWithOrderStatsAsync()
    {
        return await WithOrderStats(Customers).ToListAsync();
    }

    public async Task<List<CustomerListDto>> GetCustomersByRoleWithOrderStatsAsync(string userRole, Guid? salesExecutiveId = null)
    {
        return await WithOrderStats(BySalesExecutive(Customers.Where(u => u.UserRole == userRole), salesExecutiveId)).ToListAsync();
    }

    public async Task<List<CustomerListDto>> GetCustomersByTypeWithOrderStatsAsync(string customerType)
    {
        return await WithOrderStats(Customers.Where(u => u.CustomerType == customerType)).ToListAsync();
    }

    public async Task<List<CustomerListDto>> GetPendingApprovalsAsync(Guid? salesExecutiveId = null)
    {
        return await WithOrderStats(BySalesExecutive(Customers.Where(u => u.ApprovalStatus == Pending), salesExecutiveId)).ToListAsync();
    }

    public async Task<PaginatedResultDto<CustomerListDto>> GetPaginatedCustomersAsync(CustomerFilterDto filter)
    {
        // The sales executive filter comes first; each further filter is added only when its value
        // is set, and all of them combine with AND.
        var query = BySalesExecutive(Customers, filter.SalesExecutiveId);
        if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
        {
            // ILike is a case-insensitive LIKE on PostgreSQL. The trimmed term is wrapped in %, so
            // "  abc " becomes "%abc%" and matches abc anywhere in any of the four fields. Null
            // names are compared as empty strings.
            var pattern = $"%{filter.SearchTerm.Trim()}%";
            query = query.Where(u => EF.Functions.ILike(u.FullName ?? "", pattern) || EF.Functions.ILike(u.Email, pattern)
                || EF.Functions.ILike(u.MobileNumber, pattern) || EF.Functions.ILike(u.CompanyName ?? "", pattern));
        }
        if (!string.IsNullOrWhiteSpace(filter.UserRole)) query = query.Where(u => u.UserRole == filter.UserRole);
        if (!string.IsNullOrWhiteSpace(filter.CustomerType)) query = query.Where(u => u.CustomerType == filter.CustomerType);
        if (filter.ApprovalStatus.HasValue) query = query.Where(u => u.ApprovalStatus == filter.ApprovalStatus.Value);
        if (filter.IsActive.HasValue) query = query.Where(u => u.IsActive == filter.IsActive.Value);

        // A page number below 1 becomes 1 and a page size of 0 or less becomes 10; page 3 of size
        // 10 skips 20 rows and takes 10.
        var pageNumber = Math.Max(1, filter.PageNumber);
        var pageSize = filter.PageSize > 0 ? filter.PageSize : 10;
        return new PaginatedResultDto<CustomerListDto>
        {
            TotalCount = await query.CountAsync(),
            Items = await WithOrderStats(query).Skip((pageNumber - 1) * pageSize).Take(pageSize).ToListAsync(),
            PageNumber = pageNumber,
            PageSize = pageSize
        };
    }

    private static IQueryable<User> BySalesExecutive(IQueryable<User> query, Guid? salesExecutiveId)
    {
        // With no id the query is returned as is, so the customers of every executive are
        // included.
        return salesExecutiveId.HasValue ? query.Where(u => u.CreatedBySalesExecutiveId == salesExecutiveId) : query;
    }

    /// <summary>Order count, value of the orders not rejected, and what is still to be paid on them.</summary>
    private IQueryable<CustomerListDto> WithOrderStats(IQueryable<User> users)
    {
        // Sorting newest first here gives the paged query a fixed order before Skip and Take. Any
        // status that is neither Pending nor Approved reads as Rejected. TotalOrders counts
        // rejected orders too, while TotalOrderValue leaves them out. PendingPayment uses
        // OrderRepository.Unpaid, so it follows the same rule as the order pages.
        return users.OrderByDescending(u => u.CreatedAt).Select(u => new CustomerListDto
        {
            UserId = u.UserId,
            UserRole = u.UserRole,
            CustomerType = u.CustomerType,
            FullName = u.FullName,
            Email = u.Email,
            MobileNumber = u.MobileNumber,
            CompanyName = u.CompanyName,
            BillingCity = u.BillingCity,
            BillingState = u.BillingState,
            TMName = u.CreatedBySalesExecutive != null ? u.CreatedBySalesExecutive.FullName : null,
            ApprovalStatus = u.ApprovalStatus,
            ApprovalStatusText = u.ApprovalStatus == Pending ? "Pending" : u.ApprovalStatus == Approved ? "Approved" : "Rejected",
            IsActive = u.IsActive,
            CreatedAt = u.CreatedAt,
            TotalOrders = _context.Orders.Count(o => o.UserId == u.UserId && !o.IsDeleted),
            TotalOrderValue = _context.Orders
                .Where(o => o.UserId == u.UserId && !o.IsDeleted && o.ApprovalStatus != "Rejected")
                .Sum(o => o.TotalAmount),
            PendingPayment = _context.Orders
                .Where(o => o.UserId == u.UserId && !o.IsDeleted).Where(OrderRepository.Unpaid)
                .Sum(o => o.PendingAmount)
        });
    }

    public async Task<bool> EmailExistsAsync(string email, Guid? excludeUserId = null)
    {
        // Email is compared in lower case on both sides. With no excludeUserId the inequality
        // holds for every user, so no row is skipped. With one, the user being edited does not
        // clash with its own email.
        return await _context.Users.AnyAsync(u => !u.IsDeleted && u.Email.ToLower() == email.ToLower() && u.UserId != excludeUserId);
    }

    public async Task<bool> MobileNumberExistsAsync(string mobileNumber, Guid? excludeUserId = null)
    {
        // The mobile number must match exactly, with the same rule for excludeUserId as the email
        // check.
        return await _context.Users.AnyAsync(u => !u.IsDeleted && u.MobileNumber == mobileNumber && u.UserId != excludeUserId);
    }

    public async Task AddAsync(User user)
    {
        await _context.Users.AddAsync(user);
    }

    public Task UpdateAsync(User user)
    {
        // Update marks the whole entity modified, so every column is written on the next save.
        _context.Users.Update(user);
        return Task.CompletedTask;
    }

    public async Task SoftDeleteAsync(Guid userId)
    {
        // FindAsync also finds rows already deleted, and an unknown id does nothing; nothing is
        // saved here.
        var user = await _context.Users.FindAsync(userId);
        if (user != null)
        {
            user.IsDeleted = true;
            user.UpdatedAt = DateTime.UtcNow;
        }
    }

    public async Task<bool> ApproveCustomerAsync(Guid userId, Guid actionBy, string? division)
    {
        // Only a customer still pending can be approved; an approved, rejected or unknown one
        // gives false. A null division keeps the current one.
        var customer = await Customers.FirstOrDefaultAsync(u => u.UserId == userId && u.ApprovalStatus == Pending);
        if (customer == null) return false;

        customer.ApprovalStatus = Approved;
        customer.IsActive = true;
        customer.Division = division ?? customer.Division;
        customer.ApprovalActionBy = actionBy;
        customer.ApprovalActionDate = DateTime.UtcNow;
        customer.UpdatedAt = DateTime.UtcNow;
        return true;
    }

    public async Task<bool> RejectCustomerAsync(Guid userId, Guid actionBy, string? remarks)
    {
        // Same pending rule as approval; rejection also sets the customer inactive and stores the
        // remarks.
        var customer = await Customers.FirstOrDefaultAsync(u => u.UserId == userId && u.ApprovalStatus == Pending);
        if (customer == null) return false;

        customer.ApprovalStatus = Rejected;
        customer.IsActive = false;
        customer.ApprovalRemarks = remarks;
        customer.ApprovalActionBy = actionBy;
        customer.ApprovalActionDate = DateTime.UtcNow;
        customer.UpdatedAt = DateTime.UtcNow;
        return true;
    }

    public async Task<bool> UpdateOtpForOrderAsync(Guid customerId, string otpCode, DateTime expiresAt, Guid verificationToken)
    {
        // A new code resets IsOtpVerified, so an earlier verification does not carry over to it;
        // returns false when the user is missing or deleted.
        var customer = await _context.Users.FirstOrDefaultAsync(u => u.UserId == customerId && !u.IsDeleted);
        if (customer == null) return false;

        customer.OtpCode = otpCode;
        customer.OtpExpiresAt = expiresAt;
        customer.OtpVerificationToken = verificationToken;
        customer.IsOtpVerified = false;
        return true;
    }

    /// <summary>Checks the code and its expiry; a verified code cannot be used again.</summary>
    public async Task<(bool Verified, User? Customer)> VerifyOtpForOrderAsync(Guid customerId, string otpCode, Guid verificationToken)
    {
        // The code must match exactly and the expiry must be later than now in UTC, so a code
        // expiring at this very moment fails. On success the code is cleared and the given token
        // stored; a failed call changes nothing.
        var customer = await _context.Users.FirstOrDefaultAsync(u => u.UserId == customerId && !u.IsDeleted
            && u.OtpCode == otpCode && !u.IsOtpVerified && u.OtpExpiresAt > DateTime.UtcNow);
        if (customer == null) return (false, null);

        customer.IsOtpVerified = true;
        customer.OtpCode = null;
        customer.OtpVerificationToken = verificationToken;
        return (true, customer);
    }

    public async Task SaveChangesAsync()
    {
        await _context.SaveChangesAsync();
    }
}
