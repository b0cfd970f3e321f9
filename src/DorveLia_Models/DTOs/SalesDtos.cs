/*
 * Sales-executive DTOs. They cover the list entry for an approved doctor, the send-and-verify
 * exchange for an order OTP, an order placed on a customer's behalf, and dashboard figures with a
 * monthly performance block.
 */
namespace DorveLia_Models.DTOs;

public class ApprovedDoctorDto
{
    public Guid UserId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string MobileNumber { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? CompanyName { get; set; }
    public string? CINNumber { get; set; }
    public string? Division { get; set; }
    public string? CustomerCode { get; set; }
    public DateTime? ApprovalActionDate { get; set; }
    public bool IsDoctorsFirstOrder { get; set; }
    public decimal OutstandingPayment { get; set; }
    public bool AllDocumentsAreUploadedOrNot { get; set; }
    public bool IsDrugLicenceExpire { get; set; }
    public ShippingAddressDto? DefaultShippingAddress { get; set; }
}

public class SendOrderOtpResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Carries only a masked mobile number. The validity is given both as a count of seconds and as
    /// an absolute time.
    /// </summary>
    public string? MaskedMobileNumber { get; set; }
    public int ExpirySeconds { get; set; }
    public DateTime? ExpiresAt { get; set; }
}

public class VerifyOrderOtpDto
{
    /// <summary>
    /// CustomerId names the customer the OTP is checked for. The code is a string, so leading zeros
    /// are kept.
    /// </summary>
    public Guid CustomerId { get; set; }
    public string OtpCode { get; set; } = string.Empty;
}

public class VerifyOrderOtpResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public Guid? VerificationToken { get; set; }
}

public class PlaceOrderOnBehalfDto
{
    public Guid CustomerId { get; set; }
    public Guid? ShippingAddressId { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public string? OrderFulFillBy { get; set; }
    /// <summary>
    /// Starts as an empty list, so an order sent without items deserialises to an empty list rather
    /// than null.
    /// </summary>
    public List<SalesOrderItemDto> OrderItems { get; set; } = new();
}

/// <summary>An order line as the sales executive sends it.</summary>
public class SalesOrderItemDto : OrderItemDto
{
}

public class SalesDashboardDto
{
    public int TotalOrders { get; set; }
    public int DeliveredOrders { get; set; }
    public int PendingOrders { get; set; }
    public decimal PaymentReceived { get; set; }
    public decimal PaymentDue { get; set; }
    public decimal DeliveryPercentage { get; set; }
    public decimal PendingPercentage { get; set; }
    public decimal ChangeFromLastMonth { get; set; }
    public decimal PaymentChangeFromLastMonth { get; set; }
    public int OutstandingDays { get; set; }
    /// <summary>
    /// Starts empty, as do the two nested blocks below, so a dashboard filled without data still
    /// serialises every section.
    /// </summary>
    public List<string> States { get; set; } = new();
    public OrderStatusSummaryDto OrderStatusSummary { get; set; } = new();
    public MonthlyPerformanceDto MonthlyPerformance { get; set; } = new();
}

public class MonthlyPerformanceDto
{
    public decimal Revenue { get; set; }
    public decimal AverageOrderValue { get; set; }
    public decimal ConversionRate { get; set; }
    public int OrderCount { get; set; }
}
