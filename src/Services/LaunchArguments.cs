using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace TorraRen.Services;

public sealed record LaunchRequest(Uri? Uri, string? ModelFile);
public static class LaunchArguments
{
	private static readonly string[] Schemes = new string[2] { "abliteration", "infrahuman" };

	/// <summary>
	/// Returns the first argument that is either a link in a known scheme or a fully qualified
	/// .gguf path; otherwise both fields are null.
	/// </summary>
	public static LaunchRequest Parse(string arguments)
	{
		try
		{
			foreach (string current in Split(arguments ?? ""))
			{
				if (Uri.TryCreate(current, UriKind.Absolute, out var result) && Array.Exists(Schemes, (string s) => string.Equals(s, result.Scheme, StringComparison.OrdinalIgnoreCase)))
				{
					return new LaunchRequest(result, null);
				}
				// Relative paths are rejected so the result never depends on the current
				// directory.
				if (current.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase) && Path.IsPathFullyQualified(current))
				{
					return new LaunchRequest(null, Path.GetFullPath(current));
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
		List<string> list = new List<string>();
		StringBuilder stringBuilder = new StringBuilder();
		bool flag = false;
		bool flag2 = false;
		string text = commandLine;
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			if (c == '"')
			{
				flag = !flag;
				// A quote marks the token as started, so "" yields an empty argument.
				flag2 = true;
			}
			else if (char.IsWhiteSpace(c) && !flag)
			{
				if (flag2)
				{
					list.Add(stringBuilder.ToString());
					stringBuilder.Clear();
					flag2 = false;
				}
			}
			else
			{
				stringBuilder.Append(c);
				flag2 = true;
			}
		}
		if (flag2)
		{
			list.Add(stringBuilder.ToString());
		}
		return list;
	}
}
