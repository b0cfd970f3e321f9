/*
 * Looks up one shipping address by id and returns null when it is missing or marked inactive,
 * whoever owns it.
 */
using DorveLia_DataAccess.Data;
using DorveLia_Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace DorveLia_DataAccess.Repositories;

public class ShippingAddressRepository : IShippingAddressRepository
{
    private readonly ApplicationDbContext _context;

    public ShippingAddressRepository(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<ShippingAddress?> GetByIdAsync(Guid addressId)
    {
        return await _context.ShippingAddresses.FirstOrDefaultAsync(a => a.AddressId == addressId && a.IsActive);
    }
}
