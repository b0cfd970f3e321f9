/*
 * Declares one read that returns the states as response DTOs, with a Success flag and message.
 */
using DorveLia_Models.DTOs;

namespace ObneVex.Interfaces;

public interface IStateService
{
    Task<(bool Success, string Message, IEnumerable<StateResponseDto>? States)> GetAllStatesAsync();
}
