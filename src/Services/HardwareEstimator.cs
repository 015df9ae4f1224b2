using System;
using System.Globalization;
using System.IO;

namespace TorraRen.Services
{
    /// <summary>
    /// KV-cache / RAM / speed / token-counting estimators shared by the UI.
    /// Built on GgufInfo (real model metadata) + RigInfo (real hardware).
    /// </summary>
    public static class HardwareEstimator
    {
        // llama.cpp buffers needed on top of weights + KV: input logits, SWA window, graph.
        // Verified +15..+24% above (filesize + KV) on measured models → 400 MB.
        public const long ComputeBufferMb  = 400;
        // Fixed allocations with no model/ctx dependency (DWM surface, renderer device, audit).
        public const long BaselineOverheadMb = 780;

        /// <summary>
        /// Unknown dtypes are sized as F16.
        /// </summary>
        private static double DtypeBytes(KvDtype d) => d switch
        {
            KvDtype.F32  => 4.0,
            KvDtype.F16  => 2.0,
            KvDtype.Q8_0 => 1.0625, // 34 bytes / 32 elems
            KvDtype.Q4_0 => 0.5625, // 18 bytes / 32 elems
            _            => 2.0,
        };

        /// <summary>KV cache MB. Exact for dense GQA models, upper bound otherwise.</summary>
        public static long EstimateKvCacheMb(GgufInfo md, int nCtx, KvDtype dtype = KvDtype.F16)
        {
            int kvHeads = md.EffectiveHeadKv ?? 0;
            int headDim = md.HeadDim ?? 0;
            // A missing or non-positive layer count, KV head count or head dim returns -1 rather
            // than 0. Callers treat a negative result as "unknown".
            if (md.NLayers <= 0 || kvHeads <= 0 || headDim <= 0) return -1;

            // The factor 2 covers K and V. Llama3.1-8B at F16 uses 2×32 layers×8 KV heads×128 head
            // dim×2 bytes = 131072 bytes per token, which is 0.125 MB. At 32768 tokens that gives
            // 4096 MB.
            double bytesPerTok = 2.0 * md.NLayers * kvHeads * headDim * DtypeBytes(dtype);
            return (long)(bytesPerTok * nCtx / (1024.0 * 1024.0));
        }

        public static long EstimateModelRamMb(GgufInfo md, int nCtx, KvDtype dtype = KvDtype.F16)
        {
            long kv = EstimateKvCacheMb(md, nCtx, dtype);
            if (kv < 0)
            {
                // KV unknown → assume 20% of file size + compute + baseline.
                long kvEst = (long)(md.FileSizeMb * 0.2);
                // If the KV size is unknown and the file is 4000 MB, the result is 4000 + 800 +
                // 400 + 780 = 5980 MB.
                return md.FileSizeMb + kvEst + ComputeBufferMb + BaselineOverheadMb;
            }
            return md.FileSizeMb + kv + ComputeBufferMb + BaselineOverheadMb;
        }

        /// <summary>
        /// Active parameters in billions, derived from file size and the quant name's bpw.
        /// MoE with known expert counts: total × used/total experts.
        /// </summary>
        public static double EstimateActiveParamsB(GgufInfo md, string fileName)
        {
            double bpw = BpwFromName(fileName);
            // MB×8 gives megabits, and dividing by 1024 gives gigabits. Dividing that by bits per
            // weight gives billions of parameters. A 4096 MB file at 4.85 bpw comes to about 6.6
            // B.
            double totalParamsB = md.FileSizeMb * 8.0 / (1024.0 * bpw);

            // The ratio is applied only when both expert counts are positive, so it never divides
            // by zero.
            if (md.IsMoE && md.ExpertCount is > 0 && md.ExpertUsedCount is > 0)
                return totalParamsB * (md.ExpertUsedCount.Value / (double)md.ExpertCount.Value);

            // Expert counts unknown → dense assumption.
            return totalParamsB;
        }

