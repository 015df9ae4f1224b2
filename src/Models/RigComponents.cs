using System.Text.Json.Serialization;

namespace TorraRen.Models;

/// <summary>CPU portion of the rig report.</summary>
public sealed record RigCpu(
    [property: JsonPropertyName("model")]          string? Model,
    [property: JsonPropertyName("vendor")]         string? Vendor,
    [property: JsonPropertyName("cores_physical")] int?    CoresPhysical,
    [property: JsonPropertyName("cores_logical")]  int?    CoresLogical);

/// <summary>RAM portion of the rig report (in GiB).</summary>
public sealed record RigRam(
    [property: JsonPropertyName("total_gb")] int? TotalGb,
    [property: JsonPropertyName("free_gb")]  int? FreeGb);

/// <summary>One GPU in the rig report.</summary>
public sealed record RigGpu(
    [property: JsonPropertyName("name")]          string? Name,
    [property: JsonPropertyName("vendor")]        string? Vendor,
    [property: JsonPropertyName("vram_total_gb")] int?    VramTotalGb,
    [property: JsonPropertyName("vram_free_gb")]  int?    VramFreeGb);
