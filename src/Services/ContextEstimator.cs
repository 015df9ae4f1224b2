using System;
using TorraRen.Models;

namespace TorraRen.Services;

// Decides the context window we allocate for a given model + machine: instead of a
// single fixed number for every model, we work out how big a window this model can
// actually use. As much context as fits in free RAM, capped at the model's trained
// window and at MaxCtxCap. Uses the KV-cache formula when the GGUF exposes the KV
// dims, and an embedding-size estimate when it doesn't.
public record ContextEstimate(int ActualCtx, int TrainedCtx, ulong FreeRamMb, long BytesPerTokenKv)
{
    public double FreeRamGb => FreeRamMb / 1024.0;
    public bool HasTrained => TrainedCtx > 0;
}

public static class ContextEstimator
{
    public const int MaxCtxCap = 128 * 1024;
    public const int MinCtx = 4 * 1024;

    // Display helpers for the dynamic capacity pill.
    public static int Pages(int tokens) => (int)Math.Round(tokens * 0.003);   // ~300 tokens/page
    public static int Words(int tokens) => (int)Math.Round(tokens * 0.75);     // ~0.75 words/token
    public static int Exchanges(int tokens) => tokens / 500;                    // ~500 tokens/turn
    public static string Short(int tokens) => tokens < 1000 ? tokens.ToString()
        : $"{(int)Math.Round(tokens / 1024.0)}K";

    public static ContextEstimate ForModel(string modelPath) =>
        FromInfo(GgufMetadata.ReadHeader(modelPath), SystemInfo.FreeRamMb());

    public static ContextEstimate FromInfo(GgufInfo info, ulong freeMb)
    {
        // With no usable header the window is picked from free RAM alone: 8K at 6 GB or more,
        // MinCtx at 3 GB or more, otherwise 2K, which is below MinCtx.
        if (info == null || info.NLayers <= 0)
            return new ContextEstimate(
                freeMb >= 6 * 1024 ? 8 * 1024 : freeMb >= 3 * 1024 ? MinCtx : 2 * 1024,
                info?.NCtxTrain ?? 0, freeMb, 0);

        int headKv = info.EffectiveHeadKv ?? 0;
        int headDim = info.HeadDim ?? 0;
        // KV cache per token = K+V for every layer (F16 → 2 bytes per value).
        long kvBytes = headKv > 0 && headDim > 0
            ? 2L * info.NLayers * headKv * headDim * 2
            : (info.NEmbd > 0 ? 2L * info.NLayers * info.NEmbd * 4 : 0);
        // Neither KV dims nor embedding size are known, so the window falls back to MinCtx and
        // reports 0 bytes per token.
        if (kvBytes <= 0) return new ContextEstimate(MinCtx, info.NCtxTrain, freeMb, 0);

        // Overhead taken off free RAM before any KV budget is left: the model file itself plus the
        // estimator's two fixed reserves in MB.
        long baseOh = info.FileSizeMb + HardwareEstimator.ComputeBufferMb + HardwareEstimator.BaselineOverheadMb;
        long kvFreeBudget = ((long)freeMb - baseOh) * 1024L * 1024L;
        long maxTokens = kvFreeBudget > 0 ? kvFreeBudget / kvBytes : 0;
        // Trained window, free-RAM token count and MaxCtxCap are each a ceiling and the smallest
        // wins. If the budget comes out at zero or below, MinCtx stands in.
        long actual = Math.Min(Math.Min(info.NCtxTrain > 0 ? info.NCtxTrain : MaxCtxCap, maxTokens <= 0 ? MinCtx : maxTokens), MaxCtxCap);
        return new ContextEstimate(RoundDownPow2((int)Math.Clamp(actual, MinCtx, MaxCtxCap)), info.NCtxTrain, freeMb, kvBytes);
    }

    /// <summary>
    /// Snaps down to the nearest ladder step, so 20000 becomes 16384. Anything below MinCtx still
    /// returns MinCtx.
    /// </summary>
    private static int RoundDownPow2(int n)
    {
        int[] ladder = { MinCtx, 8 * 1024, 16 * 1024, 32 * 1024, 64 * 1024, MaxCtxCap };
        int best = ladder[0];
        foreach (int r in ladder) if (r <= n) best = r;
        return best;
    }
}
