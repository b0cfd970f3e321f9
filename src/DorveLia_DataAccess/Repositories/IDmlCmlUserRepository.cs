/*
 * Lookups of DmlCmlUser rows by customer type and city, plus their cities.
 */
using DorveLia_Models.Entities;

namespace DorveLia_DataAccess.Repositories;

public interface IDmlCmlUserRepository
{
    Task<IEnumerable<DmlCmlUser>> GetByCustomerTypeAndCityAsync(string customerType, string city);
    Task<IEnumerable<string>> GetCitiesAsync();
}
