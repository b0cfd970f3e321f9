using Microsoft.AspNetCore.Http;

namespace ObneVex.Interfaces;

public interface IFileService
{
    /// <summary>
    /// Save file from IFormFile (FTP only)
    /// </summary>
    /// <param name="file">The file to save</param>
    /// <param name="folder">Subfolder/path on FTP (e.g., "documents")</param>
    /// <returns>File path/URL</returns>
    Task<string> SaveFileAsync(IFormFile file, string folder = "");
    
    /// <summary>
    /// Save file from Base64 string (FTP only)
    /// </summary>
    /// <param name="base64String">Base64 encoded file content</param>
    /// <param name="fileName">Original file name</param>
    /// <param name="fileType">File MIME type (optional, will be detected from extension)</param>
    /// <param name="folder">Subfolder/path on FTP (e.g., "documents")</param>
    /// <returns>File path/URL</returns>
    Task<string> SaveFileAsync(string base64String, string fileName, string fileType, string folder = "");
    
    /// <summary>
    /// Delete existing file from FTP
    /// </summary>
    Task<bool> DeleteFileAsync(string filePath);
    
    /// <summary>
    /// Get file URL/path (returns FTP URL)
    /// </summary>
    string? GetFileUrl(string? filePath);
    
    /// <summary>
    /// Get file as base64 string (downloads from FTP)
    /// </summary>
    string GetFileBase64(string filePath);
}
