namespace NLog.Targets
{
	public static class ALiCloudLogTargetV1Config
	{
		// Events are dropped before they are counted.
		public static bool Fake = false;
		// Batches are held, not posted, until this is lifted.
		public static bool Suspended = false;
		// Each post is recorded for DumpWriteLog.
		public static bool EnableWriteLog = false;
		public static bool InternalLogUsingMini = false;
		// Where a failed post writes its exception; null writes none.
		public static string PostExceptionFile = null;
	}
}
