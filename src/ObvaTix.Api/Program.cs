using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.RateLimiting;
using ObvaTix.Api.Endpoints;
using ObvaTix.Api.Http;
using ObvaTix.Api.Security;
using ObvaTix.Application;
using ObvaTix.Application.Abstractions;
using ObvaTix.Infrastructure;
using ObvaTix.Infrastructure.Persistence;

var builder = WebApplication.CreateBuilder(args);

// The launcher passes ObvaTix__DataDirectory; without it the data lives beside the server.
var dataDirectory = builder.Configuration["ObvaTix:DataDirectory"] is { Length: > 0 } configured
    ? configured
    : Path.Combine(AppContext.BaseDirectory, "data");

// Registered before the infrastructure, which only adds the system user when none is there.
builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<ICurrentUser, HttpCurrentUser>();
builder.Services.AddObvaTixApplication(builder.Configuration);
builder.Services.AddObvaTixInfrastructure(builder.Configuration, dataDirectory);

builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(SessionCookie.Configure);
builder.Services.AddAuthorization(AccessPolicies.Add);
builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // Per calling machine, so guessing passwords stays slow.
    options.AddPolicy(RateLimits.Login, http => RateLimitPartition.GetFixedWindowLimiter(
        http.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
        _ => new FixedWindowRateLimiterOptions { PermitLimit = 10, Window = TimeSpan.FromMinutes(1) }));
    // A few heavy jobs at a time; the rest wait their turn.
    options.AddConcurrencyLimiter(RateLimits.Heavy, limiter =>
    {
        limiter.PermitLimit = 2;
        limiter.QueueLimit = 10;
    });
});

var app = builder.Build();

await app.Services.GetRequiredService<DatabaseInitializer>().InitializeAsync(CancellationToken.None);

app.UseResultExceptions();
app.UseDefaultFiles();
app.UseStaticFiles();
app.UseAuthentication();
app.UseAuthorization();
app.UseRateLimiter();

app.MapGet("/health", () => Results.Ok()).AllowAnonymous();
app.MapAuthEndpoints();
app.MapUserEndpoints();
app.MapPreferenceEndpoints();
app.MapFreezerEndpoints();
app.MapBoxTypeEndpoints();
app.MapBoxEndpoints();
app.MapSampleEndpoints();
app.MapSampleTypeEndpoints();
app.MapStudyEndpoints();
app.MapDataExchangeEndpoints();
app.MapReportEndpoints();
app.MapAuditEndpoints();
app.MapMaintenanceEndpoints();
app.MapPrintingEndpoints();

app.Run();

/// <summary>Visible to the tests' WebApplicationFactory.</summary>
public partial class Program;
