/*
 * Looks up one shipping address by its id.
 */
using DorveLia_Models.Entities;

namespace DorveLia_DataAccess.Repositories;

public interface IShippingAddressRepository
{
    Task<ShippingAddress?> GetByIdAsync(Guid addressId);
}
