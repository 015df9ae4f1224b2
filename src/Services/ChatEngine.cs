using TorraRen.Models;

namespace TorraRen.Services;

// PLACEHOLDER: replaced by the real LLamaSharp engine (issue "Chat engine").
public sealed class ChatEngine : IDisposable
{
    public string? LoadedModelId { get; private set; }
    public Task LoadAsync(ModelInfo model, CancellationToken ct = default) => throw new NotImplementedException();
    public IAsyncEnumerable<string> StreamReplyAsync(IReadOnlyList<(string Role, string Content)> conversation, CancellationToken ct = default) => throw new NotImplementedException();
    public void Unload() { }
    public void Dispose() => Unload();
}
