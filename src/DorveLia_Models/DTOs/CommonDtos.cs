/*
 * Shared transport shapes: a page of results with paging figures and order-list counts, and a
 * base64 file payload.
 */
namespace DorveLia_Models.DTOs;

public class PaginatedResultDto<T>
{
    public List<T> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// Rounds up, so 25 items at page size 10 give 3 pages. A page size of 0 or less gives 0
    /// instead of dividing by zero.
    /// </summary>
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling(TotalCount / (double)PageSize) : 0;

    // Order list counts
    public int AllOrdersCount { get; set; }
    public decimal TotalPendingAmount { get; set; }
    public int PendingPaymentsCount { get; set; }
    public int PaidPaymentsCount { get; set; }
    public int PendingApprovalCount { get; set; }
}

/// <summary>A file sent as base64, optionally with a data-URL prefix.</summary>
public class FileUploadDto
{
    public string? FileName { get; set; }
    public string? FileType { get; set; }
    public string? FileData { get; set; }
}
