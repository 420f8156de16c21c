using System;
using System.Configuration;

namespace GLib
{
	public static class LoadSave
	{
		/// <summary>
		/// The key of the running program's appSettings, or the default when it is absent or the
		/// config can't be read.
		/// </summary>
		public static string SafeLoadAppConfig(string key, string defaultValue)
		{
			try {
				return ConfigurationManager.AppSettings[key] ?? defaultValue;
			} catch (Exception) {
				return defaultValue;
			}
		}
	}
}
