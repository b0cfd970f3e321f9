/*
 * Uploads, downloads, checks and deletes files on one FTP server with FluentFTP's AsyncFtpClient.
 * Each public method builds an absolute remote path with RemotePath, opens a fresh connection
 * through ConnectAsync and disposes it when the call ends; DownloadFilesAsync reuses that one
 * connection for all its names. Exceptions, including connection failures rethrown by
 * ConnectAsync, are caught in the public methods, logged with the path or folder, and turned into
 * the method's failure value.
 */
using FluentFTP;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ObneVex.Interfaces;

namespace ObneVex.Services
{
    /// <summary>
    /// Files on the FTP server of FtpSettings (Host, Port, Username, Password), one connection per
    /// call. A remote folder is taken from the server's root ("/Invoices" and "Invoices" are the
    /// same). Failures are logged and reported as false, null or a missing entry.
    /// </summary>
    public class FtpService : IFtpService
    {
        private readonly IConfiguration _configuration;
        private readonly ILogger<FtpService> _logger;

        public FtpService(IConfiguration configuration, ILogger<FtpService> logger)
        {
            _configuration = configuration;
            _logger = logger;
        }

        public async Task<bool> UploadFileAsync(byte[] fileContent, string fileName, string remoteFolder = "")
        {
            var path = RemotePath(fileName, remoteFolder);
            try
            {
                // The await using disposes the client and closes the connection on both success
                // and failure.
                await using var client = await ConnectAsync();
                // Overwrite replaces an existing file at the same path, and createRemoteDir makes
                // a missing folder first, so the first upload into a new folder still succeeds.
                var status = await client.UploadBytes(fileContent, path, FtpRemoteExists.Overwrite, createRemoteDir: true);
                return status == FtpStatus.Success;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FTP upload of {Path} failed", path);
                return false;
            }
        }

        public async Task<byte[]?> DownloadFileAsync(string fileName, string remoteFolder = "")
        {
            var path = RemotePath(fileName, remoteFolder);
            try
            {
                await using var client = await ConnectAsync();
                return await DownloadIfExistsAsync(client, path);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FTP download of {Path} failed", path);
                return null;
            }
        }

        public async Task<Dictionary<string, byte[]>> DownloadFilesAsync(List<string> fileNames, string remoteFolder = "")
        {
            var files = new Dictionary<string, byte[]>();
            // An empty list returns at once without connecting to the server.
            if (fileNames.Count == 0) return files;
            try
            {
                await using var client = await ConnectAsync();
                // Distinct keeps a repeated name from being downloaded twice; a name whose file is
                // missing is left out of the result rather than mapped to null.
                foreach (var fileName in fileNames.Distinct())
                {
                    var bytes = await DownloadIfExistsAsync(client, RemotePath(fileName, remoteFolder));
                    if (bytes != null) files[fileName] = bytes;
                }
            }
            catch (Exception ex)
            {
                // Files fetched before the failure stay in the returned dictionary, so the caller
                // can receive a partial result.
                _logger.LogError(ex, "FTP download from {Folder} failed", remoteFolder);
            }
            return files;
        }

        public async Task<bool> DeleteFileAsync(string fileName, string remoteFolder = "")
        {
            var path = RemotePath(fileName, remoteFolder);
            try
            {
                await using var client = await ConnectAsync();
                // A missing file reports false without logging an error.
                if (!await client.FileExists(path)) return false;
                await client.DeleteFile(path);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FTP delete of {Path} failed", path);
                return false;
            }
        }

        private async Task<AsyncFtpClient> ConnectAsync()
        {
            var settings = _configuration.GetSection("FtpSettings");
            var client = new AsyncFtpClient(settings["Host"], settings["Username"], settings["Password"], int.TryParse(settings["Port"], out var port) ? port : 21);
            try
            {
                await client.Connect();
                return client;
            }
            catch
            {
                // The client is disposed here because the caller never receives it when Connect
                // throws; the exception then goes on to the caller's catch.
                await client.DisposeAsync();
                throw;
            }
        }

        private static async Task<byte[]?> DownloadIfExistsAsync(AsyncFtpClient client, string path)
        {
            return await client.FileExists(path) ? await client.DownloadBytes(path, CancellationToken.None) : null;
        }

        private static string RemotePath(string fileName, string remoteFolder)
        {
            // Slashes around the folder are trimmed and one leading slash is added, so folder
            // "/Invoices/" with file "a.pdf" gives "/Invoices/a.pdf", and an empty folder gives
            // "/a.pdf".
            var folder = remoteFolder.Trim('/');
            return folder.Length == 0 ? "/" + fileName : $"/{folder}/{fileName}";
        }
    }
}
