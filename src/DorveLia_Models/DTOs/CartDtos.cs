/*
 * Request and response shapes for the cart. The two requests carry a product or cart line id with
 * a quantity, and the response lists item lines with their prices together with totals for the
 * whole cart.
 */
namespace DorveLia_Models.DTOs;

public class AddToCartDto
{
    public Guid ProductId { get; set; }
    public int Quantity { get; set; }
}

public class UpdateCartDto
{
    public Guid CartId { get; set; }
    public int Quantity { get; set; }
}

public class CartItemDto
{
    public Guid CartId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
    public int MOQ { get; set; }
    public int Quantity { get; set; }
    public decimal Price { get; set; }
    public decimal? DiscountPercentage { get; set; }
    public decimal? DiscountedPrice { get; set; }
    /// <summary>
    /// TotalPrice and the cart totals are plain settable values, and nothing in these types
    /// computes them.
    /// </summary>
    public decimal TotalPrice { get; set; }
}

public class CartDetailsDto
{
    public List<CartItemDto> Items { get; set; } = new();
    public int TotalItems { get; set; }
    public decimal SubTotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TotalAmount { get; set; }
}
