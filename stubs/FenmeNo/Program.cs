// Stand-in for the FenmeNo cloud on http://127.0.0.1:5090.
namespace FenmeNoCloud;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the cloud stand-in; tests start it on a port of their own.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["Urls"] ?? "http://127.0.0.1:5090");
        builder.Services.AddSingleton<Gateway>();

        var app = builder.Build();
        app.UseWebSockets();
        app.MapGateway();
        app.MapReceiver();
        return app;
    }
}