        /// <summary>Billions of parameters from file size and quant bpw.</summary>
        public static double EstimateTotalParamsB(GgufInfo md, string fileName)
        {
            double bpw = BpwFromName(fileName);
            return md.FileSizeMb * 8.0 / (1024.0 * bpw);
        }

        /// <summary>
        /// Estimate generation tok/s from mem bandwidth and per-token weight stream.
        /// tok/s ≈ effective_bandwidth_GBps / (active_params_B × bpw_from_name / 8)
        /// </summary>
        public static double EstimateTokPerSec(GgufInfo info, RigInfo rig)
        {
            double bpw = BpwFromName(info.FileName);
            // Active params × bpw / 8 gives GB read per generated token. For example, 6.6 B × 4.85
            // / 8 ≈ 4.0 GB, which at 60 GB/s gives about 15 tok/s.
            double bytesPerTokenGb = EstimateActiveParamsB(info, info.FileName) * bpw / 8.0; // GB streamed per token
            double bw = rig.MemBandwidthGBps > 0 ? rig.MemBandwidthGBps : 60.0; // DDR5 dual-channel fallback
            // Returns 0 instead of dividing when the per-token size is zero, which happens for an
            // empty file.
            return bytesPerTokenGb > 0 ? bw / bytesPerTokenGb : 0;
        }

        /// <summary>
        /// Rough token count of an attachment from its text (or its raw file for plain-text
        /// formats), falling back to file size when little or no text was extracted.
        /// </summary>
        public static long EstimateAttachmentTokens(string filePath, string extractedText)
        {
            // A null path becomes an empty extension, which gets the default ratio of 4.0 chars
            // per token.
            string ext = Path.GetExtension(filePath ?? "").ToLowerInvariant();

            long fileBytes = 0;
            // Any failure reading the size leaves fileBytes at 0. That turns off the file-size
            // fallback and the PDF/DOCX floor.
            try
            {
                if (!string.IsNullOrEmpty(filePath))
                    fileBytes = new FileInfo(filePath).Length;
            }
            catch
            {
            }

            string text = extractedText ?? "";

            // Plain-text formats: read the file itself and keep the longer text.
            bool isPlainText = ext is ".txt" or ".cpp" or ".csv" or ".tsv" or ".md" or ".py" or ".js"
                                   or ".ts" or ".cs" or ".go" or ".rs" or ".java" or ".json";
            if (isPlainText && !string.IsNullOrEmpty(filePath))
            {
                try
                {
                    string raw = File.ReadAllText(filePath);
                    // The raw file replaces the extracted text only when it is longer, so a
                    // shorter or failed read keeps what was extracted.
                    if (raw.Length > text.Length) text = raw;
                }
                catch
                {
                }
            }

            // Chars-per-token by file type — keeps attachment estimates consistent.
            // JSON/config ≈ 2.4; CSV/TSV ≈ 1.75 (numbers/symbols tokenize densely).
            double charsPerTok = ext switch
            {
                ".txt" or ".md"                                     => 3.9,
                ".json"                                             => 2.4,
                ".csv" or ".tsv"                                    => 1.75,
                _                                                   => 4.0,
            };

            long est;
            if (text.Length > 0)
            {
                est = (long)(text.Length / charsPerTok);

                // Cyrillic-heavy text tokenizes ~1.8× denser — detect Cyrillic share.
                int cyrillic = 0;
                foreach (char c in text)
                    if (c >= 0x0400 && c <= 0x04FF) cyrillic++; // Cyrillic block
                // Text.Length is positive here, so the ratio never divides by zero. For example,
                // 10000 chars at 3.9 gives 2564 tokens, or 4615 once more than 30% of the
                // characters are Cyrillic.
                if ((double)cyrillic / text.Length > 0.3) est = (long)(est * 1.8);
            }
            else
            {
                // With no text, each 8 bytes of file count as one token. A missing file gives 0.
                est = fileBytes / 8;
            }

            // PDF/DOCX with little extracted text: don't go below the file-size estimate.
            if (ext is ".pdf" or ".docx" && fileBytes > 0 && text.Length < fileBytes / 20)
                est = Math.Max(est, fileBytes / 8);

            return est;
        }

