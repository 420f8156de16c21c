using System;
using System.Collections.Generic;
using System.IO;

namespace GLib
{
	public static class Extensions
	{
		/// <summary>
		/// Not null, empty or blank.
		/// </summary>
		public static bool Visible(this string s) => !string.IsNullOrWhiteSpace(s);

		public static string NameWithoutExt(this string path) => Path.GetFileNameWithoutExtension(path);

		public static string JoinC(this IEnumerable<string> items, string separator) => string.Join(separator, items);

		/// <summary>
		/// Bytes in MiB.
		/// </summary>
		public static double ToM(this long bytes) => bytes / 1024.0 / 1024.0;

		/// <summary>
		/// For example "12.3s", "4m05s" or "2h07m".
		/// </summary>
		public static string FormatTimeSpanShort(this TimeSpan t)
		{
			if (t.TotalMinutes < 1) return $"{t.TotalSeconds:0.0}s";
			if (t.TotalHours < 1) return $"{t.Minutes}m{t.Seconds:00}s";
			return $"{(int)t.TotalHours}h{t.Minutes:00}m";
		}

		/// <summary>
		/// The string is the path.
		/// </summary>
		public static void WriteAllText(this string path, string text) => File.WriteAllText(path, text);
	}
}
