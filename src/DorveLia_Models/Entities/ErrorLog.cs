/*
 * Entity row for one logged error: its source and message, an optional stack trace and details,
 * the user involved if any, and the time.
 */
namespace DorveLia_Models.Entities;

public class ErrorLog
{
    public int Id { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? StackTrace { get; set; }
    public string? Details { get; set; }
    public Guid? UserId { get; set; }
    public DateTime CreatedAt { get; set; }
}
