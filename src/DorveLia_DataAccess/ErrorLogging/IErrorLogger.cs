namespace DorveLia_DataAccess.ErrorLogging; public interface IErrorLogger { Task LogErrorAsync(Exception ex, string source, string? details = null, Guid? userId = null); }
