/*
 * Each test creates its own domain through DomainAsync in the panel shared by the class, with a
 * random name and a fresh document root under panel.Dir, owned by the first user in the database,
 * inside a scope set to the system context. Most tests call FileController directly, built from a
 * scope, so the current user set on that scope decides access. The upload test goes over HTTP
 * instead, with a login and a CSRF token. The FTP test checks the account rows and then reads the
 * IIS configuration through ServerManager.
 */
using System.Net.Http.Json;
using Hangfire;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.Administration;
using SelneVex.Controllers;
using SelneVex.Data;
using SelneVex.Models;
using SelneVex.Services;

namespace SelneVex.Tests;

/// <summary>
/// An empty subclass of PanelFactory that this test class uses as its fixture type.
/// </summary>
public sealed class FileManagerPanel : PanelFactory;

/// <summary>
/// api/files upload and download through FileController, a folder copy through FileManagerService,
/// and FTP accounts through FtpService, each resolved from the panel's own container. In the IisState collection: the upload test reads
/// JobStorage.Current, which every panel start and DomainTests set.
/// </summary>
[Collection("IisState")]
public class FileManagerTests(FileManagerPanel panel) : IClassFixture<FileManagerPanel>
{
    /// <summary>
    /// Returns the scope with the domain; the caller owns it and disposes it. The document root is
    /// "&lt;panel.Dir&gt;/&lt;new GUID&gt;/www", so its parent is a folder that belongs to this
    /// domain alone. The name is "d" and 11 hex digits followed by ".test", such as
    /// "d1a2b3c4d5e6.test". First() throws when no user exists.
    /// </summary>
    private async Task<(IServiceScope sc, Domain domain)> DomainAsync()
    {
        var sc = panel.Services.CreateScope();
        sc.ServiceProvider.GetRequiredService<ICurrentUserService>().SetSystemContext();
        var db = sc.ServiceProvider.GetRequiredService<AppDbContext>();
        var root = Directory.CreateDirectory(Path.Combine(panel.Dir, Guid.NewGuid().ToString("N"), "www")).FullName;
        var domain = new Domain { Name = $"d{Guid.NewGuid():N}"[..12] + ".test", OwnerId = db.Users.First().Id, DocumentRoot = root, IsActive = true };
        db.Domains.Add(domain);
        await db.SaveChangesAsync();
        return (sc, domain);
    }

    /// <summary>
    /// The controller gets its services from the given scope, so the current user set on that scope
    /// applies to it.
    /// </summary>
    private static FileController Controller(IServiceScope sc) => ActivatorUtilities.CreateInstance<FileController>(sc.ServiceProvider);

