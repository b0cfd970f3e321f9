/*
 * Implements the contract with BCrypt, which generates a salt and embeds it in the returned hash.
 */
namespace ObneVex.Helpers;

public class PasswordHasher : IPasswordHasher
{
    public string HashPassword(string password)
    {
        return BCrypt.Net.BCrypt.HashPassword(password);
    }
}
