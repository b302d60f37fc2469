using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using SelneVex.Services;

namespace SelneVex.Tests;

/// <summary>The panel as Program.cs starts it, with its data files in a temp folder.</summary>
public class PanelFactory : WebApplicationFactory<Program>
{
    public readonly string Dir = Directory.CreateTempSubdirectory("selnevex-panel-").FullName;

    /// <summary>Extra settings on top of the data paths (e.g. Panel:CaptchaEnabled).</summary>
    protected virtual IEnumerable<(string Key, string Value)> Settings => [("Panel:CaptchaEnabled", "false")];

    protected override void ConfigureWebHost(IWebHostBuilder b)
    {
        b.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={Path.Combine(Dir, "panel.db")}");
        b.UseSetting("Hangfire:StoragePath", Path.Combine(Dir, "hangfire.db"));
        b.UseSetting("Security:EncryptionKeyPath", Path.Combine(Dir, "encryption.key"));
        b.UseSetting("License:TokenStoragePath", Path.Combine(Dir, "license.dat"));
        foreach (var (key, value) in Settings) b.UseSetting(key, value);
    }

    /// <summary>POSTs api/auth/login as the login page does, with a captcha token sealed by the panel's EncryptionService.</summary>
    public async Task<HttpResponseMessage> LoginAsync(HttpClient client, string email, string password, string answer = "7")
    {
        using var sc = Services.CreateScope();
        var token = sc.ServiceProvider.GetRequiredService<EncryptionService>().Encrypt($"7|{DateTime.UtcNow.AddMinutes(2).Ticks}");
        return await client.PostAsJsonAsync("/api/auth/login", new { email, password, captchaToken = token, captchaAnswer = answer });
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        try { Directory.Delete(Dir, true); } catch { }
    }
}
