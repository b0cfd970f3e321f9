using DorveLia_DataAccess.Data;
using DorveLia_Models.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace DorveLia_DataAccess.ErrorLogging;

/// <summary>
/// Stores each error as a row of ErrorLogs. It writes through a context of its own, so that
/// changes that failed in the caller's context are not saved with it, and it never throws.
/// </summary>
public class ErrorLogger : IErrorLogger
{
    private readonly DbContextOptions<ApplicationDbContext> _options;
    private readonly ILogger<ErrorLogger> _logger;

    public ErrorLogger(DbContextOptions<ApplicationDbContext> options, ILogger<ErrorLogger> logger)
    {
        _options = options;
        _logger = logger;
    }

    public async Task LogErrorAsync(Exception exception, string source, string? details = null, Guid? userId = null)
    {
        try
        {
            await using var context = new ApplicationDbContext(_options);
            context.ErrorLogs.Add(new ErrorLog
            {
                Source = source,
                Message = exception.Message,
                StackTrace = exception.StackTrace,
                Details = details,
                UserId = userId,
                CreatedAt = DateTime.UtcNow
            });
            await context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not store the error of {Source}: {Message}", source, exception.Message);
        }
    }
}
