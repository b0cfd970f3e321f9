/*
 * Declares the payment-gateway operations: a checkout URL or encrypted request for a user, a
 * checksum over a parameter dictionary, refunds, order status lookups, and decoding the gateway's
 * encrypted response into a PaymentTransaction.
 */
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;

namespace ObneVex.Interfaces;

public interface ICcAvenuePaymentService
{
    Task<(bool Success, string Message, string? CheckoutUrl)> GetCheckoutUrlAsync(Guid userId);
    /// <summary>
    /// Returns the encrypted request together with an access code and a base URL, not a single
    /// ready-made URL.
    /// </summary>
    Task<(string EncRequest, string AccessCode, string BaseUrl)> PreparePaymentRequestAsync(Guid userId, decimal amount);
    Task<string> GenerateChecksumAsync(Dictionary<string, string> parameters);
     Task<(bool Success, string Response, string PossibleErrorDetails)> InitiateRefundAsync(
        string orderId,
        string trackingId,
        decimal amount,
        string reason);
    Task<(bool Success, string Response, string Error)> OrderStatusTrackerAsync(string orderId, string? trackingId = null);
    /// <summary>
    /// Besides the nullable transaction, the result carries two nullable strings for the
    /// order-generation status and the order numbers used.
    /// </summary>
    Task<(bool Success, string Message, PaymentTransaction? Transaction, string? OrderGenerationStatus, string? UsedOrderNumbers)> ProcessPaymentResponseAsync(string encryptedResponse);
    Task<(bool Success, string Status, string Message)> QueryTransactionStatusAsync(string orderId);
    Task<(bool Success, object? Details, string Message)> GetOrderDetailsAsync(string orderId);
}
