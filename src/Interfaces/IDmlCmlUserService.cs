/*
 * Declares a lookup of DmlCml users by customer type, with an optional null city filter, and a
 * list of cities.
 */
using DorveLia_Models.DTOs;

namespace ObneVex.Interfaces;

public interface IDmlCmlUserService
{
    Task<(bool Success, string Message, List<DmlCmlUserDto>? Data)> GetByCustomerTypeAndCityAsync(string customerType, string? city);
    Task<(bool Success, string Message, List<string>? Cities)> GetCitiesAsync();
}
