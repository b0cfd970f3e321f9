/*
 * Returns every CfaMaster row of the injected context sorted by CfaName, with no filter; an empty
 * table gives an empty list.
 */
using DorveLia_DataAccess.Data;
using DorveLia_Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace DorveLia_DataAccess.Repositories;

public class CfaMasterRepository : ICfaMasterRepository
{
    private readonly ApplicationDbContext _context;

    public CfaMasterRepository(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<IEnumerable<CfaMaster>> GetAllCfaMastersAsync()
    {
        return await _context.CfaMasters.OrderBy(c => c.CfaName).ToListAsync();
    }
}