    /// <summary>
    /// The form field is named "file", and the file's contents are the UTF-8 bytes of the text.
    /// </summary>
    private static FormFile Form(string name, string text)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        return new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", name);
    }

    /// <summary>
    /// Logs in, fetches a CSRF token and posts a multipart upload over HTTP. Then it looks in
    /// Hangfire's storage for a ScanAsync job whose first argument is the saved file's path, and
    /// finally downloads the file again.
    /// </summary>
    [Fact]
    public async Task Upload_ThenDownload_RoundTripsOverHttp_AndQueuesTheMalwareScan()
    {
        var (sc, domain) = await DomainAsync();
        using var _ = sc;
        var client = panel.CreateClient();
        (await panel.LoginAsync(client, "admin@localhost", "Admin@SelneVex1!")).EnsureSuccessStatusCode();
        var csrf = await client.GetFromJsonAsync<System.Text.Json.JsonElement>("/api/files/csrf");

        // As selnevex.js posts it: the form fields, the file, and the token in X-CSRF-TOKEN.
        var form = new MultipartFormDataContent
        {
            { new StringContent(domain.Id.ToString()), "domainId" },
            { new StringContent(""), "relativePath" },
            { new ByteArrayContent("hello world"u8.ToArray()), "file", "hello.txt" },
        };
        using var upload = new HttpRequestMessage(HttpMethod.Post, "/api/files/upload") { Content = form };
        upload.Headers.Add("X-CSRF-TOKEN", csrf.GetProperty("token").GetString());
        var uploaded = await client.SendAsync(upload);
        // On failure the response body becomes the assertion message.
        Assert.True(uploaded.IsSuccessStatusCode, await uploaded.Content.ReadAsStringAsync());
        var saved = Path.Combine(domain.DocumentRoot, "hello.txt");

        var monitor = JobStorage.Current.GetMonitoringApi();
        // Enqueued, processing and succeeded jobs are all searched, up to 500 of each, because a
        // worker may already have taken the job or finished it.
        var jobs = monitor.EnqueuedJobs("default", 0, 500).Select(j => j.Value.Job)
            .Concat(monitor.ProcessingJobs(0, 500).Select(j => j.Value.Job))
            .Concat(monitor.SucceededJobs(0, 500).Select(j => j.Value.Job));
        Assert.Contains(jobs, j => j?.Method.Name == nameof(MalwareScanService.ScanAsync) && (string)j.Args[0] == saved);

        Assert.Equal("hello world", await client.GetStringAsync($"/api/files/download?domainId={domain.Id}&path=hello.txt"));
    }

    [Fact]
    public async Task Download_OfAPathClimbingOutOfTheDocumentRoot_IsRefused()
    {
        var (sc, domain) = await DomainAsync();
        using var _ = sc;
        // The file goes into the domain's own parent folder, one level above the document root, so
        // "../secret.txt" resolves to a file that really exists.
        await File.WriteAllTextAsync(Path.Combine(domain.DocumentRoot, "..", "secret.txt"), "secret");

        Assert.IsType<BadRequestObjectResult>(await Controller(sc).Download(domain.Id, "../secret.txt"));
    }

    [Fact]
    public async Task Download_KeepsTheFileNameAsItIs()
    {
        var (sc, domain) = await DomainAsync();
        using var _ = sc;
        await File.WriteAllTextAsync(Path.Combine(domain.DocumentRoot, "my file&1.txt"), "x");

        // A name with a space and '&' comes back unchanged as the download name.
        var file = Assert.IsType<PhysicalFileResult>(await Controller(sc).Download(domain.Id, "my file&1.txt"));
        Assert.Equal("my file&1.txt", file.FileDownloadName);
    }

    [Fact]
    public async Task AnotherCustomersDomain_IsNotFound_ToDownloadOrUpload()
    {
        var (sc, domain) = await DomainAsync();
        using var _ = sc;
        await File.WriteAllTextAsync(Path.Combine(domain.DocumentRoot, "a.txt"), "a");
        using var other = panel.Services.CreateScope();
        // A Client whose id is not the domain's owner; because DomainAsync gives ownership to the
        // first user, this identity must be refused.
        other.ServiceProvider.GetRequiredService<ICurrentUserService>().SetFromClaims(new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity(
            [new(System.Security.Claims.ClaimTypes.NameIdentifier, "another-client"), new(System.Security.Claims.ClaimTypes.Role, "Client")], "test")));

        Assert.IsType<NotFoundResult>(await Controller(other).Download(domain.Id, "a.txt"));
        // Both actions answer NotFound rather than Forbidden, and the refused upload writes no
        // file.
        Assert.IsType<NotFoundResult>(await Controller(other).Upload(domain.Id, null, Form("b.txt", "b")));
        Assert.False(File.Exists(Path.Combine(domain.DocumentRoot, "b.txt")));
    }

    [Fact]
    public async Task CopyItem_OfAFolderIntoItsOwnSubfolder_CopiesItOnce()
    {
        var (sc, domain) = await DomainAsync();
        using var _ = sc;
        Directory.CreateDirectory(Path.Combine(domain.DocumentRoot, "site", "css"));
        await File.WriteAllTextAsync(Path.Combine(domain.DocumentRoot, "site", "index.html"), "x");

        // The destination lies inside the source folder. Copying once gives site/copy with
        // index.html and css only; a copy that walked into its own output would also produce
        // site/copy/copy.
        await sc.ServiceProvider.GetRequiredService<IFileManagerService>().CopyItemAsync(domain.DocumentRoot, "site", "site/copy");

        Assert.True(File.Exists(Path.Combine(domain.DocumentRoot, "site", "copy", "index.html")));
        Assert.Equal(["css"], Directory.GetDirectories(Path.Combine(domain.DocumentRoot, "site", "copy")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task Upload_OfABlockedExtension_IsRefused_AndNothingIsWritten()
    {
        var (sc, domain) = await DomainAsync();
        using var _ = sc;

        // The refusal's message names the blocked extension.
        var refused = Assert.IsType<BadRequestObjectResult>(await Controller(sc).Upload(domain.Id, null, Form("shell.php", "<?php echo 1;")));
        Assert.Contains(".php", refused.Value as string);
        Assert.False(File.Exists(Path.Combine(domain.DocumentRoot, "shell.php")));
    }

    [Fact]
    public async Task FtpAccount_CreateResetDelete_ReachesTheIisFtpSite()
    {
        var (sc, domain) = await DomainAsync();
        using var _ = sc;
        var ftp = sc.ServiceProvider.GetRequiredService<IFtpService>();
        var db = sc.ServiceProvider.GetRequiredService<AppDbContext>();
        var name = "u" + Guid.NewGuid().ToString("N")[..10];
        // A new ServerManager is made on each call so it reads the IIS configuration as it is now.
        // The result is null when the FTP site or the virtual directory /LocalUser/<name> is
        // missing.
        VirtualDirectory? Vdir() => new ServerManager().Sites["SelneVex FTP"]?.Applications["/"].VirtualDirectories["/LocalUser/" + name];

        // The password "short" is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => ftp.CreateAccountAsync(new FtpAccount { DomainId = domain.Id, Username = name }, "short"));

        await ftp.CreateAccountAsync(new FtpAccount { DomainId = domain.Id, Username = name, CanRead = true, CanWrite = true }, "Secret#Pass1");
        var account = Assert.Single(await ftp.GetAccountsAsync(domain.Id));
        Assert.Equal(domain.DocumentRoot, account.HomeDirectory);
        // The account's home folder and the IIS virtual directory both point at the document root.
        Assert.Equal(domain.DocumentRoot, Vdir()?.PhysicalPath);

        var pwd = await ftp.ResetPasswordAsync(account.Id);
        Assert.True(pwd.Length >= 16);
        // AsNoTracking reads the stored row, so the comparison sees the encrypted password that is
        // now in the database.
        Assert.NotEqual(account.PasswordEncrypted, (await db.FtpAccounts.AsNoTracking().SingleAsync(a => a.Id == account.Id)).PasswordEncrypted);

        await ftp.DeleteAccountAsync(account.Id);
        Assert.Empty(await ftp.GetAccountsAsync(domain.Id));
        // Deleting the account also removes its virtual directory from the FTP site.
        Assert.Null(Vdir());
    }
}
