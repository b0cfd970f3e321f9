/*
 * Contract for storing an exception with its source, details and user.
 */
namespace DorveLia_DataAccess.ErrorLogging;

public interface IErrorLogger
{
    Task LogErrorAsync(Exception exception, string source, string? details = null, Guid? userId = null);
}
