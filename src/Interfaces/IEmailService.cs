/*
 * Declares the notification emails for OTPs, orders, added or approved customers, and failed
 * automatic order generation. Each returns a bool and accepts an optional host name that defaults
 * to null.
 */
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;

namespace ObneVex.Interfaces;

public interface IEmailService
{
    Task<bool> SendOtpEmailAsync(User user, string otpCode, string? hostName = null);
    /// <summary>
    /// The order emails take both the sales executive and the doctor User, plus the order DTO.
    /// </summary>
    Task<bool> SendOrderSuccessEmailAsync(User salesExecutive, User doctor, OrderResponseDto order, string? hostName = null);
    Task<bool> SendCustomerAddedEmailAsync(User customer, User salesExecutive, string? hostName = null);
    Task<bool> SendCustomerApprovedEmailAsync(User customer, User salesExecutive, string? hostName = null);
    Task<bool> SendOrderPendingApprovalEmailAsync(User salesExecutive, User doctor, OrderResponseDto order, string? hostName = null);
    Task<bool> SendOrderApprovedEmailAsync(User salesExecutive, User doctor, OrderResponseDto order, string? hostName = null);
    /// <summary>
    /// Only the doctor User is passed here, along with the failure reason and the original order
    /// number.
    /// </summary>
    Task<bool> SendAutoOrderGenerationFailedEmailAsync(User doctor, string reason, string originalOrderNumber, string? hostName = null);
}
