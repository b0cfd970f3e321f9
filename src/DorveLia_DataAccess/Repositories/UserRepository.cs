/*
 * Reads users by id, soft-deleted ones included, and lists the employee codes of undeleted users
 * whose ReportingTo equals a given mobile number.
 */
using DorveLia_DataAccess.Data;
using DorveLia_Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace DorveLia_DataAccess.Repositories;

public class UserRepository : IUserRepository
{
    private readonly ApplicationDbContext _context;

    public UserRepository(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<User?> GetByIdAsync(Guid userId)
    {
        return await _context.Users.FirstOrDefaultAsync(u => u.UserId == userId);
    }

    public async Task<IEnumerable<string>> GetReportingEmpCodesByMobileAsync(string mobileNumber)
    {
        // Null and empty codes are dropped and duplicates collapsed. With no match the result is
        // an empty list.
        return await _context.Users
            .Where(u => u.ReportingTo == mobileNumber && !u.IsDeleted && u.EmpCode != null && u.EmpCode != "")
            .Select(u => u.EmpCode!)
            .Distinct()
            .ToListAsync();
    }
}
