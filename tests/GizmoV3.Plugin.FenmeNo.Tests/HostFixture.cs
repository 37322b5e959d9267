using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace GizmoV3.Plugin.FenmeNo.Tests;

/// <summary>
/// The example host with the plug-in, on a fresh data folder and the example seed.
/// </summary>
public class HostFixture : WebApplicationFactory<Program>
{
    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("fenmeno-host-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
        => builder.UseEnvironment("Production").UseSetting("DataDirectory", DataDirectory)
            // Without the example integration of appsettings.json: no webhook module runs here.
            .UseSetting("Integrations:0:TypeGuid", "");

    public HttpClient Operator() => As("Basic", "admin:admin");

    public HttpClient As(string scheme, string credentials)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(scheme,
            scheme == "Basic" ? Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)) : credentials);
        return client;
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        try { Directory.Delete(DataDirectory, true); } catch (IOException) { }
    }
}

[CollectionDefinition(nameof(HostCollection))]
public sealed class HostCollection : ICollectionFixture<HostFixture>;
