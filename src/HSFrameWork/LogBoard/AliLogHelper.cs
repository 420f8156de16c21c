namespace HSFrameWork.LogBoard
{
	public static class AliLogHelper
	{
		/// <summary>
		/// The log store set by AliCloudLogBasicBooter.Do, or null.
		/// </summary>
		public static string LogStoreOverrided { get; set; }

		public static bool AliCloudLogTargetEverRunned { get; set; }

		/// <summary>
		/// The number of Write calls that the targets have taken.
		/// </summary>
		public static int PostCount { get; set; }
	}
}
