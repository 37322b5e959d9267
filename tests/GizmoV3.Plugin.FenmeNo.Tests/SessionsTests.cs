/*
 * Reads the open sessions of branch 1 over HTTP and checks that each seeded user appears with the
 * expected remaining-time state. It also checks that the endpoint requires both a branch id and
 * credentials.
 */
using System.Net;
using System.Text.Json;

namespace GizmoV3.Plugin.FenmeNo.Tests;

[Collection(nameof(HostCollection))]
public sealed class SessionsTests(HostFixture host)
{
    [Fact]
    public async Task RemainingListsOpenSessionsOfTheBranchWithTheirStates()
    {
        using var response = await host.Operator().GetAsync("/api/fenmeno/sessions/remaining?branchId=1");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Sessions are keyed by user id. The minutes element is kept raw because it is read as a
        // number only for the user whose state is value.
        var sessions = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("sessions")
            .EnumerateArray().ToDictionary(s => s.GetProperty("userId").GetInt32(), s => (State: s.GetProperty("state").GetString(), Minutes: s.GetProperty("minutes")));
        Assert.Equal([1, 2, 3], sessions.Keys.Order());
        Assert.Equal("value", sessions[1].State);
        Assert.Equal(90, sessions[1].Minutes.GetInt32());
        Assert.Equal("unlimited", sessions[2].State);
        Assert.Equal("unknown", sessions[3].State);
    }

    [Fact]
    public async Task RemainingNeedsBranchAndCredentials()
    {
        // Without branchId the request gets 400 even with operator credentials. Without
        // credentials it gets 401 even with a branch.
        using var noBranch = await host.Operator().GetAsync("/api/fenmeno/sessions/remaining");
        Assert.Equal(HttpStatusCode.BadRequest, noBranch.StatusCode);
        using var anonymous = await host.CreateClient().GetAsync("/api/fenmeno/sessions/remaining?branchId=1");
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }
}
