/*
 * Profile access for a user: reading the profile and checking an email against other users. It
 * updates personal and company fields, and lists, adds, changes and deletes shipping addresses,
 * one of which can be set as the default.
 */
using DorveLia_Models.Entities;

namespace DorveLia_DataAccess.Repositories;

public interface IProfileRepository
{
    Task<User?> GetUserProfileByIdAsync(Guid userId);
    Task<bool> EmailExistsForOtherUserAsync(string email, Guid userId);
    Task<bool> UpdatePersonalInfoAsync(Guid userId, string? fullName, string email, string? mobileNumber);
    Task<bool> UpdateCompanyInfoAsync(Guid userId, string? companyName, string? drugLicenseNumber, string? cinNumber,
        string? billingStreet, string? billingCity, string? billingState, string? billingPincode);
    Task<IEnumerable<ShippingAddress>> GetUserShippingAddressesAsync(Guid userId);
    Task<ShippingAddress> AddShippingAddressAsync(ShippingAddress address);
    Task<bool> UpdateShippingAddressAsync(ShippingAddress address);
    /// <summary>Deletes the address; with a userId only when it belongs to that user.</summary>
    Task<bool> DeleteShippingAddressAsync(Guid addressId, Guid? userId = null);
    Task<bool> SetDefaultAddressAsync(Guid addressId, Guid userId);
}
