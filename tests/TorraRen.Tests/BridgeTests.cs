/*
 * Drives RigBridgeService over real loopback HTTP. Five instances contend for three ports starting
 * at 47821, and the test checks the /health answer, its CORS headers, the DEV_CORS switch, and the
 * stopped and unavailable status texts along the way. DEV_CORS is process-wide, so its old value
 * is saved first and restored in the finally block.
 */
using System.Net;
using System.Text.Json;
using TorraRen.Services;
using Xunit;

namespace TorraRen.Tests;

public class BridgeTests
{
    /// <summary>
    /// The only origin the bridge puts in Access-Control-Allow-Origin when the caller's origin is
    /// not an allowed dev origin, whatever that caller sent.
    /// </summary>
    private const string Site = "https://rig-site.example";

    private static async Task<HttpResponseMessage> Send(HttpClient http, HttpMethod method, int? port, string? origin)
    {
        var request = new HttpRequestMessage(method, $"http://127.0.0.1:{port}/health");
        // A null origin sends the request with no Origin header at all, which the third bridge
        // must still answer with 200.
        if (origin is not null) request.Headers.Add("Origin", origin);
        return await http.SendAsync(request);
    }

    /// <summary>
    /// Single throws when the header is absent or repeated, so every use also asserts exactly one
    /// value.
    /// </summary>
    private static string AllowOrigin(HttpResponseMessage r) => r.Headers.GetValues("Access-Control-Allow-Origin").Single();

    [Fact]
    public async Task HealthAnswersOnTheFirstFreePortWithSiteOnlyCors()
    {
        using var http = new HttpClient();
        var first = new RigBridgeService();
        var second = new RigBridgeService();
        var third = new RigBridgeService();
        var fourth = new RigBridgeService();
        var fifth = new RigBridgeService();
        var devCors = Environment.GetEnvironmentVariable("DEV_CORS");
        try
        {
            Assert.Equal("Bridge stopped", first.StatusText);
            await first.StartAsync();
            Assert.True(first.IsListening);
            Assert.Equal(47821, first.Port);
            Assert.Equal($"Listening on 127.0.0.1:{first.Port}", first.StatusText);

            // A foreign origin still gets the 200 body. The bridge does not refuse it; it only
            // names Site instead of echoing the caller.
            var health = await Send(http, HttpMethod.Get, first.Port, "https://evil.example");
            Assert.Equal(HttpStatusCode.OK, health.StatusCode);
            using (var json = JsonDocument.Parse(await health.Content.ReadAsStringAsync()))
            {
                Assert.True(json.RootElement.GetProperty("ok").GetBoolean());
                Assert.Equal("abliteration", json.RootElement.GetProperty("app").GetString());
                Assert.Equal(1, json.RootElement.GetProperty("schema").GetInt32());
                Assert.Matches(@"^\d+\.\d+\.\d+$", json.RootElement.GetProperty("version").GetString());
            }
            Assert.Equal(Site, AllowOrigin(health));
            Assert.Equal(Site, AllowOrigin(await Send(http, HttpMethod.Get, first.Port, "http://localhost:3000")));

            var preflight = await Send(http, HttpMethod.Options, first.Port, Site);
            Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
            Assert.Equal(Site, AllowOrigin(preflight));
            Assert.Equal("GET, OPTIONS", preflight.Headers.GetValues("Access-Control-Allow-Methods").Single());

            // Loopback dev origins only with DEV_CORS=true.
            Environment.SetEnvironmentVariable("DEV_CORS", "true");
            // DEV_CORS is set after StartAsync, so the bridge is expected to read it on each
            // request. Only the loopback origin is echoed; a foreign http origin still gets Site.
            Assert.Equal("http://127.0.0.1:5173", AllowOrigin(await Send(http, HttpMethod.Get, first.Port, "http://127.0.0.1:5173")));
            Assert.Equal(Site, AllowOrigin(await Send(http, HttpMethod.Get, first.Port, "http://evil.example")));

            // A second app instance takes the next port; disposing frees the first one.
            await second.StartAsync();
            Assert.Equal(first.Port + 1, second.Port);
            var freed = first.Port;
            await first.DisposeAsync();
            Assert.False(first.IsListening);
            Assert.Equal("Bridge stopped", first.StatusText);
            await third.StartAsync();
            Assert.Equal(freed, third.Port);
            Assert.Equal(HttpStatusCode.OK, (await Send(http, HttpMethod.Get, third.Port, null)).StatusCode);

            // With all three ports taken the bridge says why it is not there.
            await fourth.StartAsync();
            // Port trace: first holds 47821 and second takes 47822. After first is disposed, third
            // reclaims 47821, fourth takes 47823, and fifth finds all three taken.
            Assert.Equal(47823, fourth.Port);
            await fifth.StartAsync();
            Assert.False(fifth.IsListening);
            Assert.StartsWith("Bridge unavailable (port bind failed", fifth.StatusText);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DEV_CORS", devCors);
            // Disposing first a second time and disposing the never-listening fifth must both be
            // harmless, since every bridge is disposed here whatever happened above.
            foreach (var bridge in new[] { first, second, third, fourth, fifth })
                await bridge.DisposeAsync();
        }
    }
}
