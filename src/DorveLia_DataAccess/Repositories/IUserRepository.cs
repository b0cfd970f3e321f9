using DorveLia_Models.Entities;

namespace DorveLia_DataAccess.Repositories;

public interface IUserRepository
{
    Task<User?> GetByIdAsync(Guid userId);
    /// <summary>The employee codes of the users who report to this mobile number.</summary>
    Task<IEnumerable<string>> GetReportingEmpCodesByMobileAsync(string mobileNumber);
}
