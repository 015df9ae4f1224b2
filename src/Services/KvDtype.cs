/*
 * Lists KV cache element formats; the edit form estimates with F16.
 */
using TorraRen.Models;

namespace TorraRen.Services;

public enum KvDtype { F32, F16, Q8_0, Q4_0 }
