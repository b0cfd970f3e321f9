/*
 * Checks a customer type and a city, queries the repository with the trimmed values, and maps each
 * returned user to a DTO whose address joins two address lines. Also passes the repository's city
 * list through. Each method returns a success flag, a message and the data, and the data is null
 * when validation fails.
 */
using DorveLia_DataAccess.Repositories;
using DorveLia_Models.DTOs;
using ObneVex.Interfaces;

namespace ObneVex.Services;

public class DmlCmlUserService : IDmlCmlUserService
{
    private readonly IDmlCmlUserRepository _dmlCmlUserRepository;

    public DmlCmlUserService(IDmlCmlUserRepository dmlCmlUserRepository)
    {
        _dmlCmlUserRepository = dmlCmlUserRepository;
    }

    public async Task<(bool Success, string Message, List<DmlCmlUserDto>? Data)> GetByCustomerTypeAndCityAsync(
        string customerType, string city)
    {
        // Whitespace-only input counts as missing. Customer type is checked first, so when both
        // inputs are blank only its message is returned.
        if (string.IsNullOrWhiteSpace(customerType))
        {
            return (false, "Customer type is required", null);
        }

        if (string.IsNullOrWhiteSpace(city))
        {
            return (false, "City is required", null);
        }

        var users = await _dmlCmlUserRepository.GetByCustomerTypeAndCityAsync(
            customerType.Trim(), city.Trim());

        var dtos = users.Select(u => new DmlCmlUserDto
        {
            EmailId = u.EmailId,
            MobileNo = u.MobileNo,
            DrName = u.DoctorName,
            DrAddress = CombineAddress(u.AddressLine1, u.AddressLine2),
            City = u.City,
            Pincode = u.Pincode,
            State = u.State,
            SapCode = u.SapCode,
            CustomerCode = u.CustomerCode
        }).ToList();

        return (true, "Users retrieved successfully", dtos);
    }

    /// <summary>
    /// This method does no validation and always reports success.
    /// </summary>
    public async Task<(bool Success, string Message, List<string>? Cities)> GetCitiesAsync()
    {
        var cities = await _dmlCmlUserRepository.GetCitiesAsync();
        return (true, "Cities retrieved successfully", cities.ToList());
    }

    private static string? CombineAddress(string? addressLine1, string? addressLine2)
    {
        // Each line is trimmed and blanks are dropped. For example, "12 Main St " and "  " give
        // "12 Main St", and two blank lines give null.
        var parts = new[] { addressLine1?.Trim(), addressLine2?.Trim() }
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList();
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }
}
