using System;
using System.Threading.Tasks;
using TorraRen.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TorraRen.Services;

/// <summary>
/// Loopback JSON bridge for the website's rig page: GET /health and GET /rig on
/// 127.0.0.1, Kestrel-only (no http.sys/URL-ACL prompt), embedded inside the
/// app's own process. The app owns this service's lifetime — StartAsync at startup,
/// DisposeAsync on exit — so no service or task remains.
/// </summary>
public sealed class RigBridgeService : IAsyncDisposable
{
    private const string SiteOrigin = "https://rig-site.example";

    /// <summary>
    /// Tried in order; the site must probe the same three ports to find the bridge.
    /// </summary>
    private static readonly int[] CandidatePorts = { 47821, 47822, 47823 };

    private WebApplication? _app;

    /// <summary>The port actually bound (first free of the candidates), null until StartAsync succeeds.</summary>
    public int? Port { get; private set; }

    public bool IsListening => _app is not null && Port is not null;

    /// <summary>Plain reason when <see cref="IsListening"/> is false; feeds <see cref="StatusText"/>.</summary>
    public string? LastError { get; private set; }

    public string StatusText => IsListening
        ? $"Listening on 127.0.0.1:{Port}"
        : "Bridge " + (LastError is null ? "stopped" : $"unavailable ({LastError})");

    public async Task StartAsync()
    {
        if (_app is not null)
            return; // already running

        // Start the background hardware sampler (idempotent) so the first /rig request
        // can return a snapshot.
        HardwareInspector.Start();

        Exception? portFailure = null;
        foreach (var port in CandidatePorts)
        {
            WebApplication? app = null;
            try
            {
                // A fresh host is built per attempt because a WebApplication that failed to start
                // is not reused.
                app = BuildApp(port);
                await app.StartAsync().ConfigureAwait(false);
                _app = app;
                Port = port;
                LastError = null;
                return;
            }
            catch (Exception ex)
            {
                // This port is busy (or bind otherwise failed) — release the failed host and try
                // the next candidate.
                if (app is not null) await app.DisposeAsync().ConfigureAwait(false);
                portFailure = ex;
            }
        }
        // Only the last port's error is kept in the message.
        LastError = portFailure is null
            ? "port bind failed"
            : "port bind failed: " + portFailure.Message;
    }

    private static WebApplication BuildApp(int port)
    {
        var builder = WebApplication.CreateBuilder();

        // No console or file logger — Kestrel's own logs would print into the dev console.
        builder.Logging.ClearProviders();

        // Kestrel binds loopback on the candidate port (http://127.0.0.1:<port>).
        builder.WebHost.ConfigureKestrel(options =>
        {
            // Loopback only, so other machines can't reach the endpoints.
            options.Listen(System.Net.IPAddress.Loopback, port);

            // Request bodies are unused (all endpoints are GETs) — keep the surface minimal.
            options.Limits.MaxRequestBodySize = 0;
        });

        var app = builder.Build();

        // CORS: responses allow only the site origin; loopback dev origins are additionally
        // allowed when the DEV_CORS=true environment variable is set.
        // Applied to responses, including the OPTIONS preflight, which is answered 204.
        app.Use(async (context, next) =>
        {
            ApplyCors(context);
            // Preflight stops here with CORS headers already set; it never reaches the endpoints.
            if (HttpMethods.IsOptions(context.Request.Method))
            {
                context.Response.StatusCode = StatusCodes.Status204NoContent;
                return;
            }
            await next().ConfigureAwait(false);
        });

        app.MapGet("/health", () => Results.Json(HardwareInspector.Health));

        app.MapGet("/rig", () =>
        {
            var payload = HardwareInspector.Rig;
            return payload is not null
                ? Results.Json(payload)
                : Results.Json(new RigError("hardware could not be read on this machine"),
                    statusCode: StatusCodes.Status500InternalServerError);
        });

        return app;
    }

    /// <summary>
    /// Response CORS headers: the site origin always; loopback dev origins only with
    /// the DEV_CORS=true environment variable.
    /// Allow-Origin echoes the request origin when it is an allowed dev origin.
    /// </summary>
    private static void ApplyCors(HttpContext context)
    {
        string origin = context.Request.Headers.Origin.ToString();
        string allowOrigin = SiteOrigin;
        // Any other origin still receives the site origin, so the browser blocks it; the bridge
        // itself still answers.
        if (!string.IsNullOrEmpty(origin) && origin != SiteOrigin && IsDevOriginAllowed(origin))
            allowOrigin = origin;

        context.Response.Headers["Access-Control-Allow-Origin"] = allowOrigin;
        context.Response.Headers["Access-Control-Allow-Methods"] = "GET, OPTIONS";
        context.Response.Headers["Access-Control-Max-Age"] = "86400";
    }

    private static bool IsDevOriginAllowed(string origin) =>
        string.Equals(
            Environment.GetEnvironmentVariable("DEV_CORS"),
            "true",
            StringComparison.OrdinalIgnoreCase)
        && System.Text.RegularExpressions.Regex.IsMatch(
            origin, @"^http://(localhost|127\.0\.0\.1)(:\d{1,5})?$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    // Shutdown always tears the Kestrel host down and never throws: no orphaned listener.
    public async ValueTask DisposeAsync()
    {
        // State is cleared first, so IsListening goes false and a later StartAsync can bind again
        // even if stopping fails.
        var app = _app;
        _app = null;
        Port = null;
        HardwareInspector.Stop();
        if (app is null)
            return;

        try
        {
            // Stop is bounded to three seconds so exit can't hang on open connections.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3));
            await app.StopAsync(cts.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Shutdown must never propagate — the caller is process-exit.
        }
        try
        {
            await app.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Process is exiting anyway.
        }
    }
}
