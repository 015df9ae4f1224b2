using System;
using System.IO;
using System.Text;

namespace TorraRen.Services
{
    /// <summary>
    /// A pure, side-effect-free snapshot of the architecture fields we need to
    /// reason about a GGUF model's runtime memory footprint. Produced by
    /// <see cref="GgufMetadata.ReadHeader"/> from the file's header.
    ///
    /// All int fields that the GGUF spec marks as "optional" use a nullable
    /// type so the consumer can distinguish "every architecture publishes
    /// this" from "this one omits the field" — see <see cref="HeadDim"/>.
    ///
    /// Reference: https://github.com/ggml-org/ggml/blob/master/docs/gguf.md
    /// </summary>
    public record GgufInfo(
        uint Version,
        string Architecture,
        int NCtxTrain,
        int NEmbd,
        int NLayers,
        int? NHead = null,
        int? NHeadKv = null,
        int? RopeDim = null,
        int? ExpertCount = null,
        int? ExpertUsedCount = null,
        long FileSizeMb = 0,
        string FileName = "",
        string? EmbeddedChatTemplate = null,
        int? FileType = null)
    {
        /// <summary>
        /// Head dimension for the KV cache calculation. Uses the published
        /// `rope.dimension_count`; falls back to `embedding_length / head_count`
        /// when the publisher omitted rope.dimension_count.
        /// </summary>
        public int? HeadDim => RopeDim ?? (NHead is { } heads && heads > 0 && NEmbd > 0
            ? (int?)(NEmbd / heads)
            : null);

        /// <summary>
        /// Effective number of KV heads: `NHeadKv` when present, otherwise
        /// the full attention head count.
        /// </summary>
        public int? EffectiveHeadKv => NHeadKv ?? NHead;

        /// <summary>
        /// True when the model is a Mixture-of-Experts architecture (more
        /// than one expert).
        /// </summary>
        public bool IsMoE => ExpertCount is > 1;

        /// <summary>
        /// Approximate active-per-token parameter count, in billions, as
        /// estimated by the hardware estimator. Cached after the first
        /// evaluation.
        /// </summary>
        public double ActiveParamsB
        {
            get
            {
                // This is computed once from this instance's fields and FileName, then cached. A
                // copy made with "with" starts uncached (see the copy constructor below).
                if (_activeParamsB is null)
                    _activeParamsB = HardwareEstimator.EstimateActiveParamsB(this, FileName);
                return _activeParamsB.Value;
            }
        }

        /// <summary>
        /// Because this is not a constructor parameter, it does not take part in the record's
        /// Deconstruct or appear in its ToString output.
        /// </summary>
        private double? _activeParamsB;

        /// <summary>Copies every field but the cached estimate, which may not fit the copy.</summary>
        protected GgufInfo(GgufInfo original) =>
            (Version, Architecture, NCtxTrain, NEmbd, NLayers, NHead, NHeadKv, RopeDim, ExpertCount,
             ExpertUsedCount, FileSizeMb, FileName, EmbeddedChatTemplate, FileType) = original;
    }

    /// <summary>
    /// Lightweight reader for the GGUF header + KV table.
    ///
    /// Format refs:
    /// https://github.com/ggml-org/ggml/blob/master/docs/gguf.md
    /// </summary>
    public static class GgufMetadata
    {
        // GGUF KV value tags (uint32 on disk).
        private const uint T_UINT8 = 0, T_INT8 = 1, T_UINT16 = 2, T_INT16 = 3,
            T_UINT32 = 4, T_INT32 = 5, T_FLOAT32 = 6, T_BOOL = 7, T_STRING = 8,
            T_ARRAY = 9, T_UINT64 = 10, T_INT64 = 11, T_FLOAT64 = 12;

        public static GgufInfo? ReadHeader(string filePath)
        {
            try
            {
                using var fs = File.OpenRead(filePath);
                using var r = new BinaryReader(fs, Encoding.UTF8);

                string magic = Encoding.ASCII.GetString(r.ReadBytes(4));
                if (magic != "GGUF") return null;     // not a GGUF file

                uint version = r.ReadUInt32();
                // Versions below 2 are rejected. Version 1 stored counts and string lengths as
                // 32-bit values, while this reader reads 64-bit ones.
                if (version < 2) return null;
                // The tensor count is read only to advance the stream, because the KV table
                // follows it directly.
                r.ReadUInt64();                        // tensor_count (unused)
                ulong kvCount = r.ReadUInt64();

                string arch = "";
                string? chatTemplate = null;
                int ctxTrain = 0, embd = 0, layers = 0;
                int? nHead = null, nHeadKv = null, ropeDim = null,
                     expertCount = null, expertUsedCount = null,
                     fileType = null;

                // Every value must be consumed in order, even when it is unused. Entries have
                // variable length and there is no index, so a wrongly sized skip would misread
                // every key after it.
                for (ulong i = 0; i < kvCount; i++)
                {
                    string key = ReadStr(r);
                    uint type  = r.ReadUInt32();
                    // All integer tags, and bool, come back as long, so a single "is long" test
                    // covers every width. Floats, arrays and unknown tags come back as null and
                    // match no key below.
                    object? value = ReadValue(r, type);

                    if (key == "general.architecture" && value is string s)
                    {
                        arch = s;
                    }
                    else if (key == "tokenizer.chat_template" && value is string tmpl)
                    {
                        chatTemplate = tmpl;
                    }
                    else if (key == "general.file_type" && value is long ft)
                    {
                        fileType = (int)ft;
                    }
                    else if (value is long n)
                    {
                        // Suffix matching picks up "<arch>.context_length" for any architecture
                        // prefix. The architecture key does not have to be read first.
                        if (key.EndsWith(".context_length", StringComparison.Ordinal))         ctxTrain        = (int)n;
                        else if (key.EndsWith(".embedding_length", StringComparison.Ordinal))   embd            = (int)n;
                        else if (key.EndsWith(".block_count", StringComparison.Ordinal))        layers          = (int)n;
                        else if (key.EndsWith(".attention.head_count_kv", StringComparison.Ordinal)) nHeadKv     = (int)n;
                        else if (key.EndsWith(".attention.head_count", StringComparison.Ordinal))    nHead       = (int)n;
                        else if (key.EndsWith(".rope.dimension_count", StringComparison.Ordinal))    ropeDim     = (int)n;
                        else if (key.EndsWith(".expert_count", StringComparison.Ordinal))            expertCount = (int)n;
                        else if (key.EndsWith(".expert_used_count", StringComparison.Ordinal))      expertUsedCount = (int)n;
                    }
                }

                // The training context length is the one field treated as required. Without it,
                // the file is reported as unreadable.
                if (ctxTrain <= 0) return null;

                long fileBytes = new FileInfo(filePath).Length;
                return new GgufInfo(
                    version, arch, ctxTrain, embd, layers,
                    NHead: nHead,
                    NHeadKv: nHeadKv,
                    RopeDim: ropeDim,
                    ExpertCount: expertCount,
                    ExpertUsedCount: expertUsedCount,
                    FileSizeMb: fileBytes / (1024 * 1024),
                    FileName: Path.GetFileName(filePath),
                    EmbeddedChatTemplate: chatTemplate,
                    FileType: fileType);
            }
            catch { return null; }
        }

