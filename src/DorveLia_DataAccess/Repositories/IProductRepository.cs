using DorveLia_Models.Entities;

namespace DorveLia_DataAccess.Repositories;

public interface IProductRepository
{
    Task<Product?> GetByIdAsync(Guid productId);
    Task<IEnumerable<Product>> GetAllAsync();
    /// <summary>Every product, with the inventory batches that these employees hold of it.</summary>
    Task<IEnumerable<(Product Product, List<TmInventory> Inventories)>> GetProductsWithInventoryAsync(List<string> empCodes);
    Task AddAsync(Product product);
    Task UpdateAsync(Product product);
    Task SoftDeleteAsync(Guid productId);
    Task SaveChangesAsync();
}
