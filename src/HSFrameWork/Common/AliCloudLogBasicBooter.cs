/*
 * Sets the log store and application name overrides read by the default settings and source agent.
 * Call it before any `ALiCloudLogTargetV1` is constructed, since the target copies `LogStore` once
 * in its constructor.
 */
using System.Runtime.CompilerServices;
using HSFrameWork.Common;
using GLib;
using NLog;

namespace HSFrameWork.Common
{
	public static class AliCloudLogBasicBooter
	{
		public static void Do(string logStore, string applicationName)
		{
			HSFrameWork.LogBoard.AliLogHelper.LogStoreOverrided = logStore;
			DefaultALiCloudLogSourceAgent.ApplicationNameOverrided = applicationName;
		}
	}
}