        private static string ReadStr(BinaryReader r)
        {
            // The length is a 64-bit count of UTF-8 bytes, not of characters.
            ulong len = r.ReadUInt64();
            return Encoding.UTF8.GetString(r.ReadBytes((int)len));
        }

        private static object? ReadValue(BinaryReader r, uint type) => type switch
        {
            T_UINT8  => (long)r.ReadByte(),
            T_INT8   => (long)r.ReadSByte(),
            T_UINT16 => (long)r.ReadUInt16(),
            T_INT16  => (long)r.ReadInt16(),
            T_UINT32 => (long)r.ReadUInt32(),
            T_INT32  => (long)r.ReadInt32(),
            T_UINT64 => (long)r.ReadUInt64(),
            T_INT64  => r.ReadInt64(),
            T_BOOL   => r.ReadBoolean() ? 1L : 0L,
            T_STRING => ReadStr(r),
            T_FLOAT32 => Skip(r, 4),
            T_FLOAT64 => Skip(r, 8),
            T_ARRAY  => SkipArray(r),
            _        => null,
        };

        private static object? Skip(BinaryReader r, int bytes)
        {
            r.BaseStream.Seek(bytes, SeekOrigin.Current);
            return null;
        }

        private static object? SkipArray(BinaryReader r)
        {
            uint elemType  = r.ReadUInt32();
            ulong count    = r.ReadUInt64();
            // The count is capped before it is multiplied by the element size, so a corrupt count
            // cannot produce an enormous seek. The worst case is 200,000,000 × 8 = 1.6 GB, which
            // fits in a long. The exception is caught by ReadHeader.
            if (count > 200_000_000)
                throw new InvalidDataException("gguf array count implausible");

            int fixedSize = FixedSize(elemType);
            // Fixed-width arrays are skipped in one seek. For example, 151,936 int32 elements take
            // 607,744 bytes. Strings and nested arrays need the per-element walk below.
            if (fixedSize > 0)
            {
                // The count is cast to long safely because it is already capped at 200,000,000.
                r.BaseStream.Seek((long)count * fixedSize, SeekOrigin.Current);
                return null;
            }
            for (ulong i = 0; i < count; i++)
                SkipValueBytes(r, elemType);
            return null;
        }

        /// <summary>
        /// A result of 0 means the element width is variable or unknown, and the caller walks
        /// element by element.
        /// </summary>
        private static int FixedSize(uint type) => type switch
        {
            T_UINT8 or T_INT8 or T_BOOL   => 1,
            T_UINT16 or T_INT16           => 2,
            T_UINT32 or T_INT32 or T_FLOAT32 => 4,
            T_UINT64 or T_INT64 or T_FLOAT64 => 8,
            _                              => 0,
        };

        private static void SkipValueBytes(BinaryReader r, uint type)
        {
            switch (type)
            {
                // These widths must stay in step with FixedSize, or the stream would lose its
                // position.
                case T_UINT8: case T_INT8: case T_BOOL:   r.BaseStream.Seek(1, SeekOrigin.Current); break;
                case T_UINT16: case T_INT16:               r.BaseStream.Seek(2, SeekOrigin.Current); break;
                case T_UINT32: case T_INT32: case T_FLOAT32: r.BaseStream.Seek(4, SeekOrigin.Current); break;
                case T_UINT64: case T_INT64: case T_FLOAT64: r.BaseStream.Seek(8, SeekOrigin.Current); break;
                case T_STRING:
                {
                    // An array element string carries its own 64-bit length and is skipped without
                    // being decoded.
                    ulong len = r.ReadUInt64();
                    r.BaseStream.Seek((long)len, SeekOrigin.Current);
                    break;
                }
                case T_ARRAY:
                    // Nested arrays recurse, and each level applies its own count cap.
                    SkipArray(r);
                    break;
            }
        }
    }
}
