/*
 * Turns a raw command line into a LaunchRequest. The first token that is either an absolute URI
 * with an accepted scheme or a fully qualified .gguf path wins. No match, or any exception, gives
 * an empty request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace TorraRen.Services;

public sealed record LaunchRequest(Uri? Uri, string? ModelFile);
public static class LaunchArguments
{
	private static readonly string[] Schemes = { "abliteration", "infrahuman" };

	public static LaunchRequest Parse(string arguments)
	{
		try
		{
			// Tokens are checked left to right, so a URI that comes before a model path takes
			// precedence.
			foreach (string arg in Split(arguments ?? ""))
			{
				if (Uri.TryCreate(arg, UriKind.Absolute, out var uri) && Array.Exists(Schemes, s => string.Equals(s, uri.Scheme, StringComparison.OrdinalIgnoreCase)))
				{
					return new LaunchRequest(uri, null);
				}
				// Relative paths are rejected so the result never depends on the arg
				// directory.
				if (arg.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase) && Path.IsPathFullyQualified(arg))
				{
					return new LaunchRequest(null, Path.GetFullPath(arg));
				}
			}
		}
		catch
		{
		}
		return new LaunchRequest(null, null);
	}

	public static List<string> Split(string commandLine)
	{
		List<string> args = new List<string>();
		StringBuilder token = new StringBuilder();
		bool inQuotes = false;
		bool inToken = false;
		for (int i = 0; i < commandLine.Length; i++)
		{
			char c = commandLine[i];
			// Quotes toggle grouping and are not kept: a "b c" d splits into a, b c and d, and a
			// bare pair of quotes gives an empty token.
			if (c == '"')
			{
				inQuotes = !inQuotes;
				inToken = true;
			}
			else if (char.IsWhiteSpace(c) && !inQuotes)
			{
				if (inToken)
				{
					args.Add(token.ToString());
					token.Clear();
					inToken = false;
				}
			}
			else
			{
				token.Append(c);
				inToken = true;
			}
		}
		if (inToken)
		{
			args.Add(token.ToString());
		}
		return args;
	}
}
