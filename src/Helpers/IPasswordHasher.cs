/*
 * Contract for turning a plain password into a hash string for storage.
 */
namespace ObneVex.Helpers;

public interface IPasswordHasher
{
    string HashPassword(string password);
}
