/*
 * Order access for the services: lookups by id, number or user, and approval queues. It also
 * offers filtered and paged lists with totals, dashboard figures for a doctor and for a sales
 * executive, per-doctor summaries, order numbers and status changes. An optional salesExecutiveId
 * narrows results to orders of customers that executive created. OrderFilterDto adds search,
 * status, place and date filters.
 */
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;

namespace DorveLia_DataAccess.Repositories;

public interface IOrderRepository
{
    Task<Order?> GetByIdAsync(Guid orderId);
    Task<Order?> GetOrderWithDetailsAsync(Guid orderId);
    Task<Order?> GetByOrderNumberAsync(string orderNumber);
    Task<IEnumerable<Order>> GetOrdersByUserIdAsync(Guid userId);
    Task<IEnumerable<Order>> GetPendingApprovalOrdersAsync(Guid? salesExecutiveId = null);
    Task<IEnumerable<Order>> GetOldPendingApprovalOrdersAsync(int daysOld, Guid? salesExecutiveId = null);
    Task<IEnumerable<Order>> GetAllOrdersExcludingRejectedAsync(Guid? salesExecutiveId = null, OrderFilterDto? filter = null);
    /// <summary>
    /// Besides the page, the tuple carries the filtered count, the count without filters, and
    /// payment and approval totals of the filtered orders.
    /// </summary>
    Task<(List<Order> Orders, int TotalCount, int AllOrdersCount, decimal TotalPendingAmount, int PendingPaymentsCount, int PaidPaymentsCount, int PendingApprovalCount)>
        GetPaginatedOrdersAsync(Guid? salesExecutiveId = null, OrderFilterDto? filter = null);
    Task<(int TotalOrders, int InProgressOrders, int DeliveredOrders, int PendingOrders, int ProcessingOrders, int ShippedOrders,
        decimal PendingPaymentAmount, decimal TotalPaidAmount, DateTime? LastOrderDate, DateTime? LastPaymentDate, decimal TotalSpent,
        string? RecentOrderNumber, DateTime? RecentOrderDate, int PendingApprovalOrders, int ApprovedOrders, int RejectedOrders)>
        GetDoctorDashboardStatsAsync(Guid doctorId, DateTime? startDate = null, DateTime? endDate = null);
    Task<(int TotalOrders, int DeliveredOrders, int PendingOrders, int ProcessingOrders, int ShippedOrders,
        decimal PaymentReceived, decimal PaymentDue, decimal CurrentMonthRevenue, int CurrentMonthOrderCount,
        int LastMonthOrderCount, decimal LastMonthPaymentReceived, int OutstandingDays, IEnumerable<string> AvailableStates)>
        GetSalesDashboardStatsAsync(Guid salesExecutiveId, OrderFilterDto? filter = null);
    Task<IEnumerable<string>> GetCitiesByStateForSalesExecutiveAsync(Guid salesExecutiveId, string state);
    /// <summary>
    /// Each given id maps to whether it has any order that was not rejected.
    /// </summary>
    Task<Dictionary<Guid, bool>> GetDoctorsFirstOrderStatusesAsync(List<Guid> doctorIds);
    /// <summary>
    /// Only doctors with unpaid orders appear, each mapped to the amount still pending.
    /// </summary>
    Task<Dictionary<Guid, decimal>> GetDoctorsOutstandingPaymentsAsync(List<Guid> doctorIds);
    /// <summary>A new order number: the division code (or ORD), a dash and a number that only grows.</summary>
    Task<string> GenerateOrderNumberAsync(string? divisionCode);
    /// <summary>Whether the user has an unpaid, not rejected order other than the given one.</summary>
    Task<bool> HasPendingPaymentsAsync(Guid userId, Guid excludeOrderId);
    Task AddAsync(Order order);
    Task UpdateAsync(Order order);
    /// <summary>
    /// The approve, reject and update methods return false when the order is missing or deleted;
    /// approve and reject also return false when the order is no longer pending.
    /// </summary>
    Task<bool> ApproveOrderAsync(Guid orderId, Guid approvedBy);
    Task<bool> RejectOrderAsync(Guid orderId, Guid rejectedBy, string rejectionReason);
    Task<bool> UpdateOrderStatusAsync(Guid orderId, string orderStatus);
    Task<bool> UpdatePaymentStatusAsync(Guid orderId, string paymentStatus, string? paymentId = null, DateTime? paymentDate = null);
    /// <summary>
    /// A null delivery date means now.
    /// </summary>
    Task<bool> UpdateDeliveryStatusAsync(Guid orderId, string orderStatus, string? lrNumber, DateTime? deliveryDate);
    Task SaveChangesAsync();
}
