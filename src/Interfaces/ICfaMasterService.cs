/*
 * Declares one read that returns all CfaMaster records as response DTOs, with a Success flag and
 * message.
 */
using DorveLia_Models.DTOs;

namespace ObneVex.Interfaces;

public interface ICfaMasterService
{
    Task<(bool Success, string Message, IEnumerable<CfaMasterResponseDto>? CfaMasters)> GetAllCfaMastersAsync();
}
