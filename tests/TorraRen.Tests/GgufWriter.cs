/*
 * Builds a GGUF version 3 file by hand and defines the xUnit collection that runs tests sharing
 * the Models folder one after another. Metadata and tensor descriptions are first written to a
 * memory stream while key-value pairs are counted, because the header must carry the pair and
 * tensor counts ahead of them. The header, that body, padding and the F32 tensor data then go to
 * disk in that order. The tensor offsets recorded in the descriptions must match where the padded
 * data later lands.
 */
using System.Text;
using Xunit;

namespace TorraRen.Tests;

/// <summary>Test classes that scan or fill the shared Models folder run one after another.</summary>
[CollectionDefinition("AppData")]
public class AppDataCollection { }

/// <summary>
/// Writes a tiny but loadable llama GGUF (about 150 KB, F32, byte-level tokenizer) so tests
/// can load and run a real model through llama.cpp.
/// </summary>
public static class GgufWriter
{
    /// <summary>
    /// Align is the GGUF default data alignment, which applies because no general.alignment key is
    /// written.
    /// </summary>
    private const int Embd = 32, Ffn = 64, Blocks = 2, Heads = 4, Ctx = 256, Align = 32;

    /// <summary>Returns <paramref name="path"/>. The seed varies the weights.</summary>
    public static string WriteTinyLlama(string path, string? chatTemplate = null, int seed = 1)
    {
        // 259 tokens: unknown, begin and end, then one byte token for each value 0 to 255, so any
        // text can be encoded.
        var tokens = new[] { "<unk>", "<s>", "</s>" }
            .Concat(Enumerable.Range(0, 256).Select(b => $"<0x{b:X2}>")).ToArray();
        var body = new MemoryStream();
        var w = new BinaryWriter(body);
        int kvs = 0;
        void Str(string s) { var b = Encoding.UTF8.GetBytes(s); w.Write((ulong)b.Length); w.Write(b); }
        // Type codes follow the GGUF value types: 4 is UInt32, 5 Int32, 6 Float32, 8 string and 9
        // array.
        void Key(string k, uint type) { Str(k); w.Write(type); kvs++; }
        void U32(string k, uint v) { Key(k, 4); w.Write(v); }
        void Text(string k, string v) { Key(k, 8); Str(v); }
        // Writes only the array header. Its element count is always tokens.Length, so it suits
        // only the three token arrays.
        void Array(string k, uint type) { Key(k, 9); w.Write(type); w.Write((ulong)tokens.Length); }

        Text("general.architecture", "llama");
        Text("general.name", "tiny");
        U32("general.file_type", 0);
        U32("llama.context_length", Ctx);
        U32("llama.embedding_length", Embd);
        U32("llama.block_count", Blocks);
        U32("llama.feed_forward_length", Ffn);
        U32("llama.attention.head_count", Heads);
        U32("llama.attention.head_count_kv", Heads);
        Key("llama.attention.layer_norm_rms_epsilon", 6); w.Write(1e-5f);
        Text("tokenizer.ggml.model", "llama");
        Array("tokenizer.ggml.tokens", 8); foreach (var t in tokens) Str(t);
        Array("tokenizer.ggml.scores", 6); foreach (var _ in tokens) w.Write(0f);
        // Token types 2, 3 and 6 mark unknown, control and byte tokens.
        Array("tokenizer.ggml.token_type", 5); for (int i = 0; i < tokens.Length; i++) w.Write(i == 0 ? 2 : i < 3 ? 3 : 6);
        U32("tokenizer.ggml.bos_token_id", 1);
        U32("tokenizer.ggml.eos_token_id", 2);
        U32("tokenizer.ggml.unknown_token_id", 0);
        if (chatTemplate is not null) Text("tokenizer.chat_template", chatTemplate);

        // Dimensions innermost first, as GGUF stores them.
        var tensors = new List<(string Name, long[] Dims)>
        {
            ("token_embd.weight", new long[] { Embd, tokens.Length }),
            ("output_norm.weight", new long[] { Embd }),
            ("output.weight", new long[] { Embd, tokens.Length }),
        };
        for (int b = 0; b < Blocks; b++)
            foreach (var (name, dims) in new (string, long[])[]
            {
                ("attn_norm", new long[] { Embd }), ("attn_q", new long[] { Embd, Embd }),
                ("attn_k", new long[] { Embd, Embd }), ("attn_v", new long[] { Embd, Embd }),
                ("attn_output", new long[] { Embd, Embd }), ("ffn_norm", new long[] { Embd }),
                ("ffn_gate", new long[] { Embd, Ffn }), ("ffn_down", new long[] { Ffn, Embd }),
                ("ffn_up", new long[] { Embd, Ffn }),
            })
                tensors.Add(($"blk.{b}.{name}.weight", dims));

        // Offsets are relative to the start of the data section. Every tensor here is a multiple
        // of 32 bytes (token_embd is 32 × 259 × 4 = 33152), so no gap falls between them.
        long offset = 0;
        foreach (var (name, dims) in tensors)
        {
            Str(name);
            w.Write((uint)dims.Length);
            foreach (var d in dims) w.Write((ulong)d);
            w.Write(0u); // F32
            w.Write((ulong)offset);
            offset += Padded(dims.Aggregate(4L, (a, d) => a * d));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var f = new BinaryWriter(File.Create(path));
        f.Write("GGUF"u8);
        f.Write(3u);
        f.Write((ulong)tensors.Count);
        // kvs is only final now that the whole body has been written.
        f.Write((ulong)kvs);
        f.Write(body.ToArray());
        // Aligns the start of the data section, so the first tensor's offset of 0 is valid.
        Pad(f);
        var rng = new Random(seed);
        foreach (var (name, dims) in tensors)
        {
            long n = dims.Aggregate(1L, (a, d) => a * d);
            // Norms are 1.0 so the layers pass their input through unscaled.
            for (long i = 0; i < n; i++) f.Write(name.Contains("norm") ? 1f : (rng.NextSingle() - 0.5f) * 0.2f);
            Pad(f);
        }
        return path;
    }

    /// <summary>
    /// Rounds up to a multiple of 32; for example, 130 becomes 160.
    /// </summary>
    private static long Padded(long n) => (n + Align - 1) / Align * Align;

    private static void Pad(BinaryWriter f)
    {
        // Flushes the writer before reading the stream position that the padding is computed from.
        f.Flush();
        f.Write(new byte[Padded(f.BaseStream.Position) - f.BaseStream.Position]);
    }
}
