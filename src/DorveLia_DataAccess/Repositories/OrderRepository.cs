/*
 * Reads and changes orders. Every order query starts from Orders, which hides soft-deleted rows,
 * and often from OrdersWithDetails, which also loads the customer, the customer's sales executive
 * and the shipping address. BySalesExecutive keeps the orders of customers an executive created,
 * and Filter applies an OrderFilterDto; lists and paged results chain the two. Unpaid defines an
 * order still to be paid once, as an expression for SQL that CustomerRepository also uses;
 * IsUnpaid is the same test for lists held in memory. Approval, rejection and status updates save
 * at once, while AddAsync and UpdateAsync wait for SaveChangesAsync.
 */
using System.Linq.Expressions;
using DorveLia_DataAccess.Data;
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace DorveLia_DataAccess.Repositories;

public class OrderRepository : IOrderRepository
{
    private readonly ApplicationDbContext _context;

    public OrderRepository(ApplicationDbContext context)
    {
        _context = context;
    }

    private IQueryable<Order> Orders => _context.Orders.Where(o => !o.IsDeleted);

    /// <summary>Orders with their customer, the customer's sales executive and the shipping address.</summary>
    private IQueryable<Order> OrdersWithDetails => Orders
        .Include(o => o.User).ThenInclude(u => u!.CreatedBySalesExecutive)
        .Include(o => o.ShippingAddress);

    private static IQueryable<Order> BySalesExecutive(IQueryable<Order> query, Guid? salesExecutiveId)
    {
        // A null id returns the query unchanged, so the orders of every executive are kept.
        return salesExecutiveId.HasValue ? query.Where(o => o.User!.CreatedBySalesExecutiveId == salesExecutiveId) : query;
    }

    /// <summary>Orders still to be paid: payment pending and not rejected.</summary>
    internal static readonly Expression<Func<Order, bool>> Unpaid = o => o.PaymentStatus == "Pending" && o.ApprovalStatus != "Rejected";
    /// <summary>
    /// Compiled once, so dashboard lists filtered in memory use the very same test as the SQL
    /// queries.
    /// </summary>
    private static readonly Func<Order, bool> IsUnpaid = Unpaid.Compile();

    /// <summary>The filters of OrderFilterDto; state and city are the customer's billing ones, the dates the order date's.</summary>
    private static IQueryable<Order> Filter(IQueryable<Order> query, OrderFilterDto? filter)
    {
        // A null filter leaves the query as is; each other filter is added only when its value is
        // set.
        if (filter == null) return query;
        if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
        {
            // ILike matches case-insensitively on PostgreSQL; the term is trimmed and wrapped in
            // %, so it is found anywhere in the order number or the customer name.
            var pattern = $"%{filter.SearchTerm.Trim()}%";
            query = query.Where(o => EF.Functions.ILike(o.OrderNumber, pattern) || EF.Functions.ILike(o.User!.FullName ?? "", pattern));
        }
        if (!string.IsNullOrWhiteSpace(filter.PaymentStatus)) query = query.Where(o => o.PaymentStatus == filter.PaymentStatus);
        if (!string.IsNullOrWhiteSpace(filter.ApprovalStatus)) query = query.Where(o => o.ApprovalStatus == filter.ApprovalStatus);
        if (!string.IsNullOrWhiteSpace(filter.OrderStatus)) query = query.Where(o => o.OrderStatus == filter.OrderStatus);
        if (!string.IsNullOrWhiteSpace(filter.State)) query = query.Where(o => o.User!.BillingState == filter.State);
        if (!string.IsNullOrWhiteSpace(filter.City)) query = query.Where(o => o.User!.BillingCity == filter.City);
        // Time of day is dropped, so the range opens at midnight of StartDate.
        if (filter.StartDate.HasValue) query = query.Where(o => o.OrderDate >= filter.StartDate.Value.Date);
        // The end is exclusive at the next midnight, so an EndDate at 15:30 still takes in orders
        // until the end of that day.
        if (filter.EndDate.HasValue) query = query.Where(o => o.OrderDate < filter.EndDate.Value.Date.AddDays(1));
        return query;
    }

