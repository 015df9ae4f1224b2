using TorraRen.Models;

namespace TorraRen.Services;

/// <summary>
/// Inferred model architecture family.
/// </summary>
public enum ModelFamily { Qwen, Llama, Mistral, DeepSeek, Gemma, Phi, GLM, Kimi, CommandR, Baichuan, OLMo, Falcon };
