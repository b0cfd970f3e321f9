/*
 * Declares byte-array FTP transfers. Files are addressed by name, with an optional remote folder
 * that defaults to an empty string.
 */
namespace ObneVex.Interfaces;

public interface IFtpService
{
    Task<bool> UploadFileAsync(byte[] fileContent, string fileName, string remoteFolder = "");
    /// <summary>
    /// The download result is nullable, whereas upload and delete report a bool.
    /// </summary>
    Task<byte[]?> DownloadFileAsync(string fileName, string remoteFolder = "");
    Task<Dictionary<string, byte[]>> DownloadFilesAsync(List<string> fileNames, string remoteFolder = "");
    Task<bool> DeleteFileAsync(string fileName, string remoteFolder = "");
}
