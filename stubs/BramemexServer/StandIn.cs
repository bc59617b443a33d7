// Part of the stand-in for the shop's cloud server: building the web app, its pipeline and its routes.
using System.Text.Json.Serialization;
using Bramemex.Core.Api;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Bramemex.Server;

/// <summary>
/// The stand-in's entry. Adding an area (e.g. Contacts.cs): start the file with the
/// "Part of the stand-in" comment; put its collections in <c>public sealed partial class Tenant</c>;
/// map its routes in <c>public static class XxxRoutes { public static void MapXxx(this RouteGroupBuilder api) }</c>
/// with handlers like <c>(HttpContext h, ServerState s, Body? body) => s.Run(h, "permission", c => ...)</c>
/// (401/403 and problem bodies come from Run; return a Core DTO, null for 204, or throw
/// <see cref="WireError"/>; <see cref="Check"/> gathers 422 field errors; <see cref="Wire.CheckVersion"/>
/// gives 409 on a stale If-Match; <see cref="Wire.Paged"/> pages lists; <c>s.NewId("x")</c> makes ids and
/// <c>t.Number("PFX")</c> document numbers; <c>s.Publish</c> tells open tills; Idempotency-Key replay is
/// automatic); then call <c>api.MapXxx()</c> in <see cref="Create"/>.
/// The entry itself. Tests: <c>var app = StandIn.Create("http://127.0.0.1:0"); await app.StartAsync();</c>,
/// then <c>StandIn.ApiUrl(app)</c> is the base URL for ApiClient and <c>StandIn.State(app)</c> the held state.
/// </summary>
public static class StandIn
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    /// <summary>
    /// Builds the app listening on <paramref name="url"/> (a <c>--urls</c> argument wins); with
    /// <paramref name="state"/> it serves what an earlier app held, as a server back from an outage.
    /// </summary>
    public static WebApplication Create(string url = DefaultUrl, string[]? args = null, ServerState? state = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args ?? [] });
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        if (state is null) builder.Services.AddSingleton<ServerState>();
        else builder.Services.AddSingleton(state);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = Wire.Json.PropertyNamingPolicy;
            o.SerializerOptions.PropertyNameCaseInsensitive = true;
            o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        });

        var app = builder.Build();
        state = app.Services.GetRequiredService<ServerState>();
        // Settings of the stand-in, e.g. --MinVersion=9.0.0 --MaintenanceMessage="Back at 22:00" --UpdateUrl=http://127.0.0.1:5080/download.
        state.MinVersion = app.Configuration["MinVersion"];
        state.UpdateUrl = app.Configuration["UpdateUrl"];
        state.MaintenanceMessage = app.Configuration["MaintenanceMessage"];
        app.Use((h, next) => RefuseOldApp(h, next, state));
        app.Use((h, next) => state.ReplayAsync(h, next));

        var api = app.MapGroup("/api/v1");
        api.MapAuth();
        api.MapSettings();
        api.MapCatalog();
        api.MapSales();
        api.MapRegisters();
        api.MapRestaurant();
        api.MapBuying();
        api.MapContacts();
        api.MapDevices();
        api.MapRealtime();
        api.MapMoney();
        api.MapReports();
        api.MapHr();
        api.MapStaff();
        return app;
    }

    /// <summary>The held state of a built app.</summary>
    public static ServerState State(WebApplication app) => app.Services.GetRequiredService<ServerState>();

    /// <summary>The API base URL of a started app, e.g. "http://127.0.0.1:41234/api/v1/".</summary>
    public static string ApiUrl(WebApplication app)
    {
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return address.TrimEnd('/') + "/api/v1/";
    }

    /// <summary>426 from every route but app/config when the client's X-App-Version is below the minimum.</summary>
    private static Task RefuseOldApp(HttpContext h, Func<Task> next, ServerState state)
    {
        var version = h.Request.Headers["X-App-Version"].ToString();
        bool old;
        lock (state.Gate) old = state.TooOld(version);
        if (old && !h.Request.Path.StartsWithSegments("/api/v1/app/config"))
            return Wire.Problem(426, "UPGRADE_REQUIRED", "This version of Bramemex is no longer supported. Please update.").ExecuteAsync(h);
        return next();
    }
}
