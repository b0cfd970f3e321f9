/*
 * Checks the file and FTP services against the test FTP server. A base64 data URL is saved, read
 * back, turned into a URL and into base64, then deleted. A batch invoice download returns only the
 * files that exist. Each test takes its services from its own scope of the shared TestDatabase.
 */
using System.Text;
using ObneVex.Interfaces;
using Xunit;

namespace ObneVex.Tests;

[Collection("database")]
public class FileStorageTests
{
    private readonly TestDatabase _db;

    public FileStorageTests(TestDatabase db)
    {
        _db = db;
    }

    [Fact]
    public async Task A_document_is_saved_on_ftp_read_back_and_deleted()
    {
        using var scope = _db.NewScope();
        var files = scope.Get<IFileService>();
        var ftp = scope.Get<IFtpService>();
        var content = Encoding.UTF8.GetBytes("%PDF-1.4 licence");

        // The data URL carries the MIME type ahead of the base64 content. The returned path is the
        // folder, a slash, then a name ending in .pdf.
        var path = await files.SaveFileAsync("data:application/pdf;base64," + Convert.ToBase64String(content), "licence.pdf", "application/pdf", "documents");
        Assert.StartsWith("documents/", path);
        Assert.EndsWith(".pdf", path);
        // The FTP service takes the name without its folder prefix, with the folder passed on its
        // own.
        Assert.Equal(content, await ftp.DownloadFileAsync(path["documents/".Length..], "documents"));

        Assert.Equal("ftp://127.0.0.1:2121/" + path, files.GetFileUrl(path));
        // A null path gives a null URL rather than a bare server prefix.
        Assert.Null(files.GetFileUrl(null));
        Assert.Equal(Convert.ToBase64String(content), files.GetFileBase64(path));

        Assert.True(await files.DeleteFileAsync(path));
        Assert.Null(await ftp.DownloadFileAsync(path["documents/".Length..], "documents"));
        // After deletion the FTP download gives null, and the base64 read gives an empty string
        // rather than throwing.
        Assert.Equal("", files.GetFileBase64(path));
    }

    [Fact]
    public async Task Invoices_are_downloaded_only_where_they_exist()
    {
        using var scope = _db.NewScope();
        var ftp = scope.Get<IFtpService>();
        // GUID names keep these files apart from other tests and runs on the shared FTP server.
        var present = $"ORD-{Guid.NewGuid():N}.pdf";
        var missing = $"ORD-{Guid.NewGuid():N}.pdf";
        Assert.True(await ftp.UploadFileAsync(new byte[] { 1, 2, 3 }, present, "/Invoices"));

        // Only the uploaded file appears in the result. The missing name is left out of the
        // dictionary, not mapped to null.
        var invoices = await ftp.DownloadFilesAsync(new List<string> { present, missing }, "/Invoices");
        Assert.Equal(new byte[] { 1, 2, 3 }, Assert.Single(invoices, i => i.Key == present).Value);
        Assert.False(invoices.ContainsKey(missing));
        Assert.Null(await ftp.DownloadFileAsync(missing, "/Invoices"));

        Assert.True(await ftp.DeleteFileAsync(present, "/Invoices"));
    }
}