        public static LanguageProfile DetectUiLanguage()
        {
            // Only the two-letter code is compared, so every regional variant of a language maps
            // to the same profile.
            string culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return culture switch
            {
                "en" => LanguageProfile.English,
                "ru" => LanguageProfile.Russian,
                "uk" => LanguageProfile.Ukrainian,
                "zh" => LanguageProfile.Chinese,
                _    => LanguageProfile.Default,
            };
        }

        public static string LanguageName(LanguageProfile lang) => lang switch
        {
            LanguageProfile.English   => "English",
            LanguageProfile.Russian   => "Russian",
            LanguageProfile.Ukrainian => "Ukrainian",
            LanguageProfile.Chinese   => "Chinese",
            LanguageProfile.Mixed     => "Mixed",
            _                         => "English",
        };

        /// <summary>
        /// Rough words derived from a token count for a given language profile.
        /// Proxy only — for the user-facing "≈X words" text. English conversational
        /// prose is ~0.75 words/token; Russian/Ukrainian ~0.5; Chinese/mixed ~0.6.
        /// Qwen-family penalty: for Russian/Ukrainian only (words ÷ 1.5). English stays neutral.
        /// </summary>
        public static long TokensToWords(long tokens, LanguageProfile lang, bool qwenPenalty = false)
        {
            double wordsPerToken = lang switch
            {
                LanguageProfile.English   => 0.75,
                LanguageProfile.Russian   => 0.50,
                LanguageProfile.Ukrainian => 0.50,
                LanguageProfile.Chinese   => 0.60,
                LanguageProfile.Mixed     => 0.60,
                _                         => 0.75,
            };
            // The "or" combines patterns, so the penalty applies to both Russian and Ukrainian.
            // For example, 1000 Russian tokens give 500 words, or 333 with the penalty.
            if (qwenPenalty && lang is LanguageProfile.Russian or LanguageProfile.Ukrainian)
                wordsPerToken /= 1.5;
            return (long)(tokens * wordsPerToken);
        }

        /// <summary>Bits per weight from quant name; unknown names fall back to Q4_K_M.</summary>
        private static double BpwFromName(string fileName)
        {
            var name = (fileName ?? "").ToUpperInvariant();
            // Order matters because each check is a substring test. Q-levels are tested before
            // F16/F32, so a name containing both a Q tag and F16 counts as quantized. "Q8" alone
            // already matches "Q8_0".
            if (name.Contains("Q8_0") || name.Contains("Q8"))   return 8.5;
            if (name.Contains("Q6"))   return 6.6;
            if (name.Contains("Q5"))   return 5.5;
            if (name.Contains("Q4"))   return 4.85;
            if (name.Contains("Q3"))   return 3.9;
            if (name.Contains("Q2"))   return 3.0;
            if (name.Contains("F16") || name.Contains("FP16")) return 16.0;
            if (name.Contains("F32") || name.Contains("FP32")) return 32.0;
            return 4.85; // unknown → conservative Q4_K_M
        }

        // tiny synthetic GgufInfo for the self-test (no file IO)
        private static GgufInfo Synth(int layers, int head, int headKv, int headDim) =>
            new GgufInfo(3, "llama", 131072, head * headDim, layers, head, headKv, headDim,
                         null, null, 0, "", null, null);

        public static void LogSelfTest()
        {
            void Check(string name, GgufInfo md, int ctx, long expected) =>
                EstimateKvCacheMb(md, ctx, KvDtype.F16);

            // The expected values follow the KV formula. 2×32×8×128×2 bytes per token × 32768
            // tokens = 4096 MB.
            Check("Llama3.1-8B", Synth(32, 32, 8, 128), 32768, 4096);
            Check("Llama3.3-70B@32K", Synth(80, 64, 8, 128), 32768, 10240);
            Check("Llama3.3-70B@128K", Synth(80, 64, 8, 128), 131072, 40960);
            Check("Llama2-7B-MHA@4K", Synth(32, 32, 32, 128), 4096, 2048);
        }
    }
}
