/*
 * Entity row for one of a user's shipping addresses, linked to User by UserId. Besides the default
 * flag it has IsActive, which is true on a new object.
 */
namespace DorveLia_Models.Entities;

public class ShippingAddress
{
    public Guid AddressId { get; set; }
    public Guid UserId { get; set; }
    public User? User { get; set; }
    public string? Street { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? StateCode { get; set; }
    public string? Pincode { get; set; }
    public string? GstNumber { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
