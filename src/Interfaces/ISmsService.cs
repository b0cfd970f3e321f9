/*
 * Declares SMS sends for OTPs, order confirmations and payment receipts, each reporting success as
 * a bool.
 */
namespace ObneVex.Interfaces;

public interface ISmsService
{
    Task<bool> SendOtpSmsAsync(string mobileNumber, string otpCode);
    /// <summary>
    /// Takes an extra contact number besides the order number and amount.
    /// </summary>
    Task<bool> SendOrderConfirmationSmsAsync(string mobileNumber, string orderNumber, decimal amount, string contactNumber);
    Task<bool> SendPaymentReceivedSmsAsync(string mobileNumber, decimal amount, string orderNumber);
}
