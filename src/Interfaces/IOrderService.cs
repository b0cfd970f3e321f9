/*
 * Declares the order lifecycle: placing an order for a user and reading orders by id or number
 * within a user's scope. It also covers approving or rejecting pending orders, updating order and
 * payment status, filtered listing and paging, doctor dashboard stats, invoices and CSV imports.
 * Most methods return a Success flag and message. The invoice method instead returns nullable
 * bytes, a file name and a content type.
 */
using Microsoft.AspNetCore.Http;
using DorveLia_Models.DTOs;

namespace ObneVex.Interfaces;

public interface IOrderService
{
    Task<(bool Success, string Message, OrderResponseDto? Order)> PlaceOrderAsync(Guid userId, PlaceOrderDto dto);
    /// <summary>
    /// Both single-order lookups take the requesting user id along with the order key.
    /// </summary>
    Task<(bool Success, string Message, OrderResponseDto? Order)> GetOrderByIdAsync(Guid orderId, Guid userId);
    Task<(bool Success, string Message, OrderResponseDto? Order)> GetOrderByNumberAsync(string orderNumber, Guid userId);
    Task<(bool Success, string Message, List<OrderResponseDto>? Orders)> GetUserOrdersAsync(Guid userId);
    Task<(bool Success, string Message, List<OrderResponseDto>? Orders)> GetPendingApprovalOrdersAsync(Guid? salesExecutiveId = null);
    /// <summary>
    /// daysOld sets the age threshold for pending orders. salesExecutiveId is optional here, as it
    /// is in the other listing methods.
    /// </summary>
    Task<(bool Success, string Message, List<OrderResponseDto>? Orders)> GetOldPendingApprovalOrdersAsync(int daysOld, Guid? salesExecutiveId = null);
    Task<(bool Success, string Message)> ApproveOrderAsync(Guid orderId, Guid approvedBy);
    Task<(bool Success, string Message)> RejectOrderAsync(Guid orderId, Guid rejectedBy, string rejectionReason);
    Task<(bool Success, string Message)> UpdateOrderStatusAsync(Guid orderId, string orderStatus);
    Task<(bool Success, string Message)> UpdatePaymentStatusAsync(Guid orderId, string paymentStatus, string? paymentId = null);
    /// <summary>
    /// Both parameters default to null. The paginated variant below wraps the same DTOs in a
    /// PaginatedResultDto.
    /// </summary>
    Task<(bool Success, string Message, List<OrderResponseDto>? Orders)> GetAllOrdersExcludingRejectedAsync(
        Guid? salesExecutiveId = null, 
        OrderFilterDto? filter = null);
    Task<(bool Success, string Message, PaginatedResultDto<OrderResponseDto>? Orders)> GetPaginatedOrdersAsync(
        Guid? salesExecutiveId = null,
        OrderFilterDto? filter = null);
    /// <summary>
    /// The date range is optional, and both ends default to null.
    /// </summary>
    Task<(bool Success, string Message, DoctorDashboardDto? Dashboard)> GetDoctorDashboardStatsAsync(
        Guid doctorId, 
        string userName,
        DateTime? startDate = null,
        DateTime? endDate = null);
    /// <summary>
    /// Generate invoice PDF for an order
    /// </summary>
    Task<(byte[]? FileBytes, string? FileName, string? ContentType)> GetOrderInvoiceAsync(Guid orderId);
    /// <summary>
    /// Both CSV imports read from a caller-supplied stream and take the admin user's id.
    /// </summary>
    Task<(bool Success, string Message)> ImportPaymentsFromCsvAsync(Stream fileStream, Guid adminUserId);
    Task<(bool Success, string Message)> ImportDeliveriesFromCsvAsync(Stream fileStream, Guid adminUserId);
    Task<(bool Success, string Message)> UpdateOrderQuantitiesAsync(UpdateQuantityRequest request);
}
