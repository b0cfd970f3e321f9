using DorveLia_Models.Entities;

namespace DorveLia_DataAccess.Repositories;

public interface ICartRepository
{
    Task<IEnumerable<Cart>> GetCartItemsByUserIdAsync(Guid userId);
    Task ClearCartAsync(Guid userId);
}