    public async Task<Order?> GetByIdAsync(Guid orderId)
    {
        return await Orders.FirstOrDefaultAsync(o => o.OrderId == orderId);
    }

    public async Task<Order?> GetOrderWithDetailsAsync(Guid orderId)
    {
        return await OrdersWithDetails.FirstOrDefaultAsync(o => o.OrderId == orderId);
    }

    public async Task<Order?> GetByOrderNumberAsync(string orderNumber)
    {
        // Order numbers are unique in the model, so at most one order matches.
        return await OrdersWithDetails.FirstOrDefaultAsync(o => o.OrderNumber == orderNumber);
    }

    public async Task<IEnumerable<Order>> GetOrdersByUserIdAsync(Guid userId)
    {
        return await OrdersWithDetails.Where(o => o.UserId == userId).OrderByDescending(o => o.OrderDate).ToListAsync();
    }

    public async Task<IEnumerable<Order>> GetPendingApprovalOrdersAsync(Guid? salesExecutiveId = null)
    {
        return await BySalesExecutive(OrdersWithDetails, salesExecutiveId)
            .Where(o => o.ApprovalStatus == "Pending")
            .OrderByDescending(o => o.OrderDate)
            .ToListAsync();
    }

    public async Task<IEnumerable<Order>> GetOldPendingApprovalOrdersAsync(int daysOld, Guid? salesExecutiveId = null)
    {
        // The cutoff is now minus daysOld; with 7, orders created 7 or more days ago count, oldest
        // first.
        var before = DateTime.UtcNow.AddDays(-daysOld);
        return await BySalesExecutive(OrdersWithDetails, salesExecutiveId)
            .Where(o => o.ApprovalStatus == "Pending" && o.CreatedAt <= before)
            .OrderBy(o => o.CreatedAt)
            .ToListAsync();
    }

    public async Task<IEnumerable<Order>> GetAllOrdersExcludingRejectedAsync(Guid? salesExecutiveId = null, OrderFilterDto? filter = null)
    {
        // Rejected orders are removed after the filter, so a filter asking for Rejected gives an
        // empty list.
        return await Filter(BySalesExecutive(OrdersWithDetails, salesExecutiveId), filter)
            .Where(o => o.ApprovalStatus != "Rejected")
            .OrderByDescending(o => o.OrderDate)
            .ToListAsync();
    }

    public async Task<(List<Order> Orders, int TotalCount, int AllOrdersCount, decimal TotalPendingAmount, int PendingPaymentsCount, int PaidPaymentsCount, int PendingApprovalCount)>
        GetPaginatedOrdersAsync(Guid? salesExecutiveId = null, OrderFilterDto? filter = null)
    {
        // The executive-scoped query without filters is kept apart because AllOrdersCount counts
        // it.
        var all = BySalesExecutive(OrdersWithDetails, salesExecutiveId);
        var filtered = Filter(all, filter);
        // Page numbers below 1 become 1. A missing filter or a page size of 0 or less gives 10,
        // since a null filter makes the comparison false.
        var pageNumber = Math.Max(1, filter?.PageNumber ?? 1);
        var pageSize = filter?.PageSize > 0 ? filter.PageSize : 10;

        // Page 2 with size 10 skips the 10 newest orders and takes the next 10.
        var orders = await filtered.OrderByDescending(o => o.OrderDate)
            .Skip((pageNumber - 1) * pageSize).Take(pageSize).ToListAsync();
        // The totals below cover every filtered order, not just the page. They run one query each
        // in turn, since a context runs one query at a time.
        var unpaid = filtered.Where(Unpaid);
        return (orders,
            await filtered.CountAsync(),
            await all.CountAsync(),
            await unpaid.SumAsync(o => o.PendingAmount),
            await unpaid.CountAsync(),
            await filtered.CountAsync(o => o.PaymentStatus == "Completed"),
            await filtered.CountAsync(o => o.ApprovalStatus == "Pending"));
    }

