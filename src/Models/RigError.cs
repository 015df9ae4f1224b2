/*
 * Record for a JSON body whose "error" property maps to Error.
 */
using System.Text.Json.Serialization;
namespace TorraRen.Models;
public sealed record RigError([property: JsonPropertyName("error")] string Error);
