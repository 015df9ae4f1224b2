using System.Text.Json.Serialization;

namespace TorraRen.Models;

/// <summary>Health check answer: whether the app is up, its name, version and schema.</summary>
public sealed record HealthInfo(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("app")] string App,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("schema")] int Schema);
