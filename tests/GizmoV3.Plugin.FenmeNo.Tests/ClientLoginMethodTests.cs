using GizmoV3.Plugin.FenmeNo.Services;

namespace GizmoV3.Plugin.FenmeNo.Tests;

public sealed class ClientLoginMethodTests
{
    [Fact]
    public async Task SaveThenReadRoundTripsTheMethodAndKeepsTheRest()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "composition.json");
        // The block comment and the extra key under "fenmeno" check that saving accepts a
        // commented file and keeps every setting it does not own.
        await File.WriteAllTextAsync(path, """{"Theme":"dark", /* kept */ "fenmeno":{"Other":1}}""");
        await ClientLoginMethod.SaveAsync(path, "login");
        Assert.Equal("login", await ClientLoginMethod.ReadFileAsync(path));
        var saved = ClientLoginMethod.ParseComposition(await File.ReadAllTextAsync(path));
        Assert.Equal("dark", (string?)saved["Theme"]);
        Assert.Equal(1, (int?)saved["fenmeno"]!["Other"]);
        // One file left in the folder means the save leaves no temporary or backup file beside the
        // composition.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    /// <summary>
    /// Each case falls back to "both": no section, an unknown method, two keys differing only in
    /// case, and a section that is not an object.
    /// </summary>
    [Theory]
    [InlineData("""{}""")]
    [InlineData("""{"FenmeNo":{"LoginMethod":"sms"}}""")]
    [InlineData("""{"FenmeNo":{"LoginMethod":"login","loginmethod":"mobile"}}""")]
    [InlineData("""{"FenmeNo":"login"}""")]
    public void MissingOrInvalidSettingReadsBoth(string json)
        => Assert.Equal("both", ClientLoginMethod.Read(ClientLoginMethod.ParseComposition(json)));
}
