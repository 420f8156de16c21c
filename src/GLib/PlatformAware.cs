/*
 * Reports the machine name as the device ID, and the current user's name.
 */
using System;

namespace GLib
{
	public static class PlatformAware
	{
		public static string DeviceId => Environment.MachineName;
		public static string SysUser => Environment.UserName;
	}
}
