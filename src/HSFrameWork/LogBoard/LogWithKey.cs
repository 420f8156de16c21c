using System.Collections.Generic;
using GLib;

namespace HSFrameWork.LogBoard
{
	/// <summary>
	/// The key/value pairs of a rendered message.
	/// </summary>
	public class LogWithKey : List<KeyValuePair<string, string>>
	{
		/// <summary>
		/// A blank message gives no pairs; any other gives the one pair msg = the whole message.
		/// </summary>
		public static LogWithKey FromLegacy(string message)
		{
			var kv = new LogWithKey();
			if (message.Visible()) kv.Add(new KeyValuePair<string, string>("msg", message));
			return kv;
		}
	}
}
