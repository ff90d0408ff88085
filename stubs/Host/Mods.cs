// Host side of `mod NAME [OPTION=VALUE]`: the mod stand-in the chainloader loads beside the plug-in.
using System;

internal static class Mods
{
	public static Type Prepare(string name, string[] options)
	{
		throw new ArgumentException($"unknown mod {name}");
	}
}
