using System.Reflection;
using LLama;
using TorraRen.Models;
using TorraRen.Services;
using Xunit;

namespace TorraRen.Tests;

[Collection("AppData")]
public class ChatEngineTests
{
    /// <summary>
    /// Puts a tiny GGUF into the Models folder and picks it up the way the app does. The context
    /// size is set by hand: the automatic one asks Windows for free RAM.
    /// </summary>
    private static ModelInfo AddModel(int seed, int ctx = 256)
    {
        var path = GgufWriter.WriteTinyLlama(Path.Combine(AppPaths.ModelsDir, $"chat-{Guid.NewGuid():N}.gguf"), seed: seed);
        App.Models.ScanFolder();
        var model = App.Models.Models.Single(m => App.Models.GetModelPath(m) == path);
        model.ContextMode = "manual";
        model.ContextSizeManual = ctx;
        return model;
    }

    /// <summary>The engine's current weights, read by reflection: the API rightly hides them.</summary>
    private static LLamaWeights? Weights(ChatEngine e) =>
        (LLamaWeights?)typeof(ChatEngine).GetField("_weights", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(e);

    [Fact]
    public async Task StreamsTextAfterDroppingOldTurnsThatDoNotFit()
    {
        var model = AddModel(1);
        using var engine = new ChatEngine();
        await engine.LoadAsync(model);
        Assert.Equal(model.Id, engine.LoadedModelId);

        // The first user turn alone is far larger than the 256-token window.
        var conversation = new List<(string, string)>
        {
            ("system", "Be brief."), ("user", new string('x', 2000)), ("assistant", "Ok."), ("user", "Hi"),
        };
        // Sampling is random, and the random model can end a reply at once: three tries.
        var text = "";
        for (int attempt = 0; attempt < 3 && text == ""; attempt++)
            await foreach (var piece in engine.StreamReplyAsync(conversation))
                if ((text += piece).Length >= 20) break;
        Assert.NotEqual("", text);
    }

    [Fact]
    public async Task AMessageLargerThanTheWindowThrows()
    {
        using var engine = new ChatEngine();
        await engine.LoadAsync(AddModel(5));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(async () =>
        {
            await foreach (var _ in engine.StreamReplyAsync(new List<(string, string)> { ("user", new string('x', 2000)) })) { }
        });
        Assert.Contains("too long", ex.Message);
    }

    [Fact]
    public void StreamedTextRaisesTheVisibilitiesThatReadIt()
    {
        var reply = new MessageRecord { Role = "assistant", IsStreaming = true };
        var raised = new List<string?>();
        reply.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        reply.Content += "Hi";
        Assert.Contains(nameof(MessageRecord.ContentVisibility), raised);
    }

    [Fact]
    public async Task CancellationEndsTheStreamQuietly()
    {
        using var engine = new ChatEngine();
        await engine.LoadAsync(AddModel(2, ctx: 2048));
        using var cts = new CancellationTokenSource();
        int pieces = 0;
        // Cancelled at the first piece: without the cancel the 2048 window would allow ~2000 more
        // (none at all when the random model happens to end at once).
        await foreach (var _ in engine.StreamReplyAsync(new List<(string, string)> { ("user", "Hi") }, cts.Token))
        {
            pieces++;
            cts.Cancel();
        }
        Assert.InRange(pieces, 0, 1);
    }

    [Fact]
    public async Task SwitchingModelsReleasesThePreviousOne()
    {
        var a = AddModel(3);
        var b = AddModel(4);
        using var engine = new ChatEngine();
        await engine.LoadAsync(a);
        var weightsA = Weights(engine)!;

        await engine.LoadAsync(b);
        Assert.Equal(b.Id, engine.LoadedModelId);
        Assert.True(weightsA.NativeHandle.IsClosed);
        var weightsB = Weights(engine)!;
        Assert.False(weightsB.NativeHandle.IsClosed);

        engine.Unload();
        Assert.Null(engine.LoadedModelId);
        Assert.True(weightsB.NativeHandle.IsClosed);

        await Assert.ThrowsAsync<FileNotFoundException>(() => engine.LoadAsync(new ModelInfo { FileName = "missing.gguf" }));
    }
}
