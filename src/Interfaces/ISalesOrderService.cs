using Microsoft.AspNetCore.Http;
using DorveLia_Models.DTOs;

namespace ObneVex.Interfaces;

public interface ISalesOrderService
{
    /// <summary>
    /// Get list of approved doctors/retailers for order placement
    /// </summary>
    Task<(bool Success, string Message, List<ApprovedDoctorDto>? Doctors)> GetApprovedDoctorsAsync(Guid salesExecutiveId);

    /// <summary>
    /// Send OTP to customer for order placement
    /// </summary>
    Task<(bool Success, string Message, SendOrderOtpResponseDto? Response)> SendOrderOtpAsync(Guid customerId);

    /// <summary>
    /// Verify OTP for order placement
    /// </summary>
    Task<(bool Success, string Message, VerifyOrderOtpResponseDto? Response)> VerifyOrderOtpAsync(VerifyOrderOtpDto dto);

    /// <summary>
    /// Place order on behalf of doctor/retailer
    /// </summary>
    Task<(bool Success, string Message, OrderResponseDto? Order)> PlaceOrderOnBehalfAsync(
        Guid salesExecutiveId, 
        PlaceOrderOnBehalfDto dto, 
        Stream proofFileStream, 
        string proofFileName, 
        long proofFileSize);
    Task<(bool Success, string Message, SalesDashboardDto? Dashboard)> GetDashboardStatsAsync(Guid salesExecutiveId, OrderFilterDto? filter = null);
    
    /// <summary>
    /// Get list of cities by state for sales user's assigned states
    /// </summary>
    Task<(bool Success, string Message, IEnumerable<string>? Cities)> GetCitiesByStateAsync(Guid salesExecutiveId, string state);

    /// <summary>
    /// Get detailed order information for a specific order (sales executive view)
    /// </summary>
    Task<(bool Success, string Message, OrderResponseDto? Order)> GetOrderDetailsAsync(Guid orderId, Guid salesExecutiveId);
}
