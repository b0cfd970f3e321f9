/*
 * Read access to the whole list of CfaMaster records.
 */
using DorveLia_Models.Entities;

namespace DorveLia_DataAccess.Repositories;

public interface ICfaMasterRepository
{
    Task<IEnumerable<CfaMaster>> GetAllCfaMastersAsync();
}
