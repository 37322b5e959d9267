using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using GizmoV3.Plugin.FenmeNo.Services.Connector;
using Microsoft.AspNetCore.Builder;

namespace GizmoV3.Plugin.FenmeNo.Tests;

/// <summary>
/// The example host on Kestrel with the connector's options file, connected to the FenmeNo cloud
/// stand-in's gateway, which relays requests as the FenmeNo service sends them.
/// </summary>
[Collection(nameof(HostCollection))]
public sealed class ConnectorRelayTests
{
    private const string Token = "stand-in-device-token-0123456789abcdef";

    [Fact]
    public async Task GatewayRequestsAreRelayedToTheHostWithinTheConfiguredScope()
    {
        // Port 0 lets the cloud take any free port; the same server id, device id and token go
        // into the options file below.
        await using var cloud = FenmeNoCloud.Program.Build(["--Urls=http://127.0.0.1:0", "--Gateway:ServerId=club-1",
            "--Gateway:DeviceId=device-1", "--Gateway:DeviceToken=" + Token]);
        await cloud.StartAsync();
        var gateway = new HttpClient { BaseAddress = new Uri(cloud.Urls.First()) };
        // The listener is disposed on return, which frees the port again for Kestrel to bind.
        var port = FreePort();
        // The options file is written before the host starts, and the finally block deletes it so
        // later tests in the collection do not find it.
        await File.WriteAllTextAsync(ConnectorHostedService.OptionsPath, $$$"""
            {"Enabled":true,"GatewayUrl":"ws://127.0.0.1:{{{new Uri(cloud.Urls.First()).Port}}}/v1/connect","AllowInsecureLoopbackGateway":true,
             "ServerId":"club-1","DeviceId":"device-1","DeviceToken":"{{{Token}}}","BranchIds":[1],"GizmoBaseUrl":"http://127.0.0.1:{{{port}}}/",
             "OperatorUsername":"admin","OperatorPassword":"admin",
             "Reports":[{"Name":"reports.audience.host-count","BranchId":1,"Parameters":{"branchId":1}}]}
            """);
        try
        {
            await using var host = new HostFixture();
            host.UseKestrel(port);
            host.StartServer();

            async Task<JsonElement> Relay(object request)
            {
                // A 503 is retried every 100 ms for at most 101 attempts, about 10 seconds; any
                // other status, or the last 503, is returned as parsed JSON.
                for (var attempt = 0; ; attempt++)
                {
                    using var response = await gateway.PostAsJsonAsync("/gateway/requests", request);
                    if (response.StatusCode != HttpStatusCode.ServiceUnavailable || attempt == 100)
                        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
                    await Task.Delay(100);
                }
            }

            var manifest = await Relay(new { op = "manifest", branchId = 1, payload = new { } });
            Assert.Equal(200, manifest.GetProperty("status").GetInt32());
            Assert.Equal("GizmoV3.Plugin.FenmeNo", manifest.GetProperty("data").GetProperty("name").GetString());

            var identity = (await Relay(new { op = "identity", branchId = 1, payload = new { userId = 1 } })).GetProperty("data");
            // The identity fields must come in exactly this order; alice is user 1 in the example
            // data.
            Assert.Equal(["id", "username", "guid", "registrationDate", "isDeleted", "isDisabled", "isGuest"], identity.EnumerateObject().Select(p => p.Name));
            Assert.Equal("alice", identity.GetProperty("username").GetString());

            // The catalog gives the plug-in version and only the reports named in the options
            // file.
            var catalog = (await Relay(new { op = "sql.catalog", branchId = 1, payload = new { } })).GetProperty("data");
            Assert.Equal("1.0.0", catalog.GetProperty("plugin").GetString());
            Assert.Equal("reports.audience.host-count", Assert.Single(catalog.GetProperty("queries").EnumerateArray()).GetProperty("name").GetString());

            // A configured report gives 501 native_error; branch 2 is outside BranchIds [1];
            // restart is refused as an operation; a deadline already past gives 504.
            foreach (var (request, status, code) in new (object, int, string)[]
            {
                (new { op = "sql.query", branchId = 1, payload = new { name = "reports.audience.host-count" } }, 501, "native_error"),
                (new { op = "manifest", branchId = 2, payload = new { } }, 403, "branch_forbidden"),
                (new { op = "restart", branchId = 1, payload = new { } }, 403, "operation_forbidden"),
                (new { op = "manifest", branchId = 1, deadlineUtc = "2000-01-01T00:00:00Z", payload = new { } }, 504, "deadline_exceeded"),
            })
            {
                var refused = await Relay(request);
                Assert.Equal((status, code), (refused.GetProperty("status").GetInt32(), refused.GetProperty("error").GetProperty("code").GetString()));
            }
        }
        finally
        {
            File.Delete(ConnectorHostedService.OptionsPath);
        }
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