    public async Task<(int TotalOrders, int InProgressOrders, int DeliveredOrders, int PendingOrders, int ProcessingOrders, int ShippedOrders,
        decimal PendingPaymentAmount, decimal TotalPaidAmount, DateTime? LastOrderDate, DateTime? LastPaymentDate, decimal TotalSpent,
        string? RecentOrderNumber, DateTime? RecentOrderDate, int PendingApprovalOrders, int ApprovedOrders, int RejectedOrders)>
        GetDoctorDashboardStatsAsync(Guid doctorId, DateTime? startDate = null, DateTime? endDate = null)
    {
        // The two dates go through Filter as an OrderFilterDto, so the same whole-day rules apply;
        // the orders are then loaded and every figure is computed in memory.
        var orders = await Filter(Orders.Where(o => o.UserId == doctorId), new OrderFilterDto { StartDate = startDate, EndDate = endDate })
            .OrderByDescending(o => o.OrderDate)
            .ToListAsync();
        // The list is newest first, so its first order gives the recent number and date, which
        // also serve as LastOrderDate; with no orders both are null.
        var recent = orders.FirstOrDefault();
        // InProgressOrders counts Processing and Shipped. LastPaymentDate is the latest
        // PaymentDate, or null when none is set. TotalSpent leaves rejected orders out, while
        // TotalPaidAmount does not.
        return (orders.Count,
            orders.Count(o => o.OrderStatus is "Processing" or "Shipped"),
            orders.Count(o => o.OrderStatus == "Delivered"),
            orders.Count(o => o.OrderStatus == "Pending"),
            orders.Count(o => o.OrderStatus == "Processing"),
            orders.Count(o => o.OrderStatus == "Shipped"),
            orders.Where(IsUnpaid).Sum(o => o.PendingAmount),
            orders.Sum(o => o.PaidAmount),
            recent?.OrderDate,
            orders.Max(o => o.PaymentDate),
            orders.Where(o => o.ApprovalStatus != "Rejected").Sum(o => o.TotalAmount),
            recent?.OrderNumber,
            recent?.OrderDate,
            orders.Count(o => o.ApprovalStatus == "Pending"),
            orders.Count(o => o.ApprovalStatus == "Approved"),
            orders.Count(o => o.ApprovalStatus == "Rejected"));
    }

