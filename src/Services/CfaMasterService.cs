/*
 * Fetches CFA master records from the injected repository and maps each into a response DTO with
 * id, code, name, contact details and timestamps. Results come back as a success flag, message and
 * data tuple rather than thrown exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorveLia_DataAccess.Repositories;
using DorveLia_Models.DTOs;
using ObneVex.Interfaces;
using DorveLia_DataAccess.ErrorLogging;

namespace ObneVex.Services
{
    public class CfaMasterService : ICfaMasterService
    {
        private readonly ICfaMasterRepository _cfaMasterRepository;
        private readonly IErrorLogger _errorLogger;
        public CfaMasterService(ICfaMasterRepository cfaMasterRepository, IErrorLogger errorLogger)
        {
            _cfaMasterRepository = cfaMasterRepository;
            _errorLogger = errorLogger;
        }
        public async Task<(bool Success, string Message, IEnumerable<CfaMasterResponseDto>? CfaMasters)> GetAllCfaMastersAsync()
        {
            try
            {
                var cfaMasters = await _cfaMasterRepository.GetAllCfaMastersAsync();
                // Select is deferred, so the DTO copying runs when the caller enumerates the
                // result.
                var result = cfaMasters.Select(c => new CfaMasterResponseDto
                {
                    CfaId = c.CfaId,
                    CfaCode = c.CfaCode,
                    CfaName = c.CfaName,
                    CfaEmailId = c.CfaEmailId,
                    CfaMobNo = c.CfaMobNo,
                    CreatedAt = c.CreatedAt,
                    UpdatedAt = c.UpdatedAt
                });
                return (true, "CFA masters retrieved successfully", result);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, nameof(GetAllCfaMastersAsync));
                // Failure returns null data, so callers must check Success before reading
                // CfaMasters.
                return (false, "An error occurred while retrieving CFA masters", null);
            }
        }
    }
}
