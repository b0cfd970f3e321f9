/*
 * Declares the cart operations for a user. Each returns a Success flag and message. Add, update
 * and details also return a nullable DTO, and the count method returns an int.
 */
using DorveLia_Models.DTOs;

namespace ObneVex.Interfaces;

public interface ICartService
{
    Task<(bool Success, string Message, CartItemDto? CartItem)> AddToCartAsync(Guid userId, AddToCartDto dto);
    /// <summary>
    /// Removal is addressed by a cart id, passed alongside the user id.
    /// </summary>
    Task<(bool Success, string Message)> RemoveFromCartAsync(Guid userId, Guid cartId);
    Task<(bool Success, string Message, CartDetailsDto? CartDetails)> GetCartDetailsAsync(Guid userId);
    Task<(bool Success, string Message, CartItemDto? CartItem)> UpdateCartItemAsync(Guid userId, UpdateCartDto dto);
    Task<(bool Success, string Message)> ClearCartAsync(Guid userId);
    Task<(bool Success, string Message, int Count)> GetCartItemCountAsync(Guid userId);
}
