/*
 * Stores uploaded or base64-encoded documents on FTP through IFtpService under fresh GUID names,
 * and turns stored paths back into deletions, ftp URLs or base64 content. Both save overloads
 * reduce their input to a byte array and hand it to StoreAsync, which picks the name and uploads.
 * Split reverses the folder/name join that StoreAsync builds, so the other methods can pass
 * IFtpService the separate pieces it expects.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using ObneVex.Interfaces;

namespace ObneVex.Services
{
    /// <summary>
    /// Customer and order documents on FTP. A saved file gets a new unique name that keeps the
    /// original extension; the path returned is "folder/name" ("name" alone without a folder),
    /// and that path is what DeleteFileAsync, GetFileUrl and GetFileBase64 take.
    /// </summary>
    public class FileService : IFileService
    {
        private readonly IFtpService _ftpService;
        private readonly IConfiguration _configuration;

        public FileService(IFtpService ftpService, IConfiguration configuration)
        {
            _ftpService = ftpService;
            _configuration = configuration;
        }

        public async Task<string> SaveFileAsync(IFormFile file, string folder = "")
        {
            using var content = new MemoryStream();
            // The whole upload is buffered in memory before it is sent, because IFtpService takes
            // a byte array.
            await file.CopyToAsync(content);
            return await StoreAsync(content.ToArray(), file.FileName, folder);
        }

        public async Task<string> SaveFileAsync(string base64String, string fileName, string fileType, string folder = "")
        {
            // A data URL ("data:application/pdf;base64,....") carries the content after its comma.
            var data = base64String.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                ? base64String[(base64String.IndexOf(',') + 1)..]
                : base64String;
            // Convert.FromBase64String throws FormatException on text that isn't valid base64, and
            // that exception reaches the caller.
            return await StoreAsync(Convert.FromBase64String(data), fileName, folder);
        }

        public async Task<bool> DeleteFileAsync(string filePath)
        {
            var (folder, name) = Split(filePath);
            return await _ftpService.DeleteFileAsync(name, folder);
        }

        public string? GetFileUrl(string? filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return null;
            var settings = _configuration.GetSection("FtpSettings");
            // A missing or non-numeric FtpSettings:Port falls back to 21, the standard FTP port.
            var port = int.TryParse(settings["Port"], out var value) ? value : 21;
            // Leading slashes are dropped so the path is joined to the host just once, and Uri
            // leaves port 21 out of the URL because it is the ftp default.
            return new UriBuilder(Uri.UriSchemeFtp, settings["Host"], port, filePath.TrimStart('/')).Uri.AbsoluteUri;
        }

        public string GetFileBase64(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return string.Empty;
            var (folder, name) = Split(filePath);
            var bytes = _ftpService.DownloadFileAsync(name, folder).GetAwaiter().GetResult();
            return bytes == null ? string.Empty : Convert.ToBase64String(bytes);
        }

        private async Task<string> StoreAsync(byte[] content, string fileName, string folder)
        {
            // The GUID in "N" form is 32 hex digits with no hyphens, and the original extension is
            // added, so "scan.PDF" gives a 32-digit name ending in ".PDF" and two uploads with the
            // same file name get different names.
            var name = Guid.NewGuid().ToString("N") + Path.GetExtension(fileName);
            folder = folder.Trim('/');
            if (!await _ftpService.UploadFileAsync(content, name, folder))
                throw new IOException($"Could not store {fileName} on FTP");
            return folder.Length == 0 ? name : $"{folder}/{name}";
        }

        private static (string Folder, string Name) Split(string filePath)
        {
            // The path is cut at the last slash, so "a/b/c.pdf" gives ("a/b", "c.pdf") and "c.pdf"
            // gives ("", "c.pdf").
            var slash = filePath.LastIndexOf('/');
            return slash < 0 ? ("", filePath) : (filePath[..slash], filePath[(slash + 1)..]);
        }
    }
}
