/*
 * Describes the machine's hardware as immutable records whose properties serialize under fixed
 * snake_case JSON keys. The top record holds the schema, app version and measurement time, and
 * nests one record per component.
 */
using System;
using System.Text.Json.Serialization;

namespace TorraRen.Models;

/// <summary>
/// Hardware fingerprint of the machine, serialized with snake_case JSON names.
/// </summary>
public sealed record RigPayload(
    [property: JsonPropertyName("schema")] int Schema,
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("os")] RigOs Os,
    [property: JsonPropertyName("cpu")] RigCpu Cpu,
    [property: JsonPropertyName("ram")] RigRam Ram,
    [property: JsonPropertyName("gpu")] RigGpu Gpu,
    [property: JsonPropertyName("measured_at")] string MeasuredAt);

/// <summary>
/// Operating system part of the payload: name, version and architecture, each a plain string.
/// </summary>
public sealed record RigOs(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("arch")] string Arch);
