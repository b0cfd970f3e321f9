/*
 * Finds an employee's inventory batch by product code and batch number, then updates and saves it.
 */
using DorveLia_Models.Entities;

namespace DorveLia_DataAccess.Repositories;

public interface ITmInventoryRepository
{
    Task<TmInventory?> GetInventoryByBatchAsync(string empCode, string productCode, string batchNo);
    Task UpdateAsync(TmInventory inventory);
    Task SaveChangesAsync();
}
