/*
 * Product DTOs for create, partial update and read. The read shape adds the discounted price,
 * timestamps and a per-batch inventory list.
 */
namespace DorveLia_Models.DTOs;

public class CreateProductDto
{
    public string Name { get; set; } = string.Empty;
    public string? Subtitle { get; set; }
    public string? Description { get; set; }
    public string? PackSize { get; set; }
    public string? ImageUrl { get; set; }
    /// <summary>
    /// Minimum order quantity as a plain int, so an omitted value arrives as 0.
    /// </summary>
    public int MOQ { get; set; }
    public int? MaxOrderQty { get; set; }
    public decimal Price { get; set; }
    public decimal? DiscountPercentage { get; set; }
    public string? DivisionCode { get; set; }
    public string? ProductCode { get; set; }
}

/// <summary>Only the fields given are changed.</summary>
public class UpdateProductDto
{
    public Guid ProductId { get; set; }
    public string? Name { get; set; }
    public string? Subtitle { get; set; }
    public string? Description { get; set; }
    public string? PackSize { get; set; }
    public string? ImageUrl { get; set; }
    /// <summary>
    /// Nullable here, unlike in the create shape, so an omitted value can be told apart from zero.
    /// </summary>
    public int? MOQ { get; set; }
    public int? MaxOrderQty { get; set; }
    public decimal? Price { get; set; }
    public decimal? DiscountPercentage { get; set; }
    public string? DivisionCode { get; set; }
    public string? ProductCode { get; set; }
}

public class ProductResponseDto
{
    public Guid ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Subtitle { get; set; }
    public string? Description { get; set; }
    public string? PackSize { get; set; }
    public string? ImageUrl { get; set; }
    public int MOQ { get; set; }
    public int? MaxOrderQty { get; set; }
    public decimal Price { get; set; }
    public decimal? DiscountPercentage { get; set; }
    /// <summary>
    /// DiscountedPrice exists only on this read shape and the entity. Neither input shape carries
    /// it, so the caller never sets it directly.
    /// </summary>
    public decimal? DiscountedPrice { get; set; }
    public string? DivisionCode { get; set; }
    public string? ProductCode { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    /// <summary>
    /// Nullable, so callers must handle a missing list as well as an empty one. Each entry pairs a
    /// batch number with a quantity, the same pair TmInventory stores as BatchNo and Qty.
    /// </summary>
    public List<ProductInventoryBatchDto>? Inventory { get; set; }
}

public class ProductInventoryBatchDto
{
    public string BatchNo { get; set; } = string.Empty;
    public int Qty { get; set; }
}
