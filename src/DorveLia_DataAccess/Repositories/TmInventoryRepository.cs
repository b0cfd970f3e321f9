/*
 * Finds an inventory row by employee code, product code and batch number, and stages updates to
 * it. UpdateAsync only marks the entity modified, so SaveChangesAsync must follow for the change
 * to reach the database.
 */
using DorveLia_DataAccess.Data;
using DorveLia_Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace DorveLia_DataAccess.Repositories;

public class TmInventoryRepository : ITmInventoryRepository
{
    private readonly ApplicationDbContext _context;

    public TmInventoryRepository(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<TmInventory?> GetInventoryByBatchAsync(string empCode, string productCode, string batchNo)
    {
        return await _context.TmInventories.FirstOrDefaultAsync(i =>
            i.EmpCode == empCode && i.ProductCode == productCode && i.BatchNo == batchNo);
    }

    public Task UpdateAsync(TmInventory inventory)
    {
        _context.TmInventories.Update(inventory);
        return Task.CompletedTask;
    }

    public async Task SaveChangesAsync()
    {
        await _context.SaveChangesAsync();
    }
}
