/*
 * Lists all states from the database, sorted by name, as StateResponseDto items and returns them
 * with a success flag and a message. Failures are logged through IErrorLogger and reported as
 * false with a null list.
 */
using DorveLia_DataAccess.Data;
using DorveLia_DataAccess.ErrorLogging;
using DorveLia_Models.DTOs;
using Microsoft.EntityFrameworkCore;
using ObneVex.Interfaces;

namespace ObneVex.Services
{
    public class StateService : IStateService
    {
        private readonly ApplicationDbContext _context;
        private readonly IErrorLogger _errorLogger;

        public StateService(ApplicationDbContext context, IErrorLogger errorLogger)
        {
            _context = context;
            _errorLogger = errorLogger;
        }

        public async Task<(bool Success, string Message, IEnumerable<StateResponseDto>? States)> GetAllStatesAsync()
        {
            try
            {
                // The Select projection runs inside the query, so only the three columns are read
                // and no entities are tracked.
                var states = await _context.States
                    .OrderBy(s => s.StateName)
                    .Select(s => new StateResponseDto
                    {
                        StateId = s.StateId,
                        StateName = s.StateName,
                        StateCode = s.StateCode
                    })
                    .ToListAsync();
                return (true, "States retrieved successfully", states);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetAllStatesAsync");
                return (false, "An error occurred while retrieving states", null);
            }
        }
    }
}
