/*
 * One line of a user's cart: the product and quantity, plus the product's price and discount
 * copied in when CartService adds the line.
 */
namespace DorveLia_Models.Entities;

public class Cart
{
    public Guid CartId { get; set; }
    public Guid UserId { get; set; }
    public Guid ProductId { get; set; }
    public Product? Product { get; set; }
    public int Quantity { get; set; }
    public decimal Price { get; set; }
    public decimal? DiscountPercentage { get; set; }
    public decimal? DiscountedPrice { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
