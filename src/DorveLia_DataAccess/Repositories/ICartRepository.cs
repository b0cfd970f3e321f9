/*
 * Cart access: a user's lines, one line by id, add, remove, clear, and save.
 */
using DorveLia_Models.Entities;

namespace DorveLia_DataAccess.Repositories;

public interface ICartRepository
{
    Task<IEnumerable<Cart>> GetCartItemsByUserIdAsync(Guid userId);
    Task ClearCartAsync(Guid userId);
    Task<Cart?> GetByIdAsync(Guid cartId);
    Task AddAsync(Cart cart);
    Task RemoveAsync(Cart cart);
    Task SaveChangesAsync();
}