    public async Task<(int TotalOrders, int DeliveredOrders, int PendingOrders, int ProcessingOrders, int ShippedOrders,
        decimal PaymentReceived, decimal PaymentDue, decimal CurrentMonthRevenue, int CurrentMonthOrderCount,
        int LastMonthOrderCount, decimal LastMonthPaymentReceived, int OutstandingDays, IEnumerable<string> AvailableStates)>
        GetSalesDashboardStatsAsync(Guid salesExecutiveId, OrderFilterDto? filter = null)
    {
        // Rejected orders are left out before loading, so every figure below ignores them; the
        // states, by contrast, come from the executive's customers regardless of the filter.
        var orders = await Filter(BySalesExecutive(Orders, salesExecutiveId), filter)
            .Where(o => o.ApprovalStatus != "Rejected")
            .ToListAsync();
        var states = await _context.Users
            .Where(u => u.CreatedBySalesExecutiveId == salesExecutiveId && !u.IsDeleted && u.BillingState != null && u.BillingState != "")
            .Select(u => u.BillingState!).Distinct().OrderBy(s => s).ToListAsync();

        var now = DateTime.UtcNow;
        // Month bounds are in UTC; in January, AddMonths(-1) moves back into December of the year
        // before.
        var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var lastMonthStart = monthStart.AddMonths(-1);
        var thisMonth = orders.Where(o => o.OrderDate >= monthStart).ToList();
        // Among approved unpaid orders, the earliest approval date, or the creation date when
        // there is none, sets OutstandingDays; with no such order it stays null and the figure is
        // 0.
        var oldestUnpaid = orders.Where(o => IsUnpaid(o) && o.ApprovalStatus == "Approved")
            .Min(o => (DateTime?)(o.ApprovedDate ?? o.CreatedAt));

        // PaymentReceived adds the PaidAmount of all loaded orders. Last month's amount keeps only
        // payment dates from the first of last month up to the first of this one, so an order
        // without a payment date falls out. Outstanding days are cut to whole days, so 3.9 gives
        // 3.
        return (orders.Count,
            orders.Count(o => o.OrderStatus == "Delivered"),
            orders.Count(o => o.OrderStatus == "Pending"),
            orders.Count(o => o.OrderStatus == "Processing"),
            orders.Count(o => o.OrderStatus == "Shipped"),
            orders.Sum(o => o.PaidAmount),
            orders.Where(IsUnpaid).Sum(o => o.PendingAmount),
            thisMonth.Sum(o => o.TotalAmount),
            thisMonth.Count,
            orders.Count(o => o.OrderDate >= lastMonthStart && o.OrderDate < monthStart),
            orders.Where(o => o.PaymentDate >= lastMonthStart && o.PaymentDate < monthStart).Sum(o => o.PaidAmount),
            oldestUnpaid.HasValue ? (int)(now - oldestUnpaid.Value).TotalDays : 0,
            states);
    }

    public async Task<IEnumerable<string>> GetCitiesByStateForSalesExecutiveAsync(Guid salesExecutiveId, string state)
    {
        // The state matches in any case; cities that are null or empty are dropped, and the rest
        // are made distinct and sorted.
        return await _context.Users
            .Where(u => u.CreatedBySalesExecutiveId == salesExecutiveId && !u.IsDeleted
                && u.BillingState != null && u.BillingState.ToLower() == state.ToLower()
                && u.BillingCity != null && u.BillingCity != "")
            .Select(u => u.BillingCity!).Distinct().OrderBy(c => c).ToListAsync();
    }

    public async Task<Dictionary<Guid, bool>> GetDoctorsFirstOrderStatusesAsync(List<Guid> doctorIds)
    {
        // One query: the ids go into an IN list, and each user with at least one order that is not
        // rejected comes back once.
        var withOrders = await Orders.Where(o => doctorIds.Contains(o.UserId) && o.ApprovalStatus != "Rejected")
            .Select(o => o.UserId).Distinct().ToListAsync();
        // Each distinct requested id gets an entry, false when it had no such order; Distinct
        // keeps a repeated id from breaking ToDictionary.
        return doctorIds.Distinct().ToDictionary(id => id, id => withOrders.Contains(id));
    }

    public async Task<Dictionary<Guid, decimal>> GetDoctorsOutstandingPaymentsAsync(List<Guid> doctorIds)
    {
        // Grouped and summed in the database; doctors without unpaid orders are absent rather than
        // mapped to 0.
        return await Orders.Where(o => doctorIds.Contains(o.UserId)).Where(Unpaid)
            .GroupBy(o => o.UserId)
            .ToDictionaryAsync(g => g.Key, g => g.Sum(o => o.PendingAmount));
    }

    public async Task<string> GenerateOrderNumberAsync(string? divisionCode)
    {
        // A null or blank code gives ORD; otherwise the code is trimmed and upper-cased.
        var prefix = string.IsNullOrWhiteSpace(divisionCode) ? "ORD" : divisionCode.Trim().ToUpperInvariant();
        // PostgreSQL's nextval hands each caller a new number, even concurrent callers. A number
        // once taken is used up even if the order is never saved. The column is named Value
        // because SqlQueryRaw reads a scalar from a column of that name.
        var next = await _context.Database
            .SqlQueryRaw<long>($"SELECT nextval('\"{ApplicationDbContext.OrderNumberSequence}\"') AS \"Value\"")
            .SingleAsync();
        // D6 pads to six digits: the code " gen " and the number 42 give GEN-000042; numbers past
        // 999999 simply get longer.
        return $"{prefix}-{next:D6}";
    }

