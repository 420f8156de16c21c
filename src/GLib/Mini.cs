using System;

namespace GLib
{
	/// <summary>
	/// The target's own small log: one line on the console with its level.
	/// </summary>
	public static class Mini
	{
		public static void Info(string format, params object[] args)
		{
			Console.WriteLine("[Info] " + string.Format(format, args));
		}

		public static void Warn(string format, params object[] args)
		{
			Console.WriteLine("[Warn] " + string.Format(format, args));
		}

		/// <summary>
		/// Runs the action and swallows what it throws.
		/// </summary>
		public static void EatException(Action action)
		{
			try {
				action();
			} catch (Exception) {
			}
		}
	}
}
