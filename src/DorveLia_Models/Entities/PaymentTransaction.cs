/*
 * Entity row for one payment through the CCAvenue gateway. It holds the amount, the gateway's
 * order, tracking and bank reference ids, the status, and the raw response.
 */
namespace DorveLia_Models.Entities;

public class PaymentTransaction
{
    public Guid TransactionId { get; set; }
    public Guid UserId { get; set; }
    public decimal Amount { get; set; }
    public string CcAvenueOrderId { get; set; } = string.Empty;
    public string? CcAvenueTrackingId { get; set; }
    public string? CcAvenueBankRefNo { get; set; }
    /// <summary>
    /// A new object starts with the status "Pending".
    /// </summary>
    public string PaymentStatus { get; set; } = "Pending";
    public string? PaymentId { get; set; }
    public string? PaymentMethod { get; set; }
    public string? ResponseDump { get; set; }
    public DateTime TransactionDate { get; set; }
    public DateTime CreatedAt { get; set; }
}
