using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;

namespace ObneVex.Interfaces;

public interface ICcAvenuePaymentService
{
    Task<(bool Success, string Message, string? CheckoutUrl)> GetCheckoutUrlAsync(Guid userId);
    Task<(string EncRequest, string AccessCode, string CheckoutUrl)> PreparePaymentRequestAsync(Guid userId, decimal amount);
    Task<string> GenerateChecksumAsync(Dictionary<string, string> parameters);
     Task<(bool Success, string Message, string Response)> InitiateRefundAsync(
        string orderId,
        string trackingId,
        decimal amount,
        string reason);
    Task<(bool Success, string Message, string Status)> OrderStatusTrackerAsync(string orderId, string? trackingId = null);
    Task<(bool Success, string Message, PaymentTransaction? Transaction, string? DecryptedResponse, string? MerchantParam)> ProcessPaymentResponseAsync(string encryptedResponse);
    Task<(bool Success, string Message, string? Status)> QueryTransactionStatusAsync(string orderId);
    Task<(bool Success, object? OrderInfo, string Message)> GetOrderDetailsAsync(string orderId);
}
