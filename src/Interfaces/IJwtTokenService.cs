/*
 * Declares issuing a JWT for a User and reading it back: validation, plus extraction of the user
 * id and role, both nullable.
 */
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;

namespace ObneVex.Interfaces;

public interface IJwtTokenService
{
    string GenerateToken(User user);
    bool ValidateToken(string token);
    Guid? GetUserIdFromToken(string token);
    string? GetUserRoleFromToken(string token);
}