    public async Task<bool> HasPendingPaymentsAsync(Guid userId, Guid excludeOrderId)
    {
        return await Orders.Where(o => o.UserId == userId && o.OrderId != excludeOrderId).AnyAsync(Unpaid);
    }

    public async Task AddAsync(Order order)
    {
        await _context.Orders.AddAsync(order);
    }

    public Task UpdateAsync(Order order)
    {
        // Update marks all columns of the order modified; the write waits for SaveChangesAsync.
        _context.Orders.Update(order);
        return Task.CompletedTask;
    }

    public async Task<bool> ApproveOrderAsync(Guid orderId, Guid approvedBy)
    {
        // Only a pending order can be approved. A Pending order status moves on to Processing, and
        // any other status stays. The save also writes whatever else is pending on this context.
        var order = await Orders.FirstOrDefaultAsync(o => o.OrderId == orderId && o.ApprovalStatus == "Pending");
        if (order == null) return false;

        order.ApprovalStatus = "Approved";
        order.ApprovedBy = approvedBy;
        order.ApprovedDate = DateTime.UtcNow;
        if (order.OrderStatus == "Pending") order.OrderStatus = "Processing";
        order.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();
        return true;
    }

    public async Task<bool> RejectOrderAsync(Guid orderId, Guid rejectedBy, string rejectionReason)
    {
        // Same pending rule as approval; the order status is left as it is.
        var order = await Orders.FirstOrDefaultAsync(o => o.OrderId == orderId && o.ApprovalStatus == "Pending");
        if (order == null) return false;

        order.ApprovalStatus = "Rejected";
        order.RejectedBy = rejectedBy;
        order.RejectionReason = rejectionReason;
        order.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();
        return true;
    }

    public async Task<bool> UpdateOrderStatusAsync(Guid orderId, string orderStatus)
    {
        var order = await GetByIdAsync(orderId);
        if (order == null) return false;

        order.OrderStatus = orderStatus;
        order.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();
        return true;
    }

    /// <summary>A completed (or paid) payment settles the whole order on the given date, else today.</summary>
    public async Task<bool> UpdatePaymentStatusAsync(Guid orderId, string paymentStatus, string? paymentId = null, DateTime? paymentDate = null)
    {
        var order = await GetByIdAsync(orderId);
        if (order == null) return false;

        order.PaymentStatus = paymentStatus;
        order.PaymentId = paymentId ?? order.PaymentId;
        // Completed and Paid match in any case, and with a total of 500, PaidAmount becomes 500
        // and PendingAmount 0. Other statuses change only the status and the payment id, and a
        // null paymentId keeps the one stored.
        if (paymentStatus.Equals("Completed", StringComparison.OrdinalIgnoreCase) || paymentStatus.Equals("Paid", StringComparison.OrdinalIgnoreCase))
        {
            order.PaidAmount = order.TotalAmount;
            order.PendingAmount = 0;
            order.PaymentDate = paymentDate ?? DateTime.UtcNow;
        }
        order.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();
        return true;
    }

    public async Task<bool> UpdateDeliveryStatusAsync(Guid orderId, string orderStatus, string? lrNumber, DateTime? deliveryDate)
    {
        var order = await GetByIdAsync(orderId);
        if (order == null) return false;

        // A null lrNumber clears the stored one, and a missing delivery date becomes now.
        order.OrderStatus = orderStatus;
        order.LRNumber = lrNumber;
        order.DeliveryDate = deliveryDate ?? DateTime.UtcNow;
        order.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();
        return true;
    }

    public async Task SaveChangesAsync()
    {
        await _context.SaveChangesAsync();
    }
}
