/*
 * Reads and writes products through EF Core, hiding soft-deleted rows from every read. AddAsync,
 * UpdateAsync and SoftDeleteAsync only stage changes on the shared context, and nothing reaches
 * the database until SaveChangesAsync runs.
 */
using DorveLia_DataAccess.Data;
using DorveLia_Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace DorveLia_DataAccess.Repositories;

public class ProductRepository : IProductRepository
{
    private readonly ApplicationDbContext _context;

    public ProductRepository(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<Product?> GetByIdAsync(Guid productId)
    {
        return await _context.Products.FirstOrDefaultAsync(p => p.ProductId == productId && !p.IsDeleted);
    }

    public async Task<IEnumerable<Product>> GetAllAsync()
    {
        return await _context.Products.Where(p => !p.IsDeleted).OrderBy(p => p.Name).ToListAsync();
    }

    /// <summary>
    /// Loads all undeleted products and the inventory rows for the given employee codes, then pairs
    /// them in memory by ProductCode. Each product's list keeps the BatchNo order, and a product
    /// with no match gets an empty list.
    /// </summary>
    public async Task<IEnumerable<(Product Product, List<TmInventory> Inventories)>> GetProductsWithInventoryAsync(List<string> empCodes)
    {
        var products = await GetAllAsync();
        var inventories = await _context.TmInventories
            .Where(i => empCodes.Contains(i.EmpCode))
            .OrderBy(i => i.BatchNo)
            .ToListAsync();

        return products
            .Select(p => (p, inventories.Where(i => i.ProductCode == p.ProductCode).ToList()))
            .ToList();
    }

    public async Task AddAsync(Product product)
    {
        await _context.Products.AddAsync(product);
    }

    public Task UpdateAsync(Product product)
    {
        _context.Products.Update(product);
        return Task.CompletedTask;
    }

    public async Task SoftDeleteAsync(Guid productId)
    {
        // FindAsync looks up by key without the IsDeleted filter. An unknown id changes nothing
        // and raises no error.
        var product = await _context.Products.FindAsync(productId);
        if (product != null)
        {
            product.IsDeleted = true;
            product.UpdatedAt = DateTime.UtcNow;
        }
    }

    public async Task SaveChangesAsync()
    {
        await _context.SaveChangesAsync();
    }
}
