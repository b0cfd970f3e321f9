using DorveLia_Models.DTOs;

namespace ObneVex.Interfaces;

public interface ISalesCustomerService
{
    /// <summary>
    /// Create a new customer/doctor from sales rep portal
    /// </summary>
    Task<(bool Success, string Message, CustomerResponseDto? Customer)> CreateSalesCustomerAsync(CreateSalesCustomerDto dto);
    
    /// <summary>
    /// Get dashboard statistics for sales executive
    /// </summary>
    Task<(bool Success, string Message, SalesDashboardDto? Dashboard)> GetDashboardStatsAsync(Guid salesExecutiveId, OrderFilterDto? filter = null);
    
    /// <summary>
    /// Get list of cities by state for sales user's assigned states
    /// </summary>
    Task<(bool Success, string Message, IEnumerable<string>? Cities)> GetCitiesByStateAsync(Guid salesExecutiveId, string state);
}
