/*
 * Reads and changes the Cart rows of the context. AddAsync and RemoveAsync only stage changes,
 * which SaveChangesAsync writes. ClearCartAsync saves at once, which also writes anything else
 * pending on the same context.
 */
using DorveLia_DataAccess.Data;
using DorveLia_Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace DorveLia_DataAccess.Repositories;

public class CartRepository : ICartRepository
{
    private readonly ApplicationDbContext _context;

    public CartRepository(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<IEnumerable<Cart>> GetCartItemsByUserIdAsync(Guid userId)
    {
        // Each line comes with its Product loaded, oldest line first.
        return await _context.Carts
            .Include(c => c.Product)
            .Where(c => c.UserId == userId)
            .OrderBy(c => c.CreatedAt)
            .ToListAsync();
    }

    public async Task ClearCartAsync(Guid userId)
    {
        // The lines are loaded before removal; for an empty cart nothing is removed, but the save
        // still runs.
        var lines = await _context.Carts.Where(c => c.UserId == userId).ToListAsync();
        _context.Carts.RemoveRange(lines);
        await _context.SaveChangesAsync();
    }

    public async Task<Cart?> GetByIdAsync(Guid cartId)
    {
        return await _context.Carts.Include(c => c.Product).FirstOrDefaultAsync(c => c.CartId == cartId);
    }

    public async Task AddAsync(Cart cart)
    {
        await _context.Carts.AddAsync(cart);
    }

    public Task RemoveAsync(Cart cart)
    {
        _context.Carts.Remove(cart);
        return Task.CompletedTask;
    }

    public async Task SaveChangesAsync()
    {
        await _context.SaveChangesAsync();
    }
}
