using System;
using System.Diagnostics;

namespace GLib
{
	public class ExeTimer : IDisposable
	{
		readonly string _Title;
		readonly Action<string> _Output;
		readonly Stopwatch _Watch = Stopwatch.StartNew();

		ExeTimer(string title, Action<string> output)
		{
			_Title = title;
			_Output = output;
		}

		/// <summary>
		/// Writes the title and the time elapsed to output when disposed.
		/// </summary>
		public static IDisposable GetFullIndent(string title, Action<string> output)
		{
			return new ExeTimer(title, output);
		}

		public void Dispose()
		{
			_Output($"[{_Title}] {_Watch.Elapsed.FormatTimeSpanShort()}");
		}
	}
}
