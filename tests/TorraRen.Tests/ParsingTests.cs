/*
 * Tests the text-stream and launch plumbing. ReasoningParser splits streamed model output into
 * visible and thinking text, holding back a possible partial tag until the next chunk shows what
 * it is. LaunchArguments pulls either a link or an absolute .gguf path from a command line.
 * ProtocolActivationHandler checks a link and passes only well-formed model requests to its static
 * handler.
 */
using System.Collections.Concurrent;
using TorraRen.Services;
using Xunit;

namespace TorraRen.Tests;

public class ReasoningParserTests
{
    [Fact]
    public void TagsSplitAcrossChunksAreMatchedWhole()
    {
        var parser = new ReasoningParser();
        string visible = "", thinking = "";
        // The tags are split across chunks on purpose; " <" is held until "b>" shows it is not a
        // think tag, and then it comes out as visible text.
        foreach (var chunk in new[] { "Hi <th", "ink>plan", " more</thi", "nk>Answer", " <", "b>" })
        {
            var c = parser.Consume(chunk);
            visible += c.Visible;
            thinking += c.Thinking;
        }
        var end = parser.Flush();
        Assert.Equal("Hi Answer <b>", visible + end.Visible);
        Assert.Equal("plan more", thinking + end.Thinking);
        // After the closing tag the parser is back outside the thinking block.
        Assert.False(parser.InThink);
    }

    [Fact]
    public void FlushSurfacesHeldTextInItsChannel()
    {
        // The model never closed its thought: the held "</th" stays reasoning.
        var parser = new ReasoningParser();
        // A trailing "</th" could be the start of a closing tag, so it is held back rather than
        // emitted as thinking.
        Assert.Equal(new ReasoningChunk("", "still going "), parser.Consume("<think>still going </th"));
        Assert.True(parser.InThink);
        Assert.Equal(new ReasoningChunk("", "</th"), parser.Flush());

        // A partial open tag at the end of a plain answer is visible text, not dropped.
        var plain = new ReasoningParser();
        Assert.Equal(new ReasoningChunk("Use ", ""), plain.Consume("Use <th"));
        Assert.Equal(new ReasoningChunk("<th", ""), plain.Flush());
        // Flush empties the buffer, so a second flush returns nothing.
        Assert.Equal(new ReasoningChunk("", ""), plain.Flush());
    }
}

public class LaunchArgumentsTests
{
    [Fact]
    public void FirstLinkOrFullyQualifiedGgufWins()
    {
        // The quoted executable path and the flag are skipped, and the first link found wins.
        var link = LaunchArguments.Parse("\"C:\\Program Files\\TorraRen\\TorraRen.exe\" --tray abliteration://open?action=add-model");
        Assert.Equal("abliteration://open?action=add-model", link.Uri?.OriginalString);
        Assert.Null(link.ModelFile);
        // The scheme matches case-insensitively; System.Uri reports it in lower case.
        Assert.Equal("infrahuman", LaunchArguments.Parse("INFRAHUMAN://health").Uri?.Scheme);

        // The space in the folder name needs quoting, and the upper-case extension still counts as
        // GGUF.
        var gguf = Path.Combine(Path.GetTempPath(), "My Models", "a.GGUF");
        var file = LaunchArguments.Parse($"--x \"{gguf}\"");
        Assert.Null(file.Uri);
        Assert.Equal(gguf, file.ModelFile);

        // Relative paths, other schemes and other files give nothing.
        Assert.Equal(new LaunchRequest(null, null), LaunchArguments.Parse("models/a.gguf https://example.com/a.gguf notes.txt"));
        Assert.Equal(new LaunchRequest(null, null), LaunchArguments.Parse(""));
    }
}

/// <summary>Dispatch reaches App.ShowMainWindow, whose statics live in the shared data root.</summary>
[Collection("AppData")]
public class ProtocolActivationTests
{
    [Fact]
    public async Task OnlyValidModelLinksReachTheHandler()
    {
        var seen = new ConcurrentQueue<ModelRequest>();
        var last = new TaskCompletionSource();
        ProtocolActivationHandler.ModelRequestHandler = r =>
        {
            seen.Enqueue(r);
            if (r.Repo == "last/one") last.TrySetResult();
            return Task.CompletedTask;
        };
        try
        {
            // Each link breaks one rule: a path-traversal or three-part repo, a plus or a bad
            // escape in the repo, a missing repo, an unknown action, the wrong host or the wrong
            // scheme.
            foreach (var bad in new[]
            {
                "abliteration://open?action=add-model&repo=../etc",
                "abliteration://open?action=add-model&repo=a/b/c",
                "abliteration://open?action=add-model&repo=own+er/x",
                "abliteration://open?action=add-model&repo=%zz/x",
                "abliteration://open?action=add-model",
                "abliteration://open?action=delete&repo=a/b",
                "abliteration://health?action=add-model&repo=a/b",
                "https://open?action=add-model&repo=a/b",
            })
                ProtocolActivationHandler.Dispatch(new Uri(bad));
            // A null link is ignored and must not throw.
            ProtocolActivationHandler.Dispatch(null);

            // The start path: a command line link, parsed and dispatched.
            ProtocolActivationHandler.Dispatch(LaunchArguments.Parse("abliteration://open?action=add-model&repo=Org/Model-7B.GGUF").Uri);
            // Parameter names and action values match regardless of case; "view-model" gives a
            // request flagged false, and a bad extra parameter does not spoil the link.
            ProtocolActivationHandler.Dispatch(new Uri("infrahuman://open?Action=View-Model&Repo=last/one&x=%zz"));
            await last.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The short wait gives any stray, late handler call time to show up before the list is
            // checked.
            await Task.Delay(200);

            // The handler may run on other threads, so the requests are collected in a
            // ConcurrentQueue and sorted by repo before comparing.
            Assert.Equal(
                new[] { new ModelRequest("Org/Model-7B.GGUF", true), new ModelRequest("last/one", false) },
                seen.OrderBy(r => r.Repo, StringComparer.Ordinal));
        }
        finally
        {
            // The handler is static, so it is cleared to keep it from reaching other tests.
            ProtocolActivationHandler.ModelRequestHandler = null;
        }
    }
}
