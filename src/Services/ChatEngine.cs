using System.Runtime.CompilerServices;
using System.Text;
using LLama;
using LLama.Common;
using LLama.Transformers;
using TorraRen.Models;

namespace TorraRen.Services;

/// <summary>
/// Runs one GGUF model at a time on the CPU through LLamaSharp and streams chat replies.
/// Each reply re-reads the whole conversation (stateless), so switching chats needs no state.
/// </summary>
public sealed class ChatEngine : IDisposable
{
    /// <summary>
    /// The names of the edit form's template picker, without dashes, mapped to llama.cpp's
    /// built-in template names; models whose format llama.cpp lacks (Qwen, Yi, InternLM,
    /// Baichuan, OLMo) talk ChatML or close to it.
    /// </summary>
    private static readonly Dictionary<string, string> BuiltInTemplates = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ChatML"] = "chatml", ["Qwen"] = "chatml", ["Llama"] = "llama3", ["Mistral"] = "mistral-v7",
        ["DeepSeek"] = "deepseek3", ["Gemma"] = "gemma", ["Phi"] = "phi3", ["GLM"] = "chatglm4",
        ["Kimi"] = "kimi-k2", ["CommandR"] = "command-r", ["Yi"] = "chatml", ["InternLM"] = "chatml",
        ["Baichuan"] = "chatml", ["OLMo"] = "chatml", ["Falcon"] = "falcon3",
    };

    private LLamaWeights? _weights;
    private StatelessExecutor? _executor;
    private ModelInfo? _model;
    private int _ctx;

    public string? LoadedModelId { get; private set; }

    public async Task LoadAsync(ModelInfo model, CancellationToken ct = default)
    {
        if (LoadedModelId == model.Id) return;
        var path = App.Models.GetModelPath(model);
        if (!File.Exists(path)) throw new FileNotFoundException("Model file not found.", path);

        // The old weights go first, so two models never sit in RAM together.
        Unload();
        _ctx = model.ContextMode == "manual" && model.ContextSizeManual is int manual
            ? manual
            : ContextEstimator.ForModel(path).ActualCtx;
        // Null thread counts leave llama.cpp's own default.
        var p = new ModelParams(path)
        {
            ContextSize = (uint)_ctx,
            Threads = App.Settings.ThreadCount,
            BatchThreads = App.Settings.ThreadCount,
        };
        _weights = await LLamaWeights.LoadFromFileAsync(p, ct);
        _executor = new StatelessExecutor(_weights, p);
        _model = model;
        LoadedModelId = model.Id;
    }

    public async IAsyncEnumerable<string> StreamReplyAsync(IReadOnlyList<(string Role, string Content)> conversation,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (_weights is null || _executor is null) yield break;

        // Oldest turns go first until the prompt leaves a quarter of the window for the reply;
        // a leading system message and the last message always stay.
        var messages = conversation.ToList();
        int keep = messages.Count > 0 && messages[0].Role == "system" ? 1 : 0;
        string prompt = Format(messages);
        int used = _weights.Tokenize(prompt, true, true, Encoding.UTF8).Length;
        while (used > _ctx * 3 / 4 && messages.Count - keep > 1)
        {
            messages.RemoveAt(keep);
            prompt = Format(messages);
            used = _weights.Tokenize(prompt, true, true, Encoding.UTF8).Length;
        }
        if (used >= _ctx - 1)
            throw new InvalidOperationException("The message is too long for this model's context window.");

        // Default sampling; the executor stops on the model's end-of-generation token. It throws
        // once the window is full, so the reply ends one token short of that.
        var pieces = _executor.InferAsync(prompt, new InferenceParams { MaxTokens = _ctx - used - 1 }, ct)
            .GetAsyncEnumerator(ct);
        await using (pieces)
        {
            while (true)
            {
                // A yield cannot sit inside a try with a catch, so only the step is guarded.
                try { if (!await pieces.MoveNextAsync()) break; }
                catch (OperationCanceledException) { break; }
                yield return pieces.Current;
            }
        }
    }

    /// <summary>
    /// Applies the user's chosen template, else the one embedded in the GGUF, else the
    /// built-in one for the family the architecture names (ChatML when unknown).
    /// </summary>
    private string Format(List<(string Role, string Content)> messages)
    {
        var name = _model?.ChatTemplate?.Replace("-", "");
        LLamaTemplate template = name is not null && BuiltInTemplates.TryGetValue(name, out var chosen)
            ? new LLamaTemplate(chosen)
            : _weights!.Metadata.ContainsKey("tokenizer.chat_template")
                ? new LLamaTemplate(_weights)
                : new LLamaTemplate(FamilyTemplate());
        template.AddAssistant = true;
        foreach (var (role, content) in messages) template.Add(role, content);
        return PromptTemplateTransformer.ToModelPrompt(template);
    }

    private string FamilyTemplate()
    {
        _weights!.Metadata.TryGetValue("general.architecture", out var arch);
        return FamilyOf(arch ?? "") is ModelFamily f && BuiltInTemplates.TryGetValue(f.ToString(), out var t) ? t : "chatml";
    }

    /// <summary>Architecture names as llama.cpp writes them, e.g. "qwen3moe", "gemma3", "cohere2".</summary>
    private static ModelFamily? FamilyOf(string arch)
    {
        foreach (var (prefix, family) in new (string, ModelFamily)[]
        {
            ("qwen", ModelFamily.Qwen), ("llama", ModelFamily.Llama), ("mistral", ModelFamily.Mistral),
            ("deepseek", ModelFamily.DeepSeek), ("gemma", ModelFamily.Gemma), ("phi", ModelFamily.Phi),
            ("chatglm", ModelFamily.GLM), ("glm", ModelFamily.GLM), ("command-r", ModelFamily.CommandR),
            ("cohere", ModelFamily.CommandR), ("baichuan", ModelFamily.Baichuan), ("olmo", ModelFamily.OLMo),
            ("falcon", ModelFamily.Falcon),
        })
            if (arch.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return family;
        return null;
    }

    public void Unload()
    {
        _weights?.Dispose();
        _weights = null;
        _executor = null;
        _model = null;
        LoadedModelId = null;
    }

    public void Dispose() => Unload();
}
