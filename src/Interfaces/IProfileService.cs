/*
 * Declares reading a user's profile and updating their personal and company information. It also
 * covers managing that user's shipping addresses, including choosing a default. Each method
 * returns a Success flag and message.
 */
using Microsoft.AspNetCore.Http;
using DorveLia_Models.DTOs;

namespace ObneVex.Interfaces;

public interface IProfileService
{
    Task<(bool Success, string Message, ProfileResponseDto? Profile)> GetUserProfileAsync(Guid userId);
    Task<(bool Success, string Message)> UpdatePersonalInfoAsync(Guid userId, UpdatePersonalInfoDto dto);
    Task<(bool Success, string Message)> UpdateCompanyInfoAsync(Guid userId, UpdateCompanyInfoDto dto);
    Task<(bool Success, string Message, List<ShippingAddressDto>? Addresses)> GetShippingAddressesAsync(Guid userId);
    /// <summary>
    /// Add returns the new ShippingAddressDto, while update and delete return only a flag and
    /// message.
    /// </summary>
    Task<(bool Success, string Message, ShippingAddressDto? Address)> AddShippingAddressAsync(Guid userId, AddShippingAddressDto dto);
    Task<(bool Success, string Message)> UpdateShippingAddressAsync(Guid userId, UpdateShippingAddressDto dto);
    Task<(bool Success, string Message)> DeleteShippingAddressAsync(Guid userId, Guid addressId);
    /// <summary>
    /// Unlike the overload above, this one takes no user id, only the address id.
    /// </summary>
    Task<(bool Success, string Message)> DeleteShippingAddressAsync(Guid addressId); // For admin/populistuser
    /// <summary>
    /// Takes both the user id and the address id to choose which address becomes the default.
    /// </summary>
    Task<(bool Success, string Message)> SetDefaultAddressAsync(Guid userId, Guid addressId);
}
