using System;
using System.Text;

namespace TorraRen.Services;

/// <summary>
/// Splits streamed text on &lt;think&gt;...&lt;/think&gt; boundaries: content outside the tags
/// is visible response, content between them is reasoning. Unterminated think content at
/// end of stream stays reasoning (the model never closed its thought).
///
/// Stateful and chunk-boundary safe: a tag split across two Consume calls is held back in
/// the parser until it can be classified, and Flush surfaces whatever is still held.
/// One parser per response.
/// </summary>
public sealed class ReasoningParser
{
    private const string OpenTag = "<think>";
    private const string CloseTag = "</think>";

    // Text held back because it might be the start of a tag.
    private string _pending = "";

    public bool InThink { get; private set; }

    public void Reset()
    {
        InThink = false;
        _pending = "";
    }

    /// <summary>Consume one streamed chunk; returns the visible/thinking portions it resolved.</summary>
    public ReasoningChunk Consume(string chunk)
    {
        var visible = new StringBuilder();
        var thinking = new StringBuilder();

        // Text held back from the previous chunk is prepended, so a tag split across chunks is
        // matched whole.
        string buffer = _pending + chunk;
        _pending = "";

        while (buffer.Length > 0)
        {
            string tag = InThink ? CloseTag : OpenTag;
            int tagIndex = buffer.IndexOf(tag, StringComparison.Ordinal);

            if (tagIndex != -1)
            {
                (InThink ? thinking : visible).Append(buffer[..tagIndex]);
                InThink = !InThink;
                // The tag itself is never emitted; scanning continues in the new mode, so one
                // chunk can switch modes several times.
                buffer = buffer[(tagIndex + tag.Length)..];
                continue;
            }

            // No complete tag left in the buffer — hold back any suffix that could still
            // grow into the tag (partial tag at the chunk edge) and emit the rest.
            int hold = PartialTagSuffixLength(buffer, tag);

            (InThink ? thinking : visible).Append(buffer[..^hold]);
            // For example, with buffer "hi <th" outside think, "hi " is emitted and "<th" is held.
            _pending = buffer[^hold..];
            break;
        }

        return new ReasoningChunk(visible.ToString(), thinking.ToString());
    }

    /// <summary>Drain whatever is still held back (stream ended). Unterminated think stays reasoning.</summary>
    public ReasoningChunk Flush()
    {
        if (_pending.Length == 0)
            return new ReasoningChunk("", "");

        // A held-back partial tag never completed into a real tag: emit it verbatim in
        // whichever channel we are currently in — otherwise a literal "Use <th" a model
        // ended on would be silently dropped.
        string tail = _pending;
        _pending = "";
        // An unfinished close tag while InThink ends up as reasoning, matching the rule that
        // unterminated thought stays reasoning.
        return InThink
            ? new ReasoningChunk("", tail)
            : new ReasoningChunk(tail, "");
    }

    /// <summary>Length of the longest suffix of <paramref name="s"/> that is a proper prefix of <paramref name="tag"/>.</summary>
    private static int PartialTagSuffixLength(string s, string tag)
    {
        // Capped at tag length minus one, because a complete tag would already have been consumed
        // by IndexOf.
        int max = Math.Min(s.Length, tag.Length - 1);
        // The longest match is tried first, so holding back "<thi" wins over "<".
        for (int len = max; len > 0; len--)
        {
            if (s.EndsWith(tag[..len], StringComparison.Ordinal))
                return len;
        }
        return 0;
    }
}

/// <summary>One parse step's output: visible response text and reasoning text.</summary>
public readonly record struct ReasoningChunk(string Visible, string Thinking);
