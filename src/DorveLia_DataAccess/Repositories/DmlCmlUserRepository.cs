/*
 * Reads DmlCmlUser rows of one customer type in one city, and the list of cities in use.
 */
using DorveLia_DataAccess.Data;
using DorveLia_Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace DorveLia_DataAccess.Repositories;

public class DmlCmlUserRepository : IDmlCmlUserRepository
{
    private readonly ApplicationDbContext _context;

    public DmlCmlUserRepository(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<IEnumerable<DmlCmlUser>> GetByCustomerTypeAndCityAsync(string customerType, string city)
    {
        // Type and city are lowered on both sides, so case does not matter; rows without a city
        // never match.
        return await _context.DmlCmlUsers
            .Where(u => u.CustomerType.ToLower() == customerType.ToLower() && u.City != null && u.City.ToLower() == city.ToLower())
            .OrderBy(u => u.DoctorName)
            .ToListAsync();
    }

    public async Task<IEnumerable<string>> GetCitiesAsync()
    {
        // Null and empty cities are dropped, duplicates removed and the rest sorted.
        return await _context.DmlCmlUsers
            .Where(u => u.City != null && u.City != "")
            .Select(u => u.City!)
            .Distinct()
            .OrderBy(c => c)
            .ToListAsync();
    }
}
